/*
 * Defines the symbol tree the compiler binds against: namespaces and their per-file declarations,
 * aggregates, and type symbols that wrap other types. Every symbol hangs under a PARENTSYM through
 * ParentSym and a singly linked NextSym chain. Wrapping types such as arrays, ref/out parameters
 * and nullables keep the wrapped type as that parent, which is how GetNakedType unwraps them. Kind
 * is worked out from the class name once per class and feeds Mask, so lookups can filter by
 * SYMBMASK bits. Queries such as GetInputFile and GetParseTree dispatch on the concrete kind and
 * climb to the containing declaration when a symbol has no source of its own.
 */
using System;
using System.Collections.Generic;

namespace Elcs
{
    // Kind defaults to the SYMKIND named like the class (or its nearest base).
    internal class SYM
    {
        /// <summary>
        /// Maps each CLR class to its kind; KindOf fills it lazily, and a lock guards it because
        /// all threads share it.
        /// </summary>
        static readonly Dictionary<Type, SYMKIND> kinds = new Dictionary<Type, SYMKIND>();
        internal SYMKIND Kind;
        internal string Name;
        internal PARENTSYM ParentSym;
        internal SYM NextSym;           // next child of the parent
        internal SYM NextSameNameSym;   // next symbol of the same name and parent in the global table
        internal ACCESS Access;
        internal bool HasBogus, IsBogus, HasCLSAttribute, IsCLS, HadAttributeError;
        internal bool IsDeprecated, IsDeprecatedError;  // [Obsolete], as an error

        /// <summary>
        /// Every construction goes through KindOf, so the reflection walk runs once per class and
        /// later constructions hit the cache.
        /// </summary>
        internal SYM() { Kind = KindOf(GetType()); }

        internal static SYMKIND KindOf(Type t)
        {
            lock (kinds)
            {
                SYMKIND k, p;
                if (!kinds.TryGetValue(t, out k))
                {
                    k = (SYMKIND)(-1);  // no kind of its own (SYM, TYPESYM ...)
                    // Walks from the class up through its bases and takes the first name that
                    // parses as a SYMKIND. ARRAYSYM gets ARRAYSYM, while PARENTSYM, DECLSYM and
                    // TYPESYM match no kind and keep -1.
                    for (Type u = t; u != typeof(object); u = u.BaseType) if (Enum.TryParse(u.Name, out p)) { k = p; break; }
                    kinds[t] = k;
                }
                return k;
            }
        }

        /// <summary>
        /// One bit per kind: METHSYM, value 9, gives 0x200. A kind of -1 gives bit 63, because a
        /// ulong shift uses only the low six bits of its count, and no SYMBMASK member sets that
        /// bit.
        /// </summary>
        internal SYMBMASK Mask => (SYMBMASK)(1UL << (int)Kind);
        /// <summary>
        /// HasBogus records that the question has been settled, whichever way it went.
        /// </summary>
        internal void SetBogus(bool b) { IsBogus = b; HasBogus = true; }

        internal void SetDeprecated(bool isError, string message)
        {
            IsDeprecated = true;
            IsDeprecatedError = isError;
            // The message goes to the field of whichever of these kinds the symbol is; any other
            // kind keeps only the two flags.
            if (this is METHPROPSYM) ((METHPROPSYM)this).deprecatedMessage = message;
            else if (this is MEMBVARSYM) ((MEMBVARSYM)this).deprecatedMessage = message;
            else if (this is EVENTSYM) ((EVENTSYM)this).deprecatedMessage = message;
            else if (this is AGGSYM) ((AGGSYM)this).DeprecatedMessage = message;
        }

        internal void copyInto(SYM dst) { dst.Access = Access; dst.HasCLSAttribute = HasCLSAttribute; dst.IsCLS = IsCLS; }
        /// <summary>
        /// CopyFrom pulls access and CLS state from the argument into this symbol by asking the
        /// argument to copy itself into this one.
        /// </summary>
        internal virtual void CopyFrom(SYM sym) { sym.copyInto(this); }

