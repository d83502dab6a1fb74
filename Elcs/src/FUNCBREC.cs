/*
 * Binds method bodies, constant initializers and attribute arguments into EXPR trees, lowering
 * statements into labels and conditional jumps. Each entry point first calls DiscardLocalState and
 * InitContext, because the binder keeps per-body state in fields: the current scope and block,
 * break and continue targets, the active switch, and gotos and labels awaiting resolution.
 * Statements flow through BindStatement into BindStatementCore, which dispatches on node kind and
 * appends to a list owned by the caller. PushBlock and PopBlock must be paired so that curScope
 * and curBlock are restored. User gotos are collected while binding and matched to labels in
 * ResolveGotos once the whole body is bound.
 */
using System.Collections.Generic;
using System.Linq;

namespace Elcs {
// Binds method bodies, constant initializers and attribute arguments into EXPR trees (SSCLI FUNCBREC).
// Entry points: CompileMethod (tree: meth.ParseTreeNode, null without a body; info.OuterScopeSym holds this and
//   the parameters), BindConstInitializer, BindAttribute (namedArgs a LIST of ASSG(member without object, value)).
// Statements are lowered to GOTO/GOTOIF and LABELs, e.g. while: GOTO Lcont; Lbody: body; Lcont: GOTOIF(cond)->Lbody;
//   Lbreak:. foreach over an array indexes it; else en = e.GetEnumerator() in a TRY whose finally disposes it;
//   using and lock are TRY/finally too; switch: BLOCK{SWITCH; Lbreak:}.
// User operators and decimal arithmetic are static CALLs; string + is a CONCAT; params arguments an ARRINIT.
internal partial class FUNCBREC
{
    internal COMPILER Compiler;
    /// <summary>
    /// SetUnsafe and ResetUnsafe write this field, and InUnsafe reads it.
    /// </summary>
    internal bool? UnsafeState;  // null: unknown (taken from the context)

    BSYMMGR symmgr => Compiler.MainSymbolManager;
    LSYMMGR lsymmgr => Compiler.LocalSymbolManager;

    METHSYM methSym;
    METHINFO methInfo;
    AGGSYM parentAgg;
    PARENTSYM declContext;      // TypeBind context: the method, or the declaration of the field/attribute
    AGGTYPESYM thisType;
    LOCVARSYM thisPointer;
    /// <summary>
    /// checkedMode starts from the compiler option, and a checked or unchecked statement overrides
    /// it only while its own statement binds.
    /// </summary>
    bool isStatic, inFieldInit, checkedMode, constChecked;   // constChecked: constants overflow unless in unchecked

    SCOPESYM outerScope, curScope;
    EXPRBLOCK curBlock;
    /// <summary>
    /// The labels of the innermost loop or switch. Outside any loop or switch they are null, and
    /// break or continue then gives ERR_NoBreakOrCont.
    /// </summary>
    EXPRLABEL breakLabel, contLabel;
    /// <summary>
    /// The scope the loop or switch was entered from. break and continue gotos use it as their
    /// target scope.
    /// </summary>
    SCOPESYM breakScope;
    /// <summary>
    /// The innermost switch being bound, chained to enclosing ones through Prev.
    /// </summary>
    SwitchInfo curSwitch;
    /// <summary>
    /// A goto can precede its label, so named gotos are kept here and matched in ResolveGotos.
    /// userLabels maps each LABELSYM to the EXPRLABEL that marks it.
    /// </summary>
    List<EXPRGOTO> userGotos = new List<EXPRGOTO>();
    Dictionary<LABELSYM, EXPRLABEL> userLabels = new Dictionary<LABELSYM, EXPRLABEL>();

    /// <summary>
    /// One entry per nested switch. goto case statements record their key here and are matched to
    /// the switch labels after every case section is bound.
    /// </summary>
    class SwitchInfo
    {
        internal EXPRSWITCH Switch;
        internal SCOPESYM Scope;
        internal List<KeyValuePair<EXPRGOTO, EXPR>> GotoCases = new List<KeyValuePair<EXPRGOTO, EXPR>>();   // with the key (null: default)
        internal SwitchInfo Prev;
    }

    internal FUNCBREC(COMPILER compiler) { Compiler = compiler; }

    internal void SetUnsafe(bool isUnsafe) { UnsafeState = isUnsafe; }
    internal void ResetUnsafe() { UnsafeState = null; }

    /// <summary>
    /// One FUNCBREC binds many bodies, so each entry point calls this first. It also clears
    /// stmtStarts, implicitObjects and groupLookups, and nulls iter.
    /// </summary>
    internal void DiscardLocalState()
    {
        methSym = null; methInfo = null; parentAgg = null; declContext = null; thisType = null; thisPointer = null;
        outerScope = curScope = null; curBlock = null; breakLabel = contLabel = null; breakScope = null; curSwitch = null;
        userGotos.Clear(); userLabels.Clear(); stmtStarts.Clear(); implicitObjects.Clear(); groupLookups.Clear();
        iter = null;
    }

    internal bool IsThisPointer(EXPR expr) => expr.Kind == EXPRKIND.LOCAL && ((EXPRLOCAL)expr).LocVarSym.IsThis;

    internal EXPRBLOCK CompileMethod(METHSYM meth, BASENODE tree, METHINFO info, AGGINFO aggInfo)
    {
        DiscardLocalState();
        // The error count before binding decides later whether unused locals are reported.
        int errs = Compiler.ErrorCount();
        methSym = meth;
        methInfo = info;
        InitContext(meth.ClassSym, meth, meth.IsStatic);
        // Parameters live in an ARGSCOPE outer scope, which is handed back through
        // info.OuterScopeSym.
        outerScope = curScope = NewScope(SCOPEFLAGS.ARGSCOPE);
        if (info != null) info.OuterScopeSym = outerScope;
        DeclareParameters(meth, tree);
        // When meth's class is in iterClasses, BindIterMember produces the result and none of the
        // body handling below runs.
        if (iterClasses.ContainsKey(meth.ClassSym)) return BindIterMember(meth);

        BLOCKNODE bodyNode = (tree as METHODBASENODE)?.BodyNode ?? (tree as ACCESSORNODE)?.BodyNode;
        // Constructors, auto-implemented accessors and field-like event accessors (an event
        // accessor whose tree is a VARDECL) get a body even without source. Any other method
        // without a body returns null.
        bool synthesized = meth.IsCtor || meth.IsAutoImplementedAccessor || (meth.IsEventAccessor && tree?.Kind == NODEKIND.VARDECL);
        if (bodyNode == null && !synthesized) return null;

        EXPRBLOCK body = NewExpr<EXPRBLOCK>(tree, EXPRKIND.BLOCK, null);
        // The outermost block owns the parameter scope. BindBlock gives the source body its own
        // nested scope.
        body.ScopeSym = outerScope;
        outerScope.BlockExpr = body;
        curBlock = body;
        List<EXPRSTMT> list = new List<EXPRSTMT>();
        // The constructor preamble (field initializers and the base or this call) comes before the
        // body statements.
        if (meth.IsCtor) BindCtorPreamble(tree as CTORMETHODNODE, list);
        if (bodyNode != null) list.Add(BindBlock(bodyNode, 0));
        else if (meth.IsAutoImplementedAccessor) BindAutoAccessor(meth, tree, list);
        else if (meth.IsEventAccessor && !meth.IsCtor) BindEventAccessor(meth, tree, list);
        body.StatementsExpr = Link(list);
        // Gotos are resolved only after the whole body is bound, so forward jumps find their
        // labels.
        ResolveGotos();

        if (CheckFlow(body) && !info.IsIterator && meth.ReturnTypeSym != null && !meth.ReturnTypeSym.IsVOIDSYM)
            Compiler.Error(MethodNameNode(tree), CSCERRID.ERR_ReturnExpected, new ErrArg(meth));
        // Unused locals are reported only when binding added no errors.
        if (Compiler.ErrorCount() == errs) ReportUnused(outerScope);
        // A method that set iter during binding has its body rewritten by FinishIterator.
        return iter != null ? FinishIterator(body) : body;
    }

    // Enum members too; null after an error.
    internal EXPR BindConstInitializer(MEMBVARSYM field, BASENODE tree)
    {
        if (tree == null) return null;
        DiscardLocalState();
        // The initializer binds in a static context, with the field's containing declaration as
        // the type-binding context.
        InitContext(field.ClassSym, field.ContainingAggDeclSym, true);
        outerScope = curScope = NewScope(SCOPEFLAGS.ARGSCOPE);
        field.IsUnevaled = false;
        // While the field is in evaluating, a reference back to it through GetFieldConstant
        // reports ERR_CircConstValue. The finally removes it even after an error.
        evaluating.Add(field);
        try
        {
            TYPESYM type = field.TypeSym;
            bool isEnum = field.ClassSym.IsEnum;
            // Enum members bind against the underlying type, or int when none is set. The result
            // is retagged to the enum type at the end, so A = 1 yields an enum-typed constant 1.
            if (isEnum) type = field.ClassSym.UnderlyingTypeSym ?? Compiler.GetReqPredefType(PREDEFTYPE.INT, false);
            // For a fixed size buffer, the constant is its int length.
            if (field.FixedAggSym != null) type = GetPredef(PREDEFTYPE.INT);
            EXPR expr = BindRValue(tree);
            if (!expr.IsOK) return null;
            expr = MustConvert(expr, type, tree);
            if (!expr.IsOK) return null;
            // A conversion can still yield a non-constant, such as a call, which is rejected.
            if (expr.Kind != EXPRKIND.CONSTANT)
            {
                Compiler.Error(tree, CSCERRID.ERR_NotConstantExpression, new ErrArg(field));
                return null;
            }
            // The constant keeps its underlying value but takes the enum type.
            if (isEnum) expr.TypeSym = field.TypeSym;
            return expr;
        }
        finally { evaluating.Remove(field); }
    }

    /// <summary>
    /// The set is static, so the fresh FUNCBREC instances created in GetFieldConstant share it. A
    /// chain such as A = B, B = A is therefore caught across nested evaluations.
    /// </summary>
    static HashSet<MEMBVARSYM> evaluating = new HashSet<MEMBVARSYM>();

