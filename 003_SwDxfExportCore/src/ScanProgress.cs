/*
 * Carries one pair of scanner progress counts as a readonly struct, so each snapshot is copied by
 * value and cannot change; the constructor stores both counts without checking them.
 */
namespace SwDxfExport.Core
{
    /// <summary>Best-effort scanner progress snapshot; total may grow as nested components are discovered.</summary>
    public readonly struct ScanProgress
    {
        /// <summary>Creates a progress snapshot.</summary>
        public ScanProgress(int processed, int total)
        {
            Processed = processed;
            Total = total;
        }

        /// <summary>Number of documents and instances inspected so far.</summary>
        public int Processed { get; }

        /// <summary>Current best-effort total, including discovered nested components.</summary>
        public int Total { get; }
    }
}
