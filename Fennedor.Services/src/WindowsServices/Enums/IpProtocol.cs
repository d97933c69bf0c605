/*
 * Four protocol values, zero to three.
 */
namespace Fennedor.Services.WindowsServices.Enums
{
    public enum IpProtocol
    {
        TCP,
        UDP,
        ICMPv4,
        ICMPv6,
        /// <summary>
        /// Alias of TCP, so both names parse to 0.
        /// </summary>
        Tcp = TCP,
    }
}
