/*
 * Holds one network change event: whether a network is available, the old and new IP address, a
 * keyboard URL and a list of addresses.
 */
using System.Collections.Generic;

namespace Fennedor.Services.Events
{
    public class NetworkChangedModel
    {
        public bool IsAvailable { get; set; }
        public string OldIpAddress { get; set; }
        public string NewIpAddress { get; set; }
        public string KeyboardUrl { get; set; }
        public List<string> IpAddressList { get; set; }
    }
}
