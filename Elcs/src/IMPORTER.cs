/*
 * Turns the metadata of referenced assemblies and added modules into compiler symbols in stages,
 * each done only when needed. ImportAllTypes opens every file and records its top-level types per
 * namespace in unloaded. LoadTypesInNsAid later creates the aggregates of one namespace and
 * resolves their inheritance. DefineBounds and DefineImportedType then move an aggregate on to its
 * bounds and members. The aggs, infileOfAssembly and infileOfModule tables let ImportTypeRef map
 * any reflected Type back to a symbol, loading its namespace on demand or creating an unresolved
 * one. Init must run before any of this.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Elcs
{
    // Imports the types of referenced assemblies and added modules, a namespace at a time when a lookup needs it
    // (LoadTypesInNsAid); members when the type is used (DefineImportedType).
    internal class IMPORTER
    {
        /// <summary>
        /// Only members declared on the type itself, public and non-public, instance and static;
        /// inherited members are reached through the base aggregate, which is imported on its own.
        /// </summary>
        const BindingFlags AllDeclared = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        internal COMPILER Compiler;
        /// <summary>
        /// Keyed by assembly qualified name, so types with the same name in different assemblies
        /// stay apart; holds unresolved aggregates as well, so each type gets exactly one symbol.
        /// </summary>
        Dictionary<string, AGGSYM> aggs;                    // by assembly qualified name of the type (definition)
        /// <summary>
        /// Used to spot an assembly referenced twice and, in AggOf, to find the file that owns a
        /// reflected type.
        /// </summary>
        Dictionary<string, INFILESYM> infileOfAssembly;     // by assembly full name
        /// <summary>
        /// AggOf tries this table before infileOfAssembly when it looks for the file that owns a
        /// type.
        /// </summary>
        Dictionary<Module, INFILESYM> infileOfModule;
        /// <summary>
        /// One namespace declaration per file and namespace; the root namespace's declaration is
        /// kept on the file itself (RootNsDeclSym) instead.
        /// </summary>
        Dictionary<(INFILESYM, NSSYM), NSDECLSYM> nsDecls;
        /// <summary>
        /// Entries leave this list as LoadTypesInNsAid imports them, and a namespace key is removed
        /// once its list is empty.
        /// </summary>
        Dictionary<NSSYM, List<KeyValuePair<INFILESYM, Type>>> unloaded;    // top-level types not imported yet
        /// <summary>
        /// Aggregates whose ResolveInheritance is running; stops endless recursion when a base or
        /// interface refers back to the type, as in a class implementing IComparable of itself.
        /// </summary>
        HashSet<AGGSYM> resolving;
        CAssemblySet assemblySet;

        BSYMMGR Mgr => Compiler.MainSymbolManager;

        // Internals are imported from friends, modules and libraries other than the runtime's own (whose internals
        // would only get in the way of lookups): using one from a library then reports CS0122.
        static readonly string runtimeDir = Path.GetDirectoryName(Path.GetDirectoryName(typeof(object).Assembly.Location));
        /// <summary>
        /// True for a module, for a file that granted friend access, or for a file whose path
        /// (FileInfo, else Name) does not begin with runtimeDir, the parent of the folder that
        /// holds the assembly of object.
        /// </summary>
        static bool Internals(INFILESYM infile) =>
            infile.IsModule || infile.InternalsVisible || !(infile.FileInfo?.FullName ?? infile.Name).StartsWith(runtimeDir);

        /// <summary>
        /// Only stores the compiler; the tables stay null until Init.
        /// </summary>
        internal IMPORTER(COMPILER compiler) { Compiler = compiler; }

        /// <summary>
        /// Gives a fresh set of empty tables; symbols already created are not removed, only the
        /// means to look them up.
        /// </summary>
        internal void Init()
        {
            aggs = new Dictionary<string, AGGSYM>();
            infileOfAssembly = new Dictionary<string, INFILESYM>();
            infileOfModule = new Dictionary<Module, INFILESYM>();
            nsDecls = new Dictionary<(INFILESYM, NSSYM), NSDECLSYM>();
            unloaded = new Dictionary<NSSYM, List<KeyValuePair<INFILESYM, Type>>>();
            resolving = new HashSet<AGGSYM>();
            assemblySet = new CAssemblySet();
        }

        /// <summary>
        /// LoadTypesInNsAid checks unloaded for null, so after this it returns without doing
        /// anything.
        /// </summary>
        internal void Term()
        {
            aggs = null; infileOfAssembly = null; infileOfModule = null; nsDecls = null; unloaded = null; resolving = null;
            CModuleEx.DeleteStubs();
        }

        // Opens every metadata file and notes, for each namespace, which files have types in it.
        internal void ImportAllTypes()
        {
            // OrderBy on IsModule puts assemblies (false) before modules (true) and keeps the
            // original order within each group, so a module's eager import below runs after every
            // assembly has been opened and registered.
            List<INFILESYM> infiles = SymIterator<SYM>.Children<INFILESYM>(Mgr.MetadataFileRootSym).OrderBy(i => i.IsModule).ToList();
            // Each file joins the alias of its own assembly id, so a lookup through that id
            // includes it.
            foreach (INFILESYM infile in infiles) infile.AddToAlias(infile.GetAssemblyID());
            // Every file is opened before any type is recorded, so duplicate assemblies are merged
            // first; ConvertAll keeps allTypes aligned with infiles by index.
            List<Type[]> allTypes = infiles.ConvertAll(OpenFile);
            for (int f = 0; f < infiles.Count; f++)
            {
                INFILESYM infile = infiles[f];
                Type[] types = allTypes[f];
                // Null means the file failed to load or duplicates an earlier assembly; it
                // contributes no types.
                if (types == null) continue;
                bool all = Internals(infile);
                foreach (Type t in types)
                {
                    // Nested types are skipped here because ImportAgg brings them in with their
                    // outer type; non-public top-level types count only where Internals allows
                    // them.
                    if (t == null || t.IsNested || !(all || t.IsPublic)) continue;
                    NSSYM ns = NamespaceOf(t.Namespace);
                    // Makes sure the declaration chain for this file and namespace exists before
                    // any type in it is imported.
                    DeclOf(infile, ns);
                    List<KeyValuePair<INFILESYM, Type>> list;
                    if (!unloaded.TryGetValue(ns, out list)) unloaded.Add(ns, list = new List<KeyValuePair<INFILESYM, Type>>());
                    list.Add(new KeyValuePair<INFILESYM, Type>(infile, t));
                    // Marks that the namespace still has unimported types from this file's
                    // assembly id; LoadTypesInNsAid rebuilds the bits from what is left.
                    ns.TypesUnloadedBits.SetBit(infile.GetAssemblyID());
                }
                // Types from a module are imported now rather than on demand: each namespace that
                // still has entries is loaded with infile set, so only this module's entries are
                // taken. The keys are copied first because loading removes keys from unloaded.
                if (infile.IsModule) foreach (NSSYM ns in unloaded.Keys.ToList()) LoadTypesInNsAid(ns, BSYMMGR.kaidNil, infile);
            }
        }

        // Loads the assembly or module of infile; its types, or null after an error.
        Type[] OpenFile(INFILESYM infile)
        {
            Exception excp;
            // Falls back to Name when the file has no FileInfo.
            string path = infile.FileInfo != null ? infile.FileInfo.FullName : infile.Name;
            CMetadataFile file;
            if (infile.IsModule)
            {
                CModuleEx module = new CModuleEx(Compiler.Controller);
                if (!module.Load(infile.FileInfo, out excp)) return BadFile(infile, excp);
                infile.ModuleEx = module;
                // Registered so AggOf can find the file of a type through its Module.
                infileOfModule[module.Module] = infile;
                file = module;
            }
            else
            {
                Assembly asm = CAssemblyEx.LoadFrom(CAssemblyEx.LoadMethod.LoadFrom, path, out excp);
                if (asm == null) return BadFile(infile, excp);
                INFILESYM first;
                // Duplicates are recognised by assembly full name, not by path, so two copies of
                // one assembly in different folders also merge.
                if (infileOfAssembly.TryGetValue(asm.FullName, out first))
                {
                    // The same assembly referenced twice: the first file stands for both, with the aliases of both.
                    first.AliasBits.Union(infile.AliasBits);
                    // Every extern alias that named the duplicate now names the first file as
                    // well, so lookups through that alias still reach the types; returning null
                    // drops the duplicate's types.
                    for (SYM s = Compiler.ExternAliasParentSym.FirstChildSym; s != null; s = s.NextSym)
                        if (((EXTERNALIASSYM)s).AssembliesBitset.TestBit(infile.GetAssemblyID())) ((EXTERNALIASSYM)s).AssembliesBitset.SetBit(first.GetAssemblyID());
                    return null;
                }
                infileOfAssembly.Add(asm.FullName, infile);
                infile.AssemblyEx = assemblySet.CreateInstance(Compiler.Controller, asm);
                file = infile.AssemblyEx;
                // Assembly-level attributes: CLSCompliant sets the file's CLS flag from its single
                // bool argument, and InternalsVisibleTo goes to CheckFriend.
                foreach (CustomAttributeData a in asm.GetCustomAttributesData())
                {
                    string name = a.AttributeType.FullName;
                    if (name == "System.CLSCompliantAttribute") { infile.HasCLSAttribute = true; infile.IsCLS = (bool)a.ConstructorArguments[0].Value; }
                    else if (name == PredefType.FullName(PREDEFTYPE.FRIENDASSEMBLY)) CheckFriend(infile, a.ConstructorArguments[0].Value as string);
                }
            }
            file.SetFile(infile.FileInfo);
            // The types of the whole file, nested ones included; ImportAllTypes filters them.
            return file.GetAllTypes();
        }

        /// <summary>
        /// Reports the file as bad, with the exception message or an empty text, and returns null
        /// so ImportAllTypes skips it.
        /// </summary>
        Type[] BadFile(INFILESYM infile, Exception excp)
        {
            Compiler.Error(CSCERRID.ERR_BadMetaDataFile, new ErrArg(infile.Name), new ErrArg(excp != null ? excp.Message : ""));
            return null;
        }

        // InternalsVisibleTo(friend) naming the output assembly makes the internals of infile visible.
        void CheckFriend(INFILESYM infile, string friend)
        {
            // The manifest output file, or else the first source output file; with neither, no
            // friend check is done.
            OUTFILESYM outfile = Compiler.GetManifestOutFile() ?? new SourceOutFileIterator().Reset(Compiler);
            if (friend == null || outfile == null) return;
            // The output's simple name comes from the module assembly name option, else the output
            // file name without extension, else the first input file's name; for an output file
            // "app.exe" it is "app".
            string outName = Compiler.OptionManager.ModuleAssemblyName ?? Path.GetFileNameWithoutExtension(outfile.Name ?? outfile.FirstInFileSym()?.Name ?? "");
            int comma = friend.IndexOf(',');
            // Only the simple name before the first comma is compared, trimmed and ignoring case:
            // "App, PublicKey=..." matches "app". The public key part is not compared here.
            if (!string.Equals((comma < 0 ? friend : friend.Substring(0, comma)).Trim(), outName, StringComparison.OrdinalIgnoreCase)) return;
            infile.InternalsVisible = true;
            infile.AddToAlias(BSYMMGR.kaidThisAssembly);  // its internals are accessible as if in this assembly
            // Records this friend reference against the output assembly, with the file as its
            // source.
            Compiler.RecordAssemblyRefToOutput(friend, infile, true);
        }

        /// <summary>
        /// Walks or creates one namespace per dotted part from the root: "System.Collections" gives
        /// root, then System, then Collections. Null or empty gives the root namespace.
        /// </summary>
        NSSYM NamespaceOf(string name)
        {
            NSSYM ns = Mgr.RootNamespaceSym;
            if (!string.IsNullOrEmpty(name)) foreach (string part in name.Split('.')) ns = Mgr.GetNamespace(part, ns);
            return ns;
        }

        /// <summary>
        /// Recursive: the declaration of A.B in a file first makes or finds that file's declaration
        /// of A, and that one the root's, so every declaration has its parent.
        /// </summary>
        NSDECLSYM DeclOf(INFILESYM infile, NSSYM ns)
        {
            NSDECLSYM decl;
            if (ns == Mgr.RootNamespaceSym)
                return infile.RootNsDeclSym ?? (infile.RootNsDeclSym = Mgr.CreateNamespaceDecl(ns, null, infile, null));
            if (!nsDecls.TryGetValue((infile, ns), out decl))
                nsDecls.Add((infile, ns), decl = Mgr.CreateNamespaceDecl(ns, DeclOf(infile, ns.ParentSym as NSSYM), infile, null));
            return decl;
        }

        // Imports the types of nsSym from the files seen through assembly id aid (any if aid < 0), or from infile only.
        internal void LoadTypesInNsAid(NSSYM nsSym, int aid, INFILESYM infile)
        {
            List<KeyValuePair<INFILESYM, Type>> list;
            // Nothing pending for this namespace, or import state already released by Term.
            if (unloaded == null || !unloaded.TryGetValue(nsSym, out list)) return;
            var todo = new List<KeyValuePair<INFILESYM, Type>>();
            var rest = new List<KeyValuePair<INFILESYM, Type>>();
            foreach (var e in list) ((infile == null || e.Key == infile) && (aid < 0 || e.Key.InAlias(aid)) ? todo : rest).Add(e);
            // No match: the pending list and bits are left as they were.
            if (todo.Count == 0) return;
            nsSym.TypesUnloadedBits = new BitSet();
            foreach (var e in rest) nsSym.TypesUnloadedBits.SetBit(e.Key.GetAssemblyID());
            // Pending entries are updated before anything is imported, so a nested call for the
            // same namespace, reached through ResolveInheritance and AggOf, does not import the
            // same types twice.
            if (rest.Count == 0) unloaded.Remove(nsSym); else unloaded[nsSym] = rest;

            List<AGGSYM> created = new List<AGGSYM>();
            // All aggregates of the batch, nested ones included, are created before any
            // inheritance is resolved, so a base type in the same namespace is already in aggs
            // when it is looked up.
            foreach (var e in todo) ImportAgg(e.Value, DeclOf(e.Key, nsSym), e.Key, created);
            foreach (AGGSYM agg in created) ResolveInheritance(agg);
        }

        internal void LoadTypesInNsAid(string name, NSSYM nsSym, int arity, int aid, INFILESYM infile)
        {
            // Name and arity are not used; the whole namespace is loaded.
            LoadTypesInNsAid(nsSym, aid, infile);
        }

        /// <summary>
        /// Drops the generic arity suffix: "List`1" becomes "List"; a name without a backtick stays
        /// as it is.
        /// </summary>
        static string AggName(Type t)
        {
            int tick = t.Name.IndexOf('`');
            return tick < 0 ? t.Name : t.Name.Substring(0, tick);
        }

        /// <summary>
        /// Top-level non-public types and nested assembly or family-and-assembly types all fall
        /// through to INTERNAL.
        /// </summary>
        static ACCESS AccessOf(Type t)
        {
            if (t.IsPublic || t.IsNestedPublic) return ACCESS.PUBLIC;
            if (t.IsNestedFamily) return ACCESS.PROTECTED;
            if (t.IsNestedFamORAssem) return ACCESS.INTERNALPROTECTED;
            return t.IsNestedPrivate ? ACCESS.PRIVATE : ACCESS.INTERNAL;
        }

        /// <summary>
        /// Family-and-assembly maps to INTERNAL; private and private-scope map to PRIVATE. Fields
        /// use this too, since field and method attributes share the same access values.
        /// </summary>
        static ACCESS AccessOf(MethodAttributes a)
        {
            switch (a & MethodAttributes.MemberAccessMask)
            {
                case MethodAttributes.Public: return ACCESS.PUBLIC;
                case MethodAttributes.Family: return ACCESS.PROTECTED;
                case MethodAttributes.FamORAssem: return ACCESS.INTERNALPROTECTED;
                case MethodAttributes.Assembly: case MethodAttributes.FamANDAssem: return ACCESS.INTERNAL;
                default: return ACCESS.PRIVATE;
            }
        }

        // Whether a member of this access is imported from infile (private ones never).
        static bool Visible(ACCESS access, INFILESYM infile) => access >= ACCESS.PROTECTED || (access == ACCESS.INTERNAL && Internals(infile));

        /// <summary>
        /// Creates the aggregate under declPar, a namespace declaration or the declaration of the
        /// outer type, and recurses with its own declaration so nested types sit under it.
        /// </summary>
        void ImportAgg(Type t, DECLSYM declPar, INFILESYM infile, List<AGGSYM> created)
        {
            AGGSYM agg = Mgr.CreateAgg(AggName(t), declPar);
            AGGDECLSYM decl = Mgr.CreateAggDecl(agg, declPar);
            agg.Type = t;
            agg.Access = AccessOf(t);
            // Interface is tested first; enum comes before struct because enums are value types; a
            // delegate is a class deriving directly from MulticastDelegate, so MulticastDelegate
            // itself stays a Class.
            agg.AggKind = t.IsInterface ? AggKindEnum.Interface : t.IsEnum ? AggKindEnum.Enum : t.IsValueType ? AggKindEnum.Struct :
                t.BaseType != null && t.BaseType.FullName == "System.MulticastDelegate" ? AggKindEnum.Delegate : AggKindEnum.Class;
            agg.IsAbstract = t.IsAbstract;
            agg.IsSealed = t.IsSealed;
            agg.IsComImport = t.IsImport;
            // For a nested type of a generic, reflection's generic arguments include the outer
            // type's parameters; AddTypeVariables skips those.
            AddTypeVariables(agg, t.IsGenericTypeDefinition ? t.GetGenericArguments() : Type.EmptyTypes);
            agg.AggState = AggStateEnum.Declared;
            // Registered before the nested types are imported, so they can find it in aggs.
            aggs[t.AssemblyQualifiedName] = agg;
            created.Add(agg);
            // Aggregates from a module are also listed on that module.
            if (infile.IsModule) infile.ModuleEx.AggSymList.Add(agg);
            foreach (Type nested in t.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                if (Visible(AccessOf(nested), infile)) ImportAgg(nested, decl, infile, created);
        }

        // The type variables of agg: those of the outer types, then its own (created here).
        void AddTypeVariables(AGGSYM agg, Type[] all)
        {
            // Example Outer<T>.Inner<U>: all is [T, U], outerVars is [T], so U is created with
            // Index 0 and TotalIndex 1, and AllTypeVariables becomes [T, U]. The outer type must
            // already have its variables, which ImportAgg and Unresolved make sure of by building
            // it first.
            AGGSYM outer = agg.ParentSym as AGGSYM;
            TypeArray outerVars = outer != null ? outer.AllTypeVariables : BSYMMGR.EmptyTypeArray;
            List<TYPESYM> own = new List<TYPESYM>();
            for (int i = outerVars.Count; i < all.Length; i++)
                own.Add(CreateTyVar(all[i], agg, own.Count, i, false));
            agg.TypeVariables = Mgr.AllocParams(own);
            agg.AllTypeVariables = Mgr.AllocParams(outerVars.List.Concat(own));
            agg.GenericParameterTypes = all;
        }

        /// <summary>
        /// Index is the place in the owner's own list; TotalIndex is the place in the reflection
        /// array, which SetBounds uses to find the parameter's constraints again.
        /// </summary>
        TYVARSYM CreateTyVar(Type gp, PARENTSYM parent, int index, int totalIndex, bool isMethod)
        {
            TYVARSYM tv = Mgr.CreateMember(SYMKIND.TYVARSYM, gp.Name, parent, null) as TYVARSYM;
            tv.Index = index;
            tv.TotalIndex = totalIndex;
            tv.IsMethodTypeVariable = isMethod;
            tv.Access = ACCESS.PRIVATE;
            GenericParameterAttributes ga = gp.GenericParameterAttributes;
            if ((ga & GenericParameterAttributes.ReferenceTypeConstraint) != 0) tv.Constraints |= SpecialConstraintEnum.Reference;
            // A struct constraint is recorded in metadata with the default constructor flag too;
            // the else keeps it from also becoming New.
            if ((ga & GenericParameterAttributes.NotNullableValueTypeConstraint) != 0) tv.Constraints |= SpecialConstraintEnum.Value;
            else if ((ga & GenericParameterAttributes.DefaultConstructorConstraint) != 0) tv.Constraints |= SpecialConstraintEnum.New;
            return tv;
        }

        // Base class, interfaces and type attributes of an imported aggregate (state Inheritance).
        internal void ResolveInheritance(AGGSYM agg)
        {
            // Skipped when already done, for source or unresolved types, and when this aggregate
            // is already being resolved further up the stack (Add returns false).
            if (agg.AggState >= AggStateEnum.Inheritance || agg.IsSource || agg.IsUnresolved || !resolving.Add(agg)) return;
            Type t = agg.Type;
            if (t.BaseType != null && !t.IsInterface)
            {
                AGGTYPESYM baseType = ImportTypeRef(t.BaseType, agg, null) as AGGTYPESYM;
                // The base is resolved first, so its attribute flags are final before they are
                // copied below.
                if (baseType != null) ResolveInheritance(baseType.GetAggregate());
                Compiler.SetBaseType(agg, baseType);
                if (t.IsEnum) agg.UnderlyingTypeSym = ImportTypeRef(t.GetEnumUnderlyingType(), agg, null) as AGGTYPESYM;
            }
            // Reflection lists every interface a type implements, inherited ones included; those
            // also on the base are left out. Example: D derives from B, B implements IDisposable,
            // D adds IComparable: only IComparable is recorded for D.
            Type[] inherited = t.BaseType != null ? t.BaseType.GetInterfaces() : Type.EmptyTypes;
            List<AGGTYPESYM> ifaces = new List<AGGTYPESYM>();
            foreach (Type i in t.GetInterfaces())
            {
                AGGTYPESYM iface = inherited.Contains(i) ? null : ImportTypeRef(i, agg, null) as AGGTYPESYM;
                // Interfaces that are not imported or are unresolved are left out.
                if (iface == null || iface.GetAggregate().IsUnresolved) continue;
                ResolveInheritance(iface.GetAggregate());
                ifaces.Add(iface);
            }
            Compiler.SetIfaces(agg, ifaces.ToArray());
            AGGSYM baseAgg = agg.GetBaseAgg();
            // A type is an attribute when it is System.Attribute or derives from an attribute.
            agg.IsAttribute = t.FullName == "System.Attribute" || (baseAgg != null && baseAgg.IsAttribute);
            if (agg.IsAttribute && baseAgg != null)
            {
                // Usage is inherited from the base first; ImportAttributes below replaces it if
                // the type has its own AttributeUsage.
                agg.AttributeClass = baseAgg.AttributeClass;
                agg.IsMultipleAttribute = baseAgg.IsMultipleAttribute;
            }
            ImportAttributes(agg, t.GetCustomAttributesData());
            agg.AggState = AggStateEnum.Inheritance;
            resolving.Remove(agg);
        }

        // The symbol of a type in a signature; class type variables are those of agg, method ones those of meth.
        // Null for a type that is not imported (not visible).
        TYPESYM ImportTypeRef(Type t, AGGSYM agg, METHSYM meth)
        {
            // Arrays keep their rank; pointers become pointer types; what remains is a by-ref
            // type, made a ref modifier here and turned into out by ImportParams where the
            // parameter is out.
            if (t.HasElementType)
            {
                TYPESYM elem = ImportTypeRef(t.GetElementType(), agg, meth);
                if (elem == null) return null;
                return t.IsArray ? Mgr.GetArray(elem, t.GetArrayRank()) : t.IsPointer ? Mgr.GetPtrType(elem) : (TYPESYM)Mgr.GetParamModifier(elem, false);
            }
            if (t.IsGenericParameter)
            {
                // Method type parameters come from meth, class ones from AllTypeVariables of agg,
                // or of the declaring type when agg is null. The position counts outer type
                // parameters too, matching the order of AllTypeVariables; out of range or no
                // variables gives null.
                TypeArray vars = t.DeclaringMethod != null ? meth?.TypeVariables : (agg ?? AggOf(t.DeclaringType, null))?.AllTypeVariables;
                return t.GenericParameterPosition < TypeArray.Size(vars) ? vars[t.GenericParameterPosition] : null;
            }
            // A constructed generic: every argument is imported first, and one that is not
            // imported makes the whole type null.
            if (t.IsGenericType && !t.IsGenericTypeDefinition)
            {
                Type def = t.GetGenericTypeDefinition();
                List<TYPESYM> args = new List<TYPESYM>();
                foreach (Type a in t.GetGenericArguments())
                {
                    TYPESYM arg = ImportTypeRef(a, agg, meth);
                    if (arg == null) return null;
                    args.Add(arg);
                }
                if (def.FullName == "System.Nullable`1") return Mgr.GetNubType(args[0]);
                AGGSYM defAgg = AggOf(def, agg);
                // Null also when the argument count differs from the definition's total type
                // variables.
                return defAgg == null || defAgg.AllTypeVariables.Count != args.Count ? null : Mgr.GetInstAgg(defAgg, Mgr.AllocParams(args));
            }
            if (t.FullName == "System.Void") return Mgr.GetVoid();
            AGGSYM tAgg = AggOf(t, agg);
            // The open Nullable`1 definition becomes a nullable of its own type variable; any
            // other type gives its aggregate's own type, or null when there is no aggregate.
            return tAgg != null && t.FullName == "System.Nullable`1" ? Mgr.GetNubType(tAgg.TypeVariables[0]) : (TYPESYM)tAgg?.GetThisType();
        }

        // The aggregate of a type definition: imported (its namespace loaded if need be) or unresolved.
        AGGSYM AggOf(Type t, AGGSYM from)
        {
            AGGSYM agg;
            string key = t.AssemblyQualifiedName;
            // Found: already imported or already made unresolved.
            if (aggs.TryGetValue(key, out agg)) return agg;
            INFILESYM infile;
            if (infileOfModule.TryGetValue(t.Module, out infile) || infileOfAssembly.TryGetValue(t.Assembly.FullName, out infile))
            {
                Type top = t;
                while (top.IsNested) top = top.DeclaringType;
                // The owning file is referenced: the top-level type's namespace is loaded from
                // that file through any alias, and the table is read again. It can still be null,
                // for example a non-public type that Internals excludes.
                LoadTypesInNsAid(NamespaceOf(top.Namespace), -1, infile);
                aggs.TryGetValue(key, out agg);
                return agg;
            }
            // The assembly is not referenced at all.
            return Unresolved(t, from);
        }

        // A type of an assembly that is not referenced: using it reports CS0012.
        AGGSYM Unresolved(Type t, AGGSYM from)
        {
            // For a nested type the outer type is found or made unresolved first, recursively.
            PARENTSYM parent = t.IsNested ? (PARENTSYM)AggOf(t.DeclaringType, from) : NamespaceOf(t.Namespace);
            UNRESAGGSYM agg = Mgr.AddGlobalSym(new UNRESAGGSYM(), AggName(t), parent) as UNRESAGGSYM;
            agg.SymbolManager = Mgr;
            agg.AliasBits = new BitSet();
            // Marked with the unresolved alias; ModuleErr keeps the file of the aggregate that
            // referred to the type, for reporting.
            agg.AliasBits.SetBit(BSYMMGR.kaidUnresolved);
            agg.AssemblyName = t.Assembly.FullName;
            agg.ModuleErr = from?.GetInputFile();
            agg.Access = ACCESS.PUBLIC;
            AddTypeVariables(agg, t.IsGenericTypeDefinition ? t.GetGenericArguments() : Type.EmptyTypes);
            agg.AggState = AggStateEnum.Declared;
            // Cached, so later references reuse the same unresolved symbol.
            aggs[t.AssemblyQualifiedName] = agg;
            return agg;
        }

        /// <summary>
        /// Inheritance comes first, then the outer type's bounds, then this type's own type
        /// variables.
        /// </summary>
        internal void DefineBounds(AGGSYM agg)
        {
            ResolveInheritance(agg);
            if (agg.AggState >= AggStateEnum.Bounds || agg.IsUnresolved) return;
            if (agg.ParentSym is AGGSYM) DefineBounds((AGGSYM)agg.ParentSym);
            SetBounds(agg.TypeVariables, agg.GenericParameterTypes, agg, null);
            agg.AggState = AggStateEnum.Bounds;
        }

        /// <summary>
        /// Every bound is set before any is resolved, so a bound naming another type variable of
        /// the same list finds it ready. For method variables TotalIndex equals Index.
        /// </summary>
        void SetBounds(TypeArray vars, Type[] gps, AGGSYM agg, METHSYM meth)
        {
            foreach (TYVARSYM tv in vars.List)
            {
                List<TYPESYM> bounds = new List<TYPESYM>();
                foreach (Type c in gps[tv.TotalIndex].GetGenericParameterConstraints())
                {
                    TYPESYM b = ImportTypeRef(c, agg, meth);
                    // A struct-constrained variable carries System.ValueType as a constraint in
                    // metadata; it is dropped because the value constraint already covers it.
                    if (b != null && !(tv.HasValueConstraint() && c.FullName == "System.ValueType")) bounds.Add(b);
                }
                Compiler.SetBounds(tv, Mgr.AllocParams(bounds), false);
            }
            foreach (TYVARSYM tv in vars.List) Compiler.ResolveBounds(tv, true);
        }

        // The members of an imported aggregate (state PreparedMembers: nothing else is done to imported types).
        internal void DefineImportedType(AGGSYM agg)
        {
            DefineBounds(agg);
            if (agg.AggState >= AggStateEnum.DefinedMembers || agg.IsUnresolved) return;
            // The base's members are defined first.
            if (agg.GetBaseAgg() != null) Compiler.EnsureState(agg.GetBaseAgg(), AggStateEnum.DefinedMembers);
            Type t = agg.Type;
            INFILESYM infile = agg.GetInputFile();
            AGGDECLSYM decl = agg.FirstDeclSym;
            Dictionary<MethodInfo, METHSYM> accessors = new Dictionary<MethodInfo, METHSYM>();
            string defaultMember = null;
            foreach (CustomAttributeData a in t.GetCustomAttributesData())
                if (a.AttributeType.FullName == PredefType.FullName(PREDEFTYPE.DEFAULTMEMBER)) defaultMember = a.ConstructorArguments[0].Value as string;

            foreach (FieldInfo f in t.GetFields(AllDeclared))
            {
                // An enum's special instance field, which holds the value, is not imported.
                if (f.IsSpecialName && agg.IsEnum) continue;
                ACCESS access = AccessOf((MethodAttributes)(int)(f.Attributes & FieldAttributes.FieldAccessMask));
                // Invisible fields and fields of a type that is not imported are skipped.
                TYPESYM type = Visible(access, infile) ? ImportTypeRef(f.FieldType, agg, null) : null;
                if (type == null) continue;
                MEMBVARSYM field = Mgr.CreateMember(SYMKIND.MEMBVARSYM, f.Name, agg, decl) as MEMBVARSYM;
                field.FieldInfo = f;
                field.ImportedFieldToken = f.MetadataToken;
                field.Access = access;
                field.TypeSym = type;
                field.IsStatic = f.IsStatic;
                field.IsReadOnly = f.IsInitOnly;
                field.IsConst = f.IsLiteral;
                // Volatile is read from the required IsVolatile custom modifier.
                field.IsVolatile = f.GetRequiredCustomModifiers().Any(m => m.FullName == "System.Runtime.CompilerServices.IsVolatile");
                if (f.IsLiteral) field.ConstVal = new CONSTVAL(f.GetRawConstantValue());
                // A static readonly field with DecimalConstantAttribute is imported as a const
                // holding the attribute's decimal value.
                foreach (CustomAttributeData a in ImportAttributes(field, f.GetCustomAttributesData()))
                    if (a.AttributeType.FullName == PredefType.FullName(PREDEFTYPE.DECIMALCONSTANT) && f.IsStatic && f.IsInitOnly)
                    {
                        field.IsConst = true;
                        field.IsReadOnly = false;
                        field.ConstVal = new CONSTVAL(f.GetCustomAttributes(false).OfType<System.Runtime.CompilerServices.DecimalConstantAttribute>().First().Value);
                    }
                    else if (a.AttributeType.FullName == PredefType.FullName(PREDEFTYPE.FIXEDBUFFER))
                    {
                        // A fixed buffer: its type is a pointer to the element; the nested struct holds the storage.
                        TYPESYM elem = ImportTypeRef((Type)a.ConstructorArguments[0].Value, agg, null);
                        // The element type is not imported; the field keeps its plain type.
                        if (elem == null) continue;
                        // The field's own metadata type is the nested storage struct, whose
                        // members are defined at once.
                        DefineImportedType(field.FixedAggSym = type.GetAggregate());
                        field.TypeSym = Mgr.GetPtrType(elem);
                    }
            }

            // Constructors and methods are imported first and remembered by MethodInfo, so
            // properties and events can link their accessors to the same symbols; ImportMethod
            // gives null for invisible methods and static constructors.
            foreach (MethodBase m in t.GetConstructors(AllDeclared).Cast<MethodBase>().Concat(t.GetMethods(AllDeclared)))
            {
                METHSYM meth = ImportMethod(m, agg, decl, infile);
                if (meth != null && m is MethodInfo) accessors[(MethodInfo)m] = meth;
            }

            foreach (PropertyInfo p in t.GetProperties(AllDeclared))
            {
                METHSYM get = Accessor(p.GetGetMethod(true), accessors), set = Accessor(p.GetSetMethod(true), accessors);
                // A property is kept only when at least one of its accessors was imported.
                if (get == null && set == null) continue;
                ParameterInfo[] pars = p.GetIndexParameters();
                // Only a parameterised property named by DefaultMember becomes an indexer; other
                // parameterised properties are marked to be used through their methods.
                bool isIndexer = pars.Length > 0 && p.Name == defaultMember;
                TypeArray parTypes = ImportParams(pars, agg, null);
                TYPESYM type = ImportTypeRef(p.PropertyType, agg, null);
                if (type == null || parTypes == null) continue;
                PROPSYM prop = Mgr.CreateMember(isIndexer ? new INDEXERSYM() : Mgr.NewSym(SYMKIND.PROPSYM),
                    isIndexer ? Compiler.NameManager.GetPredefinedName(PREDEFNAME.INDEXERINTERNAL) : p.Name, agg, decl) as PROPSYM;
                if (isIndexer) ((INDEXERSYM)prop).RealName = p.Name;
                prop.PropertyInfo = p;
                prop.ImportedMemberInfo = p;
                prop.ImportedMethPropToken = p.MetadataToken;
                prop.IsOperator = isIndexer;
                prop.UseMethodInstead = pars.Length > 0 && !isIndexer;
                prop.ReturnTypeSym = type;
                prop.ParameterTypes = parTypes;
                prop.IsParameterArray = pars.Length > 0 && IsParamArray(pars[pars.Length - 1]);
                prop.GetMethodSym = get;
                prop.SetMethodSym = set;
                METHSYM any = get ?? set;
                prop.IsStatic = any.IsStatic;
                prop.IsOverride = any.IsOverride;
                // Larger ACCESS values are more accessible (see Visible), so with both accessors
                // the property takes the more accessible one: protected get and public set give
                // public.
                prop.Access = get != null && set != null && set.Access > get.Access ? set.Access : any.Access;
                prop.HideByName = any.HideByName;
                // The accessors are tied back to the property.
                foreach (METHSYM acc in new[] { get, set }) if (acc != null) { acc.PropertySym = prop; acc.MethodKind = MethodKindEnum.PropAccessor; }
                ImportAttributes(prop, p.GetCustomAttributesData());
            }

            foreach (EventInfo e in t.GetEvents(AllDeclared))
            {
                METHSYM add = Accessor(e.GetAddMethod(true), accessors), remove = Accessor(e.GetRemoveMethod(true), accessors);
                TYPESYM type = ImportTypeRef(e.EventHandlerType, agg, null);
                // An event needs both its add and its remove accessor and an imported handler
                // type.
                if (add == null || remove == null || type == null) continue;
                EVENTSYM ev = Mgr.CreateMember(SYMKIND.EVENTSYM, e.Name, agg, decl) as EVENTSYM;
                ev.EventInfo = e;
                ev.ImportedEventToken = e.MetadataToken;
                ev.TypeSym = type;
                ev.AddMethodSym = add;
                ev.RemoveMethodSym = remove;
                ev.IsStatic = add.IsStatic;
                ev.IsOverride = add.IsOverride;
                ev.Access = add.Access;
                add.EventSym = remove.EventSym = ev;
                add.MethodKind = remove.MethodKind = MethodKindEnum.EventAccessor;
                ImportAttributes(ev, e.GetCustomAttributesData());
            }
            agg.AggState = AggStateEnum.PreparedMembers;
        }

        /// <summary>
        /// The symbol created for m, or null when m is absent or was not imported.
        /// </summary>
        static METHSYM Accessor(MethodInfo m, Dictionary<MethodInfo, METHSYM> accessors)
        {
            METHSYM meth;
            return m != null && accessors.TryGetValue(m, out meth) ? meth : null;
        }

        /// <summary>
        /// The params modifier is marked in metadata by an attribute on the last parameter.
        /// </summary>
        static bool IsParamArray(ParameterInfo p) =>
            p.GetCustomAttributesData().Any(a => a.AttributeType.FullName == PredefType.FullName(PREDEFTYPE.PARAMS));

        /// <summary>
        /// Null as soon as one parameter type is not imported.
        /// </summary>
        TypeArray ImportParams(ParameterInfo[] pars, AGGSYM agg, METHSYM meth)
        {
            List<TYPESYM> types = new List<TYPESYM>();
            foreach (ParameterInfo p in pars)
            {
                TYPESYM type = ImportTypeRef(p.ParameterType, agg, meth);
                if (type == null) return null;
                // A by-ref parameter flagged out and not in becomes out: metadata for out int x
                // gives a ref int, turned into out int here.
                if (type.IsPARAMMODSYM && p.IsOut && !p.IsIn) type = Mgr.GetParamModifier(((PARAMMODSYM)type).ParamTypeSym, true);
                types.Add(type);
            }
            return Mgr.AllocParams(types);
        }

        METHSYM ImportMethod(MethodBase m, AGGSYM agg, AGGDECLSYM decl, INFILESYM infile)
        {
            ACCESS access = AccessOf(m.Attributes);
            // Private members, and internal ones from files Internals excludes, are not imported;
            // static constructors never are.
            if (!Visible(access, infile) || (m.IsConstructor && m.IsStatic)) return null;
            METHSYM meth = Mgr.CreateMember(SYMKIND.METHSYM, m.Name, agg, decl) as METHSYM;
            meth.Access = access;
            meth.ImportedMemberInfo = m;
            meth.ImportedMethPropToken = m.MetadataToken;
            meth.IsStatic = m.IsStatic;
            meth.IsMetadataVirtual = m.IsVirtual;
            // Virtual and final, as for sealed overrides or interface implementations, is not
            // virtual to the compiler; IsMetadataVirtual keeps the raw flag.
            meth.IsVirtual = m.IsVirtual && !m.IsFinal;
            meth.IsAbstract = m.IsAbstract;
            meth.IsNewSlot = (m.Attributes & MethodAttributes.VtableLayoutMask) == MethodAttributes.NewSlot;
            // A virtual method reusing a slot is an override, except in an interface.
            meth.IsOverride = m.IsVirtual && !meth.IsNewSlot && !agg.IsInterface;
            // Methods without hide-by-signature hide every inherited member of the same name.
            meth.HideByName = !m.IsHideBySig;
            meth.IsOperator = m.IsSpecialName && m.Name.StartsWith("op_");
            meth.IsVarargs = (m.CallingConvention & CallingConventions.VarArgs) != 0;
            // Kind by name: op_Implicit and op_Explicit are conversions, Invoke on a delegate is
            // its invoke method, and a parameterless virtual Finalize is the destructor.
            meth.MethodKind = m.IsConstructor ? MethodKindEnum.Ctor : m.Name == "op_Implicit" ? MethodKindEnum.ImplicitConv :
                m.Name == "op_Explicit" ? MethodKindEnum.ExplicitConv : agg.IsDelegate && m.Name == "Invoke" ? MethodKindEnum.Invoke :
                m.Name == "Finalize" && m.IsVirtual && m.GetParameters().Length == 0 ? MethodKindEnum.Dtor : MethodKindEnum.None;
            if (m is ConstructorInfo) meth.ConstructorInfo = (ConstructorInfo)m; else meth.MethodInfo = (MethodInfo)m;
            Type[] gps = m.IsGenericMethodDefinition ? m.GetGenericArguments() : Type.EmptyTypes;
            meth.GenericParameterTypes = gps;
            // Method type variables have no outer ones, so Index and TotalIndex are both their
            // position.
            meth.TypeVariables = Mgr.AllocParams(gps.Select((gp, i) => (TYPESYM)CreateTyVar(gp, meth, i, i, true)));
            ParameterInfo[] pars = m.GetParameters();
            meth.ParameterTypes = ImportParams(pars, agg, meth);
            meth.ReturnTypeSym = m is MethodInfo ? ImportTypeRef(((MethodInfo)m).ReturnType, agg, meth) : Mgr.GetVoid();
            if (meth.ParameterTypes == null || meth.ReturnTypeSym == null)
            {
                // A type that is not imported: the method stays, unusable.
                meth.ParameterTypes = meth.ParameterTypes ?? BSYMMGR.EmptyTypeArray;
                meth.ReturnTypeSym = meth.ReturnTypeSym ?? Mgr.GetErrorSym();
                meth.SetBogus(true);
                return meth;
            }
            // Bounds and the rest are only set for methods whose signature was fully imported.
            SetBounds(meth.TypeVariables, gps, agg, meth);
            meth.IsParameterArray = pars.Length > 0 && IsParamArray(pars[pars.Length - 1]);
            ImportAttributes(meth, m.GetCustomAttributesData());
            return meth;
        }

        // Obsolete, CLSCompliant, Conditional, Extension and AttributeUsage; returns the attributes.
        IList<CustomAttributeData> ImportAttributes(SYM sym, IList<CustomAttributeData> attrs)
        {
            // Each recognised attribute sets flags on sym; others are ignored here but are still
            // returned for the caller's own checks.
            foreach (CustomAttributeData a in attrs)
            {
                IList<CustomAttributeTypedArgument> args = a.ConstructorArguments;
                switch (a.AttributeType.FullName)
                {
                    case "System.ObsoleteAttribute":
                        // Obsolete: the optional first argument is the message and the optional
                        // second one the error flag.
                        sym.SetDeprecated(args.Count > 1 && (bool)args[1].Value, args.Count > 0 ? args[0].Value as string : null);
                        break;
                    case "System.CLSCompliantAttribute":
                        sym.HasCLSAttribute = true;
                        sym.IsCLS = (bool)args[0].Value;
                        break;
                    case "System.Diagnostics.ConditionalAttribute":
                        METHSYM meth = sym as METHSYM;
                        if (meth != null && meth.ConditionalSymbolNameList == null) meth.ConditionalSymbolNameList = new List<string>();
                        (meth != null ? meth.ConditionalSymbolNameList : ((AGGSYM)sym).ConditionalSymbolNameList).Add(args[0].Value as string);
                        break;
                    case "System.Runtime.CompilerServices.ExtensionAttribute":
                        // An extension method also marks its containing class as having extension
                        // methods.
                        if (sym is METHSYM) { ((METHSYM)sym).IsExtension = true; ((METHSYM)sym).ClassSym.HasExtensionMethods = true; }
                        else if (sym is AGGSYM) ((AGGSYM)sym).HasExtensionMethods = true;
                        break;
                    case "System.AttributeUsageAttribute":
                        AGGSYM agg = (AGGSYM)sym;
                        // The first argument gives the valid targets; the AllowMultiple named
                        // argument sets multiple use.
                        agg.AttributeClass = (AttributeTargets)args[0].Value;
                        foreach (CustomAttributeNamedArgument n in a.NamedArguments)
                            if (n.MemberName == "AllowMultiple") agg.IsMultipleAttribute = (bool)n.TypedValue.Value;
                        break;
                }
            }
            return attrs;
        }

        internal AssemblyName GetOutputAssemblyName(OUTFILESYM outfile, out string outputName)
        {
            outputName = outfile.Name;
            // The name comes from the module assembly name option, else the output file name
            // without extension; outputName is the full file name.
            return new AssemblyName(Compiler.OptionManager.ModuleAssemblyName ?? Path.GetFileNameWithoutExtension(outfile.Name));
        }

        // An InternalsVisibleTo name: a valid assembly name without version, culture or processor architecture.
        internal bool CheckFriendAssemblyName(BASENODE tree, string friendName, OUTFILESYM outfile)
        {
            AssemblyName name;
            // A string that cannot be parsed as an assembly name counts as invalid.
            try { name = new AssemblyName(friendName); }
            catch (Exception) { name = null; }
            if (name == null || string.IsNullOrEmpty(name.Name))
            {
                Compiler.Error(tree, CSCERRID.WRN_InvalidAssemblyName, new ErrArg(friendName));
                return false;
            }
            if (name.Version != null || !string.IsNullOrEmpty(name.CultureName) || name.ProcessorArchitecture != ProcessorArchitecture.None)
            {
                Compiler.Error(tree, CSCERRID.ERR_FriendAssemblyBadArgs, new ErrArg(friendName));
                return false;
            }
            return true;
        }

        // A referenced assembly that grants friend access to, or refers to, the output: its name must match the output's.
        internal void ConfirmMatchesThisAssembly(AssemblyName assemblyName, string outputName, string nameRef, List<SYM> symList, bool isFriendAssemblyRefOnly)
        {
            AssemblyName refName = new AssemblyName(nameRef);
            byte[] key = refName.GetPublicKey(), ours = assemblyName.GetPublicKey();
            // Nothing to check when the reference has no public key or its key equals the
            // output's.
            if (key == null || key.Length == 0 || (ours != null && key.SequenceEqual(ours))) return;
            foreach (SYM sym in symList)
                if (!isFriendAssemblyRefOnly || ((INFILESYM)sym).FriendAccessUsed)
                    Compiler.ErrorRef(null, CSCERRID.ERR_FriendRefNotEqualToThis, new ErrArgRef(sym.Name), new ErrArgRef(outputName));
        }
    }
}
