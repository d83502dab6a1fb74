/*
 * Runs the per-aggregate passes of a namespace declaration. Prepare checks hiding and overrides,
 * binds explicit implementations, and checks abstract and interface implementation, struct layout
 * cycles and CLS rules. CheckSignatures checks accessibility. The emit, compile and create passes
 * then drive the emitter, attribute binders, FUNCBREC and ILGENREC. Two sets are shared: preparing
 * holds aggregates that are prepared but not yet compiled, and created holds aggregates whose
 * TypeBuilder has been created. CreateType may create and compile types ahead of their namespace's
 * turn. These sets make sure that this does not compile or create an aggregate a second time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elcs
{
    // CLSDREC: the checks of the prepare phase and of the signatures, and the emit, compile and create phases.
    internal partial class CLSDREC
    {
        /// <summary>
        /// Aggs decides which aggregates are visited; each one is prepared, and its bases and
        /// interfaces are prepared first.
        /// </summary>
        internal void PrepareNamespace(NSDECLSYM nsDecl)
        {
            foreach (AGGSYM agg in Aggs(nsDecl)) PrepareAggregate(agg);
        }

        internal void PrepareAggregate(AGGSYM agg)
        {
            // Already prepared aggregates return at once, so the recursive preparation of bases
            // below ends when it reaches a finished type.
            if (agg.AggState >= AggStateEnum.Prepared) return;
            // Imported aggregates only get their runtime definition and are marked prepared; none
            // of the checks below run for them.
            if (!agg.IsSource)
            {
                compiler.Importer.DefineImportedType(agg);
                agg.AggState = AggStateEnum.Prepared;
                return;
            }
            // A source aggregate is checked only once its members are defined. preparing.Add
            // returns false on re-entry, which stops endless recursion through a base or interface
            // cycle; in that case the state stays unchanged.
            if (agg.AggState < AggStateEnum.DefinedMembers || !preparing.Add(agg)) return;
            // Bases and interfaces are prepared first, so their override slots and flags are
            // already set when this type's members are compared with them.
            if (agg.GetBaseAgg() != null) Prepare(agg.GetBaseAgg());
            foreach (AGGTYPESYM iface in agg.AllInterfaces.List.OfType<AGGTYPESYM>()) Prepare(iface.GetAggregate());
            List<SYM> members = Members(agg);
            EarlyAggAttrBind.Compile(compiler, agg);
            foreach (SYM m in members) DefaultAttrBind.CompileEarly(compiler, m);
            // ToList takes a snapshot of the members before CheckHiding runs, because CheckHiding
            // can record slots and change accessor constraints.
            foreach (SYM m in SymIterator<SYM>.Children<SYM>(agg).Where(IsMember).ToList()) CheckHiding(m, agg);
            // Explicit implementations must get their slots before CheckInterfaces, because
            // CheckInterfaces skips any interface member that an unnamed member's slot already
            // claims.
            CheckExplicitImpls(agg, members);
            // Only a concrete class has to override every inherited abstract member.
            if (agg.IsClass && !agg.IsAbstract) CheckAbstracts(agg);
            if (!agg.IsInterface) CheckInterfaces(agg);
            if (agg.IsStruct) CheckLayout(agg);
            if (compiler.CheckForCLS) CheckCLS(agg, members);
            // The state is set last, so an aggregate that returned early at the re-entry test is
            // not marked prepared.
            agg.AggState = AggStateEnum.Prepared;
        }

        /// <summary>
        /// Source aggregates go through PrepareAggregate; any other aggregate is brought to the
        /// Prepared state by compiler.EnsureState.
        /// </summary>
        void Prepare(AGGSYM agg)
        {
            if (agg.IsSource) PrepareAggregate(agg); else compiler.EnsureState(agg, AggStateEnum.Prepared);
        }

        /// <summary>
        /// Counts nested types, fields, methods, properties and events as members; anything else is
        /// never checked for hiding or returned by Named.
        /// </summary>
        static bool IsMember(SYM s) => s is AGGSYM || s is MEMBVARSYM || s is METHPROPSYM || s is EVENTSYM;

        // The method that tells whether a member is virtual.
        static METHSYM MethodOf(SYM s) => s as METHSYM ?? (s as PROPSYM)?.GetMethodSym ?? (s as PROPSYM)?.SetMethodSym ?? (s as EVENTSYM)?.AddMethodSym;

        /// <summary>
        /// Any symbol that is not a method, property, event or field counts as non-static.
        /// </summary>
        internal static bool IsStatic(SYM s) => (s as METHPROPSYM)?.IsStatic ?? (s as EVENTSYM)?.IsStatic ?? (s as MEMBVARSYM)?.IsStatic ?? false;

        /// <summary>
        /// Substitution is skipped when both the type's arguments and methodArgs are empty; then
        /// the array that came in is returned unchanged.
        /// </summary>
        TypeArray Subst(TypeArray types, AGGTYPESYM ats, TypeArray methodArgs) =>
            TypeArray.Size(ats?.AllTypeArguments) == 0 && TypeArray.Size(methodArgs) == 0 ? types : SymMgr.SubstTypeArray(types, ats?.AllTypeArguments, methodArgs, SubstTypeFlagsEnum.NormNone);

        TYPESYM Subst(TYPESYM type, AGGTYPESYM ats, TypeArray methodArgs) =>
            TypeArray.Size(ats?.AllTypeArguments) == 0 && TypeArray.Size(methodArgs) == 0 ? type : SymMgr.SubstType(type, ats.AllTypeArguments, methodArgs, SubstTypeFlagsEnum.NormNone);

        // Whether member a (of aIn) has the signature of member b of the type bIn (refOut: ref and out alike).
        bool SameSignature(SYM a, SYM b, AGGTYPESYM bIn, bool refOut = false, AGGTYPESYM aIn = null)
        {
            // When either member is not a method or property (a field, event or nested type), the
            // name alone decides, so this always returns true.
            METHPROPSYM x = a as METHPROPSYM, y = b as METHPROPSYM;
            if (x == null || y == null) return true;
            TypeArray tv = (x as METHSYM)?.TypeVariables;
            // Generic arity must agree first. After that, y's parameter types are rewritten with
            // bIn's type arguments and x's method type variables. For example, an M<U>(U) declared
            // in B<T> and seen through B<int> compares equal to a D.M<V>(V).
            if (TypeArray.Size(tv) != TypeArray.Size((y as METHSYM)?.TypeVariables)) return false;
            TypeArray ys = Subst(y.ParameterTypes, bIn, tv), xs = Subst(x.ParameterTypes, aIn, tv);
            // Count is compared first because Zip stops at the shorter list. When refOut is set,
            // ref int and out int count as the same type, because both are PARAMMODSYMs over the
            // same ParamTypeSym.
            return xs.Count == ys.Count && xs.List.Zip(ys.List, (p, q) => p == q ||
                refOut && p is PARAMMODSYM && q is PARAMMODSYM && (p as PARAMMODSYM).ParamTypeSym == (q as PARAMMODSYM).ParamTypeSym).All(same => same);
        }

        bool SameReturn(SYM a, SYM b, AGGTYPESYM bIn)
        {
            // Methods and properties compare their return types and events compare their delegate
            // types. Any other kind gives null here and so counts as a match.
            TYPESYM x = (a as METHPROPSYM)?.ReturnTypeSym ?? (a as EVENTSYM)?.TypeSym, y = (b as METHPROPSYM)?.ReturnTypeSym ?? (b as EVENTSYM)?.TypeSym;
            return x == null || y == null || x == Subst(y, bIn, (a as METHSYM)?.TypeVariables);
        }

        /// <summary>
        /// An interface's bases are all of its interfaces. A class's bases are the chain that
        /// starts at its direct base class and excludes the class itself.
        /// </summary>
        IEnumerable<AGGTYPESYM> BaseTypes(AGGSYM agg) =>
            agg.IsInterface ? agg.AllInterfaces.List.OfType<AGGTYPESYM>() : BaseClasses(agg.GetThisType().GetBaseClass(), null);

        static IEnumerable<AGGTYPESYM> BaseClasses(AGGTYPESYM from, AGGTYPESYM stop)
        {
            // from is included and stop is excluded; a null stop walks up to the root.
            for (AGGTYPESYM t = from; t != null && t != stop; t = t.GetBaseClass()) yield return t;
        }

        IEnumerable<SYM> Named(string name, AGGSYM agg)
        {
            // Walks the chain of symbols with this name under agg. It keeps only members declared
            // directly in agg and drops accessors and constructors, so that those are never
            // matched as hidden or overridden members.
            for (SYM s = SymMgr.LookupGlobalSymCore(name, agg, (SYMBMASK)ulong.MaxValue); s != null; s = s.NextSameNameSym)
                if (IsMember(s) && s.ParentSym == agg && !(s is METHSYM && ((s as METHSYM).IsAnyAccessor || (s as METHSYM).IsCtor))) yield return s;
        }

        // override: finds the overridden member (CS0115, CS0506, CS0239, CS0507, CS0508); otherwise warns of hiding
        // without new (CS0108, CS0114) or of new hiding nothing (CS0109).
        void CheckHiding(SYM member, AGGSYM agg)
        {
            METHSYM meth = member as METHSYM;
            // Skips nameless members (explicit implementations), names that begin with "<", and
            // the fields behind events.
            if (member.Name == null || member.Name.StartsWith("<") || (member as MEMBVARSYM)?.IsEvent == true) return;
            if (meth != null && (meth.IsAnyAccessor || meth.IsCtor || meth.IsOperator)) return;
            bool isOverride = (member as METHPROPSYM)?.IsOverride ?? (member as EVENTSYM)?.IsOverride ?? false;
            SYM exact = null, other = null;
            AGGTYPESYM exactIn = null;
            // Bases are searched nearest first. The first accessible member with the same kind and
            // signature becomes exact, and the search stops at that type.
            foreach (AGGTYPESYM t in BaseTypes(agg))
            {
                foreach (SYM s in Named(member.Name, t.GetAggregate()))
                {
                    if (!TypeBinder.CheckAccess(s, agg)) continue;
                    if (s.Kind == member.Kind && SameSignature(member, s, t)) { exact = s; exactIn = t; break; }
                    // other keeps the first accessible member of the same name that hides by name
                    // alone. A method next to a method, or an indexer next to an indexer, is
                    // treated as an overload and is not kept.
                    if (other == null && !(meth != null && s is METHSYM) && !((member as PROPSYM)?.IsIndexer == true && (s as PROPSYM)?.IsIndexer == true)) other = s;
                }
                if (exact != null) break;
            }
            BASENODE errNode = ErrNode(member);
            if (!isOverride)
            {
                // An exact match is preferred over a member that is hidden by name only.
                SYM hidden = exact ?? other;
                bool isNew = (ModsOf(member) & NODEFLAGS.MOD_NEW) != 0;
                METHSYM hiddenMeth = MethodOf(exact);
                if (hiddenMeth?.IsAbstract == true && !agg.IsInterface) compiler.Error(errNode, CSCERRID.ERR_HidingAbstractMethod, new ErrArg(member), new ErrArg(exact));
                // With no new modifier, a class method, property or event that hides a virtual or
                // abstract method gets WRN_NewOrOverrideExpected. For example, a plain void M()
                // over a virtual void M() gets it. Every other hiding case gets WRN_NewRequired.
                if (hidden != null && !isNew)
                    compiler.Error(errNode, hiddenMeth != null && !agg.IsInterface && !(member is MEMBVARSYM) && (hiddenMeth.IsVirtual || hiddenMeth.IsAbstract) ?
                        CSCERRID.WRN_NewOrOverrideExpected : CSCERRID.WRN_NewRequired, new ErrArg(member), new ErrArg(hidden));
                else if (hidden == null && isNew)
                    compiler.Error(errNode, CSCERRID.WRN_NewNotRequired, new ErrArg(member));
                return;
            }
            METHSYM baseMeth = MethodOf(exact);
            // A protected internal member from an imported assembly is compared as protected. A
            // member with no exact match gets access 0, but that value is never used.
            ACCESS access = exact?.Access == ACCESS.INTERNALPROTECTED && !(exact.ParentSym as AGGSYM).IsSource ? ACCESS.PROTECTED : exact?.Access ?? 0;
            // These errors are ordered and exclusive, so only the first failing rule is reported
            // and the slot is then left unset.
            if (exact == null)
                compiler.Error(errNode, CSCERRID.ERR_OverrideNotExpected, new ErrArg(member));
            else if (baseMeth == null || !(baseMeth.IsVirtual || baseMeth.IsAbstract))
                compiler.Error(errNode, baseMeth != null && (baseMeth.IsOverride || baseMeth.IsMetadataVirtual) ? CSCERRID.ERR_CantOverrideSealed : CSCERRID.ERR_CantOverrideNonVirtual,
                    new ErrArg(member), new ErrArg(exact));
            else if (access != member.Access)
                compiler.Error(errNode, CSCERRID.ERR_CantChangeAccessOnOverride, new ErrArg(member), new ErrArg(compiler.ErrAccess(access)), new ErrArg(exact));
            else if (!SameReturn(member, exact, exactIn))
                compiler.Error(errNode, CSCERRID.ERR_CantChangeReturnTypeOnOverride, new ErrArg(member), new ErrArg(exact),
                    new ErrArg(Subst((exact as METHPROPSYM)?.ReturnTypeSym ?? (exact as EVENTSYM).TypeSym, exactIn, null)));
            else
            {
                // The slot is recorded only after every check passes. The override then inherits
                // the base member's params flag, and a property override also has its accessors
                // compared.
                SetSlot(member, exact, exactIn);
                if (exact is METHPROPSYM b) (member as METHPROPSYM).IsParameterArray = b.IsParameterArray;
                if (member is PROPSYM p) CheckAccessors(p, exact as PROPSYM, errNode, true);
            }
        }

        // Records what member overrides or implements, for it and its accessors; a generic method takes the
        // constraints of its slot.
        void SetSlot(SYM member, SYM slot, AGGTYPESYM slotIn)
        {
            // Passing a null member does nothing, because every is-test below fails on null; this
            // makes the accessor recursion safe when an accessor is missing.
            if (member is METHPROPSYM mp) { mp.SlotSymWithType.Sym = slot; mp.SlotSymWithType.AggTypeSym = slotIn; }
            // Type variables are matched by position, since SameSignature already required equal
            // arity. Each variable takes the constraints of the slot's variable and its bounds,
            // rewritten with slotIn's arguments and this method's own type variables.
            if (member is METHSYM m && TypeArray.Size(m.TypeVariables) > 0)
            {
                for (int i = 0; i < m.TypeVariables.Count; i++)
                {
                    TYVARSYM tv = m.TypeVariables[i] as TYVARSYM, bv = (slot as METHSYM).TypeVariables[i] as TYVARSYM;
                    tv.Constraints = bv.Constraints;
                    compiler.SetBounds(tv, Subst(bv.BoundArray ?? BSYMMGR.EmptyTypeArray, slotIn, m.TypeVariables), false);
                }
                // The bounds are resolved only after all of them are set, because one bound may
                // refer to another type variable of the same method.
                ResolveBounds(m.TypeVariables, true);
            }
            if (member is EVENTSYM ev)
            {
                ev.SlotEventWithType.Sym = slot;
                ev.SlotEventWithType.AggTypeSym = slotIn;
                // An event's add and remove accessors take the slot's matching accessors, so each
                // of them records what it overrides or implements.
                SetSlot(ev.AddMethodSym, (slot as EVENTSYM).AddMethodSym, slotIn);
                SetSlot(ev.RemoveMethodSym, (slot as EVENTSYM).RemoveMethodSym, slotIn);
            }
            if (member is PROPSYM p)
            {
                // The get and set accessors get their matching accessors from the slot; a missing
                // accessor gives a null member and so does nothing.
                SetSlot(p.GetMethodSym, (slot as PROPSYM).GetMethodSym, slotIn);
                SetSlot(p.SetMethodSym, (slot as PROPSYM).SetMethodSym, slotIn);
            }
        }

        void CheckExplicitImpls(AGGSYM agg, List<SYM> members)
        {
            foreach (SYM m in members)
            {
                // An explicit implementation is found as an unnamed member whose slot already
                // names an interface type; that type is checked here.
                AGGTYPESYM iface = (m as METHPROPSYM)?.SlotSymWithType.AggTypeSym ?? (m as EVENTSYM)?.SlotEventWithType.AggTypeSym;
                if (m.Name != null || iface == null || !iface.IsInterfaceType() || (m as METHSYM)?.IsAnyAccessor == true) continue;
                BASENODE errNode = ErrNode(m);
                // The named interface must be among all the interfaces of agg, inherited ones
                // included.
                if (!agg.AllInterfaces.List.Contains(iface))
                {
                    compiler.Error(errNode, CSCERRID.ERR_ClassDoesntImplementInterface, new ErrArg(m), new ErrArg(iface));
                    continue;
                }
                // Indexers are looked up by their internal name. Other members are looked up by
                // the name in their parse node; when that is not a NAMENODE, the name is null and
                // ERR_InterfaceMemberNotFound follows.
                string name = (m as PROPSYM)?.IsIndexer == true ? PredefName(PREDEFNAME.INDEXERINTERNAL) : (errNode as NAMENODE)?.Name;
                // The target must have the same kind, parameter types and return type; the first
                // such member of the interface wins.
                SYM target = name == null ? null : Named(name, iface.GetAggregate()).FirstOrDefault(s => s.Kind == m.Kind && SameSignature(m, s, iface) && SameReturn(m, s, iface));
                if (target == null) compiler.Error(errNode, CSCERRID.ERR_InterfaceMemberNotFound, new ErrArg(m));
                else SetSlot(m, target, iface);
                // The accessors are compared only when a property target was found.
                if (target is PROPSYM tp) CheckAccessors(m as PROPSYM, tp, errNode, false);
            }
        }

        // An override or explicit implementation of a property has no accessor that target lacks (CS0545, CS0546,
        // CS0550); an explicit implementation has all of target's (CS0551).
        void CheckAccessors(PROPSYM p, PROPSYM target, BASENODE errNode, bool isOverride)
        {
            // Checks the get accessor first and then the set accessor.
            foreach (bool get in new[] { true, false })
            {
                METHSYM mine = get ? p.GetMethodSym : p.SetMethodSym, theirs = get ? target.GetMethodSym : target.SetMethodSym;
                // An accessor that the target lacks is an error for both overrides and explicit
                // implementations. A missing accessor is an error only for explicit
                // implementations, since an override may leave out an accessor.
                if (mine != null && theirs == null)
                    compiler.Error(errNode, !isOverride ? CSCERRID.ERR_ExplicitPropertyAddingAccessor : get ? CSCERRID.ERR_NoGetToOverride : CSCERRID.ERR_NoSetToOverride, new ErrArg(mine), new ErrArg(target));
                else if (mine == null && theirs != null && !isOverride) compiler.Error(errNode, CSCERRID.ERR_ExplicitPropertyMissingAccessor, new ErrArg(p), new ErrArg(theirs));
            }
        }

        // A non-abstract class must override each inherited abstract member: CS0534.
        void CheckAbstracts(AGGSYM agg)
        {
            AGGTYPESYM self = agg.GetThisType();
            // Only abstract base classes can contribute abstract members, so the chain is walked
            // from the nearest base upward.
            foreach (AGGTYPESYM t in BaseClasses(self.GetBaseClass(), null).ToList())
            {
                if (!t.GetAggregate().IsAbstract) continue;
                foreach (SYM s in Members(t.GetAggregate()))
                {
                    METHSYM m = MethodOf(s);
                    if (m == null || !m.IsAbstract || (s as METHSYM)?.IsAnyAccessor == true || s.Name == null) continue;
                    // The member counts as implemented when some class from agg up to, but not
                    // including, t declares an override with the same kind and signature. For
                    // example, with abstract A.M, B : A overriding M, and C : B, checking C finds
                    // B's override.
                    bool done = BaseClasses(self, t).Any(c => Named(s.Name, c.GetAggregate()).Any(o => o.Kind == s.Kind && (MethodOf(o)?.IsOverride ?? false) && SameSignature(o, s, t, false, c)));
                    if (!done) compiler.Error(ErrNode(agg), CSCERRID.ERR_UnimplementedAbstractMethod, new ErrArg(agg), new ErrArg(new SymWithType { Sym = s, AggTypeSym = t }));
                }
            }
        }

        // Each member of each interface of agg must be implemented (CS0535, CS0536), unless a base class implements
        // it (agg names it again: re-implementation); implicit implementations become virtual in metadata.
        void CheckInterfaces(AGGSYM agg)
        {
            AGGTYPESYM self = agg.GetThisType();
            AGGSYM baseAgg = agg.GetBaseAgg();
            foreach (AGGTYPESYM iface in agg.AllInterfaces.List.OfType<AGGTYPESYM>())
            {
                // inherited is true when the base class already implements this interface; then a
                // missing member here is covered by the base.
                bool inherited = baseAgg != null && compiler.IsBaseType(self.GetBaseClass(), iface);
                foreach (SYM s in Members(iface.GetAggregate()))
                {
                    if ((s as METHSYM)?.IsAnyAccessor == true || s is MEMBVARSYM || s.Name == null) continue;
                    // Members that an explicit implementation in agg already claims need no public
                    // implementation.
                    if (SymIterator<SYM>.Children<SYM>(agg).Any(m => m.Name == null && ((m as METHPROPSYM)?.SlotSymWithType.Sym ?? (m as EVENTSYM)?.SlotEventWithType.Sym) == s)) continue;
                    SYM impl = null, close = null;
                    // Searches agg first and then its base classes. A member that matches the
                    // signature but is static, non-public, or has a different return type is kept
                    // as close and reported in CS0536.
                    foreach (AGGTYPESYM t in BaseClasses(self, null))
                    {
                        foreach (SYM o in Named(s.Name, t.GetAggregate()))
                        {
                            if (o.Kind != s.Kind || !SameSignature(o, s, iface)) continue;
                            if (IsStatic(o) || o.Access != ACCESS.PUBLIC || !SameReturn(o, s, iface)) close = close ?? o;
                            else { impl = o; break; }
                        }
                        if (impl != null) break;
                    }
                    if (impl == null && inherited) continue;
                    if (impl == null)
                    {
                        ErrArg member = new ErrArg(new SymWithType { Sym = s, AggTypeSym = iface });
                        if (close != null) compiler.Error(ErrNode(agg), CSCERRID.ERR_CloseUnimplementedInterfaceMember, new ErrArg(agg), member, new ErrArg(close));
                        else compiler.Error(ErrNode(agg), CSCERRID.ERR_UnimplementedInterfaceMember, new ErrArg(agg), member);
                        continue;
                    }
                    // Each accessor of the implementing member is made virtual and new-slot in
                    // metadata, if it is a source method that is not virtual yet. The setter is
                    // included only when the interface property has a setter.
                    foreach (METHSYM m in new[] { impl as METHSYM, (impl as PROPSYM)?.GetMethodSym, (s as PROPSYM)?.SetMethodSym == null ? null : (impl as PROPSYM).SetMethodSym, (impl as EVENTSYM)?.AddMethodSym, (impl as EVENTSYM)?.RemoveMethodSym })
                        if (m != null && m.ClassSym.IsSource && !m.IsMetadataVirtual) m.IsMetadataVirtual = m.IsNewSlot = true;
                    // A property that implements an interface property under a different real
                    // name, and has no slot yet, gets the interface property recorded as its slot.
                    if (impl is PROPSYM p && p.SlotSymWithType.Sym == null && p.GetRealName() != (s as PROPSYM).GetRealName()) SetSlot(p, s, iface);
                }
            }
        }

        // A struct must not hold itself by value: CS0523.
        void CheckLayout(AGGSYM agg)
        {
            // Reports every instance field whose struct type leads back to agg through instance
            // fields. For example, struct S { T t; } with struct T { S s; } fails in both, and so
            // does struct S { S? x; }.
            foreach (MEMBVARSYM f in Members(agg).OfType<MEMBVARSYM>())
                if (StructFieldAgg(f) != null && Reaches(StructFieldAgg(f), agg, new HashSet<AGGSYM>()))
                    compiler.Error(ErrNode(f), CSCERRID.ERR_StructLayoutCycle, new ErrArg(f), new ErrArg(f.TypeSym));
        }

        static AGGSYM StructFieldAgg(MEMBVARSYM f)
        {
            // Static fields are not stored in an instance and so never form a cycle. A nullable is
            // unwrapped to its underlying struct.
            AGGSYM a = f.IsStatic ? null : ((f.TypeSym as NUBSYM)?.BaseTypeSym ?? f.TypeSym)?.GetAggregate();   // S? holds an S
            // Only source structs are followed, so imported structs end the search.
            return a != null && a.IsStruct && a.IsSource ? a : null;
        }

        static bool Reaches(AGGSYM from, AGGSYM target, HashSet<AGGSYM> seen) =>
            from == target || (seen.Add(from) && Members(from).OfType<MEMBVARSYM>().Any(f => StructFieldAgg(f) != null && Reaches(StructFieldAgg(f), target, seen)));

        // CLS rules for the visible members of a CLS-compliant aggregate: CS3001-CS3009.
        void CheckCLS(AGGSYM agg, List<SYM> members)
        {
            // The checks run only for aggregates that are visible outside the assembly and that
            // the compiler checks for CLS.
            if (!agg.HasExternalAccess() || !compiler.CheckSymForCLS(agg, false)) return;
            if (agg.Name.StartsWith("_")) compiler.Error(ErrNode(agg), CSCERRID.WRN_CLS_BadIdentifier, new ErrArg(agg));
            if (agg.BaseClassSym != null && !compiler.IsCLS_Type(agg, agg.BaseClassSym))
                compiler.Error(ErrNode(agg), CSCERRID.WRN_CLS_BadBase, new ErrArg(agg), new ErrArg(agg.BaseClassSym));
            // The case-insensitive keys catch names that differ only in case, such as Foo and foo.
            // Overloads that share the exact name are not reported, because same.Name equals
            // m.Name.
            Dictionary<string, SYM> names = new Dictionary<string, SYM>(StringComparer.OrdinalIgnoreCase);
            foreach (SYM m in members)
            {
                if (m.Name == null || (m as METHSYM)?.IsAnyAccessor == true || !m.HasExternalAccess() || !compiler.CheckSymForCLS(m, false)) continue;
                BASENODE errNode = ErrNode(m);
                SYM same;
                if (m.Name.StartsWith("_")) compiler.Error(errNode, CSCERRID.WRN_CLS_BadIdentifier, new ErrArg(m));
                if (names.TryGetValue(m.Name, out same) && same.Name != m.Name) compiler.Error(errNode, CSCERRID.WRN_CLS_BadIdentifierCase, new ErrArg(m));
                names[m.Name] = m;
                // Fields, events and properties are checked by their type. Methods are checked by
                // their return type below, and methods and properties by their parameter types.
                TYPESYM type = (m as VARSYM)?.TypeSym ?? (m as EVENTSYM)?.TypeSym ?? (m as PROPSYM)?.ReturnTypeSym;
                if (type != null && !compiler.IsCLS_Type(agg, type)) compiler.Error(errNode, CSCERRID.WRN_CLS_BadFieldPropType, new ErrArg(m));
                if (m is METHSYM && !compiler.IsCLS_Type(agg, (m as METHSYM).ReturnTypeSym)) compiler.Error(errNode, CSCERRID.WRN_CLS_BadReturnType, new ErrArg(m));
                foreach (TYPESYM t in (m as METHPROPSYM)?.ParameterTypes.List ?? Enumerable.Empty<TYPESYM>())
                    if (!compiler.IsCLS_Type(agg, t)) compiler.Error(errNode, CSCERRID.WRN_CLS_BadArgType, new ErrArg(t));
            }
        }

        #region Signatures

        static ACCESS EffectiveAccess(SYM sym)
        {
            ACCESS r = ACCESS.PUBLIC;
            // Access narrows from the member outward through the containing types and stops at a
            // namespace or declaration. For example, a public method in an internal class gives
            // Narrow(PUBLIC, INTERNAL) = INTERNAL.
            for (SYM s = sym; s != null && !(s is NSSYM) && !(s is DECLSYM); s = s.ParentSym)
                if (s.Access != ACCESS.UNKNOWN) r = Narrow(r, s.Access);
            return r;
        }

        static ACCESS Narrow(ACCESS a, ACCESS b)
        {
            // Public is the widest, then protected internal. Any other pair of different values,
            // such as PROTECTED and INTERNAL, narrows to PRIVATE.
            if (a == b || b == ACCESS.PUBLIC) return a;
            if (a == ACCESS.PUBLIC || a == ACCESS.INTERNALPROTECTED) return b;
            if (b == ACCESS.INTERNALPROTECTED) return a;
            return ACCESS.PRIVATE;
        }

        static ACCESS TypeAccess(TYPESYM type)
        {
            // A constructed type is as accessible as the narrowest of its aggregate and all its
            // type arguments. For example, a public generic with an internal argument gives
            // INTERNAL.
            if (type is AGGTYPESYM ats) return ats.TypeArguments == null ? EffectiveAccess(ats.GetAggregate()) :
                ats.TypeArguments.List.Aggregate(EffectiveAccess(ats.GetAggregate()), (a, t) => Narrow(a, TypeAccess(t)));
            TYPESYM inner = type?.GetNakedType(true);
            // Arrays, pointers and similar types use the type they wrap. Any other type, or null,
            // counts as public.
            return inner != null && inner != type ? TypeAccess(inner) : ACCESS.PUBLIC;
        }

        static bool LessAccessible(TYPESYM type, ACCESS than)
        {
            ACCESS a = TypeAccess(type);
            // The type is less accessible unless one of these holds: its access equals than, it is
            // public, than is private, or it is protected internal while than is not public. For
            // example, an internal type in a public member's signature returns true.
            return !(a == than || a == ACCESS.PUBLIC || than == ACCESS.PRIVATE || (a == ACCESS.INTERNALPROTECTED && than != ACCESS.PUBLIC));
        }

        // Inconsistent accessibility (CS0050-CS0061) and static classes used as types (CS0721-CS0723).
        void CheckSignatures(AGGSYM agg)
        {
            ACCESS aggAccess = EffectiveAccess(agg);
            if (agg.IsClass && agg.BaseClassSym != null && LessAccessible(agg.BaseClassSym, aggAccess))
                compiler.Error(ErrNode(agg), CSCERRID.ERR_BadVisBaseClass, new ErrArg(agg), new ErrArg(agg.BaseClassSym));
            if (agg.IsInterface)
                foreach (TYPESYM i in agg.Interfaces.List.Where(i => LessAccessible(i, aggAccess)))
                    compiler.Error(ErrNode(agg), CSCERRID.ERR_BadVisBaseInterface, new ErrArg(agg), new ErrArg(i));
            foreach (SYM m in Members(agg))
            {
                METHSYM meth = m as METHSYM;
                METHPROPSYM mp = m as METHPROPSYM;
                // Unnamed members, names beginning with "<", event fields and accessors are
                // skipped. A delegate's only checked method is Invoke, and its errors name the
                // delegate itself.
                if (m.Name == null || m.Name.StartsWith("<") || (m as MEMBVARSYM)?.IsEvent == true || meth?.IsAnyAccessor == true || (agg.IsDelegate && meth?.IsInvoke != true)) continue;
                ACCESS access = EffectiveAccess(m);
                BASENODE errNode = ErrNode(m);
                SYM errSym = agg.IsDelegate ? (SYM)agg : m;
                TYPESYM type = (m as VARSYM)?.TypeSym ?? (m as EVENTSYM)?.TypeSym ?? mp?.ReturnTypeSym;
                bool isIndexer = (m as PROPSYM)?.IsIndexer == true, isOp = meth?.IsOperator == true;
                // The error code depends on what kind of member is checked: field or event,
                // delegate, indexer, property, operator, or ordinary method.
                CSCERRID typeErr = m is MEMBVARSYM || m is EVENTSYM ? CSCERRID.ERR_BadVisFieldType : agg.IsDelegate ? CSCERRID.ERR_BadVisDelegateReturn : isIndexer ? CSCERRID.ERR_BadVisIndexerReturn :
                    m is PROPSYM ? CSCERRID.ERR_BadVisPropertyType : isOp ? CSCERRID.ERR_BadVisOpReturn : CSCERRID.ERR_BadVisReturnType;
                CSCERRID paramErr = agg.IsDelegate ? CSCERRID.ERR_BadVisDelegateParam : isIndexer ? CSCERRID.ERR_BadVisIndexerParam : isOp ? CSCERRID.ERR_BadVisOpParam : CSCERRID.ERR_BadVisParamType;
                // Types that already failed to bind are not reported again.
                if (type != null && !type.IsERRORSYM && LessAccessible(type, access)) compiler.Error(errNode, typeErr, new ErrArg(errSym), new ErrArg(type));
                if (type != null && type.IsStaticClass())
                    compiler.Error(errNode, m is MEMBVARSYM ? CSCERRID.ERR_VarDeclIsStaticClass : CSCERRID.ERR_ReturnTypeIsStaticClass, new ErrArg(m is MEMBVARSYM ? (SYM)type : m));
                if (mp == null) continue;
                foreach (TYPESYM p in mp.ParameterTypes.List)
                {
                    if (!p.IsERRORSYM && LessAccessible(p, access)) compiler.Error(errNode, paramErr, new ErrArg(errSym), new ErrArg(p));
                    // A parameter is checked for a static class after its wrapper is removed, so a
                    // ref parameter of a static class type is caught as well.
                    if (p.GetNakedType(false).IsStaticClass()) compiler.Error(errNode, CSCERRID.ERR_ParameterIsStaticClass, new ErrArg(p));
                }
            }
        }

        #endregion

        #region Emit, compile and create

        internal void EmitTypedefsNamespace(NSDECLSYM nsDecl)
        {
            // Defines every aggregate first, so the bases emitted in the next pass can refer to
            // any of them.
            foreach (AGGSYM agg in Aggs(nsDecl)) compiler.Emitter.EmitAggregateDef(agg);
        }

        internal void EmitBasesNamespace(NSDECLSYM nsDecl)
        {
            foreach (AGGSYM agg in Aggs(nsDecl)) compiler.Emitter.EmitAggregateBases(agg);
        }

        // Fields and methods first: properties and events refer to their accessors.
        internal void EmitMemberdefsNamespace(NSDECLSYM nsDecl)
        {
            // The second loop needs the method definitions from the first loop already in place.
            foreach (AGGSYM agg in Aggs(nsDecl))
            {
                List<SYM> members = Members(agg);
                foreach (SYM m in members)
                    if (m is MEMBVARSYM) compiler.Emitter.EmitMembVarDef(m as MEMBVARSYM);
                    else if (m is METHSYM) compiler.Emitter.EmitMethodDef(m as METHSYM);
                foreach (SYM m in members)
                    if (m is PROPSYM) compiler.Emitter.EmitPropertyDef(m as PROPSYM);
                    else if (m is EVENTSYM) compiler.Emitter.EmitEventDef(m as EVENTSYM);
            }
        }

        // preparing holds the prepared aggregates not compiled yet (CreateType compiles some early).
        internal void CompileNamespace(NSDECLSYM nsDecl)
        {
            // The | operator always runs Remove, even when the left side is already true. An
            // aggregate is compiled if it was still pending, or if it has not been created yet.
            foreach (AGGSYM agg in Aggs(nsDecl)) if (preparing.Remove(agg) | !created.Contains(agg)) Compile(agg);
        }

        // Mono's attribute encoder needs a source enum's runtime type: the enum is compiled and created first.
        internal Type RuntimeType(TYPESYM t)
        {
            AGGSYM a = t.GetAggregate();
            // Imported types and source types other than enums are resolved by the emitter without
            // creating anything.
            if (a?.TypeBuilder == null || !a.IsEnum) return compiler.Emitter.GetType(t, null, null);
            CreateType(t);
            return a.TypeBuilder.CreateType();
        }

        void Compile(AGGSYM agg)
        {
            DefaultAttrBind.CompileAndEmit(compiler, agg);
            // Take(1) makes only the first named indexer give its real name to a
            // DefaultMemberAttribute on the type.
            foreach (INDEXERSYM ix in Members(agg).OfType<INDEXERSYM>().Where(p => p.Name != null).Take(1))
                agg.TypeBuilder.SetCustomAttribute(new System.Reflection.Emit.CustomAttributeBuilder(typeof(System.Reflection.DefaultMemberAttribute).GetConstructors()[0], new object[] { ix.RealName }));
            // The explicit-layout flag is passed to the field attribute binder through info.
            AGGINFO info = new AGGINFO { HasExplicitLayout = (agg.TypeBuilder.Attributes & System.Reflection.TypeAttributes.ExplicitLayout) != 0 };
            // Type variables get their attributes in this same loop. Methods are compiled right
            // after their own attributes are emitted.
            foreach (SYM m in Members(agg).Concat(agg.TypeVariables.List))
            {
                if (m is MEMBVARSYM) FieldAttrBind.Compile(compiler, m as MEMBVARSYM, new MEMBVARINFO(), info);
                else DefaultAttrBind.CompileAndEmit(compiler, m);
                if (m is METHSYM) CompileMethod(m as METHSYM, info);
            }
        }

        // Emits the parameters, binds the body (FUNCBREC) and generates its IL (ILGENREC); delegates have none.
        void CompileMethod(METHSYM meth, AGGINFO aggInfo)
        {
            BASENODE node = meth.ParseTreeNode;
            // A delegate's EndInvoke repeats only its ref and out parameters, so only those
            // parameter nodes are kept.
            bool end = node is DELEGATENODE && meth.Name == "EndInvoke";
            // Accessors take their parameter nodes from their property, and a delegate's methods
            // take them from the delegate. The delegate constructor has none of its own.
            BASENODE parameters = (node as METHODBASENODE)?.ParametersNode ?? (meth.PropertySym?.ParseTreeNode as PROPERTYNODE)?.ParametersNode ?? (meth.IsCtor ? null : node as DELEGATENODE)?.ParametersNode;
            List<PARAMETERNODE> paramNodes = Nodes(parameters).OfType<PARAMETERNODE>().Where(p => !end || (p.Flags & (NODEFLAGS.PARMMOD_REF | NODEFLAGS.PARMMOD_OUT)) != 0).ToList();
            METHINFO info = new METHINFO { MethodSym = meth, ParametersNode = parameters, AttributesNode = meth.GetAttributesNode() ?? (node as DELEGATENODE)?.AttributesNode };
            for (int i = 0; i < meth.ParameterTypes.Count; i++)
            {
                // Parameter types beyond the nodes get made-up names. A delegate constructor's two
                // become "object" and "method", BeginInvoke's extras become "callback" and
                // "object", and EndInvoke's become "result". Any other method uses "value", which
                // covers the implicit parameter of a setter.
                PARAMETERNODE p = i < paramNodes.Count ? paramNodes[i] : null;
                info.ParameterInfos.Add(new PARAMINFO
                {
                    Name = p?.NameNode?.Name ?? (node is DELEGATENODE ? (meth.IsCtor ? "object method" : end ? "result" : "callback object").Split()[i - paramNodes.Count] : "value"), TypeSym = meth.ParameterTypes[i], ParameterNode = p, AttrBaseNode = p == null ? info.AttributesNode : p.AttributesNode,
                    IsOut = (meth.ParameterTypes[i] as PARAMMODSYM)?.IsOut == true, IsParametersArray = p != null && (p.Flags & NODEFLAGS.PARMMOD_PARAMS) != 0,
                });
            }
            // The method's parameter definitions are emitted before any parameter or return
            // attributes are bound to them.
            compiler.Emitter.EmitMethodInfo(meth, info);
            // A delegate's methods other than Invoke have no attributes or body beyond their
            // parameters.
            if (meth.ClassSym.IsDelegate && !meth.IsInvoke) return;
            foreach (SYM tv in meth.TypeVariables.List) DefaultAttrBind.CompileAndEmit(compiler, tv);
            foreach (PARAMINFO p in info.ParameterInfos) DefaultAttrBind.CompileParam(compiler, meth, p, p.AttrBaseNode, AttributeTargets.Parameter);
            if (!meth.IsCtor) DefaultAttrBind.CompileParam(compiler, meth, info.ReturnValueInfo, info.AttributesNode, AttributeTargets.ReturnValue);
            if (meth.IsExtension) EmitExtension(meth);
            // Abstract, external, interface and Invoke methods have no body to bind.
            if (meth.IsAbstract || meth.IsExternal || meth.ClassSym.IsInterface || meth.IsInvoke) return;
            // The error count taken before binding lets FAbortCodeGen stop IL generation when
            // binding reported new errors.
            int errors = compiler.ErrorCount();
            EXPRBLOCK body = compiler.FuncBRec.CompileMethod(meth, node, info, aggInfo);
            if (body == null || compiler.FAbortCodeGen(errors)) return;
            // Anonymous methods in the bound body are generated before the IL of the body itself.
            compiler.FuncBRec.GenAnons(body);
            compiler.IlGenRec.Compile(meth, info, body);
        }

        internal void CreateTypesInNamespace(NSDECLSYM nsDecl)
        {
            foreach (AGGSYM agg in Aggs(nsDecl)) CreateType(agg.GetThisType());
        }

        internal void CreateType(TYPESYM t)
        {
            (t as AGGTYPESYM)?.AllTypeArguments.List.ForEach(CreateType);
            AGGSYM agg = t?.GetNakedAgg(true);
            // A pending aggregate is compiled before it is created, and Remove makes
            // CompileNamespace skip it later.
            if (preparing.Remove(agg)) Compile(agg);
            // created.Add stops both repeats and recursion through cycles. Nothing is created once
            // FAbortOutFile reports that no output file will be written.
            if (agg?.TypeBuilder == null || !created.Add(agg) || compiler.FAbortOutFile()) return;
            // The interfaces, the base class and the value types of fields are created first, in
            // that order.
            agg.Interfaces.List.Append(agg.BaseClassSym).Concat(Members(agg).OfType<MEMBVARSYM>().Select(f => f.TypeSym).Where(f => f.IsValueType())).ToList().ForEach(CreateType);
            // Method impls for explicit implementations and interface slots are emitted before the
            // type is sealed by CreateType.
            foreach (METHSYM m in Members(agg).OfType<METHSYM>()) if (m.IsExplicitImplementation || (m.SlotSymWithType.Sym as METHSYM)?.ClassSym.IsInterface == true) compiler.Emitter.EmitMethodImpl(m);
            // An exception from the runtime during creation is reported as a compiler error and is
            // not thrown on.
            try { agg.TypeBuilder.CreateType(); }
            catch (Exception e) { compiler.Error(ERRORKIND.ERROR, e); }
            // Nested aggregates without a declaration are created after their container.
            foreach (AGGSYM g in SymIterator<SYM>.Children<AGGSYM>(agg).Where(a => a.FirstDeclSym == null).ToList()) CreateType(g.GetThisType());   // compiler-made
        }

        #endregion
    }
}
