/*
 * Switches the session-wide DXF export preferences the flat-pattern export depends on, pushing an
 * undo action for each change. When bend lines are requested, a temporary mapping file in the work
 * folder sends both bend-line directions to the BEND layer and becomes the selected map, and
 * bend-line export is turned on. Each setter writes only when the value differs, reads it back and
 * throws if SOLIDWORKS kept another value.
 */
namespace SwDxfExport.SwAdapter2024;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

public sealed partial class SolidWorksAdapter
{
    private void ApplyDxfPreferences(bool bends, string tempFolder, Stack<Action> cleanup)
    {
        if (bends)
        {
            var originalFiles = application.GetUserPreferenceStringListValue(
                (int)swUserPreferenceStringListValue_e.swDxfMappingFiles);
            var originalIndex = application.GetUserPreferenceIntegerValue(
                (int)swUserPreferenceIntegerValue_e.swDxfMappingFileIndex);
            var mapPath = Path.Combine(tempFolder, "bend-map");
            File.WriteAllText(mapPath, string.Join("\r\n",
                new[] { "[Version]", "SW990001", "", "[Layers]",
                    "0 = 0, 0", $"{BendLayerName} = -2, 5", "",
                    "[Entities]",
                    $"Bend lines - up direction [31] = 0, 5, {BendLayerName}",
                    $"Bend lines - down direction [32] = 0, 5, {BendLayerName}",
                    "", "[Colors]", "" }),
                System.Text.Encoding.ASCII);
            // The index restore is pushed before the file-list restore, so on unwinding the
            // original list returns first and the original index second.
            cleanup.Push(() => SetDxfMappingIndex(originalIndex));
            cleanup.Push(() => SetDxfMappingFiles((int)swUserPreferenceStringListValue_e.swDxfMappingFiles, originalFiles));
            SetDxfMappingFiles((int)swUserPreferenceStringListValue_e.swDxfMappingFiles, mapPath);
            // Index 0 selects the first entry of the list, which now holds only mapPath.
            SetDxfMappingIndex(0);
            SetDxfToggle(swUserPreferenceToggle_e.swExportBendLinesAndPointsToDXF, true, cleanup);
        }

        // This toggle follows bends both ways: on when bend lines are requested, off when they are
        // not.
        SetDxfToggle(swUserPreferenceToggle_e.swExportFlatPatternViewGeometry, bends, cleanup);
    }

    /// <summary>
    /// Pushes no undo action when the preference already has the requested value.
    /// </summary>
    private void SetDxfToggle(
        swUserPreferenceToggle_e preference,
        bool value,
        Stack<Action> cleanup)
    {
        var id = (int)preference;
        var original = application.GetUserPreferenceToggle(id);
        if (original == value) return;
        cleanup.Push(() => WriteDxfToggle(id, original));
        WriteDxfToggle(id, value);
    }

    /// <summary>
    /// Compares normalised lists, so line-ending or trailing-newline differences cause neither a
    /// needless write nor a false mismatch. For example, "a\r\nb\r\n" and "a\nb" compare equal.
    /// </summary>
    private void SetDxfMappingFiles(int preference, string value)
    {
        value ??= "";
        if (NormalizeMapList(application.GetUserPreferenceStringListValue(preference))
            == NormalizeMapList(value))
            return;
        application.SetUserPreferenceStringListValue(preference, value);
        var actual = NormalizeMapList(application.GetUserPreferenceStringListValue(preference));
        EnsureDxfPreference(actual == NormalizeMapList(value),
            nameof(swUserPreferenceStringListValue_e.swDxfMappingFiles),
            "Expected=" + value + "; Actual=" + actual);
    }

    private static string NormalizeMapList(string? value)
        => (value ?? "").Replace("\r\n", "\n").TrimEnd('\n');

    /// <summary>
    /// The setter's return value goes only into the details; success is decided by reading the
    /// value back.
    /// </summary>
    private void SetDxfMappingIndex(int value)
    {
        if (application.GetUserPreferenceIntegerValue((int)swUserPreferenceIntegerValue_e.swDxfMappingFileIndex) == value)
            return;
        var setterResult = application.SetUserPreferenceIntegerValue(
            (int)swUserPreferenceIntegerValue_e.swDxfMappingFileIndex, value);
        var actual = application.GetUserPreferenceIntegerValue(
            (int)swUserPreferenceIntegerValue_e.swDxfMappingFileIndex);
        EnsureDxfPreference(actual == value,
            nameof(swUserPreferenceIntegerValue_e.swDxfMappingFileIndex),
            string.Format("Expected={0}; Actual={1}; SetterResult={2}",
                value, actual, setterResult));
    }

    /// <summary>
    /// Used both to apply a toggle and, from the cleanup stack, to undo it.
    /// </summary>
    private void WriteDxfToggle(int preference, bool value)
    {
        if (application.GetUserPreferenceToggle(preference) == value) return;
        application.SetUserPreferenceToggle(preference, value);
        var actual = application.GetUserPreferenceToggle(preference);
        EnsureDxfPreference(actual == value, ((swUserPreferenceToggle_e)preference).ToString(),
            string.Format("Expected={0}; Actual={1}", value, actual));
    }

    private static void EnsureDxfPreference(bool success, string preference, string details)
    {
        if (!success)
            throw new SwAdapterException("SOLIDWORKS отклонил изменение настройки DXF (" + preference + ").", details);
    }
}
