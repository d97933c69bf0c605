using System;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace Fennedor.Reactiv.Controls
{
    /// <summary>
    /// Physical size of the attached display, read from the EDID block Windows keeps per monitor
    /// (HKLM\SYSTEM\CurrentControlSet\Enum\DISPLAY\*\*\Device Parameters\EDID). The horizontal
    /// DPI is the primary screen width in pixels over the EDID image width in inches.
    /// </summary>
    public static class EdidHelper
    {
        private static readonly Lazy<double> horizontalDpi = new Lazy<double>(ReadHorizontalDpi);

        public static bool HasSettings => HorizontalDPI > 0;

        public static double HorizontalDPI => horizontalDpi.Value;

        private static double ReadHorizontalDpi()
        {
            try
            {
                using var display = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\DISPLAY");
                if (display == null)
                {
                    return 0;
                }
                foreach (var model in display.GetSubKeyNames())
                {
                    using var modelKey = display.OpenSubKey(model);
                    foreach (var instance in modelKey?.GetSubKeyNames() ?? Array.Empty<string>())
                    {
                        using var parameters = modelKey.OpenSubKey(instance + @"\Device Parameters");
                        if (parameters?.GetValue("EDID") is byte[] edid && edid.Length >= 128)
                        {
                            // Detailed timing descriptor 1: image width in mm, low 8 bits at 66, high 4 bits at 68.
                            int widthMm = edid[66] | ((edid[68] & 0xF0) << 4);
                            if (widthMm == 0)
                            {
                                widthMm = edid[21] * 10; // maximum image width in cm
                            }
                            if (widthMm > 0)
                            {
                                return SystemParameters.PrimaryScreenWidth / (widthMm / 25.4);
                            }
                        }
                    }
                }
            }
            catch (System.Security.SecurityException)
            {
            }
            return 0;
        }
    }
}