        internal bool IsNSSYM => Kind == SYMKIND.NSSYM;
        internal bool IsNSDECLSYM => Kind == SYMKIND.NSDECLSYM;
        internal bool IsNSAIDSYM => Kind == SYMKIND.NSAIDSYM;
        internal bool IsAGGSYM => Kind == SYMKIND.AGGSYM;
        internal bool IsAGGDECLSYM => Kind == SYMKIND.AGGDECLSYM;
        internal bool IsAGGTYPESYM => Kind == SYMKIND.AGGTYPESYM;
        internal bool IsTYVARSYM => Kind == SYMKIND.TYVARSYM;
        internal bool IsMEMBVARSYM => Kind == SYMKIND.MEMBVARSYM;
        internal bool IsERRORSYM => Kind == SYMKIND.ERRORSYM;
        internal bool IsVOIDSYM => Kind == SYMKIND.VOIDSYM;
        internal bool IsARRAYSYM => Kind == SYMKIND.ARRAYSYM;
        internal bool IsPTRSYM => Kind == SYMKIND.PTRSYM;
        internal bool IsNUBSYM => Kind == SYMKIND.NUBSYM;
        internal bool IsPARAMMODSYM => Kind == SYMKIND.PARAMMODSYM;
        internal bool IsINFILESYM => Kind == SYMKIND.INFILESYM;
        internal bool IsEXTERNALIASSYM => Kind == SYMKIND.EXTERNALIASSYM;
        /// <summary>
        /// Tested by class rather than by Kind, because TYPESYM has no kind of its own and each of
        /// its subclasses has a different one.
        /// </summary>
        internal bool IsTYPESYM => this is TYPESYM;

        internal BASENODE GetParseTree()
        {
            switch (this)
            {
                case METHPROPSYM m: return m.ParseTreeNode;
                case MEMBVARSYM f: return f.ParseTreeNode;
                case EVENTSYM e: return e.ParseTreeNode;
                case TYVARSYM t: return t.ParseTreeNode;
                case GLOBALATTRSYM g: return g.ParseTreeNode;
                case DECLSYM d: return d.ParseTreeNode;
                // An aggregate answers with the node of its first declaration only.
                case AGGSYM a: return a.FirstDeclSym?.ParseTreeNode;
                case LOCVARSYM l: return l.DeclTreeNode;
                default: return null;
            }
        }

        internal INFILESYM GetInputFile()
        {
            switch (this)
            {
                case INFILESYM f: return f;
                case NSDECLSYM n: return n.InputFile;
                case AGGDECLSYM d: return d.ParentDeclSym?.GetInputFile();
                // An unresolved aggregate reports the ModuleErr of its unresolved form instead of
                // a source file.
                case AGGSYM a: return a.IsUnresolved ? a.AsUnresolved().ModuleErr : a.FirstDeclSym?.GetInputFile();
                case AGGTYPESYM t: return t.GetAggregate()?.GetInputFile();
                case TYVARSYM _: case GLOBALATTRSYM _: return ParentSym?.GetInputFile();
                // Members climb through ContainingDeclaration until a namespace declaration gives
                // the file. A method in class C in namespace N reaches C's AGGDECLSYM, then its
                // parent NSDECLSYM, and returns that one's InputFile.
                default: return ContainingDeclaration()?.GetInputFile();
            }
        }

        internal DECLSYM ContainingDeclaration()
        {
            switch (this)
            {
                // A member without a ContainingAggDeclSym falls back to its class's first
                // declaration.
                case METHPROPSYM m: return m.ContainingAggDeclSym ?? m.ClassSym?.FirstDeclSym;
                case MEMBVARSYM f: return f.ContainingAggDeclSym ?? f.ClassSym?.FirstDeclSym;
                case EVENTSYM e: return e.ContainingAggDeclSym ?? e.ClassSym?.FirstDeclSym;
                case DECLSYM d: return d.ParentDeclSym;
                case AGGSYM a: return a.FirstDeclSym?.ParentDeclSym;
                default: return null;
            }
        }

