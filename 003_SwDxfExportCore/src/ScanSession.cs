/*
 * Runs the adapter's scan and keeps the session's state. A context change seen while a scan runs
 * leaves the session Stale, so its result is not reused; a scan that finishes without one leaves it
 * Ready. Dispose detaches from the adapter, and a disposed session refuses to scan.
 */
using System;
using System.Threading;

namespace SwDxfExport.Core
{
    public sealed class ScanSession : IDisposable
    {
        private readonly ISolidWorksAdapter adapter;
        private bool contextChanged;

        public ScanSession(ISolidWorksAdapter adapter)
        {
            this.adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            adapter.ContextChanged += OnContextChanged;
        }

        public ScanSessionState State { get; private set; } = ScanSessionState.Ready;

        public ScanResult Scan(CancellationToken cancellationToken, IProgress<ScanProgress> progress = null)
        {
            if (State == ScanSessionState.Disposed) throw new ObjectDisposedException(nameof(ScanSession));
            contextChanged = false;
            State = ScanSessionState.Scanning;
            try
            {
                var result = adapter.ScanAssembly(cancellationToken, progress);
                State = contextChanged ? ScanSessionState.Stale : ScanSessionState.Ready;
                return result;
            }
            catch
            {
                State = ScanSessionState.Stale;
                throw;
            }
        }

        public void Dispose()
        {
            if (State == ScanSessionState.Disposed) return;
            adapter.ContextChanged -= OnContextChanged;
            State = ScanSessionState.Disposed;
        }

        private void OnContextChanged(object sender, EventArgs args)
        {
            contextChanged = true;
            if (State == ScanSessionState.Ready) State = ScanSessionState.Stale;
        }
    }
}
