// Stand-in for SolidWorks.Interop.sldworks: only the interfaces and members this project calls.
namespace SolidWorks.Interop.sldworks
{
    public delegate int DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler();
    public delegate int DSldWorksEvents_FileCloseNotifyEventHandler(string FileName, int reason);
    public delegate int DPartDocEvents_ActiveConfigChangePostNotifyEventHandler();
    public delegate int DAssemblyDocEvents_ActiveConfigChangePostNotifyEventHandler();

    public interface DSldWorksEvents_Event
    {
        event DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler ActiveModelDocChangeNotify;
        event DSldWorksEvents_FileCloseNotifyEventHandler FileCloseNotify;
    }

    public interface DPartDocEvents_Event
    {
        event DPartDocEvents_ActiveConfigChangePostNotifyEventHandler ActiveConfigChangePostNotify;
    }

    public interface DAssemblyDocEvents_Event
    {
        event DAssemblyDocEvents_ActiveConfigChangePostNotifyEventHandler ActiveConfigChangePostNotify;
    }

    public interface ISldWorks
    {
        ModelDoc2? IActiveDoc2 { get; }
        ModelDoc2? OpenDoc6(string FileName, int Type, int Options, string Configuration, ref int Errors, ref int Warnings);
        object? ActivateDoc3(string Name, bool UseUserPreferences, int Option, ref int Errors);
        object? GetOpenDocumentByName(string DocumentName);
        void CloseDoc(string Name);
        string GetCurrentWorkingDirectory();
        bool SetCurrentWorkingDirectory(string CurrentWorkingDirectory);
        string GetUserPreferenceStringListValue(int UserPreference);
        void SetUserPreferenceStringListValue(int UserPreference, string Value);
        int GetUserPreferenceIntegerValue(int UserPreferenceValue);
        bool SetUserPreferenceIntegerValue(int UserPreferenceValue, int Value);
        bool GetUserPreferenceToggle(int UserPreferenceToggle);
        void SetUserPreferenceToggle(int UserPreferenceValue, bool OnFlag);
        int IsSame(object Object1, object Object2);
        bool GetPreviewBitmapFile(string DocumentPath, string? ConfigName, string BitMapFile);
        bool SetAddinCallbackInfo2(int ModuleHandle, object AddinCallbacks, int Cookie);
        ICommandManager GetCommandManager(int Cookie);
    }

    public interface ModelDoc2
    {
        string GetTitle();
        string GetPathName();
        int GetType();
        /// <summary>
        /// In SOLIDWORKS, ConfigurationManager, Extension and FeatureManager return their own
        /// interface types; this stub declares them as object, so callers must cast.
        /// </summary>
        object ConfigurationManager { get; }
        object Extension { get; }
        object SelectionManager { get; }
        object FeatureManager { get; }
        int LengthUnit { get; set; }
        object? FirstFeature();
        bool GetSaveFlag();
        bool ShowConfiguration2(string ConfigurationName);
        void ClearSelection2(bool All);
        bool EditRebuild3();
    }

    public interface PartDoc
    {
        object GetBodies2(int BodyType, bool BVisibleOnly);
        string GetMaterialPropertyName2(string ConfigName, out string Database);
        object? FeatureByName(string? Name);
        bool ExportToDWG2(string FilePath, string ModelName, int Action, bool ExportToSingleFile, object? Alignment,
            bool IsXDirFlipped, bool IsYDirFlipped, int SheetMetalOptions, object? Views);
    }

    public interface AssemblyDoc
    {
        int GetComponentCount(bool TopLevelOnly);
    }

    public interface ConfigurationManager
    {
        object? ActiveConfiguration { get; }
    }

    public interface Configuration
    {
        string Name { get; }
        object? GetRootComponent3(bool Resolve);
    }

    public interface Component2
    {
        string Name2 { get; }
        string? ReferencedConfiguration { get; }
        bool IsVirtual { get; }
        int GetSuppression2();
        int SetSuppression2(int State);
        string? GetPathName();
        object? GetModelDoc2();
        bool IsHidden(bool ConsiderSuppressed);
        object? GetChildren();
        object? GetBodies3(int BodyType, out object BodiesInfo);
        object? FirstFeature();
        object? GetCorresponding(object Entity);
    }

    public interface Body2
    {
        string Name { get; }
        object? GetFeatures();
        bool IsSheetMetal();
        bool Select2(bool Append, object? Data);
    }

    public interface IFeature
    {
        string Name { get; }
    }

    public interface Feature : IFeature
    {
        string GetTypeName2();
        object? GetDefinition();
        object? GetFirstSubFeature();
        object? GetNextSubFeature();
        object? GetNextFeature();
        int GetErrorCode2(out bool IsWarning);
        bool Select2(bool Append, int Mark);
    }

    public interface SheetMetalFeatureData
    {
        double Thickness { get; }
        int GetOverrideDefaultParameter2(int Param, out bool Override);
    }

    public interface FlatPatternFeatureData
    {
        object? FixedFace2 { get; }
        bool AccessSelections(object TopDoc, object? Component);
        void ReleaseSelectionAccess();
    }

    public interface Face2
    {
        object? GetBody();
    }

    public interface Edge
    {
        object? GetBody();
    }

    public interface Vertex
    {
        object? GetEdges();
    }

    public interface ModelDocExtension
    {
        CustomPropertyManager? get_CustomPropertyManager(string ConfigName);
        object? GetTemplateSheetMetal();
        bool SaveAs3(string Name, int Version, int Options, object? ExportData, object? AdvancedSaveAsOptions,
            ref int Errors, ref int Warnings);
        object? GetPersistReference3(object Dispatch);
        int IsSamePersistentID(object? PersistId1, object? PersistId2);
    }

    public interface CustomPropertyManager
    {
        object? GetNames();
        int Get6(string FieldName, bool UseCached, out string ValOut, out string ResolvedValOut,
            out bool WasResolved, out bool LinkToProperty);
    }

    public interface SelectionMgr
    {
        int SuspendSelectionList();
        void ResumeSelectionList2(bool Reselect);
        int GetSelectedObjectCount2(int Mark);
    }

    public interface FeatureManager
    {
        Feature? InsertDeleteBody2(bool KeepBodies);
    }

    public interface ICommandManager
    {
        ICommandGroup? CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position,
            bool IgnorePreviousVersion, ref int Errors);
        int RemoveCommandGroup2(int UserID, bool RuntimeOnly);
    }

    public interface ICommandGroup
    {
        bool HasMenu { get; set; }
        bool HasToolbar { get; set; }
        object? MainIconList { get; set; }
        object? IconList { get; set; }
        int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex,
            string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption);
        bool Activate();
    }
}
