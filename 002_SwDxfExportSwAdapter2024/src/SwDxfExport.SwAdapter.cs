/*
 * Reads the SOLIDWORKS document that is active in the session and builds a tree of component nodes
 * from it. It also tells listeners when that context changes. The public read methods all go
 * through ReadActiveDocument. For an assembly it recurses through ReadChildren and ReadComponent;
 * for a part it calls ReadPart directly. COM objects obtained along the way are released in
 * finally blocks. All SOLIDWORKS calls must come from the single STA thread that constructed the
 * adapter, which VerifyThread checks. exportDepth holds back context refreshes while an export
 * runs, and exportRestoreFailure carries an export's restore failure until RestoreState rethrows
 * it.
 */
namespace SwDxfExport.SwAdapter2024;

using System.Runtime.InteropServices;

public sealed partial class SolidWorksAdapter : SwDxfExport.Core.IPartThumbnailProvider, SwDxfExport.Core.ISolidWorksAdapter, IDisposable
{
    /// <summary>
    /// Application object cast from the constructor argument; every interop call in the adapter
    /// goes through it.
    /// </summary>
    private readonly SolidWorks.Interop.sldworks.ISldWorks application;
    /// <summary>
    /// Thread captured in the constructor. VerifyThread rejects calls from any other thread, and
    /// on Windows also rejects all calls if this thread is not STA.
    /// </summary>
    private readonly Thread ownerThread;
    /// <summary>
    /// Optional warning sink. When it is null, OnSwContextChanged writes refresh failures to
    /// System.Diagnostics.Trace, and ReadPartThumbnail drops its warnings.
    /// </summary>
    private readonly SwDxfExport.Core.ILog? log;
    private SolidWorks.Interop.sldworks.DSldWorksEvents_Event? applicationEvents;
    private SolidWorks.Interop.sldworks.ModelDoc2? trackedDocument;
    private SolidWorks.Interop.sldworks.DAssemblyDocEvents_Event? assemblyEvents;
    private SolidWorks.Interop.sldworks.DPartDocEvents_Event? partEvents;
    private string? trackedConfiguration;
    /// <summary>
    /// Nesting count of ExportFlatPattern calls in progress. While it is non-zero,
    /// OnSwContextChanged returns at once; the outermost export runs a single refresh when the
    /// count falls back to zero.
    /// </summary>
    private int exportDepth;
    private bool disposed;
    /// <summary>
    /// Layer name written into the temporary DXF mapping file for both bend-line directions.
    /// </summary>
    private const string BendLayerName = "BEND";
    /// <summary>
    /// Restore failure recorded by a failed export. RestoreState throws it once and clears it.
    /// </summary>
    private Exception? exportRestoreFailure;
    /// <summary>
    /// Metres-to-millimetres factor. It converts body thickness for SheetBody and is used in
    /// AddThickness to reject values that would overflow once converted.
    /// </summary>
    private const double MillimetresPerMetre = 1000d;

    public event EventHandler? ContextChanged;

    /// <summary>
    /// A file close is handled like any other context change; the file name and reason are ignored.
    /// </summary>
    private int OnFileClosed(string fileName, int reason) => OnSwContextChanged();

    /// <summary>
    /// Re-reads the context through RefreshContext and raises ContextChanged when it reports a
    /// change. The int result is 0 in every path.
    /// </summary>
    private int OnSwContextChanged()
    {
        VerifyThread();
        // Returns without refreshing during an export and after disposal. ExportFlatPattern calls
        // this once after its outermost export finishes.
        if (exportDepth != 0 || disposed) return 0;
        bool changed;
        try { changed = RefreshContext(); }
        catch (Exception exception) when (exception is COMException or SwAdapterException or InvalidCastException)
        {
            // A failed refresh is logged and then treated as a change, so listeners still re-query
            // instead of keeping stale state.
            if (log is null) System.Diagnostics.Trace.TraceError("{0} {1}", "Не удалось обновить контекст SOLIDWORKS.", exception);
            else log.Warning("Не удалось обновить контекст SOLIDWORKS.", exception.ToString());
            changed = true;
        }
        if (changed) ContextChanged?.Invoke(this, EventArgs.Empty);
        return 0;
    }

