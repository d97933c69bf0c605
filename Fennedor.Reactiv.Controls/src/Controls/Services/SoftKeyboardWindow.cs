/*
 * Provides a floating WPF keyboard window that posts keystrokes to another window through the
 * Win32 message queue. The constructor builds a fixed 70-entry key layout, creates one button per
 * entry in a 5 by 14 grid, and labels the buttons. ShowNearLastTrigger records the target window
 * handle and places the window: either next to a recently recorded trigger rectangle or near the
 * bottom of the main window's screen. The placement arithmetic is done in device pixels and then
 * converted back to WPF units. Button clicks go to Press, which toggles Shift or Caps, hides the
 * window, or posts WM_CHAR or key-down/key-up messages to the stored handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.Controls.Services
{
    /// <summary>
    /// A basic on-screen keyboard that does NOT take focus, and sends keystrokes to the
    /// last focused external window (the one that had input focus before the keyboard was shown).
    /// </summary>
    internal sealed class SoftKeyboardWindow : Window
    {
        /// <summary>
        /// Message identifiers for PostMessage: SendVirtualKey posts WM_KEYDOWN then WM_KEYUP, and
        /// SendChar posts WM_CHAR.
        /// </summary>
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_CHAR = 0x0102;

        private const int VK_BACK = 0x08;
        private const int VK_TAB = 0x09;
        private const int VK_RETURN = 0x0D;

        /// <summary>
        /// Holds one button per entry of _keys, in the same order, filling the 5 by 14 grid row by
        /// row. Each row built in BuildKeys must therefore contribute exactly 14 entries to line up
        /// with a grid row.
        /// </summary>
        private readonly UniformGrid _grid;
        private readonly List<KeyDef> _keys;

        /// <summary>
        /// _shift is cleared after the next character or blank key, while _caps stays set until
        /// Caps is pressed again. Both survive Hide, so a reshown keyboard keeps its mode.
        /// </summary>
        private bool _shift;
        private bool _caps;

        // Target window for sending characters (PostMessage WM_CHAR).
        // Set when the keyboard is shown.
        private IntPtr _targetHwnd;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// PostMessage queues the message and returns without waiting for the target to handle it;
        /// callers here ignore its result.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public SoftKeyboardWindow()
        {
            Title = "Soft Keyboard";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            // With ShowActivated false, Show does not activate this window, so the target window
            // can stay in the foreground.
            ShowActivated = false;
            Background = Brushes.Transparent;
            // WPF only accepts AllowsTransparency together with WindowStyle.None, which is why the
            // style is set first.
            AllowsTransparency = true; // no frame/border

            _grid = new UniformGrid
            {
                Rows = 5,
                Columns = 14,
                Margin = new Thickness(8)
            };

            var border = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(235, 25, 25, 25)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 60, 60, 60)),
                BorderThickness = new Thickness(2),
                Padding = new Thickness(10),
                Child = _grid
            };

            Content = border;

            // The order matters: BuildButtons reads _keys, and UpdateKeyLabels reads the buttons
            // from the grid.
            _keys = BuildKeys();
            BuildButtons();
            UpdateKeyLabels();

            // Reasonable default size.
            Width = 980;
            // Width and Height are in WPF units; the positioning code multiplies them by the DPI
            // scale to get pixels.
            Height = 360;
        }

        /// <summary>
        /// Picks the send target and position, then shows the window if it is hidden. The
        /// foreground handle is read first and may be replaced by the trigger window's handle.
        /// </summary>
        public void ShowNearLastTrigger()
        {
            // The hook is ensured on every call before looking up a trigger. A trigger older than
            // three seconds is ignored, and the fallback placement is used instead.
            UiPlacement.EnsureHooked();

            // Store where we want to send keystrokes.
            // NOTE: The caller should ensure target is foreground, or we take current foreground.
            _targetHwnd = GetForegroundWindow();

            // Prefer the last trigger recorded by the hook.
            if (UiPlacement.TryGetLastTriggerRectScreen(TimeSpan.FromSeconds(3), out var triggerWindow, out var rectPx))
            {
                // An exception from the handle lookup or from positioning is swallowed, and the
                // window is still shown at its current position.
                try
                {
                    // If trigger window has an HWND, use it as our send target.
                    if (triggerWindow != null)
                    {
                        var triggerHwnd = new WindowInteropHelper(triggerWindow).Handle;
                        // A zero handle (a window without a created HWND) leaves the foreground
                        // handle as the target.
                        if (triggerHwnd != IntPtr.Zero)
                            _targetHwnd = triggerHwnd;
                    }

                    PositionNearRectPx(triggerWindow, rectPx);
                }
                catch
                {
                    // ignore
                }
            }
            else
            {
                // Fallback: place at bottom center of main window work area.
                try
                {
                    var mainWindow = Application.Current?.MainWindow;
                    var screen = mainWindow != null
                        ? Screen.FromWindow(mainWindow)
                        : Screen.PrimaryScreen;

                    var workArea = screen?.WorkingArea ?? Rect.Empty;
                    if (workArea != Rect.Empty)
                    {
                        // default(DpiScale) has zero scale factors, which the next two lines map
                        // to 1.0.
                        var dpi = mainWindow != null ? VisualTreeHelper.GetDpi(mainWindow) : default(DpiScale);
                        double dx = dpi.DpiScaleX <= 0 ? 1.0 : dpi.DpiScaleX;
                        double dy = dpi.DpiScaleY <= 0 ? 1.0 : dpi.DpiScaleY;

                        double wPx = Width * dx;
                        double hPx = Height * dy;

                        // For example, a work area of 1920 by 1040 px at scale 1.5 gives wPx 1470,
                        // leftPx 225 and Left 150. With hPx 540, topPx is 420 and Top is 280.
                        double leftPx = workArea.Left + (workArea.Width - wPx) / 2.0;
                        double topPx = workArea.Bottom - hPx - 80.0; // a bit above bottom

                        Left = leftPx / dx;
                        Top = topPx / dy;
                    }
                }
                catch
                {
                    // ignore
                }
            }

            // If the window is already visible, it stays open with the new target and position
            // applied.
            if (!IsVisible)
                Show();
        }

        /// <summary>
        /// Expects rectPx in device pixels. It returns without moving the window when the rectangle
        /// is empty or no screen work area can be found.
        /// </summary>
        private void PositionNearRectPx(Window? triggerWindow, Rect rectPx)
        {
            if (rectPx == Rect.Empty)
                return;

            // The screen containing the rectangle is preferred; the trigger window's screen is
            // used only when that lookup yields null.
            Screen? screen = Screen.FromRectangle(rectPx) ?? (triggerWindow != null ? Screen.FromWindow(triggerWindow) : null);
            var workArea = screen?.WorkingArea ?? Rect.Empty;
            if (workArea == Rect.Empty)
                return;

            // The DPI scale comes from the trigger window, or else the main window, or else
            // defaults to 1.0.
            var w = triggerWindow ?? Application.Current?.MainWindow;
            var dpi = w != null ? VisualTreeHelper.GetDpi(w) : default(DpiScale);
            double dpiX = dpi.DpiScaleX <= 0 ? 1.0 : dpi.DpiScaleX;
            double dpiY = dpi.DpiScaleY <= 0 ? 1.0 : dpi.DpiScaleY;

            double kbW = Width * dpiX;
            double kbH = Height * dpiY;

            // Desired: center under the trigger, just below it.
            double leftPx = rectPx.Left + (rectPx.Width - kbW) / 2.0;
            double topBelow = rectPx.Bottom + 12.0;
            // Example at scale 1: a trigger with Bottom 500 and a work area Bottom 1040 gives
            // topBelow 512, and 512 + 360 = 872 fits under 1028, so it goes below. With Bottom
            // 800, 812 + 360 = 1172 does not fit, so Top - 372 is used.
            double topAbove = rectPx.Top - kbH - 12.0;

            // Prefer below; if it doesn’t fit, go above.
            double topPx = (topBelow + kbH <= workArea.Bottom - 12.0) ? topBelow : topAbove;

            // Clamp horizontally.
            if (leftPx < workArea.Left + 12.0) leftPx = workArea.Left + 12.0;
            // The right clamp runs after the left one, so a keyboard wider than the work area ends
            // up pinned 12 px from the right edge.
            if (leftPx + kbW > workArea.Right - 12.0) leftPx = workArea.Right - kbW - 12.0;

            // Clamp vertically.
            if (topPx < workArea.Top + 12.0) topPx = workArea.Top + 12.0;
            // For the same reason, a keyboard taller than the work area ends up pinned to the
            // bottom edge.
            if (topPx + kbH > workArea.Bottom - 12.0) topPx = workArea.Bottom - kbH - 12.0;

            // Converts pixel coordinates back to WPF units for Left and Top.
            Left = leftPx / dpiX;
            Top = topPx / dpiY;
        }

        /// <summary>
        /// Clears the grid first, so a repeat call does not duplicate buttons. Each button carries
        /// its KeyDef in Tag, and UpdateKeyLabels and the click handler read it from there.
        /// </summary>
        private void BuildButtons()
        {
            _grid.Children.Clear();

            foreach (var key in _keys)
            {
                var btn = new Button
                {
                    Margin = new Thickness(4),
                    Padding = new Thickness(6),
                    MinWidth = 40,
                    MinHeight = 40,
                    Tag = key,
                    Background = new SolidColorBrush(Color.FromArgb(255, 45, 45, 45)),
                    Foreground = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromArgb(255, 70, 70, 70)),
                };

                btn.Click += (s, e) =>
                {
                    if (btn.Tag is KeyDef k)
                        Press(k);
                };

                _grid.Children.Add(btn);
            }
        }

        /// <summary>
        /// Relabels every button from the current _shift and _caps. It is called after each change
        /// to either flag.
        /// </summary>
        private void UpdateKeyLabels()
        {
            for (int i = 0; i < _grid.Children.Count; i++)
            {
                if (_grid.Children[i] is Button b && b.Tag is KeyDef k)
                {
                    b.Content = k.GetLabel(shift: _shift, caps: _caps);
                }
            }
        }

        /// <summary>
        /// Shift, Caps and Close only change local state and send nothing. All other keys are sent
        /// to _targetHwnd, falling back to the current foreground window when that handle is zero.
        /// </summary>
        private void Press(KeyDef key)
        {
            if (key == null)
                return;

            switch (key.Kind)
            {
                // Both Shift keys in the layout toggle this same flag.
                case KeyKind.Shift:
                    _shift = !_shift;
                    UpdateKeyLabels();
                    return;
                case KeyKind.Caps:
                    _caps = !_caps;
                    UpdateKeyLabels();
                    return;
                case KeyKind.Close:
                    // Hide keeps the instance, its target handle and its modifier state, so
                    // ShowNearLastTrigger can show it again.
                    Hide();
                    return;
            }

            // Determine focus target.
            var targetHwnd = _targetHwnd;
            if (targetHwnd == IntPtr.Zero)
                targetHwnd = GetForegroundWindow();

            // Backspace, Enter, Tab and Space return before the one-shot reset below, so Shift
            // stays on after them.
            if (key.Kind == KeyKind.Backspace)
            {
                SendVirtualKey(targetHwnd, 0x08); // VK_BACK
                return;
            }

            if (key.Kind == KeyKind.Enter)
            {
                SendVirtualKey(targetHwnd, 0x0D); // VK_RETURN
                return;
            }

            if (key.Kind == KeyKind.Tab)
            {
                SendVirtualKey(targetHwnd, 0x09); // VK_TAB
                return;
            }

            if (key.Kind == KeyKind.Space)
            {
                SendChar(targetHwnd, ' ');
                return;
            }

            // Keys of kind None get '\0' from GetOutput, so nothing is sent. They still reach the
            // Shift reset below.
            char ch = key.GetOutput(_shift, _caps);
            if (ch != '\0')
                SendChar(targetHwnd, ch);

            // Shift is one-shot (standard keyboard behavior).
            if (_shift)
            {
                _shift = false;
                UpdateKeyLabels();
            }
        }

        /// <summary>
        /// Posts the character as a single UTF-16 code unit in wParam, with lParam zero. A zero
        /// handle sends nothing.
        /// </summary>
        private static void SendChar(IntPtr hwnd, char ch)
        {
            if (hwnd == IntPtr.Zero)
                return;

            // Send a single UTF-16 code unit.
            var wParam = new IntPtr((int)ch);
            PostMessage(hwnd, WM_CHAR, wParam, IntPtr.Zero);
        }

        /// <summary>
        /// Posts a down and then an up message for the virtual key, both with lParam zero. A zero
        /// handle sends nothing.
        /// </summary>
        private static void SendVirtualKey(IntPtr hwnd, int vk)
        {
            if (hwnd == IntPtr.Zero)
                return;

            PostMessage(hwnd, WM_KEYDOWN, new IntPtr(vk), IntPtr.Zero);
            PostMessage(hwnd, WM_KEYUP, new IntPtr(vk), IntPtr.Zero);
        }

        /// <summary>
        /// Builds the layout in grid order. Each row is 14 entries: the number row is 12 + Back +
        /// X, the top row is Tab + 10 + 3, the home row is Caps + 9 + 2 + Enter + a blank, the
        /// bottom row is Shift + 7 + 3 + Shift + 2 blanks, and the space row is 3 + 8 + 3.
        /// </summary>
        private static List<KeyDef> BuildKeys()
        {
            var keys = new List<KeyDef>();

            // Number row.
            keys.AddRange(KeyDef.Row(
                ("1", '1', '!'), ("2", '2', '@'), ("3", '3', '#'), ("4", '4', '$'),
                ("5", '5', '%'), ("6", '6', '^'), ("7", '7', '&'), ("8", '8', '*'),
                ("9", '9', '('), ("0", '0', ')'), ("-", '-', '_'), ("=", '=', '+')));
            keys.Add(KeyDef.Special("Back", KeyKind.Backspace));
            keys.Add(KeyDef.Special("X", KeyKind.Close));

            // Top letter row.
            keys.Add(KeyDef.Special("Tab", KeyKind.Tab));
            keys.AddRange(KeyDef.Letters("QWERTYUIOP"));
            keys.AddRange(KeyDef.Row(("[", '[', '{'), ("]", ']', '}'), ("\\", '\\', '|')));

            // Home row.
            keys.Add(KeyDef.Special("Caps", KeyKind.Caps));
            keys.AddRange(KeyDef.Letters("ASDFGHJKL"));
            keys.AddRange(KeyDef.Row((";", ';', ':'), ("'", '\'', '"')));
            keys.Add(KeyDef.Special("Enter", KeyKind.Enter));
            // Blank entries of kind None pad rows to 14 cells and produce no output.
            keys.Add(KeyDef.Special("", KeyKind.None));

            // Bottom letter row.
            keys.Add(KeyDef.Special("Shift", KeyKind.Shift));
            keys.AddRange(KeyDef.Letters("ZXCVBNM"));
            keys.AddRange(KeyDef.Row((",", ',', '<'), (".", '.', '>'), ("/", '/', '?')));
            keys.Add(KeyDef.Special("Shift", KeyKind.Shift));
            keys.Add(KeyDef.Special("", KeyKind.None));
            keys.Add(KeyDef.Special("", KeyKind.None));

            // Space row.
            keys.Add(KeyDef.Special("", KeyKind.None));
            keys.Add(KeyDef.Special("", KeyKind.None));
            keys.Add(KeyDef.Special("", KeyKind.None));
            // Eight adjacent Space cells fill the middle of the last row, each sending a space.
            for (int i = 0; i < 8; i++)
                keys.Add(KeyDef.Special("Space", KeyKind.Space));
            keys.Add(KeyDef.Special("", KeyKind.None));
            keys.Add(KeyDef.Special("", KeyKind.None));
            keys.Add(KeyDef.Special("", KeyKind.None));

            // Fill the grid exactly (5 x 14).
            while (keys.Count < 70)
                keys.Add(KeyDef.Special("", KeyKind.None));

            // The rows above already total 70, so with this layout neither the padding loop nor
            // this trim changes anything.
            if (keys.Count > 70)
                keys.RemoveRange(70, keys.Count - 70);

            return keys;
        }

        /// <summary>
        /// Kind decides how Press handles a key; only Char keys produce output through GetOutput.
        /// </summary>
        private enum KeyKind
        {
            None,
            Char,
            Backspace,
            Enter,
            Tab,
            Space,
            Shift,
            Caps,
            Close
        }

        /// <summary>
        /// Describes one key: its kind, a fixed label for non-character keys, and the unshifted and
        /// shifted characters for character keys.
        /// </summary>
        private sealed class KeyDef
        {
            public KeyKind Kind;
            public string Label = "";

            // For char keys:
            public char Normal;
            public char Shifted;
            /// <summary>
            /// IsLetter makes Caps apply to the key; for other character keys only Shift matters.
            /// </summary>
            public bool IsLetter;

            public static KeyDef Special(string label, KeyKind kind) => new KeyDef
            {
                Kind = kind,
                Label = label
            };

            /// <summary>
            /// Each letter becomes a Char key with its lower and upper forms; for example, "Q"
            /// gives Normal 'q' and Shifted 'Q'.
            /// </summary>
            public static IEnumerable<KeyDef> Letters(string letters)
            {
                foreach (var c in letters)
                {
                    yield return new KeyDef
                    {
                        Kind = KeyKind.Char,
                        Label = c.ToString(),
                        Normal = char.ToLowerInvariant(c),
                        Shifted = char.ToUpperInvariant(c),
                        IsLetter = true
                    };
                }
            }

            public static IEnumerable<KeyDef> Row(params (string label, char normal, char shifted)[] keys)
            {
                foreach (var k in keys)
                {
                    yield return new KeyDef
                    {
                        Kind = KeyKind.Char,
                        Label = k.label,
                        Normal = k.normal,
                        Shifted = k.shifted,
                        IsLetter = false
                    };
                }
            }

            /// <summary>
            /// Non-character keys show their fixed Label. For letters, caps XOR shift chooses
            /// uppercase, so Caps plus Shift shows 'q'. For other keys, Shift alone chooses, so '1'
            /// shows '!' when Shift is on.
            /// </summary>
            public string GetLabel(bool shift, bool caps)
            {
                if (Kind != KeyKind.Char)
                    return Label;

                if (IsLetter)
                {
                    // XOR: caps XOR shift => uppercase
                    bool upper = unchecked(caps ^ shift);
                    return (upper ? Shifted : Normal).ToString();
                }
                else
                {
                    return (shift ? Shifted : Normal).ToString();
                }
            }

            /// <summary>
            /// Uses the same choice as GetLabel, so each button sends what it shows. Non-character
            /// keys return '\0'.
            /// </summary>
            public char GetOutput(bool shift, bool caps)
            {
                if (Kind != KeyKind.Char)
                    return '\0';

                if (IsLetter)
                {
                    bool upper = unchecked(caps ^ shift);
                    return upper ? Shifted : Normal;
                }

                return shift ? Shifted : Normal;
            }
        }
    }
}
