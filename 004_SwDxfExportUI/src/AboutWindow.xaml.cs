/*
 * Fills the About dialog from the export window's title and description and from the trace log's
 * version. Its one button opens the log folder in the shell, creating the folder first so there is
 * always something to open.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SwDxfExport.Core;

namespace SwDxfExport.UI
{
   /// <summary>
   /// The About dialogue: product, description, version and the log folder.
   /// </summary>
   public partial class AboutWindow : Window
   {
      public AboutWindow()
      {
         InitializeComponent();
         Product.Text = ExportWindow.WindowTitle;
         Description.Text = ExportWindow.AddinDescription;
         // The localized AboutVersion text is a format string whose placeholder takes the log's
         // version, formatted with the user's culture.
         VersionLabel.Text = string.Format(CultureInfo.CurrentCulture,
            WindowText.Get("AboutVersion"), TraceLog.Version);
      }

      private void OnOpenLogFolder(object sender, RoutedEventArgs args)
      {
         try
         {
            // Creating the folder first lets the shell open it even before anything has been
            // logged; on an existing folder the call does nothing.
            Directory.CreateDirectory(TraceLog.Folder);
            using (Process.Start(new ProcessStartInfo(TraceLog.Folder)
            {
               UseShellExecute = true
            }))
            {
            }
         }
         catch (Exception exception) when (exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is System.ComponentModel.Win32Exception)
         {
            // Only I/O, access and process-start failures reach here; each is logged with its
            // exception and shown as a warning, and any other exception propagates.
            string message = WindowText.Get("OpenLogFolderError");
            TraceLog.Current.Error(message, exception);
            MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
         }
      }
   }
}
