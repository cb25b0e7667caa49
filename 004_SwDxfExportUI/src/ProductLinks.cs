/*
 * Holds the web addresses for ordering and support, and opens one in the system's default handler.
 * A launch failure is reported to the user instead of being thrown.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace SwDxfExport.UI
{
    internal static class ProductLinks
    {
        private const string BaseUrl = "https://vendor.example/engineering/solid-dxf-auto/";

        /// <summary>
        /// Ends with an open query parameter, so callers append the client identifier value to it.
        /// </summary>
        public const string OrderUrl = BaseUrl + "order?clientUuid=";

        public const string SupportUrl = BaseUrl + "support";

        public static void Open(Window owner, string url)
        {
            try
            {
                // UseShellExecute hands the address to the shell, which picks the registered
                // handler. The returned process handle is disposed at once because nothing waits
                // on it.
                var start = new ProcessStartInfo(url) { UseShellExecute = true };
                using (Process.Start(start)) { }
            }
            catch (Win32Exception exception)
            {
                // A Win32Exception means the shell could not launch a handler. The native error
                // code goes to the log, and the user sees a warning owned by the calling window.
                string message = WindowText.Get("OpenBrowserError");
                TraceLog.Current.Warning(message, "Win32 error " + exception.NativeErrorCode);
                MessageBox.Show(owner, message, owner.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
