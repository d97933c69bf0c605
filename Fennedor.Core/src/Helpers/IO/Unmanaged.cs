using System.IO;

namespace Fennedor.Helpers.IO
{
    /// <summary>
    /// File system calls made directly, for the app's own data (caches, logs) rather than the
    /// user's content.
    /// </summary>
    public static class Unmanaged
    {
        public static DirectoryInfo CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);

        /// <summary>Deletes the file; a missing file, or a path that names none (a pack URI), is no error.</summary>
        public static void DeleteFile(string path)
        {
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        }

        public static void WriteAllText(string path, string contents) => System.IO.File.WriteAllText(path, contents);
    }
}
