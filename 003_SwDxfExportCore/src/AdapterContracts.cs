/*
 * Declares the states, kinds and contracts that Core shares with the adapter and the UI. Where the
 * adapter and Core name the same state differently, the second name is an alias of the first, so
 * both sides compare equal: a suppressed component is reported by the adapter as Lightweight and
 * dropped by ComponentTree as Suppressed, and a component that failed to load is an Unavailable
 * scan issue.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SwDxfExport.Core
{
    /// <summary>Availability of a scanned document or component instance.</summary>
    public enum ComponentState
    {
        Loadable,
        Hidden,
        Suppressed,
        Unavailable,
        Lightweight = Suppressed,
        LoadFailed = Unavailable
    }

    /// <summary>Structural kind of a scanned document.</summary>
    public enum DocumentKind
    {
        Assembly,
        Part,
        Unknown
    }

    /// <summary>Whether a request clashes with a file on disk or with another selected request.</summary>
    public enum ExportConflictKind
    {
        ExistingFile,
        Selection,
        ExistingOutputFile = ExistingFile,
        DuplicateRequestedName = Selection
    }

    /// <summary>Decision for one conflicting request; Accept keeps the request and overwrites an existing file.</summary>
    public enum ConflictResolution
    {
        Unresolved,
        Overwrite,
        Skip,
        Cancel,
        Accept = Overwrite
    }

    /// <summary>Why a destination folder cannot be written.</summary>
    public enum DestinationIssueKind
    {
        MissingFolder,
        Unavailable
    }

    /// <summary>Outcome of one export request.</summary>
    public enum ExportItemStatus
    {
        Success,
        Skipped,
        Failed,
        NotRun,
        Error = Failed
    }

    /// <summary>State of a scan session after its last scan.</summary>
    public enum ScanSessionState
    {
        Ready,
        Scanning,
        Stale,
        Disposed
    }

    /// <summary>Host CAD operations; every call must come from the adapter's own thread.</summary>
    public interface ISolidWorksAdapter
    {
        /// <summary>Raised when the active document or its configuration changes.</summary>
        event EventHandler ContextChanged;

        DocumentInfo GetActiveDocument();

        ScanResult ScanAssembly(CancellationToken cancellationToken, IProgress<ScanProgress> progress = null);

        ExportItemResult ExportFlatPattern(ExportRequest request, CancellationToken cancellationToken);

        /// <summary>Restores the host state changed by exports; throws when that failed.</summary>
        void RestoreState();
    }

    /// <summary>Reads a part's preview image.</summary>
    public interface IPartThumbnailProvider
    {
        byte[] ReadPartThumbnail(string filePath, string configuration);
    }

    /// <summary>Destination folder access used by the conflict check.</summary>
    public interface IFileSystem
    {
        /// <summary>Lists the folder's file names and throws when the folder cannot be written.</summary>
        IReadOnlyList<string> GetDestinationFileNames(string folder);

        void CreateDirectory(string folder);
    }

    /// <summary>Warning sink shared by Core, the adapter and the UI.</summary>
    public interface ILog
    {
        void Warning(string message, string technicalDetails = null);
    }
}