    /// <summary>
    /// The owner thread is captured before the first VerifyThread, so the adapter itself must be
    /// constructed on an STA thread. The explicit cast throws InvalidCastException for an object
    /// that is not an ISldWorks. Context tracking starts only after every field is set.
    /// </summary>
    public SolidWorksAdapter(object application, SwDxfExport.Core.ILog? log = null)
    {
        if (application is null) throw new ArgumentNullException(nameof(application));
        this.log = log;
        ownerThread = Thread.CurrentThread;
        VerifyThread();
        this.application = (SolidWorks.Interop.sldworks.ISldWorks)application;
        StartContextTracking();
    }

    /// <summary>
    /// Summary of the active document without a scan; null when no document is active.
    /// </summary>
    public SwDxfExport.Core.DocumentInfo? GetActiveDocument() => ReadActiveDocument(false, CancellationToken.None).info;

    public SwDxfExport.Core.ScanResult? ScanAssembly() =>
        ScanAssembly(CancellationToken.None);

    /// <summary>
    /// Despite the name, this also scans a single active part, because ReadActiveDocument handles
    /// both kinds.
    /// </summary>
    public SwDxfExport.Core.ScanResult? ScanAssembly(
        CancellationToken cancellationToken,
        IProgress<SwDxfExport.Core.ScanProgress>? progress = null) => ReadActiveDocument(true, cancellationToken, progress).result;

    /// <summary>
    /// Rethrows, once, the restore failure recorded by the last failed export. The field is cleared
    /// before the throw, so a second call returns normally.
    /// </summary>
    public void RestoreState()
    {
        VerifyThread();
        var failure = exportRestoreFailure;
        exportRestoreFailure = null;
        if (failure is not null)
            throw new SwAdapterException("Не удалось восстановить исходное состояние SOLIDWORKS после выгрузки.", null, failure);
    }

