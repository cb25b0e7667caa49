// Stand-in for a SOLIDWORKS part or assembly document open in the stand-in application.
/*
 * A document holds its configurations, document-level custom properties, selection, length unit
 * and unsaved-changes flag. It also serves as its own configuration manager, extension, selection
 * manager and feature manager. A copy made by opening a saved file gets its own configurations,
 * bodies and features, so changes to the copy leave the source untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.StandIn
{
    public abstract class StandInDocument : ModelDoc2, ConfigurationManager, ModelDocExtension, SelectionMgr, FeatureManager
    {
        private readonly List<object> selection = new List<object>();
        private List<object>? suspendedSelection;
        private StandInConfiguration? activeConfiguration;

        internal StandInDocument(StandInApplication application, string path)
        {
            Application = application;
            Path = path;
        }

        internal StandInApplication Application { get; }
        public string Path { get; }
        public List<StandInConfiguration> Configurations { get; } = new List<StandInConfiguration>();
        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();
        /// <summary>Unsaved changes: the export then saves a copy of the open document instead of copying its file.</summary>
        public bool Dirty { get; set; }
        /// <summary>Bytes written by GetPreviewBitmapFile; null means the document has no preview.</summary>
        public byte[]? Preview { get; set; }
        public int LengthUnit { get; set; } = (int)swLengthUnit_e.swMETER;
        internal IReadOnlyList<object> Selection => selection;
        public StandInConfiguration? ActiveStandInConfiguration => activeConfiguration;

        public StandInConfiguration AddConfiguration(string name, string? material = null)
        {
            var configuration = new StandInConfiguration(this, name, material);
            Configurations.Add(configuration);
            activeConfiguration ??= configuration;
            return configuration;
        }

        public string GetTitle() => System.IO.Path.GetFileName(Path);
        public string GetPathName() => Path;
        public new abstract int GetType();
        public object ConfigurationManager => this;
        public object Extension => this;
        public object SelectionManager => this;
        public object FeatureManager => this;
        public object? ActiveConfiguration => activeConfiguration;
        public object? FirstFeature() => activeConfiguration?.Features.FirstOrDefault();
        public bool GetSaveFlag() => Dirty;
        public void ClearSelection2(bool All) => selection.Clear();
        /// <summary>
        /// Rebuilds nothing and always reports success.
        /// </summary>
        public bool EditRebuild3() => true;

        public bool ShowConfiguration2(string ConfigurationName)
        {
            var configuration = Configurations.FirstOrDefault(item => item.Name == ConfigurationName);
            if (configuration is null) return false;
            if (!ReferenceEquals(configuration, activeConfiguration))
            {
                activeConfiguration = configuration;
                RaiseConfigurationChanged();
            }
            return true;
        }

        public CustomPropertyManager? get_CustomPropertyManager(string ConfigName)
        {
            if (ConfigName.Length == 0) return new StandInProperties(Properties);
            var configuration = Configurations.FirstOrDefault(item => item.Name == ConfigName);
            return configuration is null ? null : new StandInProperties(configuration.Properties);
        }

        public object? GetTemplateSheetMetal() => null;

        /// <summary>Saves a copy: a stand-in file at the new path that opens as a copy of this document.</summary>
        public bool SaveAs3(string Name, int Version, int Options, object? ExportData, object? AdvancedSaveAsOptions,
            ref int Errors, ref int Warnings)
        {
            Warnings = 0;
            Errors = (Options & (int)swSaveAsOptions_e.swSaveAsOptions_Copy) == 0 ? 1 : 0;
            if (Errors == 0) File.WriteAllLines(Name, new[] { StandInApplication.FileMarker, Path });
            return Errors == 0;
        }

        /// <summary>
        /// This gives an identifier only for bodies and null for any other object, whereas
        /// SOLIDWORKS gives persistent references for features, faces and other entities too.
        /// </summary>
        public object? GetPersistReference3(object Dispatch) => (Dispatch as StandInBody)?.Id.ToByteArray();

        public int IsSamePersistentID(object? PersistId1, object? PersistId2) =>
            (int)(PersistId1 is byte[] first && PersistId2 is byte[] second && first.SequenceEqual(second)
                ? swObjectEquality.swObjectSame
                : swObjectEquality.swObjectNotSame);

        public int SuspendSelectionList()
        {
            suspendedSelection = selection.ToList();
            selection.Clear();
            return suspendedSelection.Count;
        }

        public void ResumeSelectionList2(bool Reselect)
        {
            if (suspendedSelection is null) return;
            selection.Clear();
            if (Reselect) selection.AddRange(suspendedSelection);
            suspendedSelection = null;
        }

        public int GetSelectedObjectCount2(int Mark) => selection.Count;

        /// <summary>Keeps the selected bodies of the active configuration and deletes the others.</summary>
        public Feature? InsertDeleteBody2(bool KeepBodies)
        {
            var selected = selection.OfType<StandInBody>().ToList();
            if (activeConfiguration is null || selected.Count == 0) return null;
            activeConfiguration.Bodies.RemoveAll(body => selected.Contains(body) != KeepBodies);
            var feature = new StandInFeature(activeConfiguration, "Удалить/сохранить тело" + activeConfiguration.Features.Count, "BodyDelete", null);
            activeConfiguration.Features.Add(feature);
            return feature;
        }

        internal void Select(object item, bool append)
        {
            if (!append) selection.Clear();
            selection.Add(item);
        }

        internal StandInDocument CopyTo(string path)
        {
            var copy = CreateEmpty(path);
            foreach (var pair in Properties) copy.Properties[pair.Key] = pair.Value;
            foreach (var configuration in Configurations)
            {
                var cloned = configuration.CopyTo(copy);
                copy.Configurations.Add(cloned);
                if (ReferenceEquals(configuration, activeConfiguration)) copy.activeConfiguration = cloned;
            }
            return copy;
        }

        protected abstract StandInDocument CreateEmpty(string path);

        protected abstract void RaiseConfigurationChanged();
    }

    public sealed class StandInPart : StandInDocument, PartDoc, DPartDocEvents_Event
    {
        internal StandInPart(StandInApplication application, string path) : base(application, path)
        {
        }

        public event DPartDocEvents_ActiveConfigChangePostNotifyEventHandler? ActiveConfigChangePostNotify;

        public override int GetType() => (int)swDocumentTypes_e.swDocPART;

        /// <summary>
        /// BodyType and BVisibleOnly are ignored, so every body of the active configuration is
        /// returned, while SOLIDWORKS filters by type and visibility.
        /// </summary>
        public object GetBodies2(int BodyType, bool BVisibleOnly) =>
            (ActiveStandInConfiguration?.Bodies ?? new List<StandInBody>()).Cast<object>().ToArray();

        public string GetMaterialPropertyName2(string ConfigName, out string Database)
        {
            Database = "";
            return Configurations.FirstOrDefault(item => item.Name == ConfigName)?.Material ?? "";
        }

        public object? FeatureByName(string? Name) => ActiveStandInConfiguration?.Features.FirstOrDefault(item => item.Name == Name);

        /// <summary>
        /// Writes the flat pattern of the one selected flat-pattern feature as DXF. Option bit 1
        /// exports the geometry and bit 4 the bend lines, which go to the layer that the selected
        /// DXF mapping file names for bend lines ("0" without a map).
        /// </summary>
        public bool ExportToDWG2(string FilePath, string ModelName, int Action, bool ExportToSingleFile, object? Alignment,
            bool IsXDirFlipped, bool IsYDirFlipped, int SheetMetalOptions, object? Views)
        {
            // Alignment, the two flip flags, Views and ExportToSingleFile are ignored, so the
            // pattern is never reoriented as SOLIDWORKS does with them. Only the sheet-metal
            // action is handled.
            if (Action != (int)swExportToDWG_e.swExportToDWG_ExportSheetMetal || Selection.Count != 1
                || !(Selection[0] is StandInFeature { TypeName: "FlatPattern", Body: { } body })
                || !ActiveStandInConfiguration!.Bodies.Contains(body))
                return false;
            var scale = LengthUnit == (int)swLengthUnit_e.swMM ? 1d : 0.001d;
            StandInDxf.Write(FilePath, body, (SheetMetalOptions & 1) != 0, (SheetMetalOptions & 4) != 0, BendLayer(), scale);
            return true;
        }

        protected override StandInDocument CreateEmpty(string path) => new StandInPart(Application, path);

        protected override void RaiseConfigurationChanged() => ActiveConfigChangePostNotify?.Invoke();

        private string BendLayer()
        {
            var maps = Application.GetUserPreferenceStringListValue((int)swUserPreferenceStringListValue_e.swDxfMappingFiles)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var index = Application.GetUserPreferenceIntegerValue((int)swUserPreferenceIntegerValue_e.swDxfMappingFileIndex);
            if (index < 0 || index >= maps.Length || !File.Exists(maps[index])) return "0";
            var line = File.ReadAllLines(maps[index]).FirstOrDefault(text => text.StartsWith("Bend lines", StringComparison.Ordinal));
            return line is null ? "0" : line.Substring(line.LastIndexOf(',') + 1).Trim();
        }
    }

    public sealed class StandInAssembly : StandInDocument, AssemblyDoc, DAssemblyDocEvents_Event
    {
        internal StandInAssembly(StandInApplication application, string path) : base(application, path)
        {
        }

        public event DAssemblyDocEvents_ActiveConfigChangePostNotifyEventHandler? ActiveConfigChangePostNotify;

        public override int GetType() => (int)swDocumentTypes_e.swDocASSEMBLY;

        public int GetComponentCount(bool TopLevelOnly) => Count(ActiveStandInConfiguration, TopLevelOnly);

        protected override StandInDocument CreateEmpty(string path) => new StandInAssembly(Application, path);

        protected override void RaiseConfigurationChanged() => ActiveConfigChangePostNotify?.Invoke();

        private static int Count(StandInConfiguration? configuration, bool topLevelOnly) =>
            configuration?.Components.Sum(component => 1 + (topLevelOnly ? 0
                : Count(component.Document?.Configurations.FirstOrDefault(item => item.Name == component.ReferencedConfiguration), false))) ?? 0;
    }
}
