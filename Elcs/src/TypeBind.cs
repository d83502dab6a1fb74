using System;
using System.Collections.Generic;
using System.Linq;

namespace Elcs
{
    // Binds the type and namespace names of declarations (SSCLI TypeBind); errors are reported at the node.
    internal class TypeBind
    {
        readonly COMPILER compiler;
        NSDECLSYM usingsOff;    // the declaration whose using directives are being bound (they do not see each other)

        bool quiet;             // no errors: a trial lookup

        internal TypeBind(COMPILER compiler) { this.compiler = compiler; }

        void Err(BASENODE node, CSCERRID id, params ErrArg[] args)
        {
            if (!quiet) compiler.Error(node, id, args);
        }

        internal SYM BindQuietly(BASENODE name, PARENTSYM context)
        {
            bool saved = quiet;
            quiet = true;
            try { return BindName(name, context); }
            finally { quiet = saved; }
        }

        BSYMMGR SymMgr => compiler.MainSymbolManager;
        internal static SYMBMASK Mask(SYMKIND k) => (SYMBMASK)(1UL << (int)k);
        static readonly SYMBMASK bagMask = Mask(SYMKIND.AGGSYM) | Mask(SYMKIND.NSSYM);

        // The elements of a LIST (nested to the right) or of a NextNode chain.
        internal static IEnumerable<BASENODE> Nodes(BASENODE list)
        {
            if (list != null && list.Kind != NODEKIND.LIST)
            {
                for (; list != null; list = list.NextNode) yield return list;
                yield break;
            }
            for (; list != null; list = list.Kind == NODEKIND.LIST ? (list as BINOPNODE).Operand2 : null)
                yield return list.Kind == NODEKIND.LIST ? (list as BINOPNODE).Operand1 : list;
        }

        internal static int Arity(AGGSYM agg) => TypeArray.Size(agg.TypeVariables);

        static int Arity(NAMENODE name)
        {
            if (name is GENERICNAMENODE g) return Nodes(g.ParametersNode).Count();
            return name is OPENNAMENODE o ? o.CountOfBlankParameters : 0;
        }

        // A type from its node; an error gives the ERRORSYM. noMembersOf: an aggregate whose nested types are
        // not in scope (its base list is being bound).
        internal TYPESYM BindType(BASENODE node, PARENTSYM context, AGGSYM noMembersOf = null)
        {
            switch (node)
            {
                case PREDEFINEDTYPENODE p:
                    return p.Type == PREDEFTYPE.VOID ? SymMgr.GetVoid() : (TYPESYM)compiler.GetReqPredefType(p.Type, false) ?? SymMgr.GetErrorSym();
                case NAMEDTYPENODE n: return AsType(BindName(n.NameNode, context, noMembersOf), n.NameNode);
                case OPENTYPENODE o: return AsType(BindName(o.NameNode, context, noMembersOf), o.NameNode);
                case ARRAYTYPENODE a: return Derive(BindType(a.ElementTypeNode, context, noMembersOf), t => SymMgr.GetArray(t, Math.Max(1, a.Dimensions)));
                case POINTERTYPENODE p: return Derive(BindType(p.ElementTypeNode, context, noMembersOf), t =>
                {
                    if (!IsUnsafeContext(p)) Err(p, CSCERRID.ERR_UnsafeNeeded);
                    if (IsManaged(t)) Err(p, CSCERRID.ERR_ManagedAddr, new ErrArg(t));
                    return SymMgr.GetPtrType(t);
                });
                case NULLABLETYPENODE n: return Derive(BindType(n.ElementTypeNode, context, noMembersOf), t => SymMgr.GetNubType(t));
                case TYPEWITHATTRNODE t: return BindType(t.TypeBaseNode, context, noMembersOf);
                default: return SymMgr.GetErrorSym();
            }
        }

        static TYPESYM Derive(TYPESYM t, Func<TYPESYM, TYPESYM> make) => t.IsERRORSYM ? t : make(t);

        internal static bool IsUnsafeContext(BASENODE n)
        {
            for (; n != null; n = n.ParentNode)
                if (n.Kind == NODEKIND.UNSAFE || (n is MEMBERNODE || n is AGGREGATENODE || n is DELEGATENODE) && (n.Flags & NODEFLAGS.MOD_UNSAFE) != 0) return true;
            return false;
        }

