using System.Windows.Data;
using WPFLocalizeExtension.Extensions;

namespace Fennedor.Helpers
{
    public static class LocalizationProvider
    {
        /// <summary>
        /// Keys are relative to the Translations resource; passing "Save" looks up
        /// "Fennedor.Reactiv.Resources:Translations:Save".
        /// </summary>
        public static T GetLocalizedValue<T>(string key)
        {
            // No converter and no culture are passed.
            return LocExtension.GetLocalizedValue<T>("Fennedor.Reactiv.Resources:Translations:" + key, (IValueConverter)null, (object)null);
        }
    }
}
