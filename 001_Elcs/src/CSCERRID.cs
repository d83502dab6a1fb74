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
        WRN_UnreferencedEvent = 67,
        WRN_LowercaseEllSuffix = 78,
        ERR_NamespaceUnexpected = 116,
        ERR_ConstValueRequired = 145,
        WRN_UnreferencedField = 169,
        ERR_PartialMisplaced = 267,
        ERR_ArraySizeInDeclaration = 270,
        WRN_UnreferencedFieldAssg = 414,
        ERR_ExternAfterElements = 439,
        ERR_CircularConstraint = 454,
        ERR_BaseConstraintConflict = 455,
        ERR_ConWithValCon = 456,
        ERR_NoStdLib = 518,
        ERR_DuplicateAttribute = 579,
        ERR_InvalidAttributeArgument = 591,
        ERR_FloatOverflow = 594,
        ERR_InvalidNamedArgument = 617,
        ERR_DeprecatedSymbolStr = 619,
        ERR_MissingStructOffset = 625,
        ERR_StructOffsetOnBadStruct = 636,
        ERR_StructOffsetOnBadField = 637,
        ERR_DuplicateNamedAttributeArgument = 643,
        WRN_UnassignedInternalField = 649,
        WRN_CoClassWithoutComImport = 684,
        ERR_AssemblyNameOnNonModule = 734,
        ERR_ExpectedSelectOrGroup = 742,
        ERR_IdentifierExpected = 1001,
        ERR_SemicolonExpected = 1002,
        ERR_SyntaxError = 1003,
        ERR_DuplicateModifier = 1004,
        ERR_DuplicateAccessor = 1007,
        ERR_IllegalEscape = 1009,
        ERR_NewlineInConst = 1010,
        ERR_EmptyCharConst = 1011,
        ERR_TooManyCharsInConst = 1012,
        ERR_InvalidNumber = 1013,
        ERR_GetOrSetExpected = 1014,
        ERR_TooManyCatches = 1017,
        ERR_ThisOrBaseExpected = 1018,
        ERR_IntOverflow = 1021,
        ERR_EOFExpected = 1022,
        ERR_BadEmbeddedStmt = 1023,
        ERR_PPDirectiveExpected = 1024,
        ERR_EndOfPPLineExpected = 1025,
        ERR_CloseParenExpected = 1026,
        ERR_EndifDirectiveExpected = 1027,
        ERR_UnexpectedDirective = 1028,
        ERR_ErrorDirective = 1029,
        WRN_WarningDirective = 1030,
        ERR_TypeExpected = 1031,
        ERR_PPDefFollowsToken = 1032,
        ERR_OpenEndedComment = 1035,
        ERR_OvlOperatorExpected = 1037,
        ERR_EndRegionDirectiveExpected = 1038,
        ERR_UnterminatedStringLit = 1039,
        ERR_BadDirectivePlacement = 1040,
        ERR_IdentifierExpectedKW = 1041,
        ERR_SemiOrLBraceExpected = 1043,
        ERR_AddOrRemoveExpected = 1055,
        ERR_UnexpectedCharacter = 1056,
        ERR_ResourceNotUnique = 1508,
        ERR_CantRefResource = 1509,
        ERR_RbraceExpected = 1513,
        ERR_LbraceExpected = 1514,
        ERR_InvalidPreprocExpr = 1517,
        ERR_BadTokenInType = 1518,
        ERR_InvalidMemberDecl = 1519,
        ERR_MemberNeedsType = 1520,
        ERR_ExpectedEndTry = 1524,
        ERR_InvalidExprTerm = 1525,
        ERR_BadNewExpr = 1526,
        ERR_UsingAfterElements = 1529,
        ERR_NoVoidParameter = 1536,
        ERR_NoVoidHere = 1547,
        ERR_BadArraySyntax = 1552,
        ERR_OutputNeedsName = 1562,
        ERR_CantHaveWin32ResAndIcon = 1565,
        ERR_ALinkCloseFailed = 1576,
        ERR_ALinkFailed = 1577,
        ERR_UnexpectedSemicolon = 1597,
        ERR_BadCompatMode = 1617,
        WRN_IllegalPragma = 1633,
        WRN_IllegalPPWarning = 1634,
        ERR_ExpectedVerbatimLiteral = 1646,
        FTL_StackOverflow = 1647,
        ERR_BadPlatformType = 1672,
        ERR_BadExternIdentifier = 1679,
        ERR_GlobalExternAlias = 1681,
        ERR_ConditionalOnNonAttributeClass = 1689,
        WRN_UseSwitchInsteadOfAttribute = 1699,
        ERR_DoNotUseFixedBufferAttr = 1716,
        ERR_InvalidDefaultCharSetValue = 1724,
        ERR_GlobalAttributesNotFirst = 1730,
        ERR_BadWarningLevel = 1900,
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
            { CSCERRID.WRN_LowercaseEllSuffix, 4 },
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
