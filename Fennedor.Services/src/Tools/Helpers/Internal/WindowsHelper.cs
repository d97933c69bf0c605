using System;
using System.Diagnostics;
using System.IO;
using Fennedor.Services.Tools.Internal.Models;

namespace Fennedor.Services.Tools.Helpers.Internal
{
    /// <summary>
    /// Process and lock-screen helpers shared by the configuration service, the tray apps and the
    /// installer.
    /// </summary>
    public static class WindowsHelper
    {
        /// <summary>
        /// Where the lock screen image found before the first change is kept, so uninstall can put
        /// it back.
        /// </summary>
        public static string OriginalLockScreenImagePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fennedor", "LockScreen", "OriginalLockScreen.jpg");

        /// <summary>
        /// Takes a process name with or without ".exe".
        /// </summary>
        public static bool IsProcessRunning(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName))
                return false;
            var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName));
            try
            {
                return processes.Length > 0;
            }
            finally
            {
                foreach (var p in processes) p.Dispose();
            }
        }

        /// <summary>
        /// Kills the processes of that name. HeadlessOnly limits it to those without a main window
        /// (background instances); FileDescription, when given, must match the file's description.
        /// True when at least one process was killed.
        /// </summary>
        public static bool KillProcess(KillProcessModel model)
        {
            if (model == null || string.IsNullOrWhiteSpace(model.ProcessName))
                return false;

            bool killed = false;
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(model.ProcessName)))
            {
                using (process)
                {
                    try
                    {
                        if (model.HeadlessOnly == true && process.MainWindowHandle != IntPtr.Zero)
                            continue;
                        if (!string.IsNullOrEmpty(model.FileDescription)
                            && !string.Equals(process.MainModule?.FileVersionInfo.FileDescription, model.FileDescription, StringComparison.OrdinalIgnoreCase))
                            continue;
                        process.Kill();
                        killed = true;
                    }
                    catch (Exception)
                    {
                        // the process ended or cannot be reached: leave it
                    }
                }
            }
            return killed;
        }
    }
}
