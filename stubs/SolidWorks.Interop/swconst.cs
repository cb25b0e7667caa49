// Stand-in for SolidWorks.Interop.swconst: only the enum constants this project uses, numbered by the stand-in.
namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e { swDocNONE = 0, swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3 }

    public enum swComponentSuppressionState_e
    {
        swComponentSuppressed = 0,
        swComponentLightweight = 1,
        swComponentFullyResolved = 2,
        swComponentResolved = 3,
        swComponentFullyLightweight = 4,
        swComponentInternalIdMismatch = 5
    }

    public enum swBodyType_e { swSolidBody = 0, swSheetBody = 1 }

    public enum swSheetMetalParameter_e { swSheetMetalParameterThickness = 1 }

    public enum swSheetMetalError_e { swSheetMetalNoError = 0, swSheetMetalUnknownError = 1 }

    public enum swObjectEquality { swObjectNotSame = 0, swObjectSame = 1, swObjectUnsupported = 2 }

    public enum swFeatureError_e { swFeatureErrorNone = 0, swFeatureErrorFlatPattern = 1 }

    public enum swCustomInfoGetResult_e
    {
        swCustomInfoGetResult_NotPresent = 0,
        swCustomInfoGetResult_CachedValue = 1,
        swCustomInfoGetResult_ResolvedValue = 2
    }

    public enum swLengthUnit_e { swMM = 0, swCM = 1, swMETER = 2, swINCHES = 3 }

    public enum swSaveAsVersion_e { swSaveAsCurrentVersion = 0 }

    [System.Flags]
    public enum swSaveAsOptions_e
    {
        swSaveAsOptions_Silent = 1,
        swSaveAsOptions_Copy = 2,
        swSaveAsOptions_AvoidRebuildOnSave = 4
    }

    public enum swRebuildOnActivation_e { swUserDecision = 0, swDontRebuildActiveDoc = 1, swRebuildActiveDoc = 2 }

    public enum swUserPreferenceStringListValue_e { swDxfMappingFiles = 1 }

    public enum swUserPreferenceIntegerValue_e { swDxfMappingFileIndex = 1 }

    public enum swUserPreferenceToggle_e
    {
        swExportBendLinesAndPointsToDXF = 1,
        swExportFlatPatternViewGeometry = 2
    }

    public enum swExportToDWG_e { swExportToDWG_ExportSheetMetal = 1 }

    public enum swCommandItemType_e { swMenuItem = 1, swToolbarItem = 2 }

    public enum swRemoveCommandGroupErrors
    {
        swRemoveCommandGroup_Success = 0,
        swRemoveCommandGroup_Failed = 1
    }
}
