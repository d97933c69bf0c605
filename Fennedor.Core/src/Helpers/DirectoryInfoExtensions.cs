/*
 * Adds DirectoryInfo helpers to empty, copy, search and measure a directory tree. CopyTo,
 * FindFiles and GetDirectorySize recurse by calling themselves on each subdirectory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Fennedor.Helpers
{
    public static class DirectoryInfoExtensions
    {
        /// <summary>
        /// Deletes every file and then every subdirectory with its contents, but leaves the target
        /// directory itself in place.
        /// </summary>
        public static void Clear(this DirectoryInfo target)
        {
            foreach (var file in target.GetFiles())
            {
                file.Delete();
            }

            foreach (var subDirectory in target.GetDirectories())
            {
                subDirectory.Delete(true);
            }
        }

        /// <summary>
        /// Copies files into target, creating it if absent and overwriting existing files of the
        /// same name; with recursive set, each subdirectory is copied into a same-named folder
        /// under target.
        /// </summary>
        public static void CopyTo(this DirectoryInfo source, string target, bool recursive)
        {
            if (source == null)
            {
                throw new ArgumentNullException("Invalid source directory.");
            }

            if (target == null)
            {
                throw new ArgumentNullException("Invalid target directory");
            }

            if (!source.Exists)
                throw new DirectoryNotFoundException(
                    "Source directory not found: "
                    + source.FullName);

            var targetDir = new DirectoryInfo(target);

            if (!targetDir.Exists)
                targetDir.Create();

            var files = source.GetFiles();

            foreach (var file in files)
                file.CopyTo(Path.Combine(targetDir.FullName, file.Name),
                    true);

            if (!recursive) return;

            var sourceSubDirs = source.GetDirectories();

            foreach (var subDir in sourceSubDirs)
                CopyTo(subDir, Path.Combine(targetDir.FullName,
                    subDir.Name), recursive);
        }

        /// <summary>
        /// Example :
        /// For files within current directory where filename contains 2,5,7 and has .dll extension
        /// var directoryInfo = new DirectoryInfo(Directory.GetCurrentDirectory());
        /// var fileInfos = directoryInfo.FindFiles("*2*5*7*.dll");
        /// </summary>
        /// <param name="target"></param>
        /// <param name="searchString"></param>
        /// <param name="recursive"></param>
        /// <returns></returns>
        public static List<FileInfo> FindFiles(this DirectoryInfo target, string searchString, bool recursive = true)
        {
            // Results list the top-level matches first, then each subdirectory's matches in the
            // order GetDirectories returns them; for a/x.dll and a/b/y.dll, the search '*.dll'
            // yields x.dll then y.dll.
            var result = target.GetFiles(searchString).ToList();

            var directoryInfos = target.GetDirectories();

            if (!recursive) return result;

            // The nested call takes the default recursive value of true, which agrees with the
            // flag here because this loop only runs when it is true.
            foreach (var directory in directoryInfos)
                result.AddRange(directory.FindFiles(searchString));

            return result;
        }

        /// <summary>
        /// Example :
        /// For files within current directory where filename contains 2,5,7 and has .dll extension
        /// var directoryInfo = new DirectoryInfo(Directory.GetCurrentDirectory());
        /// var fileInfos = directoryInfo.FindFiles("*2*5*7*.dll");
        /// </summary>
        /// <param name="target"></param>
        /// <param name="searchString"></param>
        /// <param name="recursive"></param>
        /// <returns></returns>
        public static List<FileInfo> FindFiles(this string path, string searchString, bool recursive = true)
            => new DirectoryInfo(path).FindFiles(searchString, recursive);

        public static double GetDirectorySize(this DirectoryInfo dir)
        {
            // Sums file lengths in bytes as a double and adds each subdirectory's total: files of
            // 100 and 200 bytes plus a subfolder holding 50 bytes give 350.
            return dir.GetFiles().Aggregate(0D, (current, file) => current + file.Length) + dir.GetDirectories()
                .Aggregate(0D, (current, dir1) => current + dir1.GetDirectorySize());
        }
    }
}
