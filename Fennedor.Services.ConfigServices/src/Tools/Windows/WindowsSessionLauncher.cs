using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using Fennedor.Services.Tools.Internal.Common;

namespace Fennedor.Services.ConfigServices.Tools.Windows
{
    /// <summary>
    /// Starts a program for the user signed in at the console, in that user's session, with the
    /// user's token; false when there is no such user or the start fails.
    /// </summary>
    internal static class WindowsSessionLauncher
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes,
            bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        public static bool TryLaunchInActiveSession(string exePath, string arguments, bool waitForExit)
        {
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            {
                return false;
            }

            try
            {
                if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out IntPtr token))
                {
                    return false;
                }

                try
                {
                    var startupInfo = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)), lpDesktop = @"winsta0\default" };
                    var commandLine = new StringBuilder("\"" + exePath + "\" " + (arguments ?? string.Empty));
                    if (!CreateProcessAsUser(token, exePath, commandLine, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero,
                        Path.GetDirectoryName(exePath), ref startupInfo, out PROCESS_INFORMATION process))
                    {
                        return false;
                    }

                    if (waitForExit)
                    {
                        WaitForSingleObject(process.hProcess, uint.MaxValue);
                    }
                    CloseHandle(process.hThread);
                    CloseHandle(process.hProcess);
                    return true;
                }
                finally
                {
                    CloseHandle(token);
                }
            }
            catch (Exception ex)
            {
                // Without the Windows session API (under Mono on Linux) the DLLs are missing.
                Logger.Config.LogError(ex, true);
                return false;
            }
        }
    }
}
