using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Fennedor.Services.Tools.Helpers.Internal;

namespace Fennedor.Services.Tools.Internal.Common
{
    /// <summary>
    /// Named settings stored as values under RegestryServiceTools paths in HKLM. Reading a missing
    /// value writes its default.
    /// </summary>
    class RegestryServicePaths
    {
        public class Keyboard
        {
            /// <summary>
            /// A valid stored IP is returned directly. Otherwise a valid value from the process's
            /// native view is copied to all views and returned. If neither is valid, the stored
            /// value, possibly empty or invalid, is returned as is.
            /// </summary>
            public static string PreferredIP
            {
                get
                {
                    string storedIp = RegestryServiceTools.GetValue("IPAddress", string.Empty);
                    //if its a good IP, return it
                    if (NetworkHelper.IsValidIP(storedIp))
                        return storedIp;

                    if (Environment.Is64BitOperatingSystem)
                    {
                        // CreateSubKey makes the key if it is absent, so this needs write access
                        // to HKLM.
                        using (var nativeViewKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitProcess ? RegistryView.Registry64 : RegistryView.Registry32).CreateSubKey(RegestryServiceTools.DefaultRootPath))
                        {
                            string nativeViewIp = nativeViewKey.GetValue("IPAddress") as string;
                            // if the 64bit belongs, move it to the 32 bit, then return with the prefered
                            if (!string.IsNullOrWhiteSpace(nativeViewIp) && NetworkHelper.IsValidIP(nativeViewIp))
                            {
                                RegestryServiceTools.SetValue("IPAddress", nativeViewIp);
                                return nativeViewIp;
                            }
                        }
                    }

                    return storedIp;
                }
                set
                {
                    RegestryServiceTools.SetValue("IPAddress", value);
                }
            }

            /// <summary>
            /// Stored as a DWORD, 1 or 0. A missing value defaults to true and is written back.
            /// </summary>
            public static bool EnableRemoteText
            {
                get
                {
                    return RegestryServiceTools.GetValue("EnableRemoteText", true);
                }
                set
                {
                    RegestryServiceTools.SetValue("EnableRemoteText", value);
                }
            }

            public static bool EnableFileTransfer
            {
                get
                {
                    return RegestryServiceTools.GetValue("EnableFileTransfer", true);
                }
                set
                {
                    RegestryServiceTools.SetValue("EnableFileTransfer", value);
                }
            }

            public static bool EnableWebBrowsing
            {
                get
                {
                    return RegestryServiceTools.GetValue("EnableWebBrowsing", true);
                }
                set
                {
                    RegestryServiceTools.SetValue("EnableWebBrowsing", value);
                }
            }

            public static bool EnableDownload
            {
                get
                {
                    return RegestryServiceTools.GetValue("EnableDownload", true);
                }
                set
                {
                    RegestryServiceTools.SetValue("EnableDownload", value);
                }
            }

            public static string Title
            {
                get
                {
                    return RegestryServiceTools.GetValue("RemoteKeyboardTitle", "Fennedor.RemoteKeyboard");
                }
                set
                {
                    RegestryServiceTools.SetValue("RemoteKeyboardTitle", value);
                }
            }

            public static string CustomDisplayHostname
            {
                get
                {
                    return RegestryServiceTools.GetValue("CustomDisplayHostname", string.Empty);
                }
                set
                {
                    RegestryServiceTools.SetValue("CustomDisplayHostname", value);
                }
            }
        }

        public class Network
        {
            public static string HttpsCertName
            {
                get
                {
                    return RegestryServiceTools.GetValue("HttpsCertName", string.Empty);
                }
                set
                {
                    RegestryServiceTools.SetValue("HttpsCertName", value);
                }
            }

            /// <summary>
            /// Returns the value names, not the data, under FirewallRulesPath, merged from both
            /// views without duplicates.
            /// </summary>
            public static List<string> FirewallRules
            {
                get
                {
                    return RegestryServiceTools.GetKeys(RegestryServiceTools.FirewallRulesPath);
                }
            }
        }

        public class Reactiv
        {
            public static bool IsInKioskMode
            {
                get
                {
                    return RegestryServiceTools.GetValue("KioskMode", false);
                }
                set
                {
                    RegestryServiceTools.SetValue("KioskMode", value);
                }
            }


            public static string AppPath
            {
                get
                {
                    return RegestryServiceTools.GetValue("ReactivAppPath", string.Empty);
                }
                set
                {
                    RegestryServiceTools.SetValue("ReactivAppPath", value);
                }
            }

            public static string AppName
            {
                get
                {
                    return RegestryServiceTools.GetValue("ReactivAppName", "Reactiv.Suite.App");
                }
                set
                {
                    RegestryServiceTools.SetValue("ReactivAppName", value);
                }
            }

            /// <summary>
            /// Stored under the value name "MissingLink", not under the property name. Renaming it
            /// would lose existing settings.
            /// </summary>
            public static string AdminPassword
            {
                get
                {
                    return RegestryServiceTools.GetValue("MissingLink", string.Empty);
                }
                set
                {
                    RegestryServiceTools.SetValue("MissingLink", value);
                }
            }
        }
    }
}