        // Reference types, type variables, generic structs and structs with such instance fields.
        internal static bool IsManaged(TYPESYM t, HashSet<AGGSYM> seen = null)
        {
            AGGTYPESYM ats = t as AGGTYPESYM;
            if (t is PTRSYM || t.IsVOIDSYM || t.IsEnumType() || t.IsSimpleType()) return false;
            if (ats == null || !ats.IsValueType() || TypeArray.Size(ats.AllTypeArguments) > 0) return true;
            if (!(seen = seen ?? new HashSet<AGGSYM>()).Add(ats.GetAggregate())) return false;
            return SymIterator<SYM>.Children<MEMBVARSYM>(ats.GetAggregate()).Any(f => !f.IsStatic && !f.IsConst && IsManaged(f.TypeSym, seen));
        }

        TYPESYM AsType(SYM sym, BASENODE node)
        {
            if (sym is TYPESYM) return sym as TYPESYM;
            if (sym != null)
                Err(node, CSCERRID.ERR_BadSKknown, new ErrArgNameNode(node), new ErrArg(ResNo.CSCSTR_SK_NAMESPACE), new ErrArg(ResNo.CSCSTR_SK_CLASS));
            return SymMgr.GetErrorSym();
        }

        // A namespace (NSAIDSYM) or type named by node; null after an error.
        internal SYM BindName(BASENODE node, PARENTSYM context, AGGSYM noMembersOf = null)
        {
            if (node.Kind != NODEKIND.DOT) return BindSingle(node as NAMENODE, context, noMembersOf);
            BINOPNODE dot = node.AsDOT;
            SYM left = dot.Operand1.Kind == NODEKIND.ALIASNAME ? BindAliasQualifier(dot.Operand1 as NAMENODE, context) : BindName(dot.Operand1, context, noMembersOf);
            return left == null ? null : BindRight(left, dot.Operand2 as NAMENODE, context);
        }

        SYM BindSingle(NAMENODE name, PARENTSYM context, AGGSYM noMembersOf)
        {
            int arity = Arity(name);
            AGGTYPESYM outer;
            SYM sym = LookupSimple(name.Name, arity, context, noMembersOf, name, out outer);
            if (sym != null) return Finish(sym, name, context, outer);
            if ((sym = LookupSimple(name.Name, -1, context, noMembersOf, name, out outer)) != null) return BadArity(sym, name);
            Err(name, CSCERRID.ERR_SingleTypeNameNotFound, new ErrArg(name.Name));
            return null;
        }

        internal SYM BindRight(SYM left, NAMENODE name, PARENTSYM context)
        {
            AGGTYPESYM outer = null;
            for (int arity = Arity(name); ; arity = -1)
            {
                SYM sym = null;
                if (left is NSAIDSYM nsa) sym = LookupInNs(name.Name, arity, nsa.NamespaceSym, nsa.AssemblyID, false);
                else if (left is AGGTYPESYM ats) sym = LookupInAgg(name.Name, arity, ats, out outer);
                if (sym != null) return arity < 0 ? BadArity(sym, name) : Finish(sym, name, context, outer);
                if (arity < 0) break;
            }
            if (left is NSAIDSYM)
                Err(name, CSCERRID.ERR_DottedTypeNameNotFoundInNS, new ErrArg(name.Name), new ErrArg((left as NSAIDSYM).NamespaceSym));
            else
                Err(name, CSCERRID.ERR_DottedTypeNameNotFoundInAgg, new ErrArg(name.Name), new ErrArg(left));
            return null;
        }

        SYM BadArity(SYM sym, NAMENODE name)
        {
            if (sym is AGGSYM && Arity(sym as AGGSYM) > 0)
                Err(name, CSCERRID.ERR_BadArity, new ErrArg(sym), new ErrArg(SYMKIND.AGGSYM), new ErrArg(Arity(sym as AGGSYM)));
            else
                Err(name, CSCERRID.ERR_HasNoTypeVars, new ErrArg(sym), new ErrArg(sym.Kind));
            return null;
        }

        SYM Finish(SYM sym, NAMENODE name, PARENTSYM context, AGGTYPESYM outer)
        {
            AGGSYM agg = sym as AGGSYM;
            if (agg == null) return sym;
            if (!CheckAccess(agg, context)) Err(name, CSCERRID.ERR_BadAccess, new ErrArg(agg));
            CheckDeprecated(name, agg, context);
            List<TYPESYM> args = new List<TYPESYM>();
            AGGSYM outerAgg = agg.ParentSym as AGGSYM;
            if (outerAgg != null) args.AddRange((outer ?? outerAgg.GetThisType()).AllTypeArguments.List);
            if (name is GENERICNAMENODE g)
                foreach (BASENODE arg in Nodes(g.ParametersNode)) args.Add(BindType(arg, context));
            else if (name is OPENNAMENODE) args.AddRange(agg.TypeVariables.List);
            TypeArray all = SymMgr.AllocParams(args);
            if (name is GENERICNAMENODE) CheckConstraints(name, agg, agg.TypeVariables, all, all, null);
            if (name is GENERICNAMENODE && agg == SymMgr.GetNullable()) return Derive(all[0], SymMgr.GetNubType);   // Nullable<T> is T?
            return SymMgr.GetInstAgg(agg, all);
        }

