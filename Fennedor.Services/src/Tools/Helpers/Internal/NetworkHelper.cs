using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Fennedor.Services.Tools.Helpers.Internal
{
    /// <summary>
    /// IPv4 helpers for the phone keyboard: which address the service may listen on and which
    /// addresses the machine offers.
    /// </summary>
    public static class NetworkHelper
    {
        /// <summary>
        /// True for a dotted IPv4 address with four parts (IPAddress.TryParse alone also accepts
        /// forms such as "1" or "1.2").
        /// </summary>
        public static bool IsValidIP(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                return false;
            if (ip.Split('.').Length != 4)
                return false;
            return IPAddress.TryParse(ip, out var address) && address.AddressFamily == AddressFamily.InterNetwork;
        }

        /// <summary>
        /// IPv4 addresses of the network interfaces that are up, loopback excluded.
        /// </summary>
        public static List<string> GetIPAddresses()
        {
            var addresses = new List<string>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(unicast.Address))
                        addresses.Add(unicast.Address.ToString());
                }
            }
            return addresses.Distinct().ToList();
        }
    }
}
