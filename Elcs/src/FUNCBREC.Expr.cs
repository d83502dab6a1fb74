/*
 * Turns parse-tree expression nodes into typed EXPR trees: names, member access, literals,
 * this/base, calls, object and array creation, and element access. BindExprKind dispatches on the
 * node kind. A simple name is resolved as a local, then as a member of an enclosing type, then as
 * a type or namespace. A method found by name becomes an EXPRMEMGRP whose MemberLookup is kept in
 * groupLookups; BindCall later resolves it through MakeCandidates, InferTypeArgs, ResolveOverload
 * and Better. implicitObjects marks objects that were implied rather than written, and
 * CheckStaticness reads it. MakeCandidates sets uninferred, which the error reporting in
 * ResolveOverload reads, so they must run in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elcs {
/// <summary>
/// Each value is a distinct bit so they can be combined. BindArgs passes LValue for ref/out
/// arguments, and BindName only marks a local as read when Assign is absent.
/// </summary>
[Flags]
internal enum BindFlags
{
    LValue = 1,         // the target of an assignment or a ref/out argument
    Statement = 2,      // an expression statement: the value is not used
    Assign = 4,         // x in x = v: not a read
}

// Expressions: names, member access, calls, object and array creation, element access.
internal partial class FUNCBREC
{
    /// <summary>
    /// CheckStaticness reads this set. A static member reached through an object in it is allowed
    /// and the object is dropped. The same member reached through a written instance is
    /// ERR_ObjectProhibited. BindDot also adds the left side of a Color Color access.
    /// </summary>
    HashSet<EXPR> implicitObjects = new HashSet<EXPR>();   // the implied this (or class) of a simple name

    /// <summary>
    /// Sets only the three fields every node needs; Flags and all other fields keep their defaults,
    /// so callers set them afterwards.
    /// </summary>
    static T NewExpr<T>(BASENODE tree, EXPRKIND kind, TYPESYM type) where T : EXPR, new()
    {
        T e = new T();
        e.Kind = kind;
        e.TreeNode = tree;
        e.TypeSym = type;
        return e;
    }

    /// <summary>
    /// BINOP is always ORed into the flags. The same helper builds LIST, SEQUENCE, ASSG, ARRLEN,
    /// NEWARRAY and ARRINDEX nodes, with a null Operand2 where there is only one operand.
    /// </summary>
    static EXPRBINOP NewBinop(BASENODE tree, EXPRKIND kind, TYPESYM type, EXPR op1, EXPR op2, EXPRFLAG flags = 0)
    {
        EXPRBINOP e = NewExpr<EXPRBINOP>(tree, kind, type);
        e.Operand1 = op1;
        e.Operand2 = op2;
        e.Flags = EXPRFLAG.BINOP | flags;
        return e;
    }

    /// <summary>
    /// The type comes from the caller and is not derived from the value, so a value and a type that
    /// do not match are not caught here.
    /// </summary>
    static EXPRCONSTANT NewConst(TYPESYM type, object value, BASENODE tree)
    {
        EXPRCONSTANT c = NewExpr<EXPRCONSTANT>(tree, EXPRKIND.CONSTANT, type);
        c.ConstVal = new CONSTVAL(value);
        return c;
    }

    /// <summary>
    /// Builds a right-nested chain. For [a, b, c]: result starts as c, then i=1 gives LIST(b, c),
    /// then i=0 gives LIST(a, LIST(b, c)). A single item is returned bare, and an empty sequence
    /// gives null.
    /// </summary>
    static EXPR NewList(IEnumerable<EXPR> items)
    {
        List<EXPR> list = new List<EXPR>(items);
        EXPR result = list.Count > 0 ? list[list.Count - 1] : null;
        for (int i = list.Count - 2; i >= 0; i--) result = NewBinop(null, EXPRKIND.LIST, null, list[i], result);
        return result;
    }

    /// <summary>
    /// The wrapper has no type of its own (null); it only carries the wrapped expression.
    /// </summary>
    static EXPRSTMTAS NewStmtAs(BASENODE tree, EXPR e)
    {
        EXPRSTMTAS s = NewExpr<EXPRSTMTAS>(tree, EXPRKIND.STMTAS, null);
        s.Expr = e;
        return s;
    }

    /// <summary>
    /// A null local gives null rather than an error node, so callers that go on to use the result
    /// must already know the local exists.
    /// </summary>
    static EXPRLOCAL NewLocal(BASENODE tree, LOCVARSYM local)
    {
        if (local == null) return null;
        EXPRLOCAL e = NewExpr<EXPRLOCAL>(tree, EXPRKIND.LOCAL, local.TypeSym);
        e.LocVarSym = local;
        return e;
    }

    /// <summary>
    /// In a static context (no thisPointer) this returns a class expression instead. Otherwise it
    /// returns the this local retyped to the given type, so base access yields the this local typed
    /// as the base class, which is the shape IsBase looks for.
    /// </summary>
    EXPR NewThis(BASENODE tree, AGGTYPESYM type)
    {
        if (thisPointer == null) return NewClassExpr(tree, type);
        EXPRLOCAL e = NewLocal(tree, thisPointer);
        e.TypeSym = type ?? thisType;
        return e;
    }

    /// <summary>
    /// The field type is substituted through ats, so a field of T in List&lt;int&gt; comes out as
    /// int. A static field never keeps an object. An object whose type is a type variable is passed
    /// through NewCast to ats before the access.
    /// </summary>
    EXPR NewField(BASENODE tree, MEMBVARSYM field, AGGTYPESYM ats, EXPR obj)
    {
        EXPRFIELD f = NewExpr<EXPRFIELD>(tree, EXPRKIND.FIELD, symmgr.SubstType(field.TypeSym, ats));
        f.FieldWithType.Sym = field;
        f.FieldWithType.AggTypeSym = ats;
        f.ObjectExpr = field.IsStatic ? null : obj?.TypeSym is TYVARSYM ? NewCast(obj, ats, 0) : obj;
        return f;
    }

    static EXPRCLASS NewClassExpr(BASENODE tree, TYPESYM type) => NewExpr<EXPRCLASS>(tree, EXPRKIND.CLASS, type);

    /// <summary>
    /// The result always has type System.Type. GetTypeFromHandle is looked up on that type without
    /// bases; if the lookup fails, MethodSym stays null. The OPENTYPE flag is set when the operand
    /// node is an unbound generic form.
    /// </summary>
    EXPRTYPEOF NewTypeOf(BASENODE tree, TYPESYM type)
    {
        AGGTYPESYM systemType = GetPredef(PREDEFTYPE.TYPE);
        EXPRTYPEOF t = NewExpr<EXPRTYPEOF>(tree, EXPRKIND.TYPEOF, systemType);
        t.SourceTypeSym = type;
        if ((tree as UNOPNODE)?.Operand is OPENTYPENODE) t.Flags |= EXPRFLAG.OPENTYPE;    // typeof(List<>)
        MemberLookup ml = new MemberLookup();
        if (ml.Lookup(Compiler, systemType, "GetTypeFromHandle", null, SYMBMASK.METHSYM, MemLookFlags.NoBases)) t.MethodSym = ml.First as METHSYM;
        return t;
    }

    EXPR NewError(BASENODE tree) => NewExpr<EXPRERROR>(tree, EXPRKIND.ERROR, symmgr.GetErrorSym());

    /// <summary>
    /// Reports and returns an error node in one step, so binders can write "return Err(...)". The
    /// node's type is the error symbol, which TypeOK treats as unusable.
    /// </summary>
    EXPR Err(BASENODE tree, CSCERRID id, params ErrArg[] args)
    {
        Compiler.Error(tree, id, args);
        return NewError(tree);
    }

    AGGTYPESYM GetPredef(PREDEFTYPE pt) => Compiler.GetReqPredefType(pt, true);

    /// <summary>
    /// A missing type and the error type are both treated as unusable.
    /// </summary>
    static bool TypeOK(TYPESYM t) => t != null && !t.IsERRORSYM;

    /// <summary>
    /// Binds with no flags, then applies CheckRValue as a non-statement, so a type, namespace,
    /// event or getter-less property is an error here.
    /// </summary>
    internal EXPR BindRValue(BASENODE tree) => CheckRValue(BindExprCore(tree, 0), false);

    // Types, namespaces and method groups are errors; a property needs its getter.
    EXPR CheckRValue(EXPR e, bool statement)
    {
        // With statement true, only the missing-getter check is skipped; types, namespaces and
        // events are rejected either way. Every kind not listed is returned unchanged.
        switch (e.Kind)
        {
            case EXPRKIND.CLASS:
            case EXPRKIND.NSPACE:
                SYM sym = e.Kind == EXPRKIND.CLASS ? (SYM)e.TypeSym : (e as EXPRNSPACE).NsAidSym;
                return Err(e.TreeNode, CSCERRID.ERR_BadSKunknown, new ErrArg(sym), new ErrArg(e.Kind == EXPRKIND.CLASS ? ResNo.CSCSTR_SK_CLASS : ResNo.CSCSTR_SK_NAMESPACE));
            case EXPRKIND.PROP:
                EXPRPROP p = e as EXPRPROP;
                if (!statement && p.GetMethodWithType.Sym == null) return Err(e.TreeNode, CSCERRID.ERR_PropertyLacksGet, new ErrArg(p.SlotPropWithType.Sym));
                return e;
            case EXPRKIND.EVENT:
                EXPREVENT ev = e as EXPREVENT;
                return Err(e.TreeNode, CSCERRID.ERR_BadEventUsage, new ErrArg(ev.EventWithType.Sym), new ErrArg(ev.EventWithType.EventSym.ClassSym));
            default:
                return e;
        }
    }

    /// <summary>
    /// Type nodes become CLASS expressions so that a caller such as BindDot can reach static
    /// members through them. A bare array initializer is an error here, because BindArrayInit only
    /// handles one that belongs to a new expression. A null tree gives an error node without any
    /// message.
    /// </summary>
    EXPR BindExprKind(BASENODE tree, BindFlags flags)
    {
        if (tree == null) return NewError(null);
        switch (tree.Kind)
        {
            case NODEKIND.NAME:
            case NODEKIND.GENERICNAME:
                return BindName(tree as NAMENODE, flags);
            case NODEKIND.DOT:
            case NODEKIND.ARROW:
                return BindDot(tree as BINOPNODE, flags);
            case NODEKIND.CONSTVAL:
                return BindConstVal(tree as CONSTVALNODE);
            case NODEKIND.OP:
                return BindOp(tree);
            case NODEKIND.UNOP:
                return BindUnop(tree as UNOPNODE, flags);
            case NODEKIND.BINOP:
                return BindBinop(tree as BINOPNODE, flags);
            case NODEKIND.CALL:
                return BindCall(tree as CALLNODE, flags);
            case NODEKIND.DEREF:
                return BindElementAccess(tree as CALLNODE);
            case NODEKIND.NEW:
                return BindNewNode(tree as NEWNODE);
            case NODEKIND.ARRAYINIT:
                return Err(tree, CSCERRID.ERR_ArrayInitInBadPlace);
            case NODEKIND.LAMBDAEXPR:
            case NODEKIND.ANONBLOCK:
                return BindAnonNode(tree as ANONBLOCKNODE);
            case NODEKIND.QUERYEXPR:
                return BindQuery(tree as QUERYEXPRNODE);
            case NODEKIND.PREDEFINEDTYPE:
            case NODEKIND.NAMEDTYPE:
            case NODEKIND.ARRAYTYPE:
            case NODEKIND.POINTERTYPE:
            case NODEKIND.NULLABLETYPE:
                TYPESYM t = BindType(tree as TYPEBASENODE);
                return t == null ? NewError(tree) : NewClassExpr(tree, t);
            default:
                return Err(tree, CSCERRID.ERR_InvalidExprTerm, new ErrArg(tree.Kind.ToString().ToLowerInvariant()));
        }
    }

    /// <summary>
    /// The literal's CLR value picks its predefined type; for example, a boxed long maps through
    /// TypeCode.Int64 to LONG. A null value gets the null type. LITERALCONST marks the constant as
    /// one written as a literal.
    /// </summary>
    EXPR BindConstVal(CONSTVALNODE tree)
    {
        object v = tree.Value.Value;
        PREDEFTYPE pt = v == null ? PREDEFTYPE.UNDEFINED : PredefOfClr(v.GetType());
        EXPRCONSTANT c = NewConst(v == null ? (TYPESYM)symmgr.GetNullType() : GetPredef(pt), v, tree);
        c.Flags |= EXPRFLAG.LITERALCONST;
        return c;
    }

    /// <summary>
    /// The default branch maps String, and every other type code not listed, to STRING.
    /// </summary>
    static PREDEFTYPE PredefOfClr(Type t)
    {
        switch (Type.GetTypeCode(t))
        {
            case TypeCode.Boolean: return PREDEFTYPE.BOOL;
            case TypeCode.Char: return PREDEFTYPE.CHAR;
            case TypeCode.SByte: return PREDEFTYPE.SBYTE;
            case TypeCode.Byte: return PREDEFTYPE.BYTE;
            case TypeCode.Int16: return PREDEFTYPE.SHORT;
            case TypeCode.UInt16: return PREDEFTYPE.USHORT;
            case TypeCode.Int32: return PREDEFTYPE.INT;
            case TypeCode.UInt32: return PREDEFTYPE.UINT;
            case TypeCode.Int64: return PREDEFTYPE.LONG;
            case TypeCode.UInt64: return PREDEFTYPE.ULONG;
            case TypeCode.Single: return PREDEFTYPE.FLOAT;
            case TypeCode.Double: return PREDEFTYPE.DOUBLE;
            case TypeCode.Decimal: return PREDEFTYPE.DECIMAL;
            default: return PREDEFTYPE.STRING;
        }
    }

    /// <summary>
    /// this and base are errors in a static method and in a field initializer (inFieldInit). base
    /// on a type without a base class reports the same base error. Otherwise base yields the this
    /// local typed as the base class.
    /// </summary>
    EXPR BindOp(BASENODE tree)
    {
        switch (tree.Operator)
        {
            case OPERATOR.NULL: return NewConst(symmgr.GetNullType(), null, tree);
            case OPERATOR.TRUE:
            case OPERATOR.FALSE: return NewConst(GetPredef(PREDEFTYPE.BOOL), tree.Operator == OPERATOR.TRUE, tree);
            case OPERATOR.THIS:
            case OPERATOR.BASE:
                bool isBase = tree.Operator == OPERATOR.BASE;
                if (thisPointer == null || inFieldInit) return Err(tree, isBase ? CSCERRID.ERR_BaseInStaticMeth : CSCERRID.ERR_ThisInStaticMeth);
                AGGTYPESYM type = isBase ? thisType.GetBaseClass() : thisType;
                if (type == null) return Err(tree, CSCERRID.ERR_BaseInStaticMeth);
                return NewThis(tree, type);
            default:
                return Err(tree, CSCERRID.ERR_InvalidExprTerm, new ErrArg(tree.Operator.ToString().ToLowerInvariant()));
        }
    }

    /// <summary>
    /// Matches exactly the node that NewThis builds for base: a LOCAL whose tree is the base
    /// operator. A CLASS node from a static context does not match.
    /// </summary>
    static bool IsBase(EXPR e) => e != null && e.TreeNode?.Kind == NODEKIND.OP && e.TreeNode.Operator == OPERATOR.BASE && e.Kind == EXPRKIND.LOCAL;

    /// <summary>
    /// Walks from the current scope outward, so the innermost declaration wins. The walk stops at
    /// the first parent that is not a SCOPESYM.
    /// </summary>
    LOCVARSYM LookupLocal(string name)
    {
        for (SCOPESYM s = curScope; s != null; s = s.ParentSym as SCOPESYM)
        {
            LOCVARSYM local = lsymmgr.LookupLocalSym(name, s, SYMBMASK.LOCVARSYM) as LOCVARSYM;
            if (local != null) return local;
        }
        return null;
    }

    /// <summary>
    /// AGGSYM is included so that a nested type is found by member lookup; BindMemberResult then
    /// turns it into a class expression.
    /// </summary>
    const SYMBMASK MemberMask = SYMBMASK.METHSYM | SYMBMASK.PROPSYM | SYMBMASK.MEMBVARSYM | SYMBMASK.EVENTSYM | SYMBMASK.AGGSYM;

    // A local, a member of an enclosing type, a type or a namespace (CS0103).
    EXPR BindName(NAMENODE name, BindFlags flags)
    {
        // A null result means one type argument failed to bind; no further message is added here.
        TypeArray typeArgs = BindTypeArgs(name);
        if (typeArgs == null) return NewError(name);
        // Only a name without type arguments can be a local.
        if (typeArgs.Count == 0)
        {
            LOCVARSYM local = LookupLocal(name.Name);
            if (local != null)
            {
                // A const local becomes a constant node directly and is not marked as referenced.
                if (local.IsConst) return NewConst(local.TypeSym, local.ConstVal.Value, name);
                // The target of a plain assignment does not count as a read.
                if ((flags & BindFlags.Assign) == 0) local.LocSlotInfo.IsReferenced = true;
                return BindRangeVar(name, local);
            }
        }
        // Enclosing types are tried from the innermost outward, and the first hit wins, so an
        // inner member hides an outer one of the same name.
        for (AGGSYM agg = parentAgg; agg != null; agg = agg.ParentSym as AGGSYM)
        {
            MemberLookup ml = new MemberLookup();
            AGGTYPESYM ats = agg.GetThisType();
            if (ml.Lookup(Compiler, ats, name.Name, parentAgg, MemberMask, MemLookFlags.None))
            {
                // Only the innermost type, outside a static context and outside a field
                // initializer, gets a this object. Outer types get a class expression, so an outer
                // instance member later fails in CheckStaticness.
                EXPR obj = agg == parentAgg && thisPointer != null && !inFieldInit ? NewThis(name, ats) : NewClassExpr(name, ats);
                // Color Color: the loop breaks and the name is bound as a type when all of these
                // hold: the object is a class expression, the member is an instance one, the name
                // is the left operand of a binary node, and the member's type equals what the name
                // binds to as a type. Example: in a static method, Color.Red with an instance
                // property Color of type Color binds Color as the type.
                if (obj.Kind == EXPRKIND.CLASS && !CLSDREC.IsStatic(ml.First) && (name.ParentNode as BINOPNODE)?.Operand1 == name && ((ml.First as PROPSYM)?.ReturnTypeSym ?? (ml.First as VARSYM)?.TypeSym) == Compiler.ClsDeclRec.TypeBinder.BindQuietly(name, declContext)) break;
                // Marking the object as implied lets CheckStaticness drop it quietly when the
                // member turns out to be static.
                implicitObjects.Add(obj);
                return BindMemberResult(name, ml, ats, obj, typeArgs, flags);
            }
            // An inaccessible match stops the search at once; outer types are not tried.
            if (ml.Inaccessible != null) return Err(name, CSCERRID.ERR_BadAccess, new ErrArg(ml.Inaccessible));
        }
        // BindQuietly only probes. The reporting BindName runs only after the probe finds
        // something, so an unknown name reports ERR_NameNotInContext alone.
        SYM sym = Compiler.ClsDeclRec.TypeBinder.BindQuietly(name, declContext);
        if (sym != null)
        {
            sym = Compiler.ClsDeclRec.TypeBinder.BindName(name, declContext);
            if (sym is NSAIDSYM) { EXPRNSPACE ns = NewExpr<EXPRNSPACE>(name, EXPRKIND.NSPACE, null); ns.NsAidSym = sym as NSAIDSYM; return ns; }
            if (sym is TYPESYM) return NewClassExpr(name, sym as TYPESYM);
            return NewError(name);
        }
        return Err(name, CSCERRID.ERR_NameNotInContext, new ErrArg(name.Name));
    }

    /// <summary>
    /// Returns the empty array for a plain name or a generic name without parameters, null as soon
    /// as one type fails to bind, and the allocated array otherwise.
    /// </summary>
    TypeArray BindTypeArgs(NAMENODE name)
    {
        GENERICNAMENODE g = name as GENERICNAMENODE;
        if (g == null || g.ParametersNode == null) return BSYMMGR.EmptyTypeArray;
        List<TYPESYM> types = new List<TYPESYM>();
        foreach (BASENODE p in TypeBind.Nodes(g.ParametersNode))
        {
            TYPESYM t = BindType(p as TYPEBASENODE);
            if (t == null) return null;
            types.Add(t);
        }
        return symmgr.AllocParams(types);
    }

    EXPR BindDot(BINOPNODE tree, BindFlags flags)
    {
        NAMENODE right = tree.Operand2 as NAMENODE;
        // An alias-name on the left, or a right side that is not a simple name, sends the whole
        // dotted node to the type binder as a type or namespace.
        if (tree.Operand1?.Kind == NODEKIND.ALIASNAME || right == null)
        {
            SYM s = Compiler.ClsDeclRec.TypeBinder.BindName(tree, declContext);
            return s is TYPESYM ? (EXPR)NewClassExpr(tree, s as TYPESYM) : s is NSAIDSYM ? NewNspace(tree, s as NSAIDSYM) : NewError(tree);
        }
        // For an ARROW node, the left side is bound as an rvalue and dereferenced through
        // BindIndir first. A plain dot binds with no flags, so the left side may also be a type or
        // a namespace.
        EXPR left = tree.Kind == NODEKIND.ARROW ? BindIndir(tree, BindRValue(tree.Operand1)) : BindExprCore(tree.Operand1, 0);
        if (!left.IsOK) return left;
        // After a namespace, the right side can only be a nested namespace or a type.
        if (left.Kind == EXPRKIND.NSPACE)
        {
            SYM s = Compiler.ClsDeclRec.TypeBinder.BindRight((left as EXPRNSPACE).NsAidSym, right, declContext);
            return s is TYPESYM ? (EXPR)NewClassExpr(right, s as TYPESYM) : s is NSAIDSYM ? NewNspace(right, s as NSAIDSYM) : NewError(right);
        }
        TypeArray typeArgs = BindTypeArgs(right);
        if (typeArgs == null) return NewError(right);
        // A class on the left skips CheckRValue, because static access through a type is allowed.
        if (left.Kind != EXPRKIND.CLASS) left = CheckRValue(left, false);
        if (!left.IsOK) return left;
        TYPESYM type = left.TypeSym;
        if (!TypeOK(type)) return NewError(right);
        // Length of a rank-1 array instance becomes an int ARRLEN node with no member lookup;
        // arrays of higher rank go through normal lookup.
        if (left.Kind != EXPRKIND.CLASS && type is ARRAYSYM && (type as ARRAYSYM).Rank == 1 && right.Name == "Length")
            return NewBinop(right, EXPRKIND.ARRLEN, GetPredef(PREDEFTYPE.INT), left, null);
        // The null type, void and method groups have no members.
        if (type is NULLSYM || type.IsVOIDSYM || type is METHGRPSYM) return Err(tree, CSCERRID.ERR_BadUnaryOp, new ErrArg("."), new ErrArg(type));
        MemberLookup ml = new MemberLookup();
        if (!ml.Lookup(Compiler, type, right.Name, parentAgg, MemberMask, MemLookFlags.None))
        {
            // When ordinary lookup fails on an instance but extension methods of that name exist,
            // an empty lookup still yields a method group. The errors distinguish three cases:
            // inaccessible, lookup through a type, and lookup on an instance.
            if (left.Kind != EXPRKIND.CLASS && ExtensionLevels(right.Name).Any()) return BindMemberResult(right, ml, type, left, typeArgs, flags);
            if (ml.Inaccessible != null) Compiler.Error(right, CSCERRID.ERR_BadAccess, new ErrArg(ml.Inaccessible));
            else if (left.Kind == EXPRKIND.CLASS) Compiler.Error(right, CSCERRID.ERR_NoSuchMember, new ErrArg(type), new ErrArg(right.Name));
            else Compiler.Error(right, CSCERRID.ERR_NoSuchMemberOrExtension, new ErrArg(type), new ErrArg(right.Name));
            return NewError(right);
        }
        // Marks the left side as implied when it is a simple name whose type equals what that name
        // binds to as a type. A static member reached through it is then not ERR_ObjectProhibited.
        if (tree.Operand1.Kind == NODEKIND.NAME && left.TypeSym == Compiler.ClsDeclRec.TypeBinder.BindQuietly(tree.Operand1, declContext)) implicitObjects.Add(left);  // Color Color (7.5.4.1)
        TYPESYM ft = (ml.First as PROPSYM)?.ReturnTypeSym ?? (ml.First as MEMBVARSYM)?.TypeSym;  // invoked: not a candidate unless a delegate
        // When the dot is the callee of a call, the first hit is a field or property of
        // non-delegate type, and extension methods of that name exist, the lookup is emptied. The
        // call then resolves to the extensions. Example: x.Foo() where Foo is an int property.
        if (ft != null && ft.GetAggregate()?.IsDelegate != true && tree.ParentNode?.Kind == NODEKIND.CALL && (tree.ParentNode as CALLNODE).Operand1 == tree && left.Kind != EXPRKIND.CLASS && ExtensionLevels(right.Name).Any())
            ml = new MemberLookup();
        return BindMemberResult(right, ml, type, left, typeArgs, flags);
    }

    static EXPRNSPACE NewNspace(BASENODE tree, NSAIDSYM ns)
    {
        EXPRNSPACE e = NewExpr<EXPRNSPACE>(tree, EXPRKIND.NSPACE, null);
        e.NsAidSym = ns;
        return e;
    }

    // obj: an instance, or an EXPRCLASS for a type.
    EXPR BindMemberResult(NAMENODE name, MemberLookup ml, TYPESYM typeSrc, EXPR obj, TypeArray typeArgs, BindFlags flags)
    {
        SYM first = ml.First;
        if (first is METHSYM || first == null)
        {
            EXPRMEMGRP grp = NewExpr<EXPRMEMGRP>(name, EXPRKIND.MEMGRP, symmgr.GetMethGrpType());
            grp.Name = name.Name;
            grp.NameNode = name;
            grp.TypeArguments = typeArgs;
            grp.SymKind = SYMKIND.METHSYM;
            grp.ParentTypeSym = typeSrc;
            grp.MethPropSym = first as METHPROPSYM;
            grp.ObjectExpr = obj;
            // One containing type is kept for each lookup result, in the same order as ml.Results.
            grp.ContainingTypeArray = symmgr.AllocParams(ml.Results.ConvertAll(r => (TYPESYM)r.AggTypeSym));
            // BindCall reads the full lookup back from here to resolve overloads, keyed by this
            // group node.
            groupLookups[grp] = ml;
            return grp;
        }
        // Type arguments are only valid on a method or a type.
        if (typeArgs.Count > 0 && !(first is AGGSYM)) return Err(name, CSCERRID.ERR_BadSKunknown, new ErrArg(first), new ErrArg(ResNo.CSCSTR_SK_METHOD));
        if (first is AGGSYM)
        {
            // Rebinding with the containing type that was found keeps that type's type arguments
            // on the nested type.
            SYM t = Compiler.ClsDeclRec.TypeBinder.BindRight(ml.Results[0].AggTypeSym, name, declContext);
            return t is TYPESYM ? NewClassExpr(name, t as TYPESYM) : NewError(name);
        }
        return BindMember(name, ml.Results[0], obj, (flags & BindFlags.LValue) != 0);
    }

    /// <summary>
    /// BindMemberResult fills this and BindCall reads it; an entry stays even if its group is never
    /// called.
    /// </summary>
    Dictionary<EXPRMEMGRP, MemberLookup> groupLookups = new Dictionary<EXPRMEMGRP, MemberLookup>();

    EXPR BindMember(BASENODE tree, SymWithType swt, EXPR obj, bool lvalue)
    {
        SYM sym = swt.Sym;
        Compiler.ClsDeclRec.TypeBinder.CheckDeprecated(tree, sym, declContext);
        // Only fields, properties and events are checked here; methods get their own static check
        // in BindCallToCandidates.
        bool isStaticMember = (sym as MEMBVARSYM)?.IsStatic ?? (sym as PROPSYM)?.IsStatic ?? (sym as EVENTSYM)?.IsStatic ?? false;
        // The object comes back as itself, as null when it should be dropped, or as an error node.
        obj = CheckStaticness(tree, sym, isStaticMember, obj);
        if (obj != null && !obj.IsOK) return obj;
        switch (sym)
        {
            case MEMBVARSYM field:
                if (field.IsConst)
                {
                    // A constant declared in source is evaluated through GetFieldConstant; one
                    // from metadata already carries its value. A null result gives an error node
                    // with no message added here.
                    CONSTVAL cv = field.ClassSym.IsSource ? GetFieldConstant(field, tree) : field.ConstVal;
                    if (cv == null) return NewError(tree);
                    // in an enum's initializers its members have the underlying type
                    return NewConst(parentAgg == field.ClassSym && parentAgg.IsEnum ? parentAgg.UnderlyingTypeSym : symmgr.SubstType(field.TypeSym, swt.AggTypeSym), cv.Value, tree);
                }
                // Usage tracking: a write marks the field assigned, a read marks it referenced.
                if (lvalue) field.IsAssigned = true; else field.IsReferenced = true;
                return field.FixedAggSym != null ? BindFixedBuffer(tree, field, swt.AggTypeSym, obj) : NewField(tree, field, swt.AggTypeSym, obj);
            case PROPSYM prop:
                EXPRPROP p = NewExpr<EXPRPROP>(tree, EXPRKIND.PROP, symmgr.SubstType(prop.ReturnTypeSym, swt.AggTypeSym));
                p.ObjectExpr = obj;
                p.SlotPropWithType.Sym = prop;
                p.SlotPropWithType.AggTypeSym = swt.AggTypeSym;
                // An accessor is recorded only if it exists. A missing getter is caught later by
                // CheckRValue when the property is used as a value.
                if (prop.GetMethodSym != null) { p.GetMethodWithType.Sym = prop.GetMethodSym; p.GetMethodWithType.AggTypeSym = swt.AggTypeSym; }
                if (prop.SetMethodSym != null) { p.SetMethodWithType.Sym = prop.SetMethodSym; p.SetMethodWithType.AggTypeSym = swt.AggTypeSym; }
                if (IsBase(obj)) p.Flags |= EXPRFLAG.BASECALL;
                return p;
            case EVENTSYM ev:
                MEMBVARSYM impl = ev.EventImplementSym as MEMBVARSYM;
                // Inside its own class, an event with a backing field binds as that field.
                // Anywhere else it becomes an EVENT node, which CheckRValue rejects as a value.
                if (impl != null && ev.ClassSym == parentAgg)
                {
                    if (lvalue) impl.IsAssigned = true; else impl.IsReferenced = true;
                    return NewField(tree, impl, swt.AggTypeSym, obj);
                }
                EXPREVENT e = NewExpr<EXPREVENT>(tree, EXPRKIND.EVENT, symmgr.SubstType(ev.TypeSym, swt.AggTypeSym));
                e.ObjectExpr = obj;
                e.EventWithType.Sym = ev;
                e.EventWithType.AggTypeSym = swt.AggTypeSym;
                return e;
            default:
                return NewError(tree);
        }
    }

    // Static members are used through a type, instance ones through an object; an implied this is dropped
    // for a static member (CS0120, CS0176, CS0236).
    EXPR CheckStaticness(BASENODE tree, SYM sym, bool isStaticMember, EXPR obj)
    {
        // No object at all stays null; there is nothing to check.
        if (obj == null) return null;
        bool implicitObj = implicitObjects.Contains(obj);
        if (isStaticMember)
        {
            // Static through a written instance is an error. Static through a type or an implied
            // this drops the object and returns null.
            if (obj.Kind != EXPRKIND.CLASS && !implicitObj) return Err(tree, CSCERRID.ERR_ObjectProhibited, new ErrArg(sym));
            return null;
        }
        // Example: in a field initializer, int x = y; where y is an instance field gives a class
        // object (inFieldInit) that is implied, so the error is ERR_FieldInitRefNonstatic rather
        // than ERR_ObjectRequired.
        if (obj.Kind == EXPRKIND.CLASS) return Err(tree, inFieldInit && implicitObj ? CSCERRID.ERR_FieldInitRefNonstatic : CSCERRID.ERR_ObjectRequired, new ErrArg(sym));
        return obj;
    }

    /// <summary>
    /// args and nodes stay parallel, with one entry each per argument in source order. A ref/out
    /// argument is bound as an lvalue and must be an assignable variable. Any other argument except
    /// a method group goes through CheckRValue.
    /// </summary>
    void BindArgs(BASENODE argsNode, List<EXPR> args, List<BASENODE> nodes)
    {
        foreach (BASENODE n in TypeBind.Nodes(argsNode))
        {
            bool byRef = (n.Flags & (NODEFLAGS.PARMMOD_REF | NODEFLAGS.PARMMOD_OUT)) != 0;
            EXPR e = BindExprCore(n, byRef ? BindFlags.LValue : 0);
            if (byRef)
            {
                if (e.IsOK && !IsVariable(e)) { Compiler.Error(n, CSCERRID.ERR_RefLvalueExpected); e = NewError(n); }
                else if (e.IsOK) CheckAssignable(e, n);
            }
            else if (e.Kind != EXPRKIND.MEMGRP) e = CheckRValue(e, false);
            args.Add(e);
            nodes.Add(n);
        }
    }

    /// <summary>
    /// Encodes a modifier as 0 for none, 1 for ref and 2 for out; ref wins if both flags are set. A
    /// null node, as with synthesized arguments, counts as 0. BadArgument and ResolveOverload
    /// compare this value with PARAMMODSYM.IsOut.
    /// </summary>
    static int ArgMod(BASENODE n) => n == null ? 0 : (n.Flags & NODEFLAGS.PARMMOD_REF) != 0 ? 1 : (n.Flags & NODEFLAGS.PARMMOD_OUT) != 0 ? 2 : 0;

    EXPR BindCall(CALLNODE tree, BindFlags flags)
    {
        // The arguments are bound even when the callee fails, so their own errors are still
        // reported.
        EXPR fn = BindExprCore(tree.Operand1, 0);
        List<EXPR> args = new List<EXPR>();
        List<BASENODE> nodes = new List<BASENODE>();
        BindArgs(tree.Operand2, args, nodes);
        if (!fn.IsOK) return fn;
        if (fn.Kind == EXPRKIND.MEMGRP)
        {
            EXPRMEMGRP grp = fn as EXPRMEMGRP;
            // A non-null result from BindExtensionCall is used as is; otherwise overloads are
            // resolved with the lookup saved for this group.
            return BindExtensionCall(grp, args, nodes) ?? BindCallToCandidates(grp.NameNode, groupLookups[grp], grp.ObjectExpr, args, nodes, grp.TypeArguments, grp.Name);
        }
        fn = CheckRValue(fn, false);
        // A value of delegate type is called through the delegate's Invoke method.
        if (fn.IsOK && fn.TypeSym.GetAggregate()?.IsDelegate == true)
        {
            MemberLookup ml = new MemberLookup();
            if (ml.Lookup(Compiler, fn.TypeSym, "Invoke", parentAgg, SYMBMASK.METHSYM, MemLookFlags.None))
                return BindCallToCandidates(tree.Operand1, ml, fn, args, nodes, null, "Invoke");
        }
        if (fn.IsOK)
        {
            // If the callee names a member, the error cites it; otherwise the callee is reported
            // as not being a method name.
            SYM sym = fn.GetSymWithType()?.Sym;
            if (sym != null) Compiler.Error(tree.Operand1, CSCERRID.ERR_NonInvocableMemberCalled, new ErrArg(sym));
            else Compiler.Error(tree.Operand1, CSCERRID.ERR_MethodNameExpected);
        }
        return NewError(tree);
    }

    /// <summary>
    /// One form of a function member to try. Ats is the constructed containing type and DeclType
    /// the type used for hiding. Params holds the substituted parameter types and MethArgs the
    /// method type arguments. Expanded marks the params form.
    /// </summary>
    class Cand
    {
        internal METHPROPSYM Sym;
        internal AGGTYPESYM Ats, DeclType;
        internal TypeArray Params, MethArgs;
        internal bool Expanded;
    }

    METHPROPSYM uninferred;     // a generic method whose type arguments could not be inferred (CS0411)

    /// <summary>
    /// Collects one candidate per method or property in the lookup, plus a second one for each
    /// params method whose last parameter is an array.
    /// </summary>
    List<Cand> MakeCandidates(MemberLookup ml, TypeArray typeArgs, List<EXPR> args)
    {
        List<Cand> list = new List<Cand>();
        // uninferred is reset on every call, so it reflects only the latest resolution.
        uninferred = null;
        for (int i = 0; i < ml.Results.Count; i++)
        {
            METHPROPSYM mps = ml.Results[i].Sym as METHPROPSYM;
            if (mps == null) continue;
            AGGTYPESYM ats = ml.Results[i].AggTypeSym;
            TypeArray tyVars = (mps as METHSYM)?.TypeVariables;
            TypeArray methArgs = null;
            if (TypeArray.Size(tyVars) > 0)
            {
                // Type arguments given in source take priority; they are inferred only when none
                // are given.
                methArgs = TypeArray.Size(typeArgs) == 0 ? InferTypeArgs(mps, ats, tyVars, args) : typeArgs;
                // A failed inference is remembered only when the argument count could fit, so the
                // can't-infer error is not reported for a plain count mismatch.
                if (methArgs == null && (args.Count == mps.ParameterTypes.Count || mps.IsParameterArray)) uninferred = mps;
                if (methArgs == null || methArgs.Count != tyVars.Count) continue;
            }
            else if (TypeArray.Size(typeArgs) > 0) continue;
            TypeArray pars = symmgr.SubstTypeArray(mps.ParameterTypes, ats, methArgs);
            Cand c = new Cand { Sym = mps, Ats = ats, DeclType = ml.DeclTypes[i], Params = pars, MethArgs = methArgs };
            list.Add(c);
            // Example: M(params int[] a) gives a normal candidate with one int[] parameter and an
            // expanded one that accepts any number of ints.
            if (mps.IsParameterArray && pars.Count > 0 && pars[pars.Count - 1] is ARRAYSYM)
                list.Add(new Cand { Sym = mps, Ats = ats, DeclType = c.DeclType, Params = pars, MethArgs = methArgs, Expanded = true });
        }
        return list;
    }

    // C# 2 inference: each argument's type is matched with its parameter's (through ref/out, T?, arrays, and the type
    // arguments of a generic type met among the argument type's bases and their interfaces); null when a type
    // variable stays unbound or its bounds have no one type that the others convert to.
    TypeArray InferTypeArgs(METHPROPSYM mps, AGGTYPESYM ats, TypeArray tyVars, List<EXPR> args)
    {
        // found[k] holds the inferred type for the method type variable with Index k.
        TYPESYM[] found = new TYPESYM[tyVars.Count];
        TypeArray pars = symmgr.SubstTypeArray(mps.ParameterTypes, ats);
        for (int i = 0; i < args.Count; i++)
        {
            int n = pars.Count;
            // The argument maps to the params element type when it is at or past the last
            // parameter, unless there are exactly n arguments and the last one is already an
            // array. Example: with parameters (string, T[]) and arguments ("a", 1, 2), indexes 1
            // and 2 both infer T from int.
            bool expand = mps.IsParameterArray && i >= n - 1 && !(args.Count == n && args[i].TypeSym is ARRAYSYM);
            // No parameters, or too many arguments for a non-params method, means inference fails.
            if (n == 0 || i >= n && !expand) return null;
            if (!Infer(expand ? (pars[n - 1] as ARRAYSYM).ElementTypeSym : pars[i], args[i].TypeSym, found)) return null;
        }
        // InferFromAnons gets the last pass; any type variable still unbound then makes the result
        // null.
        return !InferFromAnons(pars, tyVars, args, found) || Array.IndexOf(found, null) >= 0 ? null : symmgr.AllocParams(found);
    }

    bool Infer(TYPESYM p, TYPESYM a, TYPESYM[] found)
    {
        // ref/out is stripped and a nullable type is replaced by its aggregate type before
        // matching.
        p = (p as PARAMMODSYM)?.ParamTypeSym ?? p;
        p = (p as NUBSYM)?.GetAggTypeSym() ?? p;
        TYVARSYM tv = p as TYVARSYM;
        // An argument with no usable type adds nothing but does not fail inference.
        if (a == null || a is NULLSYM || a is METHGRPSYM || a.IsERRORSYM) return true;
        if (tv != null && tv.IsMethodTypeVariable)
        {
            TYPESYM f = found[tv.Index];
            // Two bounds conflict when neither converts to the other or each does. Example: found
            // int and argument string: neither converts, so inference fails. Found int and
            // argument long: int converts to long, so the bound becomes long. Found long and
            // argument int: long is kept.
            if (f != null && f != a && CanConvertType(a, f) == CanConvertType(f, a)) return false;
            if (f == null || CanConvertType(f, a)) found[tv.Index] = a;
            return true;
        }
        // An array parameter only infers from an array argument of the same rank, through the
        // element types; any other shape is ignored, not rejected.
        if (p is ARRAYSYM)
            return !(a is ARRAYSYM) || (a as ARRAYSYM).Rank != (p as ARRAYSYM).Rank || Infer((p as ARRAYSYM).ElementTypeSym, (a as ARRAYSYM).ElementTypeSym, found);
        AGGTYPESYM pa = p as AGGTYPESYM;
        if (pa == null || pa.AllTypeArguments.Count == 0) return true;
        // A rank-1 array argument matches a generic interface with one type argument through its
        // element type.
        if (a is ARRAYSYM && (a as ARRAYSYM).Rank == 1 && pa.IsInterfaceType() && pa.AllTypeArguments.Count == 1)   // T[] is an IList<T>
            return Infer(pa.AllTypeArguments[0], (a as ARRAYSYM).ElementTypeSym, found);
        // Searches the argument's type chain, each type before its interfaces, for the first type
        // built from the parameter's generic definition. With no match, nothing is inferred and
        // the call still returns true.
        AGGTYPESYM match = MemberLookup.SearchTypes(Compiler, a, false).Where(t => t != null).SelectMany(t => t.GetIfacesAll().List.OfType<AGGTYPESYM>().Prepend(t)).FirstOrDefault(t => t.GetAggregate() == pa.GetAggregate());
        for (int k = 0; match != null && k < pa.AllTypeArguments.Count; k++)
            if (!Infer(pa.AllTypeArguments[k], match.AllTypeArguments[k], found)) return false;
        return true;
    }

    /// <summary>
    /// Example: Params (int, string[]) in the expanded form gives string for every index from 1 up,
    /// for instance i=3.
    /// </summary>
    static TYPESYM ParamAt(Cand c, int i)
    {
        int n = c.Params.Count;
        return c.Expanded && i >= n - 1 ? (c.Params[n - 1] as ARRAYSYM).ElementTypeSym : c.Params[i];
    }

    /// <summary>
    /// The expanded form accepts n-1 or more arguments, with zero allowed for the params part; the
    /// normal form needs exactly n.
    /// </summary>
    static bool CountFits(Cand c, int count) => c.Expanded ? count >= c.Params.Count - 1 : count == c.Params.Count;

    // -1 if applicable, else the index of the first bad argument.
    int BadArgument(Cand c, List<EXPR> args, List<BASENODE> nodes)
    {
        // A ref/out parameter needs the matching modifier and an identical argument type (an error
        // type is tolerated). A value parameter needs no modifier and an implicit conversion. With
        // nodes null, every modifier counts as 0.
        for (int i = 0; i < args.Count; i++)
        {
            TYPESYM p = ParamAt(c, i);
            PARAMMODSYM mod = p as PARAMMODSYM;
            int argMod = ArgMod(nodes?[i]);
            if (mod != null ? argMod != (mod.IsOut ? 2 : 1) || args[i].TypeSym != mod.ParamTypeSym && TypeOK(args[i].TypeSym) : argMod != 0 || !CanConvert(args[i], p, ConvKind.Implicit))
                return i;
        }
        return -1;
    }

    // Reports CS1501, CS1502/CS1503, CS0121 ...; obj: instance or class.
    EXPR BindCallToCandidates(BASENODE tree, MemberLookup ml, EXPR obj, List<EXPR> args, List<BASENODE> nodes, TypeArray typeArgs, string name)
    {
        // A failed argument gives a silent error node, so no overload errors pile on top of it.
        foreach (EXPR a in args) if (!a.IsOK) return NewError(tree);
        Cand best = ResolveOverload(tree, ml, typeArgs, args, nodes, name, true);
        if (best == null) return NewError(tree);
        METHSYM meth = best.Sym as METHSYM;
        Compiler.ClsDeclRec.TypeBinder.CheckDeprecated(tree, meth, declContext);
        // Constraints are only checked when method type arguments were supplied or inferred.
        if (best.MethArgs != null) Compiler.ClsDeclRec.TypeBinder.CheckConstraints(tree, meth, meth.TypeVariables, best.MethArgs, best.Ats.AllTypeArguments, best.MethArgs);
        // A constructor takes no object, and its call has the constructed type itself.
        bool isCtor = meth?.IsCtor == true;
        EXPR o = isCtor ? null : CheckStaticness(tree, meth, meth.IsStatic, obj);
        if (o != null && !o.IsOK) return o;
        EXPRCALL call = NewExpr<EXPRCALL>(tree, EXPRKIND.CALL, isCtor ? (TYPESYM)best.Ats : symmgr.SubstType(meth.ReturnTypeSym, best.Ats, best.MethArgs));
        call.MethodWithInst.Sym = meth;
        call.MethodWithInst.AggTypeSym = best.Ats;
        call.MethodWithInst.TypeArguments = best.MethArgs;
        call.ObjectExpr = o;
        // Arguments are converted to the chosen candidate's parameter types, and a params tail is
        // packed into an array.
        call.ArgumentsExpr = ConvertArgs(best, args, nodes);
        if (IsBase(obj))
        {
            call.Flags |= EXPRFLAG.BASECALL;
            // A call through base to an abstract method is an error, but the call node is still
            // returned.
            if (meth.IsAbstract) Compiler.Error(tree, CSCERRID.ERR_AbstractBaseCall, new ErrArg(meth));
        }
        // Two kinds of call become a NOOP of the call's type, dropping the call and its arguments:
        // a partial method with no implementation, and a method whose [Conditional] symbols are
        // all undefined in the calling file's module. A null symbol list keeps the call.
        if (meth.IsPartialDef && !meth.IsPartialImpl || ConditionalNames(meth)?.Exists(declContext.GetInputFile().SourceData.Module.IsSymbolDefined) == false)
            return NewExpr<EXPRNOOP>(tree, EXPRKIND.NOOP, call.TypeSym);
        return call;
    }

    // The [Conditional] symbols of meth (unless the calling file defines one, its calls are left out); an override
    // has those of the method it overrides.
    static List<string> ConditionalNames(METHSYM meth) => meth.IsOverride && meth.SlotSymWithType.Sym is METHSYM slot ? ConditionalNames(slot) : meth.ConditionalSymbolNameList;

    /// <summary>
    /// ref/out arguments are not converted; their TypeSym is overwritten with the PARAMMODSYM,
    /// which changes the caller's args list. Example: M(int, params string[]) with (1, "a", "b")
    /// gives (converted 1, ARRINIT{"a", "b"} with DimSizes [2]).
    /// </summary>
    EXPR ConvertArgs(Cand c, List<EXPR> args, List<BASENODE> nodes)
    {
        List<EXPR> list = new List<EXPR>();
        int fixedCount = c.Expanded ? c.Params.Count - 1 : c.Params.Count;
        for (int i = 0; i < fixedCount; i++)
        {
            PARAMMODSYM mod = c.Params[i] as PARAMMODSYM;
            if (mod != null) { args[i].TypeSym = mod; list.Add(args[i]); }
            else list.Add(MustConvert(args[i], c.Params[i], nodes?[i]));
        }
        if (c.Expanded)
        {
            ARRAYSYM arr = c.Params[fixedCount] as ARRAYSYM;
            List<EXPR> elems = new List<EXPR>();
            for (int i = fixedCount; i < args.Count; i++) elems.Add(MustConvert(args[i], arr.ElementTypeSym, nodes?[i]));
            EXPRARRINIT init = NewExpr<EXPRARRINIT>(null, EXPRKIND.ARRINIT, arr);
            init.ArgumentsExpr = NewList(elems);
            init.DimSizes.Add(elems.Count);
            list.Add(init);
        }
        return NewList(list);
    }

    Cand ResolveOverload(BASENODE tree, MemberLookup ml, TypeArray typeArgs, List<EXPR> args, List<BASENODE> nodes, string name, bool report)
    {
        List<Cand> cands = MakeCandidates(ml, typeArgs, args);
        // A candidate is applicable when its argument count fits and BadArgument finds no bad
        // argument.
        List<Cand> ok = cands.FindAll(c => CountFits(c, args.Count) && BadArgument(c, args, nodes) < 0);
        // Only the most derived types' methods stay.
        ok.RemoveAll(c => ok.Exists(d => d.DeclType != c.DeclType && Compiler.IsBaseType(d.DeclType, c.DeclType)));
        if (ok.Count == 0)
        {
            // In silent mode (report false) failure just returns null, which BindPatternCall
            // relies on.
            if (!report) return null;
            bool isCtor = (ml.First as METHSYM)?.IsCtor == true;
            // The candidate chosen for the error message is the first one whose count fits, with
            // the normal form preferred over the expanded one.
            Cand near = cands.Find(c => CountFits(c, args.Count) && !c.Expanded) ?? cands.Find(c => CountFits(c, args.Count));
            if (near == null)
            {
                // With no count match, the error picks the first case that applies: type arguments
                // that could not be inferred, a constructor count error, no constructors, or an
                // argument count error.
                if (uninferred != null) Compiler.Error(tree, CSCERRID.ERR_CantInferMethTypeArgs, new ErrArg(uninferred));
                else if (isCtor) Compiler.Error(tree, CSCERRID.ERR_BadCtorArgCount, new ErrArg(ml.Results.Count > 0 ? ml.Results[0].AggTypeSym : null), new ErrArg(args.Count));
                else if (ml.First == null) Compiler.Error(tree, CSCERRID.ERR_NoConstructors, new ErrArg(name));
                else Compiler.Error(tree, CSCERRID.ERR_BadArgCount, new ErrArg(name), new ErrArg(args.Count));
                return null;
            }
            Compiler.Error(tree, CSCERRID.ERR_BadArgTypes, new ErrArg(near.Sym));
            // The follow-up error cites the first bad argument by its 1-based position (bad + 1),
            // naming a missing or extra ref/out before a type mismatch.
            int bad = BadArgument(near, args, nodes);
            if (bad >= 0)
            {
                TYPESYM p = ParamAt(near, bad);
                int argMod = ArgMod(nodes?[bad]);
                BASENODE at = nodes?[bad] ?? tree;
                if (p is PARAMMODSYM && argMod != ((p as PARAMMODSYM).IsOut ? 2 : 1)) Compiler.Error(at, CSCERRID.ERR_BadArgRef, new ErrArg(bad + 1), new ErrArg((p as PARAMMODSYM).IsOut ? "out" : "ref"));
                else if (!(p is PARAMMODSYM) && argMod != 0) Compiler.Error(at, CSCERRID.ERR_BadArgExtraRef, new ErrArg(bad + 1), new ErrArg(argMod == 2 ? "out" : "ref"));
                else Compiler.Error(at, CSCERRID.ERR_BadArgType, new ErrArg(bad + 1), new ErrArg(args[bad].TypeSym), new ErrArg(p));
            }
            return null;
        }
        Cand best = ok[0];
        // A single pass keeps whichever candidate is strictly better than the current best.
        foreach (Cand c in ok) if (c != best && Better(c, best, args) > 0) best = c;
        // The winner must then beat every other candidate; any candidate it does not beat means
        // ambiguity. Silent mode returns the winner anyway.
        foreach (Cand c in ok)
            if (c != best && Better(best, c, args) <= 0)
            {
                if (report) Compiler.Error(tree, CSCERRID.ERR_AmbigCall, new ErrArg(best.Sym), new ErrArg(c.Sym));
                return report ? null : best;
            }
        return best;
    }

    // 1: a is the better function member for args, -1: b is, 0: neither.
    int Better(Cand a, Cand b, List<EXPR> args)
    {
        bool aBetter = false, bBetter = false;
        for (int i = 0; i < args.Count; i++)
        {
            TYPESYM pa = ParamAt(a, i), pb = ParamAt(b, i);
            // An identical parameter type on both sides tells nothing for that argument.
            if (pa == pb) continue;
            int r = BetterConversion(args[i], pa, pb);
            aBetter |= r > 0;
            bBetter |= r < 0;
        }
        if (aBetter != bBetter) return aBetter ? 1 : -1;
        // If each side is better for some argument, neither wins.
        if (aBetter) return 0;
        if (a.Expanded != b.Expanded) return a.Expanded ? -1 : 1;
        bool ag = TypeArray.Size(a.MethArgs) > 0, bg = TypeArray.Size(b.MethArgs) > 0;
        if (ag != bg) return ag ? -1 : 1;
        // The side with more parameters wins. Example: a with 3 parameters against b with 2 gives
        // 1.
        if (a.Params.Count != b.Params.Count) return a.Params.Count - b.Params.Count;
        HashSet<int> spec = new HashSet<int>();
        for (int i = 0; i < args.Count; i++) MoreSpecific(ParamAt(new Cand { Params = a.Sym.ParameterTypes, Expanded = a.Expanded }, i), ParamAt(new Cand { Params = b.Sym.ParameterTypes, Expanded = b.Expanded }, i), spec);
        // The unsubstituted declared types are compared. Only a one-sided result counts; mixed
        // directions, or none at all, give 0.
        return spec.Count == 1 ? spec.First() : 0;
    }

    // C# 3: a parameter type is more specific than a type parameter, a constructed type when its arguments are.
    static void MoreSpecific(TYPESYM x, TYPESYM y, HashSet<int> r)
    {
        // Adds 1 where x is more specific than y and -1 where y is. Arrays recurse on their
        // ParentSym, and the same generic type recurses on each pair of type arguments.
        if (x is TYVARSYM != y is TYVARSYM) r.Add(x is TYVARSYM ? -1 : 1);
        else if (x is ARRAYSYM && y is ARRAYSYM) MoreSpecific(x.ParentSym as TYPESYM, y.ParentSym as TYPESYM, r);
        else if (x is AGGTYPESYM && x.GetAggregate() == y.GetAggregate())
            for (int k = 0; k < (x as AGGTYPESYM).AllTypeArguments.Count; k++) MoreSpecific((x as AGGTYPESYM).AllTypeArguments[k], (y as AGGTYPESYM).AllTypeArguments[k], r);
    }

    int BetterConversion(EXPR arg, TYPESYM t1, TYPESYM t2)
    {
        // For an anonymous-method argument, AnonBetter adjusts the comparison; a null result means
        // neither side is better.
        if (arg.TypeSym is ANONMETHSYM && (arg = AnonBetter(arg, ref t1, ref t2)) == null) return 0;
        TYPESYM s = arg.TypeSym;
        if (s == t1) return 1;
        if (s == t2) return -1;
        // If only one target type converts to the other, that one is better.
        bool c12 = CanConvertType(t1, t2), c21 = CanConvertType(t2, t1);
        if (c12 != c21) return c12 ? 1 : -1;
        PREDEFTYPE p1 = t1.GetPredefType(), p2 = t2.GetPredefType();
        // Example: an int argument against long and ulong: neither type matches and neither
        // converts, so SignedBetter(LONG, ULONG) makes long better.
        if (SignedBetter(p1, p2)) return 1;
        if (SignedBetter(p2, p1)) return -1;
        return 0;
    }

    /// <summary>
    /// True when s is a signed type and u is an unsigned type of equal or larger size.
    /// </summary>
    static bool SignedBetter(PREDEFTYPE s, PREDEFTYPE u)
    {
        switch (s)
        {
            case PREDEFTYPE.SBYTE: return u == PREDEFTYPE.BYTE || u == PREDEFTYPE.USHORT || u == PREDEFTYPE.UINT || u == PREDEFTYPE.ULONG;
            case PREDEFTYPE.SHORT: return u == PREDEFTYPE.USHORT || u == PREDEFTYPE.UINT || u == PREDEFTYPE.ULONG;
            case PREDEFTYPE.INT: return u == PREDEFTYPE.UINT || u == PREDEFTYPE.ULONG;
            case PREDEFTYPE.LONG: return u == PREDEFTYPE.ULONG;
            default: return false;
        }
    }

    // A call of a method without arguments found by name on obj (foreach and using patterns); null if none.
    EXPR BindPatternCall(BASENODE tree, EXPR obj, string name, params EXPR[] args)
    {
        // The lookup is resolved silently first, so a missing or static method returns null with
        // no error. The call is then rebound with reporting.
        MemberLookup ml = new MemberLookup();
        if (!ml.Lookup(Compiler, obj.TypeSym, name, parentAgg, SYMBMASK.METHSYM, MemLookFlags.None)) return null;
        List<EXPR> list = new List<EXPR>(args);
        Cand best = ResolveOverload(tree, ml, null, list, null, name, false);
        if (best == null || (best.Sym as METHSYM).IsStatic) return null;
        return BindCallToCandidates(tree, ml, obj, list, null, null, name);
    }

    /// <summary>
    /// Only the first property in the lookup is used, and only if it has a getter; otherwise the
    /// result is null.
    /// </summary>
    EXPR BindPatternProperty(BASENODE tree, EXPR obj, string name)
    {
        MemberLookup ml = new MemberLookup();
        if (!ml.Lookup(Compiler, obj.TypeSym, name, parentAgg, SYMBMASK.PROPSYM, MemLookFlags.None) || (ml.First as PROPSYM).GetMethodSym == null) return null;
        return BindMember(tree, ml.Results[0], obj, false);
    }

    EXPR BindStaticCall(BASENODE tree, AGGTYPESYM type, string name, params EXPR[] args)
    {
        MemberLookup ml = new MemberLookup();
        // A null type, or a missing method, reports ERR_NoSuchMember.
        if (type == null || !ml.Lookup(Compiler, type, name, parentAgg, SYMBMASK.METHSYM, MemLookFlags.None)) return Err(tree, CSCERRID.ERR_NoSuchMember, new ErrArg(type), new ErrArg(name));
        // The object is a class expression, so an instance method found here fails in
        // CheckStaticness.
        return BindCallToCandidates(tree, ml, NewClassExpr(tree, type), new List<EXPR>(args), null, null, name);
    }

    EXPR BindNewNode(NEWNODE tree)
    {
        if (tree.IsAnonymousObjectCreation) return BindAnonObject(tree);
        // Any array shape goes to BindNewArray: implicitly typed, with an array type, or an
        // initializer with no type.
        if (tree.IsImplicitlyTypedArray || tree.TypeNode?.Kind == NODEKIND.ARRAYTYPE || (tree.TypeNode == null && tree.InitialNode != null))
            return BindNewArray(tree);
        if ((tree.Flags & NODEFLAGS.NEW_STACKALLOC) != 0) return BindStackAlloc(tree);
        TYPESYM type = BindType(tree.TypeNode);
        if (type == null) return NewError(tree);
        List<EXPR> args = new List<EXPR>();
        List<BASENODE> nodes = new List<BASENODE>();
        BindArgs(tree.ArgumentsNode, args, nodes);
        // For a nullable type, the aggregate type is used to find constructors.
        AGGTYPESYM ats = type as AGGTYPESYM ?? (type as NUBSYM)?.GetAggTypeSym();
        if (type is TYVARSYM)
        {
            // A type variable can only be created when CanNew allows it.
            if (!(type as TYVARSYM).CanNew()) return Err(tree, CSCERRID.ERR_NoNewTyvar, new ErrArg(type));
            // Activator.CreateInstance<T>(), as csc emits it
            MemberLookup ml = new MemberLookup();
            ml.Lookup(Compiler, ats = GetPredef(PREDEFTYPE.ACTIVATOR), "CreateInstance", null, SYMBMASK.METHSYM, MemLookFlags.NoBases);
            return BindCallToCandidates(tree, ml, NewClassExpr(tree, ats), args, nodes, symmgr.AllocParams(new List<TYPESYM> { type }), "CreateInstance");
        }
        // Any other non-aggregate type cannot be created with new.
        if (ats == null) return Err(tree.TypeNode, CSCERRID.ERR_NoNewAbstract, new ErrArg(type));
        if (ats.GetAggregate().IsDelegate) return BindNewDelegate(tree, ats, args);
        EXPR obj = BindNew(tree, ats, args, nodes);
        // The result type is reset to the type as written, so a nullable keeps its nullable type.
        if (obj.IsOK) obj.TypeSym = type;
        if (tree.InitialNode == null || !obj.IsOK) return obj;
        // an initializer: SEQUENCE(tmp = new T(..), SEQUENCE(each member set or Add, .. tmp))
        LOCVARSYM tmp = NewTemp(type, "init");
        List<EXPR> steps = new List<EXPR> { NewBinop(tree, EXPRKIND.ASSG, type, NewLocal(tree, tmp), obj) };
        BindInitializer(tree, NewLocal(tree, tmp), steps);
        EXPR result = NewLocal(tree, tmp);
        for (int i = steps.Count - 1; i >= 0; i--) result = NewBinop(tree, EXPRKIND.SEQUENCE, type, steps[i], result);
        return result;
    }

    // Object initializer (MOD_PRIVATE): members set, a nested '{..}' on the member's value; collection
    // initializer: Add called with each element (the items of a '{a, b}').
    void BindInitializer(NEWNODE tree, EXPR target, List<EXPR> steps)
    {
        // The MOD_PRIVATE flag selects the object initializer form; without it, the node is a
        // collection initializer.
        bool members = (tree.Flags & NODEFLAGS.MOD_PRIVATE) != 0;
        foreach (BASENODE n in TypeBind.Nodes(tree.InitialNode))
        {
            BINOPNODE assg = n as BINOPNODE;
            NAMENODE name = assg?.Operand1 as NAMENODE;
            MemberLookup ml = new MemberLookup();
            if (!members)
            {
                // A braced item {a, b} becomes Add(a, b); a plain item becomes Add(item).
                List<EXPR> args = (n.Kind == NODEKIND.ARRAYINIT ? TypeBind.Nodes((n as UNOPNODE).Operand) : new[] { n }).Select(BindRValue).ToList();
                ml.Lookup(Compiler, target.TypeSym, "Add", parentAgg, SYMBMASK.METHSYM, MemLookFlags.None);
                steps.Add(ml.Results.Count == 0 ? Err(n, CSCERRID.ERR_NoSuchMember, new ErrArg(target.TypeSym), new ErrArg("Add"))
                    : BindCallToCandidates(n, ml, target, args, null, null, "Add"));
            }
            else if (name == null || !ml.Lookup(Compiler, target.TypeSym, name.Name, parentAgg, SYMBMASK.MEMBVARSYM | SYMBMASK.PROPSYM, MemLookFlags.None))
                steps.Add(Err(n, CSCERRID.ERR_NoSuchMember, new ErrArg(target.TypeSym), new ErrArg(name?.Name)));
            else if (assg.Operand2 is NEWNODE && (assg.Operand2 as NEWNODE).TypeNode == null)
                BindInitializer(assg.Operand2 as NEWNODE, BindMember(name, ml.Results[0], target, false), steps);
            else
            {
                // The member is bound as a write, must be assignable, and gets the value converted
                // to its type; otherwise the bad member node is kept as the step.
                EXPR member = BindMember(name, ml.Results[0], target, true);
                steps.Add(member.IsOK && CheckAssignable(member, name) ? NewBinop(n, EXPRKIND.ASSG, member.TypeSym, member, MustConvert(BindRValue(assg.Operand2), member.TypeSym, assg.Operand2)) : member);
            }
        }
    }

    EXPR BindNew(BASENODE tree, AGGTYPESYM type, List<EXPR> args, List<BASENODE> nodes)
    {
        AGGSYM agg = type.GetAggregate();
        // Abstract classes and interfaces cannot be created.
        if (agg.IsAbstract || agg.IsInterface) return Err(tree, CSCERRID.ERR_NoNewAbstract, new ErrArg(type));
        // A struct or enum with no arguments needs no constructor call. Simple types and enums
        // become a constant zero, and other structs become ZEROINIT.
        if ((agg.IsStruct || agg.IsEnum) && args.Count == 0)
        {
            EXPRZEROINIT z = NewExpr<EXPRZEROINIT>(tree, EXPRKIND.ZEROINIT, type);
            return type.IsSimpleType() || agg.IsEnum ? (EXPR)NewConst(type, ZeroOf(type), tree) : z;
        }
        MemberLookup ml = new MemberLookup();
        ml.Lookup(Compiler, type, Compiler.NameManager.GetPredefinedName(PREDEFNAME.CTOR), parentAgg, SYMBMASK.METHSYM, MemLookFlags.NoBases);
        if (ml.Results.Count == 0 && ml.Inaccessible != null) return Err(tree, CSCERRID.ERR_BadAccess, new ErrArg(ml.Inaccessible));
        // A placeholder entry with no symbol gives ResolveOverload a containing type for the
        // constructor count error. MakeCandidates skips it, because its Sym is not a METHPROPSYM.
        if (ml.Results.Count == 0) ml.Results.Add(new SymWithType { AggTypeSym = type });   // for CS1729
        EXPR call = BindCallToCandidates(tree, ml, null, args, nodes, null, CtorErrorName(type));
        // NEWOBJCALL is set only on a successful call node.
        if (call.Kind == EXPRKIND.CALL) call.Flags |= EXPRFLAG.NEWOBJCALL;
        return call;
    }

    /// <summary>
    /// The constructor errors cite the aggregate's plain name.
    /// </summary>
    static string CtorErrorName(AGGTYPESYM type) => type.GetAggregate().Name;

    EXPR BindNewArray(NEWNODE tree)
    {
        ARRAYSYM type = null;
        if (tree.TypeNode != null && !tree.IsImplicitlyTypedArray)
        {
            type = BindType(tree.TypeNode) as ARRAYSYM;
            if (type == null) return NewError(tree);
        }
        List<EXPR> dims = new List<EXPR>();
        AGGTYPESYM intType = GetPredef(PREDEFTYPE.INT);
        foreach (BASENODE d in TypeBind.Nodes(tree.ArgumentsNode))
        {
            EXPR e = BindRValue(d);
            EXPR dim = null;
            // Each size is converted to the first of int, uint, long and ulong that it implicitly
            // converts to; if none fits, the conversion to int reports the error.
            foreach (PREDEFTYPE pt in new[] { PREDEFTYPE.INT, PREDEFTYPE.UINT, PREDEFTYPE.LONG, PREDEFTYPE.ULONG })
                if (dim == null && CanConvert(e, GetPredef(pt), ConvKind.Implicit)) dim = MustConvert(e, GetPredef(pt), d);
            dim = dim ?? MustConvert(e, intType, d);
            // A negative constant of a signed type is reported, but the size is still kept.
            if (dim.Kind == EXPRKIND.CONSTANT && dim.TypeSym.FundamentalType() != FUNDTYPE.U4 && dim.TypeSym.FundamentalType() != FUNDTYPE.U8 && (dim as EXPRCONSTANT).ConstVal.GetLong() < 0)
                Compiler.Error(d, CSCERRID.ERR_NegativeArraySize);
            dims.Add(dim);
        }
        // When sizes are given, their count must equal the array rank.
        if (type != null && dims.Count > 0 && dims.Count != type.Rank) return Err(tree, CSCERRID.ERR_BadIndexCount, new ErrArg(type.Rank));
        if (tree.InitialNode == null)
        {
            if (dims.Count == 0) return Err(tree, CSCERRID.ERR_BadIndexCount, new ErrArg(type.Rank));
            return NewBinop(tree, EXPRKIND.NEWARRAY, type, NewList(dims), null);
        }
        // Implicitly typed arrays go to BindImplicitArray.
        if (type == null) return BindImplicitArray(tree);
        List<int> sizes = null;
        if (dims.Count > 0)
        {
            sizes = new List<int>();
            foreach (EXPR d in dims)
            {
                // When an initializer is present, every given size must be a constant.
                if (d.Kind != EXPRKIND.CONSTANT) return Err(d.TreeNode, CSCERRID.ERR_ConstantExpected);
                sizes.Add((d as EXPRCONSTANT).ConstVal.GetInt());
            }
        }
        return BindArrayInit(tree.InitialNode as UNOPNODE, type, sizes);
    }

    // { a, b, ... } of an array type: elements in row order, with the size of each dimension.
    EXPR BindArrayInit(UNOPNODE init, ARRAYSYM type, List<int> sizes)
    {
        EXPRARRINIT e = NewExpr<EXPRARRINIT>(init, EXPRKIND.ARRINIT, type);
        List<EXPR> elems = new List<EXPR>();
        // -1 marks a dimension whose size has not been counted yet.
        for (int i = 0; i < type.Rank; i++) e.DimSizes.Add(-1);
        bool ok = BindArrayInitDim(init, type, 0, e.DimSizes, elems);
        if (sizes != null)
            for (int i = 0; i < sizes.Count && i < e.DimSizes.Count; i++)
                if (sizes[i] != e.DimSizes[i]) { Compiler.Error(init, CSCERRID.ERR_ArrayInitializerIncorrectLength, new ErrArg(sizes[i])); ok = false; }
        if (!ok) return NewError(init);
        e.ArgumentsExpr = NewList(elems);
        e.Flags |= EXPRFLAG.ARRAYINIT;
        return e;
    }

    /// <summary>
    /// Recursive: every level above the last must hold nested braces, and the last level's items
    /// are converted to the element type. The first list at each depth sets that dimension's size,
    /// and every later list must match it. Example: {{1,2},{3}} sets size 2 from the first row, so
    /// the second row is an error.
    /// </summary>
    bool BindArrayInitDim(UNOPNODE init, ARRAYSYM type, int dim, List<int> dimSizes, List<EXPR> elems)
    {
        int count = 0;
        bool ok = true;
        foreach (BASENODE n in TypeBind.Nodes(init?.Operand))
        {
            count++;
            if (dim + 1 < type.Rank)
            {
                if (n.Kind != NODEKIND.ARRAYINIT) { Compiler.Error(n, CSCERRID.ERR_ArrayInitInBadPlace); ok = false; continue; }
                ok &= BindArrayInitDim(n as UNOPNODE, type, dim + 1, dimSizes, elems);
            }
            else elems.Add(BindInitializerValue(n, type.ElementTypeSym));
        }
        if (dimSizes[dim] < 0) dimSizes[dim] = count;
        else if (dimSizes[dim] != count) { Compiler.Error(init, CSCERRID.ERR_ArrayInitializerIncorrectLength, new ErrArg(dimSizes[dim])); ok = false; }
        return ok;
    }

    EXPR BindElementAccess(CALLNODE tree)
    {
        EXPR obj = BindExprCore(tree.Operand1, 0);
        if (obj.Kind != EXPRKIND.CLASS) obj = CheckRValue(obj, false);
        List<EXPR> args = new List<EXPR>();
        List<BASENODE> nodes = new List<BASENODE>();
        BindArgs(tree.Operand2, args, nodes);
        if (!obj.IsOK || args.Exists(a => !a.IsOK)) return NewError(tree);
        // On a pointer, p[i] is bound as *(p + i).
        if (obj.TypeSym is PTRSYM && args.Count == 1) return BindIndir(tree, BindPtrOp(tree, EXPRKIND.ADD, obj, args[0]));
        ARRAYSYM arr = obj.TypeSym as ARRAYSYM;
        if (arr != null && obj.Kind != EXPRKIND.CLASS)
        {
            // An array index needs exactly one index per dimension, each converted as in
            // BindNewArray.
            if (args.Count != arr.Rank) return Err(tree, CSCERRID.ERR_BadIndexCount, new ErrArg(arr.Rank));
            List<EXPR> indices = new List<EXPR>();
            for (int i = 0; i < args.Count; i++)
            {
                EXPR idx = null;
                foreach (PREDEFTYPE pt in new[] { PREDEFTYPE.INT, PREDEFTYPE.UINT, PREDEFTYPE.LONG, PREDEFTYPE.ULONG })
                    if (idx == null && CanConvert(args[i], GetPredef(pt), ConvKind.Implicit)) idx = MustConvert(args[i], GetPredef(pt), nodes[i]);
                indices.Add(idx ?? MustConvert(args[i], GetPredef(PREDEFTYPE.INT), nodes[i]));
            }
            return NewBinop(tree, EXPRKIND.ARRINDEX, arr.ElementTypeSym, obj, NewList(indices));
        }
        MemberLookup ml = new MemberLookup();
        // A type name cannot be indexed; any other type needs an indexer found under the internal
        // indexer name.
        if (obj.Kind == EXPRKIND.CLASS || !ml.Lookup(Compiler, obj.TypeSym, Compiler.NameManager.GetPredefinedName(PREDEFNAME.INDEXERINTERNAL), parentAgg, SYMBMASK.PROPSYM, MemLookFlags.None)) return Err(tree, CSCERRID.ERR_BadIndexLHS, new ErrArg(obj.TypeSym));
        // The indexer overloads are resolved, with "this" as the name in messages.
        Cand best = ResolveOverload(tree, ml, null, args, nodes, "this", true);
        if (best == null) return NewError(tree);
        EXPRPROP p = BindMember(tree, new SymWithType { Sym = best.Sym, AggTypeSym = best.Ats }, obj, false) as EXPRPROP;
        // The converted arguments go onto the property node, which carries both accessors for
        // later use.
        if (p != null) p.ArgumentsExpr = ConvertArgs(best, args, nodes);
        return (EXPR)p ?? NewError(tree);
    }
}
}
