/*
 * Culture-independent string formatting helpers for any value and for DateTime in UTC.
 */
using System;
using System.Globalization;

namespace Fennedor.Helpers
{
    public static class ExtensionsHelper
    {
        public static string ToStringInvariant<T>(this T obj)
        {
            return FormattableString.Invariant($"{obj}");
        }

        /// <summary>
        /// Converts to UTC before formatting, so a local 14:00 at UTC+2 prints as 12:00.
        /// </summary>
        public static string ToUniversalString(this DateTime dateTime, string format = "dd/MM/yyyy HH:mm:ss")
        {
            return dateTime.ToUniversalTime().ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