        // CS0618 (CS0612 without message, CS0619 as error) at a use of an [Obsolete] symbol outside obsolete members.
        internal void CheckDeprecated(BASENODE node, SYM sym, SYM context)
        {
            if (!sym.IsDeprecated) return;
            for (SYM s = context; s != null; s = (s as AGGDECLSYM)?.AggSym ?? (s as METHSYM)?.PropertySym ?? s.ParentSym) if (s.IsDeprecated) return;
            string text = (sym as METHPROPSYM)?.deprecatedMessage ?? (sym as MEMBVARSYM)?.deprecatedMessage ?? (sym as EVENTSYM)?.deprecatedMessage ?? (sym as AGGSYM)?.DeprecatedMessage;
            if (text == null) Err(node, CSCERRID.WRN_DeprecatedSymbol, new ErrArg(sym));
            else Err(node, sym.IsDeprecatedError ? CSCERRID.ERR_DeprecatedSymbolStr : CSCERRID.WRN_DeprecatedSymbolStr, new ErrArg(sym), new ErrArg(text));
        }

        // The last vars.Count of args against the constraints of vars, whose bounds take cls and meth.
        internal void CheckConstraints(BASENODE node, SYM gen, TypeArray vars, TypeArray args, TypeArray cls, TypeArray meth)
        {
            compiler.EnsureState(gen as AGGSYM ?? gen.ParentSym as AGGSYM, AggStateEnum.Bounds);
            for (int i = 0; i < vars.Count; i++)
            {
                TYVARSYM tv = vars[i] as TYVARSYM;
                TYPESYM a = args[args.Count - vars.Count + i];
                TYVARSYM av = a as TYVARSYM;
                AGGSYM agg = a.GetAggregate();
                if (!tv.FResolved() || av?.FResolved() == false || a.IsERRORSYM) continue;
                ErrArg[] ea = { new ErrArg(gen), new ErrArg(tv), new ErrArg(a) };
                if (tv.HasReferenceConstraint() && !a.IsReferenceType()) Err(node, CSCERRID.ERR_RefConstraintNotSatisfied, ea);
                if (tv.HasValueConstraint() && !(av?.IsNonNullableValueType() ?? a.IsValueType() && !a.IsNUBSYM)) Err(node, CSCERRID.ERR_ValConstraintNotSatisfied, ea);
                if (tv.HasNewConstraint() && !(av?.CanNew() ?? a.IsValueType() || agg != null && !agg.IsAbstract && Newable(agg)))
                    Err(node, CSCERRID.ERR_NewConstraintNotSatisfied, ea);
                foreach (TYPESYM b in tv.BoundArray.List)
                {
                    TYPESYM bs = SymMgr.SubstType(b, cls, meth, 0);
                    if (!compiler.IsBaseType(a, bs))
                        Err(node, (CSCERRID)(a.IsNUBSYM ? bs.IsInterfaceType() ? 313 : 312 : av != null ? 314 : a.IsValueType() ? 315 : 311), new ErrArg(gen), new ErrArg(bs), new ErrArg(tv), new ErrArg(a));
                }
            }
        }

        // A public parameterless constructor (a source class whose members are not defined yet gets one).
        bool Newable(AGGSYM agg)
        {
            compiler.EnsureState(agg, AggStateEnum.DefinedMembers);
            var ctors = SymIterator<SYM>.Children<METHSYM>(agg).Where(m => m.IsCtor && !m.IsStatic);
            return agg.IsSource && !ctors.Any() || ctors.Any(m => m.Access == ACCESS.PUBLIC && m.ParameterTypes.Count == 0);
        }

