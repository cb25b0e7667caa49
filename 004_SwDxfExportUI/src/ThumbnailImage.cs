/*
 * Shows a thumbnail that is fetched only while the control is loaded and visible, using a loader
 * delegate bound to it. Each refresh and each unload takes a new revision number and clears the
 * image. A finished load is applied only if no newer number has been taken in the meantime.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SwDxfExport.Core;

namespace SwDxfExport.UI
{
    public sealed class ThumbnailImage : Image
    {
        /// <summary>
        /// Changing the bound loader starts a refresh, so a new loader replaces the shown image at
        /// once.
        /// </summary>
        public static readonly DependencyProperty LoaderProperty = DependencyProperty.Register(
            "Loader",
            typeof(Func<Task<ImageSource>>),
            typeof(ThumbnailImage),
            new PropertyMetadata(null, (sender, _) => ((ThumbnailImage)sender).Refresh()));
        /// <summary>
        /// Incremented by every refresh and unload. A load keeps its own number and applies its
        /// result only while that number is still current.
        /// </summary>
        private int revision;

        public ThumbnailImage()
        {
            Loaded += (_, __) => Refresh();
            // Hiding also refreshes, which clears the image and makes any pending load stale.
            IsVisibleChanged += (_, __) => Refresh();
            Unloaded += (_, __) =>
            {
                // A result arriving after this point must not assign a source.
                ++revision;
                Source = null;
            };
        }

        public Func<Task<ImageSource>> Loader
        {
            get { return (Func<Task<ImageSource>>)GetValue(LoaderProperty); }
            set { SetValue(LoaderProperty, value); }
        }

        private async void Refresh()
        {
            int request = ++revision;
            // Cleared first so the old image never shows while a new one loads, or when loading is
            // skipped.
            Source = null;
            Func<Task<ImageSource>> loader = Loader;
            if (! IsLoaded || ! IsVisible || loader == null) { return; }
            try
            {
                // Let layout and pending paints run first, then load only while
                // this cell remains loaded and visible.
                await Dispatcher.Yield(DispatcherPriority.Background);
                if (request != revision || ! IsLoaded || ! IsVisible) { return; }
                ImageSource source = await loader();
                // Checked again after the load, because the control may have been unloaded, hidden
                // or given another loader while the load ran.
                if (request == revision && IsLoaded && IsVisible) { Source = source; }
            }
            catch (ObjectDisposedException)
            {
                // Workspace already shut down; the cell keeps no source.
            }
            catch (Exception exception)
            {
                // Refresh is async void, so any other failure is logged here instead of escaping
                // to the dispatcher.
                TraceLog.Current.Warning(WindowText.Get("ThumbnailFailed"), exception.ToString());
            }
        }
    }
}
