/*
 * Describes one aggregate type, such as a class, struct, interface, enum or delegate, which may
 * span several partial declarations. The declarations are kept in a linked chain through AddDecl,
 * and each one points back to the aggregate. The runtime type is read through Type, while the
 * TypeBuilder exists only while the type is being emitted. AggState only moves forward, so the
 * state checks compare against the order of AggStateEnum.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace Elcs
{
    internal class AGGSYM : BAGSYM
    {
        Type type;
        TypeBuilder typeBuilder;
        AGGTYPESYM thisType;

        internal BSYMMGR SymbolManager;
        internal AggKindEnum AggKind;
        internal AggStateEnum AggState;
        internal bool IsPredefined;
        internal PREDEFTYPE PredefinedTypeID = PREDEFTYPE.UNDEFINED;
        internal bool IsSource, HasParseTree, IsAbstract, IsSealed, HasExternReference;
        internal bool IsAttribute, IsMultipleAttribute, IsComImport, HasLinkDemand, IsParameterProduct;
        internal AttributeTargets AttributeClass;
        internal string ComImportCoClass, DeprecatedMessage;
        internal bool HasExtensionMethods;
        internal List<string> ConditionalSymbolNameList = new List<string>();
        internal AGGTYPESYM BaseClassSym, UnderlyingTypeSym;
        internal TypeArray Interfaces, AllInterfaces, TypeVariables, AllTypeVariables;
        internal Type[] GenericParameterTypes;
        internal AGGDECLSYM FirstDeclSym, LastDeclSym;

        /// <summary>
        /// Setting Type drops any builder, and setting TypeBuilder stores the builder as Type too.
        /// So Type is always the property to read, and TypeBuilder is non-null only while a builder
        /// is current.
        /// </summary>
        internal Type Type { get { return type; } set { type = value; typeBuilder = null; } }
        internal TypeBuilder TypeBuilder { get { return typeBuilder; } set { type = typeBuilder = value; } }

        internal bool IsClass => AggKind == AggKindEnum.Class;
        internal bool IsStruct => AggKind == AggKindEnum.Struct;
        internal bool IsInterface => AggKind == AggKindEnum.Interface;
        internal bool IsEnum => AggKind == AggKindEnum.Enum;
        internal bool IsDelegate => AggKind == AggKindEnum.Delegate;
        /// <summary>
        /// A static class is recorded as abstract plus sealed; a struct or interface with both
        /// flags does not count.
        /// </summary>
        internal bool IsStatic => IsClass && IsAbstract && IsSealed;
        /// <summary>
        /// Relies on the order of AggStateEnum: Prepared and every later state count as prepared.
        /// </summary>
        internal bool IsPrepared => AggState >= AggStateEnum.Prepared;
        internal bool IsUnresolved => this is UNRESAGGSYM;
        internal UNRESAGGSYM AsUnresolved() => this as UNRESAGGSYM;
        internal bool IsPredefAgg(PREDEFTYPE pt) => IsPredefined && PredefinedTypeID == pt;
        internal AGGSYM GetBaseAgg() => BaseClassSym?.GetAggregate();

        /// <summary>
        /// This is the aggregate instantiated with its own type variables, built on first use and
        /// then cached. SymbolManager must already be set, which NewSym does.
        /// </summary>
        internal AGGTYPESYM GetThisType() => thisType ?? (thisType = SymbolManager.GetInstAgg(this, AllTypeVariables));

        internal void AddDecl(AGGDECLSYM decl)
        {
            decl.AggSym = this;
            // Appends to a singly linked chain, so declarations stay in the order they were added
            // and FirstDeclSym never changes after the first call.
            if (LastDeclSym == null) FirstDeclSym = decl; else LastDeclSym.NextDeclSym = decl;
            LastDeclSym = decl;
        }
    }

    // One (partial) declaration; a child of the enclosing NSDECLSYM or AGGDECLSYM.
    internal class AGGDECLSYM : DECLSYM
    {
        internal AGGSYM AggSym;
        internal AGGDECLSYM NextDeclSym;
        internal bool IsFirst => AggSym.FirstDeclSym == this;
    }

    internal class UNRESAGGSYM : AGGSYM
    {
        internal string AssemblyName;
        internal bool SuppressError;
        internal INFILESYM ModuleErr;   // the file that referenced it
    }

    internal enum AggKindEnum
    {
        Unknown, Class, Delegate, Interface, Struct, Enum,
    }

    internal enum AggStateEnum
    {
        None, Declared, Inheritance, Bounds, DefinedMembers, Prepared, PreparedMembers, Compiled,
    }
}
