using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    /// <summary>
    /// Brings the external browser that the O365 sign-in opened in front of the app: polls for a
    /// browser window for up to the given time and puts the first one found in the foreground.
    /// </summary>
    public static class LaunchExternalBrowserService
    {
        private static readonly string[] BrowserProcessNames = { "msedge", "chrome", "firefox", "opera", "brave", "iexplore" };

        public static async Task<bool> BringBrowserToFrontAsync(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                var window = BrowserProcessNames
                    .SelectMany(name => Process.GetProcessesByName(name))
                    .Select(p => p.MainWindowHandle)
                    .FirstOrDefault(h => h != IntPtr.Zero);
                if (window != IntPtr.Zero)
                {
                    ShowWindow(window, SW_RESTORE);
                    return SetForegroundWindow(window);
                }
                await Task.Delay(500).ConfigureAwait(false);
            }
            return false;
        }

        private const int SW_RESTORE = 9;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    }
}