    // Met while binding (CS0110 on a cycle); CLSDREC evaluates it on a binder of its own.
    CONSTVAL GetFieldConstant(MEMBVARSYM field, BASENODE tree)
    {
        // A field already on the evaluation path is a cycle and yields null.
        if (evaluating.Contains(field)) { Compiler.Error(tree, CSCERRID.ERR_CircConstValue, new ErrArg(field)); return null; }
        FUNCBREC saved = Compiler.FuncBRec;
        // This binder's fields hold the current body's state, so a separate binder evaluates the
        // constant. Compiler.FuncBRec is swapped for the duration and restored in the finally.
        Compiler.FuncBRec = new FUNCBREC(Compiler);
        try { return Compiler.ClsDeclRec.EvaluateFieldConstant(field) ? field.ConstVal : null; }
        finally { Compiler.FuncBRec = saved; }
    }

    internal EXPR BindAttribute(PARENTSYM context, AGGTYPESYM attrType, ATTRNODE attr, out EXPR namedArgs)
    {
        namedArgs = null;
        DiscardLocalState();
        // The context is an AGGSYM or an AGGDECLSYM. Any other context leaves parentAgg null.
        InitContext((context as AGGSYM) ?? (context as AGGDECLSYM)?.AggSym, context, true);
        outerScope = curScope = NewScope(SCOPEFLAGS.ARGSCOPE);
        List<EXPR> args = new List<EXPR>();
        List<BASENODE> argNodes = new List<BASENODE>();
        List<EXPR> named = new List<EXPR>();
        bool ok = true;
        foreach (BASENODE n in TypeBind.Nodes(attr.ArgumentsNode))
        {
            ATTRNODE arg = n as ATTRNODE;
            // A named argument is an ATTRNODE whose ArgumentsNode holds the value. A positional
            // argument is the node itself.
            BASENODE valueNode = arg != null ? arg.ArgumentsNode : n;
            EXPR value = BindRValue(valueNode);
            // Binding continues after a failed argument so every error is reported; ok decides the
            // result at the end.
            ok &= value.IsOK;
            // Positional values and their nodes are kept in source order for the constructor call.
            if (arg?.NameNode == null) { args.Add(value); argNodes.Add(valueNode); continue; }
            string name = (arg.NameNode as NAMENODE)?.Name;
            MemberLookup ml = new MemberLookup();
            // A name must resolve to a field or property of attrType that is accessible from
            // parentAgg. A method group is rejected.
            if (!ml.Lookup(Compiler, attrType, name, parentAgg, SYMBMASK.MEMBVARSYM | SYMBMASK.PROPSYM, MemLookFlags.None) || ml.IsMethodGroup)
            {
                Compiler.Error(arg.NameNode, CSCERRID.ERR_InvalidNamedArgument, new ErrArg(name));
                ok = false;
                continue;
            }
            EXPR lhs = BindMember(arg.NameNode, ml.Results[0], null, true);   // no object: a named argument
            if (!lhs.IsOK) { ok = false; continue; }
            // The value is converted to the member's type, and the pair is stored as an
            // assignment.
            named.Add(NewBinop(arg, EXPRKIND.ASSG, lhs.TypeSym, lhs, MustConvert(value, lhs.TypeSym, valueNode), EXPRFLAG.ASSGOP));
        }
        // After any failed argument the result is null and namedArgs stays null. Otherwise
        // namedArgs is set even when the constructor call fails.
        if (!ok) return null;
        EXPR ctor = BindNew(attr, attrType, args, argNodes);
        namedArgs = NewList(named);
        return ctor.IsOK ? ctor : null;
    }

    // The form with arguments wraps the call in an EXPRBLOCK (one EXPRSTMTAS), as its callers declare.
    internal EXPR BindSimplePredefinedAttribute(PREDEFTYPE pt)
    {
        AGGTYPESYM type = Compiler.GetOptPredefType(pt, true);
        // An optional predefined type that is absent yields null instead of an error.
        if (type == null) return null;
        DiscardLocalState();
        InitContext(null, null, true);
        // The result is null when BindNew doesn't produce a CALL.
        return BindNew(null, type, new List<EXPR>(), null) as EXPRCALL;
    }

    internal EXPRBLOCK BindSimplePredefinedAttribute(PREDEFTYPE pt, EXPR args)
    {
        AGGTYPESYM type = Compiler.GetOptPredefType(pt, true);
        if (type == null) return null;
        DiscardLocalState();
        InitContext(null, null, true);
        // args is split into its items for the constructor's argument list.
        EXPRCALL ctor = BindNew(null, type, new List<EXPR>(ILGENREC.Items(args)), null) as EXPRCALL;
        if (ctor == null) return null;
        EXPRBLOCK block = NewExpr<EXPRBLOCK>(null, EXPRKIND.BLOCK, ctor.TypeSym);
        block.StatementsExpr = NewStmtAs(null, ctor);
        return block;
    }

    // SecurityPermissionAttribute(SecurityAction.RequestMinimum), SkipVerification = true.
    internal EXPR BindSkipVerifyArgs() => NewConst(Compiler.GetOptPredefType(PREDEFTYPE.SECURITYACTION, true), 8, null);
    internal EXPR BindSkipVerifyNamedArgs() => BindNamedConst(PREDEFTYPE.SECURITYPERMATTRIBUTE, "SkipVerification", true);
    internal EXPR BindRuntimeCompatibilityAttributeNamedArgs() => BindNamedConst(PREDEFTYPE.RUNTIMECOMPATIBILITY, "WrapNonExceptionThrows", true);
    internal EXPR BindCompilationRelaxationsAttributeArgs() => NewConst(Compiler.GetReqPredefType(PREDEFTYPE.INT, false), 8, null);

    // DebuggableAttribute(DebuggingModes): IgnoreSymbolStoreSequencePoints, Default with /debug,
    // DisableOptimizations (and EnableEditAndContinue with /debug) without /optimize.
    internal EXPR BindDebuggableArgs()
    {
        AGGTYPESYM attr = Compiler.GetOptPredefType(PREDEFTYPE.DEBUGGABLEATTRIBUTE, true);
        // DebuggingModes is looked up as a nested type of DebuggableAttribute. The result is null
        // when either one is missing.
        TYPESYM modes = attr == null ? null : Compiler.ClsDeclRec.TypeBinder.LookupInAgg("DebuggingModes", 0, attr, out attr)?.GetThisType();
        if (modes == null) return null;
        COptionManager o = Compiler.OptionManager;
        // For example, /debug without /optimize gives 2 | 1 | 0x100 | 4 = 0x107, while /optimize
        // without /debug gives 2.
        int value = 2 | (o.GenerateDebugInfo ? 1 : 0) | (o.Optimize ? 0 : 0x100 | (o.GenerateDebugInfo ? 4 : 0));
        return NewConst(modes, value, null);
    }

    internal EXPR BindFixedBufferArgs(MEMBVARSYM fieldSym)
    {
        // The element type comes from the field's pointer type (T* gives T), else the field type
        // itself. The list holds typeof of that type, then the buffer length from the field's
        // constant.
        TYPESYM elem = (fieldSym.TypeSym as PTRSYM)?.BaseTypeSym ?? fieldSym.TypeSym;
        EXPRTYPEOF t = NewTypeOf(null, elem);
        return NewBinop(null, EXPRKIND.LIST, null, t, NewConst(Compiler.GetReqPredefType(PREDEFTYPE.INT, false), fieldSym.ConstVal.GetInt(), null));
    }

    EXPR BindNamedConst(PREDEFTYPE pt, string name, bool value)
    {
        AGGTYPESYM type = Compiler.GetOptPredefType(pt, true);
        MemberLookup ml = new MemberLookup();
        // Returns null when the type or member is missing.
        if (type == null || !ml.Lookup(Compiler, type, name, null, SYMBMASK.PROPSYM | SYMBMASK.MEMBVARSYM, MemLookFlags.None)) return null;
        // The member is bound without an object, in the same way as a named attribute argument.
        EXPR lhs = BindMember(null, ml.Results[0], null, true);
        return NewBinop(null, EXPRKIND.ASSG, lhs.TypeSym, lhs, NewConst(Compiler.GetReqPredefType(PREDEFTYPE.BOOL, false), value, null), EXPRFLAG.ASSGOP);
    }

    void InitContext(AGGSYM agg, PARENTSYM context, bool isStatic)
    {
        parentAgg = agg;
        // declContext falls back to the aggregate's first declaration.
        declContext = context ?? agg?.FirstDeclSym;
        thisType = agg?.GetThisType();
        this.isStatic = isStatic;
        checkedMode = Compiler.GetCheckedMode();
        // constChecked starts true, so overflow in a constant expression is an error unless inside
        // unchecked.
        constChecked = true;
        inFieldInit = false;
    }

    SCOPESYM NewScope(SCOPEFLAGS flags)
    {
        SCOPESYM scope = lsymmgr.CreateLocalSym(SYMKIND.SCOPESYM, null, curScope) as SCOPESYM;
        scope.ScopeFlags = flags;
        // NestingOrder is 0 for the outermost scope and one more than the enclosing scope for each
        // nested one.
        scope.NestingOrder = curScope == null ? 0 : curScope.NestingOrder + 1;
        return scope;
    }

    void DeclareParameters(METHSYM meth, BASENODE tree)
    {
        int slot = 0;
        // Instance methods get this in slot 0, so their first declared parameter is slot 1.
        if (!meth.IsStatic && thisType != null)
        {
            thisPointer = lsymmgr.CreateLocalSym(SYMKIND.LOCVARSYM, "<this>", outerScope) as LOCVARSYM;
            thisPointer.TypeSym = thisType;
            thisPointer.IsThis = true;
            thisPointer.LocSlotInfo.IsParameter = true;
            // In a struct, this is a reference parameter.
            thisPointer.LocSlotInfo.IsReferenceParameter = thisType.IsValueType();
            thisPointer.LocSlotInfo.Index = slot++;
        }
        List<string> names = ParameterNames(meth, tree);
        for (int i = 0; i < TypeArray.Size(meth.ParameterTypes); i++)
        {
            TYPESYM type = meth.ParameterTypes[i];
            // A parameter with no known name is named <p0>, <p1> and so on.
            LOCVARSYM p = lsymmgr.CreateLocalSym(SYMKIND.LOCVARSYM, i < names.Count ? names[i] : "<p" + i + ">", outerScope) as LOCVARSYM;
            // ref and out parameters arrive as PARAMMODSYM. The local takes the underlying type
            // and is a reference parameter, and out ones are also collected in outParams.
            PARAMMODSYM mod = type as PARAMMODSYM;
            p.TypeSym = mod != null ? mod.ParamTypeSym : type;
            p.LocSlotInfo.IsParameter = true;
            p.LocSlotInfo.IsReferenceParameter = mod != null;
            p.LocSlotInfo.Index = slot++;
            if (mod != null && mod.IsOut) outParams.Add(p);
        }
    }

