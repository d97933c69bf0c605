using System.Windows;

namespace Fennedor.Helpers
{
    /// <summary>
    /// States the app's windows are put in by MetroWindowHelper.SetWindowState.
    /// </summary>
    public enum MetroWindowState
    {
        Normal,
        Minimized,
        Maximized,
        Fullscreen,
    }

    /// <summary>
    /// Window state changes of the app's (Metro style) windows. Full screen is a borderless,
    /// non-resizable window maximized over its whole screen, taskbar included.
    /// </summary>
    public static class MetroWindowHelper
    {
        public static void SetWindowState(this Window window, MetroWindowState state)
        {
            if (window == null) return;
            switch (state)
            {
                case MetroWindowState.Minimized:
                    window.WindowState = WindowState.Minimized;
                    break;
                case MetroWindowState.Maximized:
                    window.WindowState = WindowState.Maximized;
                    break;
                case MetroWindowState.Fullscreen:
                    // WPF maximizes a borderless window over the taskbar; the state is reset
                    // first so the new style applies to the maximized size.
                    window.WindowState = WindowState.Normal;
                    window.WindowStyle = WindowStyle.None;
                    window.ResizeMode = ResizeMode.NoResize;
                    window.WindowState = WindowState.Maximized;
                    break;
                default:
                    window.WindowState = WindowState.Normal;
                    break;
            }
        }

        public static void Minimize(Window window) => SetWindowState(window, MetroWindowState.Minimized);

        public static void Maximize(Window window) => SetWindowState(window, MetroWindowState.Maximized);

        public static void Fullscreen(Window window) => SetWindowState(window, MetroWindowState.Fullscreen);
    }
}