    /// <summary>
    /// Shared body of the public reads. With scan false it stops after building DocumentInfo; with
    /// scan true it also builds the whole node tree. The four COM references are declared outside
    /// the try so that the finally can release whatever was obtained before a failure, in reverse
    /// order of acquisition. Only COMException is wrapped here; SwAdapterException and cancellation
    /// pass through unchanged.
    /// </summary>
    private (SwDxfExport.Core.DocumentInfo? info, SwDxfExport.Core.ScanResult? result) ReadActiveDocument(
        bool scan,
        CancellationToken token,
        IProgress<SwDxfExport.Core.ScanProgress>? progress = null)
    {
        VerifyThread();
        token.ThrowIfCancellationRequested();
        SolidWorks.Interop.sldworks.ModelDoc2? model = null;
        SolidWorks.Interop.sldworks.ConfigurationManager? configurations = null;
        SolidWorks.Interop.sldworks.Configuration? configuration = null;
        SolidWorks.Interop.sldworks.Component2? root = null;
        try
        {
            model = application.IActiveDoc2;
            if (model is null)
            {
                // With no active document, an info read returns (null, null), while a scan is an
                // error.
                if (scan) throw new SwAdapterException("Откройте сборку или деталь SOLIDWORKS перед сканированием.");
                return (null, null);
            }

            var kind = GetKind(model);
            if (kind == SwDxfExport.Core.DocumentKind.Unknown)
                throw new SwAdapterException("Поддерживаются только сборки и детали SOLIDWORKS.");

            // The as-casts turn a missing manager into null, so a missing manager and a missing
            // active configuration both end in the same exception.
            configurations = model.ConfigurationManager as SolidWorks.Interop.sldworks.ConfigurationManager;
            configuration = configurations?.ActiveConfiguration as SolidWorks.Interop.sldworks.Configuration;
            if (configuration is null)
                throw new SwAdapterException("Не удалось получить активную конфигурацию SOLIDWORKS.");

            var info = new SwDxfExport.Core.DocumentInfo(model.GetTitle(), model.GetPathName(), configuration.Name, kind);
            if (!scan) return (info, null);

            var issues = new List<SwDxfExport.Core.ScanIssue>();
            IReadOnlyList<SwDxfExport.Core.ComponentNode> children = [];
            IReadOnlyList<SwDxfExport.Core.SheetBody>? rootBodies = null;
            SwDxfExport.Core.ModelProperties? rootProperties = null;
            // A reporter is created only when a consumer is given. Its total comes from
            // GetScanTotal, which is 1 for a part.
            var scanProgress = progress is null ? null : new ScanProgressReporter(progress, GetScanTotal(model));
            if (kind == SwDxfExport.Core.DocumentKind.Assembly)
            {
                token.ThrowIfCancellationRequested();
                root = configuration.GetRootComponent3(false) as SolidWorks.Interop.sldworks.Component2;
                if (root is null)
                    throw new SwAdapterException("Не удалось получить корень активной сборки SOLIDWORKS.");
                // One cache is shared by the whole recursion, so a part file referenced many times
                // with the same configuration has its properties read once.
                var partProperties = new Dictionary<(string Path, string Configuration), SwDxfExport.Core.ModelProperties>();
                children = ReadChildren(root, false, issues, token, model, scanProgress, partProperties);
            }
            else
            {
                // A part is read with no component, so its bodies and properties attach to the
                // root node and its child list stays empty.
                var result = ReadPart(model, null, info.Name, info.FilePath, info.Configuration, issues, token, model);
                rootBodies = result.Bodies;
                rootProperties = result.Properties;
                scanProgress?.ComponentRead();
            }
            token.ThrowIfCancellationRequested();
            // Complete reports processed as both counts, so the bar ends full even when the
            // starting total was only an estimate.
            scanProgress?.Complete();
            // The root node is always Loadable: a failure to read it throws instead of producing a
            // LoadFailed node.
            var node = new SwDxfExport.Core.ComponentNode(info.Name, info.FilePath, info.Configuration, kind, new SwDxfExport.Core.ComponentStatus(SwDxfExport.Core.ComponentState.Loadable), children, rootBodies, rootProperties);
            return (info, new SwDxfExport.Core.ScanResult(info, node, issues));
        }
        catch (COMException exception) { throw new SwAdapterException("Не удалось прочитать активный документ SOLIDWORKS.", exception.ToString(), exception); }
        finally
        {
            Release(root);
            Release(configuration);
            Release(configurations);
            Release(model);
        }
    }

    /// <summary>
    /// A part counts as one item. For an assembly, a COM failure returns 0, which
    /// ScanProgressReporter treats as an unknown total and replaces with the first discovered child
    /// count.
    /// </summary>
    private static int GetScanTotal(SolidWorks.Interop.sldworks.ModelDoc2 model)
    {
        if (model is not SolidWorks.Interop.sldworks.AssemblyDoc assembly) return 1;
        try { return assembly.GetComponentCount(false); }
        catch (COMException) { return 0; }
    }

