/*
 * Reserves four loopback TCP ports for the inter-process endpoints and hands each one to two
 * stores: RegestryServiceTools under Software\Fennedor\Reactiv\AppPorts and
 * RegestryHelper.CurrentUser under "AppPorts". GetFreeTcpPort finds each port by letting the OS
 * choose one, then releasing it.
 */
using System.Net;
using System.Net.Sockets;
using Fennedor.Services.ConfigServices.ServiceProviders;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.WindowsServices.Enums;
using Fennedor.Services.WindowsServices.Helpers;

namespace Fennedor.Services.InstallerExe
{
    internal static class InstallHelper
    {
        public static void RegisterIpcPorts()
        {
            // Each endpoint gets its own probe, and both stores receive the same value so they
            // stay in step.
            var reactivPort = GetFreeTcpPort();
            RegestryServiceTools.SetValue("ReactivPort", reactivPort, "Software\\Fennedor\\Reactiv\\AppPorts");
            RegestryHelper.CurrentUser.SetInt("ReactivPort", reactivPort, "AppPorts");

            var trayAppPort = GetFreeTcpPort();
            RegestryServiceTools.SetValue("TrayAppPort", trayAppPort, "Software\\Fennedor\\Reactiv\\AppPorts");
            RegestryHelper.CurrentUser.SetInt("TrayAppPort", trayAppPort, "AppPorts");

            var networkServicesPort = GetFreeTcpPort();
            RegestryServiceTools.SetValue("NetworkServicesPort", networkServicesPort, "Software\\Fennedor\\Reactiv\\AppPorts");
            RegestryHelper.CurrentUser.SetInt("NetworkServicesPort", networkServicesPort, "AppPorts");

            var configServicesPort = GetFreeTcpPort();
            RegestryServiceTools.SetValue("ConfigServicesPort", configServicesPort, "Software\\Fennedor\\Reactiv\\AppPorts");
            RegestryHelper.CurrentUser.SetInt("ConfigServicesPort", configServicesPort, "AppPorts");
        }

        public static int GetFreeTcpPort()
        {
            // Binding to port 0 makes the OS assign a free ephemeral port, and only on the
            // loopback address.
            var tcpListener = new TcpListener(IPAddress.Loopback, 0);
            tcpListener.Start();
            int result = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
            // Stopping releases the socket, so the service that reads the stored number can bind
            // that port itself.
            tcpListener.Stop();

            return result;
        }
    }
}
