/*
 * Wraps an export report for the report window: summary and scan-issue text, one row per item, and
 * an errors-only filter that the grid and the saved report both follow. Rows are built once in the
 * constructor. Toggling ErrorsOnly only filters them again and raises change notices for the flag
 * and for Rows, so the bound grid reads them again. Each row offers thumbnail factories, so images
 * are produced only when the grid asks for them.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using SwDxfExport.Core;

namespace SwDxfExport.UI
{
   /// <summary>
   /// The export report as a human-readable window.
   /// </summary>
   public sealed class ExportReportViewModel : INotifyPropertyChanged
   {
      private readonly ExportReportRow[] rows;
      private bool errorsOnly;
      internal ExportReportViewModel(ExportReport report, string destinationFolder,
      PartThumbnails thumbnails = null)
      {
         this.Report = report;
         this.DestinationFolder = destinationFolder;
         // The rows are built once so each keeps its own lazy DXF rendering across filter changes.
         this.rows = report.Items.Select(
            item => new ExportReportRow(item, thumbnails)).ToArray();
      }

      public event PropertyChangedEventHandler PropertyChanged;

      public ExportReport Report { get; }
      public string DestinationFolder { get; }
      /// <summary>
      /// The summary format takes the success, error and not-run counts as its three placeholders,
      /// in that order.
      /// </summary>
      public string Summary => string.Format(
         WindowText.Get("ReportSummary"), this.Report.SuccessCount, this.Report.ErrorCount,
         this.Report.NotRunCount);

      /// <summary>
      /// Gives one line per scan issue, the component name and then the reason; it is empty when
      /// there are none.
      /// </summary>
      public string ScanIssues => string.Join(
         System.Environment.NewLine,
         this.Report.ScanIssues.Select(issue => issue.ComponentName + " — " + issue.Status.Reason));

      public IEnumerable<ExportReportRow> Rows
         => this.ErrorsOnly ? this.rows.Where(row => row.IsError) : this.rows;

      public bool ErrorsOnly
      {
         get => this.errorsOnly;
         set
         {
            // Setting an equal value raises nothing, which avoids needless grid refreshes.
            if (this.errorsOnly != value)
            {
               this.errorsOnly = value;
               this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.ErrorsOnly)));
               // Rows is computed, so it needs its own notice.
               this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Rows)));
            }
         }
      }

      /// <summary>
      /// Writes CSV or plain text with the same filter the window shows.
      /// </summary>
      public void Save(TextWriter writer, bool csv)
      {
         if (csv)
         {
            ExportReportWriter.WriteCsv(writer, this.Report, this.ErrorsOnly);
         }
         else
         {
            ExportReportWriter.WriteText(writer, this.Report, this.ErrorsOnly);
         }
      }
   }

   /// <summary>
   /// A row of the export report together with its lazily produced thumbnails: the part's
   /// preview and a rendering of the saved DXF.
   /// </summary>
   public sealed class ExportReportRow
   {
      private readonly ExportRunItem item;
      internal ExportReportRow(ExportRunItem item, PartThumbnails thumbnails)
      {
         this.item = item;
         // Without a thumbnail source, PartThumbnail stays null.
         if (thumbnails != null)
         {
            this.PartThumbnail =
               () => thumbnails.LoadAsync(item.Request.Position);
         }

         // A DXF preview is offered only for a successful item that has a path.
         if (item.Result.Status == ExportItemStatus.Success &&
            !string.IsNullOrEmpty(item.Result.FilePath))
         {
            // Lazy starts the rendering once, on first request, on a thread-pool thread; later
            // calls return the same task.
            var image = new System.Lazy<Task<ImageSource>>(
               () => Task.Run(() => DxfThumbnail.Render(item.Result.FilePath)));
            this.DxfPreview = () => image.Value;
         }
      }

      internal bool IsError => this.item.Result.Status == ExportItemStatus.Error;
      /// <summary>
      /// The thumbnail of this row's part; <c>null</c> when no thumbnails are available.
      /// </summary>
      public System.Func<Task<ImageSource>> PartThumbnail { get; }

      /// <summary>
      /// The rendering of this row's own saved file, produced off the user interface thread the
      /// first time it is shown; <c>null</c> when the row exported nothing.
      /// </summary>
      public System.Func<Task<ImageSource>> DxfPreview { get; }

      public string Position => string.Format(
         WindowText.Get("PositionIdentity"), this.item.Request.Position.Key.FilePath,
         this.item.Request.Position.Key.Configuration, this.item.Request.Position.Key.BodyName);

      public string FileName => this.item.Request.FileName;
      /// <summary>
      /// The text key is "Report" plus the status name, such as ReportSuccess.
      /// </summary>
      public string Status => WindowText.Get("Report" + this.item.Result.Status);
      /// <summary>
      /// Shows the reason when there is one, otherwise the saved file's path.
      /// </summary>
      public string Details => this.item.Result.Reason ?? this.item.Result.FilePath;
   }
}
