using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Fennedor.Services.Tools.Internal.Common
{
    /// <summary>
    /// Reads and writes HKLM settings across the 32- and 64-bit registry views. Callers need rights
    /// to create and write keys under HKLM.
    /// </summary>
    internal class RegestryServiceTools
    {
        public const string DefaultRootPath = @"Software\Fennedor\Reactiv\Services";
        public const string FirewallRulesPath = @"Software\Fennedor\Reactiv\FirewallRules";
        /// <summary>
        /// Order sets which view wins when both hold a value: the process's own view is read first,
        /// and the other view is the fallback.
        /// </summary>
        private static RegistryView[] GetReadViews()
        {
            if (!Environment.Is64BitOperatingSystem)
            {
                //definetly cant be 64bit
                return new RegistryView[] { RegistryView.Registry32 };
            }
            else if (!Environment.Is64BitProcess)
            {
                //currently a 32bit application on a 64bit OS
                return new RegistryView[] {RegistryView.Registry32, RegistryView.Registry64};
            }
            //currently a 64bit application
            return new RegistryView[] {RegistryView.Registry64, RegistryView.Registry32 };
        }

        /// <summary>
        /// On a 64-bit OS, every write goes to both views, so 32- and 64-bit readers see the same
        /// value.
        /// </summary>
        private static RegistryView[] GetWriteViews()
        {
            if(!Environment.Is64BitOperatingSystem)
            {
                //definetly cant be 64bit
                return new RegistryView[] { RegistryView.Registry32 };
            }
            return new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 };
        }

        private static RegistryKey OpenKey(RegistryView view, string root)
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).CreateSubKey(root);
        }

        /// <summary>
        /// Deletes a value by name directly under the HKLM root, not under DefaultRootPath. A
        /// missing value is ignored.
        /// </summary>
        public static void DeleteSetting(string pathToDelete)
        {
            Registry.LocalMachine.DeleteValue(pathToDelete, false);
        }

        public static List<string> GetKeys(string root = DefaultRootPath)
        {
            List<string> valueNames = new List<string>();
            foreach (var view in GetReadViews())
            {
                using (var regKey = OpenKey(view, root))
                {
                    valueNames.AddRange(regKey.GetValueNames());
                }
            }

            return valueNames.Distinct().ToList();
        }

        /// <summary>
        /// The cast throws InvalidCastException if the stored value is not a DWORD. When no view
        /// has the value, the default is stored in every write view and returned.
        /// </summary>
        public static int GetValue(string name, int defaultValue, string root = DefaultRootPath)
        {
            foreach (var view in GetReadViews())
            {
                using (var regKey = OpenKey(view, root))
                {
                    object storedValue = regKey.GetValue(name);
                    if (storedValue != null)
                        return (int)storedValue;
                }
            }

            SetValue(name, defaultValue, root);
            return defaultValue;
        }

        public static void SetValue(string name, int value, string root = DefaultRootPath)
        {
            foreach (var view in GetWriteViews())
            {
                using (var regKey = OpenKey(view, root))
                {
                    regKey.SetValue(name, value, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// Any DWORD other than 1 reads as false. A non-DWORD value throws on the cast.
        /// </summary>
        public static bool GetValue(string name, bool defaultValue, string root = DefaultRootPath)
        {
            foreach (var view in GetReadViews())
            {
                using (var regKey = OpenKey(view, root))
                {
                    object storedValue = regKey.GetValue(name);
                    if (storedValue != null)
                        return (int)storedValue == 1;
                }
            }

            SetValue(name, defaultValue, root);
            return defaultValue;
        }

        public static void SetValue(string name, bool value, string root = DefaultRootPath)
        {
            foreach (var view in GetWriteViews())
            {
                using (var regKey = OpenKey(view, root))
                {
                    regKey.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// A value of a kind other than string reads as missing, so it is overwritten with the
        /// default.
        /// </summary>
        public static string GetValue(string name, string defaultValue, string root = DefaultRootPath)
        {
            foreach (var view in GetReadViews())
            {
                using (var regKey = OpenKey(view, root))
                {
                    string storedValue = regKey.GetValue(name) as string;
                    if (storedValue != null)
                        return storedValue;
                }
            }
            SetValue(name, defaultValue, root);
            return defaultValue;
        }

        /// <summary>
        /// Null is stored as an empty string.
        /// </summary>
        public static void SetValue(string name, string value, string root = DefaultRootPath)
        {
            foreach (var view in GetWriteViews())
            {
                using (var regKey = OpenKey(view, root))
                {
                    regKey.SetValue(name, (value ?? string.Empty), RegistryValueKind.String);
                }
            }
        }
    }
}
