/*
 * Binds anonymous methods and lambdas against delegate types, infers return types and generic type
 * arguments from them, and lowers them into generated methods with closures. It also emits the IL
 * that builds an expression tree for a lambda converted to Expression<D>. Binding clones the
 * unbound AnonMethInfo per target type, binds the body in the scope where it was written, and
 * queues successful real bindings in anons. When the owning method is done, GenAnons finds the
 * outer locals each lambda uses, makes a display class per scope to hold them, rewrites the bodies
 * to reach them through display-class instances, and compiles each lambda.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;

namespace Elcs {
// An anonymous method or lambda; bound, a clone per conversion to a delegate. Pars: a name per parameter (several
// for a query's transparent identifier). Tree: D when it becomes an Expression<D> or is inside one.
internal partial class AnonMethInfo
{
    /// <summary>
    /// ExprBody or BlockBody is the source body; BodyFn, when set, gives the bound value in place
    /// of binding ExprBody.
    /// </summary>
    internal BASENODE ExprBody; internal BLOCKNODE BlockBody; internal Func<EXPR> BodyFn;
    /// <summary>
    /// Pars is null for an anonymous method without a parameter list, which then fits a delegate of
    /// any parameter count; ParNodes holds the written parameters.
    /// </summary>
    internal List<string[]> Pars; internal List<PARAMETERNODE> ParNodes;
    /// <summary>
    /// Creation is the scope the expression was bound in, and Scope is the argument scope made for
    /// each binding. HomeScope is set by GenAnons to the nearest enclosing scope with a display
    /// class. Owner is the method of the outermost lambda.
    /// </summary>
    internal SCOPESYM Creation, Scope, HomeScope; internal METHSYM Meth, Owner; internal METHINFO Info; internal EXPRBLOCK Body;
    /// <summary>
    /// Returns collects values only while the return type is inferred. This is the display-class
    /// parameter of a non-static lambda. Captures is set when the body uses an outer local.
    /// </summary>
    internal List<EXPR> Returns; internal LOCVARSYM This; internal bool Captures; internal AGGTYPESYM Tree;
    /// <summary>
    /// A shallow copy: Pars, ParNodes and the source body stay shared, while BindAnon fills the
    /// per-binding fields of the copy.
    /// </summary>
    internal AnonMethInfo Clone() => (AnonMethInfo)MemberwiseClone();
}

// Anonymous methods and lambdas: conversion to delegates, return type inference, and closures: the outer locals a
// lambda uses go into fields of a display class of their scope (linked to the enclosing one); the lambda becomes a
// method of the display class of its nearest such scope, or a static one of the class.
internal partial class FUNCBREC
{
    /// <summary>
    /// Real bindings outside any tree, waiting for GenAnons of their owner.
    /// </summary>
    List<AnonMethInfo> anons = new List<AnonMethInfo>();
    /// <summary>
    /// The lambda whose body is being bound; null in the method's own body.
    /// </summary>
    AnonMethInfo curAnon;
    Dictionary<LOCVARSYM, LOCVARSYM> rangeVars = new Dictionary<LOCVARSYM, LOCVARSYM>();   // range variable -> transparent parameter
    /// <summary>
    /// One counter for display classes, their locals and link fields, and lambda methods, so every
    /// generated name is unique.
    /// </summary>
    int genCount;
    internal static readonly CustomAttributeBuilder CompilerGenerated = new CustomAttributeBuilder(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute).GetConstructor(Type.EmptyTypes), new object[0]);

    EXPRANONMETH NewAnon(BASENODE tree, AnonMethInfo u)
    {
        // Kept because the body is bound later, once per conversion, in this scope.
        u.Creation = curScope;
        bool lambda = tree.Kind != NODEKIND.ANONBLOCK;
        // Until it is converted, its type is a symbol of the lambda or anonymous-method kind.
        EXPRANONMETH e = NewExpr<EXPRANONMETH>(tree, lambda ? EXPRKIND.LAMBDAEXPR : EXPRKIND.ANONMETH, symmgr.NewSym(lambda ? SYMKIND.LAMBDAEXPRSYM : SYMKIND.ANONMETHSYM) as TYPESYM);
        e.AnonymousMethodInfo = u;
        return e;
    }

    EXPR BindAnonNode(ANONBLOCKNODE tree)
    {
        AnonMethInfo u = new AnonMethInfo { BlockBody = tree.BodyNode, ExprBody = (tree as LAMBDAEXPRNODE)?.ExpressionNode };
        // Without ANON_NOPARAMS, each parameter node gives a one-name entry, which is null when
        // the node has no name.
        if ((tree.Flags & NODEFLAGS.ANON_NOPARAMS) == 0)
            u.Pars = (u.ParNodes = TypeBind.Nodes(tree.ArgumentsNode).OfType<PARAMETERNODE>().ToList()).Select(p => new[] { p.NameNode?.Name }).ToList();
        return NewAnon(tree, u);
    }

    static ErrArg AnonKind(EXPR e) => new ErrArg(e.Kind == EXPRKIND.LAMBDAEXPR ? ResNo.CSCSTR_LambdaExpression : ResNo.CSCSTR_AnonMethod);

    METHSYM DelegateInvoke(TYPESYM t)
    {
        MemberLookup ml = new MemberLookup();
        // Null unless t is a delegate type whose Invoke member lookup finds from parentAgg.
        return t?.GetAggregate()?.IsDelegate == true && ml.Lookup(Compiler, t, "Invoke", parentAgg, SYMBMASK.METHSYM, MemLookFlags.None) ? ml.First as METHSYM : null;
    }

    /// <summary>
    /// Unwraps Expression&lt;D&gt; to D; other types pass through, and a non-aggregate gives null.
    /// </summary>
    static AGGTYPESYM TreeDel(TYPESYM t) => (t?.IsPredefType(PREDEFTYPE.G_EXPRESSION) == true ? (t as AGGTYPESYM).AllTypeArguments[0] : t) as AGGTYPESYM;

    // Without build only whether it converts.
    EXPR ConvertAnon(EXPRANONMETH e, TYPESYM dest, bool build)
    {
        // The delegate's Invoke, substituted by its type arguments, gives the parameter and return
        // types. With build false nothing is reported and the result is e or null; with build, a
        // new node of type dest holds the bound clone, or an error expression takes its place.
        AGGTYPESYM del = TreeDel(dest);
        METHSYM inv = DelegateInvoke(del);
        if (inv == null && build) Compiler.Error(e.TreeNode, CSCERRID.ERR_AnonMethToNonDel, AnonKind(e), new ErrArg(dest));
        AnonMethInfo a = inv == null ? null : BindAnon(e, dest as AGGTYPESYM, symmgr.SubstTypeArray(inv.ParameterTypes, del), symmgr.SubstType(inv.ReturnTypeSym, del), build);
        if (a == null || !build) return a == null ? (build ? NewError(e.TreeNode) : null) : e;
        EXPRANONMETH r = NewExpr<EXPRANONMETH>(e.TreeNode, e.Kind, dest);
        r.AnonymousMethodInfo = a;
        return r;
    }

    // Binds the body for parameter types pars and return type ret (null: inferred); null when the parameters do not
    // fit, or without build (errors held back) when the body has errors. del: the delegate type or Expression<D>.
    AnonMethInfo BindAnon(EXPRANONMETH e, AGGTYPESYM del, TypeArray pars, TYPESYM ret, bool build)
    {
        AnonMethInfo u = e.AnonymousMethodInfo, a = u.Clone();
        BASENODE tree = e.TreeNode;
        // del != (del = TreeDel(del)) is true exactly when del was Expression<D>, leaving del as
        // D. Such a lambda, or any lambda bound inside one, gets Tree = D;
        // Expression<Func<int,int>> gives Func<int,int>.
        a.Tree = del != (del = TreeDel(del)) || curAnon?.Tree != null ? del : null;
        // A trial suppresses its errors; comparing Compiler.Suppressed with errors afterwards
        // tells whether any occurred.
        if (!build) Compiler.Suppress++;
        int errors = Compiler.Suppressed;
        // All per-body binding state is saved here and restored in finally, whatever path leaves.
        var saved = (methSym, methInfo, outerScope, curScope, curBlock, breakLabel, contLabel, breakScope, curSwitch, curAnon, stmtStarts, iter);
        try
        {
            // A written parameter list must match the delegate's count; Pars null accepts any
            // count.
            if (u.Pars != null && u.Pars.Count != pars.Count)
            {
                Compiler.Error(tree, CSCERRID.ERR_BadDelArgCount, new ErrArg(del), new ErrArg(u.Pars.Count));
                return null;
            }
            // A written parameter type, with its ref or out, must equal the delegate's exactly;
            // implicitly typed ones take the delegate's.
            for (int i = 0; u.ParNodes != null && i < pars.Count; i++)
            {
                PARAMETERNODE p = u.ParNodes[i];
                TYPESYM t = p.TypeNode == null ? pars[i] : BindType(p.TypeNode) ?? symmgr.GetErrorSym();
                if ((p.Flags & (NODEFLAGS.PARMMOD_REF | NODEFLAGS.PARMMOD_OUT)) != 0) t = symmgr.GetParamModifier(t, (p.Flags & NODEFLAGS.PARMMOD_OUT) != 0);
                if (t == pars[i]) continue;
                Compiler.Error(p, CSCERRID.ERR_BadParamType, new ErrArg(i + 1), new ErrArg(t), new ErrArg(pars[i]));
                Compiler.Error(tree, CSCERRID.ERR_CantConvAnonMethParams, AnonKind(e), new ErrArg(del));
                return null;
            }
            // Owner stays the method of the outermost lambda, so that method's GenAnons also picks
            // up nested lambdas.
            a.Owner = curAnon?.Owner ?? methSym;
            curAnon = a;
            // The argument scope hangs under the creation scope, so the body sees the locals in
            // scope where the lambda was written.
            curScope = u.Creation;
            a.Scope = outerScope = curScope = NewScope(SCOPEFLAGS.ARGSCOPE);
            methSym = a.Meth = symmgr.NewSym(SYMKIND.METHSYM) as METHSYM;
            a.Meth.ReturnTypeSym = ret;
            a.Meth.ParameterTypes = pars;
            a.Meth.TypeVariables = BSYMMGR.EmptyTypeArray;
            methInfo = a.Info = new METHINFO { MethodSym = a.Meth, OuterScopeSym = a.Scope };
            breakLabel = contLabel = null; breakScope = null; curSwitch = null; iter = null;
            stmtStarts = new Dictionary<EXPRSTMT, BASENODE>();
            // A null ret means inference, so values are collected in Returns rather than
            // converted.
            a.Returns = ret == null ? new List<EXPR>() : null;
            for (int i = 0; i < pars.Count; i++)
            {
                PARAMMODSYM mod = pars[i] as PARAMMODSYM;
                // A parameter with several names is a query's transparent identifier. It becomes
                // one parameter "<>h__TransparentIdentifier" plus i, and each name becomes a local
                // of the same type, mapped to it in rangeVars. For example, names {x, y} at index
                // 0 give that parameter and locals x and y. Without written parameters, the name
                // is "<p" + i + ">".
                string[] names = u.Pars?[i] ?? new[] { "<p" + i + ">" };
                // A written parameter is declared through DeclareLocal; when that gives null, a
                // local is created by name instead.
                LOCVARSYM p = (u.ParNodes != null ? DeclareLocal(u.ParNodes[i].NameNode, null, null) : null)
                    ?? lsymmgr.CreateLocalSym(SYMKIND.LOCVARSYM, names.Length == 1 ? names[0] : "<>h__TransparentIdentifier" + i, curScope) as LOCVARSYM;
                // A ref or out parameter's local gets the inner type and is marked a reference
                // parameter.
                p.TypeSym = mod?.ParamTypeSym ?? pars[i];
                p.LocSlotInfo.IsParameter = true;
                p.LocSlotInfo.IsReferenceParameter = mod != null;
                foreach (string n in names.Length > 1 ? names : new string[0])
                {
                    LOCVARSYM r = lsymmgr.CreateLocalSym(SYMKIND.LOCVARSYM, n, curScope) as LOCVARSYM;
                    r.TypeSym = p.TypeSym;
                    rangeVars[r] = p;
                }
            }
            EXPRBLOCK body = a.Body = NewExpr<EXPRBLOCK>(tree, EXPRKIND.BLOCK, null);
            body.ScopeSym = a.Scope;
            a.Scope.BlockExpr = curBlock = body;
            List<EXPRSTMT> list = new List<EXPRSTMT>();
            // A statement body cannot become an expression tree; the error is reported, but the
            // body is still bound.
            if (u.BlockBody != null && a.Tree != null) Compiler.Error(tree, CSCERRID.ERR_StatementLambdaToExpressionTree);
            // A block body is bound as it is. An expression body becomes a statement when the
            // delegate returns void, and otherwise a return of its value, converted to ret when
            // ret is known.
            if (u.BlockBody != null) list.Add(BindBlock(u.BlockBody, 0));
            else if (ret != null && ret.IsVOIDSYM) BindExprStatement(ExprStmt(u.ExprBody), list);
            else
            {
                EXPR v = u.BodyFn?.Invoke() ?? BindRValue(u.ExprBody);
                a.Returns?.Add(v);
                EXPRRETURN r = NewExpr<EXPRRETURN>(tree, EXPRKIND.RETURN, null);
                r.ObjectExpr = ret == null ? v : MustConvert(v, ret, u.ExprBody ?? tree);
                r.CurrentScopeSym = curScope;
                list.Add(r);
            }
            body.StatementsExpr = Link(list);
            if (ret != null && CheckFlow(body) && !ret.IsVOIDSYM) Compiler.Error(tree, CSCERRID.ERR_AnonymousReturnExpected, AnonKind(e), new ErrArg(del));
            // A trial succeeds only when no error was suppressed during it.
            if (!build) return Compiler.Suppressed == errors ? a : null;
            // Only a real binding outside every trial and outside any tree is queued for lowering.
            if (Compiler.Suppress == 0 && saved.curAnon?.Tree == null) anons.Add(a);     // (one inside a tree is a part of it)
            return a;
        }
        finally
        {
            (methSym, methInfo, outerScope, curScope, curBlock, breakLabel, contLabel, breakScope, curSwitch, curAnon, stmtStarts, iter) = saved;
            if (!build) { Compiler.Suppress--; Compiler.Suppressed = errors; }     // a trial's errors are not its caller's
        }
    }

    // A return where the return type is being inferred: the value is only noted.
    bool NoteAnonReturn(EXPR value)
    {
        // True exactly when the current lambda is inferring its return type.
        curAnon?.Returns?.Add(value);
        return curAnon?.Returns != null;
    }

    // The one type that all the expressions convert to (implicitly typed arrays, inferred returns), or null.
    TYPESYM BestType(List<EXPR> es)
    {
        // Candidates are the distinct types of the expressions, leaving out null, lambdas, method
        // groups and void. A candidate stays only if every expression converts implicitly to it,
        // constants by type only. Example: int and long give long, since int converts to long but
        // not back; int and string give null.
        List<TYPESYM> c = es.Select(e => e.TypeSym).Where(t => TypeOK(t) && !(t is NULLSYM || t is ANONMETHSYM || t is METHGRPSYM || t.IsVOIDSYM)).Distinct()
            .Where(t => es.All(e => CanConvert(e is EXPRCONSTANT ? TypeOnly(e.TypeSym) : e, t, ConvKind.Implicit))).ToList();
        return c.Count == 1 ? c[0] : null;
    }

    // A lambda argument against delegate types t1, t2 of equal parameters: their return types, and a stand-in of
    // the lambda's inferred return type to compare them with (null: neither is better).
    EXPR AnonBetter(EXPR arg, ref TYPESYM t1, ref TYPESYM t2)
    {
        // The lambda is bound on trial, with its return inferred, only when both delegates take
        // the same parameter types. When that yields a best return type, t1 and t2 become the
        // delegates' return types and the lambda's type is returned.
        AGGTYPESYM d1 = TreeDel(t1), d2 = TreeDel(t2);
        METHSYM m1 = DelegateInvoke(d1), m2 = DelegateInvoke(d2);
        TypeArray p = m1 == null || m2 == null ? null : symmgr.SubstTypeArray(m1.ParameterTypes, d1);
        AnonMethInfo a = p != null && MemberLookup.SameTypes(p, symmgr.SubstTypeArray(m2.ParameterTypes, d2)) ? BindAnon(arg as EXPRANONMETH, d1, p, null, false) : null;
        TYPESYM x = a == null ? null : BestType(a.Returns);
        if (x == null) return null;
        t1 = symmgr.SubstType(m1.ReturnTypeSym, d1);
        t2 = symmgr.SubstType(m2.ReturnTypeSym, d2);
        return TypeOnly(x);
    }

    /// <summary>
    /// True when t mentions one of vs: directly, in any type argument, or through a parent symbol
    /// that is a type.
    /// </summary>
    static bool HasMethVar(TYPESYM t, TypeArray vs) => t is TYVARSYM ? vs.List.Contains(t)
        : t is AGGTYPESYM ? (t as AGGTYPESYM).AllTypeArguments.List.Any(x => HasMethVar(x, vs)) : t?.ParentSym is TYPESYM && HasMethVar(t.ParentSym as TYPESYM, vs);

    // C# 3: a lambda (or method group) whose delegate parameter types are known gives its return type to the
    // delegate's; repeated while that fixes more type variables. False on a conflict.
    bool InferFromAnons(TypeArray pars, TypeArray tyVars, List<EXPR> args, TYPESYM[] found)
    {
        // Each pass substitutes the variables fixed so far, leaving the unfixed ones as
        // themselves; another pass runs whenever this one fixed more.
        for (bool more = true; more; )
        {
            more = false;
            TypeArray known = symmgr.AllocParams(found.Select((f, k) => f ?? tyVars[k]));
            for (int i = 0; i < args.Count && i < pars.Count; i++)
            {
                EXPRANONMETH e = args[i] as EXPRANONMETH;
                EXPRMEMGRP g = args[i] as EXPRMEMGRP;
                // For a lambda or method-group argument, the substituted parameter type is
                // unwrapped from Expression<D>, and its Invoke gives parameter types ps and return
                // type r.
                AGGTYPESYM del = TreeDel(symmgr.SubstType(pars[i], null, known));
                METHSYM inv = e?.TypeSym is ANONMETHSYM || g != null ? DelegateInvoke(del) : null;
                TypeArray ps = inv == null ? null : symmgr.SubstTypeArray(inv.ParameterTypes, del);
                TYPESYM r = inv == null ? null : symmgr.SubstType(inv.ReturnTypeSym, del);
                int n = found.Count(f => f != null);
                var pn = e?.AnonymousMethodInfo.ParNodes;
                // Explicitly typed lambda parameters infer from the delegate's parameter types
                // first, only when the counts match.
                for (int j = 0; pn?.Count == ps?.Count && j < pn?.Count; j++) if (pn[j].TypeNode != null) Infer(ps[j], BindType(pn[j].TypeNode), found);
                more |= found.Count(f => f != null) > n;
                // The return gives an inference only when r mentions a variable and no parameter
                // type still does; otherwise the argument waits for a later pass.
                if (!HasMethVar(r, tyVars) || ps.List.Any(x => HasMethVar(x, tyVars))) continue;
                // A method group's return comes from overload resolution on ps; a lambda's comes
                // from a trial binding's best return type. Example: with Select(IEnumerable<T>,
                // Func<T,R>) and s => s.Length, T fixed as string gives ps (string); the body
                // gives int, so Infer fixes R as int.
                Cand c = g == null ? null : ResolveOverload(null, groupLookups[g], g.TypeArguments, ps.List.Select(TypeOnly).ToList(), null, g.Name, false);
                AnonMethInfo a = g != null ? null : BindAnon(e, del, ps, null, false);
                TYPESYM t = c != null ? symmgr.SubstType(c.Sym.ReturnTypeSym, c.Ats, c.MethArgs) : a == null ? null : BestType(a.Returns);
                if (t == null) continue;
                // A conflicting inference ends all of it with false.
                if (!Infer(r, t, found)) return false;
                more |= found.Count(f => f != null) > n;
            }
        }
        return true;
    }

    /// <summary>
    /// A display class of one scope: its generic instance type as the method uses it, default
    /// constructor, env local, link field to the enclosing scope's class (UpField, Up), and a field
    /// per hoisted local.
    /// </summary>
    class Disp
    {
        internal AGGSYM Agg; internal AGGTYPESYM Type; internal METHSYM Ctor; internal SCOPESYM Scope, Up;
        internal MEMBVARSYM UpField; internal LOCVARSYM Env;
        internal Dictionary<LOCVARSYM, MEMBVARSYM> Fields = new Dictionary<LOCVARSYM, MEMBVARSYM>();
    }

    /// <summary>
    /// Display classes by scope, for the method being lowered.
    /// </summary>
    Dictionary<SCOPESYM, Disp> disps;
    AnonMethInfo curFn;     // the function being rewritten (null: the method)
    /// <summary>
    /// The scope Env starts from during the rewrite.
    /// </summary>
    SCOPESYM rwScope;
    /// <summary>
    /// Walk's memo, made fresh for each walk.
    /// </summary>
    Dictionary<EXPR, EXPR> seen;
    /// <summary>
    /// EXPR-typed fields per EXPR class, kept across all compilations.
    /// </summary>
    static Dictionary<Type, FieldInfo[]> exprFields = new Dictionary<Type, FieldInfo[]>();

    // A compiler-made sealed class (display class, anonymous type); EmitGenAgg defines it.
    AGGSYM NewGenAgg(string name, PARENTSYM parent, ACCESS access)
    {
        // Sealed, deriving from object, with no interfaces or type variables yet, and already in
        // the Compiled state; Capture sets a display class's type variables afterwards.
        AGGSYM agg = symmgr.CreateGlobalSym(SYMKIND.AGGSYM, name, parent) as AGGSYM;
        agg.AggKind = AggKindEnum.Class;
        agg.IsSealed = agg.IsSource = true;
        agg.Access = access;
        agg.AggState = AggStateEnum.Compiled;
        agg.BaseClassSym = GetPredef(PREDEFTYPE.OBJECT);
        agg.Interfaces = agg.AllInterfaces = agg.TypeVariables = agg.AllTypeVariables = BSYMMGR.EmptyTypeArray;
        return agg;
    }

    void EmitGenAgg(AGGSYM agg)
    {
        // Must follow the setting of TypeVariables, since the definition reads them.
        Compiler.Emitter.EmitAggregateDef(agg);
        Compiler.Emitter.EmitAggregateBases(agg);
        agg.TypeBuilder.SetCustomAttribute(CompilerGenerated);
    }

    MEMBVARSYM NewGenField(AGGSYM agg, string name, TYPESYM type)
    {
        MEMBVARSYM f = symmgr.CreateGlobalSym(SYMKIND.MEMBVARSYM, name, agg) as MEMBVARSYM;
        // Method type variables in the type are replaced by agg's own, as Capture copied them; the
        // field is emitted at once.
        f.TypeSym = symmgr.SubstType(type, null, agg.TypeVariables);
        f.Access = ACCESS.PUBLIC;
        Compiler.Emitter.EmitMembVarDef(f);
        return f;
    }

    // Walks an EXPR tree by its EXPR fields, once per node (a shared node gets the same result); f replaces a node
    // or (null) leaves it to the walk.
    EXPR Walk(EXPR e, Func<EXPR, EXPR> f)
    {
        EXPR r = null;
        // A node in seen returns its recorded result. It is entered as itself before f runs, so a
        // node reached again during its own walk is left as it is.
        if (e == null || seen.TryGetValue(e, out r)) return r;
        seen[e] = e;
        return seen[e] = f(e) ?? WalkFields(e, f);
    }

    EXPR WalkFields(EXPR e, Func<EXPR, EXPR> f)
    {
        FieldInfo[] fields;
        // Only non-public instance fields of EXPR type are followed, and a field whose walk gives
        // a different node is written back.
        if (!exprFields.TryGetValue(e.GetType(), out fields))
            exprFields[e.GetType()] = fields = e.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(fi => typeof(EXPR).IsAssignableFrom(fi.FieldType)).ToArray();
        foreach (FieldInfo fi in fields)
        {
            EXPR c = fi.GetValue(e) as EXPR, n = Walk(c, f);
            if (n != c) fi.SetValue(e, n);
        }
        return e;
    }

    // Hoists the locals a uses from outside it (in nested lambdas too).
    void Capture(AnonMethInfo a, EXPR root)
    {
        Walk(root, e =>
        {
            AnonMethInfo n = (e as EXPRANONMETH)?.AnonymousMethodInfo;
            LOCVARSYM l = (e as EXPRLOCAL)?.LocVarSym;
            SYM s = l;
            while (s != null && s != a.Scope) s = s.ParentSym;
            // A nested lambda's body is not an EXPR field of its node, so it is walked here,
            // against a, since its locals may be outer to a as well.
            if (n?.Body != null) Capture(a, n.Body);
            if (l == null || s != null) return null;
            // The first hoisted local of a scope gives that scope its display class.
            a.Captures = l.HoistForAnonMeth = true;
            Disp d;
            SCOPESYM sc = l.ParentSym as SCOPESYM;
            if (!disps.TryGetValue(sc, out d))
            {
                // A private class nested in the current class. Its type parameters copy the
                // method's, numbered after the class's, and its instance type passes the class's
                // and then the method's type variables. In C<T>.M<U>, it has T and then its own U
                // at TotalIndex 1.
                disps[sc] = d = new Disp { Scope = sc, Agg = NewGenAgg("<>c__DisplayClass" + ++genCount, parentAgg, ACCESS.PRIVATE) };
                // generic over the class's type variables and (as its own) the method's
                d.Agg.TypeVariables = symmgr.AllocParams(methSym.TypeVariables.List.Select(t =>
                {
                    TYVARSYM v = symmgr.CreateGlobalSym(SYMKIND.TYVARSYM, t.Name, d.Agg) as TYVARSYM;
                    v.TotalIndex = parentAgg.AllTypeVariables.Count + (v.Index = (t as TYVARSYM).Index);
                    return (TYPESYM)v;
                }));
                d.Agg.AllTypeVariables = symmgr.AllocParams(parentAgg.AllTypeVariables.List.Concat(d.Agg.TypeVariables.List));
                d.Type = symmgr.GetInstAgg(d.Agg, symmgr.AllocParams(parentAgg.AllTypeVariables.List.Concat(methSym.TypeVariables.List)));
                EmitGenAgg(d.Agg);
                d.Ctor = NewGenMethod(d.Agg, BSYMMGR.EmptyTypeArray, symmgr.GetVoid());
                d.Ctor.MethodKind = MethodKindEnum.Ctor;
                // Its constructor is the default one; Env is a new local of the display type in
                // scope sc, named with the same counter.
                d.Ctor.ConstructorBuilder = d.Agg.TypeBuilder.DefineDefaultConstructor(MethodAttributes.Public);
                d.Env = lsymmgr.CreateLocalSym(SYMKIND.LOCVARSYM, "CS$<>8__locals" + genCount, sc) as LOCVARSYM;
                d.Env.TypeSym = d.Type;
            }
            // Each local gets one field; this is stored as "<>4__this".
            if (!d.Fields.ContainsKey(l)) d.Fields[l] = NewGenField(d.Agg, l.IsThis ? "<>4__this" : l.Name, l.TypeSym);
            return null;
        });
    }

    // Lowers the anonymous methods of the method just bound (body) into display classes and methods with their IL.
    internal void GenAnons(EXPRBLOCK body)
    {
        // Takes the lambdas owned by this method, and empties the queue of all others as well.
        List<AnonMethInfo> list = anons.FindAll(a => a.Owner == methSym);
        anons.Clear();
        if (list.Count == 0) return;    // (an iterator's were done on its body)
        disps = new Dictionary<SCOPESYM, Disp>();
        // Captures run for every lambda, tree ones included, so all hoisted locals and display
        // classes exist before any rewrite.
        foreach (AnonMethInfo a in list) { seen = new Dictionary<EXPR, EXPR>(); Capture(a, a.Body); }
        list.RemoveAll(a => a.Tree != null);    // (ILGENREC builds it where it stands)
        foreach (AnonMethInfo a in list)
        {
            // A capturing lambda's home is the nearest enclosing scope with a display class. A
            // lambda without captures, or without such a scope, becomes a private static method of
            // the class; otherwise it is a public instance method of the home display class.
            for (SYM p = a.Scope.ParentSym; a.Captures && a.HomeScope == null && p is SCOPESYM; p = p.ParentSym)
                if (disps.ContainsKey(p as SCOPESYM)) a.HomeScope = p as SCOPESYM;
            Disp h = a.HomeScope == null ? null : disps[a.HomeScope];
            METHSYM m = a.Meth;
            m.IsStatic = h == null;
            m.Access = h == null ? ACCESS.PRIVATE : ACCESS.PUBLIC;
            m.ContainingAggDeclSym = methSym.ContainingAggDeclSym;
            m.TypeVariables = methSym.TypeVariables;
            // Named "<" plus the method name plus ">b__" plus the counter, added to its class and
            // emitted; it shares the method's type variables.
            symmgr.AddGlobalSym(m, "<" + methSym.Name + ">b__" + genCount++, h?.Agg ?? parentAgg);
            Compiler.Emitter.EmitMethodDef(m);
            m.MethodBuilder.SetCustomAttribute(CompilerGenerated);
            if (h == null) continue;
            // An instance lambda's this is parameter 0, typed as its home display class.
            a.This = lsymmgr.CreateLocalSym(SYMKIND.LOCVARSYM, "<this>", a.Scope) as LOCVARSYM;
            a.This.TypeSym = h.Type;
            a.This.IsThis = a.This.LocSlotInfo.IsParameter = true;
            a.This.LocSlotInfo.Index = 0;
        }
        // each display class links to that of the nearest enclosing scope it can reach
        foreach (Disp d in disps.Values)
            for (SCOPESYM p = d.Scope; p != null && d.Up == null && !list.Exists(a => a.Scope == p && a.HomeScope == null); )
                if ((p = p.ParentSym as SCOPESYM) != null && disps.ContainsKey(p)) d.UpField = NewGenField(d.Agg, "CS$<>8__locals" + ++genCount, disps[d.Up = p].Type);
        // The method body is rewritten first with no current function, then each lambda body with
        // itself as curFn, starting from its argument scope.
        seen = new Dictionary<EXPR, EXPR>();
        rwScope = body.ScopeSym;
        Walk(body, Rewrite);
        foreach (AnonMethInfo a in list)
        {
            curFn = a;
            rwScope = a.Scope;
            Walk(a.Body, Rewrite);
        }
        curFn = null;
        // Each lambda's IL is generated only after every rewrite is done.
        foreach (AnonMethInfo a in list) Compiler.IlGenRec.Compile(a.Meth, a.Info, a.Body);
    }

    EXPR Rewrite(EXPR e)
    {
        EXPRBLOCK b = e as EXPRBLOCK;
        LOCVARSYM l = (e as EXPRLOCAL)?.LocVarSym;
        AnonMethInfo a = (e as EXPRANONMETH)?.AnonymousMethodInfo;
        Disp d;
        if (b != null)
        {
            SCOPESYM saved = rwScope;
            // A block's scope is where Env starts while its statements are rewritten.
            rwScope = b.ScopeSym ?? rwScope;
            b.StatementsExpr = Walk(b.StatementsExpr, Rewrite) as EXPRSTMT;
            // The init is built after the statements were walked, so the rewrite never touches it.
            // Parameters and catch variables get their values outside the block, so they are
            // copied into their fields at its start.
            if (b.ScopeSym != null && disps.TryGetValue(b.ScopeSym, out d))
            {
                // env = new DisplayClass(); env.up = <enclosing env>; env.p = p for each hoisted parameter
                List<EXPRSTMT> init = new List<EXPRSTMT> { NewDecl(null, d.Env, NewObj(b.TreeNode, d.Ctor, d.Type, null)) };
                // skip makes Env start above d's own scope, since d's own instance is the one
                // being linked.
                if (d.Up != null) init.Add(SetField(d, d.UpField, Env(d.Scope, d.Up, true)));
                foreach (KeyValuePair<LOCVARSYM, MEMBVARSYM> kv in d.Fields)
                    if (kv.Key.LocSlotInfo.IsParameter || kv.Key.IsCatch) init.Add(SetField(d, kv.Value, NewLocal(null, kv.Key)));
                EXPRSTMT rest = b.StatementsExpr;
                b.StatementsExpr = Link(init);
                init[init.Count - 1].NextStatement = rest;
            }
            rwScope = saved;
            b.NextStatement = Walk(b.NextStatement, Rewrite) as EXPRSTMT;     // in the enclosing scope
            return b;
        }
        // A hoisted local becomes a field of its scope's display class, reached from the current
        // scope; this in the method itself stays unchanged.
        if (l != null && l.HoistForAnonMeth && !(l.IsThis && curFn == null))
        {
            d = disps[l.ParentSym as SCOPESYM];
            EXPR f = NewField(e.TreeNode, d.Fields[l], d.Type, Env(rwScope, d.Scope, false));
            f.TypeSym = e.TypeSym;
            return f;
        }
        // Other nodes give null, so the walk goes on into their fields.
        if (a?.Body == null) return null;
        // A tree lambda keeps its node; only its body is rewritten, so the hoisted locals inside
        // become field accesses.
        if (a.Tree != null) { Walk(a.Body, Rewrite); return e; }
        Disp h = a.HomeScope == null ? null : disps[a.HomeScope];
        // Other lambdas become a delegate over their method: static on the class, or bound to the
        // home display-class instance reached from the current scope.
        return NewDelegate(e.TreeNode, e.TypeSym as AGGTYPESYM, a.Meth, h?.Type ?? parentAgg.GetThisType(), a.Meth.TypeVariables, h == null ? null : Env(rwScope, a.HomeScope, false), false);
    }

    EXPRSTMT SetField(Disp d, MEMBVARSYM field, EXPR value) =>
        NewStmtAs(null, NewBinop(null, EXPRKIND.ASSG, field.TypeSym, NewField(null, field, d.Type, NewLocal(null, d.Env)), value, EXPRFLAG.ASSGOP));

    // The display class instance of scope target from scope from of the function being rewritten (skip: not from's).
    EXPR Env(SCOPESYM from, SCOPESYM target, bool skip)
    {
        // Climbs from from to the first scope with a display class. Or it stops at the current
        // lambda's scope, where the instance is its this and the climb goes on from its home
        // scope. Up fields then lead to target. Example: a lambda homed at S2 that needs a local
        // of S1 loads this, then its link field to S1's instance.
        SCOPESYM s = from;
        EXPR e;
        Disp d;
        while (true)
        {
            if (!(skip && s == from) && disps.TryGetValue(s, out d)) { e = NewLocal(null, d.Env); break; }
            if (curFn != null && s == curFn.Scope) { e = NewLocal(null, curFn.This); s = curFn.HomeScope; break; }
            s = s.ParentSym as SCOPESYM;
        }
        for (; s != target; s = disps[s].Up) e = NewField(null, disps[s].UpField, disps[s].Type, e);
        return e;
    }
}

// A lambda converted to Expression<D> (left bound by GenAnons, its outer locals hoisted): IL that builds its tree by
// the factory methods of Expression; each part returns the type it pushed, which picks the factory overload.
internal partial class ILGENREC
{
    /// <summary>
    /// treeOps is indexed by an EXPRKIND minus ADD, so it follows that enum's order from ADD; the
    /// empty entries from the double spaces have no factory.
    /// </summary>
    static readonly Type EX = typeof(Expression), TY = typeof(Type);
    static readonly string[] treeOps = ("Add Subtract Multiply Divide Modulo Negate UnaryPlus And Or ExclusiveOr Not LeftShift RightShift Equal NotEqual " +
        "LessThan LessThanOrEqual GreaterThan GreaterThanOrEqual AndAlso OrElse Not    ArrayIndex    Condition ArrayLength TypeIs TypeAs").Split(' ');
    /// <summary>
    /// Parameters of the lambda being built, each mapped to the temporary holding its
    /// ParameterExpression.
    /// </summary>
    readonly Dictionary<LOCVARSYM, LOCSLOTINFO> treePars = new Dictionary<LOCVARSYM, LOCSLOTINFO>();

    /// <summary>
    /// Null types, for optional parts, are dropped before the overload lookup; the returned type
    /// lets the caller pick its own overload in turn.
    /// </summary>
    Type Factory(string name, params Type[] ps) { MethodInfo m = EX.GetMethod(name, ps.Where(t => t != null).ToArray()); Op(ILCODE.CALL, m); return m.ReturnType; }

    /// <summary>
    /// Pushes the type's token and converts it with Type.GetTypeFromHandle.
    /// </summary>
    Type TypeOf(Type t) { Op(ILCODE.LDTOKEN, t); Op(ILCODE.CALL, TY.GetMethod("GetTypeFromHandle")); return TY; }

    // An array of t, item(i) pushing each element.
    Type TreeArray(Type t, int n, Action<int> item)
    {
        // Each element: dup the array, push the index, push the item, then stelem.ref; every
        // element type used here is a reference type.
        LdcI4(n); Op(ILCODE.NEWARR, t);
        for (int i = 0; i < n; i++) { Op(ILCODE.DUP); LdcI4(i); item(i); Op(ILCODE.STELEM_REF); }
        return t.MakeArrayType();
    }

    Type TreeArgs(EXPR list) { List<EXPR> l = Items(list).ToList(); return TreeArray(EX, l.Count, i => GenTree(l[i])); }

    static EXPR Obj(EXPR e) => (e as EXPRFIELD)?.ObjectExpr ?? (e as EXPRPROP)?.ObjectExpr ?? (e as EXPRCALL)?.ObjectExpr;

    // The steps of an initializer on target, grouped by the member of target each sets or reaches: Bind, or
    // MemberBind (a nested object initializer) or ListBind (Adds to it).
    Type Bindings(IEnumerable<EXPR> steps, EXPR target)
    {
        // Each step's member is found by climbing its object chain until the next object is target
        // or a local. Example: new C { A = 1, B = { X = 2 }, L = { 3 } } gives A as Bind, B as a
        // MemberBind of X, and L as a ListBind with one ElementInit.
        var groups = steps.GroupBy(x => { EXPR m = (x as EXPRBINOP)?.Operand1 ?? x; while (Obj(m) != target && !(Obj(m) is EXPRLOCAL)) m = Obj(m); return m; }).ToList();
        return TreeArray(typeof(MemberBinding), groups.Count, i =>
        {
            EXPR m = groups[i].Key, x = groups[i].First();
            EXPRBINOP set = x as EXPRBINOP;
            if (set?.Operand1 == m) Factory("Bind", MemberOf(m, true), GenTree(set.Operand2));
            else if (Obj(x) == m) Factory("ListBind", MemberOf(m), Inits(groups[i]));
            else Factory("MemberBind", MemberOf(m), Bindings(groups[i], m));
        });
    }

    Type Inits(IEnumerable<EXPR> adds) { List<EXPR> l = adds.ToList(); return TreeArray(typeof(ElementInit), l.Count, i => Factory("ElementInit", MemberOf(l[i]), TreeArgs(((EXPRCALL)l[i]).ArgumentsExpr))); }

    // ldtoken, Get..FromHandle.
    Type MemberOf(MemberInfo m, Type t)
    {
        // The member's token and its type's token go to the two-argument GetFieldFromHandle or
        // GetMethodFromHandle, so members of generic types resolve in their instantiation; the
        // result is m's own class.
        if (m is FieldInfo) Op(ILCODE.LDTOKEN, (FieldInfo)m); else if (m is MethodInfo) Op(ILCODE.LDTOKEN, (MethodInfo)m); else Op(ILCODE.LDTOKEN, (ConstructorInfo)m);
        Op(ILCODE.LDTOKEN, t);
        Op(ILCODE.CALL, (m is FieldInfo ? typeof(FieldInfo) : typeof(MethodBase)).GetMethods().First(x => x.Name.EndsWith("FromHandle") && x.GetParameters().Length == 2));
        return m.GetType();
    }

    // Of the member of a FIELD, CALL or PROP (its getter, or with set its setter).
    Type MemberOf(EXPR e, bool set = false)
    {
        EXPRPROP p = e as EXPRPROP;
        EXPRCALL c = e as EXPRCALL;
        // A property gives its getter, or with set its setter; a call gives its instantiated
        // method; anything else is a field.
        SymWithType m = p == null ? c?.MethodWithInst ?? (SymWithType)(e as EXPRFIELD).FieldWithType : set ? p.SetMethodWithType : p.GetMethodWithType;
        METHSYM meth = m.Sym as METHSYM;
        return MemberOf(meth == null ? Compiler.Emitter.GetFieldInfo((MEMBVARSYM)m.Sym, m.AggTypeSym, cls, method) : meth.IsCtor ? Compiler.Emitter.GetConstructorInfo(meth, m.AggTypeSym, cls, method)
            : (MemberInfo)MethodOf(meth, m.AggTypeSym, c?.MethodWithInst.TypeArguments), T(m.AggTypeSym));
    }

    // Lambda(typeof(D), body, parameters), each a Parameter(type, name) kept in a temporary.
    Type GenLambda(AnonMethInfo a)
    {
        // Each parameter's ParameterExpression is made first and spilled, so uses in the body load
        // it through treePars.
        List<LOCSLOTINFO> ps = new List<LOCSLOTINFO>();
        foreach (LOCVARSYM l in SymIterator<SYM>.Children<LOCVARSYM>(a.Scope).Where(l => l.LocSlotInfo.IsParameter))
        {
            TypeOf(T(l.TypeSym));
            Put(new ILInstruction_String(ILCODE.LDSTR, l.Name));
            Factory("Parameter", TY, typeof(string));
            ps.Add(treePars[l] = Spill(typeof(ParameterExpression)));
        }
        EXPRSTMT st = a.Body.StatementsExpr;
        // The body is the returned value of an expression lambda, or the expression statement of a
        // void one.
        return Factory("Lambda", TypeOf(T(a.Tree)), GenTree((st as EXPRRETURN)?.ObjectExpr ?? (st as EXPRSTMTAS).Expr),
            TreeArray(typeof(ParameterExpression), ps.Count, i => LoadSlot(ps[i])));
    }

    Type GenTree(EXPR e)
    {
        EXPRBINOP b = e as EXPRBINOP;
        EXPRCALL c = e as EXPRCALL;
        EXPRFIELD f = e as EXPRFIELD;
        EXPRPROP p = e as EXPRPROP;
        LOCSLOTINFO s;
        Type r = null;
        // Checked operations use the Checked factory variants.
        string ck = (e.Flags & EXPRFLAG.CHECKOVERFLOW) != 0 ? "Checked" : "";
        // k indexes treeOps by the node's kind, or for a call of a user-defined operator by that
        // operator's kind; an ordinary call gives a negative k.
        int k = (c == null ? e.Kind : FUNCBREC.KindOfOp(Compiler.ClsDeclRec.OperatorOfName(c.MethodWithInst.Sym.Name))) - EXPRKIND.ADD;
        switch (e.Kind)
        {
            case EXPRKIND.LAMBDAEXPR:
                AnonMethInfo a = ((EXPRANONMETH)e).AnonymousMethodInfo;
                // Quote wraps a lambda whose type is not the tree's delegate type itself.
                return e.TypeSym != a.Tree ? Factory("Quote", GenLambda(a)) : GenLambda(a);
            // A lambda parameter loads its ParameterExpression.
            case EXPRKIND.LOCAL when treePars.TryGetValue(((EXPRLOCAL)e).LocVarSym, out s): LoadSlot(s); return EX;
            case EXPRKIND.WRAP: return GenTree(((EXPRWRAP)e).Expr);
            case EXPRKIND.ZEROINIT: return Factory("New", TypeOf(T(e.TypeSym)));
            // A cast, or a call of a user-defined conversion (which also passes its method),
            // becomes Convert or ConvertChecked to the target type.
            case EXPRKIND.CAST: case EXPRKIND.CALL when e.Flags.HasFlag(EXPRFLAG.USERDEFINEDCONVERSION): return Factory("Convert" + ck, GenTree((e as EXPRCAST)?.Operand ?? c.ArgumentsExpr), TypeOf(T(e.TypeSym)), c == null ? null : MemberOf(e));
            case EXPRKIND.DBLQMARK:
                EXPRDBLQMARK q = (EXPRDBLQMARK)e;
                // The left of ?? comes from a wrap, or else from the object of the property access
                // around it.
                return Factory("Coalesce", GenTree(q.TestExpr as EXPRWRAP ?? (q.TestExpr as EXPRPROP).ObjectExpr), GenTree(q.ElseExpr));
            case EXPRKIND.ARRINIT: case EXPRKIND.NEWARRAY:
                // NewArrayBounds takes the sizes in a binop's first operand; NewArrayInit takes
                // the initializer's elements.
                return Factory(b == null ? "NewArrayInit" : "NewArrayBounds", TypeOf(T(((ARRAYSYM)e.TypeSym).ElementTypeSym)), TreeArgs(b?.Operand1 ?? ((EXPRARRINIT)e).ArgumentsExpr));
            case EXPRKIND.FIELD: case EXPRKIND.PROP: case EXPRKIND.CALL when k < 0:
                EXPR obj = Obj(e), args = p?.ArgumentsExpr ?? c?.ArgumentsExpr;
                bool ctor = (e.Flags & EXPRFLAG.NEWOBJCALL) != 0;
                // A static member pushes null as its instance; a constructor pushes nothing.
                r = obj != null ? GenTree(obj) : EX;
                if (obj == null && !ctor) Op(ILCODE.LDNULL);
                Type m = MemberOf(e);
                // A constructor of a type whose name starts with '<' also passes the type's
                // properties to New.
                if (ctor && e.TypeSym.Name?[0] == '<') { Type ta = TreeArgs(args); TypeOf(T(e.TypeSym)); Op(ILCODE.CALL, TY.GetMethod("GetProperties", Type.EmptyTypes)); return Factory("New", m, ta, typeof(PropertyInfo[])); }
                return f != null ? Factory("Field", r, m) : p != null && args == null ? Factory("Property", r, m) : ctor ? Factory("New", m, TreeArgs(args)) : Factory("Call", r, m, TreeArgs(args));
            case EXPRKIND.CONCAT:
                // Concatenation folds left into Add using String.Concat(object, object): a + b + c
                // gives Add(Add(a, b), c).
                foreach (EXPR x in Items(((EXPRCONCAT)e).List))
                    r = r == null ? GenTree(x) : Factory("Add", r, GenTree(x), MemberOf(typeof(string).GetMethod("Concat", new[] { typeof(object), typeof(object) }), typeof(string)));
                return r;
            case EXPRKIND.SEQUENCE:
                // an initializer (see FUNCBREC.BindNew)
                List<EXPR> steps = new List<EXPR>();
                // The first operand holds the creation, and the steps lie along the chain of
                // second operands. When the first step's object is a local, the steps are
                // collection Adds and give ListInit; otherwise they give MemberInit with bindings.
                for (EXPR x = b.Operand2; x.Kind == EXPRKIND.SEQUENCE; x = ((EXPRBINOP)x).Operand2) steps.Add(((EXPRBINOP)x).Operand1);
                bool list = Obj(steps.FirstOrDefault()) is EXPRLOCAL;
                return Factory(list ? "ListInit" : "MemberInit", GenTree(((EXPRBINOP)b.Operand1).Operand2), list ? Inits(steps) : Bindings(steps, null));
        }
        if (k >= 0 && k < treeOps.Length && treeOps[k] != "")
        {
            // the operands (a CLASS: the type of IS, AS), a QMARK's three and type; an operator's arguments
            EXPRBINOP alt = e.Kind == EXPRKIND.QMARK ? (EXPRBINOP)b.Operand2 : null;
            // Operands go in order, a QMARK giving its test, both branches and its own type. A
            // class operand, or the node itself, pushes a type rather than a tree. For a
            // user-defined operator, relational ones add liftToNull false, and its method comes
            // last.
            var ts = (c != null ? Items(c.ArgumentsExpr) : new[] { b.Operand1, alt?.Operand1 ?? b.Operand2, alt?.Operand2, alt != null ? e : null }.Where(x => x != null))
                .Select(x => x.Kind == EXPRKIND.CLASS || x == e ? TypeOf(T(x.TypeSym)) : GenTree(x)).ToList();
            if (c != null) { if (FUNCBREC.IsRelational(k + EXPRKIND.ADD)) { LdcI4(0); ts.Add(typeof(bool)); } ts.Add(MemberOf(e)); }
            return Factory(treeOps[k] + ck, ts.ToArray());
        }
        // anything else is a value: Constant(value, type)
        GenExpr(e);
        // Value types are boxed for Constant(object, Type).
        if (FT(e) != FUNDTYPE.REF) Op(ILCODE.BOX, T(e.TypeSym));
        return Factory("Constant", typeof(object), TypeOf(T(e.TypeSym) ?? typeof(object)));
    }
}
}
