/*
 * Turns a method that contains yield into a nested sealed class that is its own enumerator, in two
 * phases. While the method is bound, StartIterator builds the class at the first yield. BindYield
 * then turns each yield into field stores, a return of true and a resume label, and records for
 * each try scope which state resumes where. FinishIterator moves locals and parameters into
 * fields, defines the class's members and swaps the method body for code that creates and fills an
 * instance. Later BindIterMember binds each member inside the class, with IterWalk rewriting the
 * saved body for MoveNext; iter links the method's binding steps, and iterClasses carries the Iter
 * from the method to its class's members.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Elcs {
// Iterators. A method with yield gets a nested class <M>d__N (the enumerable/enumerator interfaces and IDisposable),
// and its body becomes { d = new <M>d__N(-2, or 0 for an enumerator); d.<>4__this = this; d.<>3__p = p; return d; }.
// In the body, bound as the method's, yield return v is It.current = v; It.state = n; RETURN true; Ln: It.state = -1;
// if (It.disposing) goto End. Then the locals move to fields (MovedToFieldSym) and MoveNext dispatches on the state
// to Ln (through a label before each enclosing try). Dispose resumes a suspended iterator with disposing set, so
// that it leaves through its finally blocks.
internal partial class FUNCBREC
{
    /// <summary>
    /// Everything known about one iterator method, from its first yield until its class's members
    /// are bound.
    /// </summary>
    class Iter
    {
        internal AGGSYM Agg;
        internal AGGDECLSYM Decl;
        internal AGGTYPESYM Type, GEnumerable, GEnumerator;     // Type: the class seen from the method
        /// <summary>
        /// The local standing for the iterator instance; in the class's methods it is argument 0,
        /// the instance itself.
        /// </summary>
        internal LOCVARSYM It;
        internal MEMBVARSYM Current, State, Disposing;
        internal METHSYM Ctor, MoveNext, GetEnum;
        internal TYPESYM Yield;
        internal bool Enumerable, Failed;
        /// <summary>
        /// Numbers the yield states from 1 upward and, after binding, the generated field names, so
        /// it only grows.
        /// </summary>
        internal int Count;
        internal EXPRLABEL End;
        internal EXPRBLOCK Body;
        /// <summary>
        /// One entry per hoisted parameter and this: L is the original, C the field the creating
        /// method writes, F the field the body uses. C and F are the same field except for a
        /// parameter of an enumerable, where C keeps the initial value so that each GetEnumerator
        /// can start from it.
        /// </summary>
        internal List<(LOCVARSYM L, MEMBVARSYM C, MEMBVARSYM F)> Params = new List<(LOCVARSYM, MEMBVARSYM, MEMBVARSYM)>();
        /// <summary>
        /// For the outermost scope and each try scope around a yield, the states tested on entry
        /// and where each jumps: the resume label for the innermost try, else the label placed
        /// before the next inner try.
        /// </summary>
        internal Dictionary<SCOPESYM, List<(int N, EXPRLABEL L)>> Dispatch = new Dictionary<SCOPESYM, List<(int, EXPRLABEL)>>();
        /// <summary>
        /// The label placed just before each such try statement; outer dispatch jumps there so
        /// control enters the try and reaches its own dispatch.
        /// </summary>
        internal Dictionary<SCOPESYM, EXPRLABEL> TryLabels = new Dictionary<SCOPESYM, EXPRLABEL>();
    }

    /// <summary>
    /// The iterator of the method now being bound, null until its first yield.
    /// </summary>
    Iter iter;
    /// <summary>
    /// The returns of true made for yield return, each tagged with the scope it sits in.
    /// </summary>
    HashSet<EXPRSTMT> yieldRets = new HashSet<EXPRSTMT>();
    /// <summary>
    /// Filled by FinishIterator and read by BindIterMember; its count also numbers the class names.
    /// </summary>
    Dictionary<AGGSYM, Iter> iterClasses = new Dictionary<AGGSYM, Iter>();

    AGGTYPESYM BoolType => GetPredef(PREDEFTYPE.BOOL);
    EXPR IntConst(int n) => NewConst(GetPredef(PREDEFTYPE.INT), n, null);
    /// <summary>
    /// Builds an assignment statement typed as its left side.
    /// </summary>
    static EXPRSTMT Set(EXPR l, EXPR r) => NewStmtAs(null, NewBinop(null, EXPRKIND.ASSG, l.TypeSym, l, r, EXPRFLAG.ASSGOP));
    static EXPRRETURN NewReturn(EXPR v)
    {
        EXPRRETURN r = NewExpr<EXPRRETURN>(null, EXPRKIND.RETURN, null);
        r.ObjectExpr = v;
        return r;
    }
    // Seen from the method while binding it, else from the class.
    EXPR ItField(Iter it, MEMBVARSYM f) => NewField(null, f, iter == it ? it.Type : thisType, NewLocal(null, it.It));
    EXPR StateIs(EXPR state, EXPRKIND ek, int n) => NewBinop(null, ek, BoolType, state, IntConst(n));
    /// <summary>
    /// An object creation calling the class's one constructor with the starting state, -2 or 0.
    /// </summary>
    EXPR NewIter(Iter it, AGGTYPESYM type, int state)
    {
        EXPRCALL c = NewExpr<EXPRCALL>(null, EXPRKIND.CALL, type);
        c.Flags |= EXPRFLAG.NEWOBJCALL;
        c.MethodWithInst.Sym = it.Ctor;
        c.MethodWithInst.AggTypeSym = type;
        c.ArgumentsExpr = IntConst(state);
        return c;
    }

    /// <summary>
    /// The type is substituted with the class's own type variables, so a field typed by a method
    /// type parameter uses the class's copy of it.
    /// </summary>
    MEMBVARSYM IterField(Iter it, string name, TYPESYM type)
    {
        MEMBVARSYM f = symmgr.CreateMember(SYMKIND.MEMBVARSYM, name, it.Agg, it.Decl) as MEMBVARSYM;
        f.TypeSym = symmgr.SubstType(type, null, it.Agg.TypeVariables);
        f.Access = ACCESS.PUBLIC;
        f.IsReferenced = f.IsAssigned = true;
        return f;
    }

    // A public method; the interface methods are implemented by name and signature (Mono cannot save a methodimpl
    // of an interface instantiated with type parameters), the two GetEnumerator and get_Current by their return types.
    METHSYM IterMethod(Iter it, string name, TYPESYM ret)
    {
        METHSYM m = symmgr.CreateMember(SYMKIND.METHSYM, name, it.Agg, it.Decl) as METHSYM;
        m.TypeVariables = m.ParameterTypes = BSYMMGR.EmptyTypeArray;
        m.ReturnTypeSym = ret;
        m.Access = ACCESS.PUBLIC;
        // Virtual and newslot so that the method can satisfy the interface; the constructor turns
        // both off again.
        m.IsMetadataVirtual = m.IsNewSlot = true;
        return m;
    }

    // Made at the first yield; null when the method cannot be one (CS1624).
    Iter StartIterator(BASENODE tree)
    {
        // Called at every yield: later yields get the Iter already started, and a method already
        // marked as an iterator without one gets null, so the yield is dropped.
        if (iter != null || methInfo.IsIterator) return iter;
        TYPESYM ret = methSym.ReturnTypeSym;
        PREDEFTYPE pt = ret.GetPredefType();
        if (pt != PREDEFTYPE.IENUMERABLE && pt != PREDEFTYPE.IENUMERATOR && pt != PREDEFTYPE.G_IENUMERABLE && pt != PREDEFTYPE.G_IENUMERATOR)
        {
            Compiler.Error(MethodNameNode(methSym.ParseTreeNode), CSCERRID.ERR_BadIteratorReturn, new ErrArg(methSym), new ErrArg(ret));
            methInfo.YieldTypeSym = symmgr.GetErrorSym();
            return null;
        }
        // A return bound before this first yield was only recorded by IterReturn; it is reported
        // here.
        if (methInfo.FirstReturnNode != null) Compiler.Error(methInfo.FirstReturnNode, CSCERRID.ERR_ReturnInIterator);
        Iter it = iter = new Iter { End = NewLabel(), Enumerable = pt == PREDEFTYPE.IENUMERABLE || pt == PREDEFTYPE.G_IENUMERABLE };
        // Relies on the generic IEnumerable and IEnumerator coming after the non-generic ones in
        // PREDEFTYPE. Example: IEnumerable<int> yields int, plain IEnumerator yields object.
        bool generic = pt >= PREDEFTYPE.G_IENUMERABLE;
        it.Yield = methInfo.YieldTypeSym = generic ? (ret as AGGTYPESYM).AllTypeArguments[0] : GetPredef(PREDEFTYPE.OBJECT);
        AGGDECLSYM outerDecl = methSym.ContainingAggDeclSym;
        // Example: with two iterator classes already finished, a method F gets a class named
        // <F>d__2.
        AGGSYM agg = it.Agg = symmgr.CreateAgg("<" + (methSym.Name ?? "Iterator") + ">d__" + iterClasses.Count, outerDecl);
        agg.AggKind = AggKindEnum.Class;
        agg.IsSource = agg.IsSealed = true;
        agg.Access = ACCESS.PRIVATE;
        agg.AggState = AggStateEnum.Prepared;
        it.Decl = symmgr.CreateAggDecl(agg, outerDecl);
        // The class is nested, so its type variables are the outer type's followed by copies of
        // the method's, indexed after them: with outer <T> and method <U>, the copy of U has Index
        // 0 and TotalIndex 1.
        TypeArray outer = parentAgg.AllTypeVariables;
        agg.TypeVariables = symmgr.AllocParams(methSym.TypeVariables.List.Select((t, i) =>
        {
            TYVARSYM v = symmgr.CreateGlobalSym(SYMKIND.TYVARSYM, t.Name, agg) as TYVARSYM;
            v.Index = i;
            v.TotalIndex = outer.Count + i;
            return (TYPESYM)v;
        }));
        agg.AllTypeVariables = symmgr.AllocParams(outer.List.Concat(agg.TypeVariables.List));
        // Type instantiates the class with the outer variables and the method's own ones, which is
        // how the body refers to it while it is still bound as the method.
        it.Type = symmgr.GetInstAgg(agg, symmgr.AllocParams(outer.List.Concat(methSym.TypeVariables.List)));
        agg.BaseClassSym = GetPredef(PREDEFTYPE.OBJECT);
        it.Current = IterField(it, "<>2__current", it.Yield);
        it.State = IterField(it, "<>1__state", GetPredef(PREDEFTYPE.INT));
        it.Disposing = IterField(it, "<>1__disposing", BoolType);
        // The interfaces are built over the field's substituted type, so they use the class's
        // variables.
        TypeArray own = symmgr.AllocParams(new[] { it.Current.TypeSym });
        if (generic)
        {
            it.GEnumerable = symmgr.GetInstAgg(symmgr.GetOptPredefAgg(PREDEFTYPE.G_IENUMERABLE), own);
            it.GEnumerator = symmgr.GetInstAgg(symmgr.GetOptPredefAgg(PREDEFTYPE.G_IENUMERATOR), own);
        }
        List<TYPESYM> ifaces = new List<TYPESYM>();
        if (it.Enumerable) ifaces.AddRange(new[] { it.GEnumerable, GetPredef(PREDEFTYPE.IENUMERABLE) });
        ifaces.AddRange(new[] { it.GEnumerator, GetPredef(PREDEFTYPE.IENUMERATOR), GetPredef(PREDEFTYPE.IDISPOSABLE) });
        // The generic entries are null for a non-generic return type and drop out here; an
        // enumerator class gets no IEnumerable at all.
        agg.Interfaces = agg.AllInterfaces = symmgr.AllocParams(ifaces.Where(t => t != null));
        it.It = lsymmgr.CreateLocalSym(SYMKIND.LOCVARSYM, "<>it", outerScope) as LOCVARSYM;
        it.It.TypeSym = agg.GetThisType();
        // Marked as parameter 0 rather than given a local slot, so inside the class it reads as
        // the instance.
        it.It.IsIteratorLocal = it.It.LocSlotInfo.IsParameter = true;
        it.It.LocSlotInfo.Index = 0;
        return it;
    }

    // A return in an iterator is CS1622 (the first one before a yield is reported by the yield).
    bool IterReturn(EXPRSTMTNODE tree)
    {
        // The result tells whether the method is already an iterator; before any yield, only the
        // first return is remembered.
        if (iter != null) Compiler.Error(tree, CSCERRID.ERR_ReturnInIterator);
        else if (methInfo.FirstReturnNode == null) methInfo.FirstReturnNode = tree;
        return iter != null;
    }

    void BindYield(EXPRSTMTNODE tree, List<EXPRSTMT> list)
    {
        // Inside an anonymous method no iterator is started and only the error is given.
        Iter it = curAnon == null ? StartIterator(tree) : null;
        if (curAnon != null) Compiler.Error(tree, CSCERRID.ERR_YieldInAnonMeth);
        if (it == null) return;
        bool value = tree.ArgumentsNode != null;
        // Walks out to the method's root: a finally forbids both forms, while a catch, or a try
        // that has catch clauses, forbids only yield return.
        for (SCOPESYM s = curScope; s != null; s = s.ParentSym as SCOPESYM)
        {
            CSCERRID id = (s.ScopeFlags & SCOPEFLAGS.FINALLYSCOPE) != 0 ? CSCERRID.ERR_BadYieldInFinally : !value ? 0
                : (s.ScopeFlags & SCOPEFLAGS.CATCHSCOPE) != 0 ? CSCERRID.ERR_BadYieldInCatch
                : (s.ScopeFlags & SCOPEFLAGS.TRYSCOPE) != 0 && s.TreeNode?.ParentNode is TRYSTMTNODE ts && (ts.Flags & NODEFLAGS.TRY_CATCH) != 0 ? CSCERRID.ERR_BadYieldInTryOfCatch : 0;
            if (id != 0) { Compiler.Error(tree, id); return; }
        }
        // yield break only jumps to End, which returns false after any finally blocks on the way
        // out.
        if (!value) { list.Add(NewGoto(tree, it.End, outerScope)); return; }
        EXPR v = MustConvert(BindRValue(tree.ArgumentsNode), it.Yield, tree.ArgumentsNode);
        // States count from 1, leaving 0 for not started, -1 for running or done, and -2 for not
        // yet handed out.
        int n = ++it.Count;
        EXPRLABEL target = NewLabel();
        EXPRRETURN ret = NewReturn(NewConst(BoolType, true, null));
        ret.CurrentScopeSym = curScope;
        yieldRets.Add(ret);
        // Suspending stores the value and the state and returns true; resuming lands after the
        // return, sets the state to -1 so finally blocks run normally again, and leaves through
        // End if Dispose drove the call.
        list.AddRange(new EXPRSTMT[] { Set(ItField(it, it.Current), v), Set(ItField(it, it.State), IntConst(n)), ret, target,
            Set(ItField(it, it.State), IntConst(-1)), NewGotoIf(null, ItField(it, it.Disposing), it.End, true) });
        // Example: yield 2 inside try A inside try B gives A (2, resume label), B (2, A's label)
        // and the outer scope (2, B's label); scopes that are neither a try nor the outermost are
        // skipped.
        for (SCOPESYM s = curScope; s != null; s = s.ParentSym as SCOPESYM)
        {
            if (s != outerScope && (s.ScopeFlags & SCOPEFLAGS.TRYSCOPE) == 0) continue;
            if (!it.Dispatch.ContainsKey(s)) it.Dispatch[s] = new List<(int, EXPRLABEL)>();
            it.Dispatch[s].Add((n, target));
            if (!it.TryLabels.TryGetValue(s, out target)) it.TryLabels[s] = target = NewLabel();
        }
    }

    // The locals, parameters and this of the method move to fields of the iterator.
    void IterHoist(Iter it, SCOPESYM scope)
    {
        for (SYM s = scope.FirstChildSym; s != null; s = s.NextSym)
        {
            LOCVARSYM l = s as LOCVARSYM;
            bool par = l?.LocSlotInfo.IsParameter == true;
            if (s is SCOPESYM && ((s as SCOPESYM).ScopeFlags & SCOPEFLAGS.ARGSCOPE) == 0) IterHoist(it, s as SCOPESYM);     // not into lambdas
            // Skipped are the iterator local, catch variables, constants and locals captured by a
            // closure, which live in the closure's class; captured parameters are still hoisted.
            if (l == null || l.IsIteratorLocal || l.IsCatch || l.IsConst || l.HoistForAnonMeth && !par) continue;
            // Example: a local x hoisted while Count is 3 becomes <x>5__4; a parameter keeps its
            // own name and this becomes <>4__this.
            string name = l.IsThis ? "<>4__this" : par ? l.Name : l.IsCompilerGenerated ? "<>7__wrap" + ++it.Count : "<" + l.Name + ">5__" + ++it.Count;
            MEMBVARSYM f = l.MovedToFieldSym = IterField(it, name, l.TypeSym);
            if (par) it.Params.Add((l, it.Enumerable && !l.IsThis ? IterField(it, "<>3__" + name, l.TypeSym) : f, f));
        }
    }

    EXPRBLOCK FinishIterator(EXPRBLOCK body)
    {
        Iter it = iter;
        // Failed is set when any error has been reported so far; then closures are not generated
        // and MoveNext later gets no body.
        if (!(it.Failed = Compiler.ErrorCount() > 0)) GenAnons(body);     // closures first: their display classes live in fields
        it.Body = body;
        IterHoist(it, outerScope);
        TYPESYM voidType = symmgr.GetVoid(), cur = it.Current.TypeSym;
        // The constructor takes the starting state; its body is bound later by BindIterMember.
        it.Ctor = IterMethod(it, Compiler.NameManager.GetPredefinedName(PREDEFNAME.CTOR), voidType);
        it.Ctor.MethodKind = MethodKindEnum.Ctor;
        it.Ctor.IsMetadataVirtual = it.Ctor.IsNewSlot = false;
        it.Ctor.ParameterTypes = symmgr.AllocParams(new[] { it.State.TypeSym });
        AGGTYPESYM en = GetPredef(PREDEFTYPE.IENUMERATOR);
        if (it.Enumerable)
        {
            // With a generic return type GetEnum is the generic GetEnumerator and the non-generic
            // one forwards to it; otherwise GetEnum returns IEnumerator.
            it.GetEnum = IterMethod(it, "GetEnumerator", it.GEnumerator ?? en);
            if (it.GEnumerator != null) IterMethod(it, "GetEnumerator", en);
        }
        it.MoveNext = IterMethod(it, "MoveNext", BoolType);
        if (it.GEnumerator != null) IterMethod(it, "get_Current", cur);
        IterMethod(it, "get_Current", GetPredef(PREDEFTYPE.OBJECT));
        IterMethod(it, "Reset", voidType);
        IterMethod(it, "Dispose", voidType);
        // The class with all its fields and methods is defined now, before any of their bodies is
        // bound.
        EMITTER em = Compiler.Emitter;
        em.EmitAggregateDef(it.Agg);
        em.EmitAggregateBases(it.Agg);
        for (SYM s = it.Agg.FirstChildSym; s != null; s = s.NextSym)
            if (s is MEMBVARSYM) em.EmitMembVarDef(s as MEMBVARSYM); else if (s is METHSYM) em.EmitMethodDef(s as METHSYM);
        iterClasses[it.Agg] = it;
        // The method now creates the instance, copies each parameter and this into its C field and
        // returns it cast to the declared type. An enumerable starts at -2, so its first
        // GetEnumerator can reuse this instance; an enumerator starts at 0, ready for MoveNext.
        LOCVARSYM d = NewTemp(it.Type, "d");
        List<EXPRSTMT> list = new List<EXPRSTMT> { Set(NewLocal(null, d), NewIter(it, it.Type, it.Enumerable ? -2 : 0)) };
        foreach (var p in it.Params) list.Add(Set(NewField(null, p.C, it.Type, NewLocal(null, d)), NewLocal(null, p.L)));
        list.Add(NewReturn(NewCast(NewLocal(null, d), methSym.ReturnTypeSym, 0)));
        // The original body stays in it.Body for MoveNext, and a new block in the outer scope
        // replaces it.
        body = NewExpr<EXPRBLOCK>(body.TreeNode, EXPRKIND.BLOCK, null);
        body.ScopeSym = outerScope;
        body.StatementsExpr = Link(list);
        CompilerGeneratedAttrBind.EmitAttribute(Compiler, it.Agg.TypeBuilder);   // may reset this binder
        return body;
    }

    /// <summary>
    /// Appends the linked statements from rest, then tail, to head and relinks them all into one
    /// chain.
    /// </summary>
    static EXPRSTMT Splice(List<EXPRSTMT> head, EXPRSTMT rest, EXPRSTMT tail = null)
    {
        for (EXPRSTMT s = rest; s != null; s = s.NextStatement) head.Add(s);
        if (tail != null) head.Add(tail);
        return Link(head);
    }

    List<EXPRSTMT> IterDispatch(Iter it, SCOPESYM s)
    {
        List<(int N, EXPRLABEL L)> d;
        // One conditional jump per state recorded for that scope; empty when there are none.
        return it.Dispatch.TryGetValue(s, out d) ? d.Select(p => (EXPRSTMT)NewGotoIf(null, StateIs(ItField(it, it.State), EXPRKIND.EQ, p.N), p.L, true)).ToList() : new List<EXPRSTMT>();
    }

    // For MoveNext: the method's type variables become the class's, hoisted locals fields; a try around yields gets
    // its label, its dispatch and its guarded finally.
    void IterWalk(Iter it, object e, HashSet<object> seen)
    {
        // seen stops revisits of shared nodes and loops through label links.
        if (e == null || !seen.Add(e)) return;
        it.Failed |= (e as EXPR)?.Kind == EXPRKIND.ERROR;
        if ((e as EXPRDECL)?.LocVarSym.MovedToFieldSym != null) (e as EXPRDECL).LocVarSym = it.It;     // no local for it
        // Every field of every node is visited by reflection, so no node kind needs its own case.
        foreach (FieldInfo f in e.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            // Types and type arrays are rewritten from the method's type variables to the class's;
            // a result is stored only where the field's declared type can hold it.
            object v = f.GetValue(e), sub = v is TYPESYM ? (object)symmgr.SubstType(v as TYPESYM, null, it.Agg.TypeVariables)
                : v is TypeArray ? symmgr.SubstTypeArray(v as TypeArray, null, it.Agg.TypeVariables) : null;
            if (sub != null && f.FieldType.IsInstanceOfType(sub)) f.SetValue(e, sub);
            if (v is EXPR || v is SymWithType || v is AnonMethInfo) IterWalk(it, v, seen);
            MEMBVARSYM moved = (v as EXPRLOCAL)?.LocVarSym.MovedToFieldSym;
            EXPRTRY t = v as EXPRTRY;
            EXPRLABEL label;
            // A read of a hoisted local becomes a field of the iterator local.
            if (moved != null) f.SetValue(e, NewField((v as EXPR).TreeNode, moved, thisType, NewLocal(null, it.It)));
            else if (t != null && it.TryLabels.TryGetValue(t.TryBlockExpr.ScopeSym, out label))
            {
                // The label takes the try's place in whatever field held it, with the try after
                // it, so outer dispatch can jump to just before the try.
                label.NextStatement = t;
                f.SetValue(e, label);
                EXPRBLOCK b = t.TryBlockExpr, fin = t.HandlersExpr as EXPRBLOCK;
                // The try block starts with its own dispatch, so a jump to its label continues
                // straight on toward the resume point inside.
                b.StatementsExpr = Splice(IterDispatch(it, b.ScopeSym), b.StatementsExpr);
                EXPRLABEL skip = NewLabel();
                // The finally body is skipped unless the state is -1: when MoveNext returns true
                // from a yield inside the try, the state holds that yield's number and the finally
                // must not run. After resuming, or when Dispose drives the exit, the state is -1
                // and the finally runs.
                fin.StatementsExpr = Splice(new List<EXPRSTMT> { NewGotoIf(null, StateIs(ItField(it, it.State), EXPRKIND.NE, -1), skip, true) }, fin.StatementsExpr, skip);
            }
        }
    }

    // In their own context (this: the iterator).
    EXPRBLOCK BindIterMember(METHSYM m)
    {
        // Reached for each member made by FinishIterator, with thisType being the iterator class.
        Iter it = iterClasses[m.ClassSym];
        List<EXPRSTMT> list = new List<EXPRSTMT>();
        EXPR self = NewThis(null, thisType), state = NewField(null, it.State, thisType, self);
        switch (m.Name)
        {
            case ".ctor":
                BindCtorPreamble(null, list);
                // The constructor's one argument, looked up as value, becomes the state.
                list.Add(Set(state, NewLocal(null, LookupLocal("value"))));
                break;
            case "MoveNext":
                IterWalk(it, it.Body, new HashSet<object>());
                // Null leaves MoveNext without a body when the method's body had errors.
                if (it.Failed) return null;
                list = IterDispatch(it, it.Body.ScopeSym);
                // Example: state 0 sets -1 and runs the body from its start; state 2 jumps toward
                // yield 2's resume label; -1 or -2 reach End and return false.
                list.AddRange(new EXPRSTMT[] { NewGotoIf(null, StateIs(ItField(it, it.State), EXPRKIND.NE, 0), it.End, true),
                    Set(ItField(it, it.State), IntConst(-1)), it.Body, it.End, NewReturn(NewConst(BoolType, false, null)) });
                break;
            case "get_Current":
                EXPR cur = NewField(null, it.Current, thisType, self);
                // The typed get_Current returns the field as it is; the object one casts it.
                list.Add(NewReturn(cur.TypeSym == m.ReturnTypeSym ? cur : NewCast(cur, m.ReturnTypeSym, 0)));
                break;
            case "Reset":   // throw new System.NotSupportedException()
                // NotSupportedException is looked up by name in the System namespace under the
                // root.
                PARENTSYM sys = symmgr.LookupGlobalSymCore("System", symmgr.RootNamespaceSym, SYMBMASK.NSSYM) as PARENTSYM;
                EXPRTHROW th = NewExpr<EXPRTHROW>(null, EXPRKIND.THROW, null);
                th.ObjectExpr = BindNew(null, (symmgr.LookupGlobalSymCore("NotSupportedException", sys, SYMBMASK.AGGSYM) as AGGSYM).GetThisType(), new List<EXPR>(), null);
                list.Add(th);
                break;
            case "Dispose":
                EXPRLABEL done = NewLabel();
                EXPRCALL call = NewExpr<EXPRCALL>(null, EXPRKIND.CALL, BoolType);
                call.MethodWithInst.Sym = it.MoveNext;
                call.MethodWithInst.AggTypeSym = thisType;
                call.ObjectExpr = self;
                // Only a state above 0, an iterator suspended at a yield, is resumed: disposing is
                // set and MoveNext jumps back to that yield, which sees the flag and leaves
                // through End and the enclosing finally blocks. Every path ends with state -1.
                list.AddRange(new EXPRSTMT[] { NewGotoIf(null, StateIs(state, EXPRKIND.GT, 0), done, false),
                    Set(NewField(null, it.Disposing, thisType, self), NewConst(BoolType, true, null)), NewStmtAs(null, call), done, Set(state, IntConst(-1)) });
                break;
            default:    // GetEnumerator
                // The non-generic GetEnumerator just calls GetEnum and casts its result.
                if (m != it.GetEnum)
                {
                    EXPRCALL get = NewExpr<EXPRCALL>(null, EXPRKIND.CALL, it.GetEnum.ReturnTypeSym);
                    get.MethodWithInst.Sym = it.GetEnum;
                    get.MethodWithInst.AggTypeSym = thisType;
                    get.ObjectExpr = self;
                    list.Add(NewReturn(NewCast(get, m.ReturnTypeSym, 0)));
                    break;
                }
                // d = state == -2 ? this (state = 0) : new <M>d__N(0); d.p = <>3__p ...; return d
                LOCVARSYM d = NewTemp(thisType, "d");
                EXPRLABEL fresh = NewLabel(), copy = NewLabel();
                // The first call on an instance still at -2 takes that instance over; any later
                // call creates a new one at 0. Either way each parameter's working field is then
                // reset from its saved copy.
                list.AddRange(new EXPRSTMT[] { NewGotoIf(null, StateIs(state, EXPRKIND.EQ, -2), fresh, false),
                    Set(state, IntConst(0)), Set(NewLocal(null, d), self), NewGoto(null, copy, curScope),
                    fresh, Set(NewLocal(null, d), NewIter(it, thisType, 0)), copy });
                foreach (var p in it.Params) list.Add(Set(NewField(null, p.F, thisType, NewLocal(null, d)), NewField(null, p.C, thisType, self)));
                list.Add(NewReturn(NewCast(NewLocal(null, d), m.ReturnTypeSym, 0)));
                break;
        }
        // Every member body is a block in the outer scope holding the statements built above.
        EXPRBLOCK body = NewExpr<EXPRBLOCK>(null, EXPRKIND.BLOCK, null);
        body.ScopeSym = outerScope;
        body.StatementsExpr = Link(list);
        return body;
    }
}
}
