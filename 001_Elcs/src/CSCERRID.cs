using System;
using System.Collections.Generic;

namespace Elcs
{
    // Each id's value is its CS number; its text is in CResources. FTL_ ids are fatal, WRN_ ids are
    // warnings (levels below), all others errors.
    internal enum CSCERRID
    {
        Invalid = 0,
        ERR_NoMetadataFile = 6,
        ERR_NoTypeDef = 12,
        ERR_CantGetCORSystemDir = 18,
        ERR_BadBinaryOps = 19,
        ERR_IntDivByZero = 20,
        ERR_BadIndexLHS = 21,
        ERR_BadIndexCount = 22,
        ERR_BadUnaryOp = 23,
        ERR_ThisInStaticMeth = 26,
        ERR_NoImplicitConv = 29,
        ERR_NoExplicitConv = 30,
        ERR_ConstOutOfRange = 31,
        ERR_AmbigBinaryOps = 34,
        ERR_AmbigUnaryOp = 35,
        ERR_ValueCantBeNull = 37,
        WRN_UnreferencedEvent = 67,
        ERR_BadEventUsage = 70,
        ERR_AsMustHaveReferenceType = 77,
        ERR_NameNotInContext = 103,
        ERR_CircConstValue = 110,
        ERR_NoSuchMember = 117,
        ERR_BadSKknown = 118,
        ERR_BadSKunknown = 119,
        ERR_ObjectRequired = 120,
        ERR_AmbigCall = 121,
        ERR_BadAccess = 122,
        ERR_MethDelegateMismatch = 123,
        ERR_RetObjectRequired = 126,
        ERR_RetNoObjectRequired = 127,
        ERR_LocalDuplicate = 128,
        ERR_AssgLvalueExpected = 131,
        ERR_NotConstantExpression = 133,
        ERR_LocalIllegallyOverrides = 136,
        ERR_NoBreakOrCont = 139,
        ERR_DuplicateLabel = 140,
        ERR_NoConstructors = 143,
        ERR_NoNewAbstract = 144,
        ERR_MethodNameExpected = 149,
        ERR_ConstantExpected = 150,
        ERR_IntegralTypeValueExpected = 151,
        ERR_DuplicateCaseLabel = 152,
        ERR_InvalidGotoCase = 153,
        ERR_PropertyLacksGet = 154,
        ERR_BadExceptionType = 155,
        ERR_BadEmptyThrow = 156,
        ERR_BadFinallyLeave = 157,
        ERR_LabelShadow = 158,
        ERR_LabelNotFound = 159,
        ERR_UnreachableCatch = 160,
        ERR_ReturnExpected = 161,
        WRN_UnreachableCode = 162,
        ERR_SwitchFallThrough = 163,
        WRN_UnreferencedLabel = 164,
        ERR_UseDefViolation = 165,
        WRN_UnreferencedField = 169,
        ERR_InvalidQM = 173,
        ERR_ObjectProhibited = 176,
        ERR_ParamUnassigned = 177,
        ERR_LockNeedsReference = 185,
        ERR_AssgReadonly = 191,
        ERR_AssgReadonlyProp = 200,
        ERR_IllegalStatement = 201,
        ERR_AbstractBaseCall = 205,
        ERR_CheckedOverflow = 220,
        ERR_ConstOutOfRangeChecked = 221,
        ERR_SizeofUnsafe = 233,
        ERR_DottedTypeNameNotFoundInNS = 234,
        ERR_FieldInitRefNonstatic = 236,
        ERR_SingleTypeNameNotFound = 246,
        ERR_NegativeArraySize = 248,
        ERR_NoImplicitConvCast = 266,
        ERR_UseDefViolationOut = 269,
        ERR_BadConstType = 283,
        WRN_UnreferencedFieldAssg = 414,
        ERR_DottedTypeNameNotFoundInAgg = 426,
        ERR_MethGrpToNonDel = 428,
        ERR_CircularConstraint = 454,
        ERR_BaseConstraintConflict = 455,
        ERR_ConWithValCon = 456,
        ERR_NoStdLib = 518,
        ERR_DuplicateAttribute = 579,
        ERR_InvalidAttributeArgument = 591,
        ERR_InvalidNamedArgument = 617,
        ERR_DeprecatedSymbolStr = 619,
        ERR_ArrayInitInBadPlace = 623,
        ERR_MissingStructOffset = 625,
        ERR_StructOffsetOnBadStruct = 636,
        ERR_StructOffsetOnBadField = 637,
        ERR_DuplicateNamedAttributeArgument = 643,
        WRN_UnassignedInternalField = 649,
        ERR_LiteralDoubleCast = 664,
        WRN_CoClassWithoutComImport = 684,
        ERR_AssemblyNameOnNonModule = 734,
        ERR_VariableUsedBeforeDeclaration = 841,
        ERR_ArrayInitializerIncorrectLength = 847,
        ERR_BadEmbeddedStmt = 1023,
        ERR_IncrementLvalueExpected = 1059,
        ERR_NoSuchMemberOrExtension = 1061,
        ERR_BadArgCount = 1501,
        ERR_BadArgTypes = 1502,
        ERR_BadArgType = 1503,
        ERR_ResourceNotUnique = 1508,
        ERR_CantRefResource = 1509,
        ERR_RefLvalueExpected = 1510,
        ERR_BaseInStaticMeth = 1511,
        ERR_InvalidExprTerm = 1525,
        ERR_NoVoidHere = 1547,
        ERR_OutputNeedsName = 1562,
        ERR_CantHaveWin32ResAndIcon = 1565,
        ERR_ALinkCloseFailed = 1576,
        ERR_ALinkFailed = 1577,
        ERR_ForEachMissingMember = 1579,
        ERR_AssgReadonlyLocal = 1604,
        ERR_ReturnNotLValue = 1612,
        ERR_BadArgExtraRef = 1615,
        ERR_BadCompatMode = 1617,
        ERR_BadArgRef = 1620,
        FTL_StackOverflow = 1647,
        ERR_AssgReadonlyLocalCause = 1656,
        ERR_BadPlatformType = 1672,
        ERR_NoConvToIDisp = 1674,
        ERR_BadExternIdentifier = 1679,
        ERR_GlobalExternAlias = 1681,
        ERR_ConditionalOnNonAttributeClass = 1689,
        WRN_UseSwitchInsteadOfAttribute = 1699,
        ERR_DoNotUseFixedBufferAttr = 1716,
        ERR_InvalidDefaultCharSetValue = 1724,
        ERR_BadCtorArgCount = 1729,
        ERR_BadWarningLevel = 1900,
        ERR_NonInvocableMemberCalled = 1955,
        ERR_FileNotFound = 2001,
        WRN_FileAlreadyIncluded = 2002,
        ERR_SwitchNeedsString = 2005,
        ERR_BadSwitch = 2007,
        ERR_OpenResponseFile = 2011,
        ERR_BadBaseNumber = 2013,
        ERR_BadTargetType = 2019,
        ERR_InvalidFileAlignment = 2024,
        ERR_CantIncludeDirectory = 2030,
        ERR_CompileCancelled = 2032,
        WRN_CLS_NotOnModules = 3012,
        WRN_CLS_ModuleMissingCLS = 3013,
        WRN_CLS_NotOnModules2 = 3017,
    }

