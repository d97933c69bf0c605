/*
 * Re-applies the display mode already in use, on a thread-pool thread. A DEVMODE is stamped with
 * its own size and filled by EnumDisplaySettings, and the same struct is handed back unchanged to
 * ChangeDisplaySettingsEx. The native return code is cast straight to UpdateDisplayResult.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Fennedor.Reactiv.Helpers
{
    /// <summary>
    /// Re-applies the current display mode of the primary display (after a resume the main window
    /// calls it on the first mouse-up, so the screen is redrawn in its mode).
    /// </summary>
    public static class SetResolution
    {
        /// <summary>The DISP_CHANGE_* results of ChangeDisplaySettingsEx.</summary>
        public enum UpdateDisplayResult
        {
            /// <summary>
            /// These values equal the native return codes, so the cast in ForceDisplayUpdateAsync
            /// maps them one to one; any other code becomes an unnamed enum value.
            /// </summary>
            Successful = 0,
            Restart = 1,
            Failed = -1,
            BadMode = -2,
            NotUpdated = -3,
            BadFlags = -4,
            BadParam = -5,
            BadDualView = -6
        }

        /// <summary>
        /// Asks for the mode currently in use instead of an index into the list of supported modes.
        /// </summary>
        private const int ENUM_CURRENT_SETTINGS = -1;
        private const uint CDS_RESET = 0x40000000;

        /// <summary>
        /// Reads the current mode and sets it again with CDS_RESET, which makes the system apply
        /// it even though it has not changed.
        /// </summary>
        public static Task<UpdateDisplayResult> ForceDisplayUpdateAsync()
        {
            // Task.Run keeps the blocking mode change off the calling thread.
            return Task.Run(() =>
            {
                var mode = new DEVMODE();
                // The API reads dmSize to tell which struct layout it was given, so it must be set
                // before the call.
                mode.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));

                if (!EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref mode))
                {
                    // A failed read gives the same result as a failed apply, so callers cannot
                    // tell the two apart.
                    return UpdateDisplayResult.Failed;
                }

                // A null device name targets the primary display.
                return (UpdateDisplayResult)ChangeDisplaySettingsEx(null, ref mode, IntPtr.Zero, CDS_RESET, IntPtr.Zero);
            });
        }

        /// <summary>
        /// Field order and sizes must follow the native DEVMODEW, because dmSize is taken from this
        /// layout. With Unicode, each ByValTStr field is 32 UTF-16 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }

        /// <summary>
        /// CharSet.Unicode binds the wide-character entry points, which match the Unicode struct.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int ChangeDisplaySettingsEx(string deviceName, ref DEVMODE devMode, IntPtr hwnd, uint flags, IntPtr lParam);
    }
}
