using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;

namespace Fennedor.Reactiv.Services.UserManagement
{
    /// <summary>
    /// The machine's Active Directory domain as the sign-in and folder settings see it: whether
    /// the computer is joined to a domain, and whether a domain controller answers (LDAP, port 389)
    /// so network users can sign in. Written from its callers.
    /// </summary>
    public class ADServices : ReactiveObject
    {
        private const int LdapPort = 389;
        private const int ConnectTimeoutMs = 3000;

        private static readonly Lazy<ADServices> instance = new Lazy<ADServices>(() => new ADServices());
        private bool isDomainConnected;

        public static ADServices Instance => instance.Value;

        private ADServices()
        {
            DomainName = GetDomainName();
        }

        /// <summary>The machine's DNS domain; empty when it is not joined to one.</summary>
        public string DomainName { get; }

        public bool IsDomainJoined => !string.IsNullOrEmpty(DomainName);

        /// <summary>True after CheckDomainConnection reached a domain controller.</summary>
        public bool IsDomainConnected { get => isDomainConnected; private set => this.RaiseAndSetIfChanged(ref isDomainConnected, value); }

        /// <summary>Tries the domain's LDAP port; sets and returns IsDomainConnected.</summary>
        public async Task<bool> CheckDomainConnection()
        {
            if (!IsDomainJoined)
            {
                IsDomainConnected = false;
                return false;
            }

            try
            {
                using (var client = new TcpClient())
                {
                    var connect = client.ConnectAsync(DomainName, LdapPort);
                    var finished = await Task.WhenAny(connect, Task.Delay(ConnectTimeoutMs));
                    IsDomainConnected = finished == connect && !connect.IsFaulted && client.Connected;
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is ArgumentException)
            {
                LogHost.Default.Warn(e, $"Domain {DomainName} not reachable.");
                IsDomainConnected = false;
            }

            return IsDomainConnected;
        }

        private static string GetDomainName()
        {
            try
            {
                return IPGlobalProperties.GetIPGlobalProperties().DomainName ?? string.Empty;
            }
            catch (NetworkInformationException)
            {
                return string.Empty;
            }
        }
    }
}