    /// <summary>
    /// Cleared by ParameterNames at the start of every DeclareParameters and refilled there.
    /// </summary>
    List<LOCVARSYM> outParams = new List<LOCVARSYM>();

    // From METHINFO, else the parse tree (with value for setters and event accessors).
    List<string> ParameterNames(METHSYM meth, BASENODE tree)
    {
        List<string> names = new List<string>();
        outParams.Clear();
        // METHINFO names are used only when their count equals the parameter count.
        if (methInfo != null && methInfo.ParameterInfoCount == TypeArray.Size(meth.ParameterTypes))
        {
            foreach (PARAMINFO pi in methInfo.ParameterInfos) names.Add(pi.Name);
            return names;
        }
        BASENODE pars = (tree as METHODBASENODE)?.ParametersNode;
        // An accessor's declared parameters are the indexer's, taken from its property node.
        if (tree is ACCESSORNODE) pars = (meth.PropertySym?.ParseTreeNode as PROPERTYNODE)?.ParametersNode;
        foreach (BASENODE n in TypeBind.Nodes(pars)) names.Add((n as PARAMETERNODE)?.NameNode?.Name);
        // Only one name is appended. For an indexer setter this[int i], the tree gives [i] against
        // two parameter types, so the names become [i, value].
        if (names.Count < TypeArray.Size(meth.ParameterTypes)) names.Add("value");
        return names;
    }

    BASENODE MethodNameNode(BASENODE tree) => (tree as METHODNODE)?.NameNode ?? tree;

    void BindCtorPreamble(CTORMETHODNODE tree, List<EXPRSTMT> list)
    {
        CALLNODE call = tree?.ThisOrBaseCallNode;
        // Only an initializer whose operand is this counts as this(...). Anything else, including
        // no initializer, targets the base class.
        bool thisCall = call != null && call.Operand1?.Operator == OPERATOR.THIS;
        // A this(...) call skips field initializers; otherwise they are emitted before the
        // constructor call.
        if (!thisCall) BindFieldInitializers(list);
        // Static constructors, and struct constructors without an explicit initializer, call no
        // other constructor.
        if (isStatic || thisType.IsValueType() && call == null) return;
        AGGTYPESYM target = thisCall ? thisType : thisType.GetBaseClass();
        if (target == null) return;     // System.Object
        List<EXPR> args = new List<EXPR>();
        List<BASENODE> argNodes = new List<BASENODE>();
        if (call != null) BindArgs(call.Operand2, args, argNodes);
        if (thisCall && thisType.IsValueType() && args.Count == 0)     // struct ': this()': this = default
        { list.Add(NewStmtAs(call, NewBinop(call, EXPRKIND.ASSG, thisType, NewThis(call, thisType), NewExpr<EXPRZEROINIT>(call, EXPRKIND.ZEROINIT, thisType)))); return; }
        MemberLookup ml = new MemberLookup();
        // Only the target type's own constructors are considered (NoBases), filtered for access
        // from parentAgg.
        ml.Lookup(Compiler, target, Compiler.NameManager.GetPredefinedName(PREDEFNAME.CTOR), parentAgg, SYMBMASK.METHSYM, MemLookFlags.NoBases);
        // Errors attach to the call, else the constructor node, else the type's declaration when
        // the constructor has no source.
        BASENODE errNode = (BASENODE)call ?? tree ?? (BASENODE)parentAgg.GetParseTree();
        EXPRCALL ctor = BindCallToCandidates(errNode, ml, null, args, argNodes, null, CtorErrorName(target)) as EXPRCALL;
        if (ctor == null) return;
        // The call is made on this viewed as the target type and typed void so that it stands as a
        // statement.
        ctor.ObjectExpr = NewThis(errNode, target);
        ctor.TypeSym = symmgr.GetVoid();
        list.Add(NewStmtAs(errNode, ctor));
    }

    // Static or instance ones, as the constructor.
    void BindFieldInitializers(List<EXPRSTMT> list)
    {
        for (SYM s = parentAgg.FirstChildSym; s != null; s = s.NextSym)
        {
            MEMBVARSYM field = s as MEMBVARSYM;
            // Skipped: non-fields, constants other than decimal ones, fields whose static-ness
            // differs from the constructor's, and fixed size buffers. Decimal constants are
            // assigned here like fields.
            if (field == null || field.IsConst && !field.TypeSym.IsPredefType(PREDEFTYPE.DECIMAL) || field.IsStatic != isStatic || field.FixedAggSym != null) continue;
            VARDECLNODE decl = field.ParseTreeNode as VARDECLNODE;
            BASENODE init = InitializerNode(decl);
            if (init == null) continue;
            field.IsAssigned = true;
            PARENTSYM saved = declContext;
            // The initializer binds with the field's own declaration as context and with
            // inFieldInit set. Both are restored after each field.
            declContext = field.ContainingAggDeclSym ?? declContext;
            inFieldInit = true;
            // Instance fields are assigned through this; static fields have no object.
            EXPR lhs = NewField(decl.NameNode, field, thisType, isStatic ? null : NewThis(decl, thisType));
            EXPR value = BindInitializerValue(init, field.TypeSym);
            list.Add(NewStmtAs(decl, NewBinop(decl, EXPRKIND.ASSG, field.TypeSym, lhs, value, EXPRFLAG.ASSGOP)));
            inFieldInit = false;
            declContext = saved;
        }
    }

    // ArgumentsNode, or its right side when the parser made it an assignment.
    internal static BASENODE InitializerNode(VARDECLNODE decl)
    {
        BASENODE init = decl?.ArgumentsNode;
        BINOPNODE assg = init as BINOPNODE;
        // For int x = 5 parsed as ASSIGN(x, 5), this returns the node for 5.
        return assg != null && init.Kind == NODEKIND.BINOP && init.Operator == OPERATOR.ASSIGN ? assg.Operand2 : init;
    }

    void BindAutoAccessor(METHSYM meth, BASENODE tree, List<EXPRSTMT> list)
    {
        MEMBVARSYM field = meth.PropertySym.BackFieldSym;
        EXPR f = NewField(tree, field, thisType, field.IsStatic ? null : NewThis(tree, thisType));
        // A getter returns the backing field, and a setter assigns the value parameter, found by
        // name, to it.
        if (meth.IsGetAccessor)
        {
            EXPRRETURN ret = NewExpr<EXPRRETURN>(tree, EXPRKIND.RETURN, null);
            ret.ObjectExpr = f;
            ret.CurrentScopeSym = curScope;
            list.Add(ret);
        }
        else list.Add(NewStmtAs(tree, NewBinop(tree, EXPRKIND.ASSG, f.TypeSym, f, NewLocal(tree, LookupLocal("value")), EXPRFLAG.ASSGOP)));
    }

    // Field-like event: field = (D)Delegate.Combine/Remove(field, value).
    void BindEventAccessor(METHSYM meth, BASENODE tree, List<EXPRSTMT> list)
    {
        EVENTSYM ev = meth.EventSym;
        MEMBVARSYM field = ev?.EventImplementSym as MEMBVARSYM;
        // Only events implemented by a field get a body here.
        if (field == null) return;
        EXPR f = NewField(tree, field, thisType, field.IsStatic ? null : NewThis(tree, thisType));
        EXPR value = NewLocal(tree, LookupLocal("value"));
        // The add accessor combines and any other accessor removes, chosen by comparing meth with
        // ev.AddMethodSym.
        EXPR op = BindDelegateCombine(tree, meth == ev.AddMethodSym, f, value, field.TypeSym);
        list.Add(NewStmtAs(tree, NewBinop(tree, EXPRKIND.ASSG, f.TypeSym, f, op, EXPRFLAG.ASSGOP)));
    }

    static EXPRSTMT Link(List<EXPRSTMT> list)
    {
        // Chains the statements through NextStatement and clears the last one's link. The first
        // statement is returned, or null for an empty list.
        for (int i = 0; i + 1 < list.Count; i++) list[i].NextStatement = list[i + 1];
        if (list.Count > 0) list[list.Count - 1].NextStatement = null;
        return list.Count > 0 ? list[0] : null;
    }

    EXPRBLOCK BindBlock(BLOCKNODE tree, SCOPEFLAGS flags)
    {
        EXPRBLOCK block = PushBlock(tree, flags);
        List<EXPRSTMT> list = new List<EXPRSTMT>();
        // Each statement binds in order into the new block's scope.
        for (STATEMENTNODE s = tree.StatementsNode; s != null; s = s.NextStatementNode) BindStatement(s, list);
        return PopBlock(block, list);
    }

    EXPRBLOCK PushBlock(BASENODE tree, SCOPEFLAGS flags)
    {
        EXPRBLOCK block = NewExpr<EXPRBLOCK>(tree, EXPRKIND.BLOCK, null);
        block.OwningBlockExpr = curBlock;
        // The new scope is a child of curScope and becomes current until PopBlock.
        block.ScopeSym = curScope = NewScope(flags);
        // A scope pushed with TRYSCOPE does not record the block as its BlockExpr.
        if ((flags & SCOPEFLAGS.TRYSCOPE) == 0) block.ScopeSym.BlockExpr = block;
        block.ScopeSym.TreeNode = tree;
        curBlock = block;
        return block;
    }

    EXPRBLOCK PopBlock(EXPRBLOCK block, List<EXPRSTMT> list)
    {
        block.StatementsExpr = Link(list);
        // Restores curScope to the parent of the block's scope and curBlock to its owner, undoing
        // PushBlock.
        curScope = block.ScopeSym.ParentSym as SCOPESYM;
        curBlock = block.OwningBlockExpr;
        return block;
    }

    void BindStatement(STATEMENTNODE tree, List<EXPRSTMT> list)
    {
        int first = list.Count;
        BindStatementCore(tree, list);
        // Maps the first statement each source statement produced to its node. Labels and blocks
        // are skipped, and an existing entry is kept. For checked { x = 1; } the inner statement
        // records first, so its node wins over the outer CHECKED node.
        if (list.Count > first && tree.Kind != NODEKIND.LABEL && tree.Kind != NODEKIND.BLOCK && !stmtStarts.ContainsKey(list[first])) stmtStarts[list[first]] = tree;
    }

