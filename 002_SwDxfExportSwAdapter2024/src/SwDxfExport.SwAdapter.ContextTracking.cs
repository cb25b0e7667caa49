/*
 * Tracks the active document and its configuration. StartContextTracking subscribes to the
 * application's active-document and file-close events and reads the first context. RefreshContext
 * re-reads it, moves the configuration-change subscription to a newly active part or assembly, and
 * reports whether the document or configuration differs from the tracked one. Dispose detaches
 * every subscription; afterwards OnSwContextChanged ignores late events.
 */
namespace SwDxfExport.SwAdapter2024;

using SolidWorks.Interop.sldworks;

public sealed partial class SolidWorksAdapter
{
    private void StartContextTracking()
    {
        applicationEvents = application as DSldWorksEvents_Event;
        if (applicationEvents is not null)
        {
            applicationEvents.ActiveModelDocChangeNotify += OnSwContextChanged;
            applicationEvents.FileCloseNotify += OnFileClosed;
        }
        RefreshContext();
    }

    private bool RefreshContext()
    {
        VerifyThread();
        var document = application.IActiveDoc2;
        var configuration = document is null ? null : GetConfigurationName(document);
        var sameDocument = trackedDocument is null ? document is null : IsSameDocument(trackedDocument, document);
        if (sameDocument) Release(document);
        else
        {
            DetachDocument();
            trackedDocument = document;
            partEvents = document as DPartDocEvents_Event;
            if (partEvents is not null) partEvents.ActiveConfigChangePostNotify += OnSwContextChanged;
            assemblyEvents = document as DAssemblyDocEvents_Event;
            if (assemblyEvents is not null) assemblyEvents.ActiveConfigChangePostNotify += OnSwContextChanged;
        }
        var changed = !sameDocument || !string.Equals(configuration, trackedConfiguration, StringComparison.Ordinal);
        trackedConfiguration = configuration;
        return changed;
    }

    private void DetachDocument()
    {
        if (partEvents is not null) partEvents.ActiveConfigChangePostNotify -= OnSwContextChanged;
        if (assemblyEvents is not null) assemblyEvents.ActiveConfigChangePostNotify -= OnSwContextChanged;
        partEvents = null;
        assemblyEvents = null;
        Release(trackedDocument);
        trackedDocument = null;
    }

    public void Dispose()
    {
        if (disposed) return;
        VerifyThread();
        disposed = true;
        DetachDocument();
        if (applicationEvents is not null)
        {
            applicationEvents.ActiveModelDocChangeNotify -= OnSwContextChanged;
            applicationEvents.FileCloseNotify -= OnFileClosed;
            applicationEvents = null;
        }
    }
}
