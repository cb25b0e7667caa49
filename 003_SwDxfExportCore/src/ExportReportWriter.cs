/*
 * Writes an export report as rows of nine cells: a header, three summary counts, one row per
 * position item, one per scan issue and an optional restore warning. WriteText and WriteCsv share
 * this row order through Write and differ only in how each row's cells are encoded.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;

namespace SwDxfExport.Core
{
    /// <summary>Renders a finished report as localized tab-separated or CSV text.</summary>
    public static class ExportReportWriter
    {
        private static readonly ResourceManager Strings = new ResourceManager(
            "SwDxfExport.Core.ExportReportStrings",
            typeof(ExportReportWriter).Assembly);

        public static void WriteText(TextWriter writer, ExportReport report, bool errorsOnly = false)
        {
            // Null cells become empty, and CR, LF and tab are written as backslash sequences, so
            // each row stays on one line and columns never shift; "a<tab>b" becomes "a\tb".
            Write(writer, report, errorsOnly, (output, cells) => output.WriteLine(string.Join(
                "\t",
                cells.Select(cell => (cell ?? "").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t")))));
        }

        public static void WriteCsv(TextWriter writer, ExportReport report, bool errorsOnly = false)
        {
            // Every cell is quoted and inner quotes are doubled, so commas and line breaks stay
            // inside their cell.
            Write(writer, report, errorsOnly, (output, cells) => output.WriteLine(string.Join(
                ",",
                cells.Select(cell => "\"" + (cell ?? "").Replace("\"", "\"\"") + "\""))));
        }

        private static void Write(
            TextWriter writer,
            ExportReport report,
            bool errorsOnly,
            Action<TextWriter, string[]> writeRow)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            if (report == null) throw new ArgumentNullException(nameof(report));
            void Row(params string[] cells) => writeRow(writer, cells);
            // Every row has nine cells to match this header, with empty strings filling unused
            // columns.
            Row(Label("Category"), Label("Model"), Label("Configuration"), Label("Body"),
                Label("DxfName"), Label("Status"), Label("DxfPath"), Label("Reason"), Label("Count"));
            // Counts are written with the invariant culture.
            Row(Label("Summary"), "", "", "", "", Label("Success"), "", "",
                report.SuccessCount.ToString(CultureInfo.InvariantCulture));
            Row(Label("Summary"), "", "", "", "", Label("Failed"), "", "",
                report.ErrorCount.ToString(CultureInfo.InvariantCulture));
            Row(Label("Summary"), "", "", "", "", Label("NotRun"), "", "",
                report.NotRunCount.ToString(CultureInfo.InvariantCulture));

            // errorsOnly filters only the position items; scan issues and the restore warning are
            // written regardless.
            foreach (var item in report.GetItems(errorsOnly))
            {
                var key = item.Request.Position.Key;
                // The status label is looked up by the enum member's name, so each status needs a
                // resource key with the same name.
                Row(Label("Position"), key.FilePath, key.Configuration, key.BodyName,
                    item.Request.FileName, Label(item.Result.Status.ToString()),
                    item.Result.FilePath, item.Result.Reason, "");
            }

            foreach (var issue in report.ScanIssues)
            {
                Row(Label("Scan"), issue.FilePath, "", issue.ComponentName, "",
                    Label("Unavailable"), "", issue.Status.Reason, "");
            }

            if (!string.IsNullOrEmpty(report.RestoreWarning))
            {
                Row(Label("Restore"), "", "", "", "", "", "", report.RestoreWarning, "");
            }
        }

        private static string Label(string key) => Strings.GetString(key);
    }
}
