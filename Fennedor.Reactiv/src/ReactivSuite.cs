using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using IOFile = Fennedor.Helpers.IO.File;
using IODirectory = Fennedor.Helpers.IO.Directory;
using IOUtil = Fennedor.Helpers.IO.Util;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// Suite-wide file conventions: the file types the suite opens, the "_$" cache folder beside
    /// the media (cache file = "&lt;folder&gt;\_$\&lt;file name&gt;&lt;ext&gt;", e.g. "a.docx" → "_$\a.docx.png"),
    /// the Office backing PDF, the workspace images (folder.*, background.*,
    /// background_brandingImage.*) and the workspace data folders (_scribbleData, _stageData).
    /// Extension lookups ignore case.
    /// </summary>
    public static partial class ReactivSuite
    {
        public const string ScribbleDataFolderName = "_scribbleData";
        public const string StageDataFolderName = "_stageData";
        public const string ScribbleDataFileName = "scribbleData.json";
        public const string StageDataFileName = "stageData.json";
        public const string BrandingImageSuffix = "_brandingImage";
        public const string PlaceholderExtension = ".placeholder";
        public const string SyncingExtension = ".syncing";

        /// <summary>Stands for the signed-in user's name in configured paths (e.g. "H:\&lt;&lt;UserName&gt;&gt;").</summary>
        public const string UserNameMask = "<<UserName>>";

        public static readonly Size ThumbSize = new Size(320, 180);
        public static readonly Size Default_LOW_DocumentCachePageResolution = new Size(1280, 720);
        public static readonly Size Default_HIGH_DocumentCachePageResolution = new Size(3840, 2160);

        /// <summary>Backgrounds the suite offers (copied from REACTIV_PITCH_BGS_PATH on first use).</summary>
        public static readonly string REACTIV_ASSETS_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPictures), "Reactiv Backgrounds");

        /// <summary>Presenter backgrounds shipped beside the program.</summary>
        public static readonly string REACTIV_PITCH_BGS_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "PitchBackgrounds");

        public static readonly string[] ImageFiles = { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };
        public static readonly string[] VideoFiles = { ".mp4", ".avi", ".wmv", ".mov", ".mpeg" };
        public static readonly string[] PdfFiles = { ".pdf" };
        public static readonly string[] WordFiles = { ".doc", ".docx", ".docm" };
        public static readonly string[] PowerpointFiles = { ".pptx", ".pptm" };
        public static readonly string[] ExcelFiles = { ".xls", ".xlsx", ".xlt", ".xltx", ".csv" };
        public static readonly string[] XpsFiles = { ".xps" };
        public static readonly string[] TextFiles = { ".txt" };
        public static readonly string[] WebFiles = { ".url", ".website", ".svg" };
        public static readonly string[] StickyNoteFiles = { ".rsn" };

        /// <summary>Files shown in a document viewer (PDF, Word, PowerPoint, XPS, text).</summary>
        public static readonly string[] DocumentFiles = PdfFiles.Concat(WordFiles).Concat(PowerpointFiles).Concat(XpsFiles).Concat(TextFiles).ToArray();

        public static readonly string[] SupportedFiles = ImageFiles.Concat(VideoFiles).Concat(DocumentFiles).Concat(ExcelFiles).Concat(WebFiles).Concat(StickyNoteFiles).ToArray();

        public static readonly string[] SupportedFileMasks = SupportedFiles.Select(x => "*" + x).ToArray();

        public static readonly HashSet<string> ImageFileSet = new HashSet<string>(ImageFiles, StringComparer.OrdinalIgnoreCase);

        public static readonly string[] FolderImageNames = ImageFiles.Select(x => "folder" + x).ToArray();

        public static readonly string[] BackgroundImageNames = ImageFiles.Select(x => "background" + x).ToArray();

        /// <summary>Names (without extension) of the workspace's own files, never listed as media.</summary>
        public static readonly HashSet<string> SpecialFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "folder", "background", "background" + BrandingImageSuffix, "desktop", "thumbs"
        };

        /// <summary>Folders the suite keeps inside a workspace, never listed as media.</summary>
        public static readonly HashSet<string> SpecialFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            IOUtil.CacheFolderName, ScribbleDataFolderName, StageDataFolderName, "$RECYCLE.BIN", "System Volume Information"
        };

        private static readonly HashSet<string> officeFileSet = new HashSet<string>(WordFiles.Concat(PowerpointFiles).Concat(ExcelFiles), StringComparer.OrdinalIgnoreCase);

        private static bool HasExtension(string path, IEnumerable<string> extensions)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;
            string ext;
            try { ext = Path.GetExtension(StripNullTerminators(path)); }
            catch (ArgumentException) { return false; }
            return !string.IsNullOrEmpty(ext) && extensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
        }

        public static bool IsImageFile(string path) => HasExtension(path, ImageFiles);
        public static bool IsPngFile(string path) => HasExtension(path, new[] { ".png" });
        public static bool IsVideoFile(string path) => HasExtension(path, VideoFiles);
        public static bool IsDocumentFile(string path) => HasExtension(path, DocumentFiles);
        public static bool IsWordFile(string path) => HasExtension(path, WordFiles);
        public static bool IsExcelFile(string path) => HasExtension(path, ExcelFiles);
        public static bool IsXlsFile(string path) => HasExtension(path, new[] { ".xls" });
        public static bool IsXlsxFile(string path) => HasExtension(path, new[] { ".xlsx" });
        public static bool IsTxtFile(string path) => HasExtension(path, TextFiles);
        public static bool IsWebFile(string path) => HasExtension(path, WebFiles);
        public static bool IsUrlFile(string path) => HasExtension(path, new[] { ".url" });
        public static bool IsStickyNoteFile(string path) => HasExtension(path, StickyNoteFiles);
        public static bool IsOfficeFile(string path) => HasExtension(path, officeFileSet);

        /// <summary>
        /// A file type the suite opens. With <paramref name="includeSpecialFiles"/> false, the
        /// workspace's own files (folder/background images) and files inside special folders are not counted.
        /// </summary>
        public static bool IsSupportedFile(string path, bool includeSpecialFiles)
        {
            if (!HasExtension(path, SupportedFiles))
                return false;
            if (includeSpecialFiles)
                return true;
            var clean = StripNullTerminators(path);
            if (SpecialFiles.Contains(Path.GetFileNameWithoutExtension(clean)))
                return false;
            var dir = Path.GetDirectoryName(clean);
            return string.IsNullOrEmpty(dir) || !IsSpecialFolder(dir);
        }

        /// <summary>A cloud placeholder of a media file (name ends with the placeholder extension).</summary>
        public static bool IsPlaceholderFile(string path) =>
            !string.IsNullOrWhiteSpace(path) && StripNullTerminators(path).EndsWith(PlaceholderExtension, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A placeholder in the file system's sense: a placeholder file, or a file whose content is
        /// not on this machine (offline / recall-on-access attributes).
        /// </summary>
        public static bool IsAPlaceholderFile(string path)
        {
            if (IsPlaceholderFile(path))
                return true;
            return !string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path) && !IsFileLocallyAvailable(path);
        }

        /// <summary>A file still being written by a sync (name ends with the syncing extension).</summary>
        public static bool IsSyncingFile(string path) =>
            !string.IsNullOrWhiteSpace(path) && StripNullTerminators(path).EndsWith(SyncingExtension, StringComparison.OrdinalIgnoreCase);

        private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;
        private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;

        /// <summary>The file exists and its content is on this machine.</summary>
        public static bool IsFileLocallyAvailable(string path)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists)
                    return false;
                return (info.Attributes & (FileAttributes.Offline | RecallOnDataAccess | RecallOnOpen)) == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>A UNC path or a path on a network drive.</summary>
        public static bool IsNetworkFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;
            try
            {
                var uri = new Uri(Path.GetFullPath(path));
                if (uri.IsUnc)
                    return true;
                var root = Path.GetPathRoot(path);
                return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>A special folder name, or a path whose last segment is one.</summary>
        public static bool IsSpecialFolder(string nameOrPath)
        {
            if (string.IsNullOrWhiteSpace(nameOrPath))
                return false;
            return SpecialFolders.Contains(GetLastPathSegment(nameOrPath));
        }

        public static string StripNullTerminators(string value) => value?.Replace("\0", string.Empty);

        /// <summary>"C:\a\b\" → "b"; "C:\" → "C:\".</summary>
        public static string GetLastPathSegment(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            var clean = StripNullTerminators(path);
            var trimmed = clean.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '\\');
            if (trimmed.Length == 0)
                return clean;
            var idx = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            var segment = idx >= 0 ? trimmed.Substring(idx + 1) : trimmed;
            return segment.EndsWith(":") ? clean : segment;
        }

        public static string RemoveIllegalFileCharacters(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;
            var invalid = new HashSet<char>(Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }));
            return new string(name.Where(c => !invalid.Contains(c)).ToArray());
        }

        /// <summary>The cache folder of a folder: "&lt;folder&gt;\_$".</summary>
        public static string GetCacheFolderPath(string folderPath) => IOUtil.CreateCacheName(folderPath);

        /// <summary>The cache folder of a file: the "_$" folder beside it.</summary>
        public static string GetCacheFolderPathEx(string filePath) => GetCacheFolderPath(Path.GetDirectoryName(filePath));

        /// <summary>"&lt;dir&gt;\_$\&lt;file name&gt;&lt;ext&gt;", e.g. ("C:\w\a.docx", ".pdf") → "C:\w\_$\a.docx.pdf".</summary>
        public static string GetCacheFilePath(string filePath, string extension) =>
            Path.Combine(GetCacheFolderPathEx(filePath), Path.GetFileName(filePath) + (extension ?? string.Empty));

        public static string GetThumbnailFilePath(string filePath) => GetCacheFilePath(filePath, ".png");

        public static FileInfo GetThumbnailFileInfo(string filePath) => new FileInfo(GetThumbnailFilePath(filePath));

        /// <summary>The PDF an Office document is shown from.</summary>
        public static string GetBackingFilePath(string filePath) => GetCacheFilePath(filePath, ".pdf");

        public static async Task DeleteThumbnail(string filePath)
        {
            var thumb = GetThumbnailFilePath(filePath);
            if (await IOFile.ExistsAsync(thumb))
                await IOFile.DeleteAsync(thumb);
        }

        /// <summary>
        /// True when the media file has changed since its thumbnail was made (the thumbnail is
        /// older than the file), so the thumbnail has to be made again.
        /// </summary>
        public static Task<bool> CheckIfMediaIsCurrent(string filePath)
        {
            return Task.Run(() =>
            {
                if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
                    return false;
                var thumb = GetThumbnailFileInfo(filePath);
                return thumb.Exists && thumb.LastWriteTimeUtc < System.IO.File.GetLastWriteTimeUtc(filePath);
            });
        }

        private static bool IsBackingFileCurrent(string filePath, string backing)
        {
            return System.IO.File.Exists(backing) && System.IO.File.GetLastWriteTimeUtc(backing) >= System.IO.File.GetLastWriteTimeUtc(filePath);
        }

        public static Task EnsureFolderExistsAsync(string folderPath) => IOUtil.EnsureFolderExistsAsync(folderPath);

        /// <summary>Waits until the file can be opened for exclusive use (or is gone); false after the timeout.</summary>
        public static async Task<bool> WaitForFileFreedAsync(string filePath, int timeoutMs = 10000)
        {
            var started = DateTime.UtcNow;
            while (true)
            {
                try
                {
                    if (!System.IO.File.Exists(filePath))
                        return true;
                    using (new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        return true;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                    return false;
                }
                if ((DateTime.UtcNow - started).TotalMilliseconds > timeoutMs)
                    return false;
                await Task.Delay(100);
            }
        }

        public static string GetScribbleDataFolderPath(string workspaceRootPath) => Path.Combine(workspaceRootPath, ScribbleDataFolderName);

        public static string GetScribbleDataFilePath(string workspaceRootPath) => Path.Combine(GetScribbleDataFolderPath(workspaceRootPath), ScribbleDataFileName);

        public static string GetStageDataFilePath(string workspaceRootPath) => Path.Combine(workspaceRootPath, StageDataFolderName, StageDataFileName);

        private static string FindFirst(string folderPath, IEnumerable<string> names)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
                return null;
            foreach (var name in names)
            {
                var path = Path.Combine(folderPath, name);
                if (IOFile.Exists(path))
                    return path;
            }
            return null;
        }

        /// <summary>The workspace's preview image ("folder.&lt;image ext&gt;" in its root), or null.</summary>
        public static string GetFolderImagePath(string folderPath) => FindFirst(folderPath, FolderImageNames);

        /// <summary>The workspace's background ("background.&lt;image ext&gt;" in its root), or null.</summary>
        public static string GetBackgroundImagePath(string folderPath) => FindFirst(folderPath, BackgroundImageNames);

        /// <summary>The workspace's branding logo ("background_brandingImage.&lt;image ext&gt;"), or null.</summary>
        public static Task<string> GetBrandingImageFileAsync(string folderPath) =>
            Task.Run(() => FindFirst(folderPath, ImageFiles.Select(x => "background" + BrandingImageSuffix + x)));

        /// <summary>Deletes the logo that belongs to a background file ("&lt;background without ext&gt;_brandingImage.*").</summary>
        public static async Task ClearBrandingImageAsync(string backgroundFilePath)
        {
            if (string.IsNullOrWhiteSpace(backgroundFilePath))
                return;
            var stem = Path.ChangeExtension(backgroundFilePath, null) + BrandingImageSuffix;
            foreach (var ext in ImageFiles)
            {
                var path = stem + ext;
                if (await IOFile.ExistsAsync(path))
                    await IOFile.DeleteAsync(path);
            }
        }

        /// <summary>Deletes every background image in the workspace root.</summary>
        public static Task ClearBackgroundImageAsync(string folderPath) => DeleteAll(folderPath, BackgroundImageNames);

        private static async Task DeleteAll(string folderPath, IEnumerable<string> names)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
                return;
            foreach (var name in names)
            {
                var path = Path.Combine(folderPath, name);
                if (await IOFile.ExistsAsync(path))
                    await IOFile.DeleteAsync(path);
            }
        }

        /// <summary>Copies an image into the workspace root as its background (other backgrounds removed).</summary>
        public static Task SetFolderBackgroundAsync(string folderPath, string imagePath) =>
            CopyWorkspaceImage(folderPath, imagePath, "background", BackgroundImageNames);

        /// <summary>Copies an image into the workspace root as its preview image (other previews removed).</summary>
        public static Task SetPreviewImageAsync(string folderPath, string imagePath) =>
            CopyWorkspaceImage(folderPath, imagePath, "folder", FolderImageNames);

        private static async Task CopyWorkspaceImage(string folderPath, string imagePath, string name, string[] knownNames)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || !IsImageFile(imagePath) || !await IOFile.ExistsAsync(imagePath))
                return;
            var dest = Path.Combine(folderPath, (name + Path.GetExtension(imagePath)).ToLower());
            if (string.Equals(Path.GetFullPath(dest), Path.GetFullPath(imagePath), StringComparison.OrdinalIgnoreCase))
                return;
            await DeleteAll(folderPath, knownNames);
            await IOFile.CopyAsync(imagePath, dest, true);
        }
    }
}
