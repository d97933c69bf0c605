// Stand-in for the Windows service control manager (Mono's ServiceController is not implemented).
// A service is a key under HKLM\SYSTEM\CurrentControlSet\Services, as on Windows; starting runs its
// ImagePath with mono-service and a lock file (which holds the pid), stopping sends it SIGTERM.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace ServiceControl
{
    public static class ServiceControlManager
    {
        private const string ServicesPath = @"SYSTEM\CurrentControlSet\Services\";

        /// <summary>Folder for the lock files: FENNEDOR_SCM_DIR, else the temp folder.</summary>
        private static string LockFile(string serviceName)
        {
            var dir = Environment.GetEnvironmentVariable("FENNEDOR_SCM_DIR");
            if (string.IsNullOrWhiteSpace(dir)) dir = Path.GetTempPath();
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, serviceName + ".lock");
        }

        public static bool IsInstalled(string serviceName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ServicesPath + serviceName))
            {
                return key != null;
            }
        }

        public static void Install(string serviceName, string displayName, string exePath)
        {
            if (!File.Exists(exePath)) throw new FileNotFoundException("Service program not found", exePath);
            using (var key = Registry.LocalMachine.CreateSubKey(ServicesPath + serviceName))
            {
                key.SetValue("ImagePath", exePath, RegistryValueKind.ExpandString);
                key.SetValue("DisplayName", displayName ?? serviceName, RegistryValueKind.String);
                key.SetValue("Start", 2, RegistryValueKind.DWord);
                key.SetValue("Type", 16, RegistryValueKind.DWord);
            }
        }

        public static void Uninstall(string serviceName)
        {
            if (!IsInstalled(serviceName)) throw new InvalidOperationException("Service " + serviceName + " is not installed");
            Stop(serviceName);
            Registry.LocalMachine.DeleteSubKeyTree(ServicesPath + serviceName, false);
        }

        public static bool IsRunning(string serviceName)
        {
            int pid = ReadPid(serviceName);
            if (pid <= 0) return false;
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public static void Start(string serviceName)
        {
            string exePath;
            using (var key = Registry.LocalMachine.OpenSubKey(ServicesPath + serviceName))
            {
                if (key == null) throw new InvalidOperationException("Service " + serviceName + " is not installed");
                exePath = key.GetValue("ImagePath") as string;
            }
            if (IsRunning(serviceName)) return;

            var lockFile = LockFile(serviceName);
            File.Delete(lockFile);
            var psi = new ProcessStartInfo("mono-service",
                $"-d:\"{Path.GetDirectoryName(exePath)}\" -l:\"{lockFile}\" \"{exePath}\"")
            {
                UseShellExecute = false,
            };
            Process.Start(psi).WaitForExit(10000);
        }

        public static void Stop(string serviceName)
        {
            int pid = ReadPid(serviceName);
            if (pid <= 0 || !IsRunning(serviceName)) return;
            Process.Start(new ProcessStartInfo("kill", "-TERM " + pid) { UseShellExecute = false }).WaitForExit();
            for (int i = 0; i < 100 && IsRunning(serviceName); i++) Thread.Sleep(100);
        }

        private static int ReadPid(string serviceName)
        {
            var lockFile = LockFile(serviceName);
            try
            {
                return File.Exists(lockFile) && int.TryParse(File.ReadAllText(lockFile).Trim(), out int pid) ? pid : 0;
            }
            catch (IOException)
            {
                return 0;
            }
        }
    }
}
