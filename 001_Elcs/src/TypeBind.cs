using System;
using System.Collections.Generic;

namespace Elcs {
// Binds type and namespace names (SSCLI TypeBind). The context is where the name is written: a METHSYM (its type
// variables, then its declaration), an AGGDECLSYM or an NSDECLSYM; the search goes outward from there. Names
// bind to an NSAIDSYM (namespace) or a TYPESYM (AGGTYPESYM, TYVARSYM); errors are reported when report is set.
internal static class TypeBind
{
    internal static TYPESYM BindType(COMPILER c, TYPEBASENODE node, PARENTSYM context, bool allowVoid = false)
    {
        BSYMMGR sm = c.MainSymbolManager;
        TYPESYM t;
        switch (node.Kind)
        {
            case NODEKIND.PREDEFINEDTYPE:
                PREDEFTYPE pt = (node as PREDEFINEDTYPENODE).Type;
                if (pt != PREDEFTYPE.VOID && pt != PREDEFTYPE.UNDEFINED) return c.GetReqPredefType(pt, false);
                if (!allowVoid) c.Error(node, CSCERRID.ERR_NoVoidHere);
                return allowVoid ? sm.GetVoid() : null;
            case NODEKIND.NAMEDTYPE:
                return BindTypeName(c, (node as NAMEDTYPENODE).NameNode, context);
            case NODEKIND.ARRAYTYPE:
                ARRAYTYPENODE arr = node as ARRAYTYPENODE;
                t = BindType(c, arr.ElementTypeNode, context);
                return t == null ? null : sm.GetArray(t, Math.Max(1, arr.Dimensions));
            case NODEKIND.POINTERTYPE:
                t = BindType(c, (node as POINTERTYPENODE).ElementTypeNode, context, true);
                return t == null ? null : sm.GetPtrType(t);
            case NODEKIND.NULLABLETYPE:
                t = BindType(c, (node as NULLABLETYPENODE).ElementTypeNode, context);
                return t == null ? null : sm.GetNubType(t);
            default:
                TYPEWITHATTRNODE wa = node as TYPEWITHATTRNODE;
                return wa != null ? BindType(c, wa.TypeBaseNode, context, allowVoid) : null;
        }
    }

    // A name that must denote a type (CS0118 for a namespace).
    internal static TYPESYM BindTypeName(COMPILER c, BASENODE name, PARENTSYM context)
    {
        SYM sym = BindName(c, name, context, true);
        if (sym == null || sym is TYPESYM) return sym as TYPESYM;
        c.Error(name, CSCERRID.ERR_BadSKknown, new ErrArg(sym), new ErrArg(ResNo.CSCSTR_SK_NAMESPACE), new ErrArg(ResNo.CSCSTR_SK_CLASS));
        return null;
    }

    internal static SYM BindName(COMPILER c, BASENODE node, PARENTSYM context, bool report)
    {
        BINOPNODE dot = node.AsDOT;
        if (dot != null)
        {
            if (dot.Operand1.Kind == NODEKIND.ALIASNAME)   // global::N
            {
                SYM root = c.MainSymbolManager.GetRootNsAid(BSYMMGR.kaidGlobal);
                return BindRightName(c, root, dot.Operand2 as NAMENODE, context, report);
            }
            SYM left = BindName(c, dot.Operand1, context, report);
            return left == null ? null : BindRightName(c, left, dot.Operand2 as NAMENODE, context, report);
        }
        NAMENODE nm = node as NAMENODE;
        if (nm == null) return null;
        TypeArray args = BindTypeArgs(c, nm, context);
        if (args == null) return null;
        SYM sym = SearchSingleName(c, nm.Name, args.Count, context, null);
        if (sym == null)
        {
            if (report) c.Error(node, CSCERRID.ERR_SingleTypeNameNotFound, new ErrArg(nm.Name));
            return null;
        }
        return Instantiate(c, sym, args, null);
    }

