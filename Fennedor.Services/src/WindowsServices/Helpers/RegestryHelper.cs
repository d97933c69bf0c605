/*
 * Reads and writes application settings in the Windows registry through two static groups:
 * CurrentUser works under HKEY_CURRENT_USER at Software\Fennedor\Reactiv, and LocalMachine under
 * HKEY_LOCAL_MACHINE at SOFTWARE\WOW6432Node\Fennedor. Each accessor joins the root with an
 * optional subKey to form its key path. Getters that take a defaultValue open the key for writing,
 * creating it if needed, and store the default when the value is absent, so the first read seeds
 * the registry. Getters without a default open the key read-only and return null. Booleans are
 * stored as DWORDs, with 1 read as true.
 */
using System;
using Microsoft.Win32;
using System.IO;
namespace Fennedor.Services.WindowsServices.Helpers {
    public class RegestryHelper {

        /// <summary>
        /// Every member here except the GPU pair uses DefaultRootPath. CreateSubKey opens or
        /// creates the key with write access, so even a getter can create the key.
        /// </summary>
        public static class CurrentUser {
            public const string DefaultRootPath = "Software\\Fennedor\\Reactiv";

            public static int GetInt(string name, int defaultValue, string subKey = null) {
                // For example, subKey "Display" gives Software\Fennedor\Reactiv\Display, while a
                // null or empty subKey uses the root itself.
                var path = string.IsNullOrEmpty(subKey) ? DefaultRootPath : $@"{DefaultRootPath}\{subKey}";
                using (var key = Registry.CurrentUser.CreateSubKey(path)) {
                    var storedValue = key.GetValue(name);
                    if (storedValue == null) {
                        // Writing the default here means a later call with a different default
                        // still returns this first stored value.
                        key.SetValue(name, defaultValue, RegistryValueKind.DWord);
                        return defaultValue;
                    }

                    // Throws InvalidCastException if the value was stored under another registry
                    // type, such as a string.
                    return (int)storedValue;
                }
            }

            public static void SetInt(string name, int value, string subKey = null) {
                var path = string.IsNullOrEmpty(subKey) ? DefaultRootPath : $@"{DefaultRootPath}\{subKey}";
                using (var key = Registry.CurrentUser.CreateSubKey(path)) {
                    key.SetValue(name, value, RegistryValueKind.DWord);
                }
            }

            public static bool GetBool(string name, bool defaultValue, string subKey = null) {
                var path = string.IsNullOrEmpty(subKey) ? DefaultRootPath : $@"{DefaultRootPath}\{subKey}";
                using (var key = Registry.CurrentUser.CreateSubKey(path)) {
                    var storedValue = key.GetValue(name);
                    if (storedValue == null) {
                        key.SetValue(name, defaultValue, RegistryValueKind.DWord);
                        return defaultValue;
                    }

                    // Only a stored 1 reads as true: a stored 0 or 2 both give false.
                    return (int)storedValue == 1;
                }
            }

            public static void SetBool(string name, bool value, string subKey = null) {
                var path = string.IsNullOrEmpty(subKey) ? DefaultRootPath : $@"{DefaultRootPath}\{subKey}";
                using (var key = Registry.CurrentUser.CreateSubKey(path)) {
                    // With the DWord kind, SetValue converts the bool to 1 or 0, which is the form
                    // GetBool compares against.
                    key.SetValue(name, value, RegistryValueKind.DWord);
                }
            }

            public static string GetString(string name, string defaultValue, string subKey = null) {
                var path = string.IsNullOrEmpty(subKey) ? DefaultRootPath : $@"{DefaultRootPath}\{subKey}";
                using (var key = Registry.CurrentUser.CreateSubKey(path)) {
                    var storedValue = key.GetValue(name);
                    if (storedValue == null) {
                        // The default is stored as a REG_SZ, which the cast below reads back.
                        key.SetValue(name, defaultValue, RegistryValueKind.String);
                        return defaultValue;
                    }

                    return (string)storedValue;
                }
            }

            /// <summary>
            /// Adds a value under DirectX UserGpuPreferences whose name is the full path of the app
            /// executable and whose data is "GpuPreference=2;". IsIwbSku selects the ReactivSuite
            /// folder, and otherwise ReactivSuitePro, under the Program Files (x86) folder that
            /// Environment reports.
            /// </summary>
            public static void SetGPUString(bool IsIwbSku) {
                var path = "";
                var value = "GpuPreference=2;";
                var key = @"Software\Microsoft\DirectX\UserGpuPreferences";
                var programFilesX86 = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86);
                if (IsIwbSku) {
                    path = Path.Combine(programFilesX86, "Fennedor\\ReactivSuite\\Reactiv.Suite.App.exe");
                }
                else {
                    path = Path.Combine(programFilesX86, "Fennedor\\ReactivSuitePro\\Reactiv.Suite.App.exe");
                }

