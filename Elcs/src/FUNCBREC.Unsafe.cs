/*
 * Binds unsafe-code constructs into EXPR trees: address-of, pointer indirection, pointer
 * arithmetic and comparison, stackalloc, fixed size buffer access and the fixed statement.
 * BindExprCore is the gate every bound expression passes through, and it rejects a pointer-typed
 * result outside an unsafe context. InUnsafe lets an explicit UnsafeState override the syntax
 * context. BindAddr and BindIndir build ADDR and INDIR nodes, BindPtrOp scales integer operands by
 * ElemSize, and BindFixed lowers a fixed statement into a block whose pinned locals are set to
 * null after the body.
 */
using System.Collections.Generic;

namespace Elcs {
// Unsafe code: &x (ADDR), *p, p->f, p[i] (INDIR), pointer arithmetic, stackalloc (LOCALLOC), fixed size buffers, fixed.
internal partial class FUNCBREC
{
    /// <summary>
    /// A value set by SetUnsafe wins; when UnsafeState is null (after ResetUnsafe), the answer
    /// comes from the syntax around tree.
    /// </summary>
    bool InUnsafe(BASENODE tree) => UnsafeState ?? TypeBind.IsUnsafeContext(tree);

    EXPR BindExprCore(BASENODE tree, BindFlags flags)
    {
        EXPR e = BindExprKind(tree, flags);
        // A pointer-typed result needs an unsafe context. A CLASS expression, the kind
        // NewClassExpr builds, is exempt.
        return e.TypeSym is PTRSYM && e.Kind != EXPRKIND.CLASS && !InUnsafe(tree) ? Err(tree, CSCERRID.ERR_UnsafeNeeded) : e;
    }

    /// <summary>
    /// True for an unmanaged type. For a managed type, ERR_ManagedAddr is reported through Err.
    /// </summary>
    bool CheckUnmanaged(BASENODE tree, TYPESYM t) => !TypeBind.IsManaged(t) || Err(tree, CSCERRID.ERR_ManagedAddr, new ErrArg(t)) == null;

    // Locals, value parameters, *p and their struct fields do not move.
    static bool IsFixedVariable(EXPR e)
    {
        // A field is fixed only when it is an instance field of a value type and its object
        // expression is itself fixed, so s.a.b recurses down to s. Reference parameters and this
        // are never fixed; DeclareParameters makes this a reference parameter in a struct.
        EXPRFIELD f = e as EXPRFIELD;
        LOCVARSYM l = (e as EXPRLOCAL)?.LocVarSym;
        return f != null ? !f.FieldWithType.FieldSym.IsStatic && f.ObjectExpr.TypeSym.IsValueType() && IsFixedVariable(f.ObjectExpr)
            : e.Kind == EXPRKIND.INDIR || l != null && !l.LocSlotInfo.IsReferenceParameter && !l.IsThis;
    }

    EXPR BindAddr(BASENODE tree, BASENODE operand, bool inFixed)
    {
        // The operand is bound as an lvalue, so it names storage rather than a value.
        EXPR e = BindExprCore(operand, BindFlags.LValue);
        if (!e.IsOK) return e;
        // Only variables or *p may have their address taken. A const local is a LOCAL but has no
        // storage, so it is rejected.
        if (!IsVariable(e) && e.Kind != EXPRKIND.INDIR || (e as EXPRLOCAL)?.LocVarSym.IsConst == true) return Err(tree, CSCERRID.ERR_InvalidAddrOp);
        if (!CheckUnmanaged(tree, e.TypeSym)) return NewError(tree);
        // inFixed is true only from BindFixed, where the statement pins movable storage. Elsewhere
        // a movable operand, such as a class field, gives ERR_FixedNeeded. An operand of type T
        // yields T*.
        return inFixed || IsFixedVariable(e) ? NewBinop(tree, EXPRKIND.ADDR, symmgr.GetPtrType(e.TypeSym), e, null) : Err(tree, CSCERRID.ERR_FixedNeeded);
    }

    EXPR BindIndir(BASENODE tree, EXPR p)
    {
        TYPESYM t = (p.TypeSym as PTRSYM)?.BaseTypeSym;
        // Checks run in order: an error operand passes through, then a non-pointer gives
        // ERR_PtrExpected, then void* gives ERR_VoidError because there is no value to read.
        // Otherwise T* yields an INDIR of type T.
        return !p.IsOK ? p : t == null ? Err(tree, CSCERRID.ERR_PtrExpected) : t.IsVOIDSYM ? Err(tree, CSCERRID.ERR_VoidError) : NewBinop(tree, EXPRKIND.INDIR, t, p, null);
    }

