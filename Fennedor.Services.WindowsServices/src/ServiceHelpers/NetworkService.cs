/*
 * Tracks internet reachability and manages the keyboard's preferred IP address and firewall rules.
 * Reachability is probed on a background task whenever a network address changes and on the first
 * HasInternet call; the result is cached in HasInternetConnection, and changes are announced
 * through InternetChanged. IP changes go over IPC to the network service, and a successful change
 * stores the returned URL in the shared KeyboardService's HtmlKeyboardUrl. Firewall operations go
 * to the configuration service.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Collections.Generic;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using Fennedor.Services.Tools.Internal.Enums;
using Fennedor.Services.Tools.Internal.Enums.Config;
using Fennedor.Services.Tools.Internal.Models.Network;
using ToolsHelpers = Fennedor.Services.Tools.Helpers;
using Fennedor.Services.WindowsServices.Enums;
namespace Fennedor.Services.WindowsServices.ServiceHelpers
{
    public class NetworkService
    {
        private readonly KeyboardService Keyboard;
        /// <summary>
        /// Static, so the first-call setup in HasInternet runs once per process even with several
        /// instances, while HasInternetConnection belongs to each instance.
        /// </summary>
        private static bool IS_INTERNET_INITIALIZED = false;
        /// <summary>
        /// Sentinel passed as the last IPC argument and compared against replies to detect a failed
        /// exchange.
        /// </summary>
        private const string IpcError = "SERVICE_ERROR";

        internal NetworkService(KeyboardService keyboard)
        {
            Keyboard = keyboard;
            // The returned Task is discarded; the check runs in the background and reports only
            // through InternetChanged.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (sender, args) => { CheckInternet(); };
        }

        public Task CheckInternet()
        {
            return Task.Run(() =>
            {
                var oldInternet = HasInternetConnection;
                // When no network interface is up, no request is made and the state becomes false.
                if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                {
                    try
                    {
                        // Opening a read stream to a fixed HTTPS address within 10000 ms counts as
                        // connected; any exception, including a timeout, counts as disconnected.
                        using (var client = new TimeoutWebClient(10000))
                        using (client.OpenRead("https://wyday.com/"))
                        {
                            HasInternetConnection = true;
                        }
                    }
                    catch
                    {
                        HasInternetConnection = false;
                    }
                }
                else
                {
                    HasInternetConnection = false;
                }

                // InternetChanged fires only when the value differs from the one captured before
                // the check.
                if (oldInternet != HasInternetConnection)
                    InternetChanged?.Invoke(null, HasInternetConnection);
            });
        }
        public Task<bool> HasInternet()
        {

            return Task.Run(async () =>
            {
                // On the first call the check is awaited and InternetChanged is raised even if
                // nothing changed, so listeners get an initial state; later calls return the
                // cached value without probing.
                if (!IS_INTERNET_INITIALIZED)
                {
                    await CheckInternet();
                    InternetChanged?.Invoke(null, HasInternetConnection);
                    IS_INTERNET_INITIALIZED = true;
                }
                return HasInternetConnection;
            });

        }
        public bool HasInternetConnection { get; private set; }
        public event EventHandler<bool> InternetChanged;

        public void InitKeyboardIP()
        {
            PreferredIP = IpcManager.NetworkService.SendMessage<string>(KeyboardEnum.CurrentIP_Get, IpcError);
            // A blank or sentinel reply means no usable current IP, so the first local address
            // becomes preferred; with no local addresses, PreferredIP keeps the blank or sentinel
            // value.
            if (string.IsNullOrWhiteSpace(PreferredIP) || PreferredIP == IpcError)
            {
                var ipList = GetIpAddressList();
                if (ipList.Count > 0)
                {
                    PreferredIP = ipList[0];
                    var keyboardUrl = IpcManager.NetworkService.SendMessage<string, string>(KeyboardEnum.CurrentIP_Set, PreferredIP, IpcError);
                    // A valid URL from the set call is stored directly; every other path fetches
                    // the URL with KeyboardUrl_Get, falling back to an empty string.
                    if (keyboardUrl != IpcError && !string.IsNullOrWhiteSpace(keyboardUrl))
                    {
                        Keyboard.HtmlKeyboardUrl = keyboardUrl;
                        return;
                    }

                }
            }

            Keyboard.HtmlKeyboardUrl = IpcManager.NetworkService.SendMessage<string>(KeyboardEnum.KeyboardUrl_Get, string.Empty);
        }
        public List<string> GetIpAddressList()
        {
            return ToolsHelpers.Internal.NetworkHelper.GetIPAddresses();
        }
        public bool SetPreferredIP(string preferredIP)
        {
            var currentPref = IpcManager.NetworkService.SendMessage<string>(KeyboardEnum.CurrentIP_Get, IpcError);
            // Asking for the current IP counts as success without sending anything.
            if (preferredIP == currentPref)
                return true;

            var keyboardUrl = IpcManager.NetworkService.SendMessage<string, string>(KeyboardEnum.CurrentIP_Set, preferredIP, IpcError);
            // Only a reply equal to the sentinel is a failure; PreferredIP and the URL are updated
            // only after success.
            if (keyboardUrl.Equals(IpcError))
                return false;
            Keyboard.HtmlKeyboardUrl = keyboardUrl;
            PreferredIP = preferredIP;
            return true;
        }
        public bool IsPreferredIPAvailable()
        {
            // Checks the stored value alone; nothing here compares it with GetIpAddressList.
            return ToolsHelpers.Internal.NetworkHelper.IsValidIP(PreferredIP);

        }
        public string PreferredIP { get; private set; }
        public bool OpenFirewallPort(string firewallRuleName, int port, IpProtocol protocol)
        {
            var args = new FirewallData()
            {
                Port = port,
                RuleName = firewallRuleName,
                Protocol = protocol,
            };
            return IpcManager.ConfigService.Network.SendMessage<bool, FirewallData>(NetworkConfigEnum.OpenFirewall, args, false);
        }

        public bool CloseFirewallPort(string firewallRuleName)
        {
            return IpcManager.ConfigService.Network.SendMessage<bool, string>(NetworkConfigEnum.CloseFirewall, firewallRuleName, false);
        }
        public bool? IsFirewallOpen(string firewallRuleName, bool? defValue = null)
        {
            return IpcManager.ConfigService.Network.SendMessage<bool?, string>(NetworkConfigEnum.GetFirewallStatus, firewallRuleName, defValue);
        }

        private class TimeoutWebClient : WebClient
        {
            public int Timeout { get; set; }
            public TimeoutWebClient()
            {
                Timeout = 60000;
            }
            public TimeoutWebClient(int timeout)
            {
                Timeout = timeout;
            }
            /// <summary>
            /// WebClient has no timeout setting, so every request it creates gets Timeout in
            /// milliseconds, which is 60000 when the client is built without an argument.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri address)
            {
                var webRequest = base.GetWebRequest(address);
                webRequest.Timeout = Timeout;
                return webRequest;
            }
        }
    }
}
