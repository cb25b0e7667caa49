/*
 * Backs the export window: it reads the active assembly, runs a cancellable background scan whose
 * sheet-metal positions become checkable rows, and filters those rows by component branch,
 * material, thickness and search text. Scan and export share one busy state and one
 * ActiveCancellation source, and RefreshCommands re-evaluates every command together, so the two
 * jobs cannot overlap. Checking rows recomputes the selected count and the duplicate target names.
 * Export re-checks the licence, builds one request per checked row, settles file conflicts through
 * the supplied dialog callback and passes the ready requests to the workspace. Each run produces a
 * report that can open at once or later, and settings are loaded from and saved back to the
 * optional settings service.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Data;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SwDxfExport.Core;

namespace SwDxfExport.UI;

/// <summary>Состояние окна экспорта DXF.</summary>
public sealed class ExportViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly ScanWorkspace workspace;
    private readonly SettingsService settingsService;
    private readonly SynchronizationContext uiContext;
    /// <summary>
    /// Replaced on each successful scan. A report keeps the instance that was current when its
    /// export ran.
    /// </summary>
    private PartThumbnails thumbnails;
    private readonly Func<string, string?> chooseFolder;
    private readonly WindowCommand scanCommand;
    private readonly WindowCommand cancelCommand;
    private readonly WindowCommand browseCommand;
    private readonly WindowCommand exportCommand;
    private readonly WindowCommand selectVisibleCommand;
    private readonly WindowCommand clearVisibleCommand;
    /// <summary>
    /// View over the rows list. MatchesFilters decides which rows are visible, so every filter
    /// change has to end in RefreshRows for the view to re-evaluate them.
    /// </summary>
    private readonly ListCollectionView positionRows;
    private readonly PositionAggregator aggregator = new();
    private readonly List<SheetPositionRow> rows = new();
    /// <summary>
    /// Aggregated positions from the last successful scan. SelectedNode builds its branch set from
    /// this list, and CreateSettingsEditor passes it to the editor.
    /// </summary>
    private IReadOnlyList<SheetPosition> positions = Array.Empty<SheetPosition>();
    /// <summary>
    /// Positions under the selected component branch. Null means no branch filter, so the whole
    /// assembly is shown.
    /// </summary>
    private HashSet<SheetPosition>? branchPositions;
    private string fileNameTemplate;
    private FilterOption<string>? materialFilter;
    private FilterOption<double?>? thicknessFilter;
    private string searchText = "";
    /// <summary>
    /// Set while SetVisibleSelection changes many rows, so OnRowChanged skips the per-row selection
    /// update and one update runs at the end instead.
    /// </summary>
    private bool updatingSelection;

    /// <summary>Зачитывает текущие настройки.</summary>
    public ExportViewModel(
        ScanWorkspace workspace,
        SynchronizationContext uiContext,
        Func<string, string?> chooseFolder,
        SettingsService? settingsService = null,
        Func<ExportConflictKind, ExportRequest, (ConflictResolution Resolution, bool ApplyToAll)>? resolveConflict = null,
        Action<ExportReportViewModel>? showReport = null)
    {
        this.workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        this.uiContext = uiContext ?? throw new ArgumentNullException(nameof(uiContext));
        this.chooseFolder = chooseFolder ?? throw new ArgumentNullException(nameof(chooseFolder));
        // Without a dialog callback, every conflicting request resolves to Overwrite, and
        // ApplyToAll is false so the callback is simply asked again for each request.
        this.resolveConflict = resolveConflict ?? ((_, _) => (ConflictResolution.Overwrite, false));
        this.showReport = showReport;
        this.settingsService = settingsService;
        // With no settings service, the defaults are: an empty destination folder (export stays
        // disabled until a folder is chosen, because Directory.Exists("") is false), the template
        // below, no bend lines, auto-open report on, a space as separator and no thumbnails.
        var settings = settingsService?.Load() ?? new ExportSettings(
            "",
            ExportSettings.DefaultFileNameTemplate,
            false,
            true,
            ExportSettings.DefaultFileNameSeparator,
            false);
        destinationFolder = settings.DestinationFolder;
        fileNameTemplate = settings.FileNameTemplate;
        fileNameSeparator = settings.FileNameSeparator;
        includeBendLines = settings.IncludeBendLines;
        autoOpenReport = settings.AutoOpenReport;
        showThumbnails = settings.ShowThumbnails;
        scanCommand = new WindowCommand(async () => await ScanAsync(),
            () => !disposed && !IsBusy && Document != null);
        cancelCommand = new WindowCommand(CancelOperation,
            () => !disposed && ActiveCancellation is { IsCancellationRequested: false });
        browseCommand = new WindowCommand(Browse, () => !disposed && !IsBusy);
        exportCommand = new WindowCommand(async () => await ExportAsync(), () => CanExport);
        // The null-forgiving access holds because the command is enabled only while LastReport is
        // not null and no export is running.
        reportCommand = new WindowCommand(() => this.showReport?.Invoke(LastReport!),
            () => !disposed && !IsExporting && LastReport is not null);
        // Live sorting lets the view re-sort rows when their sort properties change, without a
        // full Refresh.
        positionRows = new ListCollectionView(rows)
        {
            Filter = MatchesFilters,
            IsLiveSorting = true
        };
        selectVisibleCommand = new WindowCommand(() => SetVisibleSelection(true), CanSelectVisible);
        clearVisibleCommand = new WindowCommand(() => SetVisibleSelection(false), CanClearVisible);
        // At this point the rows list is still empty, so each option list holds only the "All"
        // entry and both filters select it.
        UpdateFilterOptions();
        // The subscription is made last so a context change cannot reach a partly built object.
        // Dispose removes it again.
        workspace.ContextChanged += OnContextChanged;
    }

    /// <summary>Вызывается после изменения свойств.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Команда расчёта списка выгрузки.</summary>
    public ICommand ScanCommand => scanCommand;
    /// <summary>Команда остановки текущей фоновой работы.</summary>
    public ICommand CancelCommand => cancelCommand;
    /// <summary>Команда выбора папки назначения.</summary>
    public ICommand BrowseCommand => browseCommand;
    /// <summary>Команда запуска выгрузки выбранных листовых заготовок.</summary>
    public ICommand ExportCommand => exportCommand;

    /// <summary>Текущая сборка модели.</summary>
    public DocumentInfo? Document { get; private set; }
    /// <summary>Имя текущей сборки или абстрактный текст состояния.</summary>
    public string DocumentName => Document?.Name ?? WindowText.Get("NoDocument");
    /// <summary>Конфигурация текущей сборки.</summary>
    public string Configuration => Document?.Configuration ?? WindowText.Get("NoConfiguration");
    /// <summary>Текущее сообщение о работе окна.</summary>
    public string? Status { get; private set; }
    /// <summary>Является ли текущее сообщение сигналом о нелицензированной пакетной выгрузке.</summary>
    public bool IsLicenseWarning { get; private set; }
    /// <summary>Краткое описание текущего этапа фонового расчёта.</summary>
    public string? ScanProgressText { get; private set; }
    /// <summary>Число обработанных вхождений.</summary>
    public int ScanProcessed { get; private set; }
    /// <summary>Полное число вхождений; ноль означает, что прогресс неопределённый.</summary>
    public int ScanTotal { get; private set; }
    /// <summary>Показывает неопределённый индикатор, пока SolidWorks ещё не дал счётчик.</summary>
    public bool IsScanProgressIndeterminate => ScanTotal <= 0 || ScanProcessed > ScanTotal;
    /// <summary>Идёт ли фоновое сканирование.</summary>
    public bool IsScanning => scanCancellation is not null;
    /// <summary>Требуется ли сканирование после изменения активной сборки.</summary>
    public bool IsStale => Snapshot is not null && (!fresh || scanRevision != workspace.ContextRevision);
    /// <summary>Последний полный снимок сборки.</summary>
    public ScanResult? Snapshot { get; private set; }
    /// <summary>Все корни найденного снимка сборки.</summary>
    public IReadOnlyList<ComponentNode> Roots { get; private set; } = Array.Empty<ComponentNode>();
    /// <summary>Список листовых позиций с текущим фильтром вида и строкой поиска.</summary>
    public ICollectionView PositionRows => positionRows;
    /// <summary>Число позиций, отображаемых текущим фильтром.</summary>
    public int VisibleCount => positionRows.Count;
    /// <summary>Позиции, отображаемые текущим фильтром вида и строкой поиска.</summary>
    public IReadOnlyList<SheetPosition> VisiblePositions => PositionRows.Cast<SheetPositionRow>().Select(row => row.Position).ToArray();
    /// <summary>Позиции, выбранные флажком.</summary>
    public IEnumerable<SheetPositionRow> CheckedRows => rows.Where(row => row.IsChecked);
    /// <summary>Команда отмечает видимые позиции.</summary>
    public ICommand SelectVisibleCommand => selectVisibleCommand;
    /// <summary>Команда снимает отметки видимых позиций.</summary>
    public ICommand ClearVisibleCommand => clearVisibleCommand;
    /// <summary>Доступные фильтры материала.</summary>
    public IReadOnlyList<FilterOption<string?>> MaterialOptions { get; private set; }
    /// <summary>Доступные фильтры толщины.</summary>
    public IReadOnlyList<FilterOption<double?>> ThicknessOptions { get; private set; }
    /// <summary>Поисковый текст, применяемый к строкам списка.</summary>
    public string SearchText
    {
        get => searchText;
        set
        {
            // Null is stored as an empty string, so MatchesFilters can call Trim without a null
            // check, and assigning null over an empty value raises no notification.
            if (searchText == (value ?? ""))
                return;
            searchText = value ?? "";
            Notify(nameof(SearchText));
            RefreshRows();
        }
    }
    /// <summary>Выбранный фильтр материала.</summary>
    public FilterOption<string>? MaterialFilter
    {
        get => materialFilter;
        set
        {
            // Comparison is by reference. UpdateFilterOptions creates new option objects after
            // every scan, so an option from an older list counts as a different filter even when
            // its value is equal.
            if (ReferenceEquals(materialFilter, value))
                return;
            materialFilter = value;
            Notify(nameof(MaterialFilter));
            RefreshRows();
        }
    }
    /// <summary>Выбранный фильтр толщины.</summary>
    public FilterOption<double?>? ThicknessFilter
    {
        get => thicknessFilter;
        set
        {
            if (ReferenceEquals(thicknessFilter, value))
                return;
            thicknessFilter = value;
            Notify(nameof(ThicknessFilter));
            RefreshRows();
        }
    }
    /// <summary>Шаблон имени файла для всех строк списка.</summary>
    public string FileNameTemplate
    {
        get => fileNameTemplate;
        set
        {
            if (fileNameTemplate == value)
                return;
            fileNameTemplate = value;
            // Names are rebuilt for every row, hidden ones included, before the notification.
            // RefreshFileNames also recomputes duplicates and command availability, because a new
            // template can create or remove name clashes among checked rows.
            RefreshFileNames();
            Notify(nameof(FileNameTemplate));
        }
    }

    private void RefreshFileNames()
    {
        // Each row builds its own preview from the current template and separator. This loop is
        // the only place where existing rows pick up a changed template or separator.
        foreach (var row in rows)
            row.UpdatePreview(fileNameTemplate, fileNameSeparator);
        UpdateSelection();
        RefreshRows();
    }

    /// <summary>Сколько позиций и строк спецификации сейчас отмечено в списке.</summary>
    public int SelectedCount { get; private set; }

    private bool includeBendLines;
    private bool showThumbnails;

    /// <summary>Включать ли линии сгиба в выгружаемые DXF.</summary>
    public bool IncludeBendLines
    {
        get => includeBendLines;
        set
        {
            if (includeBendLines == value)
                return;
            includeBendLines = value;
            Notify(nameof(IncludeBendLines));
        }
    }

    /// <summary>Показывает предварительные изображения заготовок в таблице.</summary>
    public bool ShowThumbnails
    {
        get => showThumbnails;
        set
        {
            if (showThumbnails == value)
                return;
            showThumbnails = value;
            Notify(nameof(ShowThumbnails));
        }
    }
    /// <summary>Можно ли сразу начинать выгрузку выбранных листовых заготовок.</summary>
    public bool CanExport
    {
        get
        {
            // Export needs a snapshot that matches the current assembly context, at least one
            // checked row, a file name for every checked row and an existing destination folder.
            // Any row whose name could not be built blocks the whole export.
            return !disposed
                && !IsBusy
                && Snapshot is not null
                && !IsStale
                && SelectedCount > 0
                && CheckedRows.All(row => row.FileName is not null)
                && Directory.Exists(DestinationFolder);
        }
    }

    private string destinationFolder;
    /// <summary>Папка однофайловых DXF и корень выгрузок компоновок.</summary>
    public string DestinationFolder
    {
        get => destinationFolder;
        set
        {
            if (destinationFolder == (value ?? ""))
                return;
            destinationFolder = value ?? "";
            Notify(nameof(DestinationFolder));
            // Availability depends on the folder through Directory.Exists in CanExport, so the
            // commands are re-evaluated after every change.
            RefreshCommands();
        }
    }

    private string fileNameSeparator;

    private readonly Func<ExportConflictKind, ExportRequest, (ConflictResolution Resolution, bool ApplyToAll)> resolveConflict;
    private readonly Action<ExportReportViewModel>? showReport;
    private readonly WindowCommand reportCommand;
    private readonly ExportConflictChecker conflictChecker = new(new PhysicalFileSystem());
    private CancellationTokenSource? scanCancellation;
    private CancellationTokenSource? exportCancellation;
    private ComponentNode? selectedNode;
    private int scanRevision;
    private int documentRead;
    private bool fresh;
    private bool disposed;
    private bool autoOpenReport;

    /// <summary>Ветка, выбранная в дереве компонентов; null выбирает всю сборку.</summary>
    public ComponentNode? SelectedNode
    {
        get => selectedNode;
        set
        {
            if (ReferenceEquals(selectedNode, value))
                return;
            selectedNode = value;
            // The branch set is built from the last scan's positions. A hash set keeps the per-row
            // test in MatchesFilters fast when the list is long.
            branchPositions = value is null
                ? null
                : new HashSet<SheetPosition>(aggregator.FilterBySubassembly(positions, value));
            RefreshRows();
            Notify(nameof(SelectedNode));
        }
    }

    /// <summary>Открывает редактор настроек для позиций из последнего сканирования.</summary>
    public SettingsViewModel CreateSettingsEditor(SheetPositionRow? selectedRow, Func<string, string?> chooseSettingsFolder)
        => new(
            CurrentSettings(),
            positions,
            selectedRow?.Position ?? PositionRows.Cast<SheetPositionRow>().FirstOrDefault()?.Position,
            ApplySettings,
            chooseSettingsFolder);

    /// <summary>Сохраняет текущие рабочие настройки без закрытия окна.</summary>
    public bool SaveCurrentSettings() => settingsService?.TrySave(CurrentSettings()) ?? true;

    private ExportSettings CurrentSettings() => new(
        DestinationFolder,
        FileNameTemplate,
        IncludeBendLines,
        autoOpenReport,
        fileNameSeparator,
        ShowThumbnails);

    /// <summary>
    /// Used as the editor's apply callback. It returns false and changes nothing while an export
    /// runs or when the service fails to save, so the window never shows settings that were not
    /// stored.
    /// </summary>
    private bool ApplySettings(ExportSettings settings)
    {
        if (IsExporting || settingsService is not null && !settingsService.TrySave(settings))
            return false;
        DestinationFolder = settings.DestinationFolder;
        IncludeBendLines = settings.IncludeBendLines;
        // The auto-open flag has no public property, so it is stored in the field directly and
        // only read after an export finishes.
        autoOpenReport = settings.AutoOpenReport;
        ShowThumbnails = settings.ShowThumbnails;
        var separatorChanged = fileNameSeparator != settings.FileNameSeparator;
        fileNameSeparator = settings.FileNameSeparator;
        // The template setter returns early when the template is unchanged, so a separator-only
        // change needs this explicit refresh. Example: the separator changes from " " to "_" while
        // the template stays the same, so rows are refreshed here. If the template also changes,
        // the setter below refreshes them using the separator already stored.
        if (separatorChanged && FileNameTemplate == settings.FileNameTemplate)
            RefreshFileNames();
        FileNameTemplate = settings.FileNameTemplate;
        return true;
    }

    /// <summary>Зачитывает активную сборку без расчёта DXF-списка.</summary>
    public async Task RefreshDocumentAsync()
    {
        // Each call takes a new sequence number, and only the newest read is applied. Example:
        // reads 1 and 2 overlap and read 1 finishes last; documentRead is then 2, so its result is
        // discarded.
        var read = ++documentRead;
        DocumentInfo? document;
        try { document = await workspace.ReadDocumentAsync(); }
        catch (Exception exception)
        {
            // A failed read is logged and treated as having no active document, which disables
            // scanning through the scan command's condition.
            TraceLog.Current.Warning("Не удалось получить активный документ.", exception.ToString());
            document = null;
        }
        if (disposed || read != documentRead)
            return;
        Document = document;
        Notify(nameof(DocumentName));
        Notify(nameof(Configuration));
        RefreshCommands();
    }

    /// <summary>Запускает фоновое сканирование и применяет результат на потоке окна.</summary>
    public async Task ScanAsync()
    {
        // The same test the button uses, which also stops a direct call while another job runs or
        // when there is no document.
        if (!scanCommand.CanExecute(null))
            return;
        var cts = new CancellationTokenSource();
        // Storing the source makes IsScanning and IsBusy true and enables the cancel command until
        // the finally block clears it.
        scanCancellation = cts;
        UpdateScanProgress(default);
        SetStatus("Scanning");
        Notify(nameof(IsScanning));
        RefreshCommands();
        try
        {
            // Progress is created on the window thread, so reports are posted back to it. The
            // reference check drops late reports that belong to a scan which has already ended.
            var progress = new Progress<ScanProgress>(value =>
            {
                if (ReferenceEquals(scanCancellation, cts) && !disposed)
                    UpdateScanProgress(value);
            });
            var result = await workspace.ScanAsync(cts.Token, progress);
            if (disposed)
                return;
            // Raw scan data is grouped into export positions before any state changes, so a
            // failure here leaves the previous list untouched.
            var aggregated = aggregator.Aggregate(result.Scan);
            TraceLog.Current.Info(string.Format("Сканирование завершено. Позиций: {0}.", aggregated.Count));
            Snapshot = result.Scan;
            positions = aggregated;
            // Old rows are unsubscribed before removal so they can no longer trigger selection
            // updates.
            ClearRows();
            thumbnails = new PartThumbnails(workspace);
            foreach (var position in positions)
            {
                var row = new SheetPositionRow(position, FileNameTemplate, fileNameSeparator, thumbnails);
                row.PropertyChanged += OnRowChanged;
                rows.Add(row);
            }
            Roots = Array.AsReadOnly(new[] { result.Scan.Root });
            fresh = result.Fresh;
            scanRevision = result.ContextRevision;
            // The backing fields are reset directly instead of through the SelectedNode setter,
            // which would refresh the rows before the new filter options exist.
            // UpdateFilterOptions ends with a single refresh.
            selectedNode = null;
            branchPositions = null;
            UpdateFilterOptions();
            UpdateSelection();
            Notify(nameof(Roots));
            Notify(nameof(SelectedNode));
            // When the assembly changed while the scan was running, the completion message is
            // cleared, and IsStale tells the window that another scan is needed.
            SetStatus(IsStale ? null : "ScanComplete");
        }
        catch (OperationCanceledException)
        {
            if (!disposed) SetStatus("ScanCancelled");
        }
        catch (Exception exception)
        {
            TraceLog.Current.Error("Не удалось выполнить сканирование.", exception);
            if (!disposed)
            {
                // Clearing fresh marks an existing snapshot as stale, which blocks export until a
                // scan succeeds.
                fresh = false;
                // The innermost exception carries the message and HRESULT that are formatted into
                // the status text.
                var reason = exception.GetBaseException();
                Status = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    WindowText.Get("ScanFailed"), reason.Message, reason.HResult);
                Notify(nameof(Status));
            }
        }
        finally
        {
            // The source is cleared before it is disposed, so the progress callback and
            // ActiveCancellation can no longer reach a disposed source.
            scanCancellation = null;
            cts.Dispose();
            if (!disposed)
            {
                Notify(nameof(IsScanning));
                Notify(nameof(IsStale));
                RefreshCommands();
            }
        }
    }

    private void UpdateScanProgress(ScanProgress progress)
    {
        // The default progress value used when a scan starts resets both counters to zero, which
        // shows the indeterminate indicator.
        ScanProcessed = progress.Processed;
        ScanTotal = progress.Total;
        // The count-only text is used when the total is unknown or has been exceeded. Example: 12
        // processed of 10 is shown as a plain count, while 4 of 10 uses the "of total" text.
        ScanProgressText = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            WindowText.Get(IsScanProgressIndeterminate ? "ScanProgressCount" : "ScanProgressOfTotal"),
            ScanProcessed, ScanTotal);
        Notify(nameof(ScanProcessed));
        Notify(nameof(ScanTotal));
        Notify(nameof(IsScanProgressIndeterminate));
        Notify(nameof(ScanProgressText));
    }

    /// <summary>Отключает подписку на изменения активной сборки.</summary>
    public void Dispose()
    {
        // The flag is set first. Every pending callback and the finally blocks check it and stop
        // touching the window state.
        disposed = true;
        workspace.ContextChanged -= OnContextChanged;
        // Only the running job is cancelled here. Its own finally block disposes the source.
        ActiveCancellation?.Cancel();
        foreach (var row in rows)
            row.PropertyChanged -= OnRowChanged;
    }

    /// <summary>
    /// The event can arrive on any thread, so the handling is posted to the window's
    /// synchronization context.
    /// </summary>
    private void OnContextChanged(object? sender, EventArgs args) => uiContext.Post(async state =>
    {
        if (disposed)
            return;
        Notify(nameof(IsStale));
        // A stale status is cleared unless it is the last report's restore warning, so that
        // warning stays visible after the assembly changes.
        if (!IsBusy && IsStale && (Status == null || Status != (LastReport?.Report.RestoreWarning)))
            SetStatus(null);
        RefreshCommands();
        // Re-reads the document name and configuration after the context changes. Overlapping
        // reads are settled by the sequence number in RefreshDocumentAsync.
        await RefreshDocumentAsync();
    }, null);

    private void Browse()
    {
        // The callback receives the current folder as its starting point. Null means the user
        // dismissed the picker, and the folder is kept.
        var path = chooseFolder(DestinationFolder);
        if (path is not null)
            DestinationFolder = path;
    }

    private void CancelOperation()
    {
        // The command is enabled only while a source exists and has not been cancelled yet, which
        // makes the null-forgiving access hold. The refresh then disables the button.
        ActiveCancellation!.Cancel();
        cancelCommand.Refresh();
    }

    private void ClearRows()
    {
        foreach (var row in rows)
            row.PropertyChanged -= OnRowChanged;
        rows.Clear();
    }

    /// <summary>
    /// A row is visible only when it passes every active filter. A null filter value means "All".
    /// Example: material "steel" matches a row whose material is "Steel", because the comparison
    /// ignores case, while a thickness filter of 2 hides a row of 1.5.
    /// </summary>
    private bool MatchesFilters(object item)
    {
        var row = (SheetPositionRow)item;
        var material = MaterialFilter?.Value;
        var thickness = ThicknessFilter?.Value;
        // The search text is trimmed, so text made only of spaces applies no search.
        var search = SearchText.Trim();
        return (branchPositions is null || branchPositions.Contains(row.Position))
            && (material is null || StringComparer.CurrentCultureIgnoreCase.Equals(material, row.Material))
            && (!thickness.HasValue || thickness.Value == row.Thickness)
            && (search.Length == 0 || row.Matches(search));
    }

    /// <summary>
    /// Rebuilds both option lists from the current rows and keeps the previous choices when those
    /// values still exist. Otherwise it falls back to the "All" entry at index 0.
    /// </summary>
    private void UpdateFilterOptions()
    {
        var previousMaterial = MaterialFilter?.Value;
        var previousThickness = ThicknessFilter?.Value;
        var materials = new List<FilterOption<string?>> { new(null, WindowText.Get("All")) };
        // Materials are merged without regard to case, and an empty material is given a separate
        // label so its entry is not blank.
        materials.AddRange(rows.Select(row => row.Material).Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
            .Select(value => new FilterOption<string?>(value, value.Length == 0 ? WindowText.Get("NoMaterial") : value)));
        var thicknesses = new List<FilterOption<double?>> { new(null, WindowText.Get("All")) };
        thicknesses.AddRange(rows.Select(row => row.Thickness).Distinct().OrderBy(value => value)
            .Select(value => new FilterOption<double?>(value, value.ToString("R", System.Globalization.CultureInfo.CurrentCulture))));
        MaterialOptions = materials.AsReadOnly();
        ThicknessOptions = thicknesses.AsReadOnly();
        Notify(nameof(MaterialOptions));
        Notify(nameof(ThicknessOptions));
        // The fields are set directly instead of through the setters, so the rows are refreshed
        // once below rather than once per filter.
        materialFilter = materials.FirstOrDefault(option =>
            StringComparer.CurrentCultureIgnoreCase.Equals(option.Value, previousMaterial)) ?? materials[0];
        thicknessFilter = thicknesses.FirstOrDefault(option => option.Value == previousThickness) ?? thicknesses[0];
        Notify(nameof(MaterialFilter));
        Notify(nameof(ThicknessFilter));
        RefreshRows();
    }

    private void RefreshRows()
    {
        // The view re-runs MatchesFilters for every row, and the counts and selection commands
        // that depend on the visible set are then re-announced.
        PositionRows.Refresh();
        Notify(nameof(VisiblePositions));
        Notify(nameof(VisibleCount));
        RefreshSelectionCommands();
    }

    private bool CanSelectVisible()
    {
        return !disposed && !IsBusy
            && PositionRows.Cast<SheetPositionRow>().Any(row => row.CanCheck && !row.IsChecked);
    }

    private bool CanClearVisible()
    {
        return !disposed && !IsBusy && PositionRows.Cast<SheetPositionRow>().Any(row => row.IsChecked);
    }

    private void SetVisibleSelection(bool isChecked)
    {
        updatingSelection = true;
        try
        {
            // The visible rows are copied first, so the loop runs over a fixed set while the row
            // changes notify the live-sorted view.
            foreach (var row in PositionRows.Cast<SheetPositionRow>().ToArray())
                row.IsChecked = isChecked;
        }
        finally
        {
            // The per-row updates are suppressed during the loop, so one recount and one duplicate
            // check run at the end. Example: 200 visible rows cause one update instead of 200.
            updatingSelection = false;
            UpdateSelection();
        }
    }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only check changes affect the count and the duplicate detection. Other row property
        // changes are ignored.
        if (args.PropertyName == nameof(SheetPositionRow.IsChecked) && !updatingSelection)
            UpdateSelection();
    }

    private void UpdateSelection()
    {
        var checkedRows = CheckedRows.ToArray();
        SelectedCount = checkedRows.Length;
        // Duplicates are looked for only among checked rows that have a file name, keyed by
        // relative folder plus file name. Example: two checked rows that both resolve to sub/A.dxf
        // are flagged, while A.dxf in two different folders is not.
        var duplicates = new HashSet<SheetPositionRow>(
            ExportConflictChecker.FindDuplicateNames(
                    checkedRows.Where(row => row.FileName is not null),
                    row => Path.Combine(row.RelativeDestinationFolder, row.FileName!))
                .SelectMany(group => group));

        // Every row gets a status, including unchecked ones, so a row stops showing as a duplicate
        // once its partner is unchecked.
        foreach (var row in rows)
            row.UpdateStatus(duplicates.Contains(row));
        Notify(nameof(SelectedCount));
        RefreshCommands();
    }

    private void RefreshSelectionCommands()
    {
        selectVisibleCommand.Refresh();
        clearVisibleCommand.Refresh();
    }

    private void SetStatus(string? key)
    {
        Status = key is null ? null : WindowText.Get(key);
        // The licence flag follows the status key, so any other status or null clears it.
        IsLicenseWarning = key == "LicenseBatchLimit";
        Notify(nameof(IsLicenseWarning));
        Notify(nameof(Status));
    }

    /// <summary>
    /// Re-evaluates every command and the derived availability flags. It is called after any change
    /// to busy state, selection, folder or staleness.
    /// </summary>
    private void RefreshCommands()
    {
        scanCommand.Refresh();
        cancelCommand.Refresh();
        browseCommand.Refresh();
        exportCommand.Refresh();
        reportCommand.Refresh();
        Notify(nameof(CanEditExport));
        RefreshSelectionCommands();
        Notify(nameof(CanExport));
    }

    /// <summary>Вызывает <see cref="PropertyChanged"/> для указанного свойства.</summary>
    private void Notify(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>Открывает журнал последней выгрузки.</summary>
    public ICommand ReportCommand => reportCommand;
    /// <summary>Журнал последней фоновой выгрузки.</summary>
    public ExportReportViewModel? LastReport { get; private set; }
    /// <summary>Выполняется ли фоновая выгрузка.</summary>
    public bool IsExporting => exportCancellation is not null;
    /// <summary>Любая фоновая задача окна. Даёт одно согласованное состояние доступности для команд и кнопок.</summary>
    public bool IsBusy => IsScanning || IsExporting;
    /// <summary>Доступны ли настройки выгрузки: таблицу и фильтры нельзя менять во время выгрузки.</summary>
    public bool CanEditExport => !IsExporting;
    /// <summary>Число обработанных выгрузкой позиций.</summary>
    public int ExportProcessed { get; private set; }
    /// <summary>Полное число позиций текущей выгрузки.</summary>
    public int ExportTotal { get; private set; }
    /// <summary>Текущая позиция и индикатор общей выгрузки.</summary>
    public string? ExportProgressText { get; private set; }

    /// <summary>
    /// Export takes priority, although both sources are never set at the same time because each job
    /// requires the window not to be busy.
    /// </summary>
    private CancellationTokenSource? ActiveCancellation => exportCancellation ?? scanCancellation;

    /// <summary>Выполняет актуальную выгрузку в фоне после проверки конфликтов и прав.</summary>
    public async Task ExportAsync()
    {
        if (!CanExport)
            return;
        // From here until the finally block, IsExporting is true, which disables scanning,
        // browsing, editing and the report command.
        var cts = new CancellationTokenSource();
        exportCancellation = cts;
        // Rows are locked so their checks cannot change while requests are built from CheckedRows.
        foreach (var row in rows)
            row.SelectionLocked = true;
        UpdateExportProgress(null, 0, SelectedCount);
        SetStatus("CheckingConflicts");
        Notify(nameof(IsExporting));
        RefreshCommands();
        ExportReportViewModel? completedReport = null;
        try
        {
            var licensedStore = workspace.License;
            // The licence is read off the window thread. Without a licence store, batch export is
            // always allowed.
            var license = licensedStore is null
                ? null
                : await Task.Run(licensedStore.ReadInstalled, cts.Token);
            cts.Token.ThrowIfCancellationRequested();
            bool allowBatch = licensedStore is null || license is not null;
            // An unlicensed user may export only a single checked row. Example: 3 rows checked and
            // no licence found stops here with the licence warning.
            if (!allowBatch && SelectedCount > 1)
            {
                SetStatus("LicenseBatchLimit");
                return;
            }
            // The destination is made absolute once, and each row's relative folder is combined
            // with it.
            var folder = Path.GetFullPath(DestinationFolder);
            var requests = new List<ExportRequest>();
            foreach (var row in CheckedRows)
            {
                var destination = Path.Combine(folder, row.RelativeDestinationFolder);
                var name = DxfFileNameBuilder.Build(FileNameTemplate, row.Position, destination, fileNameSeparator);
                // The first row whose name cannot be built stops the export and shows that row's
                // error. No files have been written at this point.
                if (!name.IsValid)
                {
                    Status = name.Error;
                    Notify(nameof(Status));
                    return;
                }
                requests.Add(new ExportRequest(
                    row.Position,
                    destination,
                    name.FileName,
                    IncludeBendLines));
            }
            var conflicts = await CheckConflictsAsync(requests.ToArray(), cts.Token);
            cts.Token.ThrowIfCancellationRequested();
            // Only the first destination problem is shown, and the export does not start while any
            // exists.
            if (conflicts.DestinationIssues.Count > 0)
            {
                var issue = conflicts.DestinationIssues[0];
                TraceLog.Current.Warning(issue.Message, issue.TechnicalDetails);
                Status = issue.Message;
                Notify(nameof(Status));
                return;
            }
            if (disposed)
                return;
            // The assembly may have changed while the licence read or the conflict dialogs were
            // awaited. The export requires the scan to match the current context.
            if (IsStale)
            {
                SetStatus("RescanRequired");
                return;
            }
            ExportRunResult? exportResult = null;
            if (conflicts.CanStart)
            {
                // The batch rule is checked again on the requests that survived conflict
                // resolution, now also against licence expiry. Example: 2 ready requests with a
                // licence whose ExpiresAt has passed stop here, while a single request continues.
                if (licensedStore is not null
                    && conflicts.ReadyRequests.Count > 1
                    && (license is null || DateTimeOffset.UtcNow >= license.ExpiresAt))
                {
                    SetStatus("LicenseBatchLimit");
                    return;
                }

                SetStatus("Exporting");
                UpdateExportProgress(null, 0, conflicts.ReadyRequests.Count);
                var progress = new Progress<ExportProgress>(value =>
                {
                    if (ReferenceEquals(exportCancellation, cts) && !disposed)
                        UpdateExportProgress(value.CurrentRequest, value.Processed, value.Total);
                });
                TraceLog.Current.Info(string.Format("Начата выгрузка. Позиций: {0}.", conflicts.ReadyRequests.Count));
                // The scan revision is passed along with the requests, so the workspace can check
                // them against the context they were built from.
                exportResult = await workspace.ExportAsync(conflicts.ReadyRequests.ToArray(),
                    scanRevision, allowBatch, progress, cts.Token);
            }
            if (disposed)
                return;
            // A report is built even when the export did not start, in which case it holds only
            // the conflict check result.
            var report = new ExportReport(Snapshot!, exportResult, conflicts);
            completedReport = new ExportReportViewModel(report, folder, thumbnails);
            LastReport = completedReport;
            if (exportResult is not null)
            {
                foreach (var item in exportResult.Items)
                {
                    if (item.Result.Status == ExportItemStatus.Failed)
                        TraceLog.Current.Warning(item.Result.Reason!, item.TechnicalDetails);
                }
                TraceLog.Current.Info(exportResult.IsCancelled ? "Выгрузка отменена." : "Выгрузка завершена.");
            }
            // A restore warning takes priority over the completion message and stays visible
            // through later context changes (see OnContextChanged).
            if (exportResult?.RestoreWarning is not null)
            {
                TraceLog.Current.Warning(exportResult.RestoreWarning, exportResult.RestoreTechnicalDetails);
                Status = exportResult.RestoreWarning;
                Notify(nameof(Status));
            }
            else
                SetStatus(exportResult?.IsCancelled == true ? "ExportCancelled" : "ExportComplete");
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            if (!disposed) SetStatus("ExportCancelled");
        }
        catch (Exception exception)
        {
            TraceLog.Current.Error("Не удалось выполнить экспорт.", exception);
            // A failure after the assembly has changed is reported as needing a rescan, not as a
            // plain export failure.
            if (!disposed) SetStatus(IsStale ? "RescanRequired" : "ExportFailed");
        }
        finally
        {
            // Every path clears the source and unlocks the rows, including the early returns
            // inside the try block. Those returns leave completedReport null, so no report opens.
            exportCancellation = null;
            cts.Dispose();
            foreach (var row in rows)
                row.SelectionLocked = false;
            if (!disposed)
            {
                Notify(nameof(IsExporting));
                RefreshCommands();
            }
        }
        // The report opens only after the finally block has restored the idle state, so the window
        // is usable again behind the report.
        if (completedReport is not null && autoOpenReport && !disposed)
            showReport?.Invoke(completedReport);
    }

    private async Task<ExportConflictCheckResult> CheckConflictsAsync(ExportRequest[] requests, CancellationToken token)
    {
        // The first pass runs without any decisions. It returns unchanged when there are
        // destination problems, no conflicts, or the context has gone stale, since export will
        // stop in those cases anyway.
        var result = await Task.Run(() => conflictChecker.Check(requests, null, false, true), token);
        token.ThrowIfCancellationRequested();
        if (result.DestinationIssues.Count > 0 || result.Conflicts.Count == 0 || IsStale)
            return result;

        var decisions = new Dictionary<ExportRequest, ConflictResolution>();
        // Conflicts with existing files are settled before duplicate names. A choice applied to
        // all requests holds only within its own kind, because it is reset for each kind.
        foreach (var kind in new[] { ExportConflictKind.ExistingOutputFile, ExportConflictKind.DuplicateRequestedName })
        {
            ConflictResolution? sessionDecision = null;
            foreach (var conflict in result.Conflicts.Where(item => item.Kind == kind))
            {
                var hasExplicitOverwrite = false;
                foreach (var request in conflict.Requests)
                {
                    token.ThrowIfCancellationRequested();
                    // A request can appear in more than one conflict. Once it is set to Overwrite,
                    // it is not asked about again.
                    if (decisions.TryGetValue(request, out var current) && current == ConflictResolution.Overwrite)
                        continue;
                    ConflictResolution resolution;
                    if (hasExplicitOverwrite)
                        resolution = ConflictResolution.Overwrite;
                    else if (sessionDecision is { } remembered)
                        resolution = remembered;
                    else
                    {
                        var chosen = resolveConflict(kind, request);
                        if (chosen.Resolution == ConflictResolution.Cancel)
                        {
                            // Cancel in the dialog cancels the whole export through its source.
                            // The token comes from that source, so the next line throws and
                            // ExportAsync reports the export as cancelled.
                            exportCancellation!.Cancel();
                            token.ThrowIfCancellationRequested();
                        }
                        resolution = chosen.Resolution;
                        if (chosen.ApplyToAll)
                            sessionDecision = resolution;
                    }

                    if (kind == ExportConflictKind.ExistingOutputFile
                        && resolution == ConflictResolution.Overwrite)
                        hasExplicitOverwrite = true;
                    decisions[request] = resolution;
                }
            }
        }
        // The second pass applies the collected decisions and works out which requests are ready
        // to start.
        return await Task.Run(() => conflictChecker.Check(requests, decisions, false, false), token);
    }

    private void UpdateExportProgress(ExportRequest? request, int processed, int total)
    {
        ExportProcessed = processed;
        ExportTotal = total;
        // A dash stands in for the file name before the first request starts. Example: processed 0
        // of total 5 shows the dash with 0 and 5.
        ExportProgressText = string.Format(WindowText.Get("ExportProgress"), request?.FileName ?? "—", processed, total);
        Notify(nameof(ExportProcessed));
        Notify(nameof(ExportTotal));
        Notify(nameof(ExportProgressText));
    }

}