    void BindStatementCore(STATEMENTNODE tree, List<EXPRSTMT> list)
    {
        switch (tree.Kind)
        {
            case NODEKIND.BLOCK: list.Add(BindBlock(tree as BLOCKNODE, 0)); break;
            case NODEKIND.EMPTYSTMT: break;
            case NODEKIND.EXPRSTMT: BindExprStatement(tree as EXPRSTMTNODE, list); break;
            case NODEKIND.DECLSTMT: BindDeclStatement(tree as DECLSTMTNODE, list); break;
            case NODEKIND.IF: BindIf(tree as IFSTMTNODE, list); break;
            case NODEKIND.WHILE: BindWhile(tree as LOOPSTMTNODE, list, false); break;
            case NODEKIND.DO: BindWhile(tree as LOOPSTMTNODE, list, true); break;
            case NODEKIND.FOR:
                // FOR nodes also stand for foreach, using and fixed, which are told apart by their
                // flags.
                if ((tree.Flags & NODEFLAGS.FOR_FOREACH) != 0) BindForeach(tree as FORSTMTNODE, list);
                else if ((tree.Flags & NODEFLAGS.USING_DECL) != 0) BindUsing(tree as FORSTMTNODE, list);
                else if ((tree.Flags & NODEFLAGS.FIXED_DECL) != 0) BindFixed(tree as FORSTMTNODE, list);
                else BindFor(tree as FORSTMTNODE, list);
                break;
            case NODEKIND.BREAK:
            case NODEKIND.CONTINUE:
                // Both break and continue jump with breakScope as the target scope.
                EXPRLABEL target = tree.Kind == NODEKIND.BREAK ? breakLabel : contLabel;
                if (target == null) Compiler.Error(tree, CSCERRID.ERR_NoBreakOrCont);
                else list.Add(NewGoto(tree, target, breakScope));
                break;
            case NODEKIND.GOTO: BindGoto(tree as EXPRSTMTNODE, list); break;
            case NODEKIND.LABEL: BindLabel(tree as LABELSTMTNODE, list); break;
            case NODEKIND.RETURN: BindReturn(tree as EXPRSTMTNODE, list); break;
            case NODEKIND.YIELD: BindYield(tree as EXPRSTMTNODE, list); break;
            case NODEKIND.THROW: BindThrow(tree as EXPRSTMTNODE, list); break;
            case NODEKIND.TRY: list.Add(BindTry(tree as TRYSTMTNODE)); break;
            case NODEKIND.SWITCH: BindSwitch(tree as SWITCHSTMTNODE, list); break;
            case NODEKIND.LOCK: BindLock(tree as LOOPSTMTNODE, list); break;
            case NODEKIND.CHECKED:
            case NODEKIND.UNSAFE:
                bool saved = checkedMode, savedConst = constChecked;
                // checked or unchecked sets both the runtime and the constant checking mode for
                // the nested statement. unsafe only verifies the /unsafe option, because InUnsafe
                // finds the context itself.
                if (tree.Kind == NODEKIND.CHECKED) checkedMode = constChecked = (tree.Flags & NODEFLAGS.UNCHECKED) == 0;
                else if (!Compiler.OptionManager.Unsafe) Compiler.Error(tree, CSCERRID.ERR_IllegalUnsafe);
                BindStatement((tree as LABELSTMTNODE).StatementNode, list);
                // The modes are restored, so they don't leak into the following statements.
                checkedMode = saved;
                constChecked = savedConst;
                break;
            default:
                Compiler.Error(tree, CSCERRID.ERR_IllegalStatement);
                break;
        }
    }

    // The body of an if, loop or the like: declarations and labels are not allowed alone.
    void BindEmbedded(STATEMENTNODE tree, List<EXPRSTMT> list)
    {
        if (tree == null) return;
        // The error is reported, but the statement is still bound.
        if (tree.Kind == NODEKIND.DECLSTMT || tree.Kind == NODEKIND.LABEL) Compiler.Error(tree, CSCERRID.ERR_BadEmbeddedStmt);
        BindStatement(tree, list);
    }

    void BindExprStatement(EXPRSTMTNODE tree, List<EXPRSTMT> list)
    {
        EXPR expr = BindExprCore(tree.ArgumentsNode, BindFlags.Statement);
        // Only statement expressions may stand alone, so x + 1; gives ERR_IllegalStatement and is
        // replaced by an error node.
        if (expr.IsOK && !IsStatementExpr(expr))
        {
            Compiler.Error(tree.ArgumentsNode, CSCERRID.ERR_IllegalStatement);
            expr = NewError(tree.ArgumentsNode);
        }
        else expr = CheckRValue(expr, true);
        list.Add(NewStmtAs(tree, expr));
    }

    static bool IsStatementExpr(EXPR expr)
    {
        switch (expr.Kind)
        {
            case EXPRKIND.CALL: case EXPRKIND.NOOP: case EXPRKIND.ASSG: case EXPRKIND.MULTI: case EXPRKIND.CONCAT: return true;
            // A cast counts when it calls a user-defined conversion or wraps a statement
            // expression.
            case EXPRKIND.CAST: return (expr.Flags & EXPRFLAG.USERDEFINEDCONVERSION) != 0 || IsStatementExpr((expr as EXPRCAST).Operand);
            // A ZEROINIT counts only when it came from a new expression such as new S().
            case EXPRKIND.ZEROINIT: return expr.TreeNode?.Kind == NODEKIND.NEW;
            // A SEQUENCE is judged by its last operand.
            case EXPRKIND.SEQUENCE: return IsStatementExpr((expr as EXPRBINOP).Operand2);
            // Any other kind counts only when flagged as an assignment operator.
            default: return (expr.Flags & EXPRFLAG.ASSGOP) != 0;
        }
    }

    void BindDeclStatement(DECLSTMTNODE tree, List<EXPRSTMT> list)
    {
        bool isConst = (tree.Flags & NODEFLAGS.CONST_DECL) != 0;
        TYPESYM type = BindLocalType(tree.TypeNode);
        foreach (BASENODE n in TypeBind.Nodes(tree.VariablesNode))
        {
            VARDECLNODE decl = n as VARDECLNODE;
            BASENODE init = InitializerNode(decl);
            TYPESYM t = type;
            EXPR value = null;
            if (t == null && init != null)      // var
            {
                value = BindRValue(init);
                t = value.TypeSym;
                // var can't take the type of null, void, an anonymous method or a method group. In
                // that case t becomes null, and the local gets the error type.
                if (value.IsOK && (t is NULLSYM || t.IsVOIDSYM || t is ANONMETHSYM || t is METHGRPSYM))
                {
                    Compiler.Error(decl, CSCERRID.ERR_ImplicitlyTypedVariableAssignedBadValue, new ErrArg(t));
                    t = null;
                }
            }
            // A var declaration needs an initializer.
            if (type == null && init == null) Compiler.Error(decl, CSCERRID.ERR_ImplicitlyTypedVariableWithNoInitializer);
            // The local is declared even when its type failed, using the error type.
            LOCVARSYM local = DeclareLocal(decl.NameNode, t ?? symmgr.GetErrorSym(), decl);
            if (local == null) continue;
            // With an explicit type, the initializer binds here against the local's type; a var
            // initializer was already bound above.
            if (init != null) value = value ?? BindInitializerValue(init, local.TypeSym);
            else if (isConst) Compiler.Error(decl, CSCERRID.ERR_ConstantExpected);
            // A const local produces no DECL statement; its value is kept in ConstVal.
            if (isConst)
            {
                local.IsConst = true;
                if (value != null && value.IsOK)
                {
                    if (value.Kind == EXPRKIND.CONSTANT) local.ConstVal = (value as EXPRCONSTANT).ConstVal;
                    else Compiler.Error(init, CSCERRID.ERR_NotConstantExpression, new ErrArg(local));
                }
                continue;
            }
            EXPRDECL d = NewExpr<EXPRDECL>(decl, EXPRKIND.DECL, null);
            d.LocVarSym = local;
            // The initializer becomes an assignment to the local, attached to the DECL.
            if (value != null) d.InitialExpr = NewBinop(decl, EXPRKIND.ASSG, local.TypeSym, NoteAssign(NewLocal(decl.NameNode, local), value), value, EXPRFLAG.ASSGOP);
            list.Add(d);
        }
    }

    // Null after an error (void only where allowed: CS1547).
    TYPESYM BindType(BASENODE node, bool allowVoid = false)
    {
        TYPESYM t = Compiler.ClsDeclRec.TypeBinder.BindType(node, declContext);
        // void gives ERR_NoVoidHere unless allowVoid is set. An error type yields null without a
        // new message here.
        if (t.IsVOIDSYM && !allowVoid) Compiler.Error(node, CSCERRID.ERR_NoVoidHere);
        return t.IsERRORSYM || t.IsVOIDSYM && !allowVoid ? null : t;
    }

    // Null for var.
    TYPESYM BindLocalType(TYPEBASENODE node)
    {
        if (node == null || node.Kind == NODEKIND.IMPLICITTYPE) return null;
        NAMENODE name = (node as NAMEDTYPENODE)?.NameNode as NAMENODE;
        // var means implicit typing only when BindQuietly finds no type named var in scope; if one
        // exists, var binds as an ordinary type.
        if (name != null && name.Name == "var" && name.Kind == NODEKIND.NAME && Compiler.ClsDeclRec.TypeBinder.BindQuietly(name, declContext) == null) return null;
        // A failed explicit type yields the error type, never null, so null always means var.
        return BindType(node) ?? symmgr.GetErrorSym();
    }

    // An array initializer needs the array type it initializes.
    EXPR BindInitializerValue(BASENODE init, TYPESYM type)
    {
        if (init.Kind == NODEKIND.ARRAYINIT)
        {
            // {1, 2} binds against the declared array type. Any other target type gives
            // ERR_ArrayInitInBadPlace.
            if (type is ARRAYSYM) return BindArrayInit(init as UNOPNODE, type as ARRAYSYM, null);
            return Err(init, CSCERRID.ERR_ArrayInitInBadPlace);
        }
        return MustConvert(Prebound(init), type, init);
    }

