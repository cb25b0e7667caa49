/*
 * Shows the licence state and this machine's code, and lets the user copy the code, import a
 * licence file or open an order page carrying the code. Loading and importing run the WMI queries
 * and file work in a thread-pool task, then update the controls after the await on the UI thread.
 * When loading finds no machine code, the copy, import and buy buttons are disabled. Feedback text
 * is dark red and semi-bold for errors and is reset to the default style for success.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using SwDxfExport.Core;

namespace SwDxfExport.UI;

internal sealed partial class LicenseWindow : Window
{
    private readonly LicenseService service;

    public LicenseWindow(LicenseService service)
    {
        this.service = service;
        InitializeComponent();
        Loaded += LoadLicense;
    }

    private async void LoadLicense(object sender, RoutedEventArgs args)
    {
        // Unsubscribes itself so the load runs only once even if Loaded fires again.
        Loaded -= LoadLicense;
        Mode.Text = WindowText.Get("LicenseChecking");
        // Both reads run in one task off the UI thread; the machine code is read here and again
        // inside ReadInstalled's validation.
        var (machineCode, installed) = await Task.Run(() => (service.ReadMachineCode(), service.ReadInstalled()));
        ShowMode(installed);
        // An installed licence's stored code takes precedence over the freshly read one; with
        // neither, the box stays empty.
        MachineCode.Text = installed?.MachineCode ?? machineCode ?? "";
        CopyButton.IsEnabled = MachineCode.Text.Length > 0;
        ImportButton.IsEnabled = CopyButton.IsEnabled;
        BuyButton.IsEnabled = CopyButton.IsEnabled;
        if (!CopyButton.IsEnabled)
        {
            ShowFeedback(nameof(WindowText.LicenseMachineUnavailable), true);
        }
    }

    /// <summary>
    /// The machine code is escaped so it is safe to place in the query string.
    /// </summary>
    private void BuyClick(object sender, RoutedEventArgs args)
        => ProductLinks.Open(
            this,
            "https://vendor.example/order?clientUuid=" + Uri.EscapeDataString(MachineCode.Text));

    /// <summary>
    /// A clipboard held by another process raises ExternalException, which is shown as an error
    /// message instead of being thrown.
    /// </summary>
    private void CopyClick(object sender, RoutedEventArgs args)
    {
        try
        {
            Clipboard.SetText(MachineCode.Text);
            ShowFeedback(nameof(WindowText.LicenseCopied), false);
        }
        catch (ExternalException)
        {
            ShowFeedback(nameof(WindowText.LicenseCopyError), true);
        }
    }

    /// <summary>
    /// Cancelling the file dialog does nothing. The import button is disabled during the import and
    /// re-enabled in finally. An invalid token keeps the current mode and code and shows an error;
    /// file errors are logged and shown.
    /// </summary>
    private async void ImportClick(object sender, RoutedEventArgs args)
    {
        var dialog = new OpenFileDialog { Filter = WindowText.Get("LicenseFileFilter") };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        ImportButton.IsEnabled = false;
        try
        {
            var license = await Task.Run(() => service.Import(dialog.FileName));
            if (license is not null)
            {
                ShowMode(license);
                MachineCode.Text = license.MachineCode;
            }

            ShowFeedback(
                license is null ? nameof(WindowText.LicenseInvalid) : nameof(WindowText.LicenseImported),
                license is null);
        }
        catch (Exception error) when (LicenseService.IsFileError(error))
        {
            TraceLog.Current.Warning(WindowText.Get("LicenseReadError"), error.ToString());
            ShowFeedback(nameof(WindowText.LicenseReadError), true);
        }
        finally
        {
            ImportButton.IsEnabled = true;
        }
    }

    private void ShowFeedback(string resource, bool isError)
    {
        Feedback.Text = WindowText.Get(resource);
        if (isError)
        {
            Feedback.Foreground = System.Windows.Media.Brushes.DarkRed;
            Feedback.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            Feedback.ClearValue(System.Windows.Controls.TextBlock.ForegroundProperty);
            Feedback.ClearValue(System.Windows.Controls.TextBlock.FontWeightProperty);
        }
    }

    /// <summary>
    /// With no licence the free-mode text is shown; otherwise the paid text is formatted with the
    /// expiry in local time and the current culture.
    /// </summary>
    private void ShowMode(OfflineLicense? license)
        => Mode.Text = license is null
            ? WindowText.Get("LicenseFree")
            : string.Format(
                CultureInfo.CurrentCulture,
                WindowText.Get("LicensePaid"),
                license.ExpiresAt.LocalDateTime);
}