    /// <summary>
    /// Builds one node per child of parent, recursing through ReadComponent for sub-assemblies.
    /// hidden carries down from ancestors. index is advanced before each item is processed. If
    /// cancellation or an exception escapes, the outer finally therefore releases exactly the
    /// children not yet visited, and the inner finally has already released the visited ones.
    /// </summary>
    private IReadOnlyList<SwDxfExport.Core.ComponentNode> ReadChildren(
        SolidWorks.Interop.sldworks.Component2 parent,
        bool hidden,
        List<SwDxfExport.Core.ScanIssue> issues,
        CancellationToken token,
        SolidWorks.Interop.sldworks.ModelDoc2 topDocument,
        ScanProgressReporter? progress,
        Dictionary<(string Path, string Configuration), SwDxfExport.Core.ModelProperties> partProperties)
    {
        token.ThrowIfCancellationRequested();
        // A null result from GetChildren becomes an empty array, which gives an empty child list.
        var raw = parent.GetChildren() as object[] ?? [];
        var nodes = new List<SwDxfExport.Core.ComponentNode>(raw.Length);
        var index = 0;
        try
        {
        // The child count is announced before reading, so a reporter with an unknown total can
        // show a denominator early.
        if (progress is not null) progress.ComponentsDiscovered(raw.Length);

        while (index < raw.Length)
        {
            token.ThrowIfCancellationRequested();
            var item = raw[index++];
            try
            {
                // Items that are not a Component2 still get a LoadFailed placeholder, so the tree
                // keeps one entry per child.
                if (item is SolidWorks.Interop.sldworks.Component2 child)
                    nodes.Add(ReadComponent(child, hidden, issues, token, topDocument, progress, partProperties));
                else
                    nodes.Add(new SwDxfExport.Core.ComponentNode(
                        "Неизвестный компонент",
                        null,
                        null,
                        SwDxfExport.Core.DocumentKind.Unknown,
                        new SwDxfExport.Core.ComponentStatus(SwDxfExport.Core.ComponentState.LoadFailed, "SOLIDWORKS не вернул данные вхождения.")));
            }
            finally { Release(item); }

            // Counted after the item is released, once for each child whose read did not throw.
            progress?.ComponentRead();
        }
        }
        finally { while (index < raw.Length) Release(raw[index++]); }
        return nodes;
    }

