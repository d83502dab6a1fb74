/*
 * Defines the type-symbol kinds that derive from TYPESYM: modifier, aggregate instance, type
 * variable, pointer, nullable, pinned, and several kinds with no members of their own. The wrapper
 * kinds keep the type they wrap in ParentSym and expose it through a cast. AGGTYPESYM computes its
 * substituted base class and interface list on the first request and caches them. TYVARSYM keeps
 * bound-derived data that SetBounds clears and SetBaseTypes refills, and AllInterfaces doubles as
 * its resolved flag. Several classes map back to reflection Types, either cached or built on
 * request.
 */
using System;
using System.Collections.Generic;

namespace Elcs
{
    /// <summary>
    /// Pairs a modifier symbol with the type it modifies; the modified type is the parent symbol
    /// rather than a separate field.
    /// </summary>
    internal class MODOPTTYPESYM : TYPESYM
    {
        internal MODOPTSYM ModOptSym;

        internal TYPESYM BaseTypeSym
        {
            get { return ParentSym as TYPESYM; }
        }
    }

    /// <summary>
    /// A constructed instance of an aggregate, reached through GetAggregate(). AllTypeArguments
    /// supplies the substitution applied to the aggregate's declared base class and interfaces.
    /// </summary>
    internal class AGGTYPESYM : TYPESYM
    {
        /// <summary>
        /// Cache for GetBaseClass; null means not yet computed.
        /// </summary>
        private AGGTYPESYM baseTypeSym;
        private TypeArray allInterfaces;
        internal TypeArray TypeArguments;
        internal TypeArray AllTypeArguments;
        internal AGGTYPESYM OuterTypeSym;
        internal int EmittedTypeSpecToken;
        internal bool ConstraintsChecked;
        internal bool HasConstraintError;
        internal bool AllHidden;
        internal bool DiffHidden;
        /// <summary>
        /// Stored offset by one so that the default 0 means unset. A stored 0 reads back as -1
        /// through both BitDefAssgCount and GetCbitDefAssg.
        /// </summary>
        private int bitDefAssgCount;

        internal int BitDefAssgCount
        {
            get { return bitDefAssgCount - 1; }
            // Negative values are ignored, so this setter can't return the field to the unset
            // state. For example, setting 3 stores 4 and reads back as 3.
            set { if (value >= 0) { bitDefAssgCount = value + 1; } }
        }

        internal bool IsBitDefAssgCountSet { get { return bitDefAssgCount > 0; } }

        internal bool IsParameterProduct
        {
            get
            {
                return GetAggregate().IsParameterProduct;
            }
        }

        internal AGGTYPESYM GetBaseClass()
        {
            if (baseTypeSym == null)
            {
                // Substitutes AllTypeArguments into the aggregate's declared base class and caches
                // the result. A substituted type that isn't an AGGTYPESYM becomes null and is
                // recomputed on the next call.
                baseTypeSym = GetAggregate().SymbolManager.SubstType(
                                GetAggregate().BaseClassSym,
                                AllTypeArguments,
                                null,
                                SubstTypeFlagsEnum.NormNone) as AGGTYPESYM;
            }
            return baseTypeSym;
        }

        internal TypeArray GetIfacesAll()
        {
            if (allInterfaces == null)
            {
                // Same lazy substitution as GetBaseClass, applied to the aggregate's full
                // interface list.
                allInterfaces = 
                    GetAggregate().SymbolManager.SubstTypeArray(
                    GetAggregate().AllInterfaces,
                    AllTypeArguments,
                    null,
                    SubstTypeFlagsEnum.NormNone);
            }
            return allInterfaces;
        }

        internal AGGTYPESYM FindBaseType(AGGSYM agg)
        {
            // Walks the base-class chain starting at this type itself, so a type finds itself.
            // Returns the first instance whose aggregate matches, or null once the chain ends.
            for (AGGTYPESYM p = this; p != null; p = p.GetBaseClass())
            {
                if (p.GetAggregate() == agg)
                    return p;
            }
            return null;
        }

