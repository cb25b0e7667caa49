/*
 * Asks the user what to do with one export request whose file name clashes with a file already on
 * disk or with another selection. The prompt text and the accept button's label depend on the kind
 * of clash. Either button records a Resolution and closes the dialog with a true result, and
 * callers then read Resolution and All.
 */
namespace SwDxfExport.UI
{
   using System.Windows;
   using SwDxfExport.Core;

   /// <summary>
   /// A dialogue for one drawing whose file name conflicts with an existing file or another selection.
   /// </summary>
   internal sealed partial class ExportConflictWindow : Window
   {
      internal ExportConflictWindow(ExportConflictKind kind, ExportRequest request)
      {
         this.InitializeComponent();
         bool existing = kind == ExportConflictKind.ExistingFile;
         this.Description.Text = string.Format(
            WindowText.Get(existing ? "ExistingConflictPrompt" : "SelectionConflictPrompt"),
            request.FileName);
         SheetPositionKey key = request.Position.Key;
         this.Position.Text = string.Format(
            WindowText.Get("PositionIdentity"), key.FilePath, key.Configuration, key.BodyName);
         this.AcceptButton.Content = WindowText.Get(existing ? "OverwriteConflict" : "KeepPosition");
      }

      internal ConflictResolution Resolution { get; private set; }
      /// <summary>
      /// An unset check box counts as not applying to all.
      /// </summary>
      internal bool All => this.ApplyToAll.IsChecked.GetValueOrDefault();
      private void Accept(object sender, RoutedEventArgs args)
      {
         this.Resolution = ConflictResolution.Accept;
         // Both buttons make ShowDialog return true, so callers tell the choices apart by
         // Resolution; closing the window any other way leaves Resolution at its default.
         this.DialogResult = true;
      }

      private void Skip(object sender, RoutedEventArgs args)
      {
         this.Resolution = ConflictResolution.Skip;
         this.DialogResult = true;
      }
   }
}