    LOCVARSYM DeclareLocal(NAMENODE name, TYPESYM type, BASENODE tree)
    {
        if (name == null) return null;
        // The same name declared in the current scope is a duplicate. The same name in any
        // enclosing local scope is reported as illegal shadowing. Both return null, and callers
        // then skip the declaration.
        if (lsymmgr.LookupLocalSym(name.Name, curScope, SYMBMASK.LOCVARSYM) != null)
        {
            Compiler.Error(name, CSCERRID.ERR_LocalDuplicate, new ErrArg(name.Name));
            return null;
        }
        for (SCOPESYM s = curScope.ParentSym as SCOPESYM; s != null; s = s.ParentSym as SCOPESYM)
            if (lsymmgr.LookupLocalSym(name.Name, s, SYMBMASK.LOCVARSYM) != null)
            {
                Compiler.Error(name, CSCERRID.ERR_LocalIllegallyOverrides, new ErrArg(name.Name), new ErrArg("parent or current"));
                return null;
            }
        LOCVARSYM local = lsymmgr.CreateLocalSym(SYMKIND.LOCVARSYM, name.Name, curScope) as LOCVARSYM;
        local.TypeSym = type;
        local.DeclTreeNode = tree;
        return local;
    }

    LOCVARSYM NewTemp(TYPESYM type, string name)
    {
        // The name is bracketed and suffixed with a unique counter, e.g. <fixed>7, so it can't be
        // written as a C# identifier.
        LOCVARSYM local = lsymmgr.CreateLocalSym(SYMKIND.LOCVARSYM, "<" + name + ">" + CObjectID.GenerateID(), curScope) as LOCVARSYM;
        local.TypeSym = type;
        local.IsCompilerGenerated = true;
        return local;
    }

    EXPRDECL NewDecl(BASENODE tree, LOCVARSYM local, EXPR value)
    {
        EXPRDECL d = NewExpr<EXPRDECL>(tree, EXPRKIND.DECL, null);
        d.LocVarSym = local;
        if (value != null) d.InitialExpr = NewBinop(tree, EXPRKIND.ASSG, local.TypeSym, NewLocal(tree, local), value, EXPRFLAG.ASSGOP);
        return d;
    }

    // Converted to bool (or operator true).
    EXPR BindCondition(BASENODE tree)
    {
        AGGTYPESYM bt = GetPredef(PREDEFTYPE.BOOL);
        EXPR e = tree == null ? NewConst(bt, true, null) : BindRValue(tree);
        // A missing condition, as in for (;;), is the constant true. When e doesn't convert
        // implicitly to bool, operator true is tried. If that yields null, MustConvert reports the
        // conversion error.
        return (CanConvert(e, bt, ConvKind.Implicit) ? null : BindUserOp(tree, "op_True", e)) ?? MustConvert(e, bt, tree);
    }

    void BindIf(IFSTMTNODE tree, List<EXPRSTMT> list)
    {
        EXPR cond = BindCondition(tree.ConditionNode);
        // Without else, lElse and lEnd are one label: GOTOIF(!cond)->lElse; then; lElse:. With
        // else: GOTOIF(!cond)->lElse; then; GOTO lEnd; lElse: else; lEnd:.
        EXPRLABEL lElse = NewLabel(), lEnd = tree.ElseNode != null ? NewLabel() : lElse;
        list.Add(NewGotoIf(tree, cond, lElse, false));
        BindEmbedded(tree.StatementNode, list);
        if (tree.ElseNode != null)
        {
            list.Add(NewGoto(null, lEnd, curScope));
            list.Add(lElse);
            BindEmbedded(tree.ElseNode, list);
        }
        list.Add(lEnd);
    }

    void BindWhile(LOOPSTMTNODE tree, List<EXPRSTMT> list, bool isDo)
    {
        EXPRLABEL lBody = NewLabel(), lCont = NewLabel(), lBreak = NewLabel();
        // do skips the initial jump to the test, so its body runs once first. In both loops,
        // continue goes to the test at lCont.
        if (!isDo) list.Add(NewGoto(null, lCont, curScope));
        list.Add(lBody);
        BindLoopBody(tree.StatementNode, list, lBreak, lCont);
        list.Add(lCont);
        list.Add(NewGotoIf(tree.ExpressionNode ?? tree, BindCondition(tree.ExpressionNode), lBody, true));
        list.Add(lBreak);
    }

    void BindLoopBody(STATEMENTNODE body, List<EXPRSTMT> list, EXPRLABEL lBreak, EXPRLABEL lCont)
    {
        // The enclosing targets are saved and restored, so a nested loop's labels don't stay
        // active for code after it.
        EXPRLABEL sb = breakLabel, sc = contLabel;
        SCOPESYM ss = breakScope;
        breakLabel = lBreak; contLabel = lCont; breakScope = curScope;
        BindEmbedded(body, list);
        breakLabel = sb; contLabel = sc; breakScope = ss;
    }

    void BindFor(FORSTMTNODE tree, List<EXPRSTMT> list)
    {
        // The for statement gets its own block, so variables declared in its initializer are
        // scoped to the loop.
        EXPRBLOCK block = PushBlock(tree, 0);
        List<EXPRSTMT> inner = new List<EXPRSTMT>();
        if (tree.InitialNode?.Kind == NODEKIND.DECLSTMT) BindDeclStatement(tree.InitialNode as DECLSTMTNODE, inner);
        else foreach (BASENODE e in TypeBind.Nodes(tree.InitialNode)) BindExprStatement(ExprStmt(e), inner);
        // Layout: init; GOTO Lcond; Lbody: body; Lcont: increments; Lcond: GOTOIF(cond)->Lbody, or
        // a plain GOTO without a condition; Lbreak:.
        EXPRLABEL lBody = NewLabel(), lCont = NewLabel(), lCond = NewLabel(), lBreak = NewLabel();
        inner.Add(NewGoto(null, lCond, curScope));
        inner.Add(lBody);
        BindLoopBody(tree.StatementNode, inner, lBreak, lCont);
        inner.Add(lCont);
        foreach (BASENODE e in TypeBind.Nodes(tree.IncrementNode)) BindExprStatement(ExprStmt(e), inner);
        inner.Add(lCond);
        inner.Add(tree.ExpressionNode == null ? (EXPRSTMT)NewGoto(null, lBody, curScope) : NewGotoIf(tree.ExpressionNode, BindCondition(tree.ExpressionNode), lBody, true));
        inner.Add(lBreak);
        list.Add(PopBlock(block, inner));
    }

    static EXPRSTMTNODE ExprStmt(BASENODE e) => new EXPRSTMTNODE { Kind = NODEKIND.EXPRSTMT, ArgumentsNode = e, TokenIndex = e.TokenIndex, ParentNode = e.ParentNode };

    void BindForeach(FORSTMTNODE tree, List<EXPRSTMT> list)
    {
        DECLSTMTNODE declNode = tree.InitialNode as DECLSTMTNODE;
        VARDECLNODE varNode = TypeBind.Nodes(declNode?.VariablesNode).FirstOrDefault() as VARDECLNODE;
        // The collection binds before the loop block is pushed, outside the loop variable's scope.
        EXPR coll = BindRValue(tree.ExpressionNode);
        EXPRBLOCK block = PushBlock(tree, 0);
        List<EXPRSTMT> inner = new List<EXPRSTMT>();
        EXPRLABEL lBody = NewLabel(), lCont = NewLabel(), lCond = NewLabel(), lBreak = NewLabel();
        ARRAYSYM arr = coll.TypeSym as ARRAYSYM;
        // For var (null), an array takes its element type. For other collections the type stays
        // null, and BindForeachBody then uses Current's type.
        TYPESYM declType = declNode == null ? null : BindLocalType(declNode.TypeNode) ?? arr?.ElementTypeSym;
        AGGTYPESYM intType = GetPredef(PREDEFTYPE.INT), bt = GetPredef(PREDEFTYPE.BOOL), disp = GetPredef(PREDEFTYPE.IDISPOSABLE);
        if (coll.TypeSym is NULLSYM) Compiler.Error(tree.ExpressionNode, CSCERRID.ERR_NoImplicitConv, new ErrArg(coll.TypeSym), new ErrArg(GetPredef(PREDEFTYPE.IENUMERABLE)));
        // On error an empty block is still added in place of the loop.
        if (!coll.IsOK || varNode == null || coll.TypeSym is NULLSYM) { list.Add(PopBlock(block, inner)); return; }
        // A single-rank array is indexed directly: a = coll; i = 0; GOTO Lcond; Lbody: x = a[i]
        // and body; Lcont: i = i + 1; Lcond: GOTOIF(i < a.Length)->Lbody; Lbreak:.
        if (arr != null && arr.Rank == 1)
        {
            LOCVARSYM a = NewTemp(arr, "arr"), i = NewTemp(intType, "i");
            inner.Add(NewDecl(tree, a, coll));
            inner.Add(NewDecl(tree, i, NewConst(intType, 0, null)));
            inner.Add(NewGoto(null, lCond, curScope));
            inner.Add(lBody);
            inner.Add(BindForeachBody(tree, declType, varNode, NewBinop(tree, EXPRKIND.ARRINDEX, arr.ElementTypeSym, NewLocal(tree, a), NewLocal(tree, i)), lBreak, lCont));
            inner.Add(lCont);
            inner.Add(NewStmtAs(tree, NewBinop(tree, EXPRKIND.ASSG, intType, NewLocal(tree, i), NewBinop(tree, EXPRKIND.ADD, intType, NewLocal(tree, i), NewConst(intType, 1, null)), EXPRFLAG.ASSGOP)));
            inner.Add(lCond);
            inner.Add(NewGotoIf(tree, NewBinop(tree, EXPRKIND.LT, bt, NewLocal(tree, i), NewBinop(tree, EXPRKIND.ARRLEN, intType, NewLocal(tree, a), null)), lBody, true));
            inner.Add(lBreak);
            list.Add(PopBlock(block, inner));
            return;
        }
        // Multi-rank arrays are enumerated through IEnumerable.
        if (arr != null) coll = MustConvert(coll, GetPredef(PREDEFTYPE.IENUMERABLE), tree.ExpressionNode);
        // IEnumerable's GetEnumerator is found the same way.
        EXPR getEnum = BindPatternCall(tree.ExpressionNode, coll, "GetEnumerator");
        if (getEnum == null)    // else the one IEnumerable<X> implemented, or IEnumerable
        {
            // Collects the searched types with all their interfaces.
            List<AGGTYPESYM> ifs = MemberLookup.SearchTypes(Compiler, coll.TypeSym, false).Where(t => t != null).SelectMany(t => t.GetIfacesAll().List.OfType<AGGTYPESYM>().Concat(new[] { t })).Distinct().ToList();
            List<AGGTYPESYM> gen = ifs.Where(t => t.GetAggregate() == GetPredef(PREDEFTYPE.G_IENUMERABLE).GetAggregate()).ToList();
            // A single IEnumerable<X> wins, otherwise IEnumerable. Two different IEnumerable<X>
            // and no IEnumerable leave getEnum null, which then gives ERR_ForEachMissingMember.
            AGGTYPESYM target = gen.Count == 1 ? gen[0] : ifs.FirstOrDefault(t => t.IsPredefType(PREDEFTYPE.IENUMERABLE));
            if (target != null) getEnum = BindPatternCall(tree.ExpressionNode, MustConvert(coll, target, tree.ExpressionNode), "GetEnumerator");
        }
        LOCVARSYM en = getEnum == null ? null : NewTemp(getEnum.TypeSym, "enumerator");
        EXPR current = en == null ? null : BindPatternProperty(tree.ExpressionNode, NewLocal(tree, en), "Current");
        EXPR moveNext = en == null ? null : BindPatternCall(tree.ExpressionNode, NewLocal(tree, en), "MoveNext");
        // MoveNext must exist and return bool.
        if (current == null || moveNext == null || !moveNext.TypeSym.IsPredefType(PREDEFTYPE.BOOL))
        {
            Compiler.Error(tree.ExpressionNode, CSCERRID.ERR_ForEachMissingMember, new ErrArg(coll.TypeSym), new ErrArg(getEnum == null ? "GetEnumerator" : current == null ? "Current" : "MoveNext"));
            list.Add(PopBlock(block, inner));
            return;
        }
        inner.Add(NewDecl(tree, en, getEnum));
        // A try/finally with disposal is built when the enumerator converts to IDisposable, or
        // when its type is neither a value type nor sealed, because the object may still be
        // disposable at run time.
        bool mayDispose = CanConvert(NewLocal(tree, en), disp, ConvKind.Implicit) || !(en.TypeSym.IsValueType() || (en.TypeSym.GetAggregate()?.IsSealed ?? false));
        EXPRBLOCK tryBlock = mayDispose ? PushBlock(tree, SCOPEFLAGS.TRYSCOPE) : null;
        List<EXPRSTMT> tryList = mayDispose ? new List<EXPRSTMT>() : inner;
        // The loop inside the try is: GOTO Lcont; Lbody: body; Lcont: GOTOIF(MoveNext())->Lbody;
        // Lbreak:. Lbreak is inside the try, so break doesn't leave it.
        tryList.Add(NewGoto(null, lCont, curScope));
        tryList.Add(lBody);
        tryList.Add(BindForeachBody(tree, declType, varNode, current, lBreak, lCont));
        tryList.Add(lCont);
        tryList.Add(NewGotoIf(tree, moveNext, lBody, true));
        tryList.Add(lBreak);
        if (mayDispose) inner.Add(NewTryFinally(tree, PopBlock(tryBlock, tryList), BindDisposeBlock(tree, en, disp)));
        list.Add(PopBlock(block, inner));
    }

