/*
 * Binds extension method calls, implicitly typed arrays, anonymous object creations and query
 * expressions into calls and object creations. ExtensionLevels gathers extension candidates level
 * by level, and BindExtensionCall tries them only after instance methods fail. BindQueryCall
 * builds a synthetic method group so that query clauses use that same path. Implicit arrays bind
 * their leaf elements once into the prebound table, and Prebound reads them back while
 * BindArrayInit converts them. Anonymous objects get one generic type per ordered list of property
 * names; it is built with Reflection.Emit on first use and cached in anonTypes. Query bodies are
 * rewritten clause by clause into Select, SelectMany, Where, Join and similar calls on the running
 * source expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using static System.Reflection.Emit.OpCodes;

namespace Elcs {
// Extension method calls, implicitly typed arrays, anonymous types and queries. A query becomes calls (C# 3 spec
// 7.15.2) whose lambdas take the range variables (several as a transparent identifier).
internal partial class FUNCBREC
{
    /// <summary>
    /// Keyed by the property names joined with commas in declaration order. So new { a, b } and new
    /// { b, a } get different types, while the same names with different value types share one
    /// generic type.
    /// </summary>
    Dictionary<string, METHSYM> anonTypes = new Dictionary<string, METHSYM>();    // property names -> constructor
    /// <summary>
    /// Null outside BindImplicitArray. While it runs, it maps each leaf element node to its already
    /// bound expression, so binding that node again reuses the result.
    /// </summary>
    Dictionary<BASENODE, EXPR> prebound;    // elements of an implicitly typed array, bound for its type

    // A lookup per enclosing namespace, then one for its declaration's usings.
    IEnumerable<MemberLookup> ExtensionLevels(string name)
    {
        // Walks namespace declarations from the innermost outward. Each declaration yields its own
        // namespaces first, then one pooled level for its using directives.
        for (NSDECLSYM nd = TypeBind.DeclOf(declContext); nd != null; nd = nd.ParentDeclSym as NSDECLSYM)
        {
            // The parent declaration's namespace bounds the inner walk: for namespace A.B.C
            // declared inside namespace A, the own list is A.B.C then A.B. At the outermost
            // declaration stop is null and the walk reaches the root.
            NSSYM stop = (nd.ParentDeclSym as NSDECLSYM)?.NamespaceSym;
            List<NSSYM> spaces = new List<NSSYM>();
            for (NSSYM ns = nd.NamespaceSym; ns != null && ns != stop; ns = ns.ParentSym as NSSYM) spaces.Add(ns);
            // Counts the declaration's own namespaces, so the loop below can tell them from the
            // using namespaces appended after them.
            int own = spaces.Count;
            spaces.AddRange(Compiler.ClsDeclRec.TypeBinder.BindUsings(nd).Select(u => u.NamespaceSym));
            MemberLookup ml = new MemberLookup();
            foreach (NSSYM ns in spaces)
            {
                // Types must be loaded and prepared before their members can be looked up by name.
                Compiler.Importer.LoadTypesInNsAid(ns, BSYMMGR.kaidGlobal, null);
                foreach (AGGSYM agg in SymIterator<SYM>.Children<AGGSYM>(ns))
                {
                    if (!agg.HasExtensionMethods) continue;
                    Compiler.EnsureState(agg, AggStateEnum.Prepared);
                    // Only accessible extension methods declared directly in this class count; a
                    // same-name member found through a base fails the ParentSym test.
                    for (SYM m = symmgr.LookupAggMember(name, agg, SYMBMASK.METHSYM); m != null; m = m.NextSameNameSym)
                        if ((m as METHSYM)?.IsExtension == true && m.ParentSym == agg && Compiler.ClsDeclRec.TypeBinder.CheckAccess(m, parentAgg))
                        {
                            ml.Results.Add(new SymWithType { Sym = m, AggTypeSym = agg.GetThisType() });
                            ml.DeclTypes.Add(agg.GetThisType());
                        }
                }
                // Each own namespace with results is a level of its own and starts a fresh lookup;
                // an own namespace with no results yields nothing. Once own drops below zero, the
                // using namespaces keep adding to one lookup, which is yielded after the loop.
                if (--own >= 0 && ml.Results.Count > 0) { yield return ml; ml = new MemberLookup(); }
            }
            if (ml.Results.Count > 0) yield return ml;
        }
    }

    // recv.M(args) as M(recv, args) of an extension method when no instance method applies; else null.
    EXPR BindExtensionCall(EXPRMEMGRP grp, List<EXPR> args, List<BASENODE> nodes)
    {
        EXPR recv = grp.ObjectExpr;
        // groupLookups must already hold the instance lookup for grp; BindQueryCall registers it
        // before calling here.
        MemberLookup inst = groupLookups[grp];
        // Extension lookup is skipped in four cases: static access through a type name, an
        // implicit this receiver, an erroneous receiver, and when some instance method applies,
        // since instance methods take precedence.
        if (recv == null || recv.Kind == EXPRKIND.CLASS || implicitObjects.Contains(recv) || !recv.IsOK ||
            inst.Results.Count > 0 && ResolveOverload(null, inst, grp.TypeArguments, args, nodes, grp.Name, false) != null) return null;
        // The receiver becomes the first argument. Its node slot is null because it has no
        // argument node of its own.
        List<EXPR> eargs = new List<EXPR> { recv };
        eargs.AddRange(args);
        List<BASENODE> enodes = nodes == null ? null : new List<BASENODE> { null };
        enodes?.AddRange(nodes);
        MemberLookup found = null, first = null;
        // The first, innermost level with an applicable method wins, and outer levels are not
        // consulted.
        foreach (MemberLookup ml in ExtensionLevels(grp.Name))
        {
            first = first ?? ml;
            if (ResolveOverload(null, ml, grp.TypeArguments, eargs, enodes, grp.Name, false) != null) { found = ml; break; }
        }
        // If no level applies, the call is still bound against the innermost level, but only when
        // there were no instance methods. Otherwise the null result leaves the caller to bind
        // against the instance candidates.
        found = found ?? (inst.Results.Count == 0 ? first : null);
        return found == null ? null : BindCallToCandidates(grp.NameNode ?? grp.TreeNode, found, null, eargs, enodes, grp.TypeArguments, grp.Name);
    }

    // recv.name<typeArgs>(args) of a query: an instance or extension method (CS1936 when there is none).
    EXPR BindQueryCall(BASENODE tree, EXPR recv, string name, TypeArray typeArgs, params EXPR[] args)
    {
        if (!recv.IsOK) return recv;
        MemberLookup ml = new MemberLookup();
        ml.Lookup(Compiler, recv.TypeSym, name, parentAgg, SYMBMASK.METHSYM, MemLookFlags.None);
        EXPRMEMGRP grp = NewExpr<EXPRMEMGRP>(tree, EXPRKIND.MEMGRP, symmgr.GetMethGrpType());
        grp.Name = name;
        grp.NameNode = tree;
        grp.ObjectExpr = recv;
        grp.TypeArguments = typeArgs ?? BSYMMGR.EmptyTypeArray;
        // Registers the instance lookup, which BindExtensionCall reads from groupLookups.
        groupLookups[grp] = ml;
        List<EXPR> list = args.ToList();
        // Extension methods are used only when no instance method applies. When neither kind binds
        // and no instance method exists at all, the query has no provider.
        return BindExtensionCall(grp, list, null) ?? (ml.Results.Count > 0 ? BindCallToCandidates(tree, ml, recv, list, null, grp.TypeArguments, name)
            : Err(tree, CSCERRID.ERR_QueryNoProvider, new ErrArg(recv.TypeSym), new ErrArg(name)));
    }

    // new[] { ... }: the elements are bound once for their best type, then converted.
    EXPR BindImplicitArray(NEWNODE tree)
    {
        int rank = (tree.TypeNode as ARRAYTYPENODE).Dimensions;
        // Saved and restored so that an implicitly typed array nested in an element does not
        // clobber the outer table.
        Dictionary<BASENODE, EXPR> saved = prebound;
        prebound = new Dictionary<BASENODE, EXPR>();
        try
        {
            // Binding the leaves up front lets BestType see every element's type before any
            // conversion is chosen.
            Leaves(tree.InitialNode as UNOPNODE, rank);
            List<EXPR> elems = prebound.Values.ToList();
            TYPESYM t = BestType(elems);
            // An erroneous element has already reported its error. So only a set of valid elements
            // with no best type gets the no-best-type message.
            if (t == null) return elems.All(e => e.IsOK) ? Err(tree, CSCERRID.ERR_ImplicitlyTypedArrayNoBestType) : NewError(tree);
            return BindArrayInit(tree.InitialNode as UNOPNODE, symmgr.GetArray(t, rank), null);
        }
        finally { prebound = saved; }
    }

    /// <summary>
    /// Descends rank minus one levels of nested initializers and binds what it finds there. For
    /// new[,] {{1, 2}, {3, 4}} with rank 2, it binds 1, 2, 3 and 4.
    /// </summary>
    void Leaves(UNOPNODE init, int depth)
    {
        foreach (BASENODE n in TypeBind.Nodes(init?.Operand))
            if (depth > 1) Leaves(n as UNOPNODE, depth - 1);
            else prebound[n] = BindRValue(n);
    }

    /// <summary>
    /// Returns the element bound by Leaves when one is stored, else binds the node now.
    /// </summary>
    EXPR Prebound(BASENODE n)
    {
        EXPR e;
        return prebound != null && prebound.TryGetValue(n, out e) ? e : BindRValue(n);
    }

    /// <summary>
    /// Binds the declarators of new { ... }. The accepted forms are name = value, a member access
    /// whose member name becomes the property name, and a simple name; any other form has no name
    /// and is an error.
    /// </summary>
    EXPR BindAnonObject(NEWNODE tree)
    {
        List<string> names = new List<string>();
        List<EXPR> values = new List<EXPR>();
        foreach (BASENODE n in TypeBind.Nodes(tree.InitialNode))
        {
            bool named = n.Kind == NODEKIND.BINOP && n.Operator == OPERATOR.ASSIGN;
            // For name = value this is the value. For x.y it is y, which supplies the name, while
            // the whole x.y is bound as the value.
            BASENODE nameNode = named || n.Kind == NODEKIND.DOT ? (n as BINOPNODE).Operand2 : n;
            string name = named ? ((n as BINOPNODE).Operand1 as NAMENODE)?.Name : nameNode.Kind == NODEKIND.NAME ? (nameNode as NAMENODE).Name : null;
            EXPR v = BindRValue(named ? nameNode : n);
            TYPESYM t = v.TypeSym;
            if (name == null) v = Err(n, CSCERRID.ERR_InvalidAnonymousTypeMemberDeclarator);
            else if (names.Contains(name)) v = Err(n, CSCERRID.ERR_AnonymousTypeDuplicatePropertyName);
            else if (v.IsOK && (t is NULLSYM || t.IsVOIDSYM || t is ANONMETHSYM || t is METHGRPSYM)) v = Err(n, CSCERRID.ERR_AnonymousTypePropertyAssignedBadValue, new ErrArg(t));
            // Names and values are added even for a rejected declarator, so positions stay
            // aligned. The error value then makes NewAnonObject return an error.
            names.Add(name);
            values.Add(v);
        }
        return NewAnonObject(tree, names, values);
    }

    EXPR NewAnonObject(BASENODE tree, List<string> names, List<EXPR> values)
    {
        // One bad value makes the whole creation an error before any type is built.
        if (values.Exists(v => !v.IsOK)) return NewError(tree);
        METHSYM ctor = AnonTypeCtor(names);
        // The shared generic type is instantiated with the value types. new { a = 1, b = "x" }
        // creates the type for names a,b over int and string.
        return NewObj(tree, ctor, symmgr.GetInstAgg(ctor.ClassSym, symmgr.AllocParams(values.Select(v => v.TypeSym))), NewList(values));
    }

    /// <summary>
    /// Constructor calls are EXPRCALL nodes marked NEWOBJCALL, with the instantiated type as both
    /// the result type and the method's owner.
    /// </summary>
    static EXPRCALL NewObj(BASENODE tree, METHSYM ctor, AGGTYPESYM ats, EXPR args)
    {
        EXPRCALL call = NewExpr<EXPRCALL>(tree, EXPRKIND.CALL, ats);
        call.Flags |= EXPRFLAG.NEWOBJCALL;
        call.MethodWithInst.Sym = ctor;
        call.MethodWithInst.AggTypeSym = ats;
        call.ArgumentsExpr = args;
        return call;
    }

    /// <summary>
    /// Defines a public virtual hide-by-signature method, which overrides the object method of the
    /// same name and signature, and returns its IL generator.
    /// </summary>
    static ILGenerator Override(TypeBuilder tb, string name, Type ret, params Type[] pars) =>
        tb.DefineMethod(name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig, ret, pars).GetILGenerator();

    // Emits a sequence of opcodes, each followed by its operand if it has one.
    static void Emit(ILGenerator g, params object[] code)
    {
        for (int i = 0; i < code.Length; i++)
        {
            // An element is an operand when the next element is not an OpCode. Emit(c, Ldarg_0,
            // Call, ctor) emits Ldarg_0 alone, then Call with the constructor as its operand.
            object op = code[i], a = i + 1 < code.Length && !(code[i + 1] is OpCode) ? code[++i] : null;
            Type t = a?.GetType();
            while (t != null && typeof(ILGenerator).GetMethod("Emit", new[] { typeof(OpCode), t }) == null) t = t.BaseType;
            typeof(ILGenerator).GetMethod("Emit", a == null ? new[] { typeof(OpCode) } : new[] { typeof(OpCode), t }).Invoke(g, a == null ? new[] { op } : new[] { op, a });
        }
    }

    // The constructor of <>f__AnonymousTypeN<<a>j__TPar, ...>, made with its IL on first use: read-only properties
    // over fields, Equals and GetHashCode through EqualityComparer<T>.Default, ToString "{ a = 1, b = 2 }".
    METHSYM AnonTypeCtor(List<string> names)
    {
        // The joined names key the cache. The type's number is the count of types made so far, so
        // each new name list gets the next number.
        string key = string.Join(",", names);
        METHSYM ctor;
        if (anonTypes.TryGetValue(key, out ctor)) return ctor;
        AGGSYM agg = NewGenAgg("<>f__AnonymousType" + anonTypes.Count, symmgr.RootNamespaceSym, ACCESS.INTERNAL);
        // One type parameter per property, indexed in declaration order, so parameter i matches
        // constructor argument i and field i.
        agg.TypeVariables = agg.AllTypeVariables = symmgr.AllocParams(names.Select((n, i) =>
        {
            TYVARSYM tv = symmgr.CreateGlobalSym(SYMKIND.TYVARSYM, "<" + n + ">j__TPar", agg) as TYVARSYM;
            tv.Index = tv.TotalIndex = i;
            return (TYPESYM)tv;
        }));
        EmitGenAgg(agg);
        TypeBuilder tb = agg.TypeBuilder;
        Type[] gp = agg.GenericParameterTypes ?? Type.EmptyTypes;
        // self is the type instantiated over its own parameters. Fields and EqualityComparer
        // methods must be referenced through it, with TypeBuilder.GetField and GetMethod, while
        // the type is still being built.
        Type self = gp.Length > 0 ? tb.MakeGenericType(gp) : tb, cmpDef = typeof(EqualityComparer<>), sb = typeof(StringBuilder);
        // Cached before the IL is emitted. The constructor takes one argument per type parameter.
        anonTypes[key] = ctor = NewGenMethod(agg, agg.TypeVariables, symmgr.GetVoid());
        ctor.MethodKind = MethodKindEnum.Ctor;
        ctor.ConstructorBuilder = tb.DefineConstructor(MethodAttributes.Public | MethodAttributes.HideBySig, CallingConventions.HasThis, gp);
        // Four method bodies are filled in parallel: each loop pass appends one field's piece to
        // the constructor, ToString, Equals and GetHashCode.
        ILGenerator c = ctor.ConstructorBuilder.GetILGenerator(), ts = Override(tb, "ToString", typeof(string)),
            eq = Override(tb, "Equals", typeof(bool), typeof(object)), hc = Override(tb, "GetHashCode", typeof(int));
        MethodInfo appendStr = sb.GetMethod("Append", new[] { typeof(string) });
        LocalBuilder other = eq.DeclareLocal(self);
        Label no = eq.DefineLabel();
        // The constructor body starts by calling the object constructor. ToString starts with a
        // new StringBuilder left on the stack for the Append calls to chain on.
        Emit(c, Ldarg_0, Call, typeof(object).GetConstructor(Type.EmptyTypes));
        Emit(ts, Newobj, sb.GetConstructor(Type.EmptyTypes));
        // Equals stores its argument, as this type, in a local. A null argument or one of another
        // type branches to no, which returns false.
        Emit(eq, Ldarg_1, Isinst, self, Stloc, other, Ldloc, other, Brfalse, no);
        // The hash starts from a value derived from the key's length. Each field then multiplies
        // the running hash by a constant and adds the field's hash from its default comparer.
        Emit(hc, Ldc_I4, key.Length * 7919);
        for (int i = 0; i < gp.Length; i++)
        {
            FieldInfo f = TypeBuilder.GetField(self, tb.DefineField("<" + names[i] + ">i__Field", gp[i], FieldAttributes.Private | FieldAttributes.InitOnly));
            MethodBuilder get = tb.DefineMethod("get_" + names[i], MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName, gp[i], Type.EmptyTypes);
            tb.DefineProperty(names[i], PropertyAttributes.None, gp[i], null).SetGetMethod(get);
            PROPSYM p = symmgr.CreateGlobalSym(SYMKIND.PROPSYM, names[i], agg) as PROPSYM;
            p.Access = ACCESS.PUBLIC;
            p.ReturnTypeSym = agg.TypeVariables[i];
            p.ParameterTypes = BSYMMGR.EmptyTypeArray;
            p.GetMethodSym = NewGenMethod(agg, BSYMMGR.EmptyTypeArray, p.ReturnTypeSym, get.Name);
            p.GetMethodSym.MethodBuilder = get;
            Type cmp = cmpDef.MakeGenericType(gp[i]);
            MethodInfo def = TypeBuilder.GetMethod(cmp, cmpDef.GetMethod("get_Default"));
            Func<string, int, MethodInfo> m = (name, n) => TypeBuilder.GetMethod(cmp, cmpDef.GetMethods().First(x => x.Name == name && x.GetParameters().Length == n));
            Emit(c, Ldarg_0, Ldarg, i + 1, Stfld, f);
            Emit(get.GetILGenerator(), Ldarg_0, Ldfld, f, Ret);
            // Each Append returns the builder, which keeps it on the stack. For names a and b the
            // text is "{ a = ", the value, ", b = ", the value, and finally " }"; with no fields
            // it is "{ }".
            Emit(ts, Ldstr, (i == 0 ? "{ " : ", ") + names[i] + " = ", Callvirt, appendStr, Ldarg_0, Ldfld, f, Box, gp[i],
                Callvirt, sb.GetMethod("Append", new[] { typeof(object) }));
            // Any field whose default comparer reports unequal jumps to no.
            Emit(eq, Call, def, Ldarg_0, Ldfld, f, Ldloc, other, Ldfld, f, Callvirt, m("Equals", 2), Brfalse, no);
            Emit(hc, Ldc_I4, -1521134295, Mul, Call, def, Ldarg_0, Ldfld, f, Callvirt, m("GetHashCode", 1), Add);
        }
        Emit(c, Ret);
        Emit(ts, Ldstr, gp.Length == 0 ? "{ }" : " }", Callvirt, appendStr, Callvirt, typeof(object).GetMethod("ToString"), Ret);
        Emit(eq, Ldc_I4_1, Ret);
        // Falling through after all fields returns true; the no label returns false.
        eq.MarkLabel(no);
        Emit(eq, Ldc_I4_0, Ret);
        Emit(hc, Ret);
        // Finishes the type once every body has been emitted.
        tb.CreateType();
        return ctor;
    }

    // Out of the lookup table.
    METHSYM NewGenMethod(AGGSYM agg, TypeArray pars, TYPESYM ret, string name = ".ctor")
    {
        METHSYM m = symmgr.CreateGlobalSym(SYMKIND.METHSYM, null, agg) as METHSYM;
        m.Name = name;
        m.Access = ACCESS.PUBLIC;
        m.ParameterTypes = pars;
        m.ReturnTypeSym = ret;
        m.TypeVariables = BSYMMGR.EmptyTypeArray;
        return m;
    }

    /// <summary>
    /// The first from clause supplies the initial source and the single range variable the body
    /// starts with.
    /// </summary>
    EXPR BindQuery(QUERYEXPRNODE q) =>
        BindQueryBody(q.QueryBodyNode, QuerySource(q.FromNode, BindRValue(q.FromNode.ExpressionNode)), new List<string> { q.FromNode.ParameterNode.NameNode.Name });

    // The source of a range variable: e, or e.Cast<T>() when its type T is written.
    EXPR QuerySource(FROMCLAUSENODE f, EXPR e)
    {
        // from T x in e becomes e.Cast<T>(); an untyped range variable uses e as it is.
        if (f.ParameterNode.TypeNode == null) return e;
        TYPESYM t = BindType(f.ParameterNode.TypeNode);
        return t == null ? NewError(f) : BindQueryCall(f, e, "Cast", symmgr.AllocParams(new[] { t }));
    }

    // A range variable in a clause's lambda: its parameter, or a property of its transparent parameter.
    EXPR BindRangeVar(BASENODE tree, LOCVARSYM local)
    {
        LOCVARSYM t;
        // A range variable not in rangeVars is a lambda parameter used directly. One mapped to a
        // transparent parameter is read as that parameter's property of the same name, and a
        // failed property lookup binds as an error.
        return !rangeVars.TryGetValue(local, out t) ? NewLocal(tree, local) : BindPatternProperty(tree, NewLocal(tree, t), local.Name) ?? NewError(tree);
    }

    EXPR BindQueryBody(BASENODE body, EXPR src, List<string> vars)
    {
        // Clauses are processed in order, each wrapping src in one more call. vars holds the range
        // variables in scope after the previous clause.
        BASENODE[] cs = TypeBind.Nodes(body).ToArray();
        for (int i = 0; i < cs.Length; i++)
        {
            BASENODE c = cs[i];
            // v is the list before this clause. tuple replaces vars with v plus the new variable,
            // for the clauses that follow.
            List<string> v = vars;
            Func<BASENODE, Func<EXPR>> val = n => () => BindRValue(n);
            // A clause lambda's first parameter group is the current range variables, which form
            // one transparent parameter when there are several. next, when given, adds a second
            // plain parameter, such as the new variable of SelectMany or Join.
            Func<List<string>, string, Func<EXPR>, EXPR> lam = (ps, next, fn) =>
            {
                AnonMethInfo u = new AnonMethInfo { BodyFn = fn, Pars = new List<string[]> { ps.ToArray() } };
                if (next != null) u.Pars.Add(new[] { next });
                return NewAnon(c, u);
            };
            Func<string, BASENODE, Func<EXPR>> tuple = (name, last) =>
            {
                // Builds the anonymous object that carries all variables forward. The new variable
                // is bound from last for let; every other variable, including a from or join
                // variable without last, is read through BindRangeVar. For let y = x * 2 with vars
                // [x], the result is new { x, y = x * 2 }.
                List<string> all = vars = v.Concat(new[] { name }).ToList();
                if (v.Contains(name)) Compiler.Error(c, CSCERRID.ERR_QueryDuplicateRangeVariable, new ErrArg(name));
                return () => NewAnonObject(c, all, all.Select(n => n == name && last != null ? BindRValue(last) : BindRangeVar(c, LookupLocal(n))).ToList());
            };
            // a select right after a from or join is its result selector (++i skips it)
            Func<string, Func<EXPR>> res = z => { Func<EXPR> t = tuple(z, null); return cs.ElementAtOrDefault(i + 1) is SELECTCLAUSENODE q && ++i > 0 ? val(q.LambdaExpressionNode.ExpressionNode) : t; };
            // True when the lambda is just the name of the only range variable, as in select x
            // after from x.
            Func<LAMBDAEXPRNODE, bool> same = l => v.Count == 1 && (l.ExpressionNode as NAMENODE)?.Name == v[0];
            switch (c)
            {
                case FROMCLAUSENODE2 f:
                    string y = f.ParameterNode.NameNode.Name;
                    // A later from y in e2 becomes SelectMany(x => e2, (x, y) => result). The
                    // result is the following select, or else a tuple of both variables.
                    src = BindQueryCall(c, src, "SelectMany", null, lam(v, null, () => QuerySource(f, BindRValue(f.ExpressionNode))), lam(v, y, res(y)));
                    break;
                case LETCLAUSENODE l:
                    // let y = e becomes Select(x => new { x, y = e }).
                    src = BindQueryCall(c, src, "Select", null, lam(v, null, tuple(l.NameNode.Name, l.ExpressionNode)));
                    break;
                case WHERECLAUSENODE w:
                    src = BindQueryCall(c, src, "Where", null, lam(v, null, val(w.LambdaExpressionNode.ExpressionNode)));
                    break;
                case JOINCLAUSENODE j:
                    string z = (j.IntoNameNode ?? j.InNode.ParameterNode.NameNode).Name;
                    // join becomes Join(inner, outer key, inner key, (x, y) => result). With into
                    // it becomes GroupJoin, and the result lambda takes the into name instead of
                    // the inner variable.
                    src = BindQueryCall(c, src, j.IsJoinIntoClause ? "GroupJoin" : "Join", null, QuerySource(j.InNode, BindRValue(j.InNode.ExpressionNode)),
                        lam(v, null, val(j.EqualLeftLambdaExpressionNode.ExpressionNode)),
                        lam(new List<string> { j.InNode.ParameterNode.NameNode.Name }, null, val(j.EqualRightLambdaExpressionNode.ExpressionNode)), lam(v, z, res(z)));
                    break;
                case ORDERBYCLAUSENODE o:
                    // The first ordering is OrderBy and later ones ThenBy, each with Descending
                    // appended when written. The loop stops at the first error.
                    for (ORDERBYCLAUSENODE.Ordering k = o.FirstOrdering; k != null && src.IsOK; k = k.Next)
                        src = BindQueryCall(c, src, (k == o.FirstOrdering ? "OrderBy" : "ThenBy") + (k.ByDescending ? "Descending" : ""), null, lam(v, null, val(k.LambdaExpressionNode.ExpressionNode)));
                    break;
                case SELECTCLAUSENODE s:
                    // A select that only returns the sole range variable adds nothing and is
                    // dropped. The exception is the body's first clause, where from x in e select
                    // x still needs e.Select(x => x).
                    if (i == 0 || !same(s.LambdaExpressionNode)) src = BindQueryCall(c, src, "Select", null, lam(v, null, val(s.LambdaExpressionNode.ExpressionNode)));
                    break;
                case GROUPCLAUSENODE g:
                    // group e by k becomes GroupBy(x => k) when the element is the sole range
                    // variable itself, else GroupBy(x => k, x => e). Take keeps one or both
                    // lambdas.
                    src = BindQueryCall(c, src, "GroupBy", null, new[] { lam(v, null, val(g.ByExpressionNode.ExpressionNode)), lam(v, null, val(g.ElementExpressionNode.ExpressionNode)) }.Take(same(g.ElementExpressionNode) ? 1 : 2).ToArray());
                    break;
                case QUERYCONTINUATIONNODE k:
                    // into k ends this body. The rest continues on the new source, with k as the
                    // only range variable.
                    return BindQueryBody(k.QueryBodyNode, src, new List<string> { k.NameNode.Name });
            }
            // Stops at the first failing clause, so later clauses are not bound against an error.
            if (!src.IsOK) return src;
        }
        return src;
    }
}
}
