/*
 * Immutable value holding a rule name, port and IP protocol, all set once by the constructor; a
 * default instance has a null Name and port zero.
 */
using Fennedor.Services.WindowsServices.Enums;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// A port/protocol request for Windows Firewall.
    /// </summary>
    internal struct FirewallRule
    {
        public FirewallRule(string name, int port, IpProtocol protocol)
        {
            Name = name;
            Port = port;
            Protocol = protocol;
        }

        public string Name { get; }
        public int Port { get; }
        public IpProtocol Protocol { get; }
    }
}
