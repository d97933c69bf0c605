// Stand-in for DevExpress.Xpf.Core: the theme calls the app makes at start-up. There are no DevExpress themes
// here: the theme name is kept and preloading finishes at once.
using System.Threading.Tasks;

namespace DevExpress.Xpf.Core
{
    public static class ApplicationThemeHelper
    {
        public static string ApplicationThemeName { get; set; }
    }

    public static class ThemeManager
    {
        public static Task PreloadThemeResourceAsync(string themeName)
        {
            return Task.CompletedTask;
        }
    }
}