        internal bool FindBaseType(AGGTYPESYM type)
        {
            // True only when the ancestor found for that aggregate is this exact instance,
            // compared by reference. The same aggregate with different type arguments fails.
            return FindBaseType(type.GetAggregate()) == type;
        }
        
        internal AGGSYM ParentAggSym
        {
            get { return ParentSym as AGGSYM; }
        }

        /// <summary>
        /// True when this instance is the one the parent aggregate returns from GetThisType; false
        /// when the parent is not an aggregate.
        /// </summary>
        internal bool IsInstType()
        {
            AGGSYM agg = ParentAggSym;
            if (agg == null)
                return false;
            return agg.GetThisType() == this;
        }

        internal AGGTYPESYM GetInstType()
        {
            AGGSYM agg = ParentAggSym;
            if (agg == null)
                return null;
            return agg.GetThisType();
        }
        
        internal int GetCbitDefAssg()
        {
            return bitDefAssgCount - 1;
        }
        
        /// <summary>
        /// Unlike the BitDefAssgCount setter, this doesn't reject negatives: passing -1 stores 0
        /// and makes IsBitDefAssgCountSet false again.
        /// </summary>
        internal void SetCbitDefAssg(int cbit)
        {
            bitDefAssgCount = cbit + 1;
        }
        
        internal Type GetConstructedType(AGGSYM tvAggSym, METHSYM tvMethodSym, bool remake)
        {
            // Reuses the cached reflection type unless a rebuild is requested or the cache holds a
            // generic type definition. Otherwise the type is rebuilt through SymUtil with the
            // given aggregate and method symbols, and stored.
            if (this.type != null && !remake && !this.type.IsGenericTypeDefinition)
            {
                return this.type;
            }
            
            this.type = SymUtil.GetSystemTypeFromSym(this, tvAggSym, tvMethodSym);
            return this.type;
        }
    }

    /// <summary>
    /// A generic type parameter of either an aggregate or a method, distinguished by
    /// IsMethodTypeVariable; its parent symbol is the declaring aggregate or method.
    /// </summary>
    internal class TYVARSYM : TYPESYM
    {
        internal override System.Type Type
        {
            // Reading Type always throws; use GetGenericParameterType to get the reflection type.
            get { throw new NotImplementedException("Do not call TYVARSYM.Type"); }
        }

        /// <summary>
        /// -1 marks an unassigned position. GetGenericParameterType treats a negative TotalIndex as
        /// having no type.
        /// </summary>
        internal int Index = -1;
        internal int TotalIndex = -1;
        internal SpecialConstraintEnum Constraints;
        internal bool IsMethodTypeVariable;
        internal bool SeenWhere;
        internal bool IsResolving;
        internal bool HasReferenceBound;
        internal bool HasValueBound;
        private TypeArray boundArray;
        private AGGTYPESYM baseClassSym;
        private TYPESYM absoluteBaseTypeSym;
        internal TypeArray AllInterfaces;
        internal TYPEBASENODE ParseTreeNode;
        internal int EmittedToken;
        internal List<ATTRINFO> AttributeList = new List<ATTRINFO>();

        internal TypeArray BoundArray { get { return boundArray; } }

        internal AGGTYPESYM BaseClassSym { get { return baseClassSym; } }

        internal TYPESYM AbsoluteBaseTypeSym { get { return absoluteBaseTypeSym; } }

        internal ATTRINFO AttributeListTail
        {
            get
            {
                if (AttributeList.Count==0)
                    return null;
                return AttributeList[AttributeList.Count - 1];
            }
        }

        internal AGGSYM ParentAggSym
        {
            get { return ParentSym as AGGSYM; }
        }

        internal AGGSYM ClassSym
        {
            get { return ParentSym as AGGSYM; }
        }

