using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Elcs
{
    // The global symbol table: symbol creation, the (name, parent) lookup table, assembly ids,
    // shared type arrays and the predefined types.
    internal class BSYMMGR
    {
        // Assembly ids: global alias, error assembly, this assembly, unresolved; then assigned ids; then modules.
        internal const int kaidNil = -1, kaidGlobal = 0, kaidErrorAssem = 1, kaidThisAssembly = 2, kaidUnresolved = 3;
        internal const int kaidStartAssigning = 4, kaidMinModule = 0x10000000;

        internal static readonly TypeArray EmptyTypeArray = new TypeArray();
        static readonly Type[] symTypes = new Type[Enum.GetValues(typeof(SYMKIND)).Length];

        Dictionary<TypeArray, TypeArray> typeArrays;
        Dictionary<KeyValuePair<string, PARENTSYM>, SYM> globalTable;
        Dictionary<KeyValuePair<NSSYM, int>, NSAIDSYM> nsAids;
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
            typeArrays.Add(EmptyTypeArray, EmptyTypeArray);
            globalTable = new Dictionary<KeyValuePair<string, PARENTSYM>, SYM>();
            nsAids = new Dictionary<KeyValuePair<NSSYM, int>, NSAIDSYM>();
            aidSyms = new List<SYM>();
            moduleSyms = new List<SYM>();
            predefSyms = new AGGSYM[(int)PREDEFTYPE.UNDEFINED];
            GlobalAssemblyBitset = new BitSet();
            FileRootSym = CreateGlobalSym(SYMKIND.SCOPESYM, null, null) as PARENTSYM;
            MetadataFileRootSym = CreateGlobalSym(SYMKIND.OUTFILESYM, null, FileRootSym) as OUTFILESYM;
            RootNamespaceSym = CreateGlobalSym(SYMKIND.NSSYM, "", null) as NSSYM;
        }

        internal void Term()
        {
            typeArrays = null; globalTable = null; nsAids = null; aidSyms = moduleSyms = null; predefSyms = null;
            FileRootSym = null; MetadataFileRootSym = null; RootNamespaceSym = null;
            MsCorLibSym = SystemDllSym = SystemCoreDllSym = null;
        }

        // A new symbol of the given kind (of the class named like the kind, if there is one).
        internal SYM NewSym(SYMKIND kind)
        {
            Type t = symTypes[(int)kind] ?? (symTypes[(int)kind] = Type.GetType("Elcs." + kind) ?? typeof(SYM));
            SYM sym = (SYM)Activator.CreateInstance(t, true);
            sym.Kind = kind;
            if (sym is AGGSYM) ((AGGSYM)sym).SymbolManager = this;
            if (sym is NUBSYM) ((NUBSYM)sym).SymbolManager = this;
            return sym;
        }

        // Creates a symbol named name as the last child of parent; a named child goes into the lookup table.
        internal SYM CreateGlobalSym(SYMKIND kind, string name, PARENTSYM parent)
        {
            SYM sym = NewSym(kind);
            sym.Name = name;
            if (parent != null)
            {
                parent.AddToChildList(sym);
                if (name != null) AddToGlobalTable(sym);
            }
            return sym;
        }

        void AddToGlobalTable(SYM sym)
        {
            var key = new KeyValuePair<string, PARENTSYM>(sym.Name, sym.ParentSym);
            SYM first;
            if (!globalTable.TryGetValue(key, out first)) { globalTable.Add(key, sym); return; }
            while (first.NextSameNameSym != null) first = first.NextSameNameSym;
            first.NextSameNameSym = sym;
        }

        // The first symbol named name in parent whose kind is in mask; the others follow through NextSameNameSym.
        internal SYM LookupGlobalSymCore(string name, PARENTSYM parent, SYMBMASK mask)
        {
            SYM sym;
            if (name == null || parent == null || !globalTable.TryGetValue(new KeyValuePair<string, PARENTSYM>(name, parent), out sym)) return null;
            for (; sym != null; sym = sym.NextSameNameSym) if ((sym.Mask & mask) != 0) return sym;
            return null;
        }

        internal SYM LookupAggMember(string name, PARENTSYM agg, SYMBMASK mask) => LookupGlobalSymCore(name, agg, mask);

        internal void AddToGlobalSymList(SYM sym, List<SYM> list) { list.Add(sym); }
        internal void AddToGlobalNameList(string name, List<string> list) { list.Add(name); }

        // Output files get module ids, input files and extern aliases assembly ids.
        internal int AllocateAssemblyID(SYM sym)
        {
            if (sym is OUTFILESYM) { moduleSyms.Add(sym); return kaidMinModule + moduleSyms.Count - 1; }
            aidSyms.Add(sym);
            return kaidStartAssigning + aidSyms.Count - 1;
        }

        internal SYM GetSymForAid(int aid)
        {
            int i = aid >= kaidMinModule ? aid - kaidMinModule : aid - kaidStartAssigning;
            List<SYM> list = aid >= kaidMinModule ? moduleSyms : aidSyms;
            return i >= 0 && i < list.Count ? list[i] : null;
        }

        // The namespace ns as seen through assembly id aid.
        internal NSAIDSYM GetNsAid(NSSYM ns, int aid)
        {
            var key = new KeyValuePair<NSSYM, int>(ns, aid);
            NSAIDSYM nsa;
            if (!nsAids.TryGetValue(key, out nsa))
            {
                nsa = CreateGlobalSym(SYMKIND.NSAIDSYM, null, ns) as NSAIDSYM;
                nsa.AssemblyID = aid;
                nsAids.Add(key, nsa);
            }
            return nsa;
        }

        internal NSAIDSYM GetRootNsAid(int aid) => GetNsAid(RootNamespaceSym, aid);

        internal INFILESYM FindInfileSym(string filename)
        {
            for (SYM o = FileRootSym.FirstChildSym; o != null; o = o.NextSym)
                foreach (INFILESYM f in SymIterator<SYM>.Children<INFILESYM>(o as PARENTSYM))
                    if (string.Equals(f.Name, filename, StringComparison.OrdinalIgnoreCase) ||
                        (f.FileInfo != null && string.Equals(f.FileInfo.FullName, filename, StringComparison.OrdinalIgnoreCase)))
                        return f;
            return null;
        }

        // Shared type arrays: equal contents give the same TypeArray.
        internal TypeArray AllocParams(IEnumerable<TYPESYM> types)
        {
            TypeArray ta = new TypeArray(types), found;
            if (typeArrays.TryGetValue(ta, out found)) return found;
            typeArrays.Add(ta, ta);
            return ta;
        }

        internal TypeArray AllocParams(TypeArray ta) => ta == null ? EmptyTypeArray : AllocParams(ta.List);

        class TypeArrayComparer : IEqualityComparer<TypeArray>
        {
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

        // The C# keyword of a predefined type, or null.
        internal static string GetNiceName(AGGSYM agg) => agg != null && agg.IsPredefined ? GetNiceName(agg.PredefinedTypeID) : null;

        internal static string GetNiceName(PREDEFTYPE pt)
        {
            switch (pt)
            {
                case PREDEFTYPE.OBJECT: return "object";
                case PREDEFTYPE.STRING: return "string";
                default: return pt <= PREDEFTYPE.ULONG ? pt.ToString().ToLowerInvariant() : null;
            }
        }

        internal AGGSYM GetOptPredefAgg(PREDEFTYPE pt) => predefSyms[(int)pt];
        internal AGGSYM GetReqPredefAgg(PREDEFTYPE pt) => predefSyms[(int)pt];
        internal AGGSYM GetNullable() => GetOptPredefAgg(PREDEFTYPE.G_OPTIONAL);

        // Compares the substituted type arguments with the constraints of the type variables.
        internal class UnifyContext
        {
            internal TypeArray ClassTypeVariables, MethodTypeVariables;
            internal UnifyContext(TypeArray classTypeVariables, TypeArray methodTypeVariables)
            {
                ClassTypeVariables = classTypeVariables;
                MethodTypeVariables = methodTypeVariables;
            }
        }

        // Derived types, each made once: children of their base type in the global table.
        TYPESYM GetDerived(SYMKIND kind, string name, TYPESYM baseType, Action<TYPESYM> init)
        {
            SYM sym = LookupGlobalSymCore(name, baseType, (SYMBMASK)(1UL << (int)kind));
            if (sym != null) return sym as TYPESYM;
            TYPESYM t = CreateGlobalSym(kind, name, baseType) as TYPESYM;
            init?.Invoke(t);
            Compiler?.ComputeAggState(t);
            return t;
        }

        internal ARRAYSYM GetArray(TYPESYM elem, int rank) => GetDerived(SYMKIND.ARRAYSYM, "[" + new string(',', rank - 1) + "]", elem, t => (t as ARRAYSYM).Rank = rank) as ARRAYSYM;
        internal PARAMMODSYM GetParamModifier(TYPESYM type, bool isOut) => GetDerived(SYMKIND.PARAMMODSYM, isOut ? "out" : "ref", type, t => { (t as PARAMMODSYM).IsOut = isOut; (t as PARAMMODSYM).IsRef = !isOut; }) as PARAMMODSYM;
        internal NUBSYM GetNubType(TYPESYM type) => GetDerived(SYMKIND.NUBSYM, "?", type, null) as NUBSYM;
        internal PTRSYM GetPtrType(TYPESYM type) => GetDerived(SYMKIND.PTRSYM, "*", type, null) as PTRSYM;

        TYPESYM voidSym, nullSym, errorSym, methGrpSym;
        TYPESYM Single(ref TYPESYM sym, SYMKIND kind)
        {
            if (sym == null) { sym = CreateGlobalSym(kind, null, null) as TYPESYM; sym.AggState = AggStateEnum.Compiled; }
            return sym;
        }
        internal VOIDSYM GetVoid() => Single(ref voidSym, SYMKIND.VOIDSYM) as VOIDSYM;
        internal NULLSYM GetNullType() => Single(ref nullSym, SYMKIND.NULLSYM) as NULLSYM;
        // The type of an expression that could not be bound (errors on it are not reported again).
        internal ERRORSYM GetErrorSym() => Single(ref errorSym, SYMKIND.ERRORSYM) as ERRORSYM;
        internal METHGRPSYM GetMethGrpType() => Single(ref methGrpSym, SYMKIND.METHGRPSYM) as METHGRPSYM;

        internal bool InitPredefinedTypes() { throw new NotImplementedException(); }
        internal void InitAuxiliaryTypes() { throw new NotImplementedException(); }
        internal void ReportMissingPredefTypeError(PREDEFTYPE pt) { throw new NotImplementedException(); }
        // The type agg instantiated with typeArgs (the outer types' arguments first); one AGGTYPESYM per list.
        internal AGGTYPESYM GetInstAgg(AGGSYM agg, TypeArray typeArgs)
        {
            typeArgs = AllocParams(typeArgs);
            foreach (AGGTYPESYM ats in SymIterator<SYM>.Children<AGGTYPESYM>(agg)) if (ats.AllTypeArguments == typeArgs) return ats;
            AGGTYPESYM t = CreateGlobalSym(SYMKIND.AGGTYPESYM, null, agg) as AGGTYPESYM;
            int own = TypeArray.Size(agg.TypeVariables), outer = typeArgs.Count - own;
            t.AllTypeArguments = typeArgs;
            t.TypeArguments = AllocParams(typeArgs.List.GetRange(outer, own));
            if (agg.ParentSym is AGGSYM) t.OuterTypeSym = GetInstAgg(agg.ParentSym as AGGSYM, AllocParams(typeArgs.List.GetRange(0, outer)));
            t.AggState = agg.AggState;
            return t;
        }
        internal TypeArray BuildIfacesAll(AGGSYM agg, List<AGGTYPESYM> ifaces, UnifyContext unifyContext) { throw new NotImplementedException(); }
        internal TYPESYM SubstType(TYPESYM type, SubstContext context) => SubstType(type, context?.ClassTypes, context?.MethodTypes, SubstTypeFlagsEnum.NormNone);
        internal TYPESYM SubstType(TYPESYM type, AGGTYPESYM ats, TypeArray methodTypeArgs) => SubstType(type, ats?.AllTypeArguments, methodTypeArgs, SubstTypeFlagsEnum.NormNone);

        // Replaces the class type variables (by TotalIndex) and method type variables (by Index) with the arguments.
        internal TYPESYM SubstType(TYPESYM type, TypeArray classTypeArgs, TypeArray methodTypeArgs, SubstTypeFlagsEnum flags)
        {
            if (type == null || TypeArray.Size(classTypeArgs) == 0 && TypeArray.Size(methodTypeArgs) == 0) return type;
            switch (type)
            {
                case TYVARSYM tv:
                    TypeArray args = tv.IsMethodTypeVariable ? methodTypeArgs : classTypeArgs;
                    int i = tv.IsMethodTypeVariable ? tv.Index : tv.TotalIndex;
                    return i >= 0 && i < TypeArray.Size(args) ? args[i] : type;
                case ARRAYSYM a: return GetArray(SubstType(a.ElementTypeSym, classTypeArgs, methodTypeArgs, flags), a.Rank);
                case PARAMMODSYM pm: return GetParamModifier(SubstType(pm.ParamTypeSym, classTypeArgs, methodTypeArgs, flags), pm.IsOut);
                case PTRSYM p: return GetPtrType(SubstType(p.BaseTypeSym, classTypeArgs, methodTypeArgs, flags));
                case NUBSYM n: return GetNubType(SubstType(n.BaseTypeSym, classTypeArgs, methodTypeArgs, flags));
                case AGGTYPESYM ats:
                    return TypeArray.Size(ats.AllTypeArguments) == 0 ? ats : GetInstAgg(ats.GetAggregate(), SubstTypeArray(ats.AllTypeArguments, classTypeArgs, methodTypeArgs, flags));
                default: return type;
            }
        }

        internal TypeArray SubstTypeArray(TypeArray types, SubstContext context) => SubstTypeArray(types, context?.ClassTypes, context?.MethodTypes, SubstTypeFlagsEnum.NormNone);
        internal TypeArray SubstTypeArray(TypeArray types, AGGTYPESYM ats, TypeArray methodTypeArgs) => SubstTypeArray(types, ats?.AllTypeArguments, methodTypeArgs, SubstTypeFlagsEnum.NormNone);

        internal TypeArray SubstTypeArray(TypeArray types, TypeArray classTypeArgs, TypeArray methodTypeArgs, SubstTypeFlagsEnum flags)
        {
            if (TypeArray.Size(types) == 0 || TypeArray.Size(classTypeArgs) == 0 && TypeArray.Size(methodTypeArgs) == 0) return types;
            List<TYPESYM> list = new List<TYPESYM>();
            foreach (TYPESYM t in types.List) list.Add(SubstType(t, classTypeArgs, methodTypeArgs, flags));
            return AllocParams(list);
        }
        internal bool SubstEqualTypeArrays(TypeArray dst, TypeArray src, SubstContext context) { throw new NotImplementedException(); }
    }

    // The global symbol manager of a compilation: creates the file symbols.
    internal class SYMMGR : BSYMMGR
    {
        internal SYMMGR(CController controller, COMPILER compiler) { Controller = controller; Compiler = compiler; }

        internal OUTFILESYM CreateOutFile(string name, TargetType target, string mainClassName, FileInfo win32Resource, FileInfo win32Icon, string pdbFileName)
        {
            OUTFILESYM outfile = CreateGlobalSym(SYMKIND.OUTFILESYM, string.IsNullOrEmpty(name) ? null : name, FileRootSym) as OUTFILESYM;
            outfile.Target = target;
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
            if (LookupGlobalSymCore(name, outfile, SYMBMASK.INFILESYM) != null) return null;
            INFILESYM infile = CreateGlobalSym(SYMKIND.INFILESYM, name, outfile) as INFILESYM;
            infile.IsSource = true;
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

        internal RESFILESYM CreateSeperateResourceFile(FileInfo fileInfo, OUTFILESYM holder, string logicalName, ResourceAttributes access)
            => CreateResourceFile(fileInfo, holder, logicalName, access);

        // Null if a resource of this logical name exists already.
        RESFILESYM CreateResourceFile(FileInfo fileInfo, OUTFILESYM outfile, string logicalName, ResourceAttributes access)
        {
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
            outfile.Name = Path.GetFileNameWithoutExtension(infile.Name) +
                (outfile.Target == TargetType.Module ? ".netmodule" : outfile.Target == TargetType.Library ? ".dll" : ".exe");
            outfile.SetFileInfo(new FileInfo(Path.Combine(Compiler.DefaultOutputDirectory, outfile.Name)));
        }
    }

    // Symbols local to a method body (locals, scopes, labels), with their own (name, parent) table.
    internal class LSYMMGR
    {
        Dictionary<KeyValuePair<string, PARENTSYM>, SYM> table = new Dictionary<KeyValuePair<string, PARENTSYM>, SYM>();

        internal SYM CreateLocalSym(SYMKIND kind, string name, PARENTSYM parent)
        {
            SYM sym = kind == SYMKIND.LOCVARSYM ? new LOCVARSYM() : kind == SYMKIND.SCOPESYM ? new SCOPESYM() :
                kind == SYMKIND.LABELSYM ? new LABELSYM() : kind == SYMKIND.ANONSCOPESYM ? (SYM)new ANONSCOPESYM() : new SYM();
            sym.Kind = kind;
            sym.Name = name;
            if (parent != null)
            {
                parent.AddToChildList(sym);
                if (name != null)
                {
                    var key = new KeyValuePair<string, PARENTSYM>(name, parent);
                    SYM first;
                    if (!table.TryGetValue(key, out first)) table.Add(key, sym);
                    else { while (first.NextSameNameSym != null) first = first.NextSameNameSym; first.NextSameNameSym = sym; }
                }
            }
            return sym;
        }

        internal SYM LookupLocalSym(string name, PARENTSYM parent, SYMBMASK mask)
        {
            SYM sym;
            if (name == null || !table.TryGetValue(new KeyValuePair<string, PARENTSYM>(name, parent), out sym)) return null;
            for (; sym != null; sym = sym.NextSameNameSym) if ((sym.Mask & mask) != 0) return sym;
            return null;
        }

        internal void DestroyLocalSymbols() { table.Clear(); }
    }
}