        internal BASENODE GetAttributesNode()
        {
            switch (this)
            {
                case METHSYM m: return m.GetAttributesNode();
                case PROPSYM p: return p.GetAttributesNode();
                case MEMBVARSYM f: return f.GetAttributesNode();
                case EVENTSYM e: return e.GetAttributesNode();
                case AGGSYM a: return AttrBind.AttributesOf(a);
                // A type parameter's attributes sit on the TYPEWITHATTRNODE wrapping its node;
                // with any other kind of parent node the answer is null.
                case TYVARSYM t: return (t.ParseTreeNode?.ParentNode as TYPEWITHATTRNODE)?.AttributesNode;
                default: return null;
            }
        }

        // Some parse tree / input file, also for namespaces (first declaration).
        internal BASENODE GetSomeParseTree()
        {
            // GetParseTree gives nothing for namespaces or NSAIDSYMs, so an NSAIDSYM is first
            // turned into its namespace and that namespace's first declaration answers.
            NSSYM ns = (this as NSAIDSYM)?.NamespaceSym ?? this as NSSYM;
            return ns != null ? ns.FirstDeclSym?.ParseTreeNode : GetParseTree();
        }

        internal INFILESYM GetSomeInputFile()
        {
            NSSYM ns = (this as NSAIDSYM)?.NamespaceSym ?? this as NSSYM;
            return ns != null ? ns.FirstDeclSym?.InputFile : GetInputFile();
        }

        // Accessible from outside the assembly: every level up to the namespace is protected or public.
        internal bool HasExternalAccess()
        {
            // The walk stops below the namespace, so only the symbol and the types enclosing it
            // count. ACCESS is ordered, so the < PROTECTED test rejects unknown, private and
            // internal; a public method of a private nested class therefore fails at the class.
            for (SYM s = this; s != null && !(s is NSSYM); s = s.ParentSym)
                if (s.Access < ACCESS.PROTECTED) return false;
            return true;
        }

        // As HasExternalAccess, but internal counts too (friend assemblies).
        internal bool HasExternalOrFriendAccess()
        {
            // Here only unknown and private fail, so a protected member of an internal class
            // passes.
            for (SYM s = this; s != null && !(s is NSSYM); s = s.ParentSym)
                if (s.Access < ACCESS.INTERNAL) return false;
            return true;
        }
    }

    internal class PARENTSYM : SYM
    {
        internal SYM FirstChildSym, LastChildSym;

        internal void AddToChildList(SYM sym)
        {
            sym.ParentSym = this;
            sym.NextSym = null;
            // Appends at the tail in constant time. The symbol's ParentSym and NextSym are
            // overwritten, so it belongs to only one child list at a time.
            if (LastChildSym == null) FirstChildSym = sym; else LastChildSym.NextSym = sym;
            LastChildSym = sym;
        }

        /// <summary>
        /// Only the ends are dropped; the old children keep their ParentSym and NextSym links.
        /// </summary>
        internal void ClearChildList() { FirstChildSym = LastChildSym = null; }
    }

    // Bag: a namespace or aggregate; the assembly ids (aliases) it is found in.
    internal class BAGSYM : PARENTSYM
    {
        internal BitSet AliasBits = new BitSet();
        /// <summary>
        /// Bit n of AliasBits is set when the bag is found in assembly id n.
        /// </summary>
        internal bool InAlias(int aid) => AliasBits.TestBit(aid);
        internal void AddToAlias(int aid) { AliasBits.SetBit(aid); }
    }

    internal class NSSYM : BAGSYM
    {
        internal NSDECLSYM FirstDeclSym, LastDeclSym;
        internal BitSet TypesUnloadedBits = new BitSet();   // assembly ids whose types are not imported yet
        internal bool TypesUnloaded(int aid) => TypesUnloadedBits.TestBit(aid);
        /// <summary>
        /// Without a set, this asks whether any assembly id still has unloaded types; with a set,
        /// only those ids count.
        /// </summary>
        internal bool AnyTypesUnloaded(BitSet aids = null) => aids == null ? !TypesUnloadedBits.IsEmpty : TypesUnloadedBits.Intersects(aids);

        internal void AddDecl(NSDECLSYM decl)
        {
            // Declarations chain in the order they are added, each tied back to this namespace.
            decl.NamespaceSym = this;
            if (LastDeclSym == null) FirstDeclSym = decl; else LastDeclSym.NextDeclSym = decl;
            LastDeclSym = decl;
        }
    }

