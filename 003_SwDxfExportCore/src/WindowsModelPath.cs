/*
 * Brings a Windows model or folder path into one comparable form on any OS: forward slashes become
 * backslashes, repeated separators collapse into one, except the two that open a UNC path, and
 * trailing separators are dropped, except the one of a drive root. Letter case is kept; callers
 * compare the result ignoring case.
 */
using System.Text.RegularExpressions;

namespace SwDxfExport.Core
{
    public static class WindowsModelPath
    {
        private static readonly Regex RepeatedSeparators = new Regex(@"\\{2,}");

        /// <summary>"C:/Out//Parts\" becomes "C:\Out\Parts"; "//srv/share/" becomes "\\srv\share"; "C:\" stays.</summary>
        public static string Normalize(string path)
        {
            if (string.IsNullOrEmpty(path)) return path ?? "";
            var text = path.Replace('/', '\\');
            var unc = text.StartsWith(@"\\");
            var collapsed = (unc ? @"\\" : "") + RepeatedSeparators.Replace(unc ? text.Substring(2) : text, @"\");
            var trimmed = collapsed.TrimEnd('\\');
            return trimmed.Length == 0 || trimmed.EndsWith(":") ? collapsed : trimmed;
        }
    }
}