    // BLOCK{ DECL x = (T)value; body }
    EXPRBLOCK BindForeachBody(FORSTMTNODE tree, TYPESYM declType, VARDECLNODE varNode, EXPR value, EXPRLABEL lBreak, EXPRLABEL lCont)
    {
        EXPRBLOCK block = PushBlock(tree.StatementNode ?? tree, 0);
        List<EXPRSTMT> list = new List<EXPRSTMT>();
        // The declared type, or else Current's type.
        LOCVARSYM x = DeclareLocal(varNode.NameNode, declType ?? value.TypeSym, varNode);
        if (x != null)
        {
            // The iteration variable is read-only.
            x.IsNonWriteable = x.IsForeach = true;
            // The value is cast explicitly, so foreach (string s in objects) casts each element.
            list.Add(NewDecl(varNode, x, MustCast(value, x.TypeSym, tree.ExpressionNode)));
        }
        BindLoopBody(tree.StatementNode, list, lBreak, lCont);
        return PopBlock(block, list);
    }

    // finally { if (r != null) ((IDisposable)r).Dispose(); } (r as IDisposable when r may not be disposable;
    // no null test for a value type)
    EXPRBLOCK BindDisposeBlock(BASENODE tree, LOCVARSYM res, AGGTYPESYM disp)
    {
        EXPRBLOCK fin = PushBlock(tree, SCOPEFLAGS.FINALLYSCOPE);
        List<EXPRSTMT> list = new List<EXPRSTMT>();
        LOCVARSYM r = res;
        // When res doesn't convert implicitly, r = res as IDisposable, so an object that isn't
        // disposable gives null and Dispose is skipped.
        if (!CanConvert(NewLocal(tree, res), disp, ConvKind.Implicit))
        {
            r = NewTemp(disp, "disposable");
            list.Add(NewDecl(tree, r, NewBinop(tree, EXPRKIND.AS, disp, NewLocal(tree, res), NewClassExpr(tree, disp))));
        }
        EXPRLABEL lEnd = NewLabel();
        // Value types skip the null test and always call Dispose.
        if (!r.TypeSym.IsValueType())
            list.Add(NewGotoIf(tree, NewBinop(tree, EXPRKIND.EQ, GetPredef(PREDEFTYPE.BOOL), NewLocal(tree, r), NewConst(GetPredef(PREDEFTYPE.OBJECT), null, null)), lEnd, true));
        EXPR call = BindPatternCall(tree, MustConvert(NewLocal(tree, r), disp, tree), "Dispose");
        if (call != null) list.Add(NewStmtAs(tree, call));
        list.Add(lEnd);
        return PopBlock(fin, list);
    }

    EXPRTRY NewTryFinally(BASENODE tree, EXPRBLOCK tryBlock, EXPRBLOCK fin)
    {
        EXPRTRY t = NewExpr<EXPRTRY>(tree, EXPRKIND.TRY, null);
        t.TryBlockExpr = tryBlock;
        t.HandlersExpr = fin;
        // The try scope is marked TRYSCOPE whatever flags it was pushed with, and it is linked to
        // the finally scope.
        tryBlock.ScopeSym.ScopeFlags |= SCOPEFLAGS.TRYSCOPE;
        tryBlock.ScopeSym.FinallyScopeSym = fin.ScopeSym;
        return t;
    }

    void BindUsing(FORSTMTNODE tree, List<EXPRSTMT> list)
    {
        EXPRBLOCK block = PushBlock(tree, 0);
        List<EXPRSTMT> inner = new List<EXPRSTMT>();
        AGGTYPESYM disp = GetPredef(PREDEFTYPE.IDISPOSABLE);
        List<LOCVARSYM> resources = new List<LOCVARSYM>();
        // Every local declared by using (T a = x, b = y) becomes a resource and is read-only.
        if (tree.InitialNode?.Kind == NODEKIND.DECLSTMT)
        {
            int first = inner.Count;
            BindDeclStatement(tree.InitialNode as DECLSTMTNODE, inner);
            for (int i = first; i < inner.Count; i++)
            {
                LOCVARSYM r = (inner[i] as EXPRDECL)?.LocVarSym;
                if (r == null) continue;
                r.IsUsing = r.IsNonWriteable = true;
                resources.Add(r);
            }
        }
        else if (tree.InitialNode != null)
        {
            // An expression resource is kept in a temp so that it is disposed even though it has
            // no name.
            EXPR e = BindRValue(tree.InitialNode);
            LOCVARSYM r = NewTemp(e.TypeSym, "using");
            inner.Add(NewDecl(tree, r, e));
            resources.Add(r);
        }
        // Each resource of a valid type must convert implicitly to IDisposable.
        foreach (LOCVARSYM r in resources)
            if (TypeOK(r.TypeSym) && !CanConvert(NewLocal(tree, r), disp, ConvKind.Implicit))
                Compiler.Error(tree.InitialNode, CSCERRID.ERR_NoConvToIDisp, new ErrArg(r.TypeSym));
        // The resources nest: try { try { body } finally { dispose b } } finally { dispose a }, so
        // b is disposed before a.
        BindTryFinallyNest(tree, inner, resources, 0, disp);
        list.Add(PopBlock(block, inner));
    }

    // try { (next resource) body } finally { dispose resource i }
    void BindTryFinallyNest(FORSTMTNODE tree, List<EXPRSTMT> list, List<LOCVARSYM> resources, int i, AGGTYPESYM disp)
    {
        // The recursion ends at i == resources.Count, binding the body inside the innermost try.
        if (i == resources.Count) { BindEmbedded(tree.StatementNode, list); return; }
        EXPRBLOCK tryBlock = PushBlock(tree.StatementNode ?? tree, SCOPEFLAGS.TRYSCOPE);
        List<EXPRSTMT> tryList = new List<EXPRSTMT>();
        BindTryFinallyNest(tree, tryList, resources, i + 1, disp);
        PopBlock(tryBlock, tryList);
        // A resource whose type failed gets an empty finally, which keeps the nesting intact.
        list.Add(NewTryFinally(tree, tryBlock, TypeOK(resources[i].TypeSym) ? BindDisposeBlock(tree, resources[i], disp) : PopBlock(PushBlock(tree, SCOPEFLAGS.FINALLYSCOPE), new List<EXPRSTMT>())));
    }

    void BindLock(LOOPSTMTNODE tree, List<EXPRSTMT> list)
    {
        EXPR e = BindRValue(tree.ExpressionNode);
        // Only reference types may be locked.
        if (e.IsOK && !e.TypeSym.IsReferenceType())
            Compiler.Error(tree.ExpressionNode, CSCERRID.ERR_LockNeedsReference, new ErrArg(e.TypeSym));
        EXPRBLOCK block = PushBlock(tree, 0);
        List<EXPRSTMT> inner = new List<EXPRSTMT>();
        // The value is held in a temp, so Exit receives the same object as Enter.
        LOCVARSYM t = NewTemp(e.TypeSym, "lock");
        inner.Add(NewDecl(tree, t, e));
        AGGTYPESYM monitor = GetPredef(PREDEFTYPE.CRITICAL);
        // Enter is called before the try, and Exit runs in the finally.
        inner.Add(NewStmtAs(tree, BindStaticCall(tree, monitor, "Enter", NewLocal(tree, t))));
        EXPRBLOCK tryBlock = PushBlock(tree.StatementNode ?? tree, SCOPEFLAGS.TRYSCOPE);
        List<EXPRSTMT> tryList = new List<EXPRSTMT>();
        BindEmbedded(tree.StatementNode, tryList);
        PopBlock(tryBlock, tryList);
        EXPRBLOCK fin = PushBlock(tree, SCOPEFLAGS.FINALLYSCOPE);
        PopBlock(fin, new List<EXPRSTMT> { NewStmtAs(tree, BindStaticCall(tree, monitor, "Exit", NewLocal(tree, t))) });
        inner.Add(NewTryFinally(tree, tryBlock, fin));
        list.Add(PopBlock(block, inner));
    }