    // A declaration (of a namespace or an aggregate) in one input file.
    internal class DECLSYM : PARENTSYM
    {
        internal BASENODE ParseTreeNode;
        internal DECLSYM ParentDeclSym => ParentSym as DECLSYM;
    }

    internal class NSDECLSYM : DECLSYM
    {
        internal NSSYM NamespaceSym;
        internal NSDECLSYM NextDeclSym;
        internal INFILESYM InputFile;
        internal List<NSAIDSYM> UsingNamespaces;    // of the using directives, once bound
    }

    // A using alias or extern alias of a namespace declaration (its parent); Sym is what it names, once bound.
    internal class ALIASSYM : SYM
    {
        internal BASENODE ParseTreeNode;
        internal bool IsExtern, IsBound;
        internal SYM Sym;
    }

    // A namespace seen through one assembly id (alias); its parent is the NSSYM.
    internal class NSAIDSYM : PARENTSYM
    {
        internal int AssemblyID;
        /// <summary>
        /// The namespace is simply the parent, so this is set only once the NSAIDSYM has been added
        /// under its NSSYM.
        /// </summary>
        internal NSSYM NamespaceSym => ParentSym as NSSYM;
        internal int GetAssemblyID() => AssemblyID;
    }

    internal class FWDAGGSYM : SYM
    {
        internal BitSet AliasBits = new BitSet();
        internal bool InAlias(int aid) => AliasBits.TestBit(aid);
    }

    internal class LABELSYM : SYM
    {
    }

    internal class MODOPTSYM : SYM
    {
    }

    internal class TYPESYM : PARENTSYM
    {
        protected Type type;
        internal AggStateEnum AggState;

        internal virtual Type Type { get { return type; } }
        /// <summary>
        /// The first Type given stays unless replace is set.
        /// </summary>
        internal void SetSystemType(Type t, bool replace) { if (type == null || replace) type = t; }

        /// <summary>
        /// Only an AGGTYPESYM has an aggregate, which is its parent; any other type gives null. The
        /// Is predicates built on this are therefore false for arrays, pointers, nullables and type
        /// parameters.
        /// </summary>
        internal AGGSYM GetAggregate() => this is AGGTYPESYM ? ParentSym as AGGSYM : null;

        // Strips arrays, pointers, ref/out, modopts, pinned (and nullable if stripNub).
        internal TYPESYM GetNakedType(bool stripNub)
        {
            TYPESYM t = this;
            // Each wrapper's parent is the type it wraps. For an array of pointers to int, the
            // loop strips the array, then the pointer, and stops at int; a nullable stops the loop
            // unless stripNub is set. The result is null when a parent is not a type.
            while (t != null && (t is ARRAYSYM || t is PTRSYM || t is PARAMMODSYM || t is MODOPTTYPESYM || t is PINNEDSYM || (stripNub && t is NUBSYM)))
                t = t.ParentSym as TYPESYM;
            return t;
        }

        internal AGGSYM GetNakedAgg(bool stripNub) => GetNakedType(stripNub)?.GetAggregate();

        internal bool IsPredefined() => GetAggregate()?.IsPredefined == true;
        internal PREDEFTYPE GetPredefType() => IsPredefined() ? GetAggregate().PredefinedTypeID : PREDEFTYPE.UNDEFINED;
        internal bool IsPredefType(PREDEFTYPE pt) => IsPredefined() && GetAggregate().PredefinedTypeID == pt;
        internal bool IsSimpleType() => IsPredefined() && GetPredefType() <= PREDEFTYPE.ULONG;
        internal bool IsQSimpleType() => IsPredefined() && GetPredefType() >= PREDEFTYPE.SBYTE && GetPredefType() <= PREDEFTYPE.ULONG;
        /// <summary>
        /// Covers the simple types other than BOOL and CHAR, so DECIMAL counts as numeric.
        /// </summary>
        internal bool IsNumericType() => IsSimpleType() && GetPredefType() != PREDEFTYPE.BOOL && GetPredefType() != PREDEFTYPE.CHAR;
        internal bool IsClassType() => GetAggregate()?.AggKind == AggKindEnum.Class;
        internal bool IsEnumType() => GetAggregate()?.AggKind == AggKindEnum.Enum;
        internal bool IsInterfaceType() => GetAggregate()?.AggKind == AggKindEnum.Interface;
        /// <summary>
        /// Looks through arrays and pointers, so an array of a static class answers true as well.
        /// </summary>
        internal bool IsStaticClass() => GetNakedAgg(false)?.IsStatic == true;

