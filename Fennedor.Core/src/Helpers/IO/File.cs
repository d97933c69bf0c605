using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Splat;

namespace Fennedor.Helpers.IO
{
    /// <summary>
    /// File operations of the app. The synchronous members do what System.IO.File does; the
    /// asynchronous ones run the work on the thread pool and report failure as false (logged)
    /// instead of throwing, so callers can write "if (await File.MoveAsync(a, b))".
    /// Moves overwrite the target, so a file written to GetTempFilePath can replace the original.
    /// </summary>
    public static class File
    {
        public static bool Exists(string path) => System.IO.File.Exists(path);

        public static Task<bool> ExistsAsync(string path) => Task.Run(() => System.IO.File.Exists(path));

        public static FileStream Create(string path) => System.IO.File.Create(path);

        public static FileStream Open(string path, FileMode mode) => System.IO.File.Open(path, mode);

        public static FileStream Open(string path, FileMode mode, FileAccess access) => System.IO.File.Open(path, mode, access);

        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share) => System.IO.File.Open(path, mode, access, share);

        public static FileStream OpenRead(string path) => System.IO.File.OpenRead(path);

        public static void Copy(string sourceFileName, string destFileName, bool overwrite = false)
            => System.IO.File.Copy(sourceFileName, destFileName, overwrite);

        public static void Move(string sourceFileName, string destFileName)
            => System.IO.File.Move(sourceFileName, destFileName, true);

        /// <summary>
        /// Deletes the file; false when there was no file to delete.
        /// </summary>
        public static bool Delete(string path)
        {
            if (!System.IO.File.Exists(path))
                return false;
            System.IO.File.Delete(path);
            return true;
        }

        public static FileAttributes GetAttributes(string path) => System.IO.File.GetAttributes(path);

        public static void SetAttributes(string path, FileAttributes fileAttributes) => System.IO.File.SetAttributes(path, fileAttributes);

        public static DateTime GetLastWriteTimeUtc(string path) => System.IO.File.GetLastWriteTimeUtc(path);

        public static void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc) => System.IO.File.SetLastWriteTimeUtc(path, lastWriteTimeUtc);

        public static string ReadAllText(string path) => System.IO.File.ReadAllText(path);

        public static Task<string> ReadAllTextAsync(string path) => System.IO.File.ReadAllTextAsync(path);

        public static byte[] ReadAllBytes(string path) => System.IO.File.ReadAllBytes(path);

        public static Task<byte[]> ReadAllBytesAsync(string path) => System.IO.File.ReadAllBytesAsync(path);

        public static void WriteAllText(string path, string contents) => System.IO.File.WriteAllText(path, contents);

        public static Task<bool> WriteAllTextAsync(string path, string contents)
            => RunAsync(nameof(WriteAllTextAsync), path, () => System.IO.File.WriteAllText(path, contents));

        public static Task<bool> CopyAsync(string sourceFileName, string destFileName, bool overwrite = true)
            => RunAsync(nameof(CopyAsync), sourceFileName, () => System.IO.File.Copy(sourceFileName, destFileName, overwrite));

        public static Task<bool> MoveAsync(string sourceFileName, string destFileName)
            => RunAsync(nameof(MoveAsync), sourceFileName, () => System.IO.File.Move(sourceFileName, destFileName, true));

        /// <summary>
        /// Deletes the file; a file that is already gone counts as deleted.
        /// </summary>
        public static Task<bool> DeleteAsync(string path)
            => RunAsync(nameof(DeleteAsync), path, () => System.IO.File.Delete(path));

        /// <summary>
        /// Moves the file to the recycle bin (shell delete with undo) instead of removing it.
        /// </summary>
        public static Task<bool> DeleteToRecycleBinAsync(string path)
            => RunAsync(nameof(DeleteToRecycleBinAsync), path, () => ShellFileOperations.SendToRecycleBin(path));

        /// <summary>
        /// A not yet existing path in the folder of <paramref name="path"/>, keeping its extension, to
        /// write into before moving over <paramref name="path"/>.
        /// </summary>
        public static string GetTempFilePath(string path)
        {
            var folder = Path.GetDirectoryName(path) ?? string.Empty;
            string tempPath;
            do
            {
                tempPath = Path.Combine(folder, "~" + Guid.NewGuid().ToString("N").Substring(0, 8) + "_" + Path.GetFileName(path));
            }
            while (System.IO.File.Exists(tempPath));
            return tempPath;
        }

        /// <summary>
        /// A not yet existing path with the given extension (".mp4") in this machine's temp folder.
        /// </summary>
        public static string GetLocalTempFilePath(string extension)
        {
            string tempPath;
            do
            {
                tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            }
            while (System.IO.File.Exists(tempPath));
            return tempPath;
        }

        /// <summary>
        /// The shell's icon for the file, large or small, frozen so any thread may show it; null
        /// when the shell has none.
        /// </summary>
        public static Task<BitmapImage> GetPreviewImageAsync(string path, bool largeIcon)
            => Task.Run(() => ShellIcons.GetIcon(path, false, largeIcon));

        internal static Task<bool> RunAsync(string operation, string path, Action action)
        {
            return Task.Run(() =>
            {
                try
                {
                    action();
                    return true;
                }
                catch (Exception ex)
                {
                    LogHost.Default.Error(ex, $"{operation} failed for {path}");
                    return false;
                }
            });
        }
    }
}
