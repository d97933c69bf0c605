/*
 * Checks lists of folder entries, each with a path and an alias, before they are accepted, in
 * network, local and cloud variants. Each check walks the list in order and stops at the first bad
 * entry: it makes the settings window non-closable, awaits an error or warning message box, makes
 * the window closable again and returns false. True means every entry passed. The network and
 * local checks also rewrite an entry's Path in place, swapping a mapped drive letter for its share
 * path found through a WMI lookup in the nested resolver. The view model and message box service
 * are taken from the Splat locator once, when the type is initialized.
 */
using Ookii.Dialogs.Wpf;
using Splat;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using Fennedor.Helpers;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Services;
using Fennedor.Reactiv.Resources;
using Directory = Fennedor.Helpers.IO.Directory;
using File = Fennedor.Helpers.IO.File;
using Fennedor.Helpers.IO;

namespace Fennedor.Reactiv.Services.FileIO
{
    public class FileSystemTools
    {
        /// <summary>
        /// Resolved only once, so both services must be registered in the locator before any member
        /// of this class is first used.
        /// </summary>
        static SettingsViewModel svm = Locator.Current.GetService<SettingsViewModel>();
        static IStandardMessageBoxService dialogBox = Locator.Current.GetService<IStandardMessageBoxService>();
        /// <summary>
        /// Checks run in this order per entry: blank path, read permission (only when
        /// ensureFoldersExist), conversion of a non-UNC path to UNC, alias, then existence (only
        /// when ensureFoldersExist). The permission check therefore sees the path as typed, before
        /// any rewrite.
        /// </summary>
        public static async Task<bool> EnsureNetworkPathsAsync(IEnumerable<BaseFSModel> list, bool ensureFoldersExist = false)
        {
            foreach (var item in list)
            {
                if (string.IsNullOrWhiteSpace(item.Path))
                {
                    // Closing stays disabled only while the message box is awaited, and is
                    // re-enabled before returning.
                    svm.SetWindowClosable(false);
                    await dialogBox.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("PathCantBeEmpty"),
                        StandardMessageBoxButton.OK, StandardMessageBoxImage.Error);
                    svm.SetWindowClosable(true);
                    return false;
                }

                if (ensureFoldersExist && !Directory.HasReadPermission(item.Path))
                {
                    SettingsViewModel svm = Locator.Current.GetService<SettingsViewModel>();
                    svm.SetWindowClosable(false);
                    await dialogBox.ShowMessageBoxAsync(string.Format(NonTranslatedStrings.NoReadPermission, item.Path),
                        StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning);
                    svm.SetWindowClosable(true);
                    return false;
                }

                // A path that is not already UNC must sit on a mapped network drive. A drive with
                // no provider name, or one that fails the lookup, resolves to null and the entry
                // is rejected.
                if (!item.Path.StartsWith(@"\\")) //it is not UNC and probably local
                {
                    //check local to unc and replace
                    string uncPath = MappedDriveResolver.ResolveToUNC(item.Path);
                    if (uncPath == null) //invalid path
                    {
                        svm.SetWindowClosable(false);
                        await dialogBox.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("InvalidNetworkDirectory"),
                        AppInfo.Instance.AppTitle, StandardMessageBoxButton.OK, StandardMessageBoxImage.Error);
                        svm.SetWindowClosable(true);
                        return false;
                    }
                    else
                        item.Path = uncPath;
                }


                if (string.IsNullOrEmpty(item.Alias))
                {
                    svm.SetWindowClosable(false);
                    await dialogBox.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("AliasInvalid"),
                    StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning);
                    svm.SetWindowClosable(true);
                    return false;
                }

