/*
 * Network and firewall commands valued 0 to 4; Unknown is 4.
 */
namespace Fennedor.Services.Tools.Internal.Enums.Config
{
    internal enum NetworkConfigEnum
    {
        GetCertInfo,
        OpenFirewall,
        CloseFirewall,
        GetFirewallStatus,
        Unknown,
    }
}
