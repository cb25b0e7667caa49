/*
 * Hosts the export view model in a WPF window and hands it the UI callbacks it needs: a folder
 * picker, a modal conflict dialog and a modal report window, each owned by this window. The
 * constructor binds the thumbnail column's visibility to the view model, restores saved bounds
 * from the current user's registry, and starts a document refresh once the window has loaded.
 * While an export runs, a normal close request cancels the export and keeps the window open, but
 * CloseForShutdown forces the close through. Settings and bounds are saved only when a close goes
 * ahead, and the view model is disposed after the window has closed.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using SwDxfExport.Core;

namespace SwDxfExport.UI;

public sealed partial class ExportWindow : Window
{
    /// <summary>
    /// Taken from the workspace, so the licence dialog uses the same service instance as the
    /// workspace.
    /// </summary>
    private readonly LicenseService license;
    private readonly ExportViewModel viewModel;
    /// <summary>
    /// Set only by CloseForShutdown; it lets OnClosing skip the cancel-while-exporting guard.
    /// </summary>
    private bool closingForShutdown;

    internal ExportWindow(ScanWorkspace workspace, SettingsService settingsService)
    {
        license = workspace.License;
        InitializeComponent();
        Title = WindowTitle;
        // The synchronization context is built on this window's dispatcher, so work posted through
        // it runs on this window's thread.
        viewModel = new ExportViewModel(
            workspace,
            new DispatcherSynchronizationContext(Dispatcher),
            folder => ChooseFolder(this, folder),
            settingsService,
            ResolveConflict,
            ShowReport);
        DataContext = viewModel;
        // Set in code because a DataGridColumn is not part of the visual tree and does not inherit
        // the window's DataContext, so the binding names the view model as its explicit Source.
        BindingOperations.SetBinding(
            PartThumbnailColumn,
            DataGridColumn.VisibilityProperty,
            new Binding(nameof(ExportViewModel.ShowThumbnails))
            {
                Source = viewModel,
                Converter = new BooleanToVisibilityConverter()
            });
        // Runs before the window is shown, so the manual startup location set there takes effect.
        RestorePlacement();
        // Waiting for Loaded means the refresh starts only after the window is on screen.
        Loaded += async (_, _) => await viewModel.RefreshDocumentAsync();
    }

    public static string CommandTitle => WindowText.Get("CommandTitle");

    public static string WindowTitle => WindowText.Get("ProductionWindowTitle");

    public static string AddinDescription => WindowText.Get("AddinDescription");

    /// <summary>
    /// Called by the host on shutdown; the flag makes OnClosing let the close through even during
    /// an export.
    /// </summary>
    internal void CloseForShutdown()
    {
        closingForShutdown = true;
        Close();
    }

    /// <summary>
    /// Example: a user close during an export executes CancelCommand and sets Cancel, so nothing is
    /// saved and the window stays open. base.OnClosing runs first, and the save step checks
    /// e.Cancel after both decisions.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (viewModel.IsExporting && !closingForShutdown)
        {
            viewModel.CancelCommand.Execute(null);
            e.Cancel = true;
        }

        if (!e.Cancel)
        {
            viewModel.SaveCurrentSettings();
            SavePlacement();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        viewModel.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Any outcome other than OK, such as the dialog being closed, counts as skipping this request,
    /// with All false so the next conflict asks again.
    /// </summary>
    private (ConflictResolution Resolution, bool All) ResolveConflict(
        ExportConflictKind kind,
        ExportRequest request)
    {
        var dialog = new ExportConflictWindow(kind, request) { Owner = this };
        return dialog.ShowDialog() == true
            ? (dialog.Resolution, dialog.All)
            : (ConflictResolution.Skip, false);
    }

    /// <summary>
    /// Blocks until the report window closes; the report gets the thumbnail setting's value at this
    /// moment.
    /// </summary>
    private void ShowReport(ExportReportViewModel report)
        => new ExportReportWindow(report, viewModel.ShowThumbnails) { Owner = this }.ShowDialog();

    private void OnSupportClick(object sender, RoutedEventArgs args)
        => ProductLinks.Open(this, "https://vendor.example/support");

    private void OnAboutClick(object sender, RoutedEventArgs args)
        => new AboutWindow { Owner = this }.ShowDialog();

    private void OnLicenseClick(object sender, RoutedEventArgs args)
        => new LicenseWindow(license) { Owner = this }.ShowDialog();

    /// <summary>
    /// The editor gets the selected grid row, or null when nothing or a non-row item is selected.
    /// Its folder picker is owned by the settings dialog, so it opens over that dialog.
    /// </summary>
    private void OnSettingsClick(object sender, RoutedEventArgs args)
    {
        var dialog = new SettingsWindow { Owner = this };
        dialog.Bind(viewModel.CreateSettingsEditor(
            PositionsGrid.SelectedItem as SheetPositionRow,
            folder => ChooseFolder(dialog, folder)));
        dialog.ShowDialog();
    }

    /// <summary>
    /// If the previous folder no longer exists, the browser starts from an empty path. Returns the
    /// chosen path, or null when the user cancels.
    /// </summary>
    private static string? ChooseFolder(Window window, string previous)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = WindowText.Destination,
            SelectedPath = System.IO.Directory.Exists(previous) ? previous : ""
        };

        // The WPF handle is wrapped as an IWin32Window so the Windows Forms dialog is modal to the
        // given window.
        var owner = new FolderDialogOwner(new WindowInteropHelper(window).Handle);
        return dialog.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK
            ? dialog.SelectedPath
            : null;
    }

    /// <summary>
    /// Anything selected that is not a ComponentNode clears the view model's selection to null.
    /// </summary>
    private void OnTreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object?> args)
    {
        if (DataContext is ExportViewModel view)
        {
            view.SelectedNode = args.NewValue as ComponentNode;
        }
    }

    /// <summary>
    /// Space toggles the check mark of the focused row, but only when no export is running and no
    /// modifier key is held.
    /// </summary>
    private void OnPositionsKeyDown(object sender, KeyEventArgs args)
    {
        if (viewModel.IsExporting || args.Key != Key.Space || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }

        var grid = (DataGrid)sender;
        // The row is taken from the element that raised the key, or, when the grid itself has
        // focus, from its current item.
        var row = ((args.OriginalSource as FrameworkElement)?.DataContext as SheetPositionRow)
            ?? (args.OriginalSource == grid ? grid.CurrentItem as SheetPositionRow : null);
        if (row is null)
        {
            return;
        }

        // Repeats are also marked handled, so holding Space toggles the row once and the grid's
        // own key handling does not see the key.
        args.Handled = true;
        if (!args.IsRepeat)
        {
            row.IsChecked = !row.IsChecked;
        }
    }

    private static string PlacementKey => @"Software\SwDxfExport\Window";

    private void RestorePlacement()
    {
        // The position is restored only while it is still reachable on a real display.
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(PlacementKey);
            if (key?.GetValue("Bounds") is not string encoded)
            {
                return;
            }

            // Parses the text that SavePlacement stored; a malformed value throws and is logged by
            // the catch below.
            var restored = Rect.Parse(encoded);
            var desktop = new Rect(
                SystemParameters.VirtualScreenLeft,
                SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth,
                SystemParameters.VirtualScreenHeight);
            var intersection = Rect.Intersect(restored, desktop);
            // Example: with a 1920-pixel-wide virtual screen, saved bounds at Left 1870 and Width
            // 800 overlap it by only 50 pixels, so they are dropped and the default location
            // stays. Bounds smaller than the window's minimum size are rejected too.
            if (intersection.Width < 100 || intersection.Height < 100
                || restored.Width < MinWidth || restored.Height < MinHeight)
            {
                return;
            }

            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = restored.Left;
            Top = restored.Top;
            Width = restored.Width;
            Height = restored.Height;
        }
        catch (Exception error)
        {
            TraceLog.Current.Warning("Не удалось восстановить положение окна.", error.ToString());
        }
    }

    /// <summary>
    /// RestoreBounds holds the normal-state position and size even while the window is maximized or
    /// minimized. It is empty if the window was never shown, and in that case nothing is saved.
    /// </summary>
    private void SavePlacement()
    {
        try
        {
            if (RestoreBounds.IsEmpty)
            {
                return;
            }

            // CreateSubKey opens the key, or creates it on the first save.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(PlacementKey)!;
            key.SetValue("Bounds", RestoreBounds.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception error)
        {
            TraceLog.Current.Warning("Не удалось сохранить положение окна.", error.ToString());
        }
    }

    private sealed class FolderDialogOwner : System.Windows.Forms.IWin32Window
    {
        public FolderDialogOwner(IntPtr handle) => Handle = handle;

        public IntPtr Handle { get; }
    }
}