        // arity -1: any arity (and no type variables nor namespaces), to tell "wrong arity" from "not found".
        SYM LookupSimple(string name, int arity, PARENTSYM context, AGGSYM noMembersOf, BASENODE node, out AGGTYPESYM foundIn)
        {
            foundIn = null;
            for (PARENTSYM c = context; c != null;)
            {
                switch (c)
                {
                    case METHSYM m:
                        if (arity == 0 && m.TypeVariables != null)
                            foreach (TYPESYM tv in m.TypeVariables.List) if (tv.Name == name) return tv;
                        c = (PARENTSYM)m.ContainingAggDeclSym ?? m.ClassSym;
                        break;
                    case AGGSYM a:
                        c = a.FirstDeclSym;
                        break;
                    case AGGDECLSYM ad:
                        SYM sym = arity == 0 ? SymMgr.LookupGlobalSymCore(name, ad.AggSym, Mask(SYMKIND.TYVARSYM)) : null;
                        if (sym == null && ad.AggSym != noMembersOf) sym = LookupInAgg(name, arity, ad.AggSym.GetThisType(), out foundIn);
                        if (sym != null) return sym;
                        c = ad.ParentDeclSym;
                        break;
                    case NSDECLSYM nd:
                        if ((sym = LookupInNsDecl(name, arity, nd, node)) != null) return sym;
                        c = nd.ParentDeclSym;
                        break;
                    default:
                        c = c.ParentSym;
                        break;
                }
            }
            return null;
        }

        internal AGGSYM LookupInAgg(string name, int arity, AGGTYPESYM ats, out AGGTYPESYM foundIn)
        {
            for (foundIn = ats; foundIn != null; foundIn = BaseOf(foundIn))
                for (SYM s = SymMgr.LookupGlobalSymCore(name, foundIn.GetAggregate(), Mask(SYMKIND.AGGSYM)); s != null; s = s.NextSameNameSym)
                    if (s.IsAGGSYM && (arity < 0 || Arity(s as AGGSYM) == arity)) return s as AGGSYM;
            return null;
        }

        AGGTYPESYM BaseOf(AGGTYPESYM ats)
        {
            AGGSYM agg = ats.GetAggregate();
            if (agg.AggState < AggStateEnum.Inheritance)
            {
                if (agg.IsSource) compiler.ClsDeclRec.ResolveInheritanceRec(agg);
                else compiler.EnsureState(agg, AggStateEnum.Inheritance);
            }
            return agg.BaseClassSym == null ? null : ats.GetBaseClass();
        }

        SYM LookupInNsDecl(string name, int arity, NSDECLSYM nd, BASENODE node)
        {
            NSSYM stop = (nd.ParentDeclSym as NSDECLSYM)?.NamespaceSym;
            for (NSSYM ns = nd.NamespaceSym; ns != null && ns != stop; ns = ns.ParentSym as NSSYM)
            {
                SYM s = LookupInNs(name, arity, ns, BSYMMGR.kaidGlobal, false);
                if (s != null) return s;
            }
            if (nd == usingsOff) return null;
            ALIASSYM alias = arity == 0 ? SymMgr.LookupGlobalSymCore(name, nd, Mask(SYMKIND.ALIASSYM)) as ALIASSYM : null;
            if (alias != null) return BindAlias(alias);
            SYM found = null;
            foreach (NSAIDSYM u in BindUsings(nd))
            {
                SYM s = LookupInNs(name, arity, u.NamespaceSym, u.AssemblyID, true);
                if (s == null || s == found) continue;
                if (found != null)
                {
                    Err(node, CSCERRID.ERR_AmbigContext, new ErrArg(name), new ErrArg(found), new ErrArg(s));
                    break;
                }
                found = s;
            }
            return found;
        }

        SYM LookupInNs(string name, int arity, NSSYM ns, int aid, bool typesOnly)
        {
            for (SYM s = compiler.LookupInBagAid(name, ns, Math.Max(arity, 0), aid, bagMask); s != null; s = compiler.LookupNextInAid(s, aid, bagMask))
            {
                if (s.IsAGGSYM) { if (arity < 0 || Arity(s as AGGSYM) == arity) return s; }
                else if (!typesOnly && arity == 0) return SymMgr.GetNsAid(s as NSSYM, aid);
            }
            return null;
        }

        SYM BindAliasQualifier(NAMENODE alias, PARENTSYM context)
        {
            if (alias.Name == compiler.NameManager.GetPredefinedName(PREDEFNAME.GLOBAL)) return SymMgr.GetRootNsAid(BSYMMGR.kaidGlobal);
            for (NSDECLSYM nd = DeclOf(context); nd != null; nd = nd.ParentDeclSym as NSDECLSYM)
            {
                ALIASSYM a = SymMgr.LookupGlobalSymCore(alias.Name, nd, Mask(SYMKIND.ALIASSYM)) as ALIASSYM;
                if (a == null) continue;
                SYM sym = BindAlias(a);
                if (sym == null || sym is NSAIDSYM) return sym;
                Err(alias, CSCERRID.ERR_ColColWithTypeAlias, new ErrArg(alias.Name));
                return null;
            }
            Err(alias, CSCERRID.ERR_AliasNotFound, new ErrArg(alias.Name));
            return null;
        }

