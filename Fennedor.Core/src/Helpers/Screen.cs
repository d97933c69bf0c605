using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace Fennedor.Helpers
{
    /// <summary>
    /// A monitor: its place and work area in device pixels, its DPI and the identity read from its
    /// EDID. Screens are numbered from 1 in the order Windows enumerates them. Also keeps the scale of
    /// the application's main window, which dialogs size themselves against.
    /// </summary>
    public class Screen
    {
        private const int MONITORINFOF_PRIMARY = 1;
        private const int MONITOR_DEFAULTTONEAREST = 2;
        private const int MONITOR_DEFAULTTONULL = 0;
        private const int MDT_EFFECTIVE_DPI = 0;
        private const int BITSPIXEL = 12;
        private const int EDD_GET_DEVICE_INTERFACE_NAME = 1;

        /// <summary>Design resolution that RescaleAfterWinowsDPIChange scales against by default.</summary>
        private const double DefaultReferenceWidth = 1920;
        private const double DefaultReferenceHeight = 1080;

        private Screen(int id, IntPtr handle, MONITORINFOEX info)
        {
            Id = id;
            Handle = handle;
            DeviceName = info.szDevice;
            Primary = (info.dwFlags & MONITORINFOF_PRIMARY) != 0;
            Bounds = info.rcMonitor.ToRect();
            WorkingArea = info.rcWork.ToRect();
            Dpi = ReadDpi(handle);
            BitsPerPixel = ReadBitsPerPixel(DeviceName);
            Edid = ScreenEdid.ForDevice(DeviceName);
        }

        public int Id { get; }

        public IntPtr Handle { get; }

        public string DeviceName { get; }

        public bool Primary { get; }

        /// <summary>Monitor rectangle in device pixels.</summary>
        public Rect Bounds { get; }

        /// <summary>Monitor rectangle less the task bar, in device pixels.</summary>
        public Rect WorkingArea { get; }

        /// <summary>Effective DPI (96 is 100%).</summary>
        public Point Dpi { get; }

        /// <summary>DPI relative to 96, e.g. (1.5, 1.5) at 150%.</summary>
        public Point DpiScale => new Point(Dpi.X / 96.0, Dpi.Y / 96.0);

        public Point ScalingFactor => DpiScale;

        public int BitsPerPixel { get; }

        public ScreenEdid Edid { get; }

        /// <summary>Scale (DPI / 96) of the screen the main window was last on; see SetMainAppWindowsScale.</summary>
        public static double RootAppWindowScale { get; private set; } = 1.0;

        /// <summary>Pixel size of the screen the main window was last on; see SetMainAppWindowsScale.</summary>
        public static Size RootAppWindowResolution { get; private set; } = new Size(DefaultReferenceWidth, DefaultReferenceHeight);

        public static Screen[] AllScreens
        {
            get
            {
                var screens = new List<Screen>();
                MonitorEnumProc callback = (IntPtr hMonitor, IntPtr hdc, ref RECT rect, IntPtr data) =>
                {
                    var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
                    if (GetMonitorInfo(hMonitor, ref info))
                    {
                        screens.Add(new Screen(screens.Count + 1, hMonitor, info));
                    }
                    return true;
                };
                EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero);
                GC.KeepAlive(callback);
                return screens.ToArray();
            }
        }

        public static Screen PrimaryScreen => AllScreens.FirstOrDefault(s => s.Primary);

        public static Screen FromHandle(IntPtr windowHandle)
            => FromMonitor(MonitorFromWindow(windowHandle, MONITOR_DEFAULTTONEAREST));

        public static Screen FromWindow(Window window)
        {
            if (window == null) return null;
            var handle = new WindowInteropHelper(window).Handle;
            if (handle != IntPtr.Zero) return FromHandle(handle);
            // A window not shown yet: use where it is going to be.
            return FromRectangle(new Rect(window.Left, window.Top, Math.Max(1, window.Width), Math.Max(1, window.Height)));
        }

        /// <summary>The screen of the visual's window, or null when it is in no window.</summary>
        public static Screen FromVisual(Visual visual)
        {
            if (visual == null) return null;
            if (PresentationSource.FromVisual(visual) is HwndSource source) return FromHandle(source.Handle);
            return visual is DependencyObject d && Window.GetWindow(d) is Window w ? FromWindow(w) : null;
        }

        /// <summary>The screen holding most of the rectangle (device pixels), or null when none does.</summary>
        public static Screen FromRectangle(Rect rect)
        {
            if (rect.IsEmpty) return null;
            var r = new RECT { Left = (int)rect.Left, Top = (int)rect.Top, Right = (int)Math.Ceiling(rect.Right), Bottom = (int)Math.Ceiling(rect.Bottom) };
            return FromMonitor(MonitorFromRect(ref r, MONITOR_DEFAULTTONULL));
        }

        /// <summary>The screen holding the point (device pixels), or null.</summary>
        public static Screen FromPoint(Point point)
            => FromMonitor(MonitorFromPoint(new POINT { X = (int)point.X, Y = (int)point.Y }, MONITOR_DEFAULTTONULL));

        /// <summary>DPI of the visual's screen, or 96 when it is on none.</summary>
        public static Point GetDpiFromVisual(Visual visual) => FromVisual(visual)?.Dpi ?? new Point(96, 96);

        /// <summary>Work area of the visual's screen in device-independent units, or Rect.Empty.</summary>
        public static Rect GetWorkingArea(Visual visual)
        {
            var screen = FromVisual(visual);
            if (screen == null) return Rect.Empty;
            var s = screen.DpiScale;
            var w = screen.WorkingArea;
            return new Rect(w.X / s.X, w.Y / s.Y, w.Width / s.X, w.Height / s.Y);
        }

        /// <summary>
        /// Records the scale and pixel size of the screen the main window's root is on.
        /// </summary>
        public static void SetMainAppWindowsScale(Visual root)
        {
            var screen = FromVisual(root) ?? PrimaryScreen;
            if (screen == null) return;
            RootAppWindowScale = screen.DpiScale.X;
            RootAppWindowResolution = new Size(screen.Bounds.Width, screen.Bounds.Height);
        }

        /// <summary>
        /// Scales the element so a layout made for the reference resolution fills its screen the
        /// same way whatever the Windows DPI: factor = min(screen px / reference) / DPI scale *
        /// uiScale, applied as a layout transform. Returns the factor (uiScale when the element is on
        /// no screen).
        /// </summary>
        public static double RescaleAfterWinowsDPIChange(FrameworkElement element, double uiScale,
            double referenceWidth = DefaultReferenceWidth, double referenceHeight = DefaultReferenceHeight)
        {
            if (element == null) return uiScale;
            var screen = FromVisual(element) ?? PrimaryScreen;
            var factor = uiScale;
            if (screen != null && referenceWidth > 0 && referenceHeight > 0)
            {
                var fit = Math.Min(screen.Bounds.Width / referenceWidth, screen.Bounds.Height / referenceHeight);
                factor = fit / screen.DpiScale.X * uiScale;
            }
            element.LayoutTransform = new ScaleTransform(factor, factor);
            return factor;
        }

        public override bool Equals(object obj) => obj is Screen other && other.DeviceName == DeviceName && other.Bounds == Bounds;

        public override int GetHashCode() => (DeviceName ?? string.Empty).GetHashCode();

        public static bool operator ==(Screen a, Screen b) => ReferenceEquals(a, b) || (a is not null && a.Equals(b));

        public static bool operator !=(Screen a, Screen b) => !(a == b);

        public override string ToString() => $"{Id}: {DeviceName} {Bounds}";

        private static Screen FromMonitor(IntPtr monitor)
        {
            if (monitor == IntPtr.Zero) return null;
            return AllScreens.FirstOrDefault(s => s.Handle == monitor);
        }

        private static Point ReadDpi(IntPtr monitor)
        {
            try
            {
                if (GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var x, out var y) == 0)
                {
                    return new Point(x, y);
                }
            }
            catch (Exception)
            {
                // Before Windows 8.1 there is no per-monitor DPI.
            }
            return new Point(96, 96);
        }

        private static int ReadBitsPerPixel(string deviceName)
        {
            var dc = CreateDC(deviceName, deviceName, null, IntPtr.Zero);
            if (dc == IntPtr.Zero) return 0;
            try
            {
                return GetDeviceCaps(dc, BITSPIXEL);
            }
            finally
            {
                DeleteDC(dc);
            }
        }

        /// <summary>
        /// The monitor's EDID block (read from the registry) and what it says: vendor, product code,
        /// model name, serial number, physical size in cm and input type. Loaded is false when no
        /// EDID could be read; the fields are then empty.
        /// </summary>
        public class ScreenEdid
        {
            public bool Loaded { get; private set; }

            /// <summary>Three-letter PNP manufacturer id, e.g. "GSM".</summary>
            public string VendorCode { get; private set; } = string.Empty;

            /// <summary>The manufacturer as the EDID names it; the EDID holds only its code.</summary>
            public string VendorName { get; private set; } = string.Empty;

            public int ManufacturerProductCode { get; private set; }

            public string ModelName { get; private set; } = string.Empty;

            public string SerialNumber { get; private set; } = string.Empty;

            public bool Digital { get; private set; }

            public bool SyncOnGreen { get; private set; }

            public bool CompositeSync { get; private set; }

            /// <summary>Physical size in centimetres.</summary>
            public Size Physical { get; private set; }

            /// <summary>Reads the EDID of the monitor on a display device such as \\.\DISPLAY1.</summary>
            internal static ScreenEdid ForDevice(string deviceName)
            {
                try
                {
                    var device = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
                    if (EnumDisplayDevices(deviceName, 0, ref device, EDD_GET_DEVICE_INTERFACE_NAME))
                    {
                        var bytes = ReadFromRegistry(device.DeviceID);
                        if (bytes != null) return Parse(bytes);
                    }
                }
                catch (Exception)
                {
                    // No access to the device or registry: no EDID.
                }
                return new ScreenEdid();
            }

            /// <summary>
            /// Interprets a 128-byte (or longer) EDID block; anything shorter or without the fixed
            /// header gives an unloaded EDID.
            /// </summary>
            public static ScreenEdid Parse(byte[] edid)
            {
                var result = new ScreenEdid();
                byte[] header = { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 };
                if (edid == null || edid.Length < 128 || !edid.Take(8).SequenceEqual(header)) return result;

                var id = (edid[8] << 8) | edid[9];
                result.VendorCode = new string(new[]
                {
                    (char)('A' - 1 + ((id >> 10) & 0x1F)),
                    (char)('A' - 1 + ((id >> 5) & 0x1F)),
                    (char)('A' - 1 + (id & 0x1F)),
                });
                result.VendorName = result.VendorCode;
                result.ManufacturerProductCode = edid[10] | (edid[11] << 8);

                var input = edid[20];
                result.Digital = (input & 0x80) != 0;
                if (!result.Digital)
                {
                    result.CompositeSync = (input & 0x04) != 0;
                    result.SyncOnGreen = (input & 0x02) != 0;
                }
                result.Physical = new Size(edid[21], edid[22]);

                var serial = (uint)(edid[12] | (edid[13] << 8) | (edid[14] << 16) | (edid[15] << 24));
                result.SerialNumber = serial == 0 ? string.Empty : serial.ToString();

                // Four 18-byte descriptors; 0xFC holds the model name, 0xFF the serial number text.
                for (var offset = 54; offset <= 108; offset += 18)
                {
                    if (edid[offset] != 0 || edid[offset + 1] != 0 || edid[offset + 2] != 0) continue;
                    var text = Encoding.ASCII.GetString(edid, offset + 5, 13).Split('\n')[0].Trim();
                    if (edid[offset + 3] == 0xFC) result.ModelName = text;
                    else if (edid[offset + 3] == 0xFF) result.SerialNumber = text;
                }

                result.Loaded = true;
                return result;
            }

            /// <summary>
            /// The interface name \\?\DISPLAY#GSM5B7F#5&amp;1234&amp;0&amp;UID4353#{...} names the key
            /// HKLM\SYSTEM\CurrentControlSet\Enum\DISPLAY\GSM5B7F\5&amp;1234&amp;0&amp;UID4353.
            /// </summary>
            private static byte[] ReadFromRegistry(string interfaceName)
            {
                var parts = (interfaceName ?? string.Empty).Split('#');
                if (parts.Length < 3) return null;
                var path = $@"SYSTEM\CurrentControlSet\Enum\DISPLAY\{parts[1]}\{parts[2]}\Device Parameters";
                using (var key = Registry.LocalMachine.OpenSubKey(path))
                {
                    return key?.GetValue("EDID") as byte[];
                }
            }
        }

        #region Native

        private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public Rect ToRect() => new Rect(Left, Top, Math.Max(0, Right - Left), Math.Max(0, Bottom - Top));
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MONITORINFOEX
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szDevice;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        [DllImport("user32.dll")]
        private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int dwFlags);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromRect(ref RECT lprc, int dwFlags);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT pt, int dwFlags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevices(string lpDevice, int iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, int dwFlags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateDC(string lpszDriver, string lpszDevice, string lpszOutput, IntPtr lpInitData);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);

        #endregion
    }

    /// <summary>
    /// What identifies a monitor across sessions: its position number and its EDID identity.
    /// </summary>
    public interface IScreenMatcher
    {
        int Id { get; }

        string ManufacturerCode { get; }

        string ModelNumber { get; }

        string SerialNumber { get; }
    }

    /// <summary>
    /// A present monitor as ScreenMatcher offers it: its identity and geometry.
    /// </summary>
    public class ScreenMatcherInfo : IScreenMatcher
    {
        public ScreenMatcherInfo(Screen screen)
        {
            this.screen = screen ?? throw new ArgumentNullException(nameof(screen));
            var edid = screen.Edid;
            ManufacturerCode = edid?.VendorCode ?? string.Empty;
            ManufacturerName = edid?.VendorName ?? string.Empty;
            ModelNumber = edid == null || !edid.Loaded ? string.Empty
                : !string.IsNullOrEmpty(edid.ModelName) ? edid.ModelName : edid.ManufacturerProductCode.ToString("X4");
            SerialNumber = edid?.SerialNumber ?? string.Empty;
        }

        private readonly Screen screen;

        public int Id => screen.Id;

        public string DeviceName => screen.DeviceName;

        public string ManufacturerCode { get; }

        public string ManufacturerName { get; }

        public string ModelNumber { get; }

        public string SerialNumber { get; }

        public bool Primary => screen.Primary;

        /// <summary>Physical size in centimetres, from the EDID.</summary>
        public Size Physical => screen.Edid?.Physical ?? Size.Empty;

        public Rect WorkingArea => screen.WorkingArea;

        public Rect Bounds => screen.Bounds;

        public Point ScalingFactor => screen.ScalingFactor;

        public Point Dpi => screen.Dpi;
    }
}
