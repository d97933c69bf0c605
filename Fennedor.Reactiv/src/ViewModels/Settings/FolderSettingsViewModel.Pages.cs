/*
 * Fills the folder settings menu with the local, OneDrive and network folder pages, each resolved
 * from the service locator, in that order.
 */
using Splat;
using Fennedor.Reactiv.ViewModels.Settings.Admin;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The folder pages, in menu order.
    /// </summary>
    public partial class FolderSettingsViewModel
    {
        partial void AddPages()
        {
            AddView(Locator.Current.GetService<LocalFoldersViewModel>());
            AddView(Locator.Current.GetService<OneDriveFoldersViewModel>());
            AddView(Locator.Current.GetService<NetworkFoldersViewModel>());
        }
    }
}