                // This runs after the rewrite above, so existence is tested on the UNC form of the
                // path.
                if (ensureFoldersExist && !Directory.Exists(item.Path))
                {
                    svm.SetWindowClosable(false);
                    await dialogBox.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("InvalidNetworkDirectory"), AppInfo.Instance.AppTitle,
                        StandardMessageBoxButton.OK, StandardMessageBoxImage.Error);
                    svm.SetWindowClosable(true);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// For local entries, existence, alias and read permission are checked first. The UNC
        /// rewrite comes last and is optional.
        /// </summary>
        public static async Task<bool> VerifyLocalPathsAsync(IEnumerable<BaseFSModel> list)
        {
            foreach (var item in list)
            {
                if (!Directory.Exists(item.Path))
                {
                    SettingsViewModel svm = Locator.Current.GetService<SettingsViewModel>();
                    svm.SetWindowClosable(false);
                    await dialogBox.ShowMessageBoxAsync(string.Format(LocalizationProviderHelper.GetLocalizedValue<string>("InvalidPath"), item.Path),
                    StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning);
                    svm.SetWindowClosable(true);
                    return false;
                }
                if (string.IsNullOrEmpty(item.Alias))
                {
                    SettingsViewModel svm = Locator.Current.GetService<SettingsViewModel>();
                    svm.SetWindowClosable(false);
                    await dialogBox.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("AliasInvalid"),
                    StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning);
                    svm.SetWindowClosable(true);
                    return false;
                }
                if (!Directory.HasReadPermission(item.Path))
                {
                    SettingsViewModel svm = Locator.Current.GetService<SettingsViewModel>();
                    svm.SetWindowClosable(false);
                    await dialogBox.ShowMessageBoxAsync(string.Format(NonTranslatedStrings.NoReadPermission, item.Path),
                        StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning);
                    svm.SetWindowClosable(true);
                    return false;
                }

                // Unlike the network check, a null result here is not an error. A plain local
                // drive keeps its path, and only a mapped drive is rewritten to its share.
                string uncPath;
                //Check for mapped drives to UNC
                if ((uncPath = MappedDriveResolver.ResolveToUNC(item.Path)) != null)
                {
                    item.Path = uncPath;
                }
            }
            return true;
        }
        /// <summary>
        /// Cloud entries are only checked for a valid path and a non-empty alias. Their paths are
        /// never rewritten.
        /// </summary>
        public static async Task<bool> VerifyCloudPathsAsync(IEnumerable<BaseFSModel> list)
        {
            foreach (var item in list)
            {
                if (!Workspace.IsValidPath(item.Path, true))
                {
                    SettingsViewModel svm = Locator.Current.GetService<SettingsViewModel>();
                    svm.SetWindowClosable(false);
                    await dialogBox.ShowMessageBoxAsync(string.Format(LocalizationProviderHelper.GetLocalizedValue<string>("InvalidPath"), item.Path),
                    StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning);
                    svm.SetWindowClosable(true);
                    return false;
                }

                if (string.IsNullOrEmpty(item.Alias))
                {
                    SettingsViewModel svm = Locator.Current.GetService<SettingsViewModel>();
                    svm.SetWindowClosable(false);
                    await dialogBox.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("AliasInvalid"),
                    StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning);
                    svm.SetWindowClosable(true);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the share form of a path on a mapped drive. Otherwise it returns the input
        /// unchanged, including when the lookup fails.
        /// </summary>
        public static string ConvertToUNC(string path)
        {
            string uncPath;//Check for mapped drives to UNC
            if ((uncPath = MappedDriveResolver.ResolveToUNC(path)) != null)
            {
                return uncPath;
            }
            return path;
        }

        static class MappedDriveResolver
        {
            /// <summary>
            /// Example: for Z:\data\x, the drive letter is Z:, the lookup gives \\server\share, and
            /// the result is \\server\share\data\x. Null or whitespace from the lookup makes the
            /// whole result null.
            /// </summary>
            public static string ResolveToUNC(string path)
            {
                string driveLetter = GetDriveLetter(path);
                string dir = ResolveToRootUNC(driveLetter);
                if (string.IsNullOrWhiteSpace(dir))//Invalid Drive
                {
                    return null;
                }
                return path.Replace(driveLetter, dir);
            }

            /// <summary>
            /// Reads the ProviderName of the Win32_LogicalDisk instance for a key such as Z:.
            /// Convert.ToString turns a missing provider into an empty string, and any exception
            /// during the lookup returns null. Callers treat both the same way.
            /// </summary>
            public static string ResolveToRootUNC(string driveletter)
            {
                using (ManagementObject mo = new ManagementObject())
                {
                    try
                    {
                        mo.Path = new ManagementPath(
                            "Win32_LogicalDisk='" + driveletter + "'");
                        return Convert.ToString(mo["ProviderName"]);
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            /// <summary>
            /// GetDirectoryRoot gives Z:\ for Z:\data\x, and removing the separator leaves Z:,
            /// which is the form the WMI key expects.
            /// </summary>
            public static string GetDriveLetter(string path)
            {
                return System.IO.Directory.GetDirectoryRoot(path).Replace(Path.DirectorySeparatorChar.ToString(), string.Empty);
            }
        }
    }
}
