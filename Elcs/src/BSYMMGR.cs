/*
 * Owns the symbols shared by the whole compilation. Symbols are created by kind through
 * reflection, found through a table keyed by name and parent, and linked as children of their
 * parents. Type argument lists and constructed types are interned, so equal types are the same
 * object and can be compared by reference. That is why the substitution methods hand back the
 * original instance when nothing changes. The class also assigns assembly and module ids, finds
 * the predefined types once metadata is loaded, and SYMMGR adds the symbols for output, source,
 * metadata and resource files. Init must run before any other member is used, and Term clears
 * everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Elcs
{
    internal class BSYMMGR
    {
        // Assembly ids: global alias, error assembly, this assembly, unresolved; then assigned ids; then modules.
        internal const int kaidNil = -1, kaidGlobal = 0, kaidThisAssembly = 2, kaidUnresolved = 3;
        internal const int kaidStartAssigning = 4, kaidMinModule = 0x10000000;

        internal static readonly TypeArray EmptyTypeArray = new TypeArray();
        /// <summary>
        /// One cached Type per SYMKIND value, filled in lazily by MakeSym.
        /// </summary>
        static readonly Type[] symTypes = new Type[Enum.GetValues(typeof(SYMKIND)).Length];

        Dictionary<TypeArray, TypeArray> typeArrays;
        SYMTBL globalTable;
        Dictionary<(NSSYM, int), NSAIDSYM> nsAids;
        List<SYM> aidSyms, moduleSyms;
        protected AGGSYM[] predefSyms;

        internal COMPILER Compiler;
        internal CController Controller;
        internal PARENTSYM FileRootSym;             // children: the metadata root, then the output files
        internal OUTFILESYM MetadataFileRootSym;    // children: the referenced metadata files
        internal NSSYM RootNamespaceSym;
        internal BitSet GlobalAssemblyBitset;       // assembly ids searched by the global alias
        internal INFILESYM MsCorLibSym, SystemDllSym, SystemCoreDllSym;

        internal void Init()
        {
            typeArrays = new Dictionary<TypeArray, TypeArray>(new TypeArrayComparer());
            // Registering the shared empty array makes AllocParams return EmptyTypeArray for every
            // empty list.
            typeArrays.Add(EmptyTypeArray, EmptyTypeArray);
            globalTable = new SYMTBL();
            nsAids = new Dictionary<(NSSYM, int), NSAIDSYM>();
            aidSyms = new List<SYM>();
            moduleSyms = new List<SYM>();
            predefSyms = new AGGSYM[(int)PREDEFTYPE.UNDEFINED];
            typeSyms = new Dictionary<(SYM, SYMKIND, object), TYPESYM>();
            GlobalAssemblyBitset = new BitSet();
            FileRootSym = CreateGlobalSym(SYMKIND.SCOPESYM, null, null) as PARENTSYM;
            MetadataFileRootSym = CreateGlobalSym(SYMKIND.OUTFILESYM, null, FileRootSym) as OUTFILESYM;
            // The root namespace has no parent, so it is not in the lookup table; it is put in
            // both the global alias and this assembly's alias.
            RootNamespaceSym = CreateGlobalSym(SYMKIND.NSSYM, "", null) as NSSYM;
            RootNamespaceSym.AddToAlias(kaidGlobal);
            RootNamespaceSym.AddToAlias(kaidThisAssembly);
        }

        internal void Term()
        {
            // After Term, Init must run again before the manager can be used.
            typeArrays = null; typeSyms = null; globalTable = null; nsAids = null; aidSyms = moduleSyms = null; predefSyms = null;
            FileRootSym = null; MetadataFileRootSym = null; RootNamespaceSym = null;
            MsCorLibSym = SystemDllSym = SystemCoreDllSym = null;
        }

        internal static SYM MakeSym(SYMKIND kind)
        {
            // The class is found by the kind's name in this namespace; for example, SYMKIND.AGGSYM
            // gives Elcs.AGGSYM. A kind with no class of that name falls back to SYM, and
            // non-public constructors are allowed.
            Type t = symTypes[(int)kind] ?? (symTypes[(int)kind] = Type.GetType("Elcs." + kind) ?? typeof(SYM));
            SYM sym = (SYM)Activator.CreateInstance(t, true);
            sym.Kind = kind;
            return sym;
        }

        internal SYM NewSym(SYMKIND kind)
        {
            SYM sym = MakeSym(kind);
            // Aggregates and nullable symbols keep a back pointer to the manager; GetThisType
            // needs it.
            if (sym is AGGSYM) ((AGGSYM)sym).SymbolManager = this;
            if (sym is NUBSYM) ((NUBSYM)sym).SymbolManager = this;
            return sym;
        }

        // The last child of parent; a named child goes into the lookup table.
        internal SYM CreateGlobalSym(SYMKIND kind, string name, PARENTSYM parent) => AddGlobalSym(NewSym(kind), name, parent);

        internal SYM AddGlobalSym(SYM sym, string name, PARENTSYM parent)
        {
            // A symbol with no parent is neither a child nor in the table. A child with a null
            // name is a child but cannot be found by name.
            sym.Name = name;
            if (parent != null)
            {
                parent.AddToChildList(sym);
                if (name != null) globalTable.Add(sym);
            }
            return sym;
        }

        internal SYM LookupGlobalSymCore(string name, PARENTSYM parent, SYMBMASK mask) => globalTable.Lookup(name, parent, mask);

        internal SYM LookupAggMember(string name, PARENTSYM agg, SYMBMASK mask) => LookupGlobalSymCore(name, agg, mask);

        internal void AddToGlobalSymList(SYM sym, List<SYM> list) { list.Add(sym); }
        internal void AddToGlobalNameList(string name, List<string> list) { list.Add(name); }

        // Output files get module ids, input files and extern aliases assembly ids.
        internal int AllocateAssemblyID(SYM sym)
        {
            // Ids count up from the start of each range; for example, the first input file gets 4,
            // the second gets 5, and the first output file gets kaidMinModule.
            if (sym is OUTFILESYM) { moduleSyms.Add(sym); return kaidMinModule + moduleSyms.Count - 1; }
            aidSyms.Add(sym);
            return kaidStartAssigning + aidSyms.Count - 1;
        }

        internal SYM GetSymForAid(int aid)
        {
            // The reverse mapping: the fixed ids below kaidStartAssigning give a negative index
            // and so return null.
            int i = aid >= kaidMinModule ? aid - kaidMinModule : aid - kaidStartAssigning;
            List<SYM> list = aid >= kaidMinModule ? moduleSyms : aidSyms;
            return i >= 0 && i < list.Count ? list[i] : null;
        }

        internal NSAIDSYM GetNsAid(NSSYM ns, int aid)
        {
            var key = (ns, aid);
            NSAIDSYM nsa;
            // One NSAIDSYM is created per namespace and assembly id, and later calls return the
            // same object.
            if (!nsAids.TryGetValue(key, out nsa))
            {
                nsa = NewSym(SYMKIND.NSAIDSYM) as NSAIDSYM;
                nsa.ParentSym = ns;     // not a child: namespaces list their members only
                nsa.AssemblyID = aid;
                nsAids.Add(key, nsa);
            }
            return nsa;
        }

        internal NSAIDSYM GetRootNsAid(int aid) => GetNsAid(RootNamespaceSym, aid);

        internal INFILESYM FindInfileSym(string filename)
        {
            // Searches the input files of every output file and of the metadata root, matching
            // either the name or the full path without regard to case.
            for (SYM o = FileRootSym.FirstChildSym; o != null; o = o.NextSym)
                foreach (INFILESYM f in SymIterator<SYM>.Children<INFILESYM>(o as PARENTSYM))
                    if (string.Equals(f.Name, filename, StringComparison.OrdinalIgnoreCase) ||
                        (f.FileInfo != null && string.Equals(f.FileInfo.FullName, filename, StringComparison.OrdinalIgnoreCase)))
                        return f;
            return null;
        }

        internal TypeArray AllocParams(IEnumerable<TYPESYM> types)
        {
            TypeArray ta = new TypeArray(types), found;
            // Interning: a list equal to one seen before returns the earlier TypeArray, so equal
            // arrays are one object.
            if (typeArrays.TryGetValue(ta, out found)) return found;
            typeArrays.Add(ta, ta);
            return ta;
        }

        internal TypeArray AllocParams(TypeArray ta) => ta == null ? EmptyTypeArray : AllocParams(ta.List);

        class TypeArrayComparer : IEqualityComparer<TypeArray>
        {
            /// <summary>
            /// Elements are compared with !=, and the hash uses identity hashes, so two arrays
            /// match only if they hold the same symbol objects; that works because type symbols are
            /// interned too.
            /// </summary>
            public bool Equals(TypeArray a, TypeArray b)
            {
                if (a.Count != b.Count) return false;
                for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
                return true;
            }

            public int GetHashCode(TypeArray a)
            {
                int h = a.Count;
                foreach (TYPESYM t in a.List) h = h * 31 + RuntimeHelpers.GetHashCode(t);
                return h;
            }
        }

        internal static bool FindAts(AGGTYPESYM ats, List<AGGTYPESYM> list) => list.Contains(ats);

        internal static string GetNiceName(AGGSYM agg) => agg != null && agg.IsPredefined ? GetNiceName(agg.PredefinedTypeID) : null;

        internal static string GetNiceName(PREDEFTYPE pt)
        {
            switch (pt)
            {
                case PREDEFTYPE.OBJECT: return "object";
                case PREDEFTYPE.STRING: return "string";
                // Object and string have fixed names. Any other id up to ULONG gets its enum name
                // in lower case, and the rest get null.
                default: return pt <= PREDEFTYPE.ULONG ? pt.ToString().ToLowerInvariant() : null;
            }
        }

        internal AGGSYM GetOptPredefAgg(PREDEFTYPE pt) => predefSyms[(int)pt];
        /// <summary>
        /// Both getters only read the table, so either one returns null for a type that
        /// InitPredefinedTypes did not find.
        /// </summary>
        internal AGGSYM GetReqPredefAgg(PREDEFTYPE pt) => predefSyms[(int)pt];
        internal AGGSYM GetNullable() => GetOptPredefAgg(PREDEFTYPE.G_OPTIONAL);

        internal class UnifyContext
        {
            internal UnifyContext(TypeArray classTypeVariables, TypeArray methodTypeVariables)
            {
            }
        }

        // Finds the predefined types among the declared and imported ones; false if a required one is missing.
        internal bool InitPredefinedTypes()
        {
            bool ok = true;
            // Keeps going after a failure, so every missing required type is reported, not just
            // the first.
            for (PREDEFTYPE pt = 0; pt < PREDEFTYPE.UNDEFINED; pt++)
            {
                AGGSYM agg = FindPredefAgg(PredefType.FullName(pt));
                if (agg != null)
                {
                    agg.IsPredefined = true;
                    agg.PredefinedTypeID = pt;
                    predefSyms[(int)pt] = agg;
                }
                else if (PredefType.IsRequired(pt))
                {
                    ReportMissingPredefTypeError(pt);
                    ok = false;
                }
            }
            return ok;
        }

        // The aggregate of the given metadata name (namespace.Name`arity) visible through the global alias;
        // one of mscorlib wins over the others.
        AGGSYM FindPredefAgg(string fullName)
        {
            string[] parts = fullName.Split('.');
            NSSYM ns = RootNamespaceSym;
            // The metadata name is split on dots, and all parts but the last are walked as
            // namespaces. For example, System.Collections.Generic.List`1 walks System, Collections
            // and Generic, then looks for List with arity 1.
            for (int i = 0; ns != null && i < parts.Length - 1; i++) ns = LookupGlobalSymCore(parts[i], ns, SYMBMASK.NSSYM) as NSSYM;
            if (ns == null) return null;
            // The namespace's types for the global alias are loaded first, so imported types are
            // in the table before the lookup.
            Compiler.Importer.LoadTypesInNsAid(ns, kaidGlobal, null);
            string name = parts[parts.Length - 1];
            int arity = 0, tick = name.IndexOf('`');
            if (tick >= 0) { arity = int.Parse(name.Substring(tick + 1)); name = name.Substring(0, tick); }
            AGGSYM found = null;
            for (SYM s = LookupGlobalSymCore(name, ns, SYMBMASK.AGGSYM); s != null; s = s.NextSameNameSym)
            {
                AGGSYM agg = s as AGGSYM;
                if (agg == null || agg.IsUnresolved || !agg.InAlias(kaidGlobal) || TypeArray.Size(agg.TypeVariables) != arity) continue;
                // Unresolved aggregates, aggregates outside the global alias and those of the
                // wrong arity are skipped. The first remaining match is kept unless a later one
                // comes from the mscorlib file.
                if (found == null || agg.GetInputFile() == MsCorLibSym) found = agg;
            }
            return found;
        }

        // Nothing beyond what InitPredefinedTypes sets up is needed.
        internal void InitAuxiliaryTypes() { }

        internal void ReportMissingPredefTypeError(PREDEFTYPE pt)
        {
            Compiler.Error(CSCERRID.ERR_PredefinedTypeNotFound, new ErrArg(PredefType.FullName(pt)));
        }

        // Constructed types are shared: one symbol per kind, parent (the element, base or aggregate) and extra.
        Dictionary<(SYM, SYMKIND, object), TYPESYM> typeSyms;

        TYPESYM GetTypeSym(SYMKIND kind, SYM parent, object extra, Action<TYPESYM> init)
        {
            // extra is compared by value, so a boxed rank or flag matches an equal one. Type
            // argument lists are interned before use, so equal lists give the same key.
            var key = (parent, kind, extra);
            TYPESYM t;
            if (typeSyms.TryGetValue(key, out t)) return t;
            t = (TYPESYM)NewSym(kind);
            t.ParentSym = parent as PARENTSYM;
            // The symbol is registered before init runs, so a lookup of the same key during init
            // returns this symbol and does not build a second one.
            typeSyms.Add(key, t);
            if (init != null) init(t);
            return t;
        }

        // The aggregate instantiated with typeArgs (all its type arguments, the outer types' first).
        internal AGGTYPESYM GetInstAgg(AGGSYM agg, TypeArray typeArgs)
        {
            typeArgs = AllocParams(typeArgs);
            return GetTypeSym(SYMKIND.AGGTYPESYM, agg, typeArgs, t =>
            {
                AGGTYPESYM ats = (AGGTYPESYM)t;
                // The leading arguments belong to the outer types. For example, for
                // Outer<T>.Inner<U> with arguments [int, string], outer is 1, TypeArguments is
                // [string], and OuterTypeSym is Outer<int>.
                int outer = typeArgs.Count - TypeArray.Size(agg.TypeVariables);
                ats.Name = agg.Name;
                ats.AllTypeArguments = typeArgs;
                ats.TypeArguments = AllocParams(typeArgs.List.GetRange(outer, typeArgs.Count - outer));
                AGGSYM outerAgg = agg.ParentSym as AGGSYM;
                if (outerAgg != null) ats.OuterTypeSym = GetInstAgg(outerAgg, AllocParams(typeArgs.List.GetRange(0, outer)));
                // A non-generic imported aggregate takes its runtime type directly.
                if (typeArgs.Count == 0 && !agg.IsSource) ats.SetSystemType(agg.Type, false);
            }) as AGGTYPESYM;
        }

        internal ARRAYSYM GetArray(TYPESYM elem, int rank) => GetTypeSym(SYMKIND.ARRAYSYM, elem, rank, t => ((ARRAYSYM)t).Rank = rank) as ARRAYSYM;
        internal PTRSYM GetPtrType(TYPESYM baseType) => GetTypeSym(SYMKIND.PTRSYM, baseType, null, null) as PTRSYM;
        internal NUBSYM GetNubType(TYPESYM baseType) => GetTypeSym(SYMKIND.NUBSYM, baseType, null, null) as NUBSYM;
        internal PINNEDSYM GetPinnedType(TYPESYM baseType) => GetTypeSym(SYMKIND.PINNEDSYM, baseType, null, null) as PINNEDSYM;

        /// <summary>
        /// The out flag is part of the key, so ref and out forms of one type are separate symbols.
        /// </summary>
        internal PARAMMODSYM GetParamModifier(TYPESYM paramType, bool isOut) => GetTypeSym(SYMKIND.PARAMMODSYM, paramType, isOut, t =>
        {
            ((PARAMMODSYM)t).IsOut = isOut;
            ((PARAMMODSYM)t).IsRef = !isOut;
        }) as PARAMMODSYM;

        // A type named name (with type arguments) that could not be found in parent; without a parent, the error type.
        internal ERRORSYM GetErrorSym(PARENTSYM parent, string name, TypeArray typeArgs)
        {
            typeArgs = AllocParams(typeArgs);
            // The name and argument list are part of the key, so each distinct missing name gets
            // its own error symbol.
            return GetTypeSym(SYMKIND.ERRORSYM, parent, (name, typeArgs), t =>
            {
                ((ERRORSYM)t).ErrorName = name;
                ((ERRORSYM)t).TypeArguments = typeArgs;
            }) as ERRORSYM;
        }

        internal ERRORSYM GetErrorSym() => GetErrorSym(null, null, null);

        internal VOIDSYM GetVoid() => GetTypeSym(SYMKIND.VOIDSYM, null, null, null) as VOIDSYM;
        internal NULLSYM GetNullType() => GetTypeSym(SYMKIND.NULLSYM, null, null, null) as NULLSYM;
        internal METHGRPSYM GetMethGrpType() => GetTypeSym(SYMKIND.METHGRPSYM, null, null, null) as METHGRPSYM;

        // Interfaces and, for each, its own interfaces after it (substituted), each once.
        internal TypeArray BuildIfacesAll(AGGSYM agg, List<AGGTYPESYM> ifaces, UnifyContext unifyContext)
        {
            List<TYPESYM> all = new List<TYPESYM>();
            foreach (AGGTYPESYM iface in ifaces)
            {
                // Keeps the first occurrence of each interface, in order. An interface's own full
                // list is read only after it reaches the Inheritance state.
                if (iface == null || all.Contains(iface)) continue;
                all.Add(iface);
                if (iface.GetAggregate().AllInterfaces == null) Compiler.EnsureState(iface.GetAggregate(), AggStateEnum.Inheritance);
                foreach (TYPESYM t in iface.GetIfacesAll().List) if (!all.Contains(t)) all.Add(t);
            }
            return AllocParams(all);
        }

        internal TYPESYM SubstType(TYPESYM type, SubstContext context) =>
            context == null || context.FNop() ? type : SubstType(type, context.ClassTypes, context.MethodTypes, context.Flags);

        internal TYPESYM SubstType(TYPESYM type, AGGTYPESYM ats, TypeArray methodTypeArgs = null) =>
            SubstType(type, ats?.AllTypeArguments, methodTypeArgs, SubstTypeFlagsEnum.NormNone);

        // Replaces the class type variables (by TotalIndex) and method type variables (by Index).
        internal TYPESYM SubstType(TYPESYM type, TypeArray classTypeArgs, TypeArray methodTypeArgs, SubstTypeFlagsEnum flags)
        {
            // With no arguments to substitute, the type is returned as it is.
            if (type == null || (TypeArray.Size(classTypeArgs) == 0 && TypeArray.Size(methodTypeArgs) == 0)) return type;
            switch (type.Kind)
            {
                case SYMKIND.AGGTYPESYM:
                    AGGTYPESYM ats = (AGGTYPESYM)type;
                    if (ats.AllTypeArguments.Count == 0) return ats;
                    TypeArray args = SubstTypeArray(ats.AllTypeArguments, classTypeArgs, methodTypeArgs, flags);
                    // SubstTypeArray returns the same instance when nothing changed, so a
                    // reference test is enough to reuse the original type.
                    return args == ats.AllTypeArguments ? ats : GetInstAgg(ats.GetAggregate(), args);
                case SYMKIND.TYVARSYM:
                    TYVARSYM tv = (TYVARSYM)type;
                    TypeArray ta = tv.IsMethodTypeVariable ? methodTypeArgs : classTypeArgs;
                    // Method type variables are indexed by Index and class type variables by
                    // TotalIndex, which counts the outer types' variables first. A variable whose
                    // index is out of range is left in place.
                    int i = tv.IsMethodTypeVariable ? tv.Index : tv.TotalIndex;
                    return i >= 0 && i < TypeArray.Size(ta) ? ta[i] : tv;
                case SYMKIND.ERRORSYM:
                    ERRORSYM err = (ERRORSYM)type;
                    if (err.NoTypeArguments) return err;
                    return GetErrorSym(err.ParentSym, err.ErrorName, SubstTypeArray(err.TypeArguments, classTypeArgs, methodTypeArgs, flags));
            }
            // An array, pointer, nullable, pinned or parameter-modifier type keeps its element as
            // ParentSym. The element is substituted and the same kind of type is rebuilt only if
            // it changed.
            TYPESYM inner = type.ParentSym as TYPESYM, sub = SubstType(inner, classTypeArgs, methodTypeArgs, flags);
            if (sub == inner) return type;
            switch (type.Kind)
            {
                case SYMKIND.ARRAYSYM: return GetArray(sub, ((ARRAYSYM)type).Rank);
                case SYMKIND.PTRSYM: return GetPtrType(sub);
                case SYMKIND.NUBSYM: return GetNubType(sub);
                case SYMKIND.PINNEDSYM: return GetPinnedType(sub);
                case SYMKIND.PARAMMODSYM: return GetParamModifier(sub, ((PARAMMODSYM)type).IsOut);
                default: return type;
            }
        }

        internal TypeArray SubstTypeArray(TypeArray types, SubstContext context) =>
            context == null || context.FNop() ? types : SubstTypeArray(types, context.ClassTypes, context.MethodTypes, context.Flags);

        internal TypeArray SubstTypeArray(TypeArray types, AGGTYPESYM ats, TypeArray methodTypeArgs = null) =>
            SubstTypeArray(types, ats?.AllTypeArguments, methodTypeArgs, SubstTypeFlagsEnum.NormNone);

        internal TypeArray SubstTypeArray(TypeArray types, TypeArray classTypeArgs, TypeArray methodTypeArgs, SubstTypeFlagsEnum flags)
        {
            if (TypeArray.Size(types) == 0) return types;
            List<TYPESYM> list = types.List.ConvertAll(t => SubstType(t, classTypeArgs, methodTypeArgs, flags));
            // A new interned array is made only if some element changed; otherwise the caller gets
            // the input instance back.
            for (int i = 0; i < list.Count; i++) if (list[i] != types[i]) return AllocParams(list);
            return types;
        }

        internal bool SubstEqualTypeArrays(TypeArray dst, TypeArray src, SubstContext context)
        {
            if (dst == src) return true;
            if (TypeArray.Size(dst) != TypeArray.Size(src)) return false;
            // Each source element is substituted and compared to the destination element by
            // reference.
            for (int i = 0; i < dst.Count; i++) if (SubstType(src[i], context) != dst[i]) return false;
            return true;
        }

        internal NSSYM GetNamespace(string name, NSSYM parent) =>
            LookupGlobalSymCore(name, parent, SYMBMASK.NSSYM) as NSSYM ?? CreateGlobalSym(SYMKIND.NSSYM, name, parent) as NSSYM;

        internal NSDECLSYM CreateNamespaceDecl(NSSYM ns, NSDECLSYM parentDecl, INFILESYM infile, BASENODE tree)
        {
            // The declaration is created without a name, so it stays out of the lookup table, and
            // is named afterwards.
            NSDECLSYM decl = CreateGlobalSym(SYMKIND.NSDECLSYM, null, parentDecl) as NSDECLSYM;
            decl.Name = ns.Name;
            decl.InputFile = infile;
            decl.ParseTreeNode = tree;
            ns.AddDecl(decl);
            // The file's aliases are added to the namespace and to every namespace that encloses
            // it, so the whole path is visible through those aliases.
            for (NSSYM n = ns; n != null; n = n.ParentSym as NSSYM) n.AliasBits.Union(infile.AliasBits);
            return decl;
        }

        internal AGGSYM CreateAgg(string name, DECLSYM declPar)
        {
            // A namespace declaration puts the aggregate in its namespace; an aggregate
            // declaration makes it a nested type of that aggregate.
            PARENTSYM bag = declPar is NSDECLSYM ? (PARENTSYM)((NSDECLSYM)declPar).NamespaceSym : ((AGGDECLSYM)declPar).AggSym;
            AGGSYM agg = CreateGlobalSym(SYMKIND.AGGSYM, name, bag) as AGGSYM;
            agg.AliasBits = declPar.GetInputFile().AliasBits;
            return agg;
        }

        internal AGGDECLSYM CreateAggDecl(AGGSYM agg, DECLSYM declPar)
        {
            // As with namespace declarations, the declaration is named only after creation, so
            // lookups by name find the aggregate and not its parts.
            AGGDECLSYM decl = CreateGlobalSym(SYMKIND.AGGDECLSYM, null, declPar) as AGGDECLSYM;
            decl.Name = agg.Name;
            agg.AddDecl(decl);
            return decl;
        }

        internal SYM CreateMember(SYMKIND kind, string name, PARENTSYM parent, AGGDECLSYM decl) => CreateMember(NewSym(kind), name, parent, decl);

        internal SYM CreateMember(SYM sym, string name, PARENTSYM parent, AGGDECLSYM decl)
        {
            AddGlobalSym(sym, name, parent);
            // Each member records the partial declaration that contains it.
            if (sym is METHPROPSYM) ((METHPROPSYM)sym).ContainingAggDeclSym = decl;
            else if (sym is MEMBVARSYM) ((MEMBVARSYM)sym).ContainingAggDeclSym = decl;
            else if (sym is EVENTSYM) ((EVENTSYM)sym).ContainingAggDeclSym = decl;
            return sym;
        }
    }

    internal class SYMMGR : BSYMMGR
    {
        internal SYMMGR(CController controller, COMPILER compiler) { Controller = controller; Compiler = compiler; }

        internal OUTFILESYM CreateOutFile(string name, TargetType target, string mainClassName, FileInfo win32Resource, FileInfo win32Icon, string pdbFileName)
        {
            // An empty name becomes null, which keeps the file out of the lookup table until
            // SetOutFileName names it.
            OUTFILESYM outfile = CreateGlobalSym(SYMKIND.OUTFILESYM, string.IsNullOrEmpty(name) ? null : name, FileRootSym) as OUTFILESYM;
            outfile.Target = target;
            // Every target except Module and None carries the assembly manifest.
            outfile.IsManifest = target != TargetType.Module && target != TargetType.None;
            outfile.MainClassName = mainClassName;
            outfile.Win32ResourceFileInfo = win32Resource;
            outfile.Win32IconFileInfo = win32Icon;
            outfile.PDBFileName = pdbFileName;
            Compiler.OutputFileCount++;
            return outfile;
        }

        // Null if outfile has this file already.
        internal INFILESYM CreateSourceFile(string name, OUTFILESYM outfile)
        {
            // Adding the same source file twice to one output file gives null.
            if (LookupGlobalSymCore(name, outfile, SYMBMASK.INFILESYM) != null) return null;
            INFILESYM infile = CreateGlobalSym(SYMKIND.INFILESYM, name, outfile) as INFILESYM;
            infile.IsSource = true;
            // Source files belong to this assembly and are visible through both this assembly's
            // alias and the global alias.
            infile.SetAssemblyID(kaidThisAssembly);
            infile.AddToAlias(kaidThisAssembly);
            infile.AddToAlias(kaidGlobal);
            Compiler.InputFileCount++;
            return infile;
        }

        // A referenced assembly (aid kaidNil: a new id is allocated) or an added module (aid kaidThisAssembly).
        internal INFILESYM CreateMetadataFile(string name, int aid, OUTFILESYM parent)
        {
            INFILESYM infile = LookupGlobalSymCore(name, parent, SYMBMASK.INFILESYM) as INFILESYM;
            // A file already referenced under this parent is returned unchanged. Any aid other
            // than kaidNil and kaidThisAssembly is used as given.
            if (infile != null) return infile;
            infile = CreateGlobalSym(SYMKIND.INFILESYM, name, parent) as INFILESYM;
            infile.SetAssemblyID(aid == kaidNil ? AllocateAssemblyID(infile) : aid);
            if (aid == kaidThisAssembly)
            {
                infile.IsModule = true;
                infile.AddToAlias(kaidThisAssembly);
                infile.AddToAlias(kaidGlobal);
            }
            return infile;
        }

        internal RESFILESYM CreateEmbeddedResourceFile(FileInfo fileInfo, string logicalName, ResourceAttributes access)
            => CreateResourceFile(fileInfo, MetadataFileRootSym, logicalName, access);

        internal RESFILESYM CreateSeparateResourceFile(FileInfo fileInfo, OUTFILESYM holder, string logicalName, ResourceAttributes access)
            => CreateResourceFile(fileInfo, holder, logicalName, access);

        // Null if a resource of this logical name exists already.
        RESFILESYM CreateResourceFile(FileInfo fileInfo, OUTFILESYM outfile, string logicalName, ResourceAttributes access)
        {
            // Logical names must be unique across all output files, including the metadata root,
            // so a repeated name gives null.
            for (OUTFILESYM o = FileRootSym.FirstChildSym as OUTFILESYM; o != null; o = o.NextOutputFile())
                for (RESFILESYM r = o.FirstResourceFileSym(); r != null; r = r.NextResfile())
                    if (r.Name == logicalName) return null;
            RESFILESYM res = CreateGlobalSym(SYMKIND.RESFILESYM, logicalName, outfile) as RESFILESYM;
            res.FileInfo = fileInfo;
            res.Attributes = access;
            return res;
        }

        // Names an output file given no name after its first input file.
        internal void SetOutFileName(INFILESYM infile)
        {
            OUTFILESYM outfile = infile.GetOutFileSym();
            // The base name of the input file plus the target's extension; for example, Program.cs
            // built as a Library becomes Program.dll in the default output directory.
            outfile.Name = Path.GetFileNameWithoutExtension(infile.Name) +
                (outfile.Target == TargetType.Module ? ".netmodule" : outfile.Target == TargetType.Library ? ".dll" : ".exe");
            outfile.SetFileInfo(new FileInfo(Path.Combine(Compiler.DefaultOutputDirectory, outfile.Name)));
        }
    }

    // Symbols by (name, parent); those of one name and parent are chained through NextSameNameSym.
    internal class SYMTBL
    {
        readonly Dictionary<(string, PARENTSYM), SYM> table = new Dictionary<(string, PARENTSYM), SYM>();

        internal void Add(SYM sym)
        {
            var key = (sym.Name, sym.ParentSym);
            SYM first;
            // New symbols go to the end of the chain, so a lookup finds the earliest added symbol
            // that matches.
            if (!table.TryGetValue(key, out first)) { table.Add(key, sym); return; }
            while (first.NextSameNameSym != null) first = first.NextSameNameSym;
            first.NextSameNameSym = sym;
        }

        internal SYM Lookup(string name, PARENTSYM parent, SYMBMASK mask)
        {
            SYM sym;
            if (name == null || parent == null || !table.TryGetValue((name, parent), out sym)) return null;
            // A symbol matches when its kind mask shares any bit with the requested mask; a null
            // name or parent never matches anything.
            for (; sym != null; sym = sym.NextSameNameSym) if ((sym.Mask & mask) != 0) return sym;
            return null;
        }

        internal void Clear() { table.Clear(); }
    }

    // Symbols local to a method body (scopes, locals, labels); dropped after each method.
    internal class LSYMMGR
    {
        readonly SYMTBL localTable = new SYMTBL();

        internal SYM CreateLocalSym(SYMKIND kind, string name, PARENTSYM parent)
        {
            // Local symbols are made with MakeSym, so no manager back pointer is set on them.
            SYM sym = BSYMMGR.MakeSym(kind);
            sym.Name = name;
            if (parent != null)
            {
                parent.AddToChildList(sym);
                if (name != null) localTable.Add(sym);
            }
            return sym;
        }

        internal SYM LookupLocalSym(string name, PARENTSYM parent, SYMBMASK mask) => localTable.Lookup(name, parent, mask);
        /// <summary>
        /// Only the name table is cleared; the symbols stay in their parents' child lists.
        /// </summary>
        internal void DestroyLocalSymbols() { localTable.Clear(); }
    }
}
