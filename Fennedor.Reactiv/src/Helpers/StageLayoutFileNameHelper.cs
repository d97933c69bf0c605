using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Fennedor.Reactiv.Helpers
{
    /// <summary>
    /// Provides helper methods for naming and parsing stage layout artifacts.
    /// </summary>
    public static class StageLayoutFileNameHelper
    {
        /// <summary>
        /// The list comes from the platform at run time, so what counts as invalid depends on the
        /// operating system.
        /// </summary>
        private static readonly char[] InvalidFileCharacters = Path.GetInvalidFileNameChars();

        /// <summary>
        /// Fallback prefix used when no layout-specific prefix is supplied.
        /// </summary>
        private const string DefaultPrefixFallback = "stageLayout";

        /// <summary>
        /// Legacy prefix used by initial implementation of the feature.
        /// </summary>
        private static string LegacyPrefix => "stageRecentLayouts_".TrimEnd('_');

        /// <summary>
        /// Sanitizes the provided layout name so it can be safely embedded within a file name.
        /// </summary>
        /// <param name="layoutName">The layout name to sanitize.</param>
        /// <returns>A sanitized prefix string safe for use within file names.</returns>
        public static string SanitizePrefix(string layoutName)
        {
            // A blank name falls back to "stageRecentLayouts", which keeps the result from ever
            // being empty.
            string sanitizedSource = string.IsNullOrWhiteSpace(layoutName) ? LegacyPrefix : layoutName.Trim();

            var builder = new StringBuilder(sanitizedSource.Length);
            bool lastCharWasSeparator = false;

            foreach (char current in sanitizedSource)
            {
                // Underscore is rejected here because the composed name uses '_' to separate the
                // prefix from the id, and the parsers below split on the last '_'.
                bool isDisallowed = InvalidFileCharacters.Contains(current) || char.IsWhiteSpace(current) || current == '_';

                if (isDisallowed)
                {
                    // A run of disallowed characters becomes a single '-'. On Windows, "My_Layout:
                    // v2" becomes "My-Layout-v2".
                    if (!lastCharWasSeparator)
                    {
                        builder.Append('-');
                        lastCharWasSeparator = true;
                    }

                    continue;
                }

                builder.Append(current);
                lastCharWasSeparator = false;
            }

            // Hyphens at either end are trimmed, so a name made only of disallowed characters ends
            // up empty and takes the fallback below.
            string sanitized = builder.ToString().Trim('-');

            if (string.IsNullOrWhiteSpace(sanitized))
            {
                // This guarantees a non-empty prefix, which the '_'-separated format needs.
                sanitized = string.IsNullOrWhiteSpace(LegacyPrefix) ? DefaultPrefixFallback : LegacyPrefix;
            }

            return sanitized;
        }

        /// <summary>
        /// Creates a file name incorporating the sanitized prefix and identifier.
        /// </summary>
        /// <param name="layoutName">The display name of the layout.</param>
        /// <param name="fileId">The GUID assigned to the file.</param>
        /// <returns>The composed file name.</returns>
        public static string BuildLayoutFileName(string layoutName, string fileId)
        {
            string sanitizedPrefix = SanitizePrefix(layoutName);
            // Since the sanitized prefix has no '_', the last '_' always marks where the id
            // starts.
            return $"{sanitizedPrefix}_{fileId}.st";
        }

        /// <summary>
        /// Creates a thumbnail file name incorporating the sanitized prefix and identifier.
        /// </summary>
        /// <param name="layoutName">The display name of the layout.</param>
        /// <param name="fileId">The GUID assigned to the file.</param>
        /// <returns>The composed thumbnail name.</returns>
        public static string BuildThumbnailFileName(string layoutName, string fileId)
        {
            string sanitizedPrefix = SanitizePrefix(layoutName);
            return $"{sanitizedPrefix}_{fileId}.png";
        }

        /// <summary>
        /// Attempts to derive the prefix portion of the supplied file name (without extension).
        /// </summary>
        /// <param name="fileNameWithoutExtension">The file name without extension.</param>
        /// <returns>The extracted prefix, or <see cref="string.Empty"/> if none could be derived.</returns>
        public static string ExtractPrefix(string fileNameWithoutExtension)
        {
            if (string.IsNullOrWhiteSpace(fileNameWithoutExtension))
            {
                return string.Empty;
            }

            // Legacy names all map to the single legacy prefix, whatever follows it.
            if (fileNameWithoutExtension.StartsWith("stageRecentLayouts_", StringComparison.OrdinalIgnoreCase))
            {
                return LegacyPrefix;
            }

            // The last underscore is used because the id comes after it and the sanitized prefix
            // never contains one.
            int separatorIndex = fileNameWithoutExtension.LastIndexOf('_');
            // With no underscore, or with only a leading one, the whole name is returned as the
            // prefix.
            if (separatorIndex <= 0)
            {
                return fileNameWithoutExtension;
            }

            return fileNameWithoutExtension.Substring(0, separatorIndex);
        }

        /// <summary>
        /// Determines whether the extracted prefix matches the sanitized search prefix.
        /// </summary>
        /// <param name="filePrefix">The prefix extracted from the file name.</param>
        /// <param name="sanitizedSearchPrefix">The sanitized search prefix.</param>
        /// <returns><c>true</c> when the prefixes match; otherwise <c>false</c>.</returns>
        public static bool PrefixMatches(string filePrefix, string sanitizedSearchPrefix)
        {
            // A blank value on either side never matches, even when both are blank.
            if (string.IsNullOrWhiteSpace(filePrefix) || string.IsNullOrWhiteSpace(sanitizedSearchPrefix))
            {
                return false;
            }

            // The comparison uses the current culture and ignores case, unlike the ordinal check
            // used for legacy names.
            return string.Equals(filePrefix, sanitizedSearchPrefix, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Extracts the trailing GUID portion of the supplied stage layout file path.
        /// </summary>
        /// <param name="filePath">The full path or name of the stage layout file.</param>
        /// <returns>The GUID string when detected; otherwise <c>null</c>.</returns>
        public static string ExtractFileId(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return null;
            }

            string fileName = Path.GetFileNameWithoutExtension(filePath);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            int lastUnderscore = fileName.LastIndexOf('_');
            // A name ending in '_' has nothing after the separator, so it yields no id.
            if (lastUnderscore < 0 || lastUnderscore >= fileName.Length - 1)
            {
                return null;
            }

            string candidate = fileName.Substring(lastUnderscore + 1);
            // The text is returned exactly as it appears in the name, not in Guid's normalized
            // format.
            if (Guid.TryParse(candidate, out _))
            {
                return candidate;
            }

            return null;
        }
    }
}
