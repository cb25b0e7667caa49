/*
 * Opens the export window on a dedicated background STA thread with its own dispatcher, separate
 * from the calling thread. The host builds one ScanWorkspace, carrying a licence service, and one
 * settings service, and passes both to each window it opens. Show creates the window on the first
 * call and afterwards only restores and activates it. Dispose releases the workspace, then posts a
 * forced close and a dispatcher shutdown to the UI thread. RunPreview follows the same path with a
 * test adapter and temporary folders, blocking until the preview window closes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SwDxfExport.Core;
using SwDxfExport.Core.Testing;

namespace SwDxfExport.UI;

public sealed class ExportWindowHost : IDisposable
{
    private readonly ScanWorkspace workspace;
    private readonly SettingsService settingsService;
    /// <summary>
    /// Dispatcher of the UI thread; it stays null until the first Show starts that thread.
    /// </summary>
    private Dispatcher? windowDispatcher;
    /// <summary>
    /// Touched only on the UI thread; the window's Closed handler resets it to null, so the next
    /// Show builds a new window.
    /// </summary>
    private ExportWindow? window;

    public ExportWindowHost(ISolidWorksAdapter adapter, SettingsService? settingsService = null)
        : this(
            adapter,
            settingsService,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SwDxfExport"))
    {
    }

    private ExportWindowHost(ISolidWorksAdapter adapter, SettingsService? settingsService, string licenseFolder)
    {
        this.settingsService = settingsService ?? new SettingsService();
        // This context uses the dispatcher of the thread constructing the host, not the UI thread
        // that Show starts.
        workspace = new ScanWorkspace(adapter, new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher))
        {
            License = new LicenseService(licenseFolder)
        };
    }

    public void Show() => Show(null);

    /// <summary>
    /// Inside the posted callback, CurrentDispatcher is the UI thread's dispatcher, so the shutdown
    /// ends that thread's Dispatcher.Run loop. Nothing is posted if Show was never called.
    /// </summary>
    public void Dispose()
    {
        workspace.Dispose();
        windowDispatcher?.BeginInvoke(() =>
        {
            window?.CloseForShutdown();
            Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
        });
    }

    /// <summary>
    /// Runs a nested frame on the calling thread until the window's Closed callback posts
    /// frame.Continue = false back to it; the using declaration then disposes the host.
    /// </summary>
    public static void RunPreview()
    {
        var dispatcher = Dispatcher.CurrentDispatcher;
        var frame = new DispatcherFrame();
        var adapter = TestScenarios.TwoConfigurations();
        adapter.ScanDelay = TimeSpan.FromSeconds(2);
        var settingsService = new SettingsService(Path.Combine(Path.GetTempPath(), "SwDxfExport.Preview"));
        using var host = new ExportWindowHost(
            adapter,
            settingsService,
            Path.Combine(Path.GetTempPath(), "SwDxfExport.Preview"));
        host.Show(() => dispatcher.BeginInvoke(() => frame.Continue = false));
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// The closed callback runs on the UI thread, either when the window closes or when opening it
    /// fails.
    /// </summary>
    private void Show(Action? closed)
    {
        if (windowDispatcher is null)
        {
            // The new thread hands back its dispatcher through the TaskCompletionSource, and the
            // caller blocks on it, so windowDispatcher is set before anything is posted.
            var ready = new TaskCompletionSource<Dispatcher>();
            var thread = new Thread(() =>
            {
                ready.SetResult(Dispatcher.CurrentDispatcher);
                Dispatcher.Run();
            })
            {
                // A background thread does not keep the process alive; STA is required for WPF
                // windows.
                IsBackground = true,
                Name = "SwDxfExport UI"
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            windowDispatcher = ready.Task.GetAwaiter().GetResult();
        }

        windowDispatcher.BeginInvoke(() =>
        {
            try
            {
                // Example: calling Show again while the window is open and minimized restores it
                // to Normal and activates it rather than opening a second window.
                if (window is null)
                {
                    var current = new ExportWindow(workspace, settingsService);
                    current.Closed += (_, _) =>
                    {
                        window = null;
                        closed?.Invoke();
                    };
                    current.Show();
                    // Assigned only after Show succeeds; if construction or Show throws, window
                    // stays null and the next Show tries again.
                    window = current;
                }
                else
                {
                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }

                    window.Activate();
                }
            }
            catch (Exception error)
            {
                TraceLog.Current.Error("Не удалось открыть окно экспорта.", error);
                closed?.Invoke();
            }
        });
    }
}
