/*
 * Computes reachability and definite assignment for a bound method body by walking it as an
 * abstract interpreter. CheckFlow gives each tracked local a bit index through AssignSlots, then
 * threads a state through Stmt, StmtCore, SwitchFlow, Cond and Expr, where a set bit means that
 * local is definitely assigned. Jump records outgoing states in curIn, and LabelState reads them
 * back together with prevIn from earlier passes. While report is false the walk only settles label
 * states; the final pass with report true emits the warnings and errors and sets the reachability
 * marks on statements. NoteAssign and ReportUnused work on slot flags only, not on the bit states.
 */
using System.Collections;
using System.Collections.Generic;

namespace Elcs {
// Reachability and definite assignment over a bound body. A state is a BitArray of the definitely assigned locals,
// null where unreachable; label states join every jump to them. Passes repeat until no label state changes, then
// a last pass reports the errors.
internal partial class FUNCBREC
{
    /// <summary>
    /// Only statements with an entry here can carry the unreachable-code warning; the map is
    /// cleared when CheckFlow ends.
    /// </summary>
    Dictionary<EXPRSTMT, BASENODE> stmtStarts = new Dictionary<EXPRSTMT, BASENODE>();   // first EXPR of a user statement
    /// <summary>
    /// Bit index of each tracked local, numbered 0..n-1 in scope walk order; rebuilt on every
    /// CheckFlow call.
    /// </summary>
    Dictionary<LOCVARSYM, int> slots;
    /// <summary>
    /// prevIn holds label entry states accumulated by earlier passes; curIn collects those produced
    /// by jumps in the current pass.
    /// </summary>
    Dictionary<EXPRLABEL, BitArray> prevIn, curIn;
    /// <summary>
    /// warned suppresses further unreachable warnings until a reachable statement is met again.
    /// </summary>
    bool report, warned;

    // Returns whether the end of the body is reachable.
    bool CheckFlow(EXPRBLOCK body)
    {
        slots = new Dictionary<LOCVARSYM, int>();
        AssignSlots(outerScope);
        prevIn = new Dictionary<EXPRLABEL, BitArray>();
        BitArray end = null;
        // The number of passes is capped at 50; if the cap is hit, the final pass simply uses
        // whatever prevIn holds.
        for (int pass = 0; pass < 50; pass++)
        {
            curIn = new Dictionary<EXPRLABEL, BitArray>();
            report = false;
            // Each pass starts reachable, with every tracked local unassigned.
            end = Stmt(body, new BitArray(slots.Count));
            // A label changes when it is newly reached, or when joining its new state into the old
            // one clears a bit: old 110 and new 100 give 100, which differs, so another pass runs.
            bool changed = curIn.Count != prevIn.Count;
            foreach (KeyValuePair<EXPRLABEL, BitArray> kv in curIn)
            {
                BitArray old;
                if (!prevIn.TryGetValue(kv.Key, out old) || !Same(old, Join(old, kv.Value))) changed = true;
            }
            // Merges the older states into the new ones, so across passes a label state can only
            // lose bits.
            foreach (KeyValuePair<EXPRLABEL, BitArray> kv in prevIn)
                curIn[kv.Key] = curIn.ContainsKey(kv.Key) ? Join(curIn[kv.Key], kv.Value) : kv.Value;
            prevIn = curIn;
            if (!changed) break;
        }
        // The final pass starts with an empty curIn, but LabelState still reads the settled
        // prevIn.
        curIn = new Dictionary<EXPRLABEL, BitArray>();
        report = true;
        warned = false;
        end = Stmt(body, new BitArray(slots.Count));
        // Falling off the end of the body is checked like a return, reported at the method name.
        if (end != null) CheckOutParams(end, MethodNameNode(body.TreeNode));
        stmtStarts.Clear();
        return end != null;
    }

    void AssignSlots(SCOPESYM scope)
    {
        for (SYM s = scope.FirstChildSym; s != null; s = s.NextSym)
        {
            LOCVARSYM local = s as LOCVARSYM;
            // Parameters are tracked only when they are out parameters, and this is never tracked;
            // other symbol kinds are searched only if they are nested scopes.
            if (local != null && (!local.LocSlotInfo.IsParameter || outParams.Contains(local)) && !local.IsThis) slots[local] = slots.Count;
            else if (s is SCOPESYM) AssignSlots(s as SCOPESYM);
        }
    }