        internal bool IsSecurityAttribute()
        {
            // Walks the base classes, so any class derived from the predefined SecurityAttribute
            // counts.
            for (AGGSYM agg = GetAggregate(); agg != null; agg = agg.GetBaseAgg()) if (agg.IsPredefAgg(PREDEFTYPE.SECURITYATTRIBUTE)) return true;
            return false;
        }

        internal bool IsReferenceType()
        {
            switch (Kind)
            {
                // The null type counts as a reference type; structs, enums, nullables and pointers
                // do not.
                case SYMKIND.ARRAYSYM: case SYMKIND.NULLSYM: return true;
                case SYMKIND.TYVARSYM: return (this as TYVARSYM).IsReferenceType();
                case SYMKIND.AGGTYPESYM:
                    AggKindEnum k = GetAggregate().AggKind;
                    return k == AggKindEnum.Class || k == AggKindEnum.Interface || k == AggKindEnum.Delegate;
                default: return false;
            }
        }

        internal bool IsValueType()
        {
            switch (Kind)
            {
                // A nullable is a value type here by its kind alone.
                case SYMKIND.NUBSYM: return true;
                case SYMKIND.TYVARSYM: return (this as TYVARSYM).IsValueType();
                case SYMKIND.AGGTYPESYM:
                    AggKindEnum k = GetAggregate().AggKind;
                    return k == AggKindEnum.Struct || k == AggKindEnum.Enum;
                default: return false;
            }
        }

        internal FUNDTYPE FundamentalType()
        {
            switch (Kind)
            {
                case SYMKIND.AGGTYPESYM:
                    AGGSYM agg = GetAggregate();
                    // An enum takes its underlying type's answer, so an enum over byte yields U1.
                    if (agg.IsEnum && agg.UnderlyingTypeSym != null) agg = agg.UnderlyingTypeSym.GetAggregate();
                    if (agg.AggKind != AggKindEnum.Struct && agg.AggKind != AggKindEnum.Enum) return FUNDTYPE.REF;
                    // Predefined structs outside the simple types, such as DECIMAL, fall to
                    // PredefFundType's default of STRUCT.
                    return agg.IsPredefined ? PredefFundType(agg.PredefinedTypeID) : FUNDTYPE.STRUCT;
                case SYMKIND.TYVARSYM: return FUNDTYPE.VAR;
                case SYMKIND.ARRAYSYM: case SYMKIND.NULLSYM: return FUNDTYPE.REF;
                case SYMKIND.PTRSYM: return FUNDTYPE.PTR;
                case SYMKIND.NUBSYM: return FUNDTYPE.STRUCT;
                default: return FUNDTYPE.NONE;
            }
        }

        internal static FUNDTYPE PredefFundType(PREDEFTYPE pt)
        {
            switch (pt)
            {
                case PREDEFTYPE.BYTE: return FUNDTYPE.U1;
                case PREDEFTYPE.SHORT: return FUNDTYPE.I2;
                case PREDEFTYPE.INT: return FUNDTYPE.I4;
                case PREDEFTYPE.LONG: return FUNDTYPE.I8;
                case PREDEFTYPE.FLOAT: return FUNDTYPE.R4;
                case PREDEFTYPE.DOUBLE: return FUNDTYPE.R8;
                case PREDEFTYPE.CHAR: return FUNDTYPE.U2;
                // BOOL shares I1 with SBYTE, just as CHAR shares U2 with USHORT.
                case PREDEFTYPE.BOOL: return FUNDTYPE.I1;
                case PREDEFTYPE.SBYTE: return FUNDTYPE.I1;
                case PREDEFTYPE.USHORT: return FUNDTYPE.U2;
                case PREDEFTYPE.UINT: return FUNDTYPE.U4;
                case PREDEFTYPE.ULONG: return FUNDTYPE.U8;
                default: return FUNDTYPE.STRUCT;
            }
        }
    }

