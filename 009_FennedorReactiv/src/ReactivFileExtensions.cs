using System;
using System.IO;
using System.Linq;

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
    }
}