    static BitArray Copy(BitArray a) => a == null ? null : new BitArray(a);
    /// <summary>
    /// At merge points a local stays assigned only if it is assigned on every incoming path; null
    /// means unreachable, so the other side wins. For example, 101 joined with null gives 101, and
    /// 101 joined with 011 gives 001.
    /// </summary>
    static BitArray Join(BitArray a, BitArray b) => a == null ? Copy(b) : b == null ? Copy(a) : new BitArray(a).And(b);
    /// <summary>
    /// Union is used where both parts run in sequence; it is unreachable if either part is.
    /// </summary>
    static BitArray Union(BitArray a, BitArray b) => a == null || b == null ? null : new BitArray(a).Or(b);

    static bool Same(BitArray a, BitArray b)
    {
        // Null equals only null; the loop assumes equal lengths, which holds because every state
        // has slots.Count bits.
        if (a == null || b == null) return a == b;
        for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
        return true;
    }

    void Jump(EXPRLABEL target, BitArray state)
    {
        if (state == null || target == null) return;
        BitArray cur;
        // The first jump stores a copy, so later in-place changes to the caller's array (see Use)
        // cannot alter the label state.
        curIn[target] = curIn.TryGetValue(target, out cur) ? Join(cur, state) : Copy(state);
    }

    BitArray LabelState(EXPRLABEL label, BitArray fall)
    {
        BitArray a, b;
        prevIn.TryGetValue(label, out a);
        curIn.TryGetValue(label, out b);
        // A backward jump taken later in this pass is not yet in curIn; its effect reaches the
        // label only through prevIn, which is why passes repeat.
        return Join(Join(fall, a), b);
    }

    BitArray List(EXPRSTMT s, BitArray cur)
    {
        for (; s != null; s = s.NextStatement) cur = Stmt(s, cur);
        return cur;
    }

    BitArray Stmt(EXPRSTMT s, BitArray cur)
    {
        if (s.Kind == EXPRKIND.LABEL || s.Kind == EXPRKIND.SWITCHLABEL) cur = LabelState(s as EXPRLABEL, cur);
        if (cur == null && report && !warned)
        {
            BASENODE start;
            // Empty statements never trigger the warning.
            if (stmtStarts.TryGetValue(s, out start) && start.Kind != NODEKIND.EMPTYSTMT)
            {
                Compiler.Error(start, CSCERRID.WRN_UnreachableCode);
                warned = true;
            }
        }
        if (cur != null) warned = false;
        if (report) { if (cur == null) s.ClearReachable(); else s.SetReachableEnd(); }
        BitArray after = StmtCore(s, cur);
        if (report && after == null && cur != null) s.ClearReachableEnd();
        return after;
    }

