using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Fennedor.Reactiv
{
    /// <summary>File kinds of a path, by its extension (the lists in ReactivSuite), as string extensions.</summary>
    public static class ReactivFileExtensions
    {
        private static bool HasExtension(string path, params string[] extensions)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            var ext = Path.GetExtension(path);
            return extensions.Any(x => string.Equals(x, ext, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsPdfFile(this string path) => HasExtension(path, ReactivSuite.PdfFiles);

        public static bool IsOfficeFile(this string path) => ReactivSuite.IsOfficeFile(path);

        public static bool IsPowerpointFile(this string path) => HasExtension(path, ReactivSuite.PowerpointFiles);

        public static bool IsPptxFile(this string path) => HasExtension(path, ".pptx");

        public static bool IsPptmFile(this string path) => HasExtension(path, ".pptm");

        public static bool IsDocFile(this string path) => HasExtension(path, ".doc");

        public static bool IsDocxFile(this string path) => HasExtension(path, ".docx");

        public static bool IsDocmFile(this string path) => HasExtension(path, ".docm");

        public static bool IsXlsFile(this string path) => ReactivSuite.IsXlsFile(path);

        public static bool IsXlsxFile(this string path) => ReactivSuite.IsXlsxFile(path);

        public static bool IsTextFile(this string path) => ReactivSuite.IsTxtFile(path);

        public static bool IsSupportedFile(this string path, bool includeSpecialFiles) => ReactivSuite.IsSupportedFile(path, includeSpecialFiles);

        /// <summary>The file's cache file with the given extension (ReactivSuite.GetCacheFilePath).</summary>
        public static string GetCacheFilePath(this string path, string extension) => ReactivSuite.GetCacheFilePath(path, extension);

        /// <summary>Makes the document's backing PDF when it is missing or out of date (ReactivSuite.EnsureBackingFile).</summary>
        public static Task<bool> EnsureBackingFile(this string path) => ReactivSuite.EnsureBackingFile(path);

        /// <summary>
        /// The full path with the platform's separators and no trailing separator (except for a
        /// drive root); a blank path comes back unchanged.
        /// </summary>
        public static string NormalizePath(this string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;
            var full = Path.GetFullPath(path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar));
            var root = Path.GetPathRoot(full);
            return full.Length > (root?.Length ?? 0) ? full.TrimEnd(Path.DirectorySeparatorChar) : full;
        }
    }
}
