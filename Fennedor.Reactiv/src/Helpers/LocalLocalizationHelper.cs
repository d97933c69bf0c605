/*
 * Resolves localization keys against the Translations dictionary through WPFLocalizeExtension,
 * either in the current culture or in a given culture. The Format variants pass the looked-up text
 * to String.Format, so placeholders such as {0} in the translation are filled from args. The
 * format string throws if args has fewer entries than the placeholders need.
 */
using System;
using System.Globalization;

namespace Fennedor.Reactiv.Helpers
{
    /// <summary>
    /// Looks up localized values in the Translations dictionary of Fennedor.Reactiv.Resources.
    /// Example: key "Save" is resolved as "Fennedor.Reactiv.Resources:Translations:Save".
    /// </summary>
    class LocalLocalizationHelper
    {
        const string KeyPrefix = "Fennedor.Reactiv.Resources:Translations:";

        public static T GetValue<T>(string key)
        {
            return WPFLocalizeExtension.Extensions.LocExtension.GetLocalizedValue<T>(KeyPrefix + key);
        }

        public static string GetText(string key)
        {
            return WPFLocalizeExtension.Extensions.LocExtension.GetLocalizedValue<string>(KeyPrefix + key);
        }

        public static string GetTextFormat(string key, params object[] args)
        {
            return String.Format(WPFLocalizeExtension.Extensions.LocExtension.GetLocalizedValue<string>(KeyPrefix + key), args);
        }

        public static T GetValue<T>(CultureInfo targetCulture, string key)
        {
            return WPFLocalizeExtension.Extensions.LocExtension.GetLocalizedValue<T>(KeyPrefix + key, targetCulture);
        }

        public static string GetText(CultureInfo targetCulture, string key)
        {
            return WPFLocalizeExtension.Extensions.LocExtension.GetLocalizedValue<string>(KeyPrefix + key, targetCulture);
        }

        public static string GetTextFormat(CultureInfo targetCulture, string key, params object[] args)
        {
            return String.Format(WPFLocalizeExtension.Extensions.LocExtension.GetLocalizedValue<string>(KeyPrefix + key, targetCulture), args);
        }
    }
}
