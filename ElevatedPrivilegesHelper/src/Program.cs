/*
 * Takes a mode argument that must be "miracast-p2p" and a boolean flag, then writes that flag as a
 * DWORD "Value" under two HKLM wireless display policy keys. Each step is reported as KEY=VALUE
 * lines, with argument and exception errors going to stderr. The exit code is 0 when both writes
 * succeed, 2 when either key could not be opened, and 1 for bad arguments or any exception.
 */
using System;
using Microsoft.Win32;

namespace ElevatedPrivilegesHelper
{
    class Program
    {
        /// <summary>
        /// Each subkey name below is joined to this path with a backslash, giving for example
        /// ...\WirelessDisplay\AllowMdnsAdvertisement.
        /// </summary>
        private const string POLICY_BASE_PATH = @"SOFTWARE\Microsoft\PolicyManager\default\WirelessDisplay";
        private const string INFRASTRUCTURE_SUBKEY = "AllowProjectionToPcOverInfrastructure";
        private const string MDNS_SUBKEY = "AllowMdnsAdvertisement";
        
        static int Main(string[] args)
        {
            try
            {
                if (args.Length != 2)
                {
                    Console.Error.WriteLine("RESULT=ERROR_ARGUMENT");
                    return 1;
                }

                // Lower-casing makes the mode check ignore case, so "Miracast-P2P" is accepted.
                if (args[0].ToLower() != "miracast-p2p")
                {
                    Console.Error.WriteLine("RESULT=ERROR_ARGUMENT");
                    return 1;
                }

                bool widiOnly;
                // TryParse accepts "true" or "false" in any letter case, and rejects "1" or "yes".
                if (!bool.TryParse(args[1], out widiOnly))
                {
                    Console.Error.WriteLine("RESULT=ERROR_ARGUMENT");
                    return 1;
                }

                bool infraSuccess = false;
                bool mdnsSuccess = false;

                // CreateSubKey opens the key if it exists or creates it otherwise. A null result
                // is reported as a failed write instead of stopping the program.
                using (var infraKey = Registry.LocalMachine.CreateSubKey(POLICY_BASE_PATH + "\\" + INFRASTRUCTURE_SUBKEY))
                {
                    if (infraKey == null)
                    {
                        Console.WriteLine("INFRA_WRITE=FAIL");
                        infraSuccess = false;
                    }
                    else
                    {
                        // A flag of true writes 0 and false writes 1, and the mDNS key uses the
                        // same mapping.
                        int infraValue = widiOnly ? 0 : 1;
                        infraKey.SetValue("Value", infraValue, RegistryValueKind.DWord);
                        Console.WriteLine("INFRA_WRITE=OK");
                        infraSuccess = true;
                    }
                }

                using (var mdnsKey = Registry.LocalMachine.CreateSubKey(POLICY_BASE_PATH + "\\" + MDNS_SUBKEY))
                {
                    if (mdnsKey == null)
                    {
                        Console.WriteLine("MDNS_WRITE=FAIL");
                        mdnsSuccess = false;
                    }
                    else
                    {
                        int mdnsValue = widiOnly ? 0 : 1;
                        mdnsKey.SetValue("Value", mdnsValue, RegistryValueKind.DWord);
                        Console.WriteLine("MDNS_WRITE=OK");
                        mdnsSuccess = true;
                    }
                }

                if (widiOnly)
                {
                    Console.WriteLine("MODE=WiDi-only");
                }
                else
                {
                    Console.WriteLine("MODE=Infrastructure+WiDi");
                }

                // If the first key fails, the second is still attempted before the combined result
                // is reported here.
                if (!infraSuccess || !mdnsSuccess)
                {
                    Console.WriteLine("RESULT=NEEDS_REBOOT");
                    return 2;
                }

                Console.WriteLine("RESULT=SUCCESS");
                return 0;
            }
            catch (UnauthorizedAccessException)
            {
                // Access denial while writing either key lands here, possibly after INFRA_WRITE=OK
                // was already printed.
                Console.Error.WriteLine("RESULT=ERROR_NO_ADMIN");
                return 1;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("RESULT=ERROR_UNEXPECTED:" + ex.Message);
                return 1;
            }
        }
    }
}