                using (var subKey = Registry.CurrentUser.CreateSubKey(key)) {
                    var gpu = subKey.GetValue(path);
                    // Compares the data as text and writes only when it is missing or different,
                    // which leaves a matching entry untouched.
                    if (gpu == null || gpu.ToString() != value)
                        subKey.SetValue(path, value, RegistryValueKind.String);
                }
            }
            /// <summary>
            /// Removes the GPU preference value for the chosen app. The value name is built from a
            /// fixed C:\Program Files (x86) path literal rather than from the folder that
            /// Environment reports.
            /// </summary>
            public static void DeleteGPUString(bool IsIwbSku) {
                var path = "";
                var key = @"Software\Microsoft\DirectX\UserGpuPreferences";

                if (IsIwbSku) {
                    path = @"C:\Program Files (x86)\Fennedor\ReactivSuite\Reactiv.Suite.App.exe";
                }
                else {
                    path = @"C:\Program Files (x86)\Fennedor\ReactivSuitePro\Reactiv.Suite.App.exe";
                }

                using (var subKey = Registry.CurrentUser.CreateSubKey(key)) {
                    // The check runs first because DeleteValue(name) throws when the value does
                    // not exist, so an absent entry is not an error here.
                    if (subKey.GetValue(path) != null) {
                        subKey.DeleteValue(path);
                    }
                }
            }
            public static void SetString(string name, string value, string subKey = null) {
                var path = string.IsNullOrEmpty(subKey) ? DefaultRootPath : $@"{DefaultRootPath}\{subKey}";
                using (var key = Registry.CurrentUser.CreateSubKey(path)) {
                    // A null value is stored as an empty string, so a later GetString returns ""
                    // rather than its default.
                    key.SetValue(name, value ?? string.Empty, RegistryValueKind.String);
                }
            }
        }

        /// <summary>
        /// Most getters come in pairs. The overload without a default opens the key read-only and
        /// returns null. The overload with a default creates the key and seeds it, which needs
        /// write access to HKEY_LOCAL_MACHINE.
        /// </summary>
        public static class LocalMachine {
            /// <summary>
            /// The path names the WOW6432Node branch directly, so it is used as written under
            /// HKEY_LOCAL_MACHINE.
            /// </summary>
            public const string DefaultRootPath = "SOFTWARE\\WOW6432Node\\Fennedor";
            public const string WebcamRootPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\webcam";

            /// <summary>
            /// Returns null when either the key or the value is missing, and never writes anything.
            /// </summary>
            public static int? GetInt(string name, string subKey = null) {
                var path = string.IsNullOrEmpty(subKey) ? DefaultRootPath : $@"{DefaultRootPath}\{subKey}";
                using (var key = Registry.LocalMachine.OpenSubKey(path)) {
                    if (key == null) return null;

                    var storedValue = key.GetValue(name);
                    if (storedValue == null) return null;

                    return (int)storedValue;
                }
            }

            /// <summary>
            /// Unlike the GetString overload that takes a default, this one does not catch, so a
            /// failure to create or write the key reaches the caller.
            /// </summary>
            public static int GetInt(string name, int defaultValue, string subKey = null) {
                var path = string.IsNullOrEmpty(subKey) ? DefaultRootPath : $@"{DefaultRootPath}\{subKey}";
                using (var key = Registry.LocalMachine.CreateSubKey(path)) {
                    var storedValue = key.GetValue(name);
                    if (storedValue == null) {
                        key.SetValue(name, defaultValue, RegistryValueKind.DWord);
                        return defaultValue;
                    }

                    return (int)storedValue;
                }
            }

            public static void SetInt(string name, int value, string subKey = null) {
                var path = string.IsNullOrEmpty(subKey) ? DefaultRootPath : $@"{DefaultRootPath}\{subKey}";
                using (var key = Registry.LocalMachine.CreateSubKey(path)) {
                    key.SetValue(name, value, RegistryValueKind.DWord);
                }
            }

            /// <summary>
            /// A missing key or value gives null, which lets callers tell "unset" apart from false.
            /// A stored 1 gives true, and any other integer gives false.
            /// </summary>
            public static bool? GetBool(string name, string subKey = null) {
                var path = string.IsNullOrEmpty(subKey) ? DefaultRootPath : $@"{DefaultRootPath}\{subKey}";
                using (var key = Registry.LocalMachine.OpenSubKey(path)) {
                    if (key == null) return null;

                    var storedValue = key.GetValue(name);
                    if (storedValue == null) return null;

                    return (int)storedValue == 1;
                }
            }

            public static bool GetBool(string name, bool defaultValue, string subKey = null) {
                var path = string.IsNullOrEmpty(subKey) ? DefaultRootPath : $@"{DefaultRootPath}\{subKey}";
                using (var key = Registry.LocalMachine.CreateSubKey(path)) {
                    var storedValue = key.GetValue(name);
                    if (storedValue == null) {
                        key.SetValue(name, defaultValue, RegistryValueKind.DWord);
                        return defaultValue;
                    }

                    return (int)storedValue == 1;
                }
            }

