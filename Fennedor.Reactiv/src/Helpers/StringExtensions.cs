using System;

namespace Fennedor.Helpers
{
    public static class StringExtensions
    {
        /// <summary>The text with only the first occurrence of search replaced (ordinal); unchanged when search is not in it.</summary>
        public static string ReplaceFirst(this string text, string search, string replace)
        {
            int index = text.IndexOf(search, StringComparison.Ordinal);
            return index < 0 ? text : text.Substring(0, index) + replace + text.Substring(index + search.Length);
        }
    }
}