    /// <summary>
    /// Classifies one occurrence by its suppression state, loads its model and reads either its
    /// children or its sheet-metal bodies. COM failures become a LoadFailed node with a reason
    /// instead of aborting the scan. name, path, configuration and kind are filled in step by step,
    /// so the local create reports whatever was read before the failure.
    /// </summary>
    private SwDxfExport.Core.ComponentNode ReadComponent(
        SolidWorks.Interop.sldworks.Component2 component,
        bool parentHidden,
        List<SwDxfExport.Core.ScanIssue> issues,
        CancellationToken token,
        SolidWorks.Interop.sldworks.ModelDoc2 topDocument,
        ScanProgressReporter? progress,
        Dictionary<(string Path, string Configuration), SwDxfExport.Core.ModelProperties> partProperties)
    {
        var name = "Неизвестный компонент";
        string? path = null;
        string? configuration = null;
        var kind = SwDxfExport.Core.DocumentKind.Unknown;

        try
        {
            name = component.Name2;
            var suppression = (SolidWorks.Interop.swconst.swComponentSuppressionState_e)component.GetSuppression2();
            path = component.GetPathName();
            configuration = component.ReferencedConfiguration;
            // The kind is first guessed from the file extension, so nodes that never load still
            // show a type. It is replaced by the loaded document's real type further down.
            kind = GetKindFromPath(path);

            // A suppressed component becomes LoadFailed only when its path is rooted, it is not
            // virtual and no file exists there, for example a saved path pointing to a deleted
            // file. Every other suppressed component is reported as Lightweight.
            if (suppression == SolidWorks.Interop.swconst.swComponentSuppressionState_e.swComponentSuppressed)
            {
                if (!string.IsNullOrEmpty(path) && Path.IsPathRooted(path)
                    && !component.IsVirtual && !File.Exists(path))
                    return create(SwDxfExport.Core.ComponentState.LoadFailed, "Внешний файл отсутствует или недоступен по сохранённому пути.");
                return create(SwDxfExport.Core.ComponentState.Lightweight);
            }

            if (suppression == SolidWorks.Interop.swconst.swComponentSuppressionState_e.swComponentInternalIdMismatch)
                return create(SwDxfExport.Core.ComponentState.LoadFailed, "Внутренний идентификатор файла не совпадает с сохранённой ссылкой сборки.");

            // Only the two lightweight and two resolved states continue. Any other value becomes
            // LoadFailed with its numeric code in the reason.
            var lightweight = suppression
                is SolidWorks.Interop.swconst.swComponentSuppressionState_e.swComponentLightweight
                or SolidWorks.Interop.swconst.swComponentSuppressionState_e.swComponentFullyLightweight;
            var resolved = suppression
                is SolidWorks.Interop.swconst.swComponentSuppressionState_e.swComponentFullyResolved
                or SolidWorks.Interop.swconst.swComponentSuppressionState_e.swComponentResolved;
            if (!lightweight && !resolved)
                return create(SwDxfExport.Core.ComponentState.LoadFailed, string.Format("SOLIDWORKS вернул неизвестное состояние компонента ({0}).", (int)suppression));

            object? modelObject = null;
            var restorePending = false;
            try
            {
                modelObject = component.GetModelDoc2();
                // A lightweight component is resolved unless its path names an assembly and a
                // model came back. restorePending is set before SetSuppression2, so the finally
                // returns the component to lightweight even when resolving fails or the scan is
                // cancelled.
                if (lightweight
                    && (modelObject is null || kind != SwDxfExport.Core.DocumentKind.Assembly))
                {
                    token.ThrowIfCancellationRequested();
                    Release(modelObject);
                    modelObject = null;
                    restorePending = true;
                    var result = component.SetSuppression2(
                        (int)SolidWorks.Interop.swconst.swComponentSuppressionState_e.swComponentResolved);
                    // Only a fully resolved result counts; any other return code is reported with
                    // its value.
                    if (result != (int)SolidWorks.Interop.swconst.swComponentSuppressionState_e.swComponentFullyResolved)
                        return create(SwDxfExport.Core.ComponentState.LoadFailed,
                            string.Format("Не удалось загрузить облегчённый компонент (код SOLIDWORKS {0}).", result));
                    token.ThrowIfCancellationRequested();
                    modelObject = component.GetModelDoc2();
                }

                if (modelObject is not SolidWorks.Interop.sldworks.ModelDoc2 model)
                    return create(SwDxfExport.Core.ComponentState.LoadFailed, "Документ компонента не загружен или недоступен по указанному пути.");

                // The path-based guess is replaced by the type of the loaded document.
                kind = GetKind(model);
                if (kind == SwDxfExport.Core.DocumentKind.Unknown)
                    return create(SwDxfExport.Core.ComponentState.LoadFailed, "Тип документа компонента не поддерживается.");

                // Hidden either through an ancestor or on the component itself. A hidden component
                // is still read and its bodies are listed; only its reported state differs.
                var hidden = parentHidden || component.IsHidden(false);
                var state = hidden
                    ? SwDxfExport.Core.ComponentState.Hidden
                    : SwDxfExport.Core.ComponentState.Loadable;

                // A sub-assembly gets no bodies of its own. Its children are read with the same
                // cache and progress reporter.
                if (kind == SwDxfExport.Core.DocumentKind.Assembly)
                    return create(state, null, ReadChildren(component, hidden, issues, token,
                        topDocument, progress, partProperties));

                // Virtual components, and components without a path or configuration, skip the
                // cache and read their properties every time.
                var partCache = !string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(configuration)
                    && !component.IsVirtual ? partProperties : null;
                var part = ReadPart(model, component, name, path, configuration, issues, token, topDocument, partCache);
                return create(state, null, null, part.Bodies, part.Properties);
            }
            finally
            {
                // The model is released before the lightweight restore, and the restore runs even
                // if the release throws. A restore failure is a SwAdapterException, so the
                // COMException handler below does not catch it and it leaves the scan.
                try { Release(modelObject); }
                finally { if (restorePending) RestoreLightweight(component, suppression, name); }
            }
        }
        catch (COMException exception)
        {
            // X8 prints a negative HRESULT as its two's-complement hex, for example -2147467259
            // appears as 80004005.
            return create(SwDxfExport.Core.ComponentState.LoadFailed,
                string.Format("Не удалось прочитать компонент SOLIDWORKS (HRESULT 0x{0:X8}).", exception.ErrorCode));
        }

        // Local factory that captures the current name, path, configuration and kind, so every
        // early return reports the values read so far.
        SwDxfExport.Core.ComponentNode create(
            SwDxfExport.Core.ComponentState state,
            string? reason = null,
            IReadOnlyList<SwDxfExport.Core.ComponentNode>? children = null,
            IReadOnlyList<SwDxfExport.Core.SheetBody>? bodies = null,
            SwDxfExport.Core.ModelProperties? properties = null)
        {
            return new SwDxfExport.Core.ComponentNode(name, path, configuration, kind,
                new SwDxfExport.Core.ComponentStatus(state, reason), children, bodies, properties);
        }
    }