    BitArray StmtCore(EXPRSTMT s, BitArray cur)
    {
        switch (s.Kind)
        {
            case EXPRKIND.BLOCK:
                return List((s as EXPRBLOCK).StatementsExpr, cur);
            case EXPRKIND.STMTAS:
                return Expr((s as EXPRSTMTAS).Expr, cur);
            case EXPRKIND.DECL:
                EXPRDECL d = s as EXPRDECL;
                if (d.InitialExpr != null) return Expr(d.InitialExpr, cur);
                int slot;
                // Clearing the bit matters when a back edge re-enters the declaration with the
                // local already set from a previous iteration.
                if (cur != null && slots.TryGetValue(d.LocVarSym, out slot)) { cur = Copy(cur); cur[slot] = false; }
                return cur;
            case EXPRKIND.LABEL:
                return cur;
            case EXPRKIND.GOTO:
                Jump((s as EXPRGOTO).LabelExpr, cur);
                return null;
            case EXPRKIND.GOTOIF:
                EXPRGOTOIF g = s as EXPRGOTOIF;
                BitArray t, f;
                Cond(g.ConditionExpr, cur, out t, out f);
                // With HasSense set the jump is taken when the condition is true, and the false
                // outcome falls through.
                Jump(g.LabelExpr, g.HasSense ? t : f);
                return g.HasSense ? f : t;
            case EXPRKIND.RETURN:
                cur = Expr((s as EXPRRETURN).ObjectExpr, cur);
                CheckOutParams(cur, s.TreeNode);
                // Statements in yieldRets continue with the state after the value; other returns
                // end the flow.
                return yieldRets.Contains(s) ? cur : null;
            case EXPRKIND.THROW:
                Expr((s as EXPRTHROW).ObjectExpr, cur);
                return null;
            case EXPRKIND.SWITCH:
                return SwitchFlow(s as EXPRSWITCH, cur);
            case EXPRKIND.TRY:
                EXPRTRY tr = s as EXPRTRY;
                BitArray afterTry = Stmt(tr.TryBlockExpr, cur);
                // A non-handler here is a finally block; it starts from the try entry state
                // because the try may exit at any point.
                if (tr.HandlersExpr.Kind != EXPRKIND.HANDLER)
                {
                    BitArray fin = Stmt(tr.HandlersExpr, cur);
                    // Once both blocks have run, the assignments of each hold, so the states are
                    // unioned.
                    return fin == null ? null : Union(afterTry, fin);
                }
                BitArray result = afterTry;
                for (EXPRSTMT h = tr.HandlersExpr; h != null; h = h.NextStatement)
                {
                    EXPRHANDLER handler = h as EXPRHANDLER;
                    // Each catch starts from the try entry state, with its exception variable
                    // counted as assigned.
                    BitArray hs = Copy(cur);
                    int ps;
                    if (hs != null && handler.ParameterSym != null && slots.TryGetValue(handler.ParameterSym, out ps)) hs[ps] = true;
                    if (report) { if (hs == null) h.ClearReachable(); else h.SetReachableEnd(); }
                    result = Join(result, Stmt(handler.HandlerBlock, hs));
                }
                return result;
            default:
                return cur;
        }
    }

    // Every label is reached from the switch; a section must not fall into the next (CS0163).
    BitArray SwitchFlow(EXPRSWITCH sw, BitArray cur)
    {
        cur = Expr(sw.ArgumentExpr, cur);
        // Every case label receives the state after the switch argument; without a default label,
        // the break label is also reached directly.
        foreach (EXPRSWITCHLABEL l in sw.LabelArray) Jump(l, cur);
        if (!sw.LabelArray.Exists(l => l.KeyExpr == null)) Jump(sw.BreakLabelExpr, cur);
        BitArray fall = null;
        EXPRSWITCHLABEL sectionStart = null;
        for (EXPRSWITCHLABEL l = sw.BodiesExpr; l != null; l = l.NextStatement as EXPRSWITCHLABEL)
        {
            // Consecutive labels without statements form one section, so errors name the section's
            // first label.
            sectionStart = sectionStart ?? l;
            BitArray st = Stmt(l, fall);
            // A label with no statements passes its state on to the next label.
            if (l.StatementsExpr == null) { fall = st; continue; }
            BitArray end = List(l.StatementsExpr, st);
            if (end != null && report)
                Compiler.Error(sectionStart.TreeNode, CSCERRID.ERR_SwitchFallThrough, new ErrArg(sectionStart.KeyExpr == null ? "default:" : "case " + CaseText(sectionStart.KeyExpr) + ":"));
            fall = null;
            sectionStart = null;
        }
        // Flow leaves the switch only through jumps to its labels, such as BreakLabelExpr, never
        // by falling off the end.
        return null;
    }