    EXPR BindFixedBuffer(BASENODE tree, MEMBVARSYM field, AGGTYPESYM ats, EXPR obj)
    {
        EXPR buf = NewField(tree, field, ats, obj);
        // The buffer field is retyped as its nested FixedAggSym struct. The result is the address
        // of that struct's FixedElementField, typed as the buffer field's own TypeSym.
        buf.TypeSym = field.FixedAggSym.GetThisType();
        MEMBVARSYM elem = symmgr.LookupAggMember("FixedElementField", field.FixedAggSym, SYMBMASK.MEMBVARSYM) as MEMBVARSYM;
        return NewBinop(tree, EXPRKIND.ADDR, field.TypeSym, NewField(tree, elem, (AGGTYPESYM)buf.TypeSym, buf), null);
    }

    /// <summary>
    /// The size is a constant when SizeOf reports a positive size, e.g. 4 for int, so the scaling
    /// folds to n * 4. Otherwise a SIZEOF node for t is left in the tree.
    /// </summary>
    EXPR ElemSize(BASENODE tree, TYPESYM t) => SizeOf(t) > 0 ? NewConst(GetPredef(PREDEFTYPE.INT), SizeOf(t), tree)
        : (EXPR)new EXPRSIZEOF { Kind = EXPRKIND.SIZEOF, TreeNode = tree, TypeSym = GetPredef(PREDEFTYPE.INT), SourceTypeSym = t };

    // Comparisons (as void*), p + n, n + p, p - n (n times the element size), p - q (a long).
    EXPR BindPtrOp(BASENODE tree, EXPRKIND ek, EXPR a, EXPR b)
    {
        PTRSYM vp = symmgr.GetPtrType(symmgr.GetVoid()), pa = a.TypeSym as PTRSYM, pb = b.TypeSym as PTRSYM;
        // Relational operators accept any two operands that convert implicitly to void* and yield
        // bool. This also lets pointers of different types be compared.
        if (IsRelational(ek) && CanConvert(a, vp, ConvKind.Implicit) && CanConvert(b, vp, ConvKind.Implicit))
            return NewBinop(tree, ek, GetPredef(PREDEFTYPE.BOOL), MustConvert(a, vp, tree), MustConvert(b, vp, tree));
        // n + p is swapped to p + n, so from here on the pointer is always in a.
        if (ek == EXPRKIND.ADD && pa == null) { EXPR t = a; a = b; b = t; pa = pb; pb = null; }
        bool amb;
        // For p op n, BestOperatorType picks the integer type of n from intTypes.
        TYPESYM it = pb == null ? BestOperatorType(intTypes, out amb, b) : null;
        // Rejected cases: no pointer operand, an operator other than + or -, p - q with different
        // pointer types, and p ± n where n has no integer operator type.
        if (pa == null || ek != EXPRKIND.ADD && ek != EXPRKIND.SUB || (pb != null ? ek != EXPRKIND.SUB || pa != pb : it == null))
            return OpError(tree, CSCERRID.ERR_BadBinaryOps, OpText(ek), a, b);
        // void* has no element size to scale by.
        if (pa == vp) return Err(tree, CSCERRID.ERR_VoidError);
        EXPR size = ElemSize(tree, pa.BaseTypeSym), diff = NewBinop(tree, EXPRKIND.SUB, pa, a, b);
        // p - q is the difference divided by the element size, then cast to long. For two int*
        // values 12 bytes apart this gives 12 / 4 = 3.
        if (pb != null) return NewCast(NewBinop(tree, EXPRKIND.DIV, pa, diff, size), GetPredef(PREDEFTYPE.LONG), 0);
        // p ± n converts n to its integer type, casts it to the pointer type and multiplies it by
        // the element size. For int* p + 3 this adds 3 * 4 = 12.
        return NewBinop(tree, ek, pa, a, NewBinop(tree, EXPRKIND.MUL, pa, NewCast(MustConvert(b, it, tree), pa, 0), size));
    }

    EXPR BindStackAlloc(NEWNODE tree)
    {
        TYPESYM t = BindType(tree.TypeNode);
        // The element type must bind and be unmanaged.
        if (t == null || !CheckUnmanaged(tree.TypeNode, t)) return NewError(tree);
        EXPR n = MustConvert(BindRValue(tree.ArgumentsNode), GetPredef(PREDEFTYPE.INT), tree.ArgumentsNode);
        // LOCALLOC takes n * ElemSize(t) bytes and has type t*. For example, stackalloc int[10]
        // becomes LOCALLOC(10 * 4) typed int*.
        return n.IsOK ? NewBinop(tree, EXPRKIND.LOCALLOC, symmgr.GetPtrType(t), BindBinaryOp(tree, EXPRKIND.MUL, n, ElemSize(tree, t)), null) : n;
    }