    internal class ARRAYSYM : TYPESYM
    {
        internal int Rank;
        internal TYPESYM ElementTypeSym => ParentSym as TYPESYM;
    }

    internal class PARAMMODSYM : TYPESYM
    {
        internal bool IsRef, IsOut;
        internal TYPESYM ParamTypeSym => ParentSym as TYPESYM;
    }

    internal enum SYMKIND
    {
        /// <summary>
        /// Order matters: Mask shifts by a kind's value, so the SYMBMASK members are tied to these
        /// positions and at most 64 kinds fit. KindOf matches class names against these names, so
        /// renaming a class or a member changes which kind a symbol gets.
        /// </summary>
        NSSYM, NSDECLSYM, AGGSYM, AGGDECLSYM, AGGTYPESYM, FWDAGGSYM, TYVARSYM, MEMBVARSYM, LOCVARSYM,
        METHSYM, FAKEMETHSYM, PROPSYM, EVENTSYM, VOIDSYM, NULLSYM, UNITSYM, ANONMETHSYM, LAMBDAEXPRSYM, METHGRPSYM,
        ERRORSYM, ARRAYSYM, PTRSYM, PINNEDSYM, PARAMMODSYM, MODOPTSYM, MODOPTTYPESYM, NUBSYM, IMPLICITTYPESYM,
        IMPLICITLYTYPEDARRAYSYM, NSAIDSYM, ALIASSYM, EXTERNALIASSYM, SCOPESYM, ANONSCOPESYM, LABELSYM, GLOBALATTRSYM,
        INFILESYM, MODULESYM, RESFILESYM, OUTFILESYM, XMLFILESYM,
    }

    [Flags]
    internal enum SYMBMASK : ulong
    {
        /// <summary>
        /// Each member equals the Mask of its kind, so (sym.Mask &amp; mask) != 0 tests whether a
        /// symbol's kind is in the set, as MemberLookup.Lookup does.
        /// </summary>
        NSSYM = 1UL << (int)SYMKIND.NSSYM,
        AGGSYM = 1UL << (int)SYMKIND.AGGSYM,
        MEMBVARSYM = 1UL << (int)SYMKIND.MEMBVARSYM,
        LOCVARSYM = 1UL << (int)SYMKIND.LOCVARSYM,
        INFILESYM = 1UL << (int)SYMKIND.INFILESYM,
        METHSYM = 1UL << (int)SYMKIND.METHSYM,
        PROPSYM = 1UL << (int)SYMKIND.PROPSYM,
        EVENTSYM = 1UL << (int)SYMKIND.EVENTSYM,
        EXTERNALIASSYM = 1UL << (int)SYMKIND.EXTERNALIASSYM,
        LABELSYM = 1UL << (int)SYMKIND.LABELSYM,
    }

    internal enum ACCESS
    {
        /// <summary>
        /// Ordered from least to most open; HasExternalAccess and HasExternalOrFriendAccess compare
        /// with &lt; and depend on this order.
        /// </summary>
        UNKNOWN, PRIVATE, INTERNAL, PROTECTED, INTERNALPROTECTED, PUBLIC,
    }

    internal enum MethodKindEnum
    {
        None, Ctor, Dtor, PropAccessor, EventAccessor, ExplicitConv, ImplicitConv, Anonymous, Invoke,
    }

    internal enum AccessorKindEnum
    {
    }

    [Flags]
    internal enum SpecialConstraintEnum
    {
        None = 0, Reference = 1, Value = 2, New = 4,
    }

    [Flags]
    internal enum SCOPEFLAGS
    {
        TRYSCOPE = 1,
        CATCHSCOPE = 2,     // a catch block (left with leave, like a try)
        FINALLYSCOPE = 4,   // a finally block: no jump may leave it
        SWITCHSCOPE = 8,    // the body of a switch (goto case looks here)
        ARGSCOPE = 0x10,    // the outermost scope of a method: this and the parameters
    }
}
