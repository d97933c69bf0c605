/*
 * Describes a single firewall rule: its name, one integer port number and the IpProtocol value it
 * applies to.
 */
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.Tools.Internal.Enums.Config;
using Fennedor.Services.WindowsServices.Enums;
using Fennedor.Services.Tools.Internal.Common;

namespace Fennedor.Services.Tools.Internal.Models.Network
{
    public class FirewallData
    {
        public string RuleName { get; set; }
        public int Port { get; set; }
        public IpProtocol Protocol { get; set; }
    }
}