    internal class CSCErrorInfoManager
    {
        static readonly Dictionary<CSCERRID, int> warningLevels = new Dictionary<CSCERRID, int>
        {
            { CSCERRID.WRN_UnreferencedEvent, 3 }, { CSCERRID.WRN_UnreferencedField, 3 },
            { CSCERRID.WRN_UnreferencedFieldAssg, 3 }, { CSCERRID.WRN_UnassignedInternalField, 4 },
            { CSCERRID.WRN_UnreachableCode, 2 }, { CSCERRID.WRN_UnreferencedLabel, 2 },
        };

        internal int GetErrorNumber(CSCERRID id) { return id == CSCERRID.Invalid ? -1 : (int)id; }

        // Error texts are kept in CResources under the error's number.
        internal ResNo GetResourceNumber(CSCERRID id) { return (ResNo)(int)id; }

        internal ERRORKIND GetKind(CSCERRID id)
        {
            string name = id.ToString();
            return name.StartsWith("FTL_") ? ERRORKIND.FATAL : name.StartsWith("WRN_") ? ERRORKIND.WARNING : ERRORKIND.ERROR;
        }

        // 1 unless listed; errors have level 0.
        internal int GetWarningLevel(CSCERRID id)
        {
            int level;
            return GetKind(id) != ERRORKIND.WARNING ? 0 : warningLevels.TryGetValue(id, out level) ? level : 1;
        }
    }
}