    // Name right of a dot whose left side bound to a namespace or type.
    internal static SYM BindRightName(COMPILER c, SYM left, NAMENODE nm, PARENTSYM context, bool report)
    {
        if (nm == null) return null;
        TypeArray args = BindTypeArgs(c, nm, context);
        if (args == null) return null;
        SYM sym = SearchInSym(c, left, nm.Name, args.Count);
        if (sym == null)
        {
            if (report)
            {
                if (left is NSAIDSYM) c.Error(nm, CSCERRID.ERR_DottedTypeNameNotFoundInNS, new ErrArg(nm.Name), new ErrArg(left));
                else c.Error(nm, CSCERRID.ERR_DottedTypeNameNotFoundInAgg, new ErrArg(nm.Name), new ErrArg(left));
            }
            return null;
        }
        return Instantiate(c, sym, args, left as AGGTYPESYM);
    }

    // A type or namespace named name in a namespace (NSAIDSYM) or type (AGGTYPESYM, nested types), or null.
    internal static SYM SearchInSym(COMPILER c, SYM left, string name, int arity)
    {
        NSAIDSYM nsa = left as NSAIDSYM;
        if (nsa != null) return SearchNamespace(c, nsa.NamespaceSym, nsa.AssemblyID, name, arity);
        AGGTYPESYM ats = left as AGGTYPESYM;
        return ats != null ? SearchNested(c, ats.GetAggregate(), name, arity) : null;
    }

    internal static SYM SearchNamespace(COMPILER c, NSSYM ns, int aid, string name, int arity)
    {
        for (SYM s = c.LookupInBagAid(name, ns, arity, aid, SYMBMASK.AGGSYM | SYMBMASK.NSSYM); s != null; s = c.LookupNextInAid(s, aid, SYMBMASK.AGGSYM | SYMBMASK.NSSYM))
        {
            if (s is NSSYM) { if (arity == 0) return c.MainSymbolManager.GetNsAid(s as NSSYM, aid); }
            else if (Arity(s as AGGSYM) == arity) return s;
        }
        return null;
    }

    // Nested types of agg and of its base classes.
    static SYM SearchNested(COMPILER c, AGGSYM agg, string name, int arity)
    {
        for (; agg != null; agg = agg.GetBaseAgg())
        {
            c.EnsureState(agg, AggStateEnum.Inheritance);
            for (SYM s = c.MainSymbolManager.LookupAggMember(name, agg, SYMBMASK.AGGSYM); s != null; s = s.NextSameNameSym)
                if (s is AGGSYM && Arity(s as AGGSYM) == arity) return s;
        }
        return null;
    }

    static int Arity(AGGSYM agg) => TypeArray.Size(agg.TypeVariables);

    // Searches outward from context; skipUsings: the namespace declaration whose using directives are being bound.
    internal static SYM SearchSingleName(COMPILER c, string name, int arity, PARENTSYM context, NSDECLSYM skipUsings)
    {
        for (SYM ctx = context; ctx != null;)
        {
            SYM found = null;
            switch (ctx)
            {
                case METHSYM meth:
                    if (arity == 0) found = FindTypeVariable(meth.TypeVariables, name);
                    ctx = meth.ContainingAggDeclSym ?? (SYM)meth.ClassSym?.FirstDeclSym;
                    break;
                case AGGSYM agg:
                    ctx = agg.FirstDeclSym;
                    continue;
                case AGGDECLSYM ad:
                    if (arity == 0) found = FindTypeVariable(ad.AggSym.TypeVariables, name);
                    found = found ?? SearchNested(c, ad.AggSym, name, arity);
                    ctx = ad.ParentDeclSym;
                    break;
                case NSDECLSYM nd:
                    found = SearchNamespace(c, nd.NamespaceSym, BSYMMGR.kaidGlobal, name, arity);
                    if (found == null && nd != skipUsings) found = SearchUsings(c, nd, name, arity);
                    ctx = nd.ParentDeclSym;
                    break;
                default:
                    ctx = null;
                    break;
            }
            if (found != null) return found;
        }
        return null;
    }

    static TYVARSYM FindTypeVariable(TypeArray vars, string name)
    {
        for (int i = 0; i < TypeArray.Size(vars); i++) if (vars[i].Name == name) return vars[i] as TYVARSYM;
        return null;
    }

