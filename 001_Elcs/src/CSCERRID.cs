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
        ERR_OutputWriteFailed = 16,
        ERR_MultipleEntryPoints = 17,
        ERR_CantGetCORSystemDir = 18,
        WRN_InvalidMainSig = 28,
        WRN_UnreferencedEvent = 67,
        WRN_UnreferencedField = 169,
        WRN_MainCantBeGeneric = 402,
        WRN_UnreferencedFieldAssg = 414,
        ERR_CircularConstraint = 454,
        ERR_BaseConstraintConflict = 455,
        ERR_ConWithValCon = 456,
        ERR_NoStdLib = 518,
        ERR_DuplicateAttribute = 579,
        ERR_InvalidAttributeArgument = 591,
        ERR_InvalidNamedArgument = 617,
        ERR_DeprecatedSymbolStr = 619,
        ERR_MissingStructOffset = 625,
        ERR_StructOffsetOnBadStruct = 636,
        ERR_StructOffsetOnBadField = 637,
        ERR_DuplicateNamedAttributeArgument = 643,
        WRN_UnassignedInternalField = 649,
        WRN_CoClassWithoutComImport = 684,
        ERR_AssemblyNameOnNonModule = 734,
        ERR_ResourceNotUnique = 1508,
        ERR_CantRefResource = 1509,
        ERR_MainClassNotFound = 1555,
        ERR_MainClassNotClass = 1556,
        ERR_NoMainInClass = 1558,
        ERR_OutputNeedsName = 1562,
        ERR_CantHaveWin32ResAndIcon = 1565,
        ERR_ALinkCloseFailed = 1576,
        ERR_ALinkFailed = 1577,
        ERR_BadCompatMode = 1617,
        FTL_StackOverflow = 1647,
        ERR_BadPlatformType = 1672,
        ERR_BadExternIdentifier = 1679,
        ERR_GlobalExternAlias = 1681,
        ERR_ConditionalOnNonAttributeClass = 1689,
        WRN_UseSwitchInsteadOfAttribute = 1699,
        ERR_DoNotUseFixedBufferAttr = 1716,
        ERR_InvalidDefaultCharSetValue = 1724,
        ERR_BadWarningLevel = 1900,
        ERR_FileNotFound = 2001,
        WRN_FileAlreadyIncluded = 2002,
        ERR_SwitchNeedsString = 2005,
        ERR_BadSwitch = 2007,
        ERR_OpenResponseFile = 2011,
        ERR_BadBaseNumber = 2013,
        ERR_NoMainOnDLL = 2017,
        ERR_BadTargetType = 2019,
        ERR_InvalidFileAlignment = 2024,
        ERR_CantIncludeDirectory = 2030,
        ERR_CompileCancelled = 2032,
        WRN_CLS_NotOnModules = 3012,
        WRN_CLS_ModuleMissingCLS = 3013,
        WRN_CLS_NotOnModules2 = 3017,
        ERR_NoEntryPoint = 5001,
    }

    internal class CSCErrorInfoManager
    {
        static readonly Dictionary<CSCERRID, int> warningLevels = new Dictionary<CSCERRID, int>
        {
            { CSCERRID.WRN_UnreferencedEvent, 3 }, { CSCERRID.WRN_UnreferencedField, 3 },
            { CSCERRID.WRN_UnreferencedFieldAssg, 3 }, { CSCERRID.WRN_UnassignedInternalField, 4 },
            { CSCERRID.WRN_InvalidMainSig, 4 }, { CSCERRID.WRN_MainCantBeGeneric, 4 },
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
