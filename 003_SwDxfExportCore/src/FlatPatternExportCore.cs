/*
 * Decides, before any export, which requests may run. ExportConflictChecker groups requests by
 * normalized destination folder, records duplicate file names within a folder, and reads each
 * folder's existing names through IFileSystem. It combines per-request decisions with the
 * overwrite-all switch to split the batch into exportable and not-run lists. ExportPipeline then
 * runs the exportable requests one at a time, posting every adapter call to the thread that
 * created the pipeline. It reports progress and stops between items on cancellation. It always
 * restores adapter state at the end and marks items it never reached as not run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;

namespace SwDxfExport.Core
{
    /// <summary>Fail-closed collision checks before any SolidWorks export starts.</summary>
    public sealed class ExportConflictChecker
    {
        private static readonly ResourceManager Strings = new ResourceManager(
            "SwDxfExport.Core.ExportConflictStrings",
            typeof(ExportConflictChecker).Assembly);

        private readonly IFileSystem fileSystem;

        public ExportConflictChecker(IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        }

        /// <summary>
        /// Decisions are looked up per request object, and a missing entry counts as Unresolved;
        /// overwriteAll only affects clashes with files already on disk.
        /// </summary>
        public ExportConflictCheckResult Check(
            IEnumerable<ExportRequest> requests,
            IReadOnlyDictionary<ExportRequest, ConflictResolution> decisions = null,
            bool overwriteAll = false,
            bool createMissingFolders = false)
        {
            if (requests == null) throw new ArgumentNullException(nameof(requests));
            var batch = requests.ToArray();
            var conflicts = new List<ExportConflict>();
            var issues = new List<DestinationIssue>();
            var destinations = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            // Requests whose folders normalize to the same text, ignoring case, are treated as one
            // destination, so duplicate names are caught across different spellings of the folder.
            foreach (var folder in batch.GroupBy(
                request => WindowsModelPath.Normalize(request.DestinationFolder),
                StringComparer.OrdinalIgnoreCase))
            {
                foreach (var duplicate in FindDuplicateNames(folder, request => request.FileName))
                {
                    // The selection conflict stays Unresolved while more than one copy is still
                    // active; with three copies of which two are marked Skip, activeCopies is 1
                    // and the conflict is recorded as Skip.
                    var activeCopies = duplicate.Count(request =>
                        DecisionFor(request, decisions) != ConflictResolution.Skip);
                    conflicts.Add(new ExportConflict(
                        ExportConflictKind.Selection,
                        activeCopies > 1 ? ConflictResolution.Unresolved : ConflictResolution.Skip,
                        duplicate));
                }

                // The first request's own folder text is used for disk access and messages; the
                // normalized key is used only for lookups.
                var destination = folder.First().DestinationFolder;
                try
                {
                    // Reading may also create the folder, and the file system can probe whether it
                    // is writable.
                    var names = ReadDestination(destination, createMissingFolders);
                    destinations.Add(folder.Key, new HashSet<string>(names, StringComparer.OrdinalIgnoreCase));
                }
                catch (Exception issue) when (
                    issue is IOException || issue is UnauthorizedAccessException || issue is ArgumentException ||
                    issue is NotSupportedException || issue is System.Security.SecurityException)
                {
                    // A missing folder is reported as MissingFolder only when creation was not
                    // requested; a creation failure, or any other listed exception, is reported as
                    // Unavailable. Exception types outside this list propagate to the caller.
                    var kind = issue is DirectoryNotFoundException && !createMissingFolders
                        ? DestinationIssueKind.MissingFolder
                        : DestinationIssueKind.Unavailable;
                    var key = kind == DestinationIssueKind.MissingFolder ? "MissingFolder" : "UnavailableFolder";
                    issues.Add(new DestinationIssue(
                        destination,
                        kind,
                        string.Format(CultureInfo.CurrentCulture, Strings.GetString(key), destination),
                        issue.Message));
                }
            }

            var exportable = new List<ExportRequest>();
            var notRun = new List<ExportRequest>();
            foreach (var request in batch)
            {
                var decision = DecisionFor(request, decisions);
                bool skip = decision == ConflictResolution.Skip;
                bool overwrite = false;
                // A folder that could not be read has no entry here, so requests in it record no
                // existing-file conflict.
                if (destinations.TryGetValue(
                    WindowsModelPath.Normalize(request.DestinationFolder),
                    out var destination) && destination.Contains(request.FileName))
                {
                    // A request is overwritten only if it was not explicitly skipped and it has an
                    // Overwrite decision or overwriteAll is set; a Skip decision wins even when
                    // overwriteAll is true.
                    overwrite = !skip && (decision == ConflictResolution.Overwrite || overwriteAll);
                    skip = !overwrite;
                    conflicts.Add(new ExportConflict(
                        ExportConflictKind.ExistingFile,
                        overwrite ? ConflictResolution.Overwrite : ConflictResolution.Skip,
                        new[] { request }));
                }

                // Without an existing-file clash, only an explicit Skip drops a request. Overwrite
                // permission is attached to each request so that exporting never replaces a file
                // the check did not approve.
                if (skip) notRun.Add(request);
                else exportable.Add(request.WithOverwritePermission(overwrite));
            }

            return new ExportConflictCheckResult(conflicts, issues, exportable, notRun);
        }

        public static IEnumerable<IGrouping<string, T>> FindDuplicateNames<T>(
            IEnumerable<T> items,
            Func<T, string> fileName)
        {
            // Returns only groups of two or more items, comparing names ignoring case as Windows
            // does.
            return items
                .GroupBy(fileName, StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() > 1);
        }

        private IReadOnlyList<string> ReadDestination(string folder, bool createMissingFolders)
        {
            try
            {
                return fileSystem.GetDestinationFileNames(folder);
            }
            catch (DirectoryNotFoundException) when (createMissingFolders)
            {
                // The retry happens only after DirectoryNotFoundException with creation allowed;
                // if the second read fails, the exception goes back to Check.
                fileSystem.CreateDirectory(folder);
                return fileSystem.GetDestinationFileNames(folder);
            }
        }

        private static ConflictResolution DecisionFor(
            ExportRequest request,
            IReadOnlyDictionary<ExportRequest, ConflictResolution> decisions)
        {
            return decisions != null && decisions.TryGetValue(request, out var value)
                ? value
                : ConflictResolution.Unresolved;
        }
    }

    /// <summary>
    /// Must be constructed on the adapter's thread, because that thread's id is captured and
    /// checked before every posted call.
    /// </summary>
    public sealed class ExportPipeline
    {
        private static readonly ResourceManager Strings = new ResourceManager(
            "SwDxfExport.Core.ExportPipelineStrings",
            typeof(ExportPipeline).Assembly);

        private readonly ISolidWorksAdapter adapter;
        private readonly SynchronizationContext adapterContext;
        private readonly int adapterThreadId;
        /// <summary>
        /// 0 means idle and 1 means a batch is running; RunAsync sets it atomically.
        /// </summary>
        private int running;

        public ExportPipeline(ISolidWorksAdapter adapter, SynchronizationContext adapterContext)
        {
            this.adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            this.adapterContext = adapterContext ?? throw new ArgumentNullException(nameof(adapterContext));
            adapterThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        public async Task<ExportRunResult> RunAsync(
            IEnumerable<ExportRequest> requests,
            ExportPipelineOptions options,
            IProgress<ExportProgress> progress,
            CancellationToken cancellationToken)
        {
            if (requests == null) throw new ArgumentNullException(nameof(requests));
            if (options == null) throw new ArgumentNullException(nameof(options));
            // A second call while a batch is running fails at once instead of interleaving adapter
            // calls; the flag is cleared in finally even when a later check throws.
            if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
            {
                throw new InvalidOperationException(Strings.GetString("AlreadyRunning"));
            }

            try
            {
                var batch = requests.ToArray();
                if (batch.Any(request => request == null)) throw new ArgumentException(Strings.GetString("MissingRequest"), nameof(requests));
                if (!options.AllowBatch && batch.Length > 1)
                {
                    throw new InvalidOperationException(Strings.GetString("LicenseBatchLimit"));
                }
                // The staleness check runs on the adapter thread; if the scan is stale, the run
                // aborts before any export starts.
                if (await OnAdapterThread<bool>(options.IsScanStale).ConfigureAwait(false))
                {
                    throw new InvalidOperationException(Strings.GetString("StaleScan"));
                }
                return await ExportBatchAsync(batch, progress, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Volatile.Write(ref running, 0);
            }
        }

        private async Task<ExportRunResult> ExportBatchAsync(
            ExportRequest[] batch,
            IProgress<ExportProgress> progress,
            CancellationToken cancellationToken)
        {
            var items = new List<ExportRunItem>(batch.Length);
            Exception restoreFailure = null;
            try
            {
                for (var index = 0; index < batch.Length; index++)
                {
                    // Cancellation is checked before each item and again on the adapter thread
                    // just before export. An export already inside the adapter is not interrupted,
                    // because ExportItem passes CancellationToken.None.
                    if (cancellationToken.IsCancellationRequested) break;
                    var request = batch[index];
                    // Progress is reported before and after each item; with 3 requests the counts
                    // run 0/3, 1/3, 1/3, 2/3, 2/3, 3/3.
                    progress?.Report(new ExportProgress(request, index, batch.Length));
                    var item = await OnAdapterThread(() => cancellationToken.IsCancellationRequested
                        ? null
                        : ExportItem(request)).ConfigureAwait(false);
                    // A null item means cancellation was seen on the adapter thread.
                    if (item == null) break;
                    items.Add(item);
                    progress?.Report(new ExportProgress(request, index + 1, batch.Length));
                }
            }
            finally
            {
                // Restore runs in finally, so it also happens after cancellation or an unexpected
                // exception; its own failure is returned as a value rather than thrown.
                restoreFailure = await OnAdapterThread<Exception>(RestoreAdapterState).ConfigureAwait(false);
            }

            // Any shortfall counts as cancelled; with 5 requests and 2 finished, the remaining 3
            // are added as NotRun.
            bool cancelled = items.Count < batch.Length;
            if (cancelled)
            {
                var cancelledReason = Strings.GetString("ExportCancelled");
                for (var index = items.Count; index < batch.Length; index++)
                {
                    items.Add(new ExportRunItem(
                        batch[index],
                        new ExportItemResult(ExportItemStatus.NotRun, cancelledReason, null),
                        null));
                }
            }

            // The report gets a localized warning, while the full exception text is kept as
            // technical detail.
            return new ExportRunResult(
                items,
                cancelled,
                restoreFailure == null ? null : Strings.GetString("RestoreFailed"),
                restoreFailure?.ToString());
        }

        private ExportRunItem ExportItem(ExportRequest request)
        {
            try
            {
                // A failure in one item, including a null result, becomes a Failed item with the
                // exception text as detail, and the batch continues.
                var result = adapter.ExportFlatPattern(request, CancellationToken.None);
                if (result == null) throw new InvalidOperationException(Strings.GetString("MissingItemResult"));
                return new ExportRunItem(request, result, result.TechnicalDetails);
            }
            catch (Exception exception)
            {
                var result = new ExportItemResult(ExportItemStatus.Failed, Strings.GetString("ExportFailed"), null);
                return new ExportRunItem(request, result, exception.ToString());
            }
        }

        private Exception RestoreAdapterState()
        {
            try
            {
                adapter.RestoreState();
                return null;
            }
            catch (Exception exception)
            {
                return exception;
            }
        }

        /// <summary>
        /// Posts an action to the adapter's synchronization context and completes with its result.
        /// </summary>
        private Task<T> OnAdapterThread<T>(Func<T> action)
        {
            // Running continuations asynchronously keeps the awaiting code from running inline on
            // the adapter thread inside SetResult.
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            adapterContext.Post(_ =>
            {
                try
                {
                    // The supplied context must preserve COM's apartment, never migrate to a pool thread.
                    if (Thread.CurrentThread.ManagedThreadId != adapterThreadId)
                    {
                        throw new InvalidOperationException(Strings.GetString("WrongAdapterThread"));
                    }
                    // Post returns nothing, so the task is the only channel for both the result
                    // and any exception, including the wrong-thread check.
                    completion.SetResult(action());
                }
                catch (Exception exception)
                {
                    completion.SetException(exception);
                }
            }, null);
            return completion.Task;
        }
    }
}