        internal Type GetGenericParameterType(AGGSYM aggSym)
        {
            // Each overload answers only for its own kind of variable, so an aggregate lookup for
            // a method variable returns null. An index out of range also gives null rather than
            // throwing. For example, TotalIndex 2 with three parameter types returns the third
            // one.
            if (IsMethodTypeVariable || TotalIndex < 0)
            {
                return null;
            }

            if (aggSym == null || aggSym.GenericParameterTypes == null 
                || TotalIndex >= aggSym.GenericParameterTypes.Length)
            {
                return null;
            }

            return aggSym.GenericParameterTypes[TotalIndex];
        }

        internal Type GetGenericParameterType(METHSYM methodSym)
        {
            if (!IsMethodTypeVariable || TotalIndex < 0)
            {
                return null;
            }

            if (methodSym == null || methodSym.GenericParameterTypes == null
                || TotalIndex >= methodSym.GenericParameterTypes.Length)
            {
                return null;
            }

            return methodSym.GenericParameterTypes[TotalIndex];
        }

        /// <summary>
        /// Picks the overload by the variable's kind. If the parent isn't of the matching kind, the
        /// cast yields null and so does the result.
        /// </summary>
        internal Type GetGenericParameterType()
        {
            if (IsMethodTypeVariable)
            {
                return GetGenericParameterType(ParentSym as METHSYM);
            }
            return GetGenericParameterType(ParentSym as AGGSYM);
        }

        /// <summary>
        /// Replacing the bounds clears everything derived from them, including AllInterfaces.
        /// FResolved therefore reports false until AllInterfaces is assigned again.
        /// </summary>
        internal void SetBounds(TypeArray bnds)
        {
            boundArray = bnds;
            baseClassSym = null;
            absoluteBaseTypeSym = null;
            AllInterfaces = null;
            HasReferenceBound = false;
            HasValueBound = false;
        }

        internal void SetBaseTypes(TYPESYM typeBaseAbs, AGGTYPESYM atsBaseCls)
        {
            absoluteBaseTypeSym = typeBaseAbs;
            baseClassSym = atsBaseCls;
        }

        /// <summary>
        /// Resolution is signalled only by a non-null interface list, so an empty TypeArray still
        /// counts as resolved.
        /// </summary>
        internal bool FResolved()
        {
            return AllInterfaces != null;
        }

        internal bool IsReferenceType()
        {
            return (Constraints & SpecialConstraintEnum.Reference) != SpecialConstraintEnum.None || HasReferenceBound;
        }

        internal bool IsValueType()
        {
            return (Constraints & SpecialConstraintEnum.Value) != SpecialConstraintEnum.None || HasValueBound;
        }

        /// <summary>
        /// A value bound counts here only when the absolute base type isn't nullable. A variable
        /// bound by a nullable type is a value type but not a non-nullable one. This expects
        /// AbsoluteBaseTypeSym to be set whenever HasValueBound is true.
        /// </summary>
        internal bool IsNonNullableValueType()
        {
            return ((Constraints & SpecialConstraintEnum.Value) != SpecialConstraintEnum.None) ||
                (HasValueBound && !AbsoluteBaseTypeSym.IsNUBSYM);
        }

        internal bool HasNewConstraint()
        {
            return (Constraints & SpecialConstraintEnum.New) == SpecialConstraintEnum.None ? false : true;
        }

        internal bool HasReferenceConstraint()
        {
            return (Constraints & SpecialConstraintEnum.Reference) == SpecialConstraintEnum.None ? false : true;
        }

        internal bool HasValueConstraint()
        {
            return (Constraints & SpecialConstraintEnum.Value) == SpecialConstraintEnum.None ? false : true;
        }

        internal bool CanNew()
        {
            // Besides an explicit New constraint, either the Value constraint or a value bound
            // also permits construction.
            return (Constraints & (SpecialConstraintEnum.New | SpecialConstraintEnum.Value)) != SpecialConstraintEnum.None ||
                HasValueBound;
        }