    /// <summary>
    /// Called after a lightweight component was resolved for reading. It does nothing if the state
    /// already equals the original. Otherwise it requests plain lightweight, whichever lightweight
    /// state the component started in, and accepts either lightweight state back. A mismatch or COM
    /// error becomes a SwAdapterException that carries the setter status and the current state.
    /// </summary>
    private static void RestoreLightweight(
        SolidWorks.Interop.sldworks.Component2 component,
        SolidWorks.Interop.swconst.swComponentSuppressionState_e original,
        string name)
    {
        var failure = "Не удалось восстановить облегчённое состояние компонента «" + name + "».";
        try
        {
            if (component.GetSuppression2() == (int)original) return;
            var setResult = component.SetSuppression2(
                (int)SolidWorks.Interop.swconst.swComponentSuppressionState_e.swComponentLightweight);
            var actual = component.GetSuppression2();
            if (actual is not ((int)SolidWorks.Interop.swconst.swComponentSuppressionState_e.swComponentLightweight
                or (int)SolidWorks.Interop.swconst.swComponentSuppressionState_e.swComponentFullyLightweight))
                throw new SwAdapterException(failure, string.Format("SetSuppression2 status: {0}, current state: {1}.", setResult, actual));
        }
        catch (COMException exception)
        {
            throw new SwAdapterException(failure, exception.ToString(), exception);
        }
    }

    /// <summary>
    /// Any document type other than assembly or part maps to Unknown, which every caller treats as
    /// unsupported.
    /// </summary>
    private static SwDxfExport.Core.DocumentKind GetKind(SolidWorks.Interop.sldworks.ModelDoc2 model)
    {
        var type = (SolidWorks.Interop.swconst.swDocumentTypes_e)model.GetType();
        return type switch
        {
            SolidWorks.Interop.swconst.swDocumentTypes_e.swDocASSEMBLY => SwDxfExport.Core.DocumentKind.Assembly,
            SolidWorks.Interop.swconst.swDocumentTypes_e.swDocPART => SwDxfExport.Core.DocumentKind.Part,
            _ => SwDxfExport.Core.DocumentKind.Unknown,
        };
    }

    /// <summary>
    /// Case-insensitive extension test: "Bracket.SLDPRT" gives Part, while null or any other
    /// extension gives Unknown.
    /// </summary>
    private static SwDxfExport.Core.DocumentKind GetKindFromPath(string? path) =>
        path?.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase) == true
            ? SwDxfExport.Core.DocumentKind.Assembly
            : path?.EndsWith(".sldprt", StringComparison.OrdinalIgnoreCase) == true
                ? SwDxfExport.Core.DocumentKind.Part
                : SwDxfExport.Core.DocumentKind.Unknown;

    /// <summary>
    /// Because the STA check applies to the owner thread itself, an adapter built on an MTA thread
    /// already fails in its constructor. COM apartments exist only on Windows, so elsewhere the
    /// owner thread alone is checked.
    /// </summary>
    private void VerifyThread()
    {
        if (!ReferenceEquals(Thread.CurrentThread, ownerThread)
            || (ownerThread.GetApartmentState() != ApartmentState.STA && RuntimeInformation.IsOSPlatform(OSPlatform.Windows)))
            throw new SwAdapterException("Вызовы SOLIDWORKS разрешены только в исходном STA-потоке адаптера.");
    }

    /// <summary>
    /// Ignores null and non-COM values, so callers can pass as-cast results or raw array items
    /// without checking them. Each call drops one reference from the runtime wrapper.
    /// </summary>
    private static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
            Marshal.ReleaseComObject(value);
    }
}
