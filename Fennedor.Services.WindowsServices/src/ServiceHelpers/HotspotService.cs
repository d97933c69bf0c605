/*
 * Reports hosted-network (Wi-Fi hotspot) settings by running "netsh wlan show hostednetwork" in an
 * in-process PowerShell pipeline and scanning each output line for a label. Every change goes out
 * as an IPC message to the configuration service instead. Reads and writes therefore take
 * different paths, and a value set here appears in the getters only once netsh reports it.
 */
using System.Linq;
using System.Management.Automation;
using System.Collections.ObjectModel;
using Fennedor.Services.Tools.Enums.Config;
using Fennedor.Services.Tools.Internal.ConfigIpc;

namespace Fennedor.Services.WindowsServices.ServiceHelpers
{
    public class HotspotService
    {
        internal HotspotService()
        {
        }

        public bool IsAvailable
        {
            // Availability is a fixed false; nothing here queries the adapter or netsh.
            get { return false; }
        }
        public string HotspotName
        {
            get
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    // Each getter starts its own PowerShell pipeline and runs netsh again, so
                    // every property read costs a full command run.
                    ps.AddScript("netsh wlan show hostednetwork");
                    Collection<PSObject> results = ps.Invoke();
                    foreach (var item in results)
                    {
                        var value = item.ToString();
                        if (value.Contains("SSID name"))
                        {
                            // Takes the text after the first double quote and drops the final
                            // character, so a line like `SSID name : "Lab"` yields Lab; with no
                            // quote, IndexOf gives -1, index becomes 0, and the whole line minus
                            // its last character is returned.
                            int index = value.IndexOf('\"') + 1;
                            return value.Substring(index, value.Length - index - 1);
                        }
                    }
                    // Returned when no output line carries the SSID label.
                    return "<Unknown>";
                }
            }
            set { IpcManager.ConfigService.Hotspot.SendMessage<bool, string>(HotspotConfigEnum.SetName, value, false); }
        }
        public bool SetPassword(string password)
        {
            return IpcManager.ConfigService.Hotspot.SendMessage<bool, string>(HotspotConfigEnum.SetPassword, password, false);
        }
        public int MaxConnectionsAvailable
        {
            get
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.AddScript("netsh wlan show hostednetwork");
                    Collection<PSObject> results = ps.Invoke();
                    foreach (var item in results)
                    {
                        var value = item.ToString();
                        int clientCount;
                        // The substring starts at the last space and int.TryParse accepts that
                        // leading space, so "Max number of clients : 100" parses " 100" to 100; a
                        // non-numeric tail skips the line.
                        if (value.Contains("Max number of clients") && int.TryParse(value.Substring(value.LastIndexOf(' ')), out clientCount))
                        {
                            return clientCount;
                        }
                    }
                    // -1 means no parsable client limit was found.
                    return -1;
                }
            }
        }
        public bool ShareConnection
        {
            get
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.AddScript("netsh wlan show hostednetwork");
                    Collection<PSObject> results = ps.Invoke();
                    foreach (var item in results)
                    {
                        var value = item.ToString();
                        // Only the first line containing "Mode" decides the result; later lines
                        // are never examined.
                        if (value.Contains("Mode"))
                        {
                            return value.Contains("Allowed");// we only care if allowed
                        }
                    }
                    return false;
                }
            }
            set { IpcManager.ConfigService.Hotspot.SendMessage<bool, bool>(HotspotConfigEnum.SetShareConnection, value, false); }
        }
    }
}
