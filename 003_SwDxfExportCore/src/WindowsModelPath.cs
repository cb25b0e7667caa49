/*
 * Brings a Windows model or folder path into one comparable form on any OS: forward slashes become
 * backslashes and repeated separators collapse into one, except the two that open a UNC path.
 * Letter case is kept; callers compare the result ignoring case.
 */
using System.Text.RegularExpressions;

namespace SwDxfExport.Core
{
    public static class WindowsModelPath
    {
        private static readonly Regex RepeatedSeparators = new Regex(@"\\{2,}");

        /// <summary>"C:/Out//Parts\" becomes "C:\Out\Parts\"; "//srv/share" becomes "\\srv\share".</summary>
        public static string Normalize(string path)
        {
            if (string.IsNullOrEmpty(path)) return path ?? "";
            var text = path.Replace('/', '\\');
            var unc = text.StartsWith(@"\\");
            return (unc ? @"\\" : "") + RepeatedSeparators.Replace(unc ? text.Substring(2) : text, @"\");
        }
    }
}
