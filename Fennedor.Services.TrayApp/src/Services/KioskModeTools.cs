/*
 * Keeps one application running in kiosk mode. StartKioskMode starts a background loop that checks
 * once a second for a process named after the file, and starts the file again when none is found.
 * The loop ends when StopKioskMode clears the shared flag or the config service is no longer
 * running. CloseReactivBackgroundProcess kills hidden processes whose name contains "Reactiv".
 */
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System;
using System.Runtime.InteropServices;
using Fennedor.Services.Tools.Internal.Common;

namespace Fennedor.Services.TrayApp.Services
{
    class KioskModeTools
    {
        /// <summary>
        /// Pause in milliseconds between checks; after a start the loop waits this twice, 2000 ms
        /// in all.
        /// </summary>
        const int waitInterval = 1000;

        public static KioskModeTools Instance { get; } = new KioskModeTools();

        #region DLL Imports
        [DllImport("user32.dll")]
        static extern IntPtr FindWindowEx(IntPtr parentHwnd, IntPtr childAfterHwnd, IntPtr className, string windowText);

        [DllImport("user32.dll")]
        static extern int ShowWindow(int hwnd, int command);

        [DllImport("user32.dll")]
        static extern int FindWindow(string className, string windowText);
        #endregion
        /// <summary>
        /// Shared between the calling thread and the loop: it blocks a second start and tells the
        /// loop to stop.
        /// </summary>
        bool KioskMode;

        private KioskModeTools()
        {
        }
        public void StartKioskMode(string appPath)
        {
            if (KioskMode)
            {
                //Task already running
                return;
            }

            if (!File.Exists(appPath))
            {
                //File does not exist
                return;
            }

            KioskMode = true;

            // With an async lambda, StartNew's task finishes at the first await, and the loop goes
            // on without anything waiting for it.
            Task.Factory.StartNew(async () =>
            {
                var appFile = new FileInfo(appPath);
                // The process name is the file name without its last extension: "Viewer.exe" gives
                // "Viewer".
                string appName = appFile.Name.Substring(0, appFile.Name.LastIndexOf('.'));
                while (KioskMode && TrayAppContext.ConfigServiceIsRunning)
                {
                    try
                    {
                        if (Process.GetProcessesByName(appName).Length == 0)
                        {
                            Process.Start(appPath);
                            // The extra wait gives a newly started process time to appear before
                            // the next check.
                            await Task.Delay(waitInterval);
                        }
                    }
                    catch (Exception e)
                    {
                        // The error is logged with its trace and the loop goes on.
                        Logger.Config.LogError(e, true);
                    }

                    await Task.Delay(waitInterval);
                }

                // Ended (KioskOff, or the config service not running): a later start may begin again.
                KioskMode = false;
            });
        }

        public void StopKioskMode()
        {
            KioskMode = false;
            // Blocks the caller for about as long as the loop's longest pause, so by the time this
            // returns the loop has had time to see the cleared flag.
            Thread.Sleep(2000);
        }

        public void CloseReactivBackgroundProcess()
        {
            Process[] processes = Process.GetProcesses();

            foreach (var process in processes)
            {
                // On Windows the list carries each name; Mono reads it when asked, and a process
                // that ended since the list was taken has none (InvalidOperationException).
                string processName;
                try
                {
                    processName = process.ProcessName;
                }
                catch (InvalidOperationException)
                {
                    continue;
                }

                // Only processes with both "Reactiv" in the name and a hidden window style in
                // their StartInfo are killed.
                if (processName.Contains("Reactiv") && process.StartInfo.WindowStyle == ProcessWindowStyle.Hidden)
                {
                    process.Kill();
                    Logger.TrayApp.LogWarning("Non-responsive Reactiv instance closed.");
                }
            }
        }
    }
}
