/*
 * Looks up window captions and labels from the WindowStrings resources embedded in this assembly,
 * picking the language from the thread's current UI culture. Each named property passes its own
 * name as the key to Get. Get reads the string again on every access, so text read after a culture
 * change follows the new culture.
 */
using System.Resources;

namespace SwDxfExport.UI
{
    public static class WindowText
    {
        /// <summary>
        /// One manager is shared by the whole window. The base name must match the embedded
        /// resources' namespace-qualified name, or the first lookup throws
        /// MissingManifestResourceException.
        /// </summary>
        private static readonly ResourceManager Strings = new ResourceManager(
            "SwDxfExport.UI.WindowStrings",
            typeof(WindowText).Assembly);

        /// <summary>
        /// Returns the string for the current UI culture and falls back to the neutral resources
        /// when that culture has no entry. A key missing everywhere yields null rather than an
        /// exception.
        /// </summary>
        public static string Get(string key)
        {
            return Strings.GetString(key);
        }

        /// <summary>
        /// Each property below re-reads its resource on every access instead of caching it, and
        /// uses the property's own name as the key, so renaming a property means renaming the
        /// resource entry too.
        /// </summary>
        public static string DocumentLabel => Get("DocumentLabel");
        public static string ConfigurationLabel => Get("ConfigurationLabel");
        public static string RescanRequired => Get("RescanRequired");
        public static string SelectedCount => Get("SelectedCount");
        public static string VisibleCount => Get("VisibleCount");
        public static string Scan => Get("Scan");
        public static string Cancel => Get("Cancel");
        public static string License => Get("License");
        public static string LicenseMachine => Get("LicenseMachine");
        public static string LicenseCopy => Get("LicenseCopy");
        public static string LicenseImport => Get("LicenseImport");
        public static string LicenseClose => Get("LicenseClose");
        public static string LicenseReadError => Get("LicenseReadError");
        public static string LicenseMachineUnavailable => Get("LicenseMachineUnavailable");
        public static string LicenseCopied => Get("LicenseCopied");
        public static string LicenseCopyError => Get("LicenseCopyError");
        public static string LicenseInvalid => Get("LicenseInvalid");
        public static string LicenseImported => Get("LicenseImported");
        public static string Support => Get("Support");
        public static string LicenseBuy => Get("LicenseBuy");
        public static string About => Get("About");
        public static string OpenLogFolder => Get("OpenLogFolder");
        public static string Settings => Get("Settings");
        public static string AutoOpenReport => Get("AutoOpenReport");
        public static string NameConflictTitle => Get("NameConflictTitle");
        public static string ApplyToAll => Get("ApplyToAll");
        public static string SkipConflict => Get("SkipConflict");
        public static string ErrorsOnly => Get("ErrorsOnly");
        public static string OpenDestination => Get("OpenDestination");
        public static string SaveReport => Get("SaveReport");
        public static string ReportDetails => Get("ReportDetails");
        public static string Report => Get("Report");
        public static string AssemblyTree => Get("AssemblyTree");
        public static string Destination => Get("Destination");
        public static string Browse => Get("Browse");
        public static string BendLines => Get("BendLines");
        public static string Export => Get("Export");
        public static string Search => Get("Search");
        public static string Material => Get("Material");
        public static string Thickness => Get("Thickness");
        public static string SelectVisible => Get("SelectVisible");
        public static string ClearVisible => Get("ClearVisible");
        public static string Mark => Get("Mark");
        public static string Designation => Get("Designation");
        public static string BodyName => Get("BodyName");
        public static string Quantity => Get("Quantity");
        public static string FileName => Get("FileName");
        public static string RowStatus => Get("RowStatus");
        public static string Positions => Get("Positions");
        public static string ResetSettings => Get("ResetSettings");
        public static string SaveSettings => Get("SaveSettings");
        public static string FileNameSeparatorLabel => Get("FileNameSeparatorLabel");
        public static string FileNameSeparatorHint => Get("FileNameSeparatorHint");
        public static string TemplateLabel => Get("TemplateLabel");
        public static string TemplateHint => Get("TemplateHint");
        public static string AvailableFields => Get("AvailableFields");
        public static string AddField => Get("AddField");
        public static string PartOrder => Get("PartOrder");
        public static string MoveUp => Get("MoveUp");
        public static string MoveDown => Get("MoveDown");
        public static string RemovePart => Get("RemovePart");
        /// <summary>
        /// To add a caption, add a property here and a matching entry in the neutral resources;
        /// fallback covers any culture that lacks the entry.
        /// </summary>
        public static string ShowThumbnails => Get("ShowThumbnails");
        public static string PartThumbnailTitle => Get("PartThumbnailTitle");
        public static string DxfThumbnailTitle => Get("DxfThumbnailTitle");
        public static string PreviewTitle => Get("PreviewTitle");
    }
}
