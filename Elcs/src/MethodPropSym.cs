/*
 * Models methods, properties and indexers as compiler symbols, plus the per-method state used
 * while compiling a body. METHPROPSYM holds what methods and properties share, and its CopyInto
 * can rewrite signature types for a generic instantiation; METHSYM.CopyInto and PROPSYM.CopyInto
 * call it first and then add their own fields. METHSYM and PROPSYM each pair a reflection info
 * with its Reflection.Emit builder in one slot, so the builder, once set, is also the info.
 * METHINFO and PARAMINFO carry per-body data such as parameters and iterator state, and Clear
 * resets a METHINFO for reuse. The SetCustomAttribute methods return Reflection.Emit argument and
 * state failures through an out parameter instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Elcs
{
    /// <summary>
    /// Base for METHSYM and PROPSYM. The flags and signature fields here are read by both, and
    /// CopyInto copies only part of them.
    /// </summary>
    internal class METHPROPSYM : PARENTSYM
    {
        internal string deprecatedMessage;
        internal int CModifierCount;
        internal bool HasParamsDefined;
        internal bool IsStatic;
        internal bool IsOverride;
        internal bool IsUnsafe;
        /// <summary>
        /// Applies to properties and indexers only.
        /// </summary>
        internal bool UseMethodInstead;     // Indicates whether or not to use a method of the same name instead (For properties & indexers only!!!)
        internal bool IsOperator;
        internal bool IsParameterArray;
        internal bool HideByName;
        internal bool NeedsMethodImp;
        internal ERRORSYM ExpImplErrorSym;
        /// <summary>
        /// Imported and emitted handles are kept apart: the Imported pair is read from metadata,
        /// and the Emitted pair is filled while this symbol is written out.
        /// </summary>
        internal int ImportedMethPropToken;
        internal MemberInfo ImportedMemberInfo;
        internal int EmittedMemberToken;
        internal MemberInfo EmittedMemberInfo;
        internal TYPESYM ReturnTypeSym;
        internal TypeArray ParameterTypes;
        internal List<System.Reflection.Emit.ParameterBuilder> ParameterBuilderList;
        internal BASENODE ParseTreeNode;
        internal AGGDECLSYM ContainingAggDeclSym;
        /// <summary>
        /// Created with the symbol, so SlotSymWithType is not null unless something assigns null to
        /// it later.
        /// </summary>
        internal SymWithType SlotSymWithType = new SymWithType();

        internal AGGSYM ParentAggSym
        {
            get { return ParentSym as AGGSYM; }
        }

        /// <summary>
        /// Same value as ParentAggSym, so it is null when the parent is not an aggregate.
        /// </summary>
        internal AGGSYM ClassSym
        {
            get { return ParentAggSym; }
        }

        /// <summary>
        /// Explicit interface implementations are stored without a name.
        /// </summary>
        internal bool IsExplicitImplementation
        {
            get { return Name == null; }
        }

        /// <summary>
        /// Returns the stored ContainingAggDeclSym as it is; CopyInto passes it on to copies.
        /// </summary>
        internal AGGDECLSYM ContainingDeclaration()
        {
            return ContainingAggDeclSym;
        }

        /// <summary>
        /// The child list of the destination is cleared, so children are never copied. When typeSrc
        /// is given, the return and parameter types are rewritten for that instantiation; otherwise
        /// they are shared.
        /// </summary>
        internal void CopyInto(METHPROPSYM mpsDst, AGGTYPESYM typeSrc, COMPILER compiler)
        {
            // The destination's child list is cleared after the base copy, so it ends empty
            // whatever that copy brought over.
            copyInto(mpsDst);
            mpsDst.ContainingAggDeclSym = ContainingAggDeclSym;
            mpsDst.ClearChildList();
            mpsDst.IsStatic = IsStatic;
            // With typeSrc given, a return type T declared in C<T> becomes int when typeSrc is
            // C<int>; with null, the copy uses the same type symbol.
            mpsDst.ReturnTypeSym = typeSrc != null ?
                compiler.MainSymbolManager.SubstType(ReturnTypeSym, typeSrc, null) : ReturnTypeSym;
            mpsDst.ParameterTypes = typeSrc != null ?
                compiler.MainSymbolManager.SubstTypeArray(ParameterTypes, typeSrc, null) : ParameterTypes;
            // Only these flags, IsStatic and the containing declaration are set here; flags such
            // as IsOverride, IsUnsafe and HasParamsDefined are not set by this method.
            mpsDst.IsParameterArray = IsParameterArray;
            mpsDst.CModifierCount = CModifierCount;
        }
    }

    /// <summary>
    /// Holds data for one scope that contains anonymous methods: the first anonymous method info,
    /// the aggregate that gets the hoisted locals, and a local expression.
    /// </summary>
    internal class AnonScopeInfo
    {
        internal AnonMethInfo FirstAnonymousMethodInfo;
        internal AGGSYM HoistedAggSym;
        internal EXPRLOCAL LocalExpr;
    }

    /// <summary>
    /// Method symbol. MethodKind drives the Is* kind tests, and one object slot links the method to
    /// its property, event or next conversion operator.
    /// </summary>
    internal class METHSYM : METHPROPSYM
    {
        private MethodInfo methodInfo;
        private System.Reflection.Emit.MethodBuilder methodBuilder;
        private ConstructorInfo constructorInfo;
        private System.Reflection.Emit.ConstructorBuilder constructorBuilder;

        internal bool IsExternal;
        internal bool IsSysNative;
        internal bool IsVirtual;
        internal bool IsMetadataVirtual;
        internal bool IsAbstract;
        internal bool IsInterfaceImpl;
        internal bool CheckedConditionalSymbols;
        internal bool HasLinkDemand;
        internal bool IsVarargs;
        internal bool IsNewSlot;
        internal bool IsExtension;
        internal bool IsPartialDef, IsPartialImpl;
        /// <summary>
        /// Backing field for MethodKind. Every IsCtor-style test compares it with a single enum
        /// value, so at most one of those tests is true.
        /// </summary>
        private MethodKindEnum methodKind;
        /// <summary>
        /// Starts as Maybe because that member of CanInferStateEnum has the value 0.
        /// </summary>
        internal CanInferStateEnum CanInferState;
        internal TypeArray TypeVariables;
        internal uint EmittedTypeVariablesToken;
        internal Type[] GenericParameterTypes;
        internal List<string> ConditionalSymbolNameList;
        /// <summary>
        /// Shared slot behind NextConvertMethSym, PropertySym and EventSym.
        /// </summary>
        private object obj;
        internal AccessorKindEnum AccessorKind;
        /// <summary>
        /// A non-null value makes IsInstanceExtensionMethod true.
        /// </summary>
        internal METHSYM StaticExtensionMethodSym;

        /// <summary>
        /// MethodInfo and MethodBuilder share one slot. Setting a plain info drops the builder, and
        /// setting a builder also makes it the info, so HasMethodBuilder implies HasMethodInfo.
        /// </summary>
        internal MethodInfo MethodInfo
        {
            get { return methodInfo; }
            set
            {
                // The builder is cleared so that HasMethodBuilder no longer reports a builder that
                // differs from the new info.
                methodInfo = value;
                methodBuilder = null;
            }
        }
        
        internal System.Reflection.Emit.MethodBuilder MethodBuilder
        {
            get { return methodBuilder; }
            set
            {
                // MethodBuilder derives from MethodInfo, so one assignment fills both; assigning
                // null clears both.
                methodBuilder = value;
                methodInfo = value;
            }
        }

        /// <summary>
        /// Same pairing as MethodInfo and MethodBuilder, for constructors.
        /// </summary>
        internal ConstructorInfo ConstructorInfo
        {
            get { return constructorInfo; }
            set
            {
                // Clearing the builder keeps ConstructorBuilder from pointing at a different
                // constructor than ConstructorInfo.
                constructorInfo = value;
                constructorBuilder = null;
            }
        }
        internal System.Reflection.Emit.ConstructorBuilder ConstructorBuilder
        {
            get { return constructorBuilder; }
            set
            {
                // ConstructorBuilder derives from ConstructorInfo, so the builder is also the
                // info, and null clears both.
                constructorBuilder = value;
                constructorInfo = value;
            }
        }

        internal bool HasMethodInfo
        {
            get { return methodInfo != null; }
        }

        internal bool HasMethodBuilder
        {
            get { return methodBuilder != null; }
        }

        internal MethodKindEnum MethodKind
        {
            get { return methodKind; }
            set { methodKind = value; }
        }

        /// <summary>
        /// NextConvertMethSym, PropertySym and EventSym share one field. Setting one replaces the
        /// others, and each getter yields null unless the stored object has its type.
        /// </summary>
        internal METHSYM NextConvertMethSym
        {
            // PROPSYM and METHSYM are separate subclasses of METHPROPSYM, so while the slot holds
            // a property this getter returns null.
            get { return (obj == null) ? null : (obj as METHSYM); }
            set { obj = value; }
        }

        internal PROPSYM PropertySym
        {
            get { return (obj == null) ? null : (obj as PROPSYM); }
            set { obj = value; }
        }


        internal EVENTSYM EventSym
        {
            get { return (obj == null) ? null : (obj as EVENTSYM); }
            set { obj = value; }
        }

        /// <summary>
        /// True for property accessors whose property has a compiler-created backing field.
        /// </summary>
        internal bool IsAutoImplementedAccessor
        {
            get 
            {
                // False for methods that are not property accessors, because PropertySym is then
                // null.
                return PropertySym != null && PropertySym.BackFieldSym != null;
            }
        }

        internal bool IsCtor
        {
            get { return methodKind == MethodKindEnum.Ctor; }
        }

        internal bool IsDtor
        {
            get { return methodKind == MethodKindEnum.Dtor; }
        }

        internal bool IsPropertyAccessor
        {
            get { return methodKind == MethodKindEnum.PropAccessor; }
        }

        internal bool IsEventAccessor
        {
            get { return methodKind == MethodKindEnum.EventAccessor; }
        }

        internal bool IsExplicit
        {
            get { return methodKind == MethodKindEnum.ExplicitConv; }
        }

        internal bool IsImplicit
        {
            get { return methodKind == MethodKindEnum.ImplicitConv; }
        }

        internal bool IsAnonymous
        {
            get { return methodKind == MethodKindEnum.Anonymous; }
        }

        internal bool IsInvoke
        {
            get { return methodKind == MethodKindEnum.Invoke; }
        }

        /// <summary>
        /// A constructor whose parse node is the class or struct itself, rather than a constructor
        /// declaration, was synthesized.
        /// </summary>
        internal bool IsCompilerGeneratedCtor
        {
            get
            {
                // Example: a default constructor attached to a class node passes the test; a
                // constructor written in source has a CTOR node and fails.
                BASENODE p = GetParseTree();
                return (p != null) &&
                    (IsCtor && 
                    (p.Kind == NODEKIND.CLASS || p.Kind == NODEKIND.STRUCT));
            }
        }

        internal bool IsGetAccessor
        {
            get
            {
                PROPSYM prop = PropertySym;
                // Reference comparison, so the property's set accessor returns false here.
                return prop != null && this == prop.GetMethodSym;
            }
        }

        internal bool IsConversionOperator
        {
            get { return IsExplicit || IsImplicit; }
        }

        internal bool IsAnyAccessor
        {
            get { return IsPropertyAccessor || IsEventAccessor; }
        }

        /// <summary>
        /// Maybe is 0, so a new METHSYM's CanInferState starts as Maybe.
        /// </summary>
        internal enum CanInferStateEnum { Maybe = 0, Yes = 1, No = 2 };
            
        /// <summary>
        /// Determines if a METHSYM returns false on IsOperator and IsAccessor.
        /// </summary>
        internal bool IsUserCallable()
        {
            return !this.IsOperator && !this.IsAnyAccessor;
        }

        internal IFACEIMPLMETHSYM AsIFACEIMPLMETHSYM()
        {
            // The cast throws if IsInterfaceImpl is true on a METHSYM that is not an
            // IFACEIMPLMETHSYM, so that flag must only be set on such instances.
            return IsInterfaceImpl ? (IFACEIMPLMETHSYM)(this) : null;
        }

        internal bool IsInstanceExtensionMethod
        {
            get { return StaticExtensionMethodSym != null; }
        }

        /// <summary>
        /// Runtime handles are shared with the copy. Every method kind except Ctor is reset to
        /// None, so accessor and conversion status do not carry over.
        /// </summary>
        internal void CopyInto(METHSYM methDst, AGGTYPESYM typeSrc, COMPILER compiler)
        {
            // Runs the METHPROPSYM copy first, which substitutes the return and parameter types
            // when typeSrc is given.
            base.CopyInto(methDst, typeSrc, compiler);
            // The private fields are assigned directly, because the property setters would clear
            // the paired builder or overwrite the info.
            methDst.methodInfo = this.methodInfo;
            methDst.methodBuilder = this.methodBuilder;
            methDst.constructorInfo = this.constructorInfo;
            methDst.constructorBuilder = this.constructorBuilder;
            methDst.IsVirtual = this.IsVirtual;
            methDst.IsMetadataVirtual = this.IsMetadataVirtual;
            methDst.IsAbstract = this.IsAbstract;
            methDst.IsVarargs = this.IsVarargs;
            methDst.methodKind = this.methodKind == MethodKindEnum.Ctor ? MethodKindEnum.Ctor : MethodKindEnum.None;
            // TypeVariables is shared with the copy, not substituted.
            methDst.TypeVariables = this.TypeVariables;
        }

        // get the ast node for the attributes
        internal BASENODE GetAttributesNode()
        {
            BASENODE treeNode = GetParseTree();
            if (treeNode == null)
            {
                return null;
            }
            BASENODE attrNode = null;
            // Only constructor, destructor, operator, method, accessor and variable declaration
            // nodes give a node; properties, indexers and any other kind return null.
            switch (treeNode.Kind)
            {
                case NODEKIND.CTOR:
                case NODEKIND.DTOR:
                case NODEKIND.OPERATOR:
                case NODEKIND.METHOD:
                    attrNode = treeNode.AsANYMETHOD.AttributesNode;
                    break;

                case NODEKIND.ACCESSOR:
                    attrNode = (treeNode as ACCESSORNODE).AttributesNode;
                    break;

                // A variable declarator carries no attributes of its own; they belong to the
                // enclosing field declaration, which may sit above one or more LIST nodes.
                case NODEKIND.VARDECL:
                    BASENODE parentNode = (ParseTreeNode as VARDECLNODE).ParentNode;
                    // Climbs until the first parent that is not a LIST; a null parent on the way
                    // would throw.
                    while (parentNode.Kind == NODEKIND.LIST)
                    {
                        parentNode = parentNode.ParentNode;
                    }
                    return parentNode.asANYFIELD().AttributesNode;

                case NODEKIND.PROPERTY:
                case NODEKIND.INDEXER:
                    break;
            }
            return attrNode;
        }

        /// <summary>
        /// Prefers the method builder over the constructor builder. Returns false with excp null
        /// when there is no builder or attribute; excp is set only when Reflection.Emit rejects the
        /// call.
        /// </summary>
        internal bool SetCustomAttribute(System.Reflection.Emit.CustomAttributeBuilder caBuilder, out Exception excp)
        {
            excp = null;

            if (caBuilder == null)
            {
                return false;
            }

            try
            {
                // The method builder is tried first, so when both builders are set the constructor
                // builder gets nothing.
                if (methodBuilder != null)
                {
                    methodBuilder.SetCustomAttribute(caBuilder);
                    return true;
                }

                if (constructorBuilder != null)
                {
                    constructorBuilder.SetCustomAttribute(caBuilder);
                    return true;
                }
            }
            catch (ArgumentException e)
            {
                excp = e;
            }
            catch (InvalidOperationException e)
            {
                excp = e;
            }

            return false;
        }
    }

    /// <summary>
    /// Method symbol tied to another method through ParentMethodSym.
    /// </summary>
    internal class FAKEMETHSYM : METHSYM
    {
        internal METHSYM ParentMethodSym;
    }

    /// <summary>
    /// Reached from a METHSYM through AsIFACEIMPLMETHSYM when IsInterfaceImpl is true; ImplMethSym
    /// holds a second method symbol.
    /// </summary>
    internal class IFACEIMPLMETHSYM : METHSYM
    {
        internal METHSYM ImplMethSym;
    }

    /// <summary>
    /// Describes one parameter or the return value of a method being compiled, with its parse node
    /// and emitted builder.
    /// </summary>
    internal class PARAMINFO
    {
        internal string Name;
        internal TYPESYM TypeSym;
        internal PARAMETERNODE ParameterNode;
        internal BASENODE AttrBaseNode;
        internal bool IsIn;
        internal bool IsOut;
        internal bool IsParametersArray;
        internal System.Reflection.Emit.ParameterBuilder ParameterBuilder;

        /// <summary>
        /// Pointers, type variables and other types that are not AGGTYPESYM give false; otherwise
        /// the aggregate's own flag decides.
        /// </summary>
        internal bool IsParameterProduct
        {
            get
            {
                AGGTYPESYM aggts = TypeSym as AGGTYPESYM;
                if (aggts == null)
                {
                    return false;
                }
                return aggts.IsParameterProduct;
            }
        }

        /// <summary>
        /// Example: IsIn and IsOut both true give In | Out. IsParametersArray is not reflected in
        /// these attributes.
        /// </summary>
        internal System.Reflection.ParameterAttributes GetParameterAttributes()
        {
            System.Reflection.ParameterAttributes pa = System.Reflection.ParameterAttributes.None;

            if (IsIn)
            {
                pa |= ParameterAttributes.In;
            }

            if (IsOut)
            {
                pa |= ParameterAttributes.Out;
            }

            return pa;
        }
    }

    /// <summary>
    /// Describes the iterator class made for an iterator method: the class, the body of its dispose
    /// method, and whether it is generic or enumerable.
    /// </summary>
    internal class IterInfo
    {
        internal AGGSYM IteratorAggSym;
        internal EXPRSTMT DisposeMethodBodyExpr;
        internal bool IsGeneric;
        internal bool IsEnumerable;
    }

    /// <summary>
    /// Per-method state used while compiling a body. It is reused across methods through Clear.
    /// </summary>
    internal class METHINFO
    {
        internal METHSYM MethodSym;
        internal SCOPESYM OuterScopeSym;
        internal IterInfo IteratorInfo;
        internal TYPESYM YieldTypeSym;
        /// <summary>
        /// Created with the object and kept by Clear, so ReturnValueInfo is never null unless
        /// something assigns null to it.
        /// </summary>
        internal PARAMINFO ReturnValueInfo = new PARAMINFO();
        internal AnonMethInfo FirstAnonymousMethodInfo;
        /// <summary>
        /// Clear empties this list rather than replacing it, so a reference to it stays valid
        /// across resets.
        /// </summary>
        internal List<PARAMINFO> ParameterInfos = new List<PARAMINFO>();
        internal EXPRSTMTNODE FirstReturnNode;
        internal bool IsMagicImpl;
        internal bool HasReturnAsLeave;
        internal bool HasYieldAsLeave;
        internal bool NoDebugInfo;
        internal bool EmitDebuggerHiddenAttribute;
        internal bool IsSynchronized;
        internal BASENODE UnsafeTreeNode;
        internal BASENODE ParametersNode;
        internal BASENODE AttributesNode;

        internal int ParameterInfoCount
        {
            get { return ParameterInfos.Count; }
        }

        internal bool IsIterator
        {
            // Whether the method is an iterator depends only on YieldTypeSym being set, not on
            // IteratorInfo.
            get { return YieldTypeSym != null; }
        }

        /// <summary>
        /// Not supported; it always throws.
        /// </summary>
        internal static int Size(int cpin)
        {
            throw new NotImplementedException("METHINFO.Size");
        }
        /// <summary>
        /// Copies only the iterator state and binds it to srcMeth; cpinMax is not used.
        /// </summary>
        internal void InitFromIterInfo(METHINFO srcInfo, METHSYM srcMeth, int cpinMax)
        {
            // Fields not listed here, such as ParameterInfos, FirstReturnNode and the flags other
            // than HasYieldAsLeave, keep their current values.
            OuterScopeSym = srcInfo.OuterScopeSym;
            IteratorInfo = srcInfo.IteratorInfo;
            HasYieldAsLeave = srcInfo.HasYieldAsLeave;
            YieldTypeSym = srcInfo.YieldTypeSym;
            MethodSym = srcMeth;
        }

        /// <summary>
        /// Reset for reuse. ReturnValueInfo is left as it is.
        /// </summary>
        internal void Clear()
        {
            MethodSym = null;
            OuterScopeSym = null;
            IteratorInfo = null;
            YieldTypeSym = null;
            FirstAnonymousMethodInfo = null;
            FirstReturnNode = null;
            IsMagicImpl = false;
            HasReturnAsLeave = false;
            HasYieldAsLeave = false;
            NoDebugInfo = false;
            EmitDebuggerHiddenAttribute = false;
            IsSynchronized = false;
            UnsafeTreeNode = null;
            ParametersNode = null;
            AttributesNode = null;
            // The list is emptied but kept, so ParameterInfoCount drops to zero.
            ParameterInfos.Clear();
        }
    }

    /// <summary>
    /// Property or indexer symbol with links to its get and set accessors and to any backing field.
    /// </summary>
    internal class PROPSYM : METHPROPSYM
    {
        private PropertyInfo propertyInfo;
        private System.Reflection.Emit.PropertyBuilder propertyBuilder;

        internal bool IsEvent;
        internal bool HadAttributeError;
        internal METHSYM GetMethodSym;
        internal METHSYM SetMethodSym;
        /// <summary>
        /// A non-null value makes IsAutoImplementedAccessor true for this property's accessors.
        /// </summary>
        internal MEMBVARSYM BackFieldSym;

        /// <summary>
        /// Same pairing as MethodInfo and MethodBuilder: setting the builder also sets the info,
        /// and setting the info clears the builder.
        /// </summary>
        internal PropertyInfo PropertyInfo
        {
            get { return propertyInfo; }
            set
            {
                // The builder is cleared so that the property cannot report a builder for a
                // different property than PropertyInfo.
                propertyInfo = value;
                propertyBuilder = null;
            }
        }
        
        internal System.Reflection.Emit.PropertyBuilder PropertyBuilder
        {
            get { return propertyBuilder; }
            set
            {
                // PropertyBuilder derives from PropertyInfo, so the builder is also the info, and
                // null clears both.
                propertyBuilder = value;
                propertyInfo = value;
            }
        }

        /// <summary>
        /// Indexers are marked by the IsOperator flag.
        /// </summary>
        internal bool IsIndexer
        {
            get { return IsOperator; }
        }

        internal INDEXERSYM AsINDEXERSYM
        {
            // Null when this property is not an INDEXERSYM.
            get { return this as INDEXERSYM; }
        }

        internal string GetRealName()
        {
            // IsOperator must only be set on INDEXERSYM instances, because AsINDEXERSYM is null
            // otherwise and reading RealName throws.
            if (IsIndexer)
            {
                return AsINDEXERSYM.RealName;
            }
            // For an explicit interface implementation Name is null, so this returns null.
            return Name;
        }

        internal void CopyInto(PROPSYM propDst, AGGTYPESYM typeSrc, COMPILER compiler)
        {
            // Adds nothing of its own: GetMethodSym, SetMethodSym, BackFieldSym and the property
            // handles are not copied.
            base.CopyInto(propDst, typeSrc, compiler);
        }

        /// <summary>
        /// Returns the event only if it names this property as its implementation; same-named
        /// events that do not are ignored.
        /// </summary>
        internal EVENTSYM GetEvent(BSYMMGR symmgr)
        {
            SYM foundSym = null;
            EVENTSYM foundEventSym = null;

            // Finds a member with this property's Name in ClassSym, filtered by the EVENTSYM mask.
            foundSym = symmgr.LookupAggMember(Name, ClassSym, SYMBMASK.EVENTSYM);
            if (foundSym != null)
            {
                foundEventSym = foundSym as EVENTSYM;
            }

            // Reference comparison: the event must name this exact symbol as its implementation,
            // not just one with the same name.
            if ((foundEventSym != null && foundEventSym.EventImplementSym == this))
            {
                return foundEventSym;
            }

            return null;
        }

        internal BASENODE GetAttributesNode()
        {
            BASENODE treeNode = GetParseTree();
            // Null when there is no parse tree or when the node is not a property-kind node.
            return treeNode == null ? null : (treeNode.AsANYPROPERTY == null ? null : treeNode.AsANYPROPERTY.AttributesNode);
        }

        /// <summary>
        /// Returns false without error when there is no PropertyBuilder, so imported properties
        /// accept no attributes.
        /// </summary>
        internal bool SetCustomAttribute(System.Reflection.Emit.CustomAttributeBuilder caBuilder, out Exception excp)
        {
            excp = null;

            // A null caBuilder also returns false with excp left null.
            if (propertyBuilder != null && caBuilder != null)
            {
                try
                {
                    propertyBuilder.SetCustomAttribute(caBuilder);
                    return true;
                }
                catch (ArgumentException e)
                {
                    // Argument and state errors from Reflection.Emit are returned through excp,
                    // and the method returns false.
                    excp = e;
                }
                catch (InvalidOperationException e)
                {
                    excp = e;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Indexer symbol. PROPSYM.GetRealName returns RealName in place of Name when IsOperator is
    /// set.
    /// </summary>
    internal class INDEXERSYM : PROPSYM
    {
        internal string RealName;
    }

    /// <summary>
    /// Holds the parameter descriptions of a property or indexer.
    /// </summary>
    internal class PROPINFO
    {
        internal PARAMINFO[] ParameterInfos;
    }
}
