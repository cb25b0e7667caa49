/*
 * Defines the result types for checking and reporting an export. ExportConflictCheckResult gathers
 * conflicts, folder issues, the requests that may run and those skipped by a decision.
 * ExportReport merges the run items with the conflict-skipped requests and derives the success,
 * error and not-run counts from them. While any folder issue or unresolved conflict remains, the
 * check result withholds every ready request, so CanStart stays false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;

namespace SwDxfExport.Core
{
    /// <summary>A destination conflict with all involved requests.</summary>
    public sealed class ExportConflict
    {
        internal ExportConflict(
            ExportConflictKind kind, ConflictResolution resolution,
            IEnumerable<ExportRequest> requests)
        {
            Kind = kind;
            Resolution = resolution;
            // The requests sequence is copied once here.
            Requests = System.Array.AsReadOnly(requests.ToArray());
        }

        /// <summary>Whether the conflict came from another request or an existing file.</summary>
        public ExportConflictKind Kind { get; }
        /// <summary>Current resolution choice.</summary>
        public ConflictResolution Resolution { get; }
        /// <summary>Every request involved in the conflict.</summary>
        public IReadOnlyList<ExportRequest> Requests { get; }
    }

    /// <summary>Reason writing to one output folder cannot safely start.</summary>
    public sealed class DestinationIssue
    {
        internal DestinationIssue(string folder, DestinationIssueKind kind,
                                  string message, string technicalDetails)
        {
            Folder = folder; Kind = kind; Message = message; TechnicalDetails = technicalDetails;
        }

        /// <summary>Normalized destination folder.</summary>
        public string Folder { get; }
        /// <summary>Category of the destination problem.</summary>
        public DestinationIssueKind Kind { get; }
        /// <summary>Localized reason for the user.</summary>
        public string Message { get; }
        /// <summary>Technical detail, usually safe to include in diagnostics.</summary>
        public string TechnicalDetails { get; }
    }

    /// <summary>Validation snapshot returned before export execution starts.</summary>
    public sealed class ExportConflictCheckResult
    {
        internal ExportConflictCheckResult(
            IEnumerable<ExportConflict> conflicts,
            IEnumerable<DestinationIssue> issues,
            IEnumerable<ExportRequest> ready,
            IEnumerable<ExportRequest> skipped)
        {
            // Each input sequence is copied, so the snapshot does not change after construction.
            Conflicts = System.Array.AsReadOnly(conflicts.ToArray());
            DestinationIssues = System.Array.AsReadOnly(issues.ToArray());
            // Readiness is all or nothing: one folder issue or one Unresolved conflict empties
            // ReadyRequests, even for requests it does not touch. For example, 5 ready requests
            // and 1 unresolved conflict give 0 ready and CanStart false, and with that conflict
            // resolved all 5 are kept.
            ReadyRequests = DestinationIssues.Count <= 0
                && !Conflicts.Any(conflict => conflict.Resolution
                    == ConflictResolution.Unresolved)
                    ? System.Array.AsReadOnly(ready.ToArray())
                    : System.Array.AsReadOnly(Array.Empty<ExportRequest>());
            // Skipped requests are kept in both cases, so the report can still list them.
            SkippedRequests = System.Array.AsReadOnly(skipped.ToArray());
        }

        /// <summary>True when at least one request is ready to export.</summary>
        public bool CanStart => ReadyRequests.Count > 0;
        /// <summary>Duplicate and existing-file conflicts for the submitted requests.</summary>
        public IReadOnlyList<ExportConflict> Conflicts { get; }
        /// <summary>Folder issues; non-empty lists require fixing the folder before retrying.</summary>
        public IReadOnlyList<DestinationIssue> DestinationIssues { get; }
        /// <summary>Requests safe to export; empty while folder issues or unresolved conflicts remain.</summary>
        public IReadOnlyList<ExportRequest> ReadyRequests { get; }
        /// <summary>Requests excluded by a skip decision.</summary>
        public IReadOnlyList<ExportRequest> SkippedRequests { get; }
    }

    /// <summary>Completed result for the report window, including scan issues.</summary>
    public sealed class ExportReport
    {
        /// <summary>
        /// Supplies the reason text given to conflict-skipped items.
        /// </summary>
        private static readonly ResourceManager Strings = new ResourceManager(
            "SwDxfExport.Core.ExportReportStrings",
            typeof(ExportReport).Assembly);
        /// <summary>
        /// Failed items are filtered once here, so GetItems(true) and ErrorCount reuse the same
        /// list.
        /// </summary>
        private readonly IReadOnlyList<ExportRunItem> errors;

        /// <summary>Builds an immutable report from a scan, optional export result, and optional conflict result.</summary>
        public ExportReport(
            ScanResult scan,
            ExportRunResult run = null,
            ExportConflictCheckResult conflicts = null)
        {
            if (scan == null) throw new ArgumentNullException(nameof(scan));

            // Either run or conflicts may be null; a report built from a scan alone has no items
            // and all three counts zero.
            var exportItems = run?.Items ?? Array.Empty<ExportRunItem>();
            var skippedConflictRequests = conflicts?.SkippedRequests
                ?? Array.Empty<ExportRequest>();
            // Conflict-skipped requests become Skipped items with no file path and follow the run
            // items, so they fall into NotRunCount.
            Items = System.Array.AsReadOnly(exportItems.Concat(
                skippedConflictRequests.Select(request => new ExportRunItem(
                    request,
                    new ExportItemResult(
                        ExportItemStatus.Skipped, Strings.GetString("ConflictSkipped"), null)))).ToArray());
            ScanIssues = scan.Issues;
            RestoreWarning = run?.RestoreWarning;
            // Example: 3 successes, 1 failure and 2 conflict skips give SuccessCount 3, ErrorCount
            // 1 and NotRunCount 6 - 3 - 1 = 2.
            SuccessCount = Items.Count(item => item.Result.Status == ExportItemStatus.Success);
            errors = System.Array.AsReadOnly(
                Items.Where(item => item.Result.Status == ExportItemStatus.Failed).ToArray());
        }

        /// <summary>Run items followed by requests skipped because of conflicts.</summary>
        public IReadOnlyList<ExportRunItem> Items { get; }
        /// <summary>Diagnostics carried over from the scan.</summary>
        public IReadOnlyList<ScanIssue> ScanIssues { get; }
        /// <summary>Warning when display state restoration was not fully successful.</summary>
        public string RestoreWarning { get; }
        /// <summary>Number of successful generation items.</summary>
        public int SuccessCount { get; }
        /// <summary>Number of failed export items.</summary>
        public int ErrorCount => errors.Count;
        /// <summary>Number of items that neither succeeded nor failed.</summary>
        public int NotRunCount => Items.Count - SuccessCount - ErrorCount;

        /// <summary>Returns all items or only failed export items.</summary>
        public IReadOnlyList<ExportRunItem> GetItems(bool errorsOnly) =>
            errorsOnly ? errors : Items;
    }
}
