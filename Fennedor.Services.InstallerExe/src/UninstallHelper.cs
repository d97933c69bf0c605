/*
 * Holds removal helpers for uninstalling. One deletes the Services registry setting, and the other
 * closes each firewall rule named in RegestryServicePaths.Network.FirewallRules through
 * NetworkManager.
 */
using Fennedor.Services.ConfigServices.ServiceProviders;
using Fennedor.Services.Tools.Internal.Common;

namespace Fennedor.Services.InstallerExe
{
    internal static class UninstallHelper
    {
        public static void DeleteRegestryEntries()
        {
            RegestryServiceTools.DeleteSetting("Software\\Fennedor\\Reactiv\\Services");
        }

        public static void CloseFirewalls()
        {
            foreach (var ruleName in RegestryServicePaths.Network.FirewallRules)
            {
                NetworkManager.Instance.CloseFirewall(ruleName);
            }
        }
    }
}