            public static void SetBool(string name, bool value, string subKey = null) {
                var path = string.IsNullOrEmpty(subKey) ? DefaultRootPath : $@"{DefaultRootPath}\{subKey}";
                using (var key = Registry.LocalMachine.CreateSubKey(path)) {
                    key.SetValue(name, value, RegistryValueKind.DWord);
                }
            }

            /// <summary>
            /// A call with exactly two string arguments binds to this overload, because C# prefers
            /// the candidate that needs no optional parameter filled in. The second string is then
            /// read as subKey, not as a default.
            /// </summary>
            public static string GetString(string name, string subKey = null) {
                var path = string.IsNullOrEmpty(subKey) ? DefaultRootPath : $@"{DefaultRootPath}\{subKey}";
                using (var key = Registry.LocalMachine.OpenSubKey(path)) {
                    if (key == null) return null;

                    var storedValue = key.GetValue(name);
                    if (storedValue == null) return null;

                    return (string)storedValue;
                }
            }

            public static string GetString(string name, string defaultValue, string subKey = null) {
                // Any exception, for example when the key cannot be created or written without
                // sufficient rights, makes this method return null instead of the default.
                try {
                    var path = string.IsNullOrEmpty(subKey) ? DefaultRootPath : $@"{DefaultRootPath}\{subKey}";
                    using (var key = Registry.LocalMachine.CreateSubKey(path)) {
                        var storedValue = key.GetValue(name);
                        if (storedValue == null) {
                            key.SetValue(name, defaultValue, RegistryValueKind.String);
                            return defaultValue;
                        }

                        return (string)storedValue;
                    }
                } catch {
                    return null;
                }
            }

            public static void SetString(string name, string value, string subKey = null) {
                var path = string.IsNullOrEmpty(subKey) ? DefaultRootPath : $@"{DefaultRootPath}\{subKey}";
                using (var key = Registry.LocalMachine.CreateSubKey(path)) {
                    // A null value is stored as an empty string, as in the CurrentUser version.
                    key.SetValue(name, value ?? string.Empty, RegistryValueKind.String);
                }
            }
            /// <summary>
            /// Reports whether some app appears to be using the webcam. It scans two places under
            /// the CapabilityAccessManager consent store: first the app subkeys directly under the
            /// webcam node, then those under its NonPackaged subkey. A subkey counts as in use when
            /// its LastUsedTimeStop is 0.
            /// </summary>
            public static bool WebcamAppInUse() {
                var path = WebcamRootPath;
                using (var key = Registry.LocalMachine.OpenSubKey(path)) {
                    if (key != null) {
                        var subKeyList = key.GetSubKeyNames();
                        if (subKeyList != null) {
                            // Go through the list of any app keys under the webcam node
                            foreach (var subKeyName in subKeyList) {
                                // Get the subkey that correlates with the current subKeyName
                                var subKey = key.OpenSubKey(subKeyName);
                                // Get the value for LastUsedTimeStop so we can determine if the subKey is in use.
                                var lastUsedTime = subKey.GetValue("LastUsedTimeStop");
                                if (lastUsedTime != null) {
                                    // The cast assumes LastUsedTimeStop is stored as a 64-bit
                                    // QWORD, and it throws for any other registry type.
                                    var usedVal = (long)lastUsedTime;
                                    // Make sure the subKey has more than one value and the LastUsedTimeStop is 0 to know the webcam is in use by that app.
                                    if (subKey.ValueCount > 1 && usedVal == 0) {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
                // The result is ...\webcam\NonPackaged, because path still holds WebcamRootPath
                // here.
                path += @"\NonPackaged";

                // Go through the list of all NonPackaged apps that are using the webcam
                using (var key = Registry.LocalMachine.OpenSubKey(path)) {
                    if (key != null) {
                        var subKeyList = key.GetSubKeyNames();
                        if (subKeyList != null) {
                            // Go through the list of NonPackaged apps to see if its name does not contain Reactiv.Suite.App.exe but is in use
                            // Where the LastUsedTimeStop is 0 we know the app is in use.
                            foreach (var subKeyName in subKeyList) {
                                var lastUsedTime = key.OpenSubKey(subKeyName).GetValue("LastUsedTimeStop");
                                if (lastUsedTime != null) {
                                    var usedVal = (long)lastUsedTime;
                                    // Subkeys whose name contains Reactiv.Suite.App.exe are
                                    // skipped, so this app's own webcam use does not count. Unlike
                                    // the first pass, no check on the value count is made.
                                    if (!subKeyName.Contains("Reactiv.Suite.App.exe")
                                        && usedVal == 0) {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }

                // Reached when neither pass found an in-use entry, including when both keys are
                // absent.
                return false;
            }
        }
    }
}
