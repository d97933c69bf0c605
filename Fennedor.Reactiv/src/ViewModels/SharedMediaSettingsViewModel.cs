/*
 * View model for the shared-media settings page. It keeps an editable list of shared media folders
 * loaded from PlayerSettings and shows a section for the active user's network or cloud folders.
 * The constructor copies the saved folders into the collection. On activation, it watches
 * AppInfo.ActiveUser to update the folder title, the default path and whether network folders are
 * shown. Removing a folder enables the save flag, while assigning a new collection writes it back
 * to PlayerSettings. The subscription is released in Dispose.
 */
using ReactiveUI;
using Splat;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive.Disposables;
using Fennedor.Reactiv.Helpers;
using Fennedor.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.Media;
using Fennedor.Reactiv.Services.UserManagement;
using Fennedor.Services;
using Locator = Splat.Locator;
using StandardMessageBoxButton = Fennedor.Services.StandardMessageBoxButton;
using StandardMessageBoxImage = Fennedor.Services.StandardMessageBoxImage;
using StandardMessageBoxResult = Fennedor.Services.StandardMessageBoxResult;
using Fennedor.Services.WindowsServices;
using Fennedor.Reactiv.Models.FileIO;
using System.Windows.Controls;
using System.Linq;
using System;
using System.Reactive;
using System.Collections.Generic;
using System.Windows;
using System.IO.Compression;
using Fennedor.Services.WindowsServices.Helpers;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Windows.Threading;

namespace Fennedor.Reactiv.ViewModels
{
    public class SharedMediaSettingsViewModel : SettingsSelectionBase
    {
        bool disposed = false;
        public AppInfo AppInfo { get; } = AppInfo.Instance;
        public ADServices ADService { get; } = ADServices.Instance;

        readonly IStandardMessageBoxService dialogBox = Locator.Current.GetService<IStandardMessageBoxService>()!;
        readonly HelpDialogViewModel helpDialog = Locator.Current.GetService<HelpDialogViewModel>()!;

        /// <summary>
        /// Backing collection that LoadSettings and DeleteCustomDirectory modify in place, so those
        /// edits do not run the setter below.
        /// </summary>
        public ObservableCollection<BaseFSModel> _SharedMediaFolders = new();
        public ObservableCollection<BaseFSModel> SharedMediaFolders
        {
            get { return _SharedMediaFolders; }
            set
            {
                // The reference comparison must happen before RaiseAndSetIfChanged, because
                // afterward the field already equals value. Assigning the same instance neither
                // raises a change nor writes to PlayerSettings.
                bool changed = _SharedMediaFolders != value;
                this.RaiseAndSetIfChanged(ref _SharedMediaFolders, value);
                if (changed)
                {
                    PlayerSettings.SharedMediaFolders = value;
                }
            }
        }

        CompositeDisposable disposables = new();
        private bool _CanSaveFoldersCommand;
        public bool CanSaveFoldersCommand
        {
            get => _CanSaveFoldersCommand;
            set => this.RaiseAndSetIfChanged(ref _CanSaveFoldersCommand, value);
        }

        private string _ErrorMessageTitle;
        public string ErrorMessageTitle
        {
            get => _ErrorMessageTitle;
            set { this.RaiseAndSetIfChanged(ref _ErrorMessageTitle, value); }
        }

        private string _ErrorMessageDetails;
        public string ErrorMessageDetails
        {
            get => _ErrorMessageDetails;
            set { this.RaiseAndSetIfChanged(ref _ErrorMessageDetails, value); }
        }

        private bool _ShowMyNetworkFolders;
        public bool ShowMyNetworkFolders
        {
            get => _ShowMyNetworkFolders;
            set
            {
                this.RaiseAndSetIfChanged(ref _ShowMyNetworkFolders, value);
            }
        }

        private string _MyFoldersTitle;
        public string MyFoldersTitle
        {
            get => _MyFoldersTitle;
            set { this.RaiseAndSetIfChanged(ref _MyFoldersTitle, value); }
        }

        public string _DefaultFolderPath;
        public string DefaultFolderPath
        {
            get => _DefaultFolderPath;
            set { this.RaiseAndSetIfChanged(ref _DefaultFolderPath, value); }
        }

        #region Constructor
        public SharedMediaSettingsViewModel(PlayerSettings playerSettings) :
            base(playerSettings, "LibraryTab_SharedMedia", "FolderAccount", customIcon: false)
        {
            LoadSettings();

            this.WhenActivated(waDisposable =>
            {
                // The system settings scroll bar is set to Auto only when the IsIwbSku flag is
                // false.
                if (!AppInfo.IsIwbSku)
                    Locator.Current.GetService<SystemSettingsViewModel>().ScrollBarVisibility = ScrollBarVisibility.Auto;

                // This subscription goes into disposables rather than the activation scope, so it
                // stays active after deactivation until Dispose.
                this.AppInfo.WhenAnyValue(x => x.ActiveUser).Subscribe(activeUser =>
                {
                    // Network folders are shown only when IsIwbSku is false and the user has a
                    // non-empty DefaultRootDrive.
                    ShowMyNetworkFolders = !AppInfo.IsIwbSku && !string.IsNullOrEmpty(activeUser.DefaultRootDrive);
                    DefaultFolderPath = activeUser.DefaultRootDrive;

                    // A display name of "X" gives " (X)", which is appended to the title; a null
                    // name appends nothing.
                    string nameText = activeUser.Avatar.DisplayName == null ? string.Empty : " (" + activeUser.Avatar.DisplayName + ")";

                    // When IsIwbSku is false, the network title is always used whatever the user
                    // type. Otherwise a NetworkUser gets the network title, a CloudUser gets the
                    // cloud title, and any other user gets an empty title.
                    if (!AppInfo.IsIwbSku || AppInfo.ActiveUser is NetworkUser)
                    {
                        MyFoldersTitle = NonTranslatedStrings.MyNetworkFolders + nameText;
                    }
                    else if (AppInfo.ActiveUser is CloudUser)
                    {
                        MyFoldersTitle = NonTranslatedStrings.MyCloudFolders + nameText;
                    }
                    else
                    {
                        MyFoldersTitle = string.Empty;
                    }
                }).DisposeWith(disposables);

                Disposable.Create(() => { }).DisposeWith(waDisposable);
            });
        }
        #endregion Constructor

        /// <summary>
        /// Removes the folder only from the view model's collection and marks the list as savable.
        /// CanSaveFoldersCommand becomes true even if the model was not in the list.
        /// </summary>
        public void DeleteCustomDirectory(BaseFSModel model)
        {
            SharedMediaFolders.Remove(model);
            CanSaveFoldersCommand = true;
        }

        #region Settings

        /// <summary>
        /// Load saved settings from the playersettings service
        /// </summary>
        void LoadSettings()
        {
            // Refills the existing collection in place, so the SharedMediaFolders setter and its
            // write to PlayerSettings do not run during loading.
            SharedMediaFolders.Clear();
            SharedMediaFolders.AddRange(PlayerSettings.SharedMediaFolders);
        }
        #endregion Settings

        #region IDisposable

        /// <summary>
        /// Disposes the subscriptions at most once, skipping a null or already disposed container,
        /// then always calls the base Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (disposables is not null && !disposables.IsDisposed)
                    {
                        disposables.Dispose();
                    }

                    disposables = null!;
                }

                disposed = true;
            }

            base.Dispose(disposing);
        }
        #endregion IDisposable

    }
}
