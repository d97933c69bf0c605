using System;
using System.Diagnostics;
using System.IO;

using Fennedor.Services.Tools.Internal.Common;

namespace Fennedor.Services.ConfigServices.Tools.Windows
{
    /// <summary>
    /// Starts a program for the user signed in at the console, directly from the service's session.
    /// </summary>
    internal static class WindowsSessionLauncher
    {
        public static bool TryLaunchInActiveSession(string exePath, string arguments, bool waitForExit)
        {
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            {
                return false;
            }

            try
            {
                var startInfo = new ProcessStartInfo(exePath, arguments ?? string.Empty)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exePath),
                };
                using (Process process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        return false;
                    }

                    if (waitForExit)
                    {
                        process.WaitForExit();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Config.LogError(ex, true);
                return false;
            }
        }
    }
}
