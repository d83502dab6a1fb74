/*
 * Builds the member symbols of aggregates declared in source and computes the values of their
 * constants. DefineNamespace, and DefineObject for the predefined object type, hand each aggregate
 * to DefineAggregate, which runs once per aggregate and walks the member nodes of every partial
 * declaration, sending them to DefineFields, DefineMethod or DefineProperty, or handling
 * enumerators inline. Each definer creates its symbol through SymMgr, binds types through
 * TypeBinder, checks modifiers with SetMemberFlags and name clashes with CheckDuplicate, and
 * reports problems through compiler. Once every member exists, constructors are synthesized,
 * operator pairs are checked and partials are closed. Constant values come later and on demand
 * from EvaluateFieldConstant, which recurses through earlier enumerators or binds the initializer
 * through FuncBRec.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elcs
{
    // CLSDREC: the members of the aggregates and the evaluation of the constants.
    internal partial class CLSDREC
    {
        /// <summary>
        /// Defines the predefined object aggregate on its own; the null check skips it when
        /// GetReqPredefAgg yields none, and metadata versions are skipped because only source
        /// aggregates have members to define here.
        /// </summary>
        internal void DefineObject()
        {
            AGGSYM obj = compiler.GetReqPredefAgg(PREDEFTYPE.OBJECT, false);
            if (obj != null && obj.IsSource) DefineAggregate(obj);
        }

        /// <summary>
        /// Defines every aggregate Aggs yields for the declaration; the state guard in
        /// DefineAggregate turns a second request for the same aggregate, such as object after
        /// DefineObject, into a no-op.
        /// </summary>
        internal void DefineNamespace(NSDECLSYM nsDecl)
        {
            foreach (AGGSYM agg in Aggs(nsDecl)) DefineAggregate(agg);
        }

        void DefineAggregate(AGGSYM agg)
        {
            // The state is advanced before any member is processed, so a reentrant call for the
            // same aggregate during member definition returns at once instead of defining the
            // members twice; metadata aggregates never get here.
            if (agg.AggState >= AggStateEnum.DefinedMembers || !agg.IsSource) return;
            agg.AggState = AggStateEnum.DefinedMembers;
            // These flags collect across all partial declarations, because whether a constructor
            // must be synthesized depends on the whole type, not on one declaration.
            bool hasCtor = false, hasStaticCtor = false, hasStaticInit = false;
            // Links enumerators in declaration order across all parts; EvaluateFieldConstant
            // follows this link to give an enumerator without an initializer the previous value
            // plus one.
            MEMBVARSYM prevEnum = null;
            foreach (AGGDECLSYM decl in Decls(agg))
            {
                // Delegates get their constructor and invoke methods from the declaration's own
                // signature, once per declaration.
                if (agg.IsDelegate) DefineDelegate(agg, decl);
                foreach (MEMBERNODE m in MemberNodes(decl.ParseTreeNode))
                {
                    switch (m)
                    {
                        // The OR means that one static field initializer in any declaration is
                        // enough to require a static constructor later.
                        case FIELDNODE f: hasStaticInit |= DefineFields(f, agg, decl); break;
                        case METHODBASENODE mb:
                            METHSYM meth = DefineMethod(mb, agg, decl);
                            // A null result means the method was rejected or absorbed by
                            // DefinePartial, so it does not count as a user constructor.
                            if (meth != null && meth.IsCtor) { if (meth.IsStatic) hasStaticCtor = true; else hasCtor = true; }
                            break;
                        case PROPERTYNODE p: DefineProperty(p, agg, decl); break;
                        case ENUMMBRNODE e:
                            // Enumerators are typed as the enum itself rather than its underlying
                            // type; a duplicate name yields null and is left out of the
                            // previous-enumerator chain.
                            MEMBVARSYM v = NewField(e.NameNode, agg, decl, e, agg.GetThisType());
                            if (v == null) break;
                            // Enumerators are public static constants whose value is computed
                            // later by EvaluateFieldConstant.
                            v.IsConst = v.IsStatic = v.IsUnevaled = true;
                            v.Access = ACCESS.PUBLIC;
                            v.SetPreviousEnumerator(prevEnum);
                            prevEnum = v;
                            break;
                    }
                }
            }
            // Synthesized members point at the first declaration's node, whichever part triggered
            // them.
            BASENODE aggNode = agg.FirstDeclSym.ParseTreeNode;
            // A class with no instance constructor in any part gets a parameterless one, protected
            // when the class is abstract; static classes, structs and interfaces get none.
            if (agg.IsClass && !agg.IsStatic && !hasCtor)
            {
                METHSYM ctor = NewMethod(PredefName(PREDEFNAME.CTOR), agg, agg.FirstDeclSym, aggNode, MethodKindEnum.Ctor);
                ctor.Access = agg.IsAbstract ? ACCESS.PROTECTED : ACCESS.PUBLIC;
            }
            // Any static initializer without an explicit static constructor gets a private
            // synthesized static constructor named .cctor.
            if (hasStaticInit && !hasStaticCtor)
            {
                METHSYM cctor = NewMethod(".cctor", agg, agg.FirstDeclSym, aggNode, MethodKindEnum.Ctor);
                cctor.IsStatic = true;
                cctor.Access = ACCESS.PRIVATE;
            }
            // Runs after every part has been processed, because the partner of an operator may be
            // declared in a different partial declaration.
            CheckOperatorPairs(agg);
            EndPartials(agg);
        }

        /// <summary>
        /// Creates a method with no type parameters, void return and no parameters; callers
        /// overwrite these. The name may be null, as for explicit interface implementations.
        /// </summary>
        METHSYM NewMethod(string name, AGGSYM agg, AGGDECLSYM decl, BASENODE node, MethodKindEnum kind)
        {
            METHSYM meth = SymMgr.CreateMember(SYMKIND.METHSYM, name, agg, decl) as METHSYM;
            meth.ParseTreeNode = node;
            meth.MethodKind = kind;
            meth.TypeVariables = BSYMMGR.EmptyTypeArray;
            meth.ReturnTypeSym = SymMgr.GetVoid();
            meth.ParameterTypes = BSYMMGR.EmptyTypeArray;
            return meth;
        }

        // Reports a clash of a new member with one of agg (CS0102, CS0111, CS0542, CS0557, CS0663); true if it may be added.
        bool CheckDuplicate(string name, AGGSYM agg, SYMKIND kind, TYPESYM conversionType, BASENODE errNode, SYM self = null)
        {
            // Unnamed members, such as explicit interface implementations, never clash by name.
            if (name == null) return true;
            // A member named like its enclosing type is CS0542, whatever its kind.
            if (name == agg.Name)
            {
                compiler.Error(errNode, CSCERRID.ERR_MemberNameSameAsType, new ErrArg(name));
                return false;
            }
            // Only methods and indexers, which all share one internal name, may overload; any
            // other member with an existing name is a clash.
            bool overloadable = kind == SYMKIND.METHSYM || name == PredefName(PREDEFNAME.INDEXERINTERNAL);
            // Scans every symbol of this name, keeping only direct members of agg and skipping
            // self, so a symbol created before this check is not compared with itself.
            for (SYM s = SymMgr.LookupGlobalSymCore(name, agg, (SYMBMASK)ulong.MaxValue); s != null; s = s.NextSameNameSym)
            {
                if (!IsMember(s) || s.ParentSym != agg || s == self) continue;
                METHPROPSYM mp = s as METHPROPSYM;
                if (overloadable && mp != null && s.Kind == kind)
                {
                    // The first comparison, with the final flag set, decides whether the
                    // signatures can coexist; conversions also coexist when their return types
                    // differ. If they match that way but fail the plain comparison, they differ
                    // only by ref and out: M(ref int) beside M(out int) gives CS0663.
                    if (!SameSignature(self, s, agg.GetThisType(), true) || (conversionType != null && mp.ReturnTypeSym != conversionType)) continue;
                    if (!SameSignature(self, s, agg.GetThisType())) compiler.Error(errNode, CSCERRID.ERR_OverloadRefOut, new ErrArg(self));
                    else if (conversionType != null) compiler.Error(errNode, CSCERRID.ERR_DuplicateConversionInClass, new ErrArg(agg));
                    else compiler.Error(errNode, CSCERRID.ERR_MemberAlreadyExists, new ErrArg(name[0] == '.' ? agg.Name : name), new ErrArg(agg));
                }
                else compiler.Error(errNode, CSCERRID.ERR_DuplicateNameInClass, new ErrArg(agg), new ErrArg(name));
                // Only the first clash is reported; the caller then drops or unnames the new
                // member.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same instance, or equal counts and element-wise equal types; two nulls are equal through
        /// the first test, while one null against an array is not.
        /// </summary>
        static bool SameTypes(TypeArray a, TypeArray b) => a == b || (a != null && b != null && a.Count == b.Count && a.List.SequenceEqual(b.List));

        MEMBVARSYM NewField(NAMENODE name, AGGSYM agg, AGGDECLSYM decl, BASENODE node, TYPESYM type)
        {
            // A clashing name creates no symbol and returns null, so callers must skip null.
            if (!CheckDuplicate(name.Name, agg, SYMKIND.MEMBVARSYM, null, name)) return null;
            MEMBVARSYM field = SymMgr.CreateMember(SYMKIND.MEMBVARSYM, name.Name, agg, decl) as MEMBVARSYM;
            field.TypeSym = type;
            field.ParseTreeNode = node;
            return field;
        }

        // Fields, constants and field-like events of one declaration; true if a static field has an initializer.
        bool DefineFields(FIELDNODE node, AGGSYM agg, AGGDECLSYM decl)
        {
            // Field-like events arrive as field nodes with the event flag and are handed to
            // DefineEvent instead of becoming fields.
            bool isConst = node.Kind == NODEKIND.CONST, isEvent = (node.Flags & NODEFLAGS.EVENT) != 0, staticInit = false;
            List<VARDECLNODE> vars = Nodes(node.DeclarationsNode).OfType<VARDECLNODE>().ToList();
            // A declaration with no declarators defines nothing and needs no static constructor.
            if (vars.Count == 0) return false;
            // Interfaces accept only field-like events; for fields one error on the first
            // declarator drops the whole declaration.
            if (agg.IsInterface && !isEvent)
            {
                compiler.Error(vars[0].NameNode, CSCERRID.ERR_InterfacesCantContainFields);
                return false;
            }
            // Interfaces allow only new; constants take no static, unsafe, readonly or volatile;
            // events take the virtual modifiers and extern but not readonly or volatile. Static on
            // a constant is therefore outside the mask handed to CheckFlags.
            NODEFLAGS allowed = agg.IsInterface ? NODEFLAGS.MOD_NEW :
                NODEFLAGS.MOD_NEW | ACCESSMODS | (isConst ? 0 : NODEFLAGS.MOD_STATIC | NODEFLAGS.MOD_UNSAFE) |
                (isEvent ? VIRTUALMODS | NODEFLAGS.MOD_EXTERN : isConst ? 0 : NODEFLAGS.MOD_READONLY | NODEFLAGS.MOD_VOLATILE);
            // Structs cannot be derived from, so protected and the virtual modifiers are removed
            // for them.
            if (agg.IsStruct) allowed &= ~(NODEFLAGS.MOD_PROTECTED | VIRTUALMODS);
            // CheckFlags gets the first declarator's name as its error position, and the flags it
            // returns apply to every declarator.
            NODEFLAGS flags = CheckFlags(node.Flags, allowed, vars[0].NameNode);
            TYPESYM type = TypeBinder.BindType(node.TypeNode, decl);
            // An error type is not reported again; otherwise constants must be simple, enum,
            // string, decimal or reference types.
            if (isConst && !type.IsERRORSYM && !type.IsSimpleType() && !type.IsEnumType() && !type.IsPredefType(PREDEFTYPE.STRING) &&
                !type.IsPredefType(PREDEFTYPE.DECIMAL) && !type.IsReferenceType())
                compiler.Error(vars[0].NameNode, CSCERRID.ERR_BadConstType, new ErrArg(type));
            foreach (VARDECLNODE v in vars)
            {
                if (isEvent)
                {
                    // Each declarator of a field-like event becomes a separate event with its own
                    // add and remove accessors.
                    DefineEvent(v.NameNode, v, flags, type, agg, decl, true);
                    continue;
                }
                MEMBVARSYM field = NewField(v.NameNode, agg, decl, v, type);
                if (field == null) continue;
                // Access defaults to private and is read once per declarator from the shared
                // flags.
                field.Access = agg.IsInterface ? ACCESS.PUBLIC : AccessOf(flags, ACCESS.PRIVATE, v.NameNode);
                field.IsConst = field.IsUnevaled = isConst;
                // Constants are implicitly static whether or not static was written.
                field.IsStatic = isConst || (flags & NODEFLAGS.MOD_STATIC) != 0;
                field.IsReadOnly = (flags & NODEFLAGS.MOD_READONLY) != 0;
                field.IsVolatile = (flags & NODEFLAGS.MOD_VOLATILE) != 0;
                field.IsUnsafe = (flags & NODEFLAGS.MOD_UNSAFE) != 0;
                // DeclareFixedBuffer handles fixed-size buffer fields; once FixedAggSym is set,
                // the declarator's arguments are not counted as an initializer below, and
                // EvaluateConstants evaluates the field later.
                if ((node.Flags & NODEFLAGS.FIXED_BUFFER) != 0) DeclareFixedBuffer(field, decl);
                if (agg.IsStatic && !field.IsStatic) compiler.Error(v.NameNode, CSCERRID.ERR_InstanceMemberInStaticClass, new ErrArg(field));
                // Only initializers that need code at run time count: const int X = 1 is skipped,
                // while const decimal D = 1m counts as a static initializer.
                if (v.ArgumentsNode == null || isConst && !type.IsPredefType(PREDEFTYPE.DECIMAL) || field.FixedAggSym != null) continue;
                // A static initializer sets the result; instance initializers are accepted in
                // classes but are an error in structs.
                if (field.IsStatic) staticInit = true;
                else if (agg.IsStruct) compiler.Error(v.NameNode, CSCERRID.ERR_FieldInitializerInStruct, new ErrArg(field));
            }
            return staticInit;
        }

        /// <summary>
        /// Shared by methods, properties and events: narrows the allowed mask for the container,
        /// checks the flags, sets access, reports the first conflicting modifier combination, then
        /// copies static, override and unsafe to the symbol. The returned flags, including the
        /// abstract that interface members receive, feed SetVirtual for the member and its
        /// accessors.
        /// </summary>
        NODEFLAGS SetMemberFlags(SYM sym, NODEFLAGS flags, NODEFLAGS allowed, AGGSYM agg, bool isExplicit, BASENODE errNode)
        {
            // Interface members allow only new and unsafe, explicit implementations only extern
            // and unsafe, and struct members lose the inheritance modifiers.
            if (agg.IsInterface) allowed = NODEFLAGS.MOD_NEW | NODEFLAGS.MOD_UNSAFE;
            else if (isExplicit) allowed &= NODEFLAGS.MOD_EXTERN | NODEFLAGS.MOD_UNSAFE;
            else if (agg.IsStruct) allowed &= ~(NODEFLAGS.MOD_PROTECTED | NODEFLAGS.MOD_VIRTUAL | NODEFLAGS.MOD_ABSTRACT | NODEFLAGS.MOD_SEALED);
            flags = CheckFlags(flags, allowed, errNode);
            // Abstract is added after CheckFlags, so an interface member that writes abstract
            // itself is still outside the allowed mask.
            if (agg.IsInterface) flags |= NODEFLAGS.MOD_ABSTRACT;
            bool isStatic = (flags & NODEFLAGS.MOD_STATIC) != 0;
            // Interface members are public and explicit implementations private regardless of
            // modifiers; others default to private.
            sym.Access = agg.IsInterface ? ACCESS.PUBLIC : isExplicit ? ACCESS.PRIVATE : AccessOf(flags, ACCESS.PRIVATE, errNode);
            // The else-if chain reports only the first conflict: static override on a private
            // method gives ERR_StaticNotVirtual and nothing about private.
            if (isStatic && (flags & (NODEFLAGS.MOD_VIRTUAL | NODEFLAGS.MOD_ABSTRACT | NODEFLAGS.MOD_OVERRIDE)) != 0)
                compiler.Error(errNode, CSCERRID.ERR_StaticNotVirtual, new ErrArg(sym));
            else if ((flags & NODEFLAGS.MOD_OVERRIDE) != 0 && (flags & (NODEFLAGS.MOD_NEW | NODEFLAGS.MOD_VIRTUAL)) != 0)
                compiler.Error(errNode, CSCERRID.ERR_OverrideNotNew, new ErrArg(sym));
            else if ((flags & NODEFLAGS.MOD_ABSTRACT) != 0 && (flags & NODEFLAGS.MOD_VIRTUAL) != 0)
                compiler.Error(errNode, CSCERRID.ERR_AbstractNotVirtual, new ErrArg(sym));
            else if ((flags & NODEFLAGS.MOD_SEALED) != 0 && (flags & NODEFLAGS.MOD_OVERRIDE) == 0)
                compiler.Error(errNode, CSCERRID.ERR_SealedNonOverride, new ErrArg(sym));
            else if ((flags & NODEFLAGS.MOD_ABSTRACT) != 0 && (flags & NODEFLAGS.MOD_EXTERN) != 0)
                compiler.Error(errNode, CSCERRID.ERR_AbstractAndExtern, new ErrArg(sym));
            else if ((flags & (NODEFLAGS.MOD_VIRTUAL | NODEFLAGS.MOD_ABSTRACT | NODEFLAGS.MOD_OVERRIDE)) != 0 && sym.Access == ACCESS.PRIVATE && !agg.IsInterface)
                compiler.Error(errNode, CSCERRID.ERR_VirtualPrivate, new ErrArg(sym));
            else if ((flags & NODEFLAGS.MOD_ABSTRACT) != 0 && agg.IsClass && !agg.IsAbstract)
                compiler.Error(errNode, CSCERRID.ERR_AbstractInConcreteClass, new ErrArg(sym), new ErrArg(agg));
            else if ((flags & NODEFLAGS.MOD_VIRTUAL) != 0 && agg.IsSealed)
                compiler.Error(errNode, CSCERRID.ERR_NewVirtualInSealed, new ErrArg(sym), new ErrArg(agg));
            else if (agg.IsStatic && !isStatic)
                compiler.Error(errNode, CSCERRID.ERR_InstanceMemberInStaticClass, new ErrArg(sym));
            // Methods and properties share these settings through METHPROPSYM, but events are a
            // separate type, so each needs its own branch.
            if (sym is METHPROPSYM mp)
            {
                mp.IsStatic = isStatic;
                mp.IsOverride = (flags & NODEFLAGS.MOD_OVERRIDE) != 0;
                mp.IsUnsafe = (flags & NODEFLAGS.MOD_UNSAFE) != 0;
            }
            if (sym is EVENTSYM ev)
            {
                ev.IsStatic = isStatic;
                ev.IsOverride = (flags & NODEFLAGS.MOD_OVERRIDE) != 0;
                ev.IsUnsafe = (flags & NODEFLAGS.MOD_UNSAFE) != 0;
            }
            return flags;
        }

        // Virtual, abstract, override and extern of a method (or accessor) from the modifiers of its member.
        static void SetVirtual(METHSYM meth, NODEFLAGS flags)
        {
            // Sets the virtual bits from the modifiers. Virtual or abstract gives a virtual new
            // slot; override reuses the base slot; sealed override is virtual in metadata but not
            // virtual, with no new slot; no modifier leaves all false.
            meth.IsAbstract = (flags & NODEFLAGS.MOD_ABSTRACT) != 0;
            meth.IsOverride = (flags & NODEFLAGS.MOD_OVERRIDE) != 0;
            meth.IsMetadataVirtual = (flags & (NODEFLAGS.MOD_VIRTUAL | NODEFLAGS.MOD_ABSTRACT | NODEFLAGS.MOD_OVERRIDE)) != 0;
            meth.IsVirtual = meth.IsMetadataVirtual && (flags & NODEFLAGS.MOD_SEALED) == 0;
            meth.IsNewSlot = meth.IsMetadataVirtual && !meth.IsOverride;
            meth.IsExternal = (flags & NODEFLAGS.MOD_EXTERN) != 0;
        }

        // The interface of an explicit implementation name (I.M, or I of an indexer); its simple name goes to name.
        AGGTYPESYM BindExplicitInterface(BASENODE nameNode, AGGDECLSYM decl, bool isIndexer, out NAMENODE name)
        {
            // A plain name is not explicit and yields null. For I.M the right side becomes the
            // simple name and the left side is bound as the interface. An indexer's name node is
            // itself the interface name.
            name = nameNode as NAMENODE;
            BASENODE iface = nameNode;
            if (nameNode != null && nameNode.Kind == NODEKIND.DOT)
            {
                name = nameNode.AsDOT.Operand2 as NAMENODE;
                iface = nameNode.AsDOT.Operand1;
            }
            else if (nameNode == null || !isIndexer) return null;
            // Wraps the name in a named type node, copying its token index and parent, so it binds
            // as a type in the context of decl.
            TYPESYM t = TypeBinder.BindType(new NAMEDTYPENODE { NameNode = iface, TokenIndex = iface.TokenIndex, ParentNode = iface.ParentNode }, decl);
            // A non-interface aggregate type is reported but still returned, so the caller still
            // treats the member as an explicit implementation.
            if (!t.IsERRORSYM && !t.IsInterfaceType()) compiler.Error(iface, CSCERRID.ERR_ExplicitInterfaceImplementationNotInterface, new ErrArg(t));
            return t as AGGTYPESYM;
        }

        /// <summary>
        /// Binds each parameter type in context and returns the interned list; ref and out wrap the
        /// type, params marks the list, and duplicate names are reported while every type is kept.
        /// </summary>
        TypeArray DefineParams(BASENODE parameters, PARENTSYM context, out bool isParams)
        {
            isParams = false;
            List<TYPESYM> types = new List<TYPESYM>();
            HashSet<string> names = new HashSet<string>();
            foreach (PARAMETERNODE p in Nodes(parameters).OfType<PARAMETERNODE>())
            {
                // Any parameter after a params parameter is reported: (params int[] a, int b)
                // gives the error at b.
                if (isParams) compiler.Error(p, CSCERRID.ERR_ParamsLast);
                TYPESYM t = TypeBinder.BindType(p.TypeNode, context);
                if (p.NameNode != null && !names.Add(p.NameNode.Name)) compiler.Error(p.NameNode, CSCERRID.ERR_DuplicateParamName, new ErrArg(p.NameNode.Name));
                // Ref and out wrap the bound type in a parameter modifier type, with out as the
                // flag; error types stay unwrapped. Because of the else-if, a parameter with both
                // ref and params is never treated as params.
                if ((p.Flags & (NODEFLAGS.PARMMOD_REF | NODEFLAGS.PARMMOD_OUT)) != 0 && !t.IsERRORSYM)
                    t = SymMgr.GetParamModifier(t, (p.Flags & NODEFLAGS.PARMMOD_OUT) != 0);
                else if ((p.Flags & NODEFLAGS.PARMMOD_PARAMS) != 0)
                {
                    isParams = true;
                    // Params must be a one-dimensional array: int[,] or int both report
                    // ERR_ParamsMustBeArray.
                    if (!t.IsERRORSYM && !(t is ARRAYSYM && (t as ARRAYSYM).Rank == 1)) compiler.Error(p, CSCERRID.ERR_ParamsMustBeArray);
                }
                types.Add(t);
            }
            return SymMgr.AllocParams(types);
        }

        /// <summary>
        /// Defines methods, constructors, destructors and operators: chooses name, kind and allowed
        /// modifiers, then binds type parameters, return type and parameters, applies modifiers and
        /// virtual bits, checks bodies and clashes. Returns null for rejected nodes and for partial
        /// methods absorbed by DefinePartial.
        /// </summary>
        METHSYM DefineMethod(METHODBASENODE node, AGGSYM agg, AGGDECLSYM decl)
        {
            METHODNODE mn = node as METHODNODE;
            OPERATORMETHODNODE on = node as OPERATORMETHODNODE;
            NAMENODE nameNode = null;
            // Only ordinary methods can be explicit implementations; for the other kinds nameNode
            // stays null and errors point at the whole node.
            AGGTYPESYM iface = mn != null ? BindExplicitInterface(mn.NameNode, decl, false, out nameNode) : null;
            BASENODE errNode = (BASENODE)nameNode ?? node;
            bool isStatic = (node.Flags & NODEFLAGS.MOD_STATIC) != 0;
            MethodKindEnum kind = MethodKindEnum.None;
            NODEFLAGS allowed = METHODMODS;
            string name;
            OPERATOR op = OPERATOR.NONE;
            // Interfaces reject constructors and operators outright; no symbol is created.
            if (agg.IsInterface && (node.Kind == NODEKIND.CTOR || node.Kind == NODEKIND.OPERATOR))
            {
                compiler.Error(node, node.Kind == NODEKIND.CTOR ? CSCERRID.ERR_InterfacesCantContainConstructors : CSCERRID.ERR_InterfacesCantContainOperators);
                return null;
            }
            switch (node.Kind)
            {
                case NODEKIND.CTOR:
                    // Static constructors are named .cctor, instance constructors take the
                    // predefined constructor name.
                    name = isStatic ? ".cctor" : PredefName(PREDEFNAME.CTOR);
                    kind = MethodKindEnum.Ctor;
                    allowed = isStatic ? NODEFLAGS.MOD_STATIC | NODEFLAGS.MOD_EXTERN | NODEFLAGS.MOD_UNSAFE : ACCESSMODS | NODEFLAGS.MOD_EXTERN | NODEFLAGS.MOD_UNSAFE;
                    // A static constructor with access modifiers is reported but kept, an instance
                    // constructor in a static class is dropped, and a parameterless struct
                    // constructor is reported but kept.
                    if (isStatic && (node.Flags & ACCESSMODS) != 0) compiler.Error(node, CSCERRID.ERR_StaticConstructorWithAccessModifiers, new ErrArg(agg));
                    else if (!isStatic && agg.IsStatic) { compiler.Error(node, CSCERRID.ERR_ConstructorInStaticClass); return null; }
                    else if (!isStatic && agg.IsStruct && node.ParametersNode == null) compiler.Error(node, CSCERRID.ERR_StructsCantContainDefaultContructor);
                    break;
                case NODEKIND.DTOR:
                    // Destructors are defined as Finalize, later forced to a protected override.
                    name = "Finalize";
                    kind = MethodKindEnum.Dtor;
                    allowed = NODEFLAGS.MOD_EXTERN | NODEFLAGS.MOD_UNSAFE;
                    if (!agg.IsClass || agg.IsStatic) { compiler.Error(node, agg.IsStatic ? CSCERRID.ERR_DestructorInStaticClass : CSCERRID.ERR_OnlyClassesCanContainDestructors); return null; }
                    break;
                case NODEKIND.OPERATOR:
                    op = on.Operator;
                    int count = Nodes(node.ParametersNode).Count();
                    // One parameter turns + and - into unary operators: operator -(V v) becomes
                    // NEG, named op_UnaryNegation, while operator -(V a, V b) stays
                    // op_Subtraction.
                    if (count == 1 && (op == OPERATOR.ADD || op == OPERATOR.SUB)) op = op == OPERATOR.ADD ? OPERATOR.UPLUS : OPERATOR.NEG;
                    // TryGetValue writes name when found; operators missing from opNames fall back
                    // to the enum member's name.
                    name = opNames.TryGetValue(op, out name) ? name : op.ToString();
                    kind = op == OPERATOR.IMPLICIT ? MethodKindEnum.ImplicitConv : op == OPERATOR.EXPLICIT ? MethodKindEnum.ExplicitConv : MethodKindEnum.None;
                    // Operators accept only public, static, extern and unsafe; CheckOperator then
                    // requires public and static.
                    allowed = NODEFLAGS.MOD_PUBLIC | NODEFLAGS.MOD_STATIC | NODEFLAGS.MOD_EXTERN | NODEFLAGS.MOD_UNSAFE;
                    if (agg.IsStatic) compiler.Error(node, CSCERRID.ERR_OperatorInStaticClass, new ErrArg(agg));
                    break;
                default:
                    // A method without a usable simple name is dropped.
                    if (nameNode == null) return null;
                    // Explicit implementations stay unnamed so they never take part in name lookup
                    // or clash checks.
                    name = iface != null ? null : nameNode.Name;
                    allowed |= NODEFLAGS.MOD_PARTIAL;
                    break;
            }
            METHSYM meth = NewMethod(name, agg, decl, node, kind);
            meth.IsOperator = node.Kind == NODEKIND.OPERATOR;
            // Type parameters are created before the return and parameter types are bound with
            // meth as context, so those types can refer to them.
            if (nameNode is GENERICNAMENODE g)
                meth.TypeVariables = SymMgr.AllocParams(NewTypeVars(Nodes(g.ParametersNode).Select(TypeParamName).Where(n => n != null).ToList(), meth, 0, true));
            if (node.ReturnTypeNode != null) meth.ReturnTypeSym = TypeBinder.BindType(node.ReturnTypeNode, meth);
            bool isParams;
            meth.ParameterTypes = DefineParams(node.ParametersNode, meth, out isParams);
            meth.IsParameterArray = isParams;
            // Records the implemented interface of an explicit implementation; null for ordinary
            // members.
            meth.SlotSymWithType.AggTypeSym = iface;
            NODEFLAGS flags = SetMemberFlags(meth, node.Flags, allowed, agg, iface != null, errNode);
            // Done after SetMemberFlags so override, outside the allowed mask, was never seen
            // there; the destructor is always a protected override.
            if (kind == MethodKindEnum.Dtor)
            {
                flags |= NODEFLAGS.MOD_OVERRIDE;
                meth.IsOverride = true;
                meth.Access = ACCESS.PROTECTED;
            }
            // Runs after the destructor adjustment so Finalize becomes virtual in metadata without
            // a new slot.
            SetVirtual(meth, flags);
            if (mn?.IsExtensionMethod == true) DefineExtension(meth, agg, errNode);
            if (meth.IsOperator) CheckOperator(meth, op, errNode);
            // Overrides and explicit implementations take their constraints from the member they
            // implement, so writing constraints on them is reported.
            if (mn?.ConstraintsNode != null && (meth.IsOverride || iface != null)) compiler.Error(errNode, CSCERRID.ERR_OverrideWithConstraints);
            if (mn != null) DefineBounds(meth.TypeVariables, mn.ConstraintsNode, meth, meth);
            // Bounds are resolved even without a constraints node, so every type parameter ends up
            // with resolved bounds.
            ResolveBounds(meth.TypeVariables);
            // When DefinePartial absorbs this declaration the symbol is discarded and the caller
            // sees null.
            if ((flags & NODEFLAGS.MOD_PARTIAL) != 0 && DefinePartial(meth, node, agg, decl, errNode)) return null;
            // A partial definition has no body by design, so it counts as having one and is not
            // reported as missing.
            CheckBody(meth, HasBody(node) || meth.IsPartialDef, errNode);
            TYPESYM conv = meth.IsConversionOperator ? meth.ReturnTypeSym : null;
            // Conversions are checked against their own name and the opposite kind, with the
            // return type included: implicit operator int(V) beside explicit operator int(V)
            // clashes, while implicit operator long(V) does not.
            if (!CheckDuplicate(name, agg, SYMKIND.METHSYM, conv, errNode, meth) || (conv != null && !CheckDuplicate(name == "op_Implicit" ? "op_Explicit" : "op_Implicit", agg, SYMKIND.METHSYM, conv, errNode, meth)))
                meth.Name = null;   // keeps it out of lookups and checks, but still compiles its body
            return meth;
        }

        /// <summary>
        /// Abstract and extern members must not have a body, and all other members must; an
        /// interface member with a body gets its own error.
        /// </summary>
        void CheckBody(METHSYM meth, bool hasBody, BASENODE errNode)
        {
            if (hasBody && (meth.IsAbstract || meth.IsExternal))
                compiler.Error(errNode, meth.ClassSym.IsInterface ? CSCERRID.ERR_InterfaceMemberHasBody : meth.IsExternal ? CSCERRID.ERR_ExternHasBody : CSCERRID.ERR_AbstractHasBody, new ErrArg(meth));
            else if (!hasBody && !meth.IsAbstract && !meth.IsExternal) compiler.Error(errNode, CSCERRID.ERR_ConcreteMissingBody, new ErrArg(meth));
        }

        // Bodies are parsed with their member.
        static bool HasBody(BASENODE node) => (node as METHODBASENODE)?.BodyNode != null || (node as ACCESSORNODE)?.BodyNode != null;

        /// <summary>
        /// Maps operators to their metadata method names; used to name operator methods, to recover
        /// an operator from a name and to name a missing partner.
        /// </summary>
        internal static readonly Dictionary<OPERATOR, string> opNames = new Dictionary<OPERATOR, string>
        {
            { OPERATOR.UPLUS, "op_UnaryPlus" }, { OPERATOR.NEG, "op_UnaryNegation" }, { OPERATOR.BITNOT, "op_OnesComplement" },
            { OPERATOR.LOGNOT, "op_LogicalNot" }, { OPERATOR.PREINC, "op_Increment" }, { OPERATOR.PREDEC, "op_Decrement" },
            { OPERATOR.TRUE, "op_True" }, { OPERATOR.FALSE, "op_False" }, { OPERATOR.ADD, "op_Addition" }, { OPERATOR.SUB, "op_Subtraction" },
            { OPERATOR.MUL, "op_Multiply" }, { OPERATOR.DIV, "op_Division" }, { OPERATOR.MOD, "op_Modulus" }, { OPERATOR.BITAND, "op_BitwiseAnd" },
            { OPERATOR.BITOR, "op_BitwiseOr" }, { OPERATOR.BITXOR, "op_ExclusiveOr" }, { OPERATOR.LSHIFT, "op_LeftShift" },
            { OPERATOR.RSHIFT, "op_RightShift" }, { OPERATOR.EQ, "op_Equality" }, { OPERATOR.NEQ, "op_Inequality" },
            { OPERATOR.LT, "op_LessThan" }, { OPERATOR.GT, "op_GreaterThan" }, { OPERATOR.LE, "op_LessThanOrEqual" },
            { OPERATOR.GE, "op_GreaterThanOrEqual" }, { OPERATOR.IMPLICIT, "op_Implicit" }, { OPERATOR.EXPLICIT, "op_Explicit" },
        };

        /// <summary>
        /// Operators that must be declared together, stored as adjacent pairs so index XOR 1 finds
        /// the partner: EQ at 0 pairs with NEQ at 1, LE at 4 with GE at 5. New pairs must keep this
        /// even and odd layout.
        /// </summary>
        static readonly OPERATOR[] opPairs = { OPERATOR.EQ, OPERATOR.NEQ, OPERATOR.LT, OPERATOR.GT, OPERATOR.LE, OPERATOR.GE, OPERATOR.TRUE, OPERATOR.FALSE };

        /// <summary>
        /// Reverse lookup by linear search; names that are not operator names give NONE.
        /// </summary>
        internal OPERATOR OperatorOfName(string name)
        {
            foreach (KeyValuePair<OPERATOR, string> p in opNames) if (p.Value == name) return p.Key;
            return OPERATOR.NONE;
        }

        void CheckOperator(METHSYM meth, OPERATOR op, BASENODE errNode)
        {
            // Operators must be both static and public; one error covers either failure.
            if (!meth.IsStatic || meth.Access != ACCESS.PUBLIC) compiler.Error(errNode, CSCERRID.ERR_OperatorsMustBeStatic, new ErrArg(meth));
            AGGTYPESYM self = meth.ClassSym.GetThisType();
            // A nullable of the containing type counts as the containing type, so operator +(V? a,
            // V? b) qualifies.
            Func<TYPESYM, bool> isSelf = t => t == self || (t is NUBSYM && (t as NUBSYM).BaseTypeSym == self);
            TypeArray ps = meth.ParameterTypes;
            // Any error type in the signature skips the shape checks, since binding has already
            // reported it.
            if (ps.List.Any(t => t.IsERRORSYM) || meth.ReturnTypeSym.IsERRORSYM) return;
            if (meth.IsConversionOperator)
            {
                // Exactly one side of a conversion must be the containing type: both sides gives
                // an identity conversion error, neither side gives
                // ERR_ConversionNotInvolvingContainedType.
                if (ps.Count == 1 && isSelf(ps[0]) == isSelf(meth.ReturnTypeSym))
                    compiler.Error(errNode, isSelf(ps[0]) ? CSCERRID.ERR_IdentityConversion : CSCERRID.ERR_ConversionNotInvolvingContainedType);
            }
            else if (op == OPERATOR.PREINC || op == OPERATOR.PREDEC)
            {
                // The increment and decrement operand must be the containing type.
                if (ps.Count == 1 && !isSelf(ps[0])) compiler.Error(errNode, CSCERRID.ERR_BadIncDecSignature);
            }
            else if (ps.Count == 1)
            {
                // Other unary operators also need the containing type as operand.
                if (!isSelf(ps[0])) compiler.Error(errNode, CSCERRID.ERR_BadUnaryOperatorSignature);
            }
            else if (op == OPERATOR.LSHIFT || op == OPERATOR.RSHIFT)
            {
                // The first shift operand must be the containing type and the second int: operator
                // <<(V v, long n) is reported.
                if (ps.Count == 2 && (!isSelf(ps[0]) || !ps[1].IsPredefType(PREDEFTYPE.INT))) compiler.Error(errNode, CSCERRID.ERR_BadShiftOperatorSignature);
            }
            else if (ps.Count == 2 && !isSelf(ps[0]) && !isSelf(ps[1])) compiler.Error(errNode, CSCERRID.ERR_BadBinaryOperatorSignature);
        }

        /// <summary>
        /// Every named operator in opPairs needs its partner with the same parameter types; return
        /// types are not compared. Operator == on (V, V) without != on (V, V) is reported, naming
        /// the missing token.
        /// </summary>
        void CheckOperatorPairs(AGGSYM agg)
        {
            foreach (METHSYM meth in Members(agg).OfType<METHSYM>().Where(m => m.IsOperator && m.Name != null))
            {
                int i = Array.IndexOf(opPairs, OperatorOfName(meth.Name));
                // Operators that are not paired, and unnamed duplicates filtered above, are not
                // checked.
                if (i < 0) continue;
                OPERATOR partner = opPairs[i ^ 1];
                if (!Members(agg).OfType<METHSYM>().Any(m => m.Name == opNames[partner] && SameTypes(m.ParameterTypes, meth.ParameterTypes)))
                    compiler.Error(ErrNode(meth), CSCERRID.ERR_OperatorNeedsMatch, new ErrArg(meth), new ErrArg(CParser.GetTokenInfo(CParser.GetOperatorInfo(partner).TokenID).Text));
            }
        }

        /// <summary>
        /// Defines properties, indexers and events with accessors, all from property nodes: binds
        /// the type, creates the symbol with its accessors, and adds a backing field for
        /// auto-implemented properties.
        /// </summary>
        void DefineProperty(PROPERTYNODE node, AGGSYM agg, AGGDECLSYM decl)
        {
            NAMENODE nameNode;
            bool isIndexer = node.Kind == NODEKIND.INDEXER;
            AGGTYPESYM iface = BindExplicitInterface(node.NameNode, decl, isIndexer, out nameNode);
            BASENODE errNode = (BASENODE)nameNode ?? node;
            TYPESYM type = TypeBinder.BindType(node.TypeNode, decl);
            // Events with add and remove blocks come through this path and are handed to
            // DefineEvent as not field-like.
            if ((node.Flags & NODEFLAGS.EVENT) != 0)
            {
                if (nameNode != null) DefineEvent(nameNode, node, node.Flags, type, agg, decl, false, iface);
                return;
            }
            // A property without a usable name is dropped.
            if (!isIndexer && nameNode == null) return;
            string name = isIndexer ? PredefName(PREDEFNAME.INDEXERINTERNAL) : nameNode.Name;
            // All indexers share one internal name, so CheckDuplicate treats them as one overload
            // group; the metadata name is Item. Explicit implementations stay unnamed.
            PROPSYM prop = SymMgr.CreateMember(isIndexer ? new INDEXERSYM() : SymMgr.NewSym(SYMKIND.PROPSYM), iface != null ? null : name, agg, decl) as PROPSYM;
            if (isIndexer) (prop as INDEXERSYM).RealName = "Item";
            prop.IsOperator = isIndexer;
            prop.ParseTreeNode = node;
            prop.ReturnTypeSym = type;
            bool isParams = false;
            // Only indexers have parameters, bound in the declaration's context.
            prop.ParameterTypes = isIndexer ? DefineParams(node.ParametersNode, decl, out isParams) : BSYMMGR.EmptyTypeArray;
            prop.IsParameterArray = isParams;
            prop.SlotSymWithType.AggTypeSym = iface;
            NODEFLAGS flags = SetMemberFlags(prop, node.Flags, METHODMODS, agg, iface != null, errNode);
            // A clashing property loses its name, and its accessors are then created unnamed as
            // well.
            if (!CheckDuplicate(prop.Name, agg, prop.Kind, null, errNode, prop)) prop.Name = null;
            string realName = isIndexer ? "Item" : name;
            // The get accessor returns the property type and takes the indexer parameters: int
            // this[string k] gives get_Item(string) returning int.
            if (node.GetNode != null)
                DefineAccessor(prop, node.GetNode, "get_" + realName, type, prop.ParameterTypes, flags, agg, decl, errNode);
            // The set accessor takes the indexer parameters followed by the value:
            // set_Item(string, int) returning void.
            if (node.SetNode != null)
                DefineAccessor(prop, node.SetNode, "set_" + realName, SymMgr.GetVoid(),
                    SymMgr.AllocParams(prop.ParameterTypes.List.Concat(new[] { type })), flags, agg, decl, errNode);
            // Auto-implementation needs both accessors auto; otherwise the error names the auto
            // accessor, depending on whether the other accessor is missing or has a body.
            bool getAuto = node.GetNode?.IsAutoImplemented == true, setAuto = node.SetNode?.IsAutoImplemented == true;
            if (getAuto != setAuto)
                compiler.Error(errNode, node.GetNode == null || node.SetNode == null ? CSCERRID.ERR_AutoPropertiesMustHaveBothAccessors : CSCERRID.ERR_ConcreteMissingBody,
                    new ErrArg(getAuto ? prop.GetMethodSym : prop.SetMethodSym));
            else if (getAuto)
            {
                // The backing field is private and static exactly when the property is, and is
                // named after the property's simple name.
                MEMBVARSYM back = SymMgr.CreateMember(SYMKIND.MEMBVARSYM, "<" + name + ">k__BackingField", agg, decl) as MEMBVARSYM;
                back.TypeSym = type;
                back.IsStatic = prop.IsStatic;
                back.Access = ACCESS.PRIVATE;
                back.IsReferenced = back.IsAssigned = true;
                prop.BackFieldSym = back;
            }
        }

        // Sets itself as the get/set (add/remove) accessor of owner by the prefix of name.
        void DefineAccessor(SYM owner, BASENODE node, string name, TYPESYM ret, TypeArray parameters, NODEFLAGS flags, AGGSYM agg, AGGDECLSYM decl, BASENODE errNode)
        {
            // Creates an accessor for a property or event; it is unnamed when the owner is, and
            // field-like event accessors have no node, so they use the event's own node.
            METHPROPSYM mp = owner as METHPROPSYM;
            bool isEvent = owner is EVENTSYM;
            METHSYM meth = NewMethod(owner.Name == null ? null : name, agg, decl, node ?? (owner as EVENTSYM)?.ParseTreeNode,
                isEvent ? MethodKindEnum.EventAccessor : MethodKindEnum.PropAccessor);
            meth.ReturnTypeSym = ret;
            meth.ParameterTypes = parameters;
            meth.Access = owner.Access;
            // An accessor's own access modifiers replace the owner's access, with the owner's
            // access as the fallback.
            if (node != null && (node.Flags & ACCESSMODS) != 0) meth.Access = AccessOf(node.Flags, owner.Access, errNode);
            meth.IsStatic = mp != null ? mp.IsStatic : (owner as EVENTSYM).IsStatic;
            meth.IsUnsafe = mp != null ? mp.IsUnsafe : (owner as EVENTSYM).IsUnsafe;
            SetVirtual(meth, flags);
            // The first letter of the name picks the slot: a for add, r for remove, g for get, s
            // for set, so callers must keep these prefixes.
            if (isEvent && name[0] == 'a') (meth.EventSym = owner as EVENTSYM).AddMethodSym = meth;
            else if (isEvent) (meth.EventSym = owner as EVENTSYM).RemoveMethodSym = meth;
            else if (name[0] == 'g') (meth.PropertySym = owner as PROPSYM).GetMethodSym = meth;
            else (meth.PropertySym = owner as PROPSYM).SetMethodSym = meth;
            // Property accessors inherit the explicit interface of their property; event accessors
            // are not given one here.
            if (mp != null) meth.SlotSymWithType.AggTypeSym = mp.SlotSymWithType.AggTypeSym;
            ACCESSORNODE acc = node as ACCESSORNODE;
            // Auto-implemented accessors and field-like event accessors have no body to check.
            if (acc != null && !acc.IsAutoImplemented) CheckBody(meth, HasBody(acc), errNode);
            // Reports clashes such as an existing method already named get_X.
            CheckDuplicate(meth.Name, agg, SYMKIND.METHSYM, null, errNode, meth);
        }

        // An event: field-like (with a backing field unless abstract) or with accessors (GetNode: add, SetNode: remove).
        void DefineEvent(NAMENODE nameNode, BASENODE node, NODEFLAGS nodeFlags, TYPESYM type, AGGSYM agg, AGGDECLSYM decl, bool fieldLike, AGGTYPESYM iface = null)
        {
            // Explicit implementations stay unnamed; the event keeps its interface in its own
            // slot.
            EVENTSYM ev = SymMgr.CreateMember(SYMKIND.EVENTSYM, iface != null ? null : nameNode.Name, agg, decl) as EVENTSYM;
            ev.TypeSym = type;
            ev.ParseTreeNode = node;
            ev.SlotEventWithType.AggTypeSym = iface;
            NODEFLAGS flags = SetMemberFlags(ev, nodeFlags, METHODMODS, agg, iface != null, nameNode);
            if (!CheckDuplicate(ev.Name, agg, SYMKIND.EVENTSYM, null, nameNode, ev)) ev.Name = null;
            // An event type must be a delegate; error types are not reported again.
            if (!type.IsERRORSYM && !(type.GetAggregate()?.IsDelegate ?? false)) compiler.Error(nameNode, CSCERRID.ERR_EventNotDelegate, new ErrArg(ev));
            // Field-like events get a private field of the same name and static-ness holding the
            // delegate, except in interfaces, when abstract or extern, or after a name clash.
            if (fieldLike && !agg.IsInterface && (flags & (NODEFLAGS.MOD_ABSTRACT | NODEFLAGS.MOD_EXTERN)) == 0 && ev.Name != null)
            {
                MEMBVARSYM field = SymMgr.CreateMember(SYMKIND.MEMBVARSYM, ev.Name, agg, decl) as MEMBVARSYM;
                field.TypeSym = type;
                field.IsEvent = true;
                field.IsStatic = ev.IsStatic;
                field.Access = ACCESS.PRIVATE;
                field.ParseTreeNode = node;
                ev.EventImplementSym = field;
            }
            PROPERTYNODE p = node as PROPERTYNODE;
            // Add and remove each take one parameter of the event type and return void.
            TypeArray ps = SymMgr.AllocParams(new[] { type });
            DefineAccessor(ev, p?.GetNode, "add_" + nameNode.Name, SymMgr.GetVoid(), ps, flags, agg, decl, nameNode);
            DefineAccessor(ev, p?.SetNode, "remove_" + nameNode.Name, SymMgr.GetVoid(), ps, flags, agg, decl, nameNode);
        }

        /// <summary>
        /// Synthesizes the delegate's members: a constructor taking object and IntPtr, Invoke with
        /// the declared signature, and BeginInvoke and EndInvoke only when IAsyncResult and
        /// AsyncCallback are both available.
        /// </summary>
        void DefineDelegate(AGGSYM agg, AGGDECLSYM decl)
        {
            DELEGATENODE node = decl.ParseTreeNode as DELEGATENODE;
            bool isParams;
            TYPESYM ret = TypeBinder.BindType(node.ReturnTypeNode, decl);
            TypeArray ps = DefineParams(node.ParametersNode, decl, out isParams);
            Func<string, MethodKindEnum, TYPESYM, IEnumerable<TYPESYM>, METHSYM> make = (name, kind, r, p) =>
            {
                METHSYM m = NewMethod(name, agg, decl, node, kind);
                m.Access = ACCESS.PUBLIC;
                m.ReturnTypeSym = r;
                m.ParameterTypes = SymMgr.AllocParams(p);
                // All are public; every method but the constructor is a virtual new slot.
                m.IsVirtual = m.IsMetadataVirtual = m.IsNewSlot = kind != MethodKindEnum.Ctor;
                return m;
            };
            make(PredefName(PREDEFNAME.CTOR), MethodKindEnum.Ctor, SymMgr.GetVoid(),
                new TYPESYM[] { compiler.GetReqPredefType(PREDEFTYPE.OBJECT, false), compiler.GetReqPredefType(PREDEFTYPE.INTPTR, false) });
            make("Invoke", MethodKindEnum.Invoke, ret, ps.List).IsParameterArray = isParams;
            AGGTYPESYM result = compiler.GetOptPredefType(PREDEFTYPE.IASYNCRESULT, false), callback = compiler.GetOptPredefType(PREDEFTYPE.ASYNCCBDEL, false);
            if (result == null || callback == null) return;
            // BeginInvoke takes every Invoke parameter, then the callback and an object state, and
            // returns IAsyncResult.
            make("BeginInvoke", MethodKindEnum.None, result, ps.List.Concat(new TYPESYM[] { callback, compiler.GetReqPredefType(PREDEFTYPE.OBJECT, false) }));
            // EndInvoke keeps only ref and out parameters, then the IAsyncResult: delegate int
            // D(int a, ref string s) gives EndInvoke(ref string, IAsyncResult) returning int.
            make("EndInvoke", MethodKindEnum.None, ret, ps.List.Where(t => t is PARAMMODSYM).Concat(new[] { result }));
        }

        #region Constants

        /// <summary>
        /// Evaluates every constant and fixed buffer field of a source aggregate in member order;
        /// fields already evaluated through a reference from an earlier one return early.
        /// </summary>
        internal void EvaluateConstants(AGGSYM agg)
        {
            if (!agg.IsSource) return;
            foreach (MEMBVARSYM field in Members(agg).OfType<MEMBVARSYM>()) if (field.IsConst || field.FixedAggSym != null) EvaluateFieldConstant(field);
        }

        // Evaluates a constant field: its initializer through FUNCBREC (which evaluates the constants it refers to
        // and reports cycles), or the previous enumerator plus one; false if it has no value.
        internal bool EvaluateFieldConstant(MEMBVARSYM field)
        {
            // IsUnevaled memoizes the work, so later calls only report whether a value exists.
            if (!field.IsUnevaled) return field.ConstVal != null;
            AGGSYM agg = field.ClassSym;
            BASENODE tree = field.GetConstExprTree();
            if (agg.IsEnum && tree == null)
            {
                // Maps the enum's underlying predefined type to the matching System type so
                // Convert.ChangeType can range-check the value.
                Type clr = Type.GetType(PredefType.FullName(agg.UnderlyingTypeSym.GetPredefType()));
                MEMBVARSYM prev = field.GetPreviousEnumerator();
                // Arithmetic is done in decimal so adding one cannot overflow before the check: in
                // a byte enum, after 255 the next value is 256, ChangeType throws, the error is
                // reported and 0 is used. The first enumerator, or one after an enumerator without
                // value, gets 0.
                decimal value = prev != null && EvaluateFieldConstant(prev) ? prev.ConstVal.GetDecimal() + 1 : 0;
                try { field.ConstVal = new CONSTVAL(Convert.ChangeType(value, clr)); }
                catch (OverflowException)
                {
                    compiler.Error(ErrNode(field), CSCERRID.ERR_EnumeratorOverflow, new ErrArg(field));
                    field.ConstVal = new CONSTVAL(Convert.ChangeType(0, clr));
                }
            }
            else if (tree != null)
            {
                // Comparing error counts reports ERR_NotConstantExpression only when binding did
                // not already report something.
                int errors = compiler.ErrorCount();
                EXPR expr = compiler.FuncBRec.BindConstInitializer(field, tree);
                if (expr is EXPRCONSTANT) field.ConstVal = (expr as EXPRCONSTANT).ConstVal;
                else if (errors == compiler.ErrorCount()) compiler.Error(tree, CSCERRID.ERR_NotConstantExpression, new ErrArg(field));
            }
            // Cleared even without a value, so a failed constant is not evaluated or reported
            // again.
            field.IsUnevaled = false;
            return field.ConstVal != null;
        }

        #endregion
    }
}
