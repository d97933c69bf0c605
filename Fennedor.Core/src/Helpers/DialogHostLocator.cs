/*
 * Finds the MaterialDesign DialogHost a dialog should open in by trying windows in a fixed order:
 * the window UiPlacement reports for the last trigger, the window holding the last trigger
 * element, the Win32 active window, then the application's main window. Each candidate is searched
 * by GetFirstDialogHost, and the first match ends the search; if nothing matches, GetDialogHost
 * throws.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using MaterialDesignThemes.Wpf;
using Fennedor.Services;

namespace Fennedor.Helpers
{
    public static class DialogHostLocator
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();

        public static bool BypassDialogs { get; set; } = false;

        public static StandardMessageBoxResult BypassStandardMessageBoxResult { get; set; }

        public static IObservable<Unit> ForceClose { get; set; } = null;

        public static DialogHost GetDialogHost(
            string identifier = null)
        {
            DialogHost instance = null;

            // Ensure UI triggers are tracked for placement
            UiPlacement.EnsureHooked();

            // The same 3-second span is passed to both UiPlacement lookups below.
            var lookupWindow = TimeSpan.FromSeconds(3);

            // 1) Scoped dialog: find window at last mouse/keyboard trigger location
            if (UiPlacement.TryGetLastTriggerRectScreen(lookupWindow, out var triggerWin, out var _last) &&
                triggerWin != null)
            {
                instance = GetFirstDialogHost(triggerWin, identifier);
                if (instance != null) return instance;
            }

            // Reached when the first lookup gave no window or that window had no matching host;
            // the trigger element's own window is tried next.
            if (UiPlacement.TryGetLastTrigger(lookupWindow, out var fe) && fe != null)
            {
                var window = Window.GetWindow(fe);
                if (window != null)
                {
                    instance = GetFirstDialogHost(window, identifier);
                    if (instance != null) return instance;
                }
            }

            // 2) Fallback: current foreground/active window
            var active = FindActiveWindow();
            if (active != null)
            {
                instance = GetFirstDialogHost(active, identifier);
                if (instance != null) return instance;
            }

            // 3) Last resort: main window
            var main = Application.Current?.MainWindow;
            if (main != null)
                instance = GetFirstDialogHost(main, identifier);

            // Reached with null when no step found a host, including when there is no main window,
            // so callers get an exception instead of null.
            if (instance == null)
            {
                throw new InvalidOperationException("Unable to find a DialogHost in visual tree");
            }

            return instance;
        }

        private static DialogHost GetFirstDialogHost(Window window, string identifier = null)
        {
            if (window == null) throw new ArgumentNullException(nameof(window));

            var possibilities = window
                .ReversePreorderVisualTreeTraversal(includeNode: false)
                .OfType<DialogHost>();

            // A null identifier matches any host, so the first host in traversal order wins;
            // otherwise only a host with an equal Identifier is returned, or null.
            var firstOrDefault =
                possibilities
                    .Where(dh => identifier == null || dh.Identifier == identifier)
                    .FirstOrDefault();

            return firstOrDefault;
        }

        private static Window FindActiveWindow()
        {
            var activeWnd = GetActiveWindow();
            // Compares each WPF window's HWND with the handle from GetActiveWindow; returns null
            // when the active window is not one of this application's windows.
            return Application.Current.Windows
                .OfType<Window>()
                .FirstOrDefault(window => new WindowInteropHelper(window).Handle == activeWnd);
        }
    }
}
