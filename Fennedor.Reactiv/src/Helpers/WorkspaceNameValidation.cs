using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Fennedor.Reactiv.Helpers
{
    /// <summary>
    /// Provides shared validation helpers for workspace names entered by users.
    /// </summary>
    public static class WorkspaceNameValidation
    {
        /// <summary>
        /// Characters that are illegal in file names on the local file system.
        /// </summary>
        private static readonly HashSet<char> InvalidFileNameChars = new HashSet<char>(Path.GetInvalidFileNameChars());

        /// <summary>
        /// Punctuation explicitly permitted in workspace names beyond letters and digits.
        /// </summary>
        private static readonly HashSet<char> AllowedPunctuationChars = new HashSet<char>(new[] { ' ', '-', '_', '.', '!', '\'', ',', '(', ')' });

        /// <summary>
        /// Returns the distinct set of characters in <paramref name="value"/> that are not permitted in
        /// a workspace name. Letters and digits are always allowed; punctuation must be in the allowlist;
        /// anything else (notably file-system-illegal characters such as <c>\\ / : * ? " &lt; &gt; | ^</c>)
        /// is reported back.
        /// </summary>
        public static char[] GetDisallowedChars(string value)
        {
            // Null and empty input both report nothing as disallowed.
            if (string.IsNullOrEmpty(value))
            {
                return Array.Empty<char>();
            }

            // A file-system-illegal character is always reported, even if it would otherwise pass.
            // Distinct keeps the order of first appearance, so "a/b//c?" gives ['/', '?'].
            return value
                .Where(ch => InvalidFileNameChars.Contains(ch) || (!char.IsLetterOrDigit(ch) && !AllowedPunctuationChars.Contains(ch)))
                .Distinct()
                .ToArray();
        }
    }
}
