using System.Linq;
using System.Windows;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.Helpers
{
    public static class WindowScreenExtensions
    {
        /// <summary>
        /// Shows the window on the screen with the given id and maximizes it there (a cast window
        /// fills its screen). An unknown id leaves the window as it is.
        /// </summary>
        public static void MoveToScreen(this Window window, int screenId)
        {
            var screen = Screen.AllScreens.FirstOrDefault(s => s.Id == screenId);
            if (screen == null)
            {
                return;
            }

            // Position and size apply only to a normal window; it is maximized again once it is
            // on the new screen.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.WindowState = WindowState.Normal;
            if (!window.IsVisible)
            {
                window.Show();
            }

            var bounds = screen.Bounds;
            WindowHelper.MoveWindow(window, (int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height);
            window.WindowState = WindowState.Maximized;
        }
    }
}
