using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace Fennedor.Helpers.IO
{
    /// <summary>
    /// Folder operations of the app. The synchronous members do what System.IO.Directory does; the
    /// asynchronous ones run the work on the thread pool. The permission checks read the folder's
    /// access rules for the current Windows user and its groups (a deny rule wins); a folder whose
    /// rules cannot be read counts as not permitted.
    /// </summary>
    public static class Directory
    {
        public static bool Exists(string path) => System.IO.Directory.Exists(path);

        public static Task<bool> ExistsAsync(string path) => Task.Run(() => System.IO.Directory.Exists(path));

        public static DirectoryInfo CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);

        public static Task<DirectoryInfo> CreateDirectoryAsync(string path) => Task.Run(() => System.IO.Directory.CreateDirectory(path));

        public static void Delete(string path, bool recursive = false) => System.IO.Directory.Delete(path, recursive);

        /// <summary>
        /// Deletes the folder; false (logged) when it could not be deleted.
        /// </summary>
        public static Task<bool> DeleteAsync(string path, bool recursive = false)
            => File.RunAsync(nameof(DeleteAsync), path, () => System.IO.Directory.Delete(path, recursive));

        /// <summary>
        /// Moves the folder to <paramref name="destDirName"/>; across drives (where a plain move
        /// cannot go) it copies the tree and deletes the source. False (logged) on failure.
        /// </summary>
        public static Task<bool> MoveAsync(string sourceDirName, string destDirName)
            => File.RunAsync(nameof(MoveAsync), sourceDirName, () =>
            {
                if (string.Equals(Path.GetPathRoot(Path.GetFullPath(sourceDirName)), Path.GetPathRoot(Path.GetFullPath(destDirName)), StringComparison.OrdinalIgnoreCase))
                {
                    System.IO.Directory.Move(sourceDirName, destDirName);
                    return;
                }
                CopyTree(sourceDirName, destDirName);
                System.IO.Directory.Delete(sourceDirName, true);
            });

        private static void CopyTree(string source, string dest)
        {
            System.IO.Directory.CreateDirectory(dest);
            foreach (var file in System.IO.Directory.EnumerateFiles(source))
                System.IO.File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);
            foreach (var dir in System.IO.Directory.EnumerateDirectories(source))
                CopyTree(dir, Path.Combine(dest, Path.GetFileName(dir)));
        }

        public static IEnumerable<string> EnumerateFiles(string path) => System.IO.Directory.EnumerateFiles(path);

        public static IEnumerable<string> EnumerateFiles(string path, string searchPattern) => System.IO.Directory.EnumerateFiles(path, searchPattern);

        public static IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption)
            => System.IO.Directory.EnumerateFiles(path, searchPattern, searchOption);

        public static Task<IEnumerable<string>> EnumerateFilesAsync(string path) => EnumerateFilesAsync(path, "*");

        public static Task<IEnumerable<string>> EnumerateFilesAsync(string path, string searchPattern)
            => Task.Run(() => (IEnumerable<string>)System.IO.Directory.EnumerateFiles(path, searchPattern).ToList());

        public static IEnumerable<string> EnumerateDirectories(string path) => System.IO.Directory.EnumerateDirectories(path);

        public static Task<IEnumerable<string>> EnumerateDirectoriesAsync(string path)
            => Task.Run(() => (IEnumerable<string>)System.IO.Directory.EnumerateDirectories(path).ToList());

        public static string[] GetFiles(string path) => System.IO.Directory.GetFiles(path);

        public static string[] GetFiles(string path, string searchPattern) => System.IO.Directory.GetFiles(path, searchPattern);

        public static string[] GetDirectories(string path) => System.IO.Directory.GetDirectories(path);

        public static string[] GetDirectories(string path, string searchPattern) => System.IO.Directory.GetDirectories(path, searchPattern);

        public static Task<string[]> GetDirectoriesAsync(string path) => Task.Run(() => System.IO.Directory.GetDirectories(path));

        public static string GetDirectoryRoot(string path) => System.IO.Directory.GetDirectoryRoot(path);

        public static DirectorySecurity GetAccessControl(string path) => new DirectoryInfo(path).GetAccessControl();

        /// <summary>
        /// A new folder name in this machine's temp folder; created when <paramref name="create"/>.
        /// </summary>
        public static string GetTempDirPath(bool create)
        {
            string path;
            do
            {
                path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            }
            while (System.IO.Directory.Exists(path) || System.IO.File.Exists(path));
            if (create)
                System.IO.Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The shell's (small) icon for the folder, frozen; null when the shell has none.
        /// </summary>
        public static BitmapImage GetSystemIcon(string path) => ShellIcons.GetIcon(path, true, false);

        public static Task<BitmapImage> GetSystemIconAsync(string path) => Task.Run(() => ShellIcons.GetIcon(path, true, false));

        /// <summary>
        /// True when the current user may list and read the folder.
        /// </summary>
        public static bool HasReadPermission(string path)
            => HasRights(path, FileSystemRights.ListDirectory | FileSystemRights.ReadData);

        /// <summary>
        /// True when the current user may create and write files in the folder.
        /// </summary>
        public static bool HasWritePermission(string path)
            => HasRights(path, FileSystemRights.CreateFiles | FileSystemRights.WriteData);

        /// <summary>
        /// True when the current user may create sub folders in the folder.
        /// </summary>
        public static bool CanCreateFolder(string path)
            => HasRights(path, FileSystemRights.CreateDirectories);

        private static bool HasRights(string path, FileSystemRights rights)
        {
            if (string.IsNullOrWhiteSpace(path) || !System.IO.Directory.Exists(path))
                return false;

            try
            {
                var rules = new DirectoryInfo(path).GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier));
                using var identity = WindowsIdentity.GetCurrent();
                var sids = new HashSet<SecurityIdentifier>();
                if (identity.User != null)
                    sids.Add(identity.User);
                if (identity.Groups != null)
                {
                    foreach (var group in identity.Groups)
                    {
                        if (group is SecurityIdentifier sid)
                            sids.Add(sid);
                    }
                }

                FileSystemRights allowed = 0;
                FileSystemRights denied = 0;
                foreach (FileSystemAccessRule rule in rules)
                {
                    if (rule.IdentityReference is not SecurityIdentifier ruleSid || !sids.Contains(ruleSid))
                        continue;
                    if (rule.AccessControlType == AccessControlType.Deny)
                        denied |= rule.FileSystemRights;
                    else
                        allowed |= rule.FileSystemRights;
                }
                return (denied & rights) == 0 && (allowed & rights) == rights;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
