/*
 * Implements IFileSystem on the real disk by listing a folder's file names and checking that it is
 * writable. Directory and I/O exceptions pass through to ExportConflictChecker, which classifies
 * them.
 */
using System.IO;
using System.Linq;

namespace SwDxfExport.Core
{
    public sealed class PhysicalFileSystem : IFileSystem
    {
        public System.Collections.Generic.IReadOnlyList<string> GetDestinationFileNames(string folder)
        {
            var names = Directory.EnumerateFiles(folder).Select(Path.GetFileName).ToArray();
            // A throw-away file proves the folder is writable.
            var probe = Path.Combine(folder, Path.GetRandomFileName().Substring(0, 5));
            // CreateNew fails rather than touching an existing file, and DeleteOnClose removes the
            // probe when the stream is disposed.
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
            }

            return names;
        }

        public void CreateDirectory(string folder) => Directory.CreateDirectory(folder);
    }
}
