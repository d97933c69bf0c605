using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Splat;

namespace Fennedor.Helpers.IO
{
    /// <summary>
    /// Path and name helpers of the app's file handling.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Name of the hidden cache folder kept inside each content folder (thumbnails, converted
        /// documents); the cache queue and the cache clean-up use the same name.
        /// </summary>
        public const string CacheFolderName = "_$";

        /// <summary>
        /// The cache folder of <paramref name="folderPath"/> (not created here).
        /// </summary>
        public static string CreateCacheName(string folderPath) => Path.Combine(folderPath ?? string.Empty, CacheFolderName);

        /// <summary>
        /// Local date and time for file names: "yyyy-MM-dd_HH-mm-ss".
        /// </summary>
        public static string GetReactivDateTime() => DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");

        /// <summary>
        /// The file name of <paramref name="path"/> without extension followed by "_" and
        /// <paramref name="suffix"/>, or by the date and time when no suffix is given.
        /// </summary>
        public static string GetUniqueFileName(string path, string suffix)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            return name + "_" + (string.IsNullOrEmpty(suffix) ? GetReactivDateTime() : suffix);
        }

        /// <summary>
        /// <paramref name="filePath"/> when nothing is there yet, else the first free
        /// "name (n).ext" in the same folder.
        /// </summary>
        public static Task<string> CreateUniquePathAsync(string filePath)
        {
            return Task.Run(() =>
            {
                if (!System.IO.File.Exists(filePath) && !System.IO.Directory.Exists(filePath))
                    return filePath;

                var folder = Path.GetDirectoryName(filePath) ?? string.Empty;
                var name = Path.GetFileNameWithoutExtension(filePath);
                var extension = Path.GetExtension(filePath);
                for (int i = 1; ; i++)
                {
                    var candidate = Path.Combine(folder, $"{name} ({i}){extension}");
                    if (!System.IO.File.Exists(candidate) && !System.IO.Directory.Exists(candidate))
                        return candidate;
                }
            });
        }

        /// <summary>
        /// Creates the folder when missing; false (logged) when it can't be created.
        /// </summary>
        public static Task<bool> EnsureFolderExistsAsync(string folderPath)
            => File.RunAsync(nameof(EnsureFolderExistsAsync), folderPath, () => System.IO.Directory.CreateDirectory(folderPath));

        /// <summary>
        /// The target path of a Windows shortcut (.lnk) file, read from the link's LinkInfo
        /// (local base path plus suffix, or network share name plus suffix); null when the file is
        /// no shortcut or has no path target.
        /// </summary>
        public static string ResolveShortcut(string shortcutPath)
        {
            try
            {
                var data = System.IO.File.ReadAllBytes(shortcutPath);
                // ShellLinkHeader: size 0x4C, LinkFlags at 0x14.
                if (data.Length < 0x4C || BitConverter.ToInt32(data, 0) != 0x4C)
                    return null;

                int flags = BitConverter.ToInt32(data, 0x14);
                const int HasLinkTargetIDList = 0x1;
                const int HasLinkInfo = 0x2;
                if ((flags & HasLinkInfo) == 0)
                    return null;

                int offset = 0x4C;
                if ((flags & HasLinkTargetIDList) != 0)
                    offset += 2 + BitConverter.ToUInt16(data, offset);

                int linkInfo = offset;
                int headerSize = BitConverter.ToInt32(data, linkInfo + 4);
                int infoFlags = BitConverter.ToInt32(data, linkInfo + 8);
                const int VolumeIDAndLocalBasePath = 0x1;
                const int CommonNetworkRelativeLinkAndPathSuffix = 0x2;

                string basePath = null;
                if ((infoFlags & VolumeIDAndLocalBasePath) != 0)
                {
                    basePath = headerSize >= 0x24
                        ? ReadUnicode(data, linkInfo + BitConverter.ToInt32(data, linkInfo + 0x1C))
                        : ReadAnsi(data, linkInfo + BitConverter.ToInt32(data, linkInfo + 0x10));
                }
                else if ((infoFlags & CommonNetworkRelativeLinkAndPathSuffix) != 0)
                {
                    int network = linkInfo + BitConverter.ToInt32(data, linkInfo + 0x14);
                    basePath = ReadAnsi(data, network + BitConverter.ToInt32(data, network + 8));
                }
                if (string.IsNullOrEmpty(basePath))
                    return null;

                string suffix = headerSize >= 0x24
                    ? ReadUnicode(data, linkInfo + BitConverter.ToInt32(data, linkInfo + 0x20))
                    : ReadAnsi(data, linkInfo + BitConverter.ToInt32(data, linkInfo + 0x18));
                if (string.IsNullOrEmpty(suffix))
                    return basePath;
                return basePath.EndsWith("\\", StringComparison.Ordinal) ? basePath + suffix : basePath + "\\" + suffix;
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, $"{nameof(ResolveShortcut)} failed for {shortcutPath}");
                return null;
            }
        }

        private static string ReadAnsi(byte[] data, int start)
        {
            int end = start;
            while (end < data.Length && data[end] != 0)
                end++;
            return Encoding.Default.GetString(data, start, end - start);
        }

        private static string ReadUnicode(byte[] data, int start)
        {
            int end = start;
            while (end + 1 < data.Length && (data[end] != 0 || data[end + 1] != 0))
                end += 2;
            return Encoding.Unicode.GetString(data, start, end - start);
        }
    }
}
