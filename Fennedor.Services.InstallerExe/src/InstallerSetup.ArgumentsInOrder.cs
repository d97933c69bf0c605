/*
 * Runs as the installer's entry point and handles each command-line argument in order. "-i"
 * registers the IPC ports, marks the remote keyboard firewall rule in the registry and opens TCP
 * port 80 for it. "-u" restores the lock screen image and closes the stored firewall rules. Any
 * other argument is ignored. Errors are logged rather than rethrown, so a failing option does not
 * stop the options after it.
 */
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
            // "-i -u" installs and then uninstalls. A repeated "-i" probes and stores new ports
            // again.
            foreach (string option in args)
            {
                if (option == "-i")
                {
                    // If port registration throws, the firewall steps below are skipped.
                    try
                    {
                        InstallHelper.RegisterIpcPorts();

                        RegestryServiceTools.SetValue("Reactiv_RemoteKeyboardService", true, "Software\\Fennedor\\Reactiv\\FirewallRules");
                        // Remote RemoteKeyboardEntry firewall rule
                        if (!NetworkManager.Instance.IsFirewallOpen("Reactiv_RemoteKeyboardService"))
                        {
                            // The rule is opened only when IsFirewallOpen reports it absent, so a
                            // rerun does not try to open it twice.
                            NetworkManager.Instance.OpenFirewall("Reactiv_RemoteKeyboardService",
                                     80, IpProtocol.Tcp);
                        }
                    }
                    catch (System.Exception e)
                    {
                        Logger.Config.LogError("Install Error: " + e.Message);
                    }
                }
                else if (option == "-u")
                {
                    try
                    {
                        // Both steps share one try, so a failed lock screen reset skips closing
                        // the firewalls.
                        WindowsLockScreen.ResetLockScreenImage(WindowsHelper.OriginalLockScreenImagePath);
                        UninstallHelper.CloseFirewalls();
                    }
                    catch (System.Exception e)
                    {
                        Logger.Config.LogError("Uninstall Error: " + e.Message);
                    }
                }
            }
        }
    }
}
