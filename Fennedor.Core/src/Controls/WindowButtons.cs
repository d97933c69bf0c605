/*
 * Attached properties that show or hide a window's minimize and maximize buttons and enable or
 * gray the Close item of its system menu through Win32 calls. Minimize and maximize toggle bits in
 * the window style, while close changes the system menu item. A change on a visible window is
 * applied at once. Otherwise one Loaded handler is attached per window, tracked by a private
 * Hooked property; when it runs, it applies the stored values, detaches itself and clears the
 * flag. Targets that are not Windows are ignored.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Fennedor.Controls
{
    public static class WindowButtons
    {
        /// <summary>
        /// MF_ENABLED and MF_BYCOMMAND are both zero, so passing MF_ENABLED alone both enables the
        /// item and identifies it by command ID.
        /// </summary>
        private const uint MF_ENABLED = 0x00;
        private const uint MF_BYCOMMAND = 0x00;
        private const uint MF_GRAYED = 0x01;
        private const uint SC_CLOSE = 0xF060;
        /// <summary>
        /// Selects the window style as the value read and written by GetWindowLong and
        /// SetWindowLong.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x010000;
        private const int WS_MINIMIZEBOX = 0x020000;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("User32.dll")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        [DllImport("user32.dll")]
        private static extern IntPtr DestroyMenu(IntPtr hWnd);

        // Used to keep track of whether the Loaded event handler hooked up to a window
        // has been invoked.
        private static readonly DependencyProperty HookedProperty
            = DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(WindowButtons),
              new PropertyMetadata(false));

        #region Attachable minimize button

        /// <summary>
        /// Hooked is true only between HookWindowLoad subscribing to Loaded and Window_Loaded
        /// unsubscribing.
        /// </summary>
        private static void SetHooked(DependencyObject element, bool value)
        {
            element.SetValue(HookedProperty, value);
        }

        private static bool GetHooked(DependencyObject element)
        {
            return (bool)element.GetValue(HookedProperty);
        }

        /// <summary>
        /// Defaults to true, and the callback fires only on an actual change, so leaving the
        /// property unset never touches the window.
        /// </summary>
        public static readonly DependencyProperty ShowMinimizeProperty
            = DependencyProperty.RegisterAttached("ShowMinimize", typeof(bool), typeof(WindowButtons),
              new PropertyMetadata(true, new PropertyChangedCallback(ShowMinimizeCallback)));

        public static void SetShowMinimize(DependencyObject element, bool value)
        {
            element.SetValue(ShowMinimizeProperty, value);
        }

        public static bool GetShowMinimize(DependencyObject element)
        {
            return (bool)element.GetValue(ShowMinimizeProperty);
        }

        // handler for the ShowMinimize dependency property
        private static void ShowMinimizeCallback(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            if (obj is Window window)
            {
                if ((args.NewValue is bool))
                {
                    var show = (bool)args.NewValue;
                    // A window that is not yet visible may still lack its native handle, so the
                    // change is deferred to Loaded rather than applied to a zero handle.
                    if (window.IsVisible)
                    {
                        SetButtonState(new WindowInteropHelper(window).Handle, WS_MINIMIZEBOX, show);
                    }
                    else
                    {
                        HookWindowLoad(window);
                    }
                }
            }
        }

        #endregion Attachable minimize button

        #region Attachable maximize button

        /// <summary>
        /// Same deferral rules as ShowMinimize, but toggling the maximize box.
        /// </summary>
        public static readonly DependencyProperty ShowMaximizeRestoreProperty
            = DependencyProperty.RegisterAttached("ShowMaximizeRestore", typeof(bool), typeof(WindowButtons),
              new PropertyMetadata(true, new PropertyChangedCallback(ShowMaximizeRestoreCallback)));

        public static void SetShowMaximizeRestore(DependencyObject element, bool value)
        {
            element.SetValue(ShowMaximizeRestoreProperty, value);
        }

        public static bool GetShowMaximizeRestore(DependencyObject element)
        {
            return (bool)element.GetValue(ShowMaximizeRestoreProperty);
        }

        // handler for the ShowMaximizeRestore dependency property
        private static void ShowMaximizeRestoreCallback(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            if (obj is Window window)
            {
                if ((args.NewValue is bool))
                {
                    var show = (bool)args.NewValue;
                    if (window.IsVisible)
                    {
                        SetButtonState(new WindowInteropHelper(window).Handle, WS_MAXIMIZEBOX, show);
                    }
                    else
                    {
                        HookWindowLoad(window);
                    }
                }
            }
        }

        #endregion Attachable maximize button

        #region Attachable close button

        /// <summary>
        /// Unlike the other two, this grays or enables the Close system menu item rather than
        /// changing a style bit.
        /// </summary>
        public static readonly DependencyProperty ShowCloseProperty
            = DependencyProperty.RegisterAttached("ShowClose", typeof(bool), typeof(WindowButtons),
              new PropertyMetadata(true, new PropertyChangedCallback(ShowCloseCallback)));

        public static void SetShowClose(DependencyObject element, bool value)
        {
            element.SetValue(ShowCloseProperty, value);
        }

        public static bool GetShowClose(DependencyObject element)
        {
            return (bool)element.GetValue(ShowCloseProperty);
        }

        // handler for the ShowClose dependency property
        private static void ShowCloseCallback(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            if (obj is Window window)
            {
                if ((args.NewValue is bool))
                {
                    var show = (bool)args.NewValue;
                    if (window.IsVisible)
                    {
                        SetMenuItemState(new WindowInteropHelper(window).Handle, SC_CLOSE, show);
                    }
                    else
                    {
                        HookWindowLoad(window);
                    }
                }
            }
        }

        #endregion Attachable close button

        // Helpers
        // These are from the old Windows Forms days

        private static void SetButtonState(IntPtr handle, int flag, bool show)
        {
            // Read-modify-write keeps every other style bit. Example: with flag 0x020000, show ORs
            // that bit in and hide ANDs with its complement to clear it, whatever its previous
            // state.
            int style = GetWindowLong(handle, GWL_STYLE);

            if (show)
            {
                style |= flag;
            }
            else
            {
                style &= ~flag;
            }

            SetWindowLong(handle, GWL_STYLE, style);
        }

        private static void SetMenuItemState(IntPtr windowHandle, uint command, bool enable)
        {
            // Passing false returns the window's current system menu instead of resetting it; a
            // zero result leaves the item unchanged.
            IntPtr menu = GetSystemMenu(windowHandle, false);

            if (menu != IntPtr.Zero)
            {
                if (enable)
                {
                    EnableMenuItem(menu, command, MF_ENABLED);
                }
                else
                {
                    EnableMenuItem(menu, command, MF_GRAYED);
                }
            }
        }

        private static void HookWindowLoad(Window window)
        {
            // Several properties set before load each call this, but the flag keeps it to one
            // Loaded subscription, so the handler runs once and applies them all.
            if (GetHooked(window) == false)
            {
                window.Loaded += Window_Loaded;
                SetHooked(window, true);
            }
        }

        private static void Window_Loaded(object obj, RoutedEventArgs e)
        {
            if (obj is Window window)
            {
                IntPtr handle = new WindowInteropHelper(window).Handle;

                // The properties are applied together because any of them may have changed
                // before the window loaded. Button properties still at their default are skipped.
                if (DependencyPropertyHelper.GetValueSource(window, ShowMinimizeProperty).BaseValueSource != BaseValueSource.Default)
                {
                    SetButtonState(handle, WS_MINIMIZEBOX, GetShowMinimize(window));
                }
                if (DependencyPropertyHelper.GetValueSource(window, ShowMaximizeRestoreProperty).BaseValueSource != BaseValueSource.Default)
                {
                    SetButtonState(handle, WS_MAXIMIZEBOX, GetShowMaximizeRestore(window));
                }
                // The close item is applied regardless of value source, so an unset ShowClose
                // leaves it enabled after a deferred load.
                SetMenuItemState(handle, SC_CLOSE, GetShowClose(window));

                // Detaching and clearing Hooked lets a later change on a window that is not
                // visible subscribe again.
                window.Loaded -= Window_Loaded;
                SetHooked(window, false);
            }
        }
    }
}