    // Using aliases, then the types (not namespaces) of the namespaces named by using directives.
    static SYM SearchUsings(COMPILER c, NSDECLSYM nd, string name, int arity)
    {
        BindUsings(c, nd);
        BASENODE aliasName;
        if (arity == 0 && nd.UsingAliasNodes.TryGetValue(name, out aliasName))
            return BindName(c, aliasName, nd.ParentDeclSym ?? (PARENTSYM)nd, true) ?? c.MainSymbolManager.GetErrorSym();
        foreach (NSAIDSYM ns in nd.UsingNamespaces)
        {
            SYM s = SearchNamespace(c, ns.NamespaceSym, ns.AssemblyID, name, arity);
            if (s is AGGSYM) return s;
        }
        return null;
    }

    static void BindUsings(COMPILER c, NSDECLSYM nd)
    {
        if (nd.UsingNamespaces != null) return;
        nd.UsingNamespaces = new List<NSAIDSYM>();
        nd.UsingAliasNodes = new Dictionary<string, BASENODE>();
        NAMESPACENODE ns = nd.ParseTreeNode as NAMESPACENODE;
        if (ns == null) return;
        foreach (BASENODE n in FUNCBREC.ListOrChain(ns.UsingNode))
        {
            USINGNODE u = n as USINGNODE;
            if (u == null || u.NameNode == null) continue;
            if (u.AliasNode != null) { nd.UsingAliasNodes[u.AliasNode.Name] = u.NameNode; continue; }
            SYM sym = BindUsingName(c, u.NameNode, nd);
            if (sym is NSAIDSYM) nd.UsingNamespaces.Add(sym as NSAIDSYM);
            else if (sym != null) c.Error(u.NameNode, CSCERRID.ERR_BadSKknown, new ErrArg(sym), new ErrArg(ResNo.CSCSTR_SK_CLASS), new ErrArg(ResNo.CSCSTR_SK_NAMESPACE));
        }
    }

    // A using directive's name, bound without the using directives of its own declaration.
    static SYM BindUsingName(COMPILER c, BASENODE node, NSDECLSYM nd)
    {
        BINOPNODE dot = node.AsDOT;
        if (dot != null && dot.Operand1.Kind != NODEKIND.ALIASNAME)
        {
            SYM left = BindUsingName(c, dot.Operand1, nd);
            return left == null ? null : BindRightName(c, left, dot.Operand2 as NAMENODE, nd, true);
        }
        NAMENODE nm = node as NAMENODE;
        if (dot != null || nm == null || nm.Kind == NODEKIND.GENERICNAME) return BindName(c, node, nd, true);
        SYM sym = SearchSingleName(c, nm.Name, 0, nd, nd);
        if (sym == null) c.Error(node, CSCERRID.ERR_SingleTypeNameNotFound, new ErrArg(nm.Name));
        return sym == null ? null : Instantiate(c, sym, BSYMMGR.EmptyTypeArray, null);
    }

    // The type arguments of a generic name (empty for a plain name); null after an error.
    static TypeArray BindTypeArgs(COMPILER c, NAMENODE nm, PARENTSYM context)
    {
        GENERICNAMENODE g = nm as GENERICNAMENODE;
        if (g == null || g.ParametersNode == null) return BSYMMGR.EmptyTypeArray;
        List<TYPESYM> types = new List<TYPESYM>();
        foreach (BASENODE p in FUNCBREC.ListItems(g.ParametersNode))
        {
            TYPESYM t = BindType(c, p as TYPEBASENODE, context);
            if (t == null) return null;
            types.Add(t);
        }
        return c.MainSymbolManager.AllocParams(types);
    }

    // An AGGSYM becomes its type instantiated with args (after the outer type's arguments).
    static SYM Instantiate(COMPILER c, SYM sym, TypeArray args, AGGTYPESYM outer)
    {
        AGGSYM agg = sym as AGGSYM;
        if (agg == null) return sym;
        if (TypeArray.Size(agg.AllTypeVariables) == 0) return agg.GetThisType();
        List<TYPESYM> all = new List<TYPESYM>();
        int outerCount = agg.AllTypeVariables.Count - args.Count;
        for (int i = 0; i < outerCount; i++)
            all.Add(outer != null && i < TypeArray.Size(outer.AllTypeArguments) ? outer.AllTypeArguments[i] : agg.AllTypeVariables[i]);
        all.AddRange(args.List);
        return c.MainSymbolManager.GetInstAgg(agg, c.MainSymbolManager.AllocParams(all));
    }
}
}