    void BindReturn(EXPRSTMTNODE tree, List<EXPRSTMT> list)
    {
        // Returns inside an iterator are handled by IterReturn.
        if (IterReturn(tree)) return;
        EXPRRETURN ret = NewExpr<EXPRRETURN>(tree, EXPRKIND.RETURN, null);
        ret.CurrentScopeSym = curScope;
        TYPESYM retType = methSym?.ReturnTypeSym;
        // With no method, as when binding outside a method, the context counts as void.
        bool isVoid = retType == null || retType.IsVOIDSYM;
        if (tree.ArgumentsNode != null)
        {
            EXPR value = BindRValue(tree.ArgumentsNode);
            // A value in a void context is an error unless NoteAnonReturn accepts it. When curAnon
            // is set, the message names the anonymous method.
            if (isVoid) { if (value.IsOK && !NoteAnonReturn(value)) Compiler.Error(tree, CSCERRID.ERR_RetNoObjectRequired, curAnon != null ? new ErrArg(ResNo.CSCSTR_AnonMethod) : new ErrArg(methSym)); }
            else ret.ObjectExpr = MustConvert(value, retType, tree.ArgumentsNode);
        }
        else if (!isVoid) Compiler.Error(tree, CSCERRID.ERR_RetObjectRequired, new ErrArg(retType));
        // A return from inside a try or catch sets HasReturnAsLeave. A return from inside a
        // finally is reported by LeavesTry.
        if (LeavesTry(outerScope, tree) && methInfo != null) methInfo.HasReturnAsLeave = true;
        list.Add(ret);
    }

    void BindThrow(EXPRSTMTNODE tree, List<EXPRSTMT> list)
    {
        EXPRTHROW t = NewExpr<EXPRTHROW>(tree, EXPRKIND.THROW, null);
        if (tree.ArgumentsNode != null)
        {
            EXPR e = BindRValue(tree.ArgumentsNode);
            AGGTYPESYM exc = GetPredef(PREDEFTYPE.EXCEPTION);
            // throw null is accepted; any other value must derive from Exception.
            if (e.IsOK && !(e.TypeSym is NULLSYM) && !Compiler.IsBaseType(e.TypeSym, exc))
                Compiler.Error(tree.ArgumentsNode, CSCERRID.ERR_BadExceptionType);
            t.ObjectExpr = e;
        }
        else
        {
            bool inCatch = false;
            // A rethrow is valid only inside a catch. The walk stops at a finally scope, so a
            // finally nested inside a catch is not enough.
            for (SCOPESYM s = curScope; s != null && !inCatch; s = s.ParentSym as SCOPESYM)
            {
                if ((s.ScopeFlags & SCOPEFLAGS.FINALLYSCOPE) != 0) break;
                inCatch = (s.ScopeFlags & SCOPEFLAGS.CATCHSCOPE) != 0;
            }
            if (!inCatch) Compiler.Error(tree, CSCERRID.ERR_BadEmptyThrow);
        }
        list.Add(t);
    }

    EXPRTRY BindTry(TRYSTMTNODE tree)
    {
        EXPRTRY t = NewExpr<EXPRTRY>(tree, EXPRKIND.TRY, null);
        t.TryBlockExpr = BindBlock(tree.BlockNode, SCOPEFLAGS.TRYSCOPE);
        // A try with finally and no catch binds its finally block and wraps both with
        // NewTryFinally.
        if ((tree.Flags & NODEFLAGS.TRY_FINALLY) != 0 && (tree.Flags & NODEFLAGS.TRY_CATCH) == 0)
        {
            EXPRBLOCK fin = BindBlock(tree.CatchNode as BLOCKNODE, SCOPEFLAGS.FINALLYSCOPE);
            EXPRTRY tf = NewTryFinally(tree, t.TryBlockExpr, fin);
            return tf;
        }
        List<EXPRSTMT> handlers = new List<EXPRSTMT>();
        List<TYPESYM> caught = new List<TYPESYM>();
        AGGTYPESYM exc = GetPredef(PREDEFTYPE.EXCEPTION), obj = GetPredef(PREDEFTYPE.OBJECT);
        foreach (BASENODE n in TypeBind.Nodes(tree.CatchNode))
        {
            CATCHNODE c = n as CATCHNODE;
            if (c == null) continue;
            EXPRHANDLER h = NewExpr<EXPRHANDLER>(c, EXPRKIND.HANDLER, null);
            // A catch without a type catches object.
            TYPESYM type = c.TypeNode == null ? obj : BindType(c.TypeNode as TYPEBASENODE) ?? symmgr.GetErrorSym();
            if (TypeOK(type) && c.TypeNode != null && !Compiler.IsBaseType(type, exc))
            {
                Compiler.Error(c.TypeNode, CSCERRID.ERR_BadExceptionType);
                type = symmgr.GetErrorSym();
            }
            // A catch whose type derives from an earlier one is unreachable, e.g. catch
            // (Exception) followed by catch (IOException).
            foreach (TYPESYM prev in caught)
                if (TypeOK(type) && Compiler.IsBaseType(type, prev))
                {
                    Compiler.Error(c.TypeNode ?? c, CSCERRID.ERR_UnreachableCatch, new ErrArg(prev));
                    break;
                }
            caught.Add(type);
            h.TypeSym = type;
            // The catch scope holds the catch variable; the block inside it gets a nested scope.
            EXPRBLOCK block = PushBlock(c.BlockNode, SCOPEFLAGS.CATCHSCOPE);
            if (c.NameNode != null)
            {
                h.ParameterSym = DeclareLocal(c.NameNode, type, c);
                if (h.ParameterSym != null) h.ParameterSym.IsCatch = true;
            }
            List<EXPRSTMT> stmts = new List<EXPRSTMT>();
            if (c.BlockNode != null) stmts.Add(BindBlock(c.BlockNode, 0));
            h.HandlerBlock = PopBlock(block, stmts);
            handlers.Add(h);
        }
        t.HandlersExpr = Link(handlers);
        return t;
    }

    // From the current scope; a catch block counts too (CS0157 out of a finally).
    bool LeavesTry(SCOPESYM target, BASENODE tree)
    {
        bool leave = false;
        // Walks from curScope outward to target; a null target walks to the outermost scope. The
        // result is true when a try or catch scope is crossed.
        for (SCOPESYM s = curScope; s != null && s != target; s = s.ParentSym as SCOPESYM)
        {
            if ((s.ScopeFlags & SCOPEFLAGS.FINALLYSCOPE) != 0)
            {
                // Leaving a finally is an error. The walk stops there and returns what it found so
                // far.
                Compiler.Error(tree, CSCERRID.ERR_BadFinallyLeave);
                return leave;
            }
            leave |= (s.ScopeFlags & (SCOPEFLAGS.TRYSCOPE | SCOPEFLAGS.CATCHSCOPE)) != 0;
        }
        return leave;
    }

    EXPRLABEL NewLabel() => NewExpr<EXPRLABEL>(null, EXPRKIND.LABEL, null);

    EXPRGOTO NewGoto(BASENODE tree, EXPRLABEL target, SCOPESYM targetScope)
    {
        EXPRGOTO g = NewExpr<EXPRGOTO>(tree, EXPRKIND.GOTO, null);
        g.LabelExpr = target;
        g.CurrentScopeSym = curScope;
        g.TargetScopeSym = targetScope;
        // Only gotos with a tree node are checked for leaving a finally.
        if (tree != null) LeavesTry(targetScope, tree);
        return g;
    }

    EXPRGOTOIF NewGotoIf(BASENODE tree, EXPR cond, EXPRLABEL target, bool sense)
    {
        EXPRGOTOIF g = NewExpr<EXPRGOTOIF>(tree, EXPRKIND.GOTOIF, null);
        g.ConditionExpr = cond;
        g.LabelExpr = target;
        g.HasSense = sense;
        // A conditional jump always targets the scope it is in.
        g.CurrentScopeSym = g.TargetScopeSym = curScope;
        return g;
    }

    void BindLabel(LABELSTMTNODE tree, List<EXPRSTMT> list)
    {
        string name = (tree.LabelNode as NAMENODE)?.Name;
        EXPRLABEL label = NewExpr<EXPRLABEL>(tree, EXPRKIND.LABEL, null);
        // The same name in the current scope is a duplicate, and in an enclosing scope it is a
        // shadow. Either way the label gets no LABELSYM, so no goto can find it.
        for (SCOPESYM s = curScope; s != null; s = s.ParentSym as SCOPESYM)
            if (lsymmgr.LookupLocalSym(name, s, SYMBMASK.LABELSYM) != null)
            {
                Compiler.Error(tree.LabelNode, s == curScope ? CSCERRID.ERR_DuplicateLabel : CSCERRID.ERR_LabelShadow, new ErrArg(name));
                name = null;
                break;
            }
        if (name != null)
        {
            label.LabelSym = lsymmgr.CreateLocalSym(SYMKIND.LABELSYM, name, curScope) as LABELSYM;
            label.ScopeSym = curScope;
            userLabels[label.LabelSym] = label;
        }
        list.Add(label);
        // The labeled statement binds right after the label, into the same list.
        if (tree.StatementNode != null) BindStatement(tree.StatementNode, list);
    }

