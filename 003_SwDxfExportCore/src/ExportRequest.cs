/*
 * Defines the value types that carry an export through its run. ExportRequest names one sheet
 * position, folder and base file name. ExportPipelineOptions and ExportProgress go with the run,
 * and ExportItemResult, ExportRunItem and ExportRunResult record what happened to each request. A
 * request built through the public constructor has overwriting disabled; only code in this
 * assembly can get a copy with overwriting allowed, through WithOverwritePermission.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SwDxfExport.Core
{
    /// <summary>One normalized sheet-position export request.</summary>
    public sealed class ExportRequest
    {
        /// <summary>Creates a request for one normalized sheet position, destination folder and base file name.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="position"/>, <paramref name="destinationFolder"/> or <paramref name="fileName"/> is <see langword="null"/>.</exception>
        public ExportRequest(SheetPosition position, string destinationFolder,
                             string fileName, bool includeBendLines = false)
            : this(position, destinationFolder, fileName, includeBendLines, false)
        {
        }

        /// <summary>
        /// Private, so AllowOverwrite can be set only through WithOverwritePermission.
        /// </summary>
        private ExportRequest(
            SheetPosition position, string destinationFolder, string fileName,
            bool includeBendLines, bool allowOverwrite)
        {
            // Position, folder and file name are required, though empty strings are accepted.
            Position = position ?? throw new ArgumentNullException(nameof(position));
            DestinationFolder = destinationFolder ?? throw new ArgumentNullException(nameof(destinationFolder));
            FileName = fileName ?? throw new ArgumentNullException(nameof(fileName));
            IncludeBendLines = includeBendLines;
            AllowOverwrite = allowOverwrite;
        }

        /// <summary>Normalized sheet position to export.</summary>
        public SheetPosition Position { get; }
        /// <summary>Absolute destination folder for this request.</summary>
        public string DestinationFolder { get; }
        /// <summary>Base output file name without directory or .dxf extension.</summary>
        public string FileName { get; }
        /// <summary>Whether to export flat-pattern bend lines when supported.</summary>
        public bool IncludeBendLines { get; }
        /// <summary>Allows overwriting an existing file for this request.</summary>
        public bool AllowOverwrite { get; }

        /// <summary>
        /// Returns the same instance when the flag already matches, so repeated calls with an
        /// unchanged choice create no new request; otherwise the copy keeps every other value.
        /// </summary>
        internal ExportRequest WithOverwritePermission(bool allowOverwrite) =>
            allowOverwrite == AllowOverwrite
                ? this
                : new ExportRequest(
                    Position, DestinationFolder, FileName, IncludeBendLines, allowOverwrite);
    }

    /// <summary>Result of one export request.</summary>
    public sealed class ExportItemResult
    {
        /// <summary>Creates an export result and records the output <paramref name="filePath"/>.</summary>
        public ExportItemResult(ExportItemStatus status, string reason = null,
                                string filePath = null)
            : this(status, reason, filePath, null)
        {
        }

        /// <summary>Creates an export result with an optional <paramref name="technicalDetails"/> string.</summary>
        public ExportItemResult(
            ExportItemStatus status,
            string reason,
            string filePath,
            string technicalDetails)
        {
            // Nothing ties the status to the other values, and reason, path and details may each
            // be null.
            Status = status;
            Reason = reason;
            FilePath = filePath;
            TechnicalDetails = technicalDetails;
        }

        /// <summary>Final status used by progress and reports.</summary>
        public ExportItemStatus Status { get; }
        /// <summary>Warning, conflict, skip or failure reason, if any.</summary>
        public string Reason { get; }
        /// <summary>Absolute output path for successful items; may be empty for other statuses.</summary>
        public string FilePath { get; }
        /// <summary>Technical detail, usually safe to include in diagnostics.</summary>
        public string TechnicalDetails { get; }
    }

    /// <summary>Request-scoped options for a host-thread export executor.</summary>
    public sealed class ExportPipelineOptions
    {
        /// <exception cref="ArgumentNullException"><paramref name="isScanStale"/> is <see langword="null"/>.</exception>
        public ExportPipelineOptions(
            Func<bool> isScanStale, bool allowBatch = true)
        {
            // The staleness check is kept as a delegate, so each call gives the current answer
            // rather than one taken at construction.
            IsScanStale = isScanStale ?? throw new ArgumentNullException(nameof(isScanStale));
            AllowBatch = allowBatch;
        }

        /// <summary>Allows the host to process requests in a batch operation.</summary>
        public bool AllowBatch { get; }
        /// <summary>Returns whether the scanned model tree is out of date.</summary>
        public Func<bool> IsScanStale { get; }
    }

    /// <summary>Progress snapshot passed to export progress callbacks.</summary>
    public sealed class ExportProgress
    {
        internal ExportProgress(
            ExportRequest currentRequest, int processed, int total)
        {
            // The request may be null, and the counts are stored as given, with no check that
            // processed stays within total.
            CurrentRequest = currentRequest;
            Processed = processed;
            Total = total;
        }

        /// <summary>Request being processed, or <see langword="null"/> when there is none.</summary>
        public ExportRequest CurrentRequest { get; }
        /// <summary>Number of completed items.</summary>
        public int Processed { get; }
        /// <summary>Total number of items in the run.</summary>
        public int Total { get; }
    }

    /// <summary>Result for one request in an export run.</summary>
    public sealed class ExportRunItem
    {
        internal ExportRunItem(ExportRequest request, ExportItemResult result,
                               string technicalDetails = null)
        {
            // Request and result are stored unchecked; ExportReport reads Result.Status from every
            // item.
            Request = request;
            Result = result;
            // Kept apart from Result.TechnicalDetails; the conflict-skipped items that
            // ExportReport builds have none.
            TechnicalDetails = technicalDetails;
        }

        /// <summary>Request that produced this result.</summary>
        public ExportRequest Request { get; }
        /// <summary>Normalized status, file path and reason.</summary>
        public ExportItemResult Result { get; }
        /// <summary>Longer host-specific diagnostic detail.</summary>
        public string TechnicalDetails { get; }
    }

    /// <summary>Completed export execution summary, including cancellation and restore warnings.</summary>
    public sealed class ExportRunResult
    {
        internal ExportRunResult(IEnumerable<ExportRunItem> items, bool isCancelled,
                                 string restoreWarning, string restoreTechnicalDetails)
        {
            // The items are copied once, and the report counts exactly these rather than the
            // number of submitted requests.
            Items = System.Array.AsReadOnly(items.ToArray());
            IsCancelled = isCancelled;
            // A null warning means nothing needed reporting about the restore.
            RestoreWarning = restoreWarning;
            RestoreTechnicalDetails = restoreTechnicalDetails;
        }

        /// <summary>Results for requests actually processed.</summary>
        public IReadOnlyList<ExportRunItem> Items { get; }
        /// <summary>True when a user stopped or cancelled the run before all requests completed.</summary>
        public bool IsCancelled { get; }
        /// <summary>Warning when temporary view and visibility changes could not be fully restored.</summary>
        public string RestoreWarning { get; }
        /// <summary>Technical detail for the restore warning.</summary>
        public string RestoreTechnicalDetails { get; }
    }
}