    // Splits the state after a condition into its true and false outcomes.
    void Cond(EXPR e, BitArray cur, out BitArray t, out BitArray f)
    {
        if (cur == null) { t = f = null; return; }
        if (e.Kind == EXPRKIND.CONSTANT)
        {
            bool v = (e as EXPRCONSTANT).ConstVal.GetBool();
            // A constant true makes the false outcome unreachable, so code after a while(true)
            // loop without a break is unreachable.
            t = v ? cur : null;
            f = v ? null : cur;
            return;
        }
        // b is null for kinds that are not binary operators, but it is only read in the three
        // logical cases.
        EXPRBINOP b = e as EXPRBINOP;
        BitArray at, af, bt, bf;
        switch (e.Kind)
        {
            case EXPRKIND.LOGAND:
                Cond(b.Operand1, cur, out at, out af);
                // The second operand runs only when the first is true, so a && b is false when
                // either side is false.
                Cond(b.Operand2, at, out bt, out bf);
                t = bt;
                f = Join(af, bf);
                return;
            case EXPRKIND.LOGOR:
                Cond(b.Operand1, cur, out at, out af);
                Cond(b.Operand2, af, out bt, out bf);
                t = Join(at, bt);
                f = bf;
                return;
            case EXPRKIND.LOGNOT:
                Cond(b.Operand1, cur, out f, out t);
                return;
        }
        t = Expr(e, cur);
        // Any other condition is evaluated once, and both outcomes share the resulting state.
        f = Copy(t);
    }

    BitArray Expr(EXPR e, BitArray cur)
    {
        if (e == null || cur == null) return cur;
        switch (e.Kind)
        {
            case EXPRKIND.LOCAL:
                EXPRLOCAL l = e as EXPRLOCAL;
                PARAMMODSYM mod = e.TypeSym as PARAMMODSYM;
                // An out argument is not a read; the CALL case counts it as an assignment instead.
                if (mod == null || !mod.IsOut) Use(l, cur);
                return cur;
            case EXPRKIND.ASSG:
                EXPRBINOP a = e as EXPRBINOP;
                EXPRLOCAL target = a.Operand1 as EXPRLOCAL ?? StructLocalOfField(a.Operand1);
                // The right side is evaluated before the bit is set, so x = x + 1 still reports x;
                // a left side that is not a local or a struct field is evaluated as reads.
                if (target == null) cur = Expr(a.Operand1, cur);
                return Assign(target, Expr(a.Operand2, cur));
            case EXPRKIND.MULTI:
                return Expr((e as EXPRMULTI).OperandExpr, Expr((e as EXPRMULTI).LeftExpr, cur));
            case EXPRKIND.CALL:
                EXPRCALL call = e as EXPRCALL;
                cur = Expr(call.ObjectExpr, cur);
                cur = Expr(call.ArgumentsExpr, cur);
                foreach (EXPR arg in ILGENREC.Items(call.ArgumentsExpr))
                    if ((arg.TypeSym as PARAMMODSYM)?.IsOut == true) cur = Assign(arg as EXPRLOCAL ?? StructLocalOfField(arg), cur);
                return cur;
            case EXPRKIND.QMARK:
            case EXPRKIND.LOGAND:
            case EXPRKIND.LOGOR:
                BitArray t, f;
                if (e.Kind != EXPRKIND.QMARK) { Cond(e, cur, out t, out f); return Join(t, f); }
                // Operand2 of a conditional expression holds both arms as a binary node.
                EXPRBINOP q = e as EXPRBINOP, arms = q.Operand2 as EXPRBINOP;
                Cond(q.Operand1, cur, out t, out f);
                return Join(Expr(arms.Operand1, t), Expr(arms.Operand2, f));
            case EXPRKIND.DBLQMARK:
                cur = Expr((e as EXPRDBLQMARK).TestExpr, cur);
                // The else arm may not run, so the result is the join of the state after the test
                // with the state after the else arm.
                return Join(cur, Expr((e as EXPRDBLQMARK).ElseExpr, cur));
            case EXPRKIND.FIELD: return Expr((e as EXPRFIELD).ObjectExpr, cur);
            // Taking the address of a local counts as assigning it.
            case EXPRKIND.ADDR: return (e as EXPRBINOP).Operand1 is EXPRLOCAL ? Assign((e as EXPRBINOP).Operand1 as EXPRLOCAL, cur) : Expr((e as EXPRBINOP).Operand1, cur);
            case EXPRKIND.PROP: return Expr((e as EXPRPROP).ArgumentsExpr, Expr((e as EXPRPROP).ObjectExpr, cur));
            case EXPRKIND.EVENT: return Expr((e as EXPREVENT).ObjectExpr, cur);
            case EXPRKIND.FUNCPTR: return Expr((e as EXPRFUNCPTR).ObjectExpr, cur);
            case EXPRKIND.CAST: return Expr((e as EXPRCAST).Operand, cur);
            case EXPRKIND.WRAP: return Expr((e as EXPRWRAP).Expr, cur);
            case EXPRKIND.CONCAT: return Expr((e as EXPRCONCAT).List, cur);
            case EXPRKIND.ARRINIT: return Expr((e as EXPRARRINIT).ArgumentsExpr, cur);
            case EXPRKIND.ZEROINIT: return Expr((e as EXPRZEROINIT).Operand, cur);
            default:
                EXPRBINOP bin = e as EXPRBINOP;
                // Binary operators evaluate left then right; any other kind leaves the state
                // unchanged.
                return bin != null ? Expr(bin.Operand2, Expr(bin.Operand1, cur)) : cur;
        }
    }

