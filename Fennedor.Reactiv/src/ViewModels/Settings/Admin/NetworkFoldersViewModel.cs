/*
 * Keeps a list of the mapped network drives that the Windows-services facade reports. The list is
 * refreshed each time the page is activated and whenever that facade raises DriveChanged while the
 * page stays active. Activation also opens a window in which edits to the network projects root
 * folder are written to the user settings; deactivation unhooks the handler and closes that
 * window.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Concurrency;
using ReactiveUI;
using Splat;
using Fennedor.Services.WindowsServices;
using Fennedor.Helpers;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Reactiv.Models.UserManagement;

namespace Fennedor.Reactiv.ViewModels.Settings.Admin
{
    /// <summary>
    /// Settings page listing the network folders (mapped network drives) the Windows-services
    /// facade reports; the list follows its drive changes while the page is shown.
    /// </summary>
    public class NetworkFoldersViewModel : SettingsSelectionBase, IEnableLogger
    {
        public NetworkFoldersViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "NetworkFolders", "Folder", false)
        {
            this.WhenActivated((CompositeDisposable d) =>
            {
                // Refresh is scheduled on the main thread so the bound collection is only changed
                // there, whatever thread raises the event.
                EventHandler<Fennedor.Services.Events.DriveChangedEventArgs> changed =
                    (s, e) => RxApp.MainThreadScheduler.Schedule(() => Refresh());
                // If subscribing fails, the page still lists the drives once, just without
                // following later changes.
                try
                {
                    ServiceManager.Windows.DriveChanged += changed;
                    Disposable.Create(() => ServiceManager.Windows.DriveChanged -= changed).DisposeWith(d);
                }
                catch (Exception e)
                {
                    this.Log().Warn(e, "Drive changes cannot be followed");
                }
                Refresh();
                CanSaveNetworkPaths = true;
                Disposable.Create(() => CanSaveNetworkPaths = false).DisposeWith(d);
            });
        }

        public ObservableCollection<string> NetworkFolders { get; } = new ObservableCollection<string>();

        private bool canSaveNetworkPaths;
        private string networkProjectsRootFolder;

        /// <summary>While true, a changed network projects root folder is written to the user settings.</summary>
        public bool CanSaveNetworkPaths { get => canSaveNetworkPaths; set => this.RaiseAndSetIfChanged(ref canSaveNetworkPaths, value); }

        public string NetworkProjectsRootFolder
        {
            get => networkProjectsRootFolder;
            set
            {
                this.RaiseAndSetIfChanged(ref networkProjectsRootFolder, value);
                // While the page is not active, the value changes only here and is not stored.
                if (CanSaveNetworkPaths)
                    UserSettings.Instance.NetworkProjectsRootFolder = value;
            }
        }

        /// <summary>The network root folders the signed-in user's settings list.</summary>
        public ObservableCollectionEx<BaseFSModel> NetworkDirectories { get; } = new ObservableCollectionEx<BaseFSModel>();

        private void Refresh()
        {
            // Cleared before the try, so a null drive list or a failure leaves the list empty
            // rather than stale.
            NetworkFolders.Clear();
            try
            {
                var drives = ServiceManager.Windows.DriveList;
                if (drives == null)
                    return;
                // Only network drives, ordered by name: drives M and Z appear as M then Z,
                // whatever order the facade gives.
                foreach (var drive in drives.Where(x => x.DriveType == DriveType.Network).OrderBy(x => x.Name))
                {
                    NetworkFolders.Add(drive.Name);
                }
            }
            catch (Exception e)
            {
                this.Log().Warn(e, "Network folders could not be listed");
            }
        }
    }
}
