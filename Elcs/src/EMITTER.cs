/*
 * Turns the symbols of one output file into Reflection.Emit builders, and turns the symbols that
 * generated IL refers to back into reflection members. Calls go per output file. BeginOutputFile
 * resets the per-file state. Then come the aggregate definitions, their bases and bounds, and
 * their members; methods must come before the properties and events whose accessors they name.
 * EndOutputFile rewrites the recorded interface overrides and the method tokens at the end.
 * Members of generic instantiations are cached in TypeMemTokMap, which AllocTypeMemberMap creates
 * and Term drops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.SymbolStore;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Elcs
{
    // Defines the types and members of the output through Reflection.Emit and resolves the symbols that IL refers
    // to into their reflection objects (SSCLI EMITTER), in the order CLSDREC calls it per output file.
    internal class EMITTER
    {
        internal COMPILER Compiler;
        /// <summary>
        /// Used only by the generic-instantiation paths of GetMethodInfo, GetConstructorInfo and
        /// GetFieldInfo; it stays null until AllocTypeMemberMap runs.
        /// </summary>
        internal TypeMemTokMap TypeMemTokMap;
        /// <summary>
        /// The output file between BeginOutputFile and EndOutputFile; top-level types are defined
        /// in its module.
        /// </summary>
        OUTFILESYM outfile;
        TypeBuilder globalType;     // <PrivateImplementationDetails>: the data of constant arrays
        /// <summary>
        /// Numbers the data fields of globalType as "$$0", "$$1" and so on; it is reset together
        /// with globalType for each output file.
        /// </summary>
        int globalFields;
        /// <summary>
        /// Methods whose override was declared against a method of an instantiated builder type;
        /// EndOutputFile replaces those declarations and then empties the list.
        /// </summary>
        readonly List<MethodBuilder> implsOnBuilders = new List<MethodBuilder>();
        /// <summary>
        /// One document writer per input file, reused by every sequence point of that file; only
        /// Term empties it.
        /// </summary>
        readonly Dictionary<INFILESYM, ISymbolDocumentWriter> documents = new Dictionary<INFILESYM, ISymbolDocumentWriter>();
        /// <summary>
        /// The runtime class of the Type objects that the runtime itself creates; IsBuilt compares
        /// against it to tell builder types, and types made of them, apart.
        /// </summary>
        static readonly Type runtimeType = typeof(object).GetType();

        internal EMITTER(COMPILER compiler) { Compiler = compiler; }

        /// <summary>
        /// Drops the member cache and the document writers; AllocTypeMemberMap must run again
        /// before generic members are resolved.
        /// </summary>
        internal void Term() { TypeMemTokMap = null; documents.Clear(); }
        internal void AllocTypeMemberMap() { TypeMemTokMap = new TypeMemTokMap(Compiler); }

        internal void BeginOutputFile(OUTFILESYM outfileSym)
        {
            // After this reset, the next GetGlobalFieldDef defines a fresh data type in the new
            // module, with its fields numbered from zero again.
            outfile = outfileSym;
            globalType = null;
            globalFields = 0;
        }

        // Mono's writer takes no MethodOnTypeBuilderInst as a MethodImpl: once the types exist, their runtime method.
        // It writes an interface method's token as defined: make it the row Save gives (rows go by type).
        internal unsafe void EndOutputFile(bool writeFile)
        {
            // Reads each recorded builder's list of overridden declarations through a non-public
            // field and replaces every entry in place with what the module's non-public
            // RuntimeResolve gives for it.
            FieldInfo f = typeof(MethodBuilder).GetField("override_methods", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo resolve = typeof(ModuleBuilder).GetMethod("RuntimeResolve", BindingFlags.NonPublic | BindingFlags.Static);
            foreach (MethodInfo[] o in implsOnBuilders.Select(mb => (MethodInfo[])f.GetValue(mb)))
                for (int i = 0; i < o.Length; i++) o[i] = (MethodInfo)resolve.Invoke(null, new object[] { o[i] });
            // 0x6000001 is the metadata token of the first MethodDef row; a collects the module's
            // methods by consecutive tokens and stops at the first token that ResolveMethod
            // rejects with an exception.
            var a = new List<MethodBase>(); int n = 0x6000001;
            try { for (;;) a.Add(outfile.ModuleBuilder.ResolveMethod(n + a.Count)); } catch { }
            // n counts again from the first row, one per method, in the order of the declaring
            // types' tokens; only methods declared on non-generic interfaces take that count.
            foreach (var m in a.OrderBy(m => m.DeclaringType.MetadataToken))
            {
                if (m.DeclaringType.IsInterface && !m.DeclaringType.IsGenericType) *(int*)(m.MethodHandle.Value + 4) = n;
                n++;
            }
            // Ends the per-file state; outfile stays null until the next BeginOutputFile.
            implsOnBuilders.Clear();
            outfile = null;
        }

        /// <summary>
        /// Creates the data type only when GetGlobalFieldDef defined one for this output.
        /// </summary>
        internal void CreateGlobalType() { globalType?.CreateType(); }

        /// <summary>
        /// Only an exe or a winexe gets an entry point; for any other target, naming a main class
        /// is an error and nothing is searched.
        /// </summary>
        internal void FindEntryPoint(OUTFILESYM outfileSym)
        {
            string mainClass = outfileSym.MainClassName;
            if (outfileSym.Target != TargetType.Exe && outfileSym.Target != TargetType.WinExe)
            {
                if (mainClass != null) Compiler.Error(CSCERRID.ERR_NoMainOnDLL);
                return;
            }
            List<METHSYM> found = new List<METHSYM>();
            AGGSYM cls = null;
            // Input files are chained by NextSym from FirstInFileSym, and a file without a root
            // namespace declaration is skipped.
            for (INFILESYM f = outfileSym.FirstInFileSym(); f != null; f = f.NextSym as INFILESYM)
                if (f.RootNsDeclSym != null)
                    ForEachAgg(f.RootNsDeclSym, agg =>
                    {
                        // Without a main class name, every aggregate adds its candidates; with
                        // one, only the aggregate whose dotted full name equals that name is kept.
                        if (mainClass == null) FindEntryPointInClass(agg, found);
                        else if (FullName(agg) == mainClass) cls = agg;
                    });
            if (mainClass != null)
            {
                // With a main class, each failure ends the search at its first error: the name is
                // not found, the aggregate is not a class or struct, or it has no valid Main.
                // Invalid Mains only drew warnings from FindEntryPointInClass.
                if (cls == null) { Compiler.Error(CSCERRID.ERR_MainClassNotFound, new ErrArg(mainClass)); return; }
                if (!cls.IsClass && !cls.IsStruct) { Compiler.ErrorRef(null, CSCERRID.ERR_MainClassNotClass, new ErrArgRef(cls)); return; }
                FindEntryPointInClass(cls, found);
                if (found.Count == 0) { Compiler.ErrorRef(null, CSCERRID.ERR_NoMainInClass, new ErrArgRef(cls)); return; }
            }
            // With exactly one candidate, the output takes the name of that candidate's input
            // file; with none or several, it takes the first input file's name before the errors
            // below are reported.
            if (outfileSym.IsUnnamed)   // an exe is named after the file of its Main
                Compiler.GlobalSymbolManager.SetOutFileName(found.Count == 1 ? found[0].GetInputFile() : outfileSym.FirstInFileSym());
            // The messages name the output by its full path when it has file info.
            string name = outfileSym.FileInfo != null ? outfileSym.FileInfo.FullName : outfileSym.Name;
            // No candidate gives one error, and several give one error per candidate; only a
            // single candidate becomes EntryMethodSym.
            if (found.Count == 0) Compiler.Error(CSCERRID.ERR_NoEntryPoint, new ErrArg(name));
            else if (found.Count > 1) foreach (METHSYM m in found) Compiler.ErrorRef(null, CSCERRID.ERR_MultipleEntryPoints, new ErrArgRef(name), new ErrArgRef(m));
            else outfileSym.EntryMethodSym = found[0];
        }

        // Every static Main returning void or int that takes nothing or a string[] is a candidate.
        void FindEntryPointInClass(AGGSYM agg, List<METHSYM> found)
        {
            // Only direct children named Main are checked. Example: static int Main(string[] a) is
            // added. static void Main(string[,] a) fails on rank and static void Main(int x) fails
            // on element type, both with WRN_InvalidMainSig. A valid Main in a generic class, or
            // with type parameters of its own, gets WRN_MainCantBeGeneric. No warned method
            // becomes a candidate.
            for (SYM s = agg.FirstChildSym; s != null; s = s.NextSym)
            {
                METHSYM m = s as METHSYM;
                if (m == null || m.Name != "Main") continue;
                TypeArray p = m.ParameterTypes;
                ARRAYSYM arr = TypeArray.Size(p) == 1 ? p[0] as ARRAYSYM : null;
                if (!m.IsStatic || !(m.ReturnTypeSym.IsVOIDSYM || m.ReturnTypeSym.IsPredefType(PREDEFTYPE.INT)) ||
                    TypeArray.Size(p) > 1 || TypeArray.Size(p) == 1 && (arr == null || arr.Rank != 1 || !arr.ElementTypeSym.IsPredefType(PREDEFTYPE.STRING)))
                    Compiler.ErrorRef(null, CSCERRID.WRN_InvalidMainSig, new ErrArgRef(m));
                else if (TypeArray.Size(agg.AllTypeVariables) > 0 || TypeArray.Size(m.TypeVariables) > 0)
                    Compiler.ErrorRef(null, CSCERRID.WRN_MainCantBeGeneric, new ErrArgRef(m));
                else found.Add(m);
            }
        }

        // Each aggregate declared in the namespace declaration, nested ones too (partial ones once).
        static void ForEachAgg(DECLSYM decl, Action<AGGSYM> action)
        {
            // Recurses into nested namespace declarations. An aggregate is visited only through
            // its declaration marked IsFirst, so a partial type split over several declarations
            // reaches action once.
            for (SYM s = decl.FirstChildSym; s != null; s = s.NextSym)
                if (s is NSDECLSYM) ForEachAgg((NSDECLSYM)s, action);
                else if (s is AGGDECLSYM && ((AGGDECLSYM)s).IsFirst) ForEachNested(((AGGDECLSYM)s).AggSym, action);
        }

        static void ForEachNested(AGGSYM agg, Action<AGGSYM> action)
        {
            // Preorder: each aggregate is passed before the aggregates nested among its child
            // symbols.
            action(agg);
            for (SYM s = agg.FirstChildSym; s != null; s = s.NextSym) if (s is AGGSYM) ForEachNested((AGGSYM)s, action);
        }

        /// <summary>
        /// Joins names with dots up through enclosing aggregates and named namespaces, stopping at
        /// the namespace with an empty name. Example: C nested in B in namespace N gives "N.B.C"; a
        /// top-level C in the unnamed namespace gives "C".
        /// </summary>
        static string FullName(SYM s) =>
            s.ParentSym is AGGSYM || s.ParentSym is NSSYM && !string.IsNullOrEmpty(s.ParentSym.Name) ? FullName(s.ParentSym) + "." + s.Name : s.Name;

        static string TypeName(TYPESYM t)
        {
            AGGTYPESYM ats = t as AGGTYPESYM;
            if (ats == null) return t.Name;
            string args = TypeArray.Size(ats.TypeArguments) > 0 ? "<" + string.Join(",", ats.TypeArguments.List.Select(TypeName)) + ">" : "";
            return FullName(ats.GetAggregate()) + args;
        }

        // An explicit interface implementation is named after the interface member: "N.I.M".
        static string MemberName(METHPROPSYM s) =>
            s.IsExplicitImplementation ? TypeName(s.SlotSymWithType.AggTypeSym) + "." + MemberName((METHPROPSYM)s.SlotSymWithType.Sym) : s is PROPSYM ? ((PROPSYM)s).GetRealName() : s.Name;

        // The access bits, equal in TypeAttributes (nested), MethodAttributes and FieldAttributes.
        static int AccessBits(ACCESS a)
        {
            // The CLI access codes shared by MethodAttributes and FieldAttributes: 6 public, 5
            // family-or-assembly, 4 family, 3 assembly. Every other access, private included,
            // gives 1, which is private.
            switch (a)
            {
                case ACCESS.PUBLIC: return 6;
                case ACCESS.INTERNALPROTECTED: return 5;
                case ACCESS.PROTECTED: return 4;
                case ACCESS.INTERNAL: return 3;
                default: return 1;
            }
        }

        static bool HasStaticCtor(AGGSYM agg)
        {
            for (SYM s = agg.FirstChildSym; s != null; s = s.NextSym)
            {
                METHSYM m = s as METHSYM;
                // Only a static constructor that is not compiler-generated keeps BeforeFieldInit
                // off.
                if (m != null && m.IsCtor && m.IsStatic && !m.IsCompilerGeneratedCtor) return true;
            }
            return false;
        }

        internal void EmitAggregateDef(AGGSYM agg)
        {
            AGGSYM outer = agg.ParentSym as AGGSYM;
            // A top-level type is only public or not public. A nested type's access comes from the
            // array, indexed by the ACCESS value, so the array's order follows that enum. Its
            // entries are nested visibility codes: 2 NestedPublic, 3 NestedPrivate, 4
            // NestedFamily, 5 NestedAssembly, 7 NestedFamORAssem.
            TypeAttributes attrs = outer == null ? (agg.Access == ACCESS.PUBLIC ? TypeAttributes.Public : TypeAttributes.NotPublic)
                : (TypeAttributes)new[] { 3, 3, 5, 4, 7, 2 }[(int)agg.Access];   // Nested Private, Assembly, Family, FamORAssem, Public
            // Interfaces are abstract. Classes and structs get BeforeFieldInit unless they declare
            // a static constructor. Structs are always sealed with sequential layout, and every
            // other kind is sealed.
            switch (agg.AggKind)
            {
                case AggKindEnum.Interface: attrs |= TypeAttributes.Interface | TypeAttributes.Abstract; break;
                case AggKindEnum.Class:
                    if (agg.IsAbstract) attrs |= TypeAttributes.Abstract;
                    if (agg.IsSealed) attrs |= TypeAttributes.Sealed;
                    if (!HasStaticCtor(agg)) attrs |= TypeAttributes.BeforeFieldInit;
                    break;
                case AggKindEnum.Struct:
                    attrs |= TypeAttributes.Sealed | TypeAttributes.SequentialLayout;
                    if (!HasStaticCtor(agg)) attrs |= TypeAttributes.BeforeFieldInit;
                    break;
                default: attrs |= TypeAttributes.Sealed; break;
            }
            // The metadata name carries a backtick and the count of the type's own type variables
            // only, so Outer<T>.Inner<U> is named "Inner`1".
            string name = agg.Name + (TypeArray.Size(agg.TypeVariables) > 0 ? "`" + agg.TypeVariables.Count : "");
            // A nested type that a field of the outer aggregate names as its FixedAggSym is a
            // fixed-size buffer. It gets an explicit size: the field's constant length times
            // FUNCBREC.SizeOf of its first child's type. A length of 8 with an element size of 2
            // gives 16.
            MEMBVARSYM buf = outer == null ? null : SymIterator<SYM>.Children<MEMBVARSYM>(outer).FirstOrDefault(f => f.FixedAggSym == agg);
            // A nested type is defined under the outer TypeBuilder, which must already exist. A
            // top-level type is namespace-qualified unless its parent's name is empty.
            agg.TypeBuilder = outer != null ? outer.TypeBuilder.DefineNestedType(name, attrs, null, buf == null ? 0 : buf.ConstVal.GetInt() * FUNCBREC.SizeOf(((VARSYM)agg.FirstChildSym).TypeSym))
                : outfile.ModuleBuilder.DefineType(string.IsNullOrEmpty(agg.ParentSym.Name) ? name : FullName(agg.ParentSym) + "." + name, attrs);
            // A nested type also declares the type variables of its enclosing types
            // (AllTypeVariables); the resulting builders are what EmitTypeVarBounds constrains.
            if (TypeArray.Size(agg.AllTypeVariables) > 0)
                agg.GenericParameterTypes = agg.TypeBuilder.DefineGenericParameters(agg.AllTypeVariables.List.Select(t => t.Name).ToArray());
            if (buf != null) { CompilerGeneratedAttrBind.EmitAttribute(Compiler, agg.TypeBuilder); UnsafeValueTypeAttrBind.EmitAttribute(Compiler, agg.TypeBuilder); }
            // An enum's value is the special instance field value__ of the underlying type.
            if (agg.IsEnum)
                agg.TypeBuilder.DefineField("value__", GetType(agg.UnderlyingTypeSym, agg, null),
                    FieldAttributes.Public | FieldAttributes.SpecialName | FieldAttributes.RTSpecialName);
        }

        internal void EmitAggregateBases(AGGSYM agg)
        {
            TypeBuilder tb = agg.TypeBuilder;
            // Interfaces get no parent.
            if (!agg.IsInterface && agg.BaseClassSym != null) tb.SetParent(GetType(agg.BaseClassSym, agg, null));
            // agg<T> as agg itself where implemented explicitly, or Mono cannot load agg<int>
            if (agg.Interfaces != null) foreach (AGGTYPESYM i in agg.Interfaces.List) tb.AddInterfaceImplementation(i.AllTypeArguments.Count > 0 && SymIterator<SYM>.Children<METHSYM>(agg).Any(m => m.SlotSymWithType.AggTypeSym == i) ? i.GetAggregate().Type.MakeGenericType(i.AllTypeArguments.List.Select(a => a == agg.GetThisType() ? tb : GetType(a, agg, null)).ToArray()) : GetType(i, agg, null));
            // Bounds are set after the parent and interfaces, and may refer to agg's type, which
            // is already defined.
            EmitTypeVarBounds(agg.AllTypeVariables, agg.GenericParameterTypes, agg, null);
        }

        void EmitTypeVarBounds(TypeArray vars, Type[] builders, AGGSYM agg, METHSYM meth)
        {
            // vars and builders run in parallel: builder i is the generic parameter defined for
            // type variable i.
            for (int i = 0; i < TypeArray.Size(vars); i++)
            {
                TYVARSYM tv = (TYVARSYM)vars[i];
                GenericTypeParameterBuilder gp = (GenericTypeParameterBuilder)builders[i];
                GenericParameterAttributes ga = GenericParameterAttributes.None;
                if (tv.HasReferenceConstraint()) ga |= GenericParameterAttributes.ReferenceTypeConstraint;
                // A struct constraint also sets the default-constructor flag and makes ValueType
                // the base constraint.
                if (tv.HasValueConstraint()) { ga |= GenericParameterAttributes.NotNullableValueTypeConstraint | GenericParameterAttributes.DefaultConstructorConstraint; gp.SetBaseTypeConstraint(typeof(ValueType)); }
                if (tv.HasNewConstraint()) ga |= GenericParameterAttributes.DefaultConstructorConstraint;
                gp.SetGenericParameterAttributes(ga);
                if (tv.BoundArray == null) continue;
                // The first declared bound that is not an interface becomes the base-type
                // constraint; every interface bound becomes an interface constraint.
                TYPESYM cls = tv.BoundArray.List.FirstOrDefault(b => !b.IsInterfaceType());
                if (cls != null) gp.SetBaseTypeConstraint(GetType(cls, agg, meth));
                gp.SetInterfaceConstraints(tv.BoundArray.List.Where(b => b.IsInterfaceType()).Select(b => GetType(b, agg, meth)).ToArray());
            }
        }

        internal void EmitMembVarDef(MEMBVARSYM field)
        {
            AGGSYM agg = field.ClassSym;
            FieldAttributes attrs = (FieldAttributes)AccessBits(field.Access);
            if (field.IsStatic) attrs |= FieldAttributes.Static;
            if (field.IsReadOnly) attrs |= FieldAttributes.InitOnly;
            // A decimal constant has no metadata literal form, so it becomes a static readonly
            // field with no SetConstant; every other const is a static literal with a default
            // value.
            bool dec = field.IsConst && field.TypeSym.IsPredefType(PREDEFTYPE.DECIMAL);
            if (dec) attrs |= FieldAttributes.Static | FieldAttributes.InitOnly;
            else if (field.IsConst) attrs |= FieldAttributes.Static | FieldAttributes.Literal | FieldAttributes.HasDefault;
            // A fixed-size buffer field takes its buffer struct's type instead of its declared
            // type; a volatile field carries IsVolatile as a required custom modifier.
            field.FieldBuilder = agg.TypeBuilder.DefineField(field.Name, GetType(field.FixedAggSym?.GetThisType() ?? field.TypeSym, agg, null),
                field.IsVolatile ? new Type[] { typeof(System.Runtime.CompilerServices.IsVolatile) } : null, null, attrs);
            if (field.IsConst && !dec)
            {
                // The stored constant must match the field's primitive type exactly, so an enum
                // uses its underlying type and the value is converted: a long constant held as int
                // 1 is stored as 1L. A null value or a non-primitive type such as string passes
                // unchanged.
                TYPESYM ct = field.TypeSym.IsEnumType() ? field.TypeSym.GetAggregate().UnderlyingTypeSym : field.TypeSym;
                Type pt = GetType(ct, agg, null);
                object v = field.ConstVal.Value;
                field.FieldBuilder.SetConstant(v != null && pt.IsPrimitive ? Convert.ChangeType(v, pt) : v);
            }
        }

        internal void EmitMethodDef(METHSYM meth)
        {
            AGGSYM agg = meth.ClassSym;
            // Every method starts with its access bits plus HideBySig; the delegate and
            // explicit-implementation branches below replace these entirely.
            MethodAttributes attrs = (MethodAttributes)AccessBits(meth.Access) | MethodAttributes.HideBySig;
            if (meth.IsStatic) attrs |= MethodAttributes.Static;
            // A delegate's members are all public; everything but its constructor is virtual in a
            // new slot.
            if (agg.IsDelegate) attrs = MethodAttributes.Public | MethodAttributes.HideBySig | (meth.IsCtor ? 0 : MethodAttributes.Virtual | MethodAttributes.NewSlot);
            else if (meth.IsExplicitImplementation)
                attrs = MethodAttributes.Private | MethodAttributes.HideBySig | MethodAttributes.Virtual | MethodAttributes.NewSlot | MethodAttributes.Final;
            else if (meth.IsVirtual || meth.IsMetadataVirtual || meth.IsAbstract || meth.IsOverride || agg.IsInterface)
            {
                // Virtual, abstract, override, metadata-virtual and interface methods are virtual.
                // A new slot opens unless the method overrides without new. One that is neither
                // virtual, abstract nor in an interface is made Final.
                attrs |= MethodAttributes.Virtual;
                if (meth.IsAbstract || agg.IsInterface) attrs |= MethodAttributes.Abstract;
                if (!meth.IsOverride || meth.IsNewSlot) attrs |= MethodAttributes.NewSlot;
                if (!meth.IsVirtual && !meth.IsAbstract && !agg.IsInterface) attrs |= MethodAttributes.Final;   // sealed, or an interface's
            }
            // Constructors, operators, conversions and accessors are SpecialName; constructors add
            // RTSpecialName below.
            if (meth.IsCtor || meth.IsOperator || meth.IsConversionOperator || meth.IsAnyAccessor) attrs |= MethodAttributes.SpecialName;
            CallingConventions cc = meth.IsStatic ? CallingConventions.Standard : CallingConventions.HasThis;
            if (meth.IsVarargs) cc |= CallingConventions.VarArgs;
            // A constructor is defined with its signature in one call and returns early; a
            // delegate's constructor is implemented by the runtime, like its other methods.
            if (meth.IsCtor)
            {
                meth.ConstructorBuilder = agg.TypeBuilder.DefineConstructor(attrs | MethodAttributes.RTSpecialName, cc, GetTypes(meth.ParameterTypes, agg, meth));
                if (agg.IsDelegate) meth.ConstructorBuilder.SetImplementationFlags(MethodImplAttributes.Runtime | MethodImplAttributes.Managed);
                return;
            }
            // The method is defined without a signature, because its types may name its own type
            // parameters, which exist only after DefineGenericParameters; SetSignature follows
            // once they do.
            MethodBuilder mb = agg.TypeBuilder.DefineMethod(MemberName(meth), attrs, cc);
            meth.MethodBuilder = mb;
            if (TypeArray.Size(meth.TypeVariables) > 0)
            {
                meth.GenericParameterTypes = mb.DefineGenericParameters(meth.TypeVariables.List.Select(t => t.Name).ToArray());
                EmitTypeVarBounds(meth.TypeVariables, meth.GenericParameterTypes, agg, meth);
            }
            mb.SetSignature(GetType(meth.ReturnTypeSym, agg, meth), null, null, GetTypes(meth.ParameterTypes, agg, meth), null, null);
            if (agg.IsDelegate) mb.SetImplementationFlags(MethodImplAttributes.Runtime | MethodImplAttributes.Managed);
        }

        // The parameters of a method: names, ref/out and params.
        internal void EmitMethodInfo(METHSYM meth, METHINFO info)
        {
            // Parameters use position i + 1, since position 0 is the return value; each uses
            // whichever of ConstructorBuilder or MethodBuilder EmitMethodDef set.
            meth.ParameterBuilderList = new List<ParameterBuilder>();
            for (int i = 0; i < info.ParameterInfoCount; i++)
            {
                PARAMINFO p = info.ParameterInfos[i];
                p.ParameterBuilder = meth.ConstructorBuilder != null ? meth.ConstructorBuilder.DefineParameter(i + 1, p.GetParameterAttributes(), p.Name)
                    : meth.MethodBuilder.DefineParameter(i + 1, p.GetParameterAttributes(), p.Name);
                // A params parameter is marked with ParamArrayAttribute.
                if (p.IsParametersArray)
                    p.ParameterBuilder.SetCustomAttribute(new CustomAttributeBuilder(typeof(ParamArrayAttribute).GetConstructor(Type.EmptyTypes), new object[0]));
                meth.ParameterBuilderList.Add(p.ParameterBuilder);
            }
        }

        // An explicit interface implementation overrides the interface method (once that interface is created:
        // Mono takes no MethodBuilder there, but the created type's method).
        internal void EmitMethodImpl(METHSYM meth)
        {
            SymWithType slot = meth.SlotSymWithType;
            // The interface method is resolved in meth's context, so an instantiated interface
            // yields the member of that instantiation.
            MethodInfo decl = GetMethodInfo((METHSYM)slot.Sym, slot.AggTypeSym, null, meth.ClassSym, meth);
            MethodBuilder mb = decl as MethodBuilder;
            // When that is still a MethodBuilder, its declaring interface is created, and the
            // created method with the same metadata token is used instead.
            if (mb != null)
                decl = ((TypeBuilder)mb.DeclaringType).CreateType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .First(m => m.MetadataToken == mb.GetToken().Token);
            meth.ClassSym.TypeBuilder.DefineMethodOverride(meth.MethodBuilder, decl);
            // An override declared against a method of an instantiated builder type is recorded
            // here for EndOutputFile.
            if (decl.GetType().Name == "MethodOnTypeBuilderInst") implsOnBuilders.Add(meth.MethodBuilder);
        }

        internal void EmitPropertyDef(PROPSYM prop)
        {
            AGGSYM agg = prop.ClassSym;
            // The accessors' MethodBuilders must already exist, so accessors are emitted before
            // their property. The name comes from MemberName, so explicit implementations are
            // qualified.
            PropertyBuilder pb = agg.TypeBuilder.DefineProperty(MemberName(prop), PropertyAttributes.None,
                prop.IsStatic ? CallingConventions.Standard : CallingConventions.HasThis, GetType(prop.ReturnTypeSym, agg, null), GetTypes(prop.ParameterTypes, agg, null));
            if (prop.GetMethodSym != null) pb.SetGetMethod(prop.GetMethodSym.MethodBuilder);
            if (prop.SetMethodSym != null) pb.SetSetMethod(prop.SetMethodSym.MethodBuilder);
            prop.PropertyBuilder = pb;
        }

        internal void EmitEventDef(EVENTSYM evt)
        {
            AGGSYM agg = evt.ClassSym;
            // An explicit event implementation is named after the interface type and the event, as
            // "N.I.E"; the add and remove methods must already be emitted.
            string name = evt.IsExpImpl ? TypeName(evt.SlotEventWithType.AggTypeSym) + "." + evt.SlotEventWithType.Sym.Name : evt.Name;
            EventBuilder eb = agg.TypeBuilder.DefineEvent(name, EventAttributes.None, GetType(evt.TypeSym, agg, null));
            if (evt.AddMethodSym != null) eb.SetAddOnMethod(evt.AddMethodSym.MethodBuilder);
            if (evt.RemoveMethodSym != null) eb.SetRemoveOnMethod(evt.RemoveMethodSym.MethodBuilder);
            evt.EventBuilder = eb;
        }

        // A field of <PrivateImplementationDetails> holding data (RuntimeHelpers.InitializeArray copies it).
        internal FieldInfo GetGlobalFieldDef(byte[] data)
        {
            // The data type is created lazily once per output file and named with the module
            // version id in upper case; fields are named "$$" plus the counter.
            ModuleBuilder mb = Compiler.CurrentOutfileSym.ModuleBuilder;
            if (globalType == null)
                globalType = mb.DefineType("<PrivateImplementationDetails>{" + mb.ModuleVersionId.ToString().ToUpperInvariant() + "}", TypeAttributes.NotPublic | TypeAttributes.Sealed);
            return globalType.DefineInitializedData("$$" + globalFields++, data, FieldAttributes.Assembly | FieldAttributes.Static);
        }

        // The source document of a file for sequence points (/debug), or null.
        internal ISymbolDocumentWriter GetDocument(INFILESYM infile)
        {
            // Null when debug info is off, or when the file is null or has no file info; otherwise
            // one document per input file, defined in the current output's module on first use.
            if (!Compiler.OptionManager.GenerateDebugInfo || infile == null || infile.FileInfo == null) return null;
            ISymbolDocumentWriter doc;
            if (!documents.TryGetValue(infile, out doc))
                documents[infile] = doc = Compiler.CurrentOutfileSym.ModuleBuilder.DefineDocument(infile.FileInfo.FullName,
                    SymLanguageType.CSharp, SymLanguageVendor.Microsoft, SymDocumentType.Text);
            return doc;
        }

        /// <summary>
        /// Type symbols are resolved through SymUtil in the context of ctxAgg and ctxMeth.
        /// </summary>
        internal Type GetType(TYPESYM type, AGGSYM ctxAgg, METHSYM ctxMeth) => SymUtil.GetSystemTypeFromSym(type, ctxAgg, ctxMeth);

        Type[] GetTypes(TypeArray types, AGGSYM ctxAgg, METHSYM ctxMeth) => SymUtil.GetSystemTypesFromTypeArray(types, ctxAgg, ctxMeth);

        // A type built here (or made of one): its members come from TypeBuilder.GetMethod and the like.
        static bool IsBuilt(Type t) => t.GetType() != runtimeType;

        // The instantiation of a generic type that members are looked up in, or null when not generic.
        Type Instance(AGGTYPESYM ats, AGGSYM ctxAgg, METHSYM ctxMeth) =>
            ats != null && TypeArray.Size(ats.AllTypeArguments) > 0 ? GetType(ats, ctxAgg, ctxMeth) : null;

        internal MethodInfo GetMethodInfo(METHSYM meth, AGGTYPESYM ats, TypeArray methArgs, AGGSYM ctxAgg, METHSYM ctxMeth)
        {
            // A non-generic type with no method arguments uses the symbol's own MethodInfo.
            // Otherwise the member is built once per method, type arguments and method arguments,
            // and cached. A builder instantiation goes through TypeBuilder.GetMethod, a runtime
            // one through GetMethodFromHandle with the instantiation's handle, and method
            // arguments then go to MakeGenericMethod. Example: Add of List<T> used as List<int>
            // yields List<int>.Add.
            Type t = Instance(ats, ctxAgg, ctxMeth);
            if (t == null && TypeArray.Size(methArgs) == 0) return meth.MethodInfo;
            TypeMemTokMap.Entry e = TypeMemTokMap.GetEntry(meth, ats?.AllTypeArguments, methArgs);
            if (e.MemberInfo == null)
            {
                MethodInfo mi = meth.MethodInfo;
                if (t != null) mi = IsBuilt(t) ? TypeBuilder.GetMethod(t, mi) : (MethodInfo)MethodBase.GetMethodFromHandle(mi.MethodHandle, t.TypeHandle);
                if (TypeArray.Size(methArgs) > 0) mi = mi.MakeGenericMethod(GetTypes(methArgs, ctxAgg, ctxMeth));
                e.MemberInfo = mi;
            }
            return (MethodInfo)e.MemberInfo;
        }

        internal ConstructorInfo GetConstructorInfo(METHSYM meth, AGGTYPESYM ats, AGGSYM ctxAgg, METHSYM ctxMeth)
        {
            Type t = Instance(ats, ctxAgg, ctxMeth);
            // Same scheme as GetMethodInfo, for a constructor of a generic instantiation.
            if (t == null) return meth.ConstructorInfo;
            TypeMemTokMap.Entry e = TypeMemTokMap.GetEntry(meth, ats.AllTypeArguments, null);
            ConstructorInfo ci = meth.ConstructorInfo;
            return (ConstructorInfo)(e.MemberInfo ?? (e.MemberInfo = IsBuilt(t) ? TypeBuilder.GetConstructor(t, ci) : MethodBase.GetMethodFromHandle(ci.MethodHandle, t.TypeHandle)));
        }

        internal FieldInfo GetFieldInfo(MEMBVARSYM field, AGGTYPESYM ats, AGGSYM ctxAgg, METHSYM ctxMeth)
        {
            Type t = Instance(ats, ctxAgg, ctxMeth);
            // A field of a generic instantiation always goes through TypeBuilder.GetField and is
            // cached the same way.
            if (t == null) return field.FieldInfo;
            TypeMemTokMap.Entry e = TypeMemTokMap.GetEntry(field, ats.AllTypeArguments, null);
            FieldInfo fi = field.FieldInfo;
            return (FieldInfo)(e.MemberInfo ?? (e.MemberInfo = TypeBuilder.GetField(t, fi)));
        }

        // Get, Set, Address or .ctor of a multi-dimensional array type.
        internal MethodInfo GetArrayMethod(ARRAYSYM array, string name, AGGSYM ctxAgg, METHSYM ctxMeth)
        {
            // One int argument per dimension, plus the element for Set. Get returns the element,
            // Address a reference to it, and anything else returns void. Example: int[,] with
            // "Set" gives (int, int, int) returning void.
            Type at = GetType(array, ctxAgg, ctxMeth), et = at.GetElementType();
            List<Type> args = Enumerable.Repeat(typeof(int), array.Rank).ToList();
            if (name == "Set") args.Add(et);
            Type ret = name == "Get" ? et : name == "Address" ? et.MakeByRefType() : typeof(void);
            return Compiler.CurrentOutfileSym.ModuleBuilder.GetArrayMethod(at, name, CallingConventions.HasThis, ret, args.ToArray());
        }
    }
}