    // s in s.f = v, when s is a struct local: assigning a field counts as assigning s.
    static EXPRLOCAL StructLocalOfField(EXPR e)
    {
        EXPRFIELD f = e as EXPRFIELD;
        EXPRLOCAL l = f?.ObjectExpr as EXPRLOCAL;
        return l != null && l.TypeSym.IsValueType() && !l.LocVarSym.IsThis ? l : null;
    }

    BitArray Assign(EXPRLOCAL l, BitArray cur)
    {
        int slot;
        if (l == null || cur == null || !slots.TryGetValue(l.LocVarSym, out slot)) return cur;
        // Copying keeps shared arrays, such as the f = Copy(t) pair or stored label states, from
        // being changed.
        cur = Copy(cur);
        cur[slot] = true;
        return cur;
    }

    void Use(EXPRLOCAL l, BitArray cur)
    {
        int slot;
        if (!slots.TryGetValue(l.LocVarSym, out slot) || cur[slot]) return;
        if (report)
            Compiler.Error(l.TreeNode, l.LocVarSym.LocSlotInfo.IsParameter ? CSCERRID.ERR_UseDefViolationOut : CSCERRID.ERR_UseDefViolation, new ErrArg(l.LocVarSym.Name));
        // Setting the bit in place means the error appears only once along this path.
        cur[slot] = true;   // reported once
    }

    // x = v: a value not constant counts as a use of x
    EXPR NoteAssign(EXPR left, EXPR value)
    {
        LOCSLOTINFO s = (left as EXPRLOCAL)?.LocVarSym.LocSlotInfo;
        if (s != null) { s.IsReferencedAssignment = true; s.IsReferenced |= value.Kind != EXPRKIND.CONSTANT; }
        return left;
    }

    // CS0168/CS0219, not in lambdas
    void ReportUnused(SCOPESYM scope)
    {
        for (SYM s = scope.FirstChildSym; s != null; s = s.NextSym)
        {
            LOCVARSYM l = s as LOCVARSYM;
            if (s is SCOPESYM sc && (sc.ScopeFlags & SCOPEFLAGS.ARGSCOPE) == 0) ReportUnused(sc);
            // Only locals declared by a variable declaration or a catch clause have a position to
            // report.
            BASENODE at = (l?.DeclTreeNode as VARDECLNODE)?.NameNode ?? (l?.DeclTreeNode as CATCHNODE)?.NameNode;
            if (at != null && !l.LocSlotInfo.IsReferenced && !l.IsConst && !l.IsNonWriteable)
                Compiler.Error(at, l.LocSlotInfo.IsReferencedAssignment ? CSCERRID.WRN_UnreferencedVarAssg : CSCERRID.WRN_UnreferencedVar, new ErrArg(l.Name));
        }
    }

    void CheckOutParams(BitArray cur, BASENODE tree)
    {
        // Nothing is reported on unreachable paths or during the settling passes.
        if (cur == null || !report) return;
        foreach (LOCVARSYM p in outParams)
        {
            int slot;
            if (slots.TryGetValue(p, out slot) && !cur[slot]) Compiler.Error(tree, CSCERRID.ERR_ParamUnassigned, new ErrArg(p.Name));
        }
    }
}
}