        internal override void CopyFrom(SYM sym)
        {
            TYVARSYM srcThis = sym as TYVARSYM;
            // Copies only from another TYVARSYM and silently ignores any other symbol.
            // AttributeList is shared rather than duplicated, so entries added later appear in
            // both symbols.
            if (srcThis == null)
            {
                return;
            }
            base.CopyFrom(srcThis);
            Constraints = srcThis.Constraints;
            IsMethodTypeVariable = srcThis.IsMethodTypeVariable;
            SeenWhere = srcThis.SeenWhere;
            IsResolving = srcThis.IsResolving;
            HasReferenceBound = srcThis.HasReferenceBound;
            HasValueBound = srcThis.HasValueBound;
            boundArray = srcThis.boundArray;
            baseClassSym = srcThis.baseClassSym;
            absoluteBaseTypeSym = srcThis.absoluteBaseTypeSym;
            AllInterfaces = srcThis.AllInterfaces;
            ParseTreeNode = srcThis.ParseTreeNode;
            Index = srcThis.Index;
            TotalIndex = srcThis.TotalIndex;
            EmittedToken = srcThis.EmittedToken;
            AttributeList = srcThis.AttributeList;
        }
    }

    /// <summary>
    /// A pointer type whose pointee is the parent symbol.
    /// </summary>
    internal class PTRSYM : TYPESYM
    {
        internal TYPESYM BaseTypeSym { get { return ParentSym as TYPESYM; } }
        internal int EmittedToken;

        internal TYPESYM GetMostBaseType()
        {
            // Strips every pointer level. For int**, it moves from the parent int* to int and
            // returns int.
            TYPESYM ts = ParentSym as TYPESYM;
            while (ts.IsPTRSYM)
            {
                ts = ts.ParentSym as TYPESYM;
            }
            return ts;
        }

        internal Type MakeSystemType()
        {
            Type type = null;

            // Returns null instead of failing when the pointee or its reflection type is
            // unavailable.
            if (BaseTypeSym == null)
                return null;

            type = BaseTypeSym.Type;
            if (type == null)
                return null;

            return type.MakePointerType();
        }
    }

    /// <summary>
    /// A nullable type over the parent symbol; GetAggTypeSym maps it to the predefined nullable
    /// aggregate instantiated with that type.
    /// </summary>
    internal class NUBSYM : TYPESYM
    {
        private AGGTYPESYM aggTypeSym;
        internal BSYMMGR SymbolManager;
        internal TYPESYM BaseTypeSym
        {
            get { return ParentSym as TYPESYM; }
        }

        internal AGGTYPESYM GetAggTypeSym()
        {
            // Built once and cached. If the predefined aggregate is missing, an error is reported
            // and null is returned, and the cache stays empty, so the next call reports again.
            if (aggTypeSym == null)
            {
                AGGSYM agg = SymbolManager.GetNullable();
                if (agg == null)
                {
                    SymbolManager.ReportMissingPredefTypeError(PREDEFTYPE.G_OPTIONAL);
                    return null;
                }

                TypeArray pTypeArgs =
                    SymbolManager.AllocParams(new TYPESYM[] { ParentSym as TYPESYM });
                aggTypeSym = SymbolManager.GetInstAgg(agg, pTypeArgs);
            }

            return aggTypeSym;
        }
    }

    internal class PINNEDSYM : TYPESYM
    {
        internal TYPESYM BaseTypeSym
        {
            get
            {
                if (ParentSym == null)
                {
                    return null;
                }
                return ParentSym as TYPESYM;
            }
        }
    }

    /// <summary>
    /// Among the kinds shown here, the only one whose reflection type is assigned in its
    /// constructor.
    /// </summary>
    internal class VOIDSYM : TYPESYM
    {
        internal VOIDSYM()
        {
            SetSystemType(typeof(void), false);
        }
    }

    internal class NULLSYM : TYPESYM
    {
    }

    internal class UNITSYM : TYPESYM
    {
    }

    internal class ANONMETHSYM : TYPESYM
    {
        // anonymous methods have a type even though they don't have a defined type.
    }

    internal class LAMBDAEXPRSYM : ANONMETHSYM
    {
        // anonymous methods have a type even though they don't have a defined type.
    }

    internal class METHGRPSYM : TYPESYM
    {
    }

    internal class IMPLICITTYPESYM : TYPESYM
    {
    }
}
