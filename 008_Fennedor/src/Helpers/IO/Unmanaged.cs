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

        /// <summary>Deletes the file; a missing file is no error.</summary>
        public static void DeleteFile(string path) => System.IO.File.Delete(path);

        public static void WriteAllText(string path, string contents) => System.IO.File.WriteAllText(path, contents);
    }
}
