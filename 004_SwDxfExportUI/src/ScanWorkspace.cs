/*
 * Owns the connection to the CAD adapter and runs document, thumbnail and scan calls on the
 * adapter's own thread, handing the results back as tasks. Exports go through the pipeline, which
 * is given the same synchronization context. Each ContextChanged from the adapter bumps a revision
 * number: a scan result records the revision it saw, and the export pipeline gets a check that
 * turns true once that revision moves on. Dispose cancels running exports and detaches from the
 * adapter.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SwDxfExport.Core;

namespace SwDxfExport.UI
{
    public sealed class ScanWorkspace : IDisposable
    {
        private readonly ISolidWorksAdapter adapter;
        private readonly ScanSession session;
        private readonly ExportPipeline pipeline;
        private readonly SynchronizationContext adapterContext;
        /// <summary>
        /// Captured when the object is built, so the constructor must run on the adapter thread.
        /// OnAdapterThread rejects any posted work that runs on another thread.
        /// </summary>
        private readonly int adapterThreadId = Thread.CurrentThread.ManagedThreadId;
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly CancellationToken lifetimeToken;
        /// <summary>
        /// Changed only through Interlocked.Increment and read through Volatile.Read, so readers on
        /// other threads see the latest count.
        /// </summary>
        private int contextRevision;
        private bool disposed;

        public ScanWorkspace(ISolidWorksAdapter adapter, SynchronizationContext adapterContext)
        {
            this.adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            this.adapterContext = adapterContext ?? throw new ArgumentNullException(nameof(adapterContext));
            lifetimeToken = lifetime.Token;
            session = new ScanSession(adapter);
            pipeline = new ExportPipeline(adapter, adapterContext);
            adapter.ContextChanged += OnContextChanged;
        }

        internal LicenseService License { get; set; }

        public event EventHandler ContextChanged;

        public int ContextRevision => Volatile.Read(ref contextRevision);

        public Task<DocumentInfo> ReadDocumentAsync()
        {
            return OnAdapterThread(() => adapter.GetActiveDocument());
        }

        /// <summary>
        /// The task's result is null when the adapter does not implement IPartThumbnailProvider.
        /// </summary>
        internal Task<byte[]> ReadPartThumbnailAsync(string path, string configuration)
        {
            return OnAdapterThread(() =>
                (adapter as IPartThumbnailProvider)?.ReadPartThumbnail(path, configuration));
        }

        /// <summary>
        /// ContextRevision and Fresh are read in the same posted call, right after the scan, so they
        /// describe the state the scan finished in. Fresh is true only when the session ended
        /// Ready.
        /// </summary>
        public Task<(ScanResult Scan, int ContextRevision, bool Fresh)> ScanAsync(CancellationToken cancellationToken, IProgress<ScanProgress> progress = null)
        {
            return OnAdapterThread(() => (
                session.Scan(cancellationToken, progress),
                ContextRevision,
                session.State == ScanSessionState.Ready
            ));
        }

        internal async Task<ExportRunResult> ExportAsync(
            ExportRequest[] requests,
            int revision,
            bool allowBatch,
            IProgress<ExportProgress> progress,
            CancellationToken cancellationToken)
        {
            // Linking to the lifetime token means Dispose cancels an export in progress, as well
            // as the caller's own token doing so.
            using (CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken, cancellationToken))
            {
                // The predicate turns true once the workspace is disposed or a context change has
                // moved the revision away from the one the requests were built from.
                return await pipeline.RunAsync(requests,
                    new ExportPipelineOptions(() => disposed || revision != ContextRevision, allowBatch),
                    progress,
                    cancellation.Token);
            }
        }

        public void Dispose()
        {
            // Second and later calls return at once.
            if (disposed) { return; }
            disposed = true;
            lifetime.Cancel();
            lifetime.Dispose();
            adapter.ContextChanged -= OnContextChanged;
            session.Dispose();
        }

        private void OnContextChanged(object sender, EventArgs args)
        {
            // The revision is incremented before listeners run, so a handler reading
            // ContextRevision already sees the new value.
            Interlocked.Increment(ref contextRevision);
            ContextChanged?.Invoke(this, EventArgs.Empty);
        }

        private Task<T> OnAdapterThread<T>(Func<T> action)
        {
            // RunContinuationsAsynchronously keeps awaiting code from running inline on the
            // adapter thread when the result is set.
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            adapterContext.Post(_ =>
            {
                try
                {
                    if (Thread.CurrentThread.ManagedThreadId != adapterThreadId)
                    {
                        throw new InvalidOperationException(WindowText.Get("WrongAdapterThread"));
                    }
                    // Checked inside the posted callback, so work queued before Dispose but run
                    // after it fails with ObjectDisposedException instead of reaching the session.
                    if (disposed) { throw new ObjectDisposedException(nameof(ScanWorkspace)); }
                    completion.SetResult(action());
                }
                catch (OperationCanceledException)
                {
                    // A cancelled scan surfaces as a cancelled task rather than a faulted one.
                    completion.SetCanceled();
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