    void BindGoto(EXPRSTMTNODE tree, List<EXPRSTMT> list)
    {
        EXPRGOTO g = NewExpr<EXPRGOTO>(tree, EXPRKIND.GOTO, null);
        g.CurrentScopeSym = curScope;
        // goto case targets the switch scope, and its key is matched in BindSwitch after all
        // sections are bound.
        if ((tree.Flags & NODEFLAGS.GOTO_CASE) != 0)
        {
            if (curSwitch == null) { Compiler.Error(tree, CSCERRID.ERR_InvalidGotoCase); return; }
            g.TargetScopeSym = curSwitch.Scope;
            EXPR key = null;
            if (tree.ArgumentsNode != null)
            {
                // A null key stays unconverted. Any other key converts to the switch's governing
                // type and must be constant. goto default leaves the key null.
                key = BindRValue(tree.ArgumentsNode); if (!key.IsNull()) key = MustConvert(key, curSwitch.Switch.ArgumentExpr.TypeSym, tree.ArgumentsNode);
                if (!key.IsOK) return;
                if (key.Kind != EXPRKIND.CONSTANT) { Compiler.Error(tree.ArgumentsNode, CSCERRID.ERR_ConstantExpected); return; }
            }
            LeavesTry(curSwitch.Scope, tree);
            curSwitch.GotoCases.Add(new KeyValuePair<EXPRGOTO, EXPR>(g, key));
        }
        else
        {
            // Named gotos wait for ResolveGotos.
            g.LabelName = (tree.ArgumentsNode as NAMENODE)?.Name;
            userGotos.Add(g);
        }
        list.Add(g);
    }

    void ResolveGotos()
    {
        foreach (EXPRGOTO g in userGotos)
        {
            string name = g.LabelName;
            // Labels are searched from the goto's scope outward, so a label inside a nested block
            // is never found.
            for (SCOPESYM s = g.CurrentScopeSym; s != null && g.LabelExpr == null; s = s.ParentSym as SCOPESYM)
            {
                LABELSYM sym = lsymmgr.LookupLocalSym(name, s, SYMBMASK.LABELSYM) as LABELSYM;
                if (sym == null) continue;
                g.LabelExpr = userLabels[sym];
                g.TargetScopeSym = s;
                // LITERALCONST marks the label as referenced.
                userLabels[sym].Flags |= EXPRFLAG.LITERALCONST;   // referenced
                SCOPESYM saved = curScope;
                // curScope is set to the goto's scope for the duration of the LeavesTry check,
                // then restored.
                curScope = g.CurrentScopeSym;
                LeavesTry(s, g.TreeNode);
                curScope = saved;
            }
            if (g.LabelExpr == null) Compiler.Error((g.TreeNode as EXPRSTMTNODE)?.ArgumentsNode ?? g.TreeNode, CSCERRID.ERR_LabelNotFound, new ErrArg(name));
        }
        // A label no goto reached gets WRN_UnreferencedLabel.
        foreach (EXPRLABEL l in userLabels.Values)
            if ((l.Flags & EXPRFLAG.LITERALCONST) == 0) Compiler.Error((l.TreeNode as LABELSTMTNODE)?.LabelNode ?? l.TreeNode, CSCERRID.WRN_UnreferencedLabel);
    }

    void BindSwitch(SWITCHSTMTNODE tree, List<EXPRSTMT> list)
    {
        EXPR arg = BindRValue(tree.ExpressionNode), has = null;
        EXPRWRAP w = Wrap(arg);     // T?: a switch on the value, entered after a HasValue test
        // For T?, has is the HasValue test and arg the unwrapped value. Both read the same wrapped
        // value.
        if (arg.TypeSym is NUBSYM) { has = NubHas(w); arg = NubValue(w); }
        // The argument is converted to the governing type, or an error node replaces it.
        arg = ConvertSwitchArg(arg, tree.ExpressionNode);
        EXPRBLOCK block = PushBlock(tree, SCOPEFLAGS.SWITCHSCOPE);
        EXPRSWITCH sw = NewExpr<EXPRSWITCH>(tree, EXPRKIND.SWITCH, null);
        sw.ArgumentExpr = arg;
        EXPRLABEL lBreak = NewLabel();
        sw.BreakLabelExpr = lBreak;
        SwitchInfo info = new SwitchInfo { Switch = sw, Scope = curScope, Prev = curSwitch };
        curSwitch = info;
        EXPRLABEL sb = breakLabel;
        SCOPESYM ss = breakScope;
        // The switch becomes the break target, while continue keeps the enclosing loop's label.
        breakLabel = lBreak; breakScope = curScope;
        List<EXPRSTMT> bodies = new List<EXPRSTMT>();
        bool hasDefault = false;
        foreach (BASENODE n in TypeBind.Nodes(tree.CasesNode))
        {
            CASENODE c = n as CASENODE;
            if (c == null) continue;
            EXPRSWITCHLABEL last = null;
            foreach (BASENODE ln in TypeBind.Nodes(c.LabelsNode))
            {
                EXPRSWITCHLABEL label = NewExpr<EXPRSWITCHLABEL>(ln, EXPRKIND.SWITCHLABEL, null);
                label.ScopeSym = curScope;
                BASENODE keyNode = (ln as UNOPNODE)?.Operand;
                if (keyNode != null)
                {
                    EXPR key = BindRValue(keyNode);
                    // Keys convert to the governing type. A null key against a nullable switch is
                    // left unconverted.
                    if (arg.IsOK && !(has != null && key.TypeSym is NULLSYM)) key = MustConvert(key, arg.TypeSym, keyNode);
                    if (key.IsOK && key.Kind != EXPRKIND.CONSTANT) { Compiler.Error(keyNode, CSCERRID.ERR_ConstantExpected); key = NewError(keyNode); }
                    label.KeyExpr = key;
                    // Duplicates are found by value among the labels added so far.
                    if (key.IsOK && FindCase(sw, key as EXPRCONSTANT) != null)
                        Compiler.Error(ln, CSCERRID.ERR_DuplicateCaseLabel, new ErrArg(CaseText(key)));
                    // The null case is remembered for the HasValue jump.
                    if (key.IsOK && (key as EXPRCONSTANT).ConstVal.IsNull) sw.NullLabelExpr = label;
                }
                else if (hasDefault) Compiler.Error(ln, CSCERRID.ERR_DuplicateCaseLabel, new ErrArg("default"));
                else hasDefault = true;
                sw.LabelArray.Add(label);
                bodies.Add(label);
                last = label;
            }
            // A section with no labels is skipped.
            if (last == null) continue;
            List<EXPRSTMT> stmts = new List<EXPRSTMT>();
            for (STATEMENTNODE s = c.StatementsNode; s != null; s = s.NextStatementNode) BindStatement(s, stmts);
            // Statements attach to the section's last label. For case 1: case 2: body, the body
            // goes to label 2, and label 1 runs into it through the BodiesExpr chain.
            last.StatementsExpr = Link(stmts);
        }
        sw.LabelCount = sw.LabelArray.Count;
        sw.BodiesExpr = Link(bodies) as EXPRSWITCHLABEL;
        foreach (KeyValuePair<EXPRGOTO, EXPR> gc in info.GotoCases)
        {
            EXPRGOTO g = gc.Key;
            EXPRCONSTANT key = gc.Value as EXPRCONSTANT;
            // Matching happens after all labels exist, so forward goto case works; a null key
            // means default.
            g.LabelExpr = key == null ? sw.LabelArray.Find(l => l.KeyExpr == null) : FindCase(sw, key);
            if (g.LabelExpr == null) Compiler.Error(g.TreeNode, CSCERRID.ERR_LabelNotFound, new ErrArg(key == null ? "default:" : "case " + CaseText(key) + ":"));
        }
        breakLabel = sb; breakScope = ss;
        curSwitch = info.Prev;
        List<EXPRSTMT> body = new List<EXPRSTMT> { sw, lBreak };
        // For T?, a value without HasValue jumps to case null, else to default, else past the
        // switch.
        if (has != null) body.Insert(0, NewGotoIf(tree, has, sw.NullLabelExpr ?? sw.LabelArray.Find(l => l.KeyExpr == null) ?? lBreak, false));
        list.Add(PopBlock(block, body));
    }

    EXPRSWITCHLABEL FindCase(EXPRSWITCH sw, EXPRCONSTANT key)
    {
        foreach (EXPRSWITCHLABEL l in sw.LabelArray)
        {
            EXPRCONSTANT k = l.KeyExpr as EXPRCONSTANT;
            // Strings compare by value; other constants compare with Equals on the boxed values.
            // The keys were already converted to one governing type, so their boxed types match.
            if (k != null && key != null && (k.TypeSym.IsPredefType(PREDEFTYPE.STRING) ? k.GetStringValue() == key.GetStringValue() : Equals(k.ConstVal.Value, key.ConstVal.Value))) return l;
        }
        return null;
    }

    static string CaseText(EXPR key)
    {
        object v = (key as EXPRCONSTANT)?.ConstVal.Value;
        // Gives "null", a quoted string, true or false, or an invariant-culture number such as
        // 1.5.
        return v == null ? "null" : v is string ? "\"" + v + "\"" : v is bool ? ((bool)v ? "true" : "false") : System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
    }

    // The governing type: integral, char, bool, enum or string, or the one such type the value converts to.
    EXPR ConvertSwitchArg(EXPR arg, BASENODE tree)
    {
        if (!arg.IsOK) return arg;
        TYPESYM t = arg.TypeSym;
        // Enums, string and simple types other than float, double and decimal are used as they
        // are.
        if (t.IsEnumType() || t.IsPredefType(PREDEFTYPE.STRING) || (t.IsSimpleType() && !t.IsPredefType(PREDEFTYPE.FLOAT) && !t.IsPredefType(PREDEFTYPE.DOUBLE) && !t.IsPredefType(PREDEFTYPE.DECIMAL)))
            return arg;
        // Otherwise the first type in this order with an implicit conversion wins. For example, a
        // user type convertible to both int and long picks int.
        foreach (PREDEFTYPE pt in new[] { PREDEFTYPE.SBYTE, PREDEFTYPE.BYTE, PREDEFTYPE.SHORT, PREDEFTYPE.USHORT, PREDEFTYPE.INT, PREDEFTYPE.UINT, PREDEFTYPE.LONG, PREDEFTYPE.ULONG, PREDEFTYPE.CHAR, PREDEFTYPE.STRING })
        {
            AGGTYPESYM target = GetPredef(pt);
            if (CanConvert(arg, target, ConvKind.Implicit)) return MustConvert(arg, target, tree);
        }
        return Err(tree, CSCERRID.ERR_IntegralTypeValueExpected);
    }
}

internal partial class AnonMethInfo
{
    internal bool Compiled;
}

internal static class CObjectID
{
    static int lastID;
    /// <summary>
    /// Interlocked gives distinct IDs even across threads, starting at 1 and shared across the
    /// whole process.
    /// </summary>
    internal static int GenerateID() => System.Threading.Interlocked.Increment(ref lastID);
}
}