        internal static NSDECLSYM DeclOf(SYM context)
        {
            while (context != null && !(context is NSDECLSYM))
                context = context is METHPROPSYM m ? (SYM)m.ContainingAggDeclSym ?? m.ParentSym : context is AGGSYM a ? a.FirstDeclSym : context.ParentSym;
            return context as NSDECLSYM;
        }

        // What a using alias or extern alias names; bound once.
        internal SYM BindAlias(ALIASSYM alias)
        {
            if (alias.IsBound) return alias.Sym;
            alias.IsBound = true;
            USINGNODE node = alias.ParseTreeNode as USINGNODE;
            NSDECLSYM nd = alias.ParentSym as NSDECLSYM;
            if (alias.IsExtern)
            {
                EXTERNALIASSYM ea = compiler.LookupGlobalSym(alias.Name, compiler.ExternAliasParentSym, Mask(SYMKIND.EXTERNALIASSYM)) as EXTERNALIASSYM;
                if (ea == null) Err(node.AliasNode, CSCERRID.ERR_BadExternAlias, new ErrArg(alias.Name));
                else alias.Sym = ea.NsAidSym;
                return alias.Sym;
            }
            NSDECLSYM saved = usingsOff;
            usingsOff = nd;
            alias.Sym = BindName(node.NameNode, nd);
            usingsOff = saved;
            return alias.Sym;
        }

        // The namespaces of the using directives of nd; bound once, each as if nd had no using directives.
        internal List<NSAIDSYM> BindUsings(NSDECLSYM nd)
        {
            if (nd.UsingNamespaces != null) return nd.UsingNamespaces;
            nd.UsingNamespaces = new List<NSAIDSYM>();
            NSDECLSYM saved = usingsOff;
            usingsOff = nd;
            foreach (USINGNODE u in Nodes((nd.ParseTreeNode as NAMESPACENODE)?.UsingNode).OfType<USINGNODE>())
            {
                if (u.AliasNode != null) continue;
                SYM sym = BindName(u.NameNode, nd);
                if (sym is NSAIDSYM)
                {
                    if (nd.UsingNamespaces.Contains(sym as NSAIDSYM)) Err(u.NameNode, CSCERRID.WRN_DuplicateUsing, new ErrArgNameNode(u.NameNode));
                    else nd.UsingNamespaces.Add(sym as NSAIDSYM);
                }
                else if (sym != null) Err(u.NameNode, CSCERRID.ERR_BadUsingNamespace, new ErrArg(sym));
            }
            usingsOff = saved;
            return nd.UsingNamespaces;
        }

        internal static AGGSYM ContextAgg(SYM context)
        {
            for (; context != null; context = context.ParentSym)
            {
                if (context is AGGSYM) return context as AGGSYM;
                if (context is AGGDECLSYM) return (context as AGGDECLSYM).AggSym;
                if (context is NSDECLSYM || context is NSSYM) return null;
            }
            return null;
        }

        // Whether sym (and each aggregate it is nested in) can be reached from context.
        internal bool CheckAccess(SYM sym, SYM context)
        {
            AGGSYM from = ContextAgg(context);
            for (SYM s = sym; s != null && !(s is NSSYM); s = s.ParentSym)
            {
                AGGSYM owner = s.ParentSym as AGGSYM;
                bool inside = false, derived = false;
                for (AGGSYM a = from; a != null && owner != null; a = a.ParentSym as AGGSYM)
                {
                    inside |= a == owner;
                    for (AGGSYM b = a; b != null && !derived; b = BaseAgg(b)) derived = b == owner;
                }
                bool sameAssembly = SameAssembly(s);
                switch (s.Access)
                {
                    case ACCESS.PRIVATE: if (!inside) return false; break;
                    case ACCESS.INTERNAL: if (!sameAssembly) return false; break;
                    case ACCESS.PROTECTED: if (!inside && !derived) return false; break;
                    case ACCESS.INTERNALPROTECTED: if (!inside && !derived && !sameAssembly) return false; break;
                }
            }
            return true;
        }

        AGGSYM BaseAgg(AGGSYM agg)
        {
            if (agg.IsSource && agg.AggState < AggStateEnum.Inheritance) compiler.ClsDeclRec.ResolveInheritanceRec(agg);
            return agg.GetBaseAgg();
        }

        static bool SameAssembly(SYM sym)
        {
            AGGSYM agg = sym as AGGSYM ?? sym.ParentSym as AGGSYM;
            while (agg != null && agg.ParentSym is AGGSYM) agg = agg.ParentSym as AGGSYM;
            return agg == null || agg.IsSource || agg.InAlias(BSYMMGR.kaidThisAssembly);
        }
    }
}
