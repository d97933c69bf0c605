using System.Windows;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.DirectX
{
    /// <summary>
    /// Contains utility methods for retreiving screen information pertinent to the application.
    /// </summary>
    public static class ScreenHelper
    {
        /// <summary>
        /// Retrieves the Screen object with which the MainWindow has the most overlap; otherwise returns null.
        /// </summary>
        private static Screen _GetNearestScreen()
        {
            // Application.Current is null when no WPF application object exists, so the
            // null-conditional keeps this from throwing outside an app.
            var mainWindow = Application.Current?.MainWindow;

            // Before a main window is assigned there is no visual to locate, so null is returned
            // instead.
            if (mainWindow != null)
                return Screen.FromVisual(mainWindow);

            else
            {
                return null;
            }
        }
    }
}
