/*
 * Reads a part's preview image through SOLIDWORKS into a temporary bitmap and returns its bytes,
 * and reports scan progress at a limited rate.
 */
namespace SwDxfExport.SwAdapter2024;

using System.Runtime.InteropServices;
using System.Diagnostics;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SwDxfExport.Core;

public sealed partial class SolidWorksAdapter
{
    public byte[]? ReadPartThumbnail(string filePath, string? configuration)
    {
        VerifyThread();
        if (!File.Exists(filePath)) return null;
        // A unique file in the temp folder, deleted in the finally whether or not the preview was
        // written.
        var bitmapPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bmp");
        try
        {
            // Bytes are returned only when SOLIDWORKS reports success; a false result returns null
            // without a warning.
            return application.GetPreviewBitmapFile(filePath, configuration, bitmapPath)
                ? File.ReadAllBytes(bitmapPath) : null;
        }
        catch (Exception exception) when (exception is COMException or IOException or UnauthorizedAccessException)
        {
            log?.Warning("Не удалось прочитать миниатюру детали.", exception.ToString());
            return null;
        }
        finally
        {
            try { File.Delete(bitmapPath); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { log?.Warning("Не удалось удалить временный файл миниатюры.", exception.ToString()); }
        }
    }

    private sealed class ScanProgressReporter
    {
        private readonly IProgress<ScanProgress> progress;
        /// <summary>
        /// Expected item count; 0 or less means unknown.
        /// </summary>
        private readonly int total;
        private int processed;
        private int discovered;
        private readonly Stopwatch interval = Stopwatch.StartNew();

        public ScanProgressReporter(IProgress<ScanProgress> progress, int total)
        {
            this.progress = progress;
            this.total = total;
            // An initial zero report is sent as soon as the reporter is created.
            progress.Report(new ScanProgress(0, total));
        }

        public void ComponentsDiscovered(int count)
        {
            if (count == 0) return;
            // With an unknown total, the first non-empty child count becomes the shown denominator
            // right away.
            if (discovered == 0 && total <= 0)
                progress.Report(new ScanProgress(processed, count));
            discovered += count;
        }

        public void ComponentRead()
        {
            processed++;
            // At most one report per 100 ms. For example, with reads 60 ms apart, only every
            // second read is reported.
            if (interval.ElapsedMilliseconds < 100) return;
            // The denominator is the larger of the starting total and the children discovered so
            // far, so processed does not run past it when the total was low.
            progress.Report(new ScanProgress(processed, Math.Max(total, discovered)));
            interval.Restart();
        }

        public void Complete() => progress.Report(new ScanProgress(processed, processed));
    }

}
