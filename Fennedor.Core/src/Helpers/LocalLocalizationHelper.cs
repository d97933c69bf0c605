using System.Windows.Data;
using WPFLocalizeExtension.Extensions;

namespace Fennedor.Helpers
{
    /// <summary>
    /// Translated strings for this library's own view models (keys relative to the Translations
    /// resource of Fennedor.Reactiv.Resources), the same helper the other libraries keep locally.
    /// </summary>
    internal class LocalLocalizationHelper
    {
        private const string KeyPrefix = "Fennedor.Reactiv.Resources:Translations:";

        public static string GetText(string key)
        {
            return LocExtension.GetLocalizedValue<string>(KeyPrefix + key, (IValueConverter)null, null);
        }

        public static string GetTextFormat(string key, params object[] args)
        {
            return string.Format(LocExtension.GetLocalizedValue<string>(KeyPrefix + key, (IValueConverter)null, null), args);
        }
    }
}
