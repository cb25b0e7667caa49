/*
 * Caches part thumbnails by file path and configuration, loading each one through the workspace
 * and decoding the PNG bytes into a frozen bitmap 128 pixels wide. LoadAsync stores the pending
 * task itself, so every caller asking for the same part shares one read, whether it asks before or
 * after the read finishes. Entries stay for the life of this object and are never evicted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SwDxfExport.Core;

namespace SwDxfExport.UI
{
    internal sealed class PartThumbnails
    {
        private readonly ScanWorkspace workspace;
        /// <summary>
        /// The outer key is the file path, compared ignoring case. The inner key is the
        /// configuration name, compared exactly, so "Default" and "default" are separate entries of
        /// one file. A faulted task or a null image is kept as well and returned again on later
        /// calls.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Task<ImageSource>>> images =
            new Dictionary<string, Dictionary<string, Task<ImageSource>>>(StringComparer.OrdinalIgnoreCase);

        internal PartThumbnails(ScanWorkspace workspace)
        {
            this.workspace = workspace;
        }

        internal Task<ImageSource> LoadAsync(SheetPosition position)
        {
            string path = position.Key.FilePath;
            string configuration = position.Key.Configuration;
            Dictionary<string, Task<ImageSource>> pendingByConfiguration;
            if (! images.TryGetValue(path, out pendingByConfiguration))
            {
                pendingByConfiguration = new Dictionary<string, Task<ImageSource>>(StringComparer.Ordinal);
                images.Add(path, pendingByConfiguration);
            }
            Task<ImageSource> pending;
            if (! pendingByConfiguration.TryGetValue(configuration, out pending))
            {
                // The task is cached before it completes, so a second call for the same part gets
                // the same pending task instead of starting another read.
                pending = ReadAsync(path, configuration);
                pendingByConfiguration.Add(configuration, pending);
            }
            return pending;
        }

        private async Task<ImageSource> ReadAsync(string path, string configuration)
        {
            // The read runs on the adapter thread through the workspace. Null means the adapter
            // offers no thumbnails or returned none for this part.
            byte[] png = await workspace.ReadPartThumbnailAsync(path, configuration);
            if (png == null) { return null; }
            using (var stream = new MemoryStream(png))
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = stream;
                // OnLoad decodes the whole image during EndInit, which is what lets the using
                // block dispose the stream right afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                // The image is decoded at 128 pixels wide. With no height set, the height follows
                // the aspect ratio.
                image.DecodePixelWidth = 128;
                image.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread, whichever thread
                // this continuation runs on.
                image.Freeze();
                return image;
            }
        }
    }
}
