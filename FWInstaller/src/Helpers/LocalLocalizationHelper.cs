using System;
using System.Resources;
using Fennedor.Helpers;

namespace FWInstaller.Helpers
{
    /// <summary>
    /// Texts of the installer from its Translations resources, in the culture the localization
    /// provider has. A key without a text gives the key itself.
    /// </summary>
    public static class LocalLocalizationHelper
    {
        public static string GetText(string key)
        {
            try
            {
                return Translations.ResourceManager.GetString(key, LocalizationProviderHelper.Instance.CurrentCulture) ?? key;
            }
            catch (MissingManifestResourceException)
            {
                return key;
            }
        }

        public static string GetTextFormat(string key, params object[] args)
        {
            return string.Format(GetText(key), args);
        }
    }
}
