/*
 * Runs install-time steps chosen by the first command-line argument, with an optional quoted
 * install folder as the second. Install registers IPC ports, sets a registry flag and opens a TCP
 * firewall rule if it is not already open. Uninstall resets the lock screen image and closes the
 * firewall rules. Both log and swallow any exception. NGenDevExpress drives ngen.exe from the
 * 64-bit framework folder: it pauses the ngen queue, installs or uninstalls native images for each
 * listed assembly in parallel, then continues the queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Fennedor.Services.ConfigServices.ServiceProviders;
using Fennedor.Services.ConfigServices.Tools;
using Fennedor.Services.Tools.Helpers.Internal;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.WindowsServices.Enums;

namespace Fennedor.Services.InstallerExe
{
    public class InstallerSetup
    {
        public static void Main(string[] args)
        {
            // No arguments, a precompile switch without a folder, or an unrecognised switch, exits
            // without doing anything; args[1] is the install folder.
            if (args != null && args.Length >= 1)
            {
                // Surrounding quotes are trimmed, so "\"C:\\App\"" becomes C:\App; with only one
                // argument path stays null and the guarded cases below cannot match.
                var path = args.Length >= 2 ? args[1].Trim('"') : null;
                // The -i switches install native images and the -u switches remove them; both
                // product variants take the same path. -i alone writes the IPC ports and opens the
                // keyboard firewall rule; -u alone restores the lock screen and closes the firewall rules.
                switch (args[0])
                {
                    case "-i":
                        Install();
                        break;
                    case "-u":
                        Uninstall();
                        break;
                    case "-iiwb" when path != null:
                        NGenDevExpress(path, true);
                        break;
                    case "-uiwb" when path != null:
                        NGenDevExpress(path, false);
                        break;
                    case "-ipro" when path != null:
                        NGenDevExpress(path, true);
                        break;
                    case "-upro" when path != null:
                        NGenDevExpress(path, false);
                        break;
                }
            }
        }

        private static void Install()
        {
            try
            {
                InstallHelper.RegisterIpcPorts();

                // The registry value is named after the firewall rule and is set to true before
                // the rule itself is checked or opened.
                RegestryServiceTools.SetValue("Reactiv_RemoteKeyboardService", true, "Software\\Fennedor\\Reactiv\\FirewallRules");
                // Remote RemoteKeyboardEntry firewall rule
                if (!NetworkManager.Instance.IsFirewallOpen("Reactiv_RemoteKeyboardService"))
                {
                    // A repeated -i skips this call when IsFirewallOpen already reports the rule
                    // as open.
                    NetworkManager.Instance.OpenFirewall("Reactiv_RemoteKeyboardService",
                             80, IpProtocol.Tcp);
                }
            }
            catch (System.Exception e)
            {
                // Only the message is logged and nothing is rethrown, so Main returns normally
                // after a failed install step.
                Logger.Config.LogError("Install Error: " + e.Message);
            }
        }

        private static void Uninstall()
        {
            try
            {
                // Both calls share one try, so an exception here skips CloseFirewalls.
                WindowsLockScreen.ResetLockScreenImage(WindowsHelper.OriginalLockScreenImagePath);
                UninstallHelper.CloseFirewalls();
            }
            catch (System.Exception e)
            {
                Logger.Config.LogError("Uninstall Error: " + e.Message);
            }
        }

        /// <summary>
        /// File names are relative to the install folder, and each entry becomes one ngen call;
        /// Parallel.ForEach gives them no fixed order.
        /// </summary>
        private static List<string> DevExpressItems = new List<string>
        {
            "DevExpress.Spreadsheet.v21.1.Core.dll",

            "DevExpress.Xpf.Themes.Office2019Colorful.v21.1.dll",
            "DevExpress.Images.v21.1.dll",
            "DevExpress.Office.v21.1.Core.dll",
            "DevExpress.Xpf.Office.v21.1.dll",
            "DevExpress.Xpf.Charts.v21.1.dll",
            "DevExpress.Charts.v21.1.Core.dll",


        };
        private static void NGenDevExpress(string installFolder, bool install)
        {
            var sw = Stopwatch.StartNew();
            const string framework4 = @"v4.0.30319";
            // Mono has no Windows folder; there %windir% names it.
            var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(windowsFolder))
                windowsFolder = Environment.GetEnvironmentVariable("windir") ?? string.Empty;
            // With C:\Windows as the folder, this yields
            // C:\Windows\Microsoft.NET\Framework64\<framework folder>\ngen.exe; an empty Windows
            // folder leaves a relative path.
            var ngenLoc = Path.Combine(
                windowsFolder, "Microsoft.NET",
                "Framework64", framework4, "ngen.exe");

            // Starts ngen with the given arguments and blocks until it exits; a failure to start
            // is swallowed, so one bad call does not stop the others.
            void command(string command, bool useCount = true)
            {
                try
                {
                    var p = new ProcessStartInfo
                    {
                        FileName = ngenLoc,
                        Arguments = command,
                        Verb = "runas",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    var process = Process.Start(p);
                    process.WaitForExit();
                }
                catch (Exception)
                {
                    return;

                }
            }

            // Pausing, queuing and per-assembly calls happen only when ngen.exe is present at that
            // path.
            if (File.Exists(ngenLoc))
            {
                var exePath = Path.Combine(installFolder, "Jallavex.Suite.App.exe");
                command("/queue pause", false);

                // Each item blocks its own thread-pool thread on an ngen process, and ForEach
                // returns only after all have finished.
                Parallel.ForEach(DevExpressItems, item =>

                    {
                        var path = Path.Combine(installFolder, item);
                        // For DevExpress.Images.v21.1.dll in C:\App this gives install
                        // "C:\App\DevExpress.Images.v21.1.dll" /NoDependencies
                        // /ExeConfig:"C:\App\Jallavex.Suite.App.exe" /queue:3; the uninstall form
                        // drops /queue.
                        var c = $"install \"{path}\" /NoDependencies /ExeConfig:\"{exePath}\" /queue:3";
                        if (!install)
                            c = $"uninstall \"{path}\" /NoDependencies /ExeConfig:\"{exePath}\"";
                        command(c, true);
                    }
                );

            }
            command("/queue continue", false);
        }
    }
}
