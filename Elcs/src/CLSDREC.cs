/*
 * Declares the types and members found in the parse trees and binds what they inherit.
 * DeclareInputfile walks each file's namespaces and creates aggregate symbols, merging partial
 * parts into one symbol. ResolveInheritance then binds usings, aliases and base lists, resolving a
 * base before the type that uses it. DefineBounds records type-parameter constraints, and
 * CheckForTypeErrors checks signatures. Each phase revisits the aggregates through Aggs and uses
 * AggState to skip work already done, so the phases must run in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elcs
{
    // Declares the types and members of the source files (SSCLI CLSDREC), in the phases COMPILER.CompileAll runs.
    internal partial class CLSDREC
    {
        protected COMPILER compiler;
        internal readonly TypeBind TypeBinder;
        /// <summary>
        /// resolving holds the aggregates whose inheritance is being bound right now; finding one
        /// of them again means a cycle.
        /// </summary>
        readonly HashSet<AGGSYM> resolving = new HashSet<AGGSYM>(), preparing = new HashSet<AGGSYM>(), created = new HashSet<AGGSYM>();

        internal CLSDREC(COMPILER compiler) { this.compiler = compiler; TypeBinder = new TypeBind(compiler); }

        BSYMMGR SymMgr => compiler.MainSymbolManager;
        static SYMBMASK Mask(SYMKIND k) => TypeBind.Mask(k);
        static IEnumerable<BASENODE> Nodes(BASENODE list) => TypeBind.Nodes(list);
        string PredefName(PREDEFNAME pn) => compiler.NameManager.GetPredefinedName(pn);

        #region Modifiers

        const NODEFLAGS ACCESSMODS = NODEFLAGS.MOD_PUBLIC | NODEFLAGS.MOD_PROTECTED | NODEFLAGS.MOD_INTERNAL | NODEFLAGS.MOD_PRIVATE;
        const NODEFLAGS MODMASK = (NODEFLAGS)0x7FFF;
        const NODEFLAGS VIRTUALMODS = NODEFLAGS.MOD_VIRTUAL | NODEFLAGS.MOD_ABSTRACT | NODEFLAGS.MOD_OVERRIDE | NODEFLAGS.MOD_SEALED;
        const NODEFLAGS METHODMODS = NODEFLAGS.MOD_NEW | ACCESSMODS | NODEFLAGS.MOD_STATIC | VIRTUALMODS | NODEFLAGS.MOD_EXTERN | NODEFLAGS.MOD_UNSAFE;

        /// <summary>
        /// modFlags and modNames are parallel arrays: entry i of one names entry i of the other, so
        /// both must keep the same length and order.
        /// </summary>
        static readonly NODEFLAGS[] modFlags = {
            NODEFLAGS.MOD_NEW, NODEFLAGS.MOD_PUBLIC, NODEFLAGS.MOD_PROTECTED, NODEFLAGS.MOD_INTERNAL, NODEFLAGS.MOD_PRIVATE,
            NODEFLAGS.MOD_ABSTRACT, NODEFLAGS.MOD_SEALED, NODEFLAGS.MOD_STATIC, NODEFLAGS.MOD_VIRTUAL, NODEFLAGS.MOD_OVERRIDE,
            NODEFLAGS.MOD_EXTERN, NODEFLAGS.MOD_READONLY, NODEFLAGS.MOD_VOLATILE, NODEFLAGS.MOD_UNSAFE, NODEFLAGS.MOD_PARTIAL };
        static readonly string[] modNames = {
            "new", "public", "protected", "internal", "private", "abstract", "sealed", "static", "virtual", "override",
            "extern", "readonly", "volatile", "unsafe", "partial" };

        // Reports each modifier not allowed (CS0106); the modifiers that remain.
        NODEFLAGS CheckFlags(NODEFLAGS flags, NODEFLAGS allowed, BASENODE errNode)
        {
            // Bits outside MODMASK are dropped here, so they are neither reported nor returned.
            flags &= MODMASK;
            for (int i = 0; i < modFlags.Length; i++)
                if ((flags & modFlags[i] & ~allowed) != 0) compiler.Error(errNode, CSCERRID.ERR_BadMemberFlag, new ErrArg(modNames[i]));
            // The unsafe modifier is an error only when it is allowed here but the /unsafe option
            // is off; a disallowed one was already reported above.
            if ((flags & allowed & NODEFLAGS.MOD_UNSAFE) != 0 && !compiler.OptionManager.Unsafe) compiler.Error(errNode, CSCERRID.ERR_IllegalUnsafe);
            // Disallowed bits are removed, so callers go on as though those modifiers were never
            // written.
            return flags & allowed;
        }

        ACCESS AccessOf(NODEFLAGS flags, ACCESS def, BASENODE errNode)
        {
            switch (flags & ACCESSMODS)
            {
                // No access modifier yields the caller's default: DeclareAggregate passes PRIVATE
                // for nested types and INTERNAL for top-level ones.
                case 0: return def;
                case NODEFLAGS.MOD_PUBLIC: return ACCESS.PUBLIC;
                case NODEFLAGS.MOD_PROTECTED: return ACCESS.PROTECTED;
                case NODEFLAGS.MOD_INTERNAL: return ACCESS.INTERNAL;
                case NODEFLAGS.MOD_PRIVATE: return ACCESS.PRIVATE;
                // protected together with internal is the only combination that is accepted.
                case NODEFLAGS.MOD_PROTECTED | NODEFLAGS.MOD_INTERNAL: return ACCESS.INTERNALPROTECTED;
                default:
                    compiler.Error(errNode, CSCERRID.ERR_BadMemberProtection);
                    // Any other mix, such as public with private, is reported once; it falls back
                    // to PUBLIC when public is among the modifiers, and to the default otherwise.
                    return (flags & NODEFLAGS.MOD_PUBLIC) != 0 ? ACCESS.PUBLIC : def;
            }
        }

        static NODEFLAGS ModsOf(SYM sym)
        {
            BASENODE node = sym.GetParseTree();
            while (node is VARDECLNODE || (node != null && node.Kind == NODEKIND.LIST)) node = node.ParentNode;
            return node == null ? 0 : node.Flags & MODMASK;
        }

        #endregion

        #region Tree and symbol walks

        static IEnumerable<MEMBERNODE> MemberNodes(BASENODE node)
        {
            // A node that is not an AGGREGATENODE, such as a delegate, yields nothing; the walk
            // ends at the first next node that is not a MEMBERNODE.
            for (MEMBERNODE m = (node as AGGREGATENODE)?.MembersNode; m != null; m = m.NextNode as MEMBERNODE) yield return m;
        }

        // The aggregates declared in decl and below it, each at its first declaration, outer before nested.
        static IEnumerable<AGGSYM> Aggs(DECLSYM decl)
        {
            // ToList takes the children at the time the walk reaches decl, so symbols a caller
            // creates while the walk is paused are not visited.
            foreach (DECLSYM d in SymIterator<SYM>.Children<DECLSYM>(decl).ToList())
            {
                // A partial type is yielded once, at its first part, but every part is still
                // searched for nested types.
                if (d is AGGDECLSYM && (d as AGGDECLSYM).IsFirst) yield return (d as AGGDECLSYM).AggSym;
                foreach (AGGSYM a in Aggs(d)) yield return a;
            }
        }

        static IEnumerable<NSDECLSYM> NsDecls(NSDECLSYM decl)
        {
            // Yields decl itself and then its nested namespace declarations, in pre-order.
            yield return decl;
            foreach (NSDECLSYM d in SymIterator<SYM>.Children<NSDECLSYM>(decl).ToList())
                foreach (NSDECLSYM n in NsDecls(d)) yield return n;
        }

        static IEnumerable<AGGDECLSYM> Decls(AGGSYM agg)
        {
            // Follows the NextDeclSym chain, which gives one declaration for each part of a
            // partial type.
            for (AGGDECLSYM d = agg.FirstDeclSym; d != null; d = d.NextDeclSym) yield return d;
        }

        // Fields, methods, properties and events of agg, in declaration order.
        static List<SYM> Members(AGGSYM agg) =>
            SymIterator<SYM>.Children<SYM>(agg).Where(s => s is MEMBVARSYM || s is METHPROPSYM && !(s is METHSYM m && m.IsPartialDef && !m.IsPartialImpl) || s is EVENTSYM).ToList();

        /// <summary>
        /// Only aggregates and delegates have a name here; DeclareAggregate treats null as "not a
        /// type" and skips the node.
        /// </summary>
        static NAMENODE NameNodeOf(BASENODE node)
        {
            switch (node)
            {
                case AGGREGATENODE a: return a.NameNode;
                case DELEGATENODE d: return d.NameNode;
                default: return null;
            }
        }

        // Where errors about sym go: the name of its declaration.
        static BASENODE ErrNode(SYM sym)
        {
            BASENODE node = sym.GetParseTree();
            BASENODE name = null;
            switch (node)
            {
                case METHODNODE m: name = m.NameNode; break;
                case PROPERTYNODE p: name = p.NameNode; break;
                case VARDECLNODE v: name = v.NameNode; break;
                case ENUMMBRNODE e: name = e.NameNode; break;
                default: name = NameNodeOf(node); break;
            }
            // For a dotted name such as I.M, the error goes on the last part, M. With no name at
            // all, it falls back to the whole node.
            return name != null && name.Kind == NODEKIND.DOT ? name.AsDOT.Operand2 : name ?? node;
        }

        #endregion

        #region Declare

        internal void DeclareInputfile(NAMESPACENODE parseTree, INFILESYM infile)
        {
            // The root namespace declaration of a file has no parent declaration.
            infile.RootNsDeclSym = SymMgr.CreateNamespaceDecl(SymMgr.RootNamespaceSym, null, infile, parseTree);
            DeclareNamespace(infile.RootNsDeclSym);
        }

        NSSYM NamespaceOf(BASENODE name, NSSYM parent)
        {
            if (name == null) return parent;
            // A dotted name resolves left to right: for A.B.C, A.B is resolved first and C is then
            // looked up inside it, creating each namespace as needed.
            if (name.Kind == NODEKIND.DOT) return NamespaceOf(name.AsDOT.Operand2, NamespaceOf(name.AsDOT.Operand1, parent));
            return SymMgr.GetNamespace((name as NAMENODE).Name, parent);
        }

        void DeclareNamespace(NSDECLSYM decl)
        {
            NAMESPACENODE node = decl.ParseTreeNode as NAMESPACENODE;
            // Aliases are created before any type is declared. Usings without an alias are skipped
            // here and bound later, in ResolveInheritance.
            foreach (USINGNODE u in Nodes(node.UsingNode).OfType<USINGNODE>())
            {
                if (u.AliasNode == null) continue;
                // A second alias with the same name in the same declaration is reported and left
                // out; the first one stays.
                if (SymMgr.LookupGlobalSymCore(u.AliasNode.Name, decl, Mask(SYMKIND.ALIASSYM)) != null)
                {
                    compiler.Error(u.AliasNode, CSCERRID.ERR_DuplicateAlias, new ErrArg(u.AliasNode.Name));
                    continue;
                }
                ALIASSYM alias = SymMgr.CreateGlobalSym(SYMKIND.ALIASSYM, u.AliasNode.Name, decl) as ALIASSYM;
                alias.ParseTreeNode = u;
                // An alias with no target name is treated as an extern alias.
                alias.IsExtern = u.NameNode == null;
            }
            foreach (ATTRDECLNODE a in Nodes(node.GlobalAttributeNode).OfType<ATTRDECLNODE>())
                DeclareGlobalAttribute(a, decl);
            foreach (BASENODE e in Nodes(node.ElementsNode))
            {
                NAMESPACENODE ns = e as NAMESPACENODE;
                // A nested namespace gets its own declaration under decl and is walked
                // recursively; every other element is handed to DeclareAggregate, which ignores
                // non-types.
                if (ns != null) DeclareNamespace(SymMgr.CreateNamespaceDecl(NamespaceOf(ns.NameNode, decl.NamespaceSym), decl, decl.InputFile, ns));
                else DeclareAggregate(e, decl);
            }
        }

        // [assembly:] and [module:] attributes go to their lists; others are bound (and reported) as unknown.
        void DeclareGlobalAttribute(ATTRDECLNODE node, NSDECLSYM decl)
        {
            GLOBALATTRSYM attr = SymMgr.CreateGlobalSym(SYMKIND.GLOBALATTRSYM, null, decl) as GLOBALATTRSYM;
            attr.ParseTreeNode = node;
            if (node.Target == ATTRTARGET.ASSEMBLY)
            {
                attr.ElementKind = AttributeTargets.Assembly;
                compiler.AddAssemblyAttribute(attr);
            }
            else if (node.Target == ATTRTARGET.MODULE)
            {
                attr.ElementKind = AttributeTargets.Module;
                OUTFILESYM outfile = decl.InputFile.GetOutFileSym();
                // Module attributes are appended at the tail of the output file's list, so they
                // keep source order across files.
                GLOBALATTRSYM last = outfile.AttributesSym;
                while (last?.NextAttributeSym != null) last = last.NextAttributeSym;
                if (last == null) outfile.AttributesSym = attr; else last.NextAttributeSym = attr;
            }
            else
            {
                // The unknown list keeps a head and a tail on the compiler; a null tail means the
                // list is empty, so this attribute becomes the head.
                if (compiler.LastUnknownGlobalAttributes == null) compiler.UnknownGlobalAttributes = attr;
                else compiler.LastUnknownGlobalAttributes.NextAttributeSym = attr;
                compiler.LastUnknownGlobalAttributes = attr;
            }
        }

        static NAMENODE TypeParamName(BASENODE node)
        {
            if (node is TYPEWITHATTRNODE t) node = t.TypeBaseNode;
            if (node is NAMEDTYPENODE n) node = n.NameNode;
            return node as NAMENODE;
        }

        void DeclareAggregate(BASENODE node, DECLSYM parentDecl)
        {
            AGGREGATENODE aggNode = node as AGGREGATENODE;
            DELEGATENODE delNode = node as DELEGATENODE;
            NAMENODE nameNode = NameNodeOf(node);
            if (nameNode == null) return;
            AggKindEnum kind = node is CLASSNODE ? AggKindEnum.Class : node is STRUCTNODE ? AggKindEnum.Struct : node is INTERFACENODE ? AggKindEnum.Interface :
                node is ENUMNODE ? AggKindEnum.Enum : delNode != null ? AggKindEnum.Delegate : AggKindEnum.Unknown;
            if (kind == AggKindEnum.Unknown) return;
            AGGDECLSYM outerDecl = parentDecl as AGGDECLSYM;
            // bag is the scope searched for clashing names: the enclosing aggregate for a nested
            // type, the namespace otherwise.
            BAGSYM bag = outerDecl != null ? (BAGSYM)outerDecl.AggSym : (parentDecl as NSDECLSYM).NamespaceSym;
            // For example, a top-level enum allows only public and internal, while a nested class
            // also allows private, protected, new, unsafe, abstract, sealed, static and partial.
            NODEFLAGS allowed = NODEFLAGS.MOD_PUBLIC | NODEFLAGS.MOD_INTERNAL | (outerDecl != null ? NODEFLAGS.MOD_PRIVATE | NODEFLAGS.MOD_PROTECTED | NODEFLAGS.MOD_NEW : 0) |
                (kind == AggKindEnum.Enum ? 0 : NODEFLAGS.MOD_UNSAFE) | (kind == AggKindEnum.Class ? NODEFLAGS.MOD_ABSTRACT | NODEFLAGS.MOD_SEALED | NODEFLAGS.MOD_STATIC : 0) |
                (kind == AggKindEnum.Class || kind == AggKindEnum.Struct || kind == AggKindEnum.Interface ? NODEFLAGS.MOD_PARTIAL : 0);
            // private or protected at namespace level get their own error and are stripped, so
            // CheckFlags does not report them a second time.
            NODEFLAGS nsPrivate = outerDecl == null ? node.Flags & (NODEFLAGS.MOD_PRIVATE | NODEFLAGS.MOD_PROTECTED) : 0;
            if (nsPrivate != 0) compiler.Error(nameNode, CSCERRID.ERR_NoNamespacePrivate);
            NODEFLAGS flags = CheckFlags(node.Flags & ~nsPrivate, allowed, nameNode);
            bool partial = (flags & NODEFLAGS.MOD_PARTIAL) != 0;
            List<NAMENODE> typeParams = Nodes(aggNode != null ? aggNode.TypeParametersNode : delNode.TypeParametersNode).Select(TypeParamName).Where(n => n != null).ToList();

            AGGSYM agg = null;
            // Walks every symbol of that name in bag, whether aggregate or namespace.
            for (SYM s = SymMgr.LookupGlobalSymCore(nameNode.Name, bag, Mask(SYMKIND.AGGSYM) | Mask(SYMKIND.NSSYM)); s != null; s = s.NextSameNameSym)
            {
                AGGSYM other = s as AGGSYM;
                // Imported types and types of a different arity never clash, so Foo and Foo<T> can
                // both be declared.
                if (other != null && (!other.IsSource || TypeBind.Arity(other) != typeParams.Count)) continue;
                if (other == null && !(s is NSSYM)) continue;
                bool otherPartial = other != null && (other.FirstDeclSym.ParseTreeNode.Flags & NODEFLAGS.MOD_PARTIAL) != 0;
                // Only two partial parts of the same kind merge; this part then joins the existing
                // symbol.
                if (partial && otherPartial && other.AggKind == kind) { agg = other; break; }
                if (partial && otherPartial) compiler.Error(nameNode, CSCERRID.ERR_PartialTypeKindConflict, new ErrArg(other));
                else if (partial || otherPartial) compiler.Error(nameNode, CSCERRID.ERR_MissingPartial, new ErrArg(other));
                else if (outerDecl != null) compiler.Error(nameNode, CSCERRID.ERR_DuplicateNameInClass, new ErrArg(bag), new ErrArg(nameNode.Name));
                else compiler.Error(nameNode, CSCERRID.ERR_DuplicateNameInNS, new ErrArg(nameNode.Name), new ErrArg(bag));
                // After any clash the declaration stops: no part is added, and its nested types
                // are not declared.
                return;
            }

            ACCESS access = AccessOf(flags, outerDecl != null ? ACCESS.PRIVATE : ACCESS.INTERNAL, nameNode);
            if (agg == null)
            {
                agg = SymMgr.CreateAgg(nameNode.Name, parentDecl);
                agg.AggKind = kind;
                agg.IsSource = agg.HasParseTree = true;
                agg.AggState = AggStateEnum.Declared;
                agg.Access = access;
                DeclareTypeVars(agg, typeParams);
            }
            else
            {
                // A part may set access only when it agrees with an explicit access on the first
                // part; when the first part has none, this part's access is taken.
                if ((flags & ACCESSMODS) != 0 && (agg.FirstDeclSym.ParseTreeNode.Flags & ACCESSMODS) != 0 && access != agg.Access)
                    compiler.Error(nameNode, CSCERRID.ERR_PartialModifierConflict, new ErrArg(agg));
                else if ((flags & ACCESSMODS) != 0) agg.Access = access;
                // Type parameter names must match the existing ones in the same order; a mismatch
                // is reported, but the part is still added.
                if (!typeParams.Select(n => n.Name).SequenceEqual(agg.TypeVariables.List.Select(t => t.Name)))
                    compiler.Error(nameNode, CSCERRID.ERR_PartialWrongTypeParams, new ErrArg(agg));
            }
            // Flags accumulate across parts with |=. Interfaces are always abstract, and static
            // counts as both abstract and sealed.
            agg.IsAbstract |= kind == AggKindEnum.Interface || (flags & (NODEFLAGS.MOD_ABSTRACT | NODEFLAGS.MOD_STATIC)) != 0;
            // Structs, enums and delegates are always sealed.
            agg.IsSealed |= (kind != AggKindEnum.Class && kind != AggKindEnum.Interface) || (flags & (NODEFLAGS.MOD_SEALED | NODEFLAGS.MOD_STATIC)) != 0;
            // Only the first clashing pair is reported.
            if ((flags & NODEFLAGS.MOD_STATIC) != 0 && (flags & NODEFLAGS.MOD_ABSTRACT) != 0)
                compiler.Error(nameNode, CSCERRID.ERR_AbstractSealedStatic, new ErrArg(agg));
            else if ((flags & NODEFLAGS.MOD_STATIC) != 0 && (flags & NODEFLAGS.MOD_SEALED) != 0)
                compiler.Error(nameNode, CSCERRID.ERR_SealedStaticClass, new ErrArg(agg));
            else if ((flags & NODEFLAGS.MOD_ABSTRACT) != 0 && (flags & NODEFLAGS.MOD_SEALED) != 0)
                compiler.Error(nameNode, CSCERRID.ERR_AbstractSealedStatic, new ErrArg(agg));
            if (outerDecl?.AggSym.IsInterface == true) compiler.Error(nameNode, CSCERRID.ERR_InterfacesCannotContainTypes, new ErrArg(agg));

            // Each part gets its own declaration, and its nested types are declared under that
            // declaration.
            AGGDECLSYM decl = SymMgr.CreateAggDecl(agg, parentDecl);
            decl.ParseTreeNode = node;
            foreach (MEMBERNODE m in MemberNodes(node))
                if (m is NESTEDTYPENODE) DeclareAggregate((m as NESTEDTYPENODE).TypeNode, decl);
        }

        void DeclareTypeVars(AGGSYM agg, List<NAMENODE> names)
        {
            AGGSYM outer = agg.ParentSym as AGGSYM;
            // Type variables of enclosing types come first. For Outer<T>.Inner<U>, U gets Index 0
            // and TotalIndex 1, and Inner's AllTypeVariables is [T, U].
            TypeArray outerVars = outer?.AllTypeVariables ?? BSYMMGR.EmptyTypeArray;
            agg.TypeVariables = SymMgr.AllocParams(NewTypeVars(names, agg, outerVars.Count, false));
            agg.AllTypeVariables = SymMgr.AllocParams(outerVars.List.Concat(agg.TypeVariables.List));
        }

        List<TYPESYM> NewTypeVars(List<NAMENODE> names, PARENTSYM owner, int first, bool isMethod)
        {
            List<TYPESYM> vars = new List<TYPESYM>();
            foreach (NAMENODE n in names)
            {
                // Both errors leave the variable in place, so the count and indices stay the same
                // as the written list.
                if (n.Name == owner.Name) compiler.Error(n, CSCERRID.ERR_TypeVariableSameAsParent, new ErrArg(n.Name));
                else if (vars.Any(v => v.Name == n.Name)) compiler.Error(n, CSCERRID.ERR_DuplicateTypeParameter, new ErrArg(n.Name));
                TYVARSYM tv = SymMgr.CreateGlobalSym(SYMKIND.TYVARSYM, n.Name, owner) as TYVARSYM;
                tv.Index = vars.Count;
                tv.TotalIndex = first + vars.Count;
                tv.IsMethodTypeVariable = isMethod;
                // The node is the name's parent when that is a type node, and null otherwise.
                tv.ParseTreeNode = n.ParentNode as TYPEBASENODE;
                vars.Add(tv);
            }
            return vars;
        }

        #endregion

        #region Inheritance

        internal void ResolveInheritance(NSDECLSYM nsDecl)
        {
            // Usings and aliases of every namespace declaration are bound before any base list, so
            // base names that go through them resolve.
            foreach (NSDECLSYM nd in NsDecls(nsDecl))
            {
                TypeBinder.BindUsings(nd);
                foreach (ALIASSYM alias in SymIterator<SYM>.Children<ALIASSYM>(nd)) TypeBinder.BindAlias(alias);
            }
            foreach (AGGSYM agg in Aggs(nsDecl)) ResolveInheritanceRec(agg);
        }

        // Binds the base class and interfaces of agg (and what they need first); false if agg is being resolved
        // already (a cycle).
        internal bool ResolveInheritanceRec(AGGSYM agg)
        {
            // A type that is already resolved is skipped, which also lets a later call from
            // another path return at once.
            if (agg.AggState >= AggStateEnum.Inheritance) return true;
            if (!agg.IsSource)
            {
                compiler.Importer.ResolveInheritance(agg);
                return true;
            }
            // Finding agg still in progress means a cycle; the caller sees false and reports it.
            if (!resolving.Add(agg)) return false;
            // The outer type is resolved first.
            if (agg.ParentSym is AGGSYM) ResolveInheritanceRec(agg.ParentSym as AGGSYM);

            AGGTYPESYM baseType = null;
            List<AGGTYPESYM> ifaces = new List<AGGTYPESYM>();
            // The base lists of all partial parts are combined into one base class and one
            // interface list.
            foreach (AGGDECLSYM decl in Decls(agg))
            {
                BASENODE nameNode = NameNodeOf(decl.ParseTreeNode);
                bool first = true;
                foreach (BASENODE bn in Nodes((decl.ParseTreeNode as AGGREGATENODE)?.BasesNode))
                {
                    // An enum's base list names its underlying type, which EnumUnderlyingType
                    // reads instead.
                    if (agg.IsEnum) break;
                    TYPESYM t = TypeBinder.BindType(bn, decl, agg);
                    AGGTYPESYM ats = t as AGGTYPESYM;
                    // Only the first entry of a part may name a class; isFirst keeps that before
                    // first is cleared.
                    bool isFirst = first;
                    first = false;
                    if (ats == null)
                    {
                        // A type parameter in a base list gets its own error; an error type was
                        // already reported, so it stays silent.
                        if (!t.IsERRORSYM) compiler.Error(bn, t.IsTYVARSYM ? CSCERRID.ERR_DerivingFromATyVar : CSCERRID.ERR_NonInterfaceInInterfaceList, new ErrArg(t));
                        continue;
                    }
                    AGGSYM b = ats.GetAggregate();
                    // A base that is agg itself, or one that is still being resolved, is a cycle.
                    bool cycle = b == agg || !ResolveInheritanceRec(b);
                    // A base nested in a type under resolution is also a cycle, as in 'class A :
                    // A.B'.
                    for (AGGSYM o = b.ParentSym as AGGSYM; o != null && !cycle; o = o.ParentSym as AGGSYM) cycle = resolving.Contains(o);   // nested in itself
                    if (b.IsInterface)
                    {
                        // Only an interface reports an interface cycle; for a class, a cyclic
                        // interface is still added to its list.
                        if (cycle && agg.IsInterface) compiler.Error(nameNode, CSCERRID.ERR_CycleInInterfaceInheritance, new ErrArg(agg), new ErrArg(b));
                        else if (ifaces.Contains(ats)) compiler.Error(bn, CSCERRID.ERR_DuplicateInterfaceInBaseList, new ErrArg(ats));
                        else ifaces.Add(ats);
                    }
                    else if (!isFirst || !agg.IsClass) compiler.Error(bn, CSCERRID.ERR_NonInterfaceInInterfaceList, new ErrArg(ats));
                    else if (cycle) compiler.Error(nameNode, CSCERRID.ERR_CircularBase, new ErrArg(agg), new ErrArg(b));
                    else if (baseType != null && baseType != ats) compiler.Error(nameNode, CSCERRID.ERR_PartialMultipleBases, new ErrArg(agg));
                    else if (b.IsStatic) compiler.Error(bn, CSCERRID.ERR_StaticBaseClass, new ErrArg(agg), new ErrArg(ats));
                    else if (b.IsSealed) compiler.Error(bn, CSCERRID.ERR_CantDeriveFromSealedType, new ErrArg(agg), new ErrArg(ats));
                    else if (new[] { PREDEFTYPE.ARRAY, PREDEFTYPE.DELEGATE, PREDEFTYPE.MULTIDEL, PREDEFTYPE.ENUM, PREDEFTYPE.VALUE }.Any(b.IsPredefAgg))
                        compiler.Error(bn, CSCERRID.ERR_DeriveFromEnumOrValueType, new ErrArg(agg), new ErrArg(ats));
                    else if (agg.IsStatic && !b.IsPredefAgg(PREDEFTYPE.OBJECT))
                        compiler.Error(bn, CSCERRID.ERR_StaticDerivedFromNonObject, new ErrArg(agg), new ErrArg(ats));
                    else baseType = ats;
                }
            }
            switch (agg.AggKind)
            {
                case AggKindEnum.Class:
                    // Only object itself is left without a base class.
                    if (baseType == null && !agg.IsPredefAgg(PREDEFTYPE.OBJECT)) baseType = compiler.GetReqPredefType(PREDEFTYPE.OBJECT, false);
                    break;
                // A struct always gets ValueType; any class named in its list was already
                // rejected, since a struct is not a class.
                case AggKindEnum.Struct: baseType = compiler.GetReqPredefType(PREDEFTYPE.VALUE, false); break;
                case AggKindEnum.Enum:
                    baseType = compiler.GetReqPredefType(PREDEFTYPE.ENUM, false);
                    agg.UnderlyingTypeSym = EnumUnderlyingType(agg);
                    break;
                case AggKindEnum.Delegate: baseType = compiler.GetReqPredefType(PREDEFTYPE.MULTIDEL, false); break;
            }
            // Interface lists are checked after all parts are combined, so a static class is
            // reported once, at its first part.
            if (agg.IsStatic && ifaces.Count > 0) compiler.Error(NameNodeOf(agg.FirstDeclSym.ParseTreeNode), CSCERRID.ERR_StaticClassInterfaceImpl, new ErrArg(agg));
            compiler.SetBaseType(agg, baseType);
            compiler.SetIfaces(agg, new TypeArray(ifaces));
            AGGSYM baseAgg = agg.GetBaseAgg();
            // Being an attribute is inherited: it is true when the base is an attribute type or is
            // Attribute itself.
            agg.IsAttribute = baseAgg != null && (baseAgg.IsAttribute || baseAgg.IsPredefAgg(PREDEFTYPE.ATTRIBUTE));
            // The state is set before agg leaves resolving, so any later lookup finds it already
            // done.
            agg.AggState = AggStateEnum.Inheritance;
            resolving.Remove(agg);
            return true;
        }

        AGGTYPESYM EnumUnderlyingType(AGGSYM agg)
        {
            // Only the first entry of each part counts. The first integral type found wins; for
            // example 'enum E : long' gives long, while 'enum E : double' is reported and falls
            // back to int.
            foreach (AGGDECLSYM decl in Decls(agg))
                foreach (BASENODE bn in Nodes((decl.ParseTreeNode as AGGREGATENODE)?.BasesNode))
                {
                    TYPESYM t = TypeBinder.BindType(bn, decl, agg);
                    PREDEFTYPE pt = t.GetPredefType();
                    if (t.IsNumericType() && pt != PREDEFTYPE.FLOAT && pt != PREDEFTYPE.DOUBLE && pt != PREDEFTYPE.DECIMAL) return t as AGGTYPESYM;
                    if (!t.IsERRORSYM) compiler.Error(bn, CSCERRID.ERR_IntegralTypeExpected);
                    break;
                }
            // Without a valid entry the underlying type is int.
            return compiler.GetReqPredefType(PREDEFTYPE.INT, false);
        }

        #endregion

        #region Bounds

        internal void DefineBounds(NSDECLSYM nsDecl)
        {
            foreach (AGGSYM agg in Aggs(nsDecl))
            {
                // A type that has already reached Bounds is skipped.
                if (agg.AggState >= AggStateEnum.Bounds) continue;
                foreach (AGGDECLSYM decl in Decls(agg))
                {
                    BASENODE node = decl.ParseTreeNode;
                    // Constraint clauses from every part apply to the same type variables and are
                    // resolved once, after all parts.
                    DefineBounds(agg.TypeVariables, node is AGGREGATENODE ? (node as AGGREGATENODE).ConstraintsNode : (node as DELEGATENODE).ConstraintsNode, decl, agg);
                }
                ResolveBounds(agg.TypeVariables);
                agg.AggState = AggStateEnum.Bounds;
            }
        }

        void DefineBounds(TypeArray typeVars, BASENODE constraints, PARENTSYM context, SYM owner)
        {
            foreach (CONSTRAINTNODE c in Nodes(constraints).OfType<CONSTRAINTNODE>())
            {
                // Constraints find their variable by name; an unknown name is reported and the
                // clause is skipped.
                TYVARSYM tv = typeVars.List.FirstOrDefault(t => t.Name == c.NameNode.Name) as TYVARSYM;
                if (tv == null)
                {
                    compiler.Error(c.NameNode, CSCERRID.ERR_TyVarNotFoundInConstraint, new ErrArg(c.NameNode.Name), new ErrArg(owner));
                    continue;
                }
                // A second clause for the same variable, perhaps in another part, is reported but
                // its constraints are still merged in.
                if (tv.SeenWhere) compiler.Error(c.NameNode, CSCERRID.ERR_DuplicateConstraintClause, new ErrArg(tv));
                tv.SeenWhere = true;
                tv.Constraints |= ((c.Flags & NODEFLAGS.CONSTRAINT_REFTYPE) != 0 ? SpecialConstraintEnum.Reference : 0) |
                    ((c.Flags & NODEFLAGS.CONSTRAINT_VALTYPE) != 0 ? SpecialConstraintEnum.Value : 0) | ((c.Flags & NODEFLAGS.CONSTRAINT_NEWABLE) != 0 ? SpecialConstraintEnum.New : 0);
                // The new list starts from the bounds already set, so clauses met again, as from
                // other parts, add to them rather than replace them.
                List<TYPESYM> bounds = new List<TYPESYM>(TypeArray.Size(tv.BoundArray) > 0 ? tv.BoundArray.List : Enumerable.Empty<TYPESYM>());
                foreach (BASENODE b in Nodes(c.BoundsNode).OfType<TYPEBASENODE>())
                {
                    TYPESYM t = TypeBinder.BindType(b, context);
                    if (t.IsERRORSYM) continue;
                    AGGSYM a = t.GetAggregate();
                    // A bound may be a type parameter, an interface or an unsealed class; a struct
                    // or a sealed class is reported.
                    if (bounds.Contains(t)) compiler.Error(b, CSCERRID.ERR_DuplicateBound, new ErrArg(t), new ErrArg(tv));
                    else if (t.IsTYVARSYM || (a != null && (a.IsInterface || (a.IsClass && !a.IsSealed)))) bounds.Add(t);
                    else compiler.Error(b, CSCERRID.ERR_BadBoundType, new ErrArg(t));
                }
                compiler.SetBounds(tv, SymMgr.AllocParams(bounds), false);
            }
            // A variable with no clause gets an empty bound list, so afterwards every BoundArray
            // is non-null.
            foreach (TYVARSYM tv in typeVars.List) if (tv.BoundArray == null) compiler.SetBounds(tv, BSYMMGR.EmptyTypeArray, false);
        }

        void ResolveBounds(TypeArray typeVars, bool inherited = false)
        {
            foreach (TYVARSYM tv in typeVars.List) compiler.ResolveBounds(tv, inherited);
        }

        internal void CheckForTypeErrors(NSDECLSYM nsDecl)
        {
            // Signatures are checked for every aggregate, each at its first part, outer before
            // nested.
            foreach (AGGSYM agg in Aggs(nsDecl)) CheckSignatures(agg);
        }

        #endregion
    }
}
