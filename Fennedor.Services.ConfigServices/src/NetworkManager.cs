/*
 * Serves network config commands through the shared Instance, chiefly managing Windows Firewall
 * rules through PowerShell NetSecurity cmdlets and reporting on a certificate. ExecuteCommand
 * parses the command string and deserializes its value into a FirewallData or a rule name. It then
 * calls the matching method and serializes the result, answering false on unknown commands or any
 * exception. Rules are identified only by display name, which is escaped into single-quoted
 * literals before being placed in a script. Opening a rule also records its name in the registry.
 * The class holds no fields, so all state lives in the firewall and the registry.
 */
using System;
using System.Collections;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

using Fennedor.Services.Models;
using Fennedor.Services.Tools.Helpers;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using Fennedor.Services.Tools.Internal.Enums.Config;
using Fennedor.Services.Tools.Internal.Models.Network;
using Fennedor.Services.WindowsServices.Enums;

namespace Fennedor.Services.ConfigServices.ServiceProviders
{
    public class NetworkManager
    {
        private NetworkManager() { }

        /// <summary>
        /// A single shared instance; the private constructor prevents any other.
        /// </summary>
        public static NetworkManager Instance { get; } = new NetworkManager();

        public string ExecuteCommand(string commandString)
        {
            try
            {
                (NetworkConfigEnum command, string value) = IpcManager.ConfigService.Network.GetCommand(commandString);

                switch (command)
                {
                    case NetworkConfigEnum.GetCertInfo:
                        // The property getter runs here, and an empty model is serialized when no
                        // name is configured or no certificate matches.
                        return Serialization.Serialize(GetCertInfo);
                    case NetworkConfigEnum.OpenFirewall:
                        FirewallData firewallData = Serialization.Deserialize<FirewallData>(value);
                        OpenFirewall(firewallData.RuleName, firewallData.Port, firewallData.Protocol);
                        // The registry entry is written only after OpenFirewall returns without
                        // throwing, under a fixed key with the value true.
                        RegestryServiceTools.SetValue(firewallData.RuleName, true, "Software\\Fennedor\\Reactiv\\FirewallRules");
                        return Serialization.Serialize(true);
                    case NetworkConfigEnum.CloseFirewall:
                        string ruleName = Serialization.Deserialize<string>(value);
                        CloseFirewall(ruleName);
                        return Serialization.Serialize(true);
                    case NetworkConfigEnum.GetFirewallStatus:
                        string firewallRuleName = Serialization.Deserialize<string>(value);
                        // Answers true when at least one rule with that display name exists.
                        return Serialization.Serialize(IsFirewallOpen(firewallRuleName));
                    case NetworkConfigEnum.Unknown:
                    default:
                        Logger.Config.LogError($"Service for {command} not implimented");
                        return Serialization.Serialize(false);
                }
            }
            catch (Exception ex)
            {
                Logger.Config.LogError(ex, true);
                return Serialization.Serialize(false);
            }
        }

        /// <summary>
        /// Reads the issuer name from the registry-backed setting and searches the local machine's
        /// intermediate certificate authority store by issuer. Expired or otherwise invalid
        /// certificates are included because validOnly is false.
        /// </summary>
        public ReactivCertInfoModel GetCertInfo
        {
            get
            {
                string issuerName = RegestryServicePaths.Network.HttpsCertName;
                // A blank name returns an empty model without opening the store.
                if (string.IsNullOrWhiteSpace(issuerName))
                {
                    return new ReactivCertInfoModel();
                }

                using (X509Store store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite | OpenFlags.IncludeArchived);

                    X509Certificate2Collection collection = store.Certificates.Find(X509FindType.FindByIssuerName, issuerName, validOnly: false);
                    // Returns on the first match, so when several certificates share the issuer,
                    // the collection's order decides which one is reported.
                    foreach (X509Certificate2 cert in collection)
                    {
                        return new ReactivCertInfoModel()
                        {
                            NotAfter = cert.NotAfter,
                            Subject = cert.Subject,
                            SerialNumber = cert.SerialNumber,
                            Thumbprint = cert.Thumbprint
                        };
                    }
                }

                return new ReactivCertInfoModel();
            }
            set
            {
            }
        }

        public void RenewIp()
        {
            _ = PowerShellTools.RunPsCommand("ipconfig /renew");
        }

        /// <summary>
        /// Binding to port 0 makes the OS assign a free ephemeral port, which is read from
        /// LocalEndpoint after Start. The listener is stopped before returning, so the caller can
        /// bind the port itself.
        /// </summary>
        public int GetFreeIpPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Escapes for use inside '...', e.g. Dev's rule becomes Dev''s rule, and null becomes
        /// empty.
        /// </summary>
        private static string EscapeQuoted(string value)
        {
            return CodeGeneration.EscapeSingleQuotedStringContent(value ?? string.Empty);
        }

        /// <summary>
        /// Creates an inbound allow rule on the Domain, Private and Public profiles, in group
        /// 'Reactiv'. The protocol enum's name is written into the script as text. For port 8080
        /// the script contains -LocalPort @('8080'). Calling this twice with the same name creates
        /// two rules with that display name, which is why CloseFirewall loops.
        /// </summary>
        public void OpenFirewall(string firewallRuleName, int port, IpProtocol protocol)
        {
            using (var powershell = PowerShell.Create())
            {
                string command = $"New-NetFirewallRule" +
                    $" -DisplayName '{EscapeQuoted(firewallRuleName)}'" +
                    $" -Profile @('Domain', 'Private', 'Public')" +
                    $" -Direction Inbound" +
                    $" -Action Allow" +
                    $" -Protocol {protocol}" +
                    $" -LocalPort @('{port}')" +
                    $" -Group 'Reactiv'";

                powershell.AddScript(command);
                _ = powershell.Invoke();
            }
        }

        public void CloseFirewall(string firewallRuleName)
        {
            // Repeats removal until no rule with this display name remains, which also clears
            // duplicates; if removal reports errors, an exception is thrown.
            while (IsFirewallOpen(firewallRuleName))
            {
                using (var powershell = PowerShell.Create())
                {
                    string command = $"Remove-NetFirewallRule -DisplayName '{EscapeQuoted(firewallRuleName)}'";
                    powershell.AddScript(command);
                    _ = powershell.Invoke();
                    // Without this check, a rule that cannot be removed would keep IsFirewallOpen
                    // true and the loop would never end.
                    if (powershell.HadErrors)
                    {
                        throw new InvalidOperationException($"Failed to remove firewall rule '{firewallRuleName}'.");
                    }
                }
            }
        }

        public bool IsFirewallOpen(string firewallRuleName)
        {
            using (var powershell = PowerShell.Create())
            {
                string command = $"Get-NetFirewallRule -DisplayName '{EscapeQuoted(firewallRuleName)}'";
                powershell.AddScript(command);
                // When no rule matches, the cmdlet produces no output objects, so the collection
                // is empty and the result is false.
                ICollection rules = powershell.Invoke();

                return rules.Count > 0;
            }
        }
    }
}