    // BLOCK{t = a; p = t == null || t.Length == 0 ? null : &t[0] (string: (char*)t + OffsetToStringData); body; t = null}
    // with t pinned; for &x (and buffers) p itself is a pinned T&.
    void BindFixed(FORSTMTNODE tree, List<EXPRSTMT> list)
    {
        EXPRBLOCK block = PushBlock(tree, 0);
        List<EXPRSTMT> stmts = new List<EXPRSTMT>(), release = new List<EXPRSTMT>();
        DECLSTMTNODE decl = tree.InitialNode as DECLSTMTNODE;
        TYPESYM type = BindType(decl.TypeNode) ?? symmgr.GetErrorSym();
        AGGTYPESYM bt = GetPredef(PREDEFTYPE.BOOL), it = GetPredef(PREDEFTYPE.INT);
        foreach (VARDECLNODE v in TypeBind.Nodes(decl.VariablesNode))
        {
            BASENODE init = InitializerNode(v);
            // pinned starts as p. For an &x initializer p itself is pinned, arrays and strings
            // switch pinned to a temp, and any other initializer sets it to null so nothing is
            // pinned.
            LOCVARSYM p = DeclareLocal(v.NameNode, type, v), pinned = p;
            if (p == null || init == null) continue;
            // The fixed pointer can't be assigned in the body.
            p.IsFixed = p.IsNonWriteable = true;
            // &x goes through BindAddr with inFixed set, so the address of a movable field is
            // allowed here.
            EXPR e = init.Kind == NODEKIND.UNOP && init.Operator == OPERATOR.ADDR ? BindAddr(init, (init as UNOPNODE).Operand, true) : BindRValue(init);
            ARRAYSYM arr = e.TypeSym as ARRAYSYM;
            // p's slot becomes a pinned reference to the target type, which pins the target for as
            // long as p is live.
            if (e.Kind == EXPRKIND.ADDR) p.LocSlotInfo.TypeSym = symmgr.GetPinnedType((e.TypeSym as PTRSYM).BaseTypeSym);
            else if (arr != null || e.TypeSym.IsPredefType(PREDEFTYPE.STRING))
            {
                // The array or string is stored in a temp. The temp is pinned, and the null test
                // and the address both read it, so the initializer is evaluated once.
                stmts.Add(NewDecl(v, pinned = NewTemp(e.TypeSym, "fixed"), e));
                EXPR t = NewLocal(v, pinned), isNull = NewBinop(v, EXPRKIND.EQ, bt, t, NewConst(e.TypeSym, null, v));
                PTRSYM pt = symmgr.GetPtrType(arr?.ElementTypeSym ?? GetPredef(PREDEFTYPE.CHAR));
                // For arrays, an empty array counts as null too: p = null when t == null ||
                // t.Length == 0, so &t[0] is never taken on zero elements.
                if (arr != null) isNull = NewBinop(v, EXPRKIND.LOGOR, bt, isNull, NewBinop(v, EXPRKIND.EQ, bt, NewBinop(v, EXPRKIND.ARRLEN, it, t, null), NewConst(it, 0, v)));
                // The QMARK's second operand is a BINOP pair holding the null arm and the address
                // arm. The string arm adds RuntimeHelpers.OffsetToStringData to the string
                // reference cast to char*.
                e = NewBinop(v, EXPRKIND.QMARK, pt, isNull, NewBinop(v, EXPRKIND.BINOP, pt, NewConst(pt, null, v), arr != null
                    ? NewBinop(v, EXPRKIND.ADDR, pt, NewBinop(v, EXPRKIND.ARRINDEX, pt.BaseTypeSym, t, NewConst(it, 0, v)), null)
                    : NewBinop(v, EXPRKIND.ADD, pt, NewCast(t, pt, 0), NewCast(BindPatternProperty(v, NewClassExpr(v, GetPredef(PREDEFTYPE.RUNTIMEHELPERS)), "OffsetToStringData"), pt, 0))));
            }
            else pinned = null;
            // The pointer is converted to the declared type, so a char* from a string may
            // initialize a void* p.
            stmts.Add(NewDecl(v, p, MustConvert(e, type, init)));
            if (pinned == null) continue;
            // Each pinned local gets a release statement that assigns null to it after the body,
            // which ends the pin.
            pinned.LocSlotInfo.IsPinned = true;
            release.Add(NewStmtAs(null, NewBinop(null, EXPRKIND.ASSG, pinned.TypeSym, NewLocal(null, pinned), NewConst(pinned.TypeSym, null, null))));
        }
        // The body binds after every declarator, so all pointers are in scope. The releases follow
        // it in declaration order.
        BindEmbedded(tree.StatementNode, stmts);
        stmts.AddRange(release);
        list.Add(PopBlock(block, stmts));
    }
}
}
