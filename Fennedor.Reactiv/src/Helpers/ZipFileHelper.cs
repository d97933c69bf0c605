/*
 * Extracts a zip archive into a freshly cleared folder, and packs a folder back into a zip archive
 * as the active user. Both methods turn any exception into false.
 */
using System;
using System.Threading.Tasks;
using Fennedor.Services.WindowsServices;
using System.IO.Compression;

namespace Fennedor.Reactiv.Helpers
{
    public static class ZipFileHelper
    {
        /// <summary>
        /// Returns false for an empty or missing source. An existing target folder is deleted
        /// first, so the extraction always starts from an empty folder and no name in the archive
        /// clashes with a leftover file.
        /// </summary>
        public static async Task<bool> UnPack(string source, string extractFolderPath)
        {
            try
            {
                if (string.IsNullOrEmpty(source)) return false;
                if (!Fennedor.Helpers.IO.File.Exists(source)) return false;

                if (System.IO.Directory.Exists(extractFolderPath))
                    await Fennedor.Helpers.IO.Directory.DeleteAsync(extractFolderPath, true);

                if (!await Fennedor.Helpers.IO.Util.EnsureFolderExistsAsync(extractFolderPath)) return false;
                
                System.IO.Compression.ZipFile.ExtractToDirectory(source, extractFolderPath);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Replaces zipFileName with a new archive of folderToPackPath's contents using the fastest
        /// compression. The folder's own name is not included, so entries are relative to it. The
        /// folder is created if missing, so an absent folder gives an empty archive. Everything
        /// runs under the active user's impersonation.
        /// </summary>
        public static async Task<bool> RePack(string folderToPackPath, string zipFileName)
        {
            try
            {

                // Wrap Below to Impersonate
                var activeUser = Fennedor.Reactiv.AppInfo.Instance.ActiveUser; ;
                var rePackFunc = new Func<Task<bool>>(async () =>
                {
                    await Fennedor.Helpers.IO.File.DeleteAsync(zipFileName);
                    await Fennedor.Helpers.IO.Directory.CreateDirectoryAsync(folderToPackPath);

                    System.IO.Compression.ZipFile.CreateFromDirectory(folderToPackPath, zipFileName, CompressionLevel.Fastest, false);

                    return true;
                });

                return await activeUser.Impersonate(rePackFunc);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
