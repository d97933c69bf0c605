/*
 * Holds names, ports and identifiers for the IWB, PRO and WALL tray app builds and a legacy name,
 * and checks for or stops their processes. Process lookups use FolderName, which matches ExeName
 * without the .exe extension, the form Process.GetProcessesByName expects.
 */
using System.Diagnostics;
using System;

namespace Fennedor.Services.Tools.Helpers
{
    public static class TrayAppInfo
    {
        public const string LegacyServiceName = "Fennedor.Services.TrayApp";

        public static void KillAllRunningTrayApps()
        {
            // Each of the four process names is looked up in turn and every matching process is
            // killed, so all builds and the legacy name stop in one call.
            foreach (var trayName in new[] { LegacyServiceName, IWB.FolderName, PRO.FolderName, WALL.FolderName }) {
                foreach (Process trayApp in Process.GetProcessesByName(trayName)) {
                    trayApp.Kill();
                }
            }
        }

        /// <summary>
        /// Returns true when the given SKU identifies a WALL-branded product.
        /// </summary>
        public static bool IsWallSku(string sku)
        {
            // The comparison ignores case, so "release-wall" matches; null or any other SKU, such
            // as "Release-WALL-Test", returns false.
            return string.Equals(sku, "Release-WALL", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sku, "Release-Internal-WALL", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true when the given process name identifies the WALL tray app.
        /// </summary>
        public static bool IsWallTrayProcess(string processName)
        {
            // Only the WALL process name counts, with case ignored; the IWB, PRO and legacy names
            // return false.
            return string.Equals(processName, WALL.FolderName, StringComparison.OrdinalIgnoreCase);
        }

        public static class IWB
        {
            public static int PortNumIWB => 1546;
            public const string FolderName = "Fennedor.Services.TrayAppIWB";
            public const string ExeName = "Fennedor.Services.TrayAppIWB.exe";
            public const string ServiceName = "Fennedor.Services.TrayAppIWB";
            public const string ReactivName = "Reactiv SUITE IWB";
            public const string ServiceDisplayName = "Reactiv IWB Tray App Service";

            public const string GUID = "49ed9899-5eda-46c1-a550-29fcfb4826ca";
            public static bool IsRunning()
            {
                // The loop returns on its first pass, so the result is true exactly when at least
                // one process with this name exists.
                Process[] app = Process.GetProcessesByName(FolderName);
                for (int i = 0; i < app.Length; i++) {
                    return true;
                }

                return false;
            }
        }

        public static class PRO
        {
            public static int PortNumPRO => 1547;
            public const string FolderName = "Fennedor.Services.TrayAppPRO";
            public const string ExeName = "Fennedor.Services.TrayAppPRO.exe";
            public const string ServiceName = "Fennedor.Services.TrayAppPRO";
            public const string ReactivName = "Reactiv SUITE PRO";
            public const string ServiceDisplayName = "Reactiv PRO Tray App Service";

            public const string GUID = "49ed9899-5eda-46c1-a550-29fcfb4826ca";
            public static bool IsRunning()
            {
                // Same check as IWB.IsRunning, made against the PRO process name.
                Process[] app = Process.GetProcessesByName(FolderName);
                for (int i = 0; i < app.Length; i++) {
                    return true;
                }

                return false;
            }
        }

        public static class WALL
        {
            /// <summary>
            /// Unlike IWB and PRO, WALL defines no port, service display name, GUID or IsRunning
            /// check.
            /// </summary>
            public const string FolderName = "Fennedor.Services.TrayAppWALL";
            public const string ExeName = "Fennedor.Services.TrayAppWALL.exe";
            public const string ServiceName = "Fennedor.Services.TrayAppWALL";
            public const string ReactivName = "Reactiv Suite WALL";
        }
    }
}
