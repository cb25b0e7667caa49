/*
 * Binds the report window to its view model and handles the two actions that touch the file
 * system: opening the destination folder in the shell and saving the report through a save dialog.
 * The thumbnail columns stay collapsed unless the caller asks for them. A failure in either action
 * is logged as a warning and shown in a message box rather than propagating.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;

namespace SwDxfExport.UI
{
   /// <summary>
   /// The export report window.
   /// </summary>
   internal sealed partial class ExportReportWindow : Window
   {
      private readonly ExportReportViewModel viewModel;
      internal ExportReportWindow(ExportReportViewModel viewModel, bool showThumbnails)
      {
         this.InitializeComponent();
         this.viewModel = viewModel;
         if (showThumbnails)
         {
            this.PartThumbnailColumn.Visibility = Visibility.Visible;
            this.DxfThumbnailColumn.Visibility = Visibility.Visible;
         }
         // The data context is set after the columns are configured, and every binding in the
         // window reads from it.
         this.DataContext = viewModel;
      }

      private void OpenDestination(object sender, RoutedEventArgs args)
      {
         try
         {
            // A missing folder is raised as an exception so it takes the same error path as a
            // failed start.
            if (!Directory.Exists(this.viewModel.DestinationFolder))
            {
               throw new DirectoryNotFoundException(this.viewModel.DestinationFolder);
            }

            // The returned process is only disposed; shell execution hands the folder to the
            // system's default handler.
            using (Process.Start(new ProcessStartInfo(this.viewModel.DestinationFolder) { UseShellExecute = true }))
            {
            }
         }
         catch (Exception exception)
         {
            this.ShowError("OpenDestinationFailed", exception);
         }
      }

      private void SaveReport(object sender, RoutedEventArgs args)
      {
         try
         {
            var dialogue = new SaveFileDialog
            {
               Filter = WindowText.Get("ReportFileFilter"),
               FileName = WindowText.Get("Report"),
               InitialDirectory = this.viewModel.DestinationFolder
            };
            // A cancelled dialog, false or null, returns with nothing written.
            if (dialogue.ShowDialog(this) != true)
            {
               return;
            }

            // Overwrites the chosen file as UTF-8 with a byte-order mark.
            using (var writer = new StreamWriter(dialogue.FileName, false, new UTF8Encoding(true)))
            {
               // FilterIndex counts from 1, so 2 is the second filter entry and writes CSV; any
               // other entry writes text.
               this.viewModel.Save(writer, dialogue.FilterIndex == 2);
            }
         }
         catch (Exception exception)
         {
            this.ShowError("SaveReportFailed", exception);
         }
      }

      private void ShowError(string key, Exception exception)
      {
         string message = WindowText.Get(key);
         // The full exception text goes to the log, while the user sees only the localized
         // message.
         TraceLog.Current.Warning(message, exception.ToString());
         MessageBox.Show(this, message, WindowText.Report, MessageBoxButton.OK, MessageBoxImage.Warning);
      }
   }
}
