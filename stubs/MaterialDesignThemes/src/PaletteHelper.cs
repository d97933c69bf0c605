// Stand-in part (added for the firmware installer, FWInstaller): the palette calls the installer makes.
// The chosen colours and the light/dark choice are kept as application resources
// (PrimaryColorName, AccentColorName, IsDarkTheme) for the views to use.
using System.Windows;

namespace MaterialDesignThemes.Wpf
{
    public class PaletteHelper
    {
        private static void Set(string key, object value)
        {
            if (Application.Current != null)
            {
                Application.Current.Resources[key] = value;
            }
        }

        public void ReplacePrimaryColor(string name) => Set("PrimaryColorName", name);

        public void ReplaceAccentColor(string name) => Set("AccentColorName", name);

        public void SetLightDark(bool isDark) => Set("IsDarkTheme", isDark);
    }
}
