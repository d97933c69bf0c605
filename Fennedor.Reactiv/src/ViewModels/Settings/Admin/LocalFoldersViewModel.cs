/*
 * Backs the admin settings page that lists the player's root folders, split into local drives,
 * online drives and custom folders. The roots live in PlayerSettings.LocalRootDirectories.
 * RefreshDriveListAsync reconciles them with the operating system's drive list on a background
 * task, at construction and on every DriveChanged event, then sorts each root into one of the
 * three observable collections by its FileSystemType. The custom folder commands edit entries in
 * place. Save checks them, merges them into the settings and persists. Reset writes back the path
 * and alias snapshot taken on activation or after the last successful save. The guest user's
 * FileSystemRoot.Items is reassigned to the settings roots after a refresh or reset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Helpers.IO;
using Fennedor.Services;
using Fennedor.Helpers;
using Fennedor.Services.WindowsServices;
using Directory = Fennedor.Helpers.IO.Directory;

namespace Fennedor.Reactiv.ViewModels.Settings.Admin
{
    /// <summary>
    /// The page is created with the resource key "System_FileSettings_PublicFolders" and the
    /// "Folder" icon. Every command it builds is added to the disposables collection, so it is
    /// released in Dispose.
    /// </summary>
    public class LocalFoldersViewModel : SettingsSelectionBase
    {
        #region Variables

        public AppInfo AppInfo { get; } = AppInfo.Instance;

        #region fields

        /// <summary>
        /// Re-entry guard for RefreshDriveListAsync. While it is true, a refresh call returns
        /// without doing any work. It is a plain bool, so two calls that start at the same moment
        /// can both pass the check.
        /// </summary>
        private bool updatingDriveList = false;

        private bool disposed;

        private CompositeDisposable disposables = new CompositeDisposable();

        private SemaphoreSlim refreshDrivesLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Held as a string so that EndsWith can trim drive names. On Windows it is "\", so "C:\"
        /// becomes "C:".
        /// </summary>
        private readonly string pathSeparator = $"{Path.DirectorySeparatorChar}";

        private readonly IStandardMessageBoxService dialogBox =
            Locator.Current.GetService<IStandardMessageBoxService>();

        private bool _CanSaveFoldersCommand;
        private bool _DriveListReady;

        /// <summary>
        /// Holds references to the same root objects that are in the settings, not copies. Edits to
        /// a root therefore change these entries too, which is why initialFolderValues keeps the
        /// values separately.
        /// </summary>
        private List<BaseFSModel> initialFolderList = new List<BaseFSModel>();

        /// <summary>
        /// The path and alias of each baseline root, in the same order. Edits change the roots in
        /// place, so Reset puts these back.
        /// </summary>
        private List<(string Path, string Alias)> initialFolderValues = new List<(string Path, string Alias)>();

        public ObservableCollection<BaseFSModel> _LocalDirectories = new ObservableCollection<BaseFSModel>();
        public ObservableCollection<BaseFSModel> _OnlineDirectories = new ObservableCollection<BaseFSModel>();
        public ObservableCollection<BaseFSModel> _CustomDirectories = new ObservableCollection<BaseFSModel>();
        /// <summary>
        /// Roots listed here are removed from PlayerSettings.LocalRootDirectories at the start of
        /// SaveCustomDirectories, and the list is then cleared.
        /// </summary>
        public ObservableCollection<BaseFSModel> _DeletedDirectories = new ObservableCollection<BaseFSModel>();
        private string _PresentationsRootFolder = string.Empty;

        #endregion fields

        public ObservableCollection<BaseFSModel> LocalDirectories
        {
            get => _LocalDirectories;
            set => this.RaiseAndSetIfChanged(ref _LocalDirectories, value);
        }

        public ObservableCollection<BaseFSModel> OnlineDirectories
        {
            get => _OnlineDirectories;
            set => this.RaiseAndSetIfChanged(ref _OnlineDirectories, value);
        }

        public ObservableCollection<BaseFSModel> CustomDirectories
        {
            get => _CustomDirectories;
            set => this.RaiseAndSetIfChanged(ref _CustomDirectories, value);
        }

        public ObservableCollection<BaseFSModel> DeletedDirectories
        {
            get => _DeletedDirectories;
            set => this.RaiseAndSetIfChanged(ref _DeletedDirectories, value);
        }

        public string PresentationsRootFolder
        {
            get { return _PresentationsRootFolder; }
            set { this.RaiseAndSetIfChanged(ref _PresentationsRootFolder, value); }
        }

        /// <summary>
        /// Serves as the can-execute signal for both the Save and Reset commands. Edits set it to
        /// true. A successful save, or the end of a refresh, sets it to false.
        /// </summary>
        public bool CanSaveFoldersCommand
        {
            get { return _CanSaveFoldersCommand; }
            set { this.RaiseAndSetIfChanged(ref _CanSaveFoldersCommand, value); }
        }

        /// <summary>
        /// Becomes true after a refresh has finished its full pass. It is never set back to false.
        /// </summary>
        public bool DriveListReady
        {
            get { return _DriveListReady; }
            set { this.RaiseAndSetIfChanged(ref _DriveListReady, value); }
        }

        #endregion Variables

        #region Prop

        public ReactiveCommand<Unit, Unit> AddCustomDirectory { get; private set; }

        public ReactiveCommand<BaseFSModel, Unit> EditCustomDirectory { get; private set; }

        public ReactiveCommand<Unit, Unit> ResetCustomDirectoriesCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> SaveCustomDirectoriesCommand { get; private set; }

        #endregion Prop

        #region Constructor

        public LocalFoldersViewModel(PlayerSettings playerSettings) :
            base(playerSettings, "System_FileSettings_PublicFolders", "Folder", false)
        {
            // Fills in a blank alias with the path, so a root at "D:\" with an empty alias is
            // shown as "D:\". The settings are saved only when at least one alias was filled in.
            var changed = false;
            foreach (var drive in PlayerSettings.LocalRootDirectories)
            {
                SetDriveImage(drive);
                if (string.IsNullOrWhiteSpace(drive.Alias))
                {
                    drive.Alias = drive.Path;
                    changed = true;
                }
            }
            if (changed)
            {
                playerSettings.Save();
            }

            // Starts the refresh without awaiting it, so the constructor returns at once. The same
            // refresh runs again on each drive change event below.
            _ = RefreshDriveListAsync();

            ServiceManager.Windows.DriveChanged += (sender, e) =>
            {
                _ = RefreshDriveListAsync();
            };

            AddCustomDirectory = ReactiveCommand
                .Create(() =>
                {
                    // Adds a custom folder with a new GUID as its ID and no path yet. Save rejects
                    // it until a path has been picked, because an empty path fails the existence
                    // check.
                    var model = new FolderFSModel()
                    {
                        ID = Guid.NewGuid().ToString(),
                        Parent = null,
                        FileSystemType = FileSystemTypeEnum.CustomDir,
                        HasReadPermission = true,
                        HasWritePermission = true,
                        CanCreateFolder = true,
                    };
                    CustomDirectories.Add(model);
                    CanSaveFoldersCommand = true;
                })
                .DisposeWith(disposables);

            EditCustomDirectory = ReactiveCommand
                .CreateFromTask(async (BaseFSModel model) =>
                {
                    // The active user is switched to the guest for the folder picker, so the
                    // picker browses the guest's roots. The previous user is put back after the
                    // picker closes, whether the dialog was confirmed or cancelled.
                    var currActiveUser = AppInfo.ActiveUser;
                    AppInfo.ActiveUser = AppInfo.Instance.SignedInUsers[UserTypeEnum.Guest];
                    AppInfo.CurrentRootDrives = Workspace.RootDrives;

                    var oldPath = model.Path;
                    // A folder that has no path yet opens the picker at the guest's
                    // DefaultRootDrive. If the picker is cancelled (it returns null), the old
                    // path, even an empty one, is put back.
                    model.Path = string.IsNullOrEmpty(model.Path) ? AppInfo.Instance.ActiveUser.DefaultRootDrive : model.Path;
                    var result = await FileExplorer.SelectFolderAsync(this, model, true);
                    if (result == null)
                    {
                        model.Path = oldPath;
                    }
                    else
                    {
                        AppInfo.Instance.ActiveUser.DefaultDir = result;

                        // Removing the model and inserting it again at the same index makes the
                        // ObservableCollection raise change notifications, so the view redraws the
                        // edited row. A model that is not in the list is appended instead.
                        var index = CustomDirectories.IndexOf(model);
                        if (index >= 0)
                        {
                            CustomDirectories.Remove(model);
                            CustomDirectories.Insert(index, model);
                        }
                        else
                        {
                            CustomDirectories.Add(model);
                        }

                        try
                        {
                            model.Path = result;
                            // The alias becomes the last folder name, so "C:\Shows\Spring" gives
                            // "Spring". A path that starts with "\\" (a UNC share) gets the
                            // network folder icon.
                            model.Alias = new DirectoryInfo(result).Name;
                            model.Icon = result.StartsWith(@"\\") ? "FolderNetwork" : "Folder";
                        }
                        catch (Exception)
                        {
                        }
                        CanSaveFoldersCommand = true;
                    }
                    AppInfo.ActiveUser = currActiveUser;
                    AppInfo.CurrentRootDrives = Workspace.RootDrives;

                    CanSaveFoldersCommand = true;
                }).DisposeWith(disposables);

            // Runs only while CanSaveFoldersCommand is true. The settings window is made
            // non-closable while the confirmation dialog is open. Save is disabled again only when
            // SaveCustomDirectories reports success.
            SaveCustomDirectoriesCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                if (await SaveCustomDirectories())
                {
                    var svm = Locator.Current.GetService<SettingsViewModel>();
                    svm.SetWindowClosable(false);
                    await dialogBox.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("SettingsHaveBeenApplied"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Information);
                    svm.SetWindowClosable(true);
                    CanSaveFoldersCommand = false;
                }
            },
                                                                         this.WhenAnyValue(x => x.CanSaveFoldersCommand))
                .DisposeWith(disposables);

            // Runs on the UI thread. The snapshot values are written back by index, which relies
            // on initialFolderValues having been built from initialFolderList in the same order.
            // The custom list is then rebuilt from the restored roots. The guest roots and the
            // settings roots are both replaced by one new collection, and a refresh then
            // reconciles that collection with the current drives.
            ResetCustomDirectoriesCommand = ReactiveCommand
                .CreateFromTask(() => UIThreadHelper.RunAsync(async () =>
                {
                    CanSaveFoldersCommand = false;

                    for (var i = 0; i < initialFolderList.Count; i++)
                    {
                        initialFolderList[i].Path = initialFolderValues[i].Path;
                        initialFolderList[i].Alias = initialFolderValues[i].Alias;
                    }

                    CustomDirectories.Clear();
                    CustomDirectories.AddRange(GetCustomFolders(initialFolderList, FileSystemTypeEnum.CustomDir));

                    var newInitialList = new ObservableCollection<BaseFSModel>(initialFolderList);
                    AppInfo.Instance.SignedInUsers[UserTypeEnum.Guest].FileSystemRoot.Items = newInitialList;
                    PlayerSettings.LocalRootDirectories = newInitialList;

                    await RefreshDriveListAsync();
                }), this.WhenAnyValue(x => x.CanSaveFoldersCommand))
                .DisposeWith(disposables);

            // On each activation, the current roots and their path and alias values are taken as
            // the baseline that Reset returns to.
            this.WhenActivated(waDisposable =>
            {
                initialFolderList.Clear();
                initialFolderList.AddRange(PlayerSettings.LocalRootDirectories);
                initialFolderValues = initialFolderList.Select(d => (d.Path, d.Alias)).ToList();
                Disposable.Create(() =>
                {
                })
                          .DisposeWith(waDisposable);
            });
        }

        /// <summary>
        /// Windows API that maps a local device name such as "Z:" to the remote name of the network
        /// resource connected to it. It returns 0 on success and writes the name into the buffer.
        /// length passes the buffer size in characters and is a ref parameter.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetGetConnection(
            [MarshalAs(UnmanagedType.LPWStr)] string localName,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder remoteName,
            ref int length);

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Removes the folder from the custom list and from the guest's root items, but leaves
        /// PlayerSettings.LocalRootDirectories untouched. Setting updatingDriveList makes later
        /// refresh calls skip their work while the flag stays true.
        /// </summary>
        public void DeleteCustomDirectory(BaseFSModel model)
        {
            CustomDirectories.Remove(model);
            AppInfo.SignedInUsers[UserTypeEnum.Guest].FileSystemRoot.Items.Remove(model);

            updatingDriveList = true;
            CanSaveFoldersCommand = true;
        }

        /// <summary>
        /// Keeps only the roots of the given type and sets each kept root's text icon from its
        /// path. Entries that are already present, as judged by the model's equality, are skipped.
        /// The result is sorted with the model's default ordering.
        /// </summary>
        private List<BaseFSModel> GetCustomFolders(IEnumerable<BaseFSModel> baseList,
                                                   FileSystemTypeEnum folderType = FileSystemTypeEnum.CustomDir)
        {
            List<BaseFSModel> result = new List<BaseFSModel>();
            foreach (var drive in baseList)
            {
                if (drive.FileSystemType == folderType)
                {
                    drive.Icon = drive.Path.StartsWith(@"\\") ? "FolderNetwork" : "Folder";

                    if (!result.Contains(drive))
                    {
                        result.Add(drive);
                    }
                }
            }

            result.Sort();

            return result;
        }

        /// <summary>
        /// Runs on the thread pool and touches the collections only through UI thread dispatches.
        /// It works in passes: it drops dead roots, adds newly seen drives, checks permissions and
        /// check-in once per root, sorts every root into its list, and finally hands the roots to
        /// the guest user.
        /// </summary>
        private Task RefreshDriveListAsync()
        {
            return Task.Run(async () =>
            {
                if (!updatingDriveList)
                {
                    updatingDriveList = true;
                    var driveListChanged = false;
                    var deletedRoots = new List<BaseFSModel>();
                    foreach (var drive in PlayerSettings.LocalRootDirectories)
                    {
                        // A root is dropped if its path is blank, if it is a bare drive such as
                        // "C:" with no trailing separator, or if the directory no longer exists.
                        // Dropped roots are removed from all three lists and from the settings.
                        if (string.IsNullOrWhiteSpace(drive.Path) ||
                            drive.Path.EndsWith(":") ||
                            !Directory.Exists(drive.Path))
                        {
                            driveListChanged = true;
                            deletedRoots.Add(drive);
                        }
                    }

                    await UIThreadHelper.RunAsyncEx(() =>
                    {
                        foreach (var delRoot in deletedRoots)
                        {
                            LocalDirectories.Remove(delRoot);
                            OnlineDirectories.Remove(delRoot);
                            CustomDirectories.Remove(delRoot);
                            PlayerSettings.LocalRootDirectories.Remove(delRoot);
                        }
                    });


                    foreach (var drive in ServiceManager.Windows.DriveList)
                    {
                        // Looks up an existing root by the drive's name, such as "E:\". If none is
                        // found, a new DriveFSModel is created for the drive.
                        var result = PlayerSettings.LocalRootDirectories.Find(drive.Name);

                        if (result == null)
                        {
                            driveListChanged = true;

                            var alias = GetVolumnAlias(drive);

                            // A root with the same ID may have been dropped in the first pass of
                            // this refresh. In that case the new entry keeps that root's
                            // DisplayToUser choice. Otherwise the drive is shown unless it is
                            // removable. IDs are compared without regard to case.
                            var deletedRoot = deletedRoots.FirstOrDefault(x => x.ID.Equals(drive.Name,
                                                                                            StringComparison.OrdinalIgnoreCase));
                            var newDrive = new DriveFSModel()
                            {
                                ID = drive.Name,
                                Icon = drive.Name.StartsWith(@"\\") ? "FolderNetwork" : "Folder",
                                Parent = null,
                                Path = drive.RootDirectory.FullName,
                                DisplayToUser = deletedRoot?.DisplayToUser ?? drive.DriveType != DriveType.Removable,
                                FileSystemType = GetDriveType(drive),
                                Alias = alias,
                                OriginalAlias = alias,
                            };

                           

                            await UIThreadHelper.RunAsync(() => PlayerSettings.LocalRootDirectories.Add(newDrive));
                        }
                        else if (!result.AliasEdited)
                        {
                            result.Alias = GetVolumnAlias(drive);
                            result.OriginalAlias = result.Alias;
                        }
                    }

                    foreach (var drive in PlayerSettings.LocalRootDirectories)
                    {
                        // A null HasReadPermission means the permissions have not been checked
                        // yet, so each root is probed only once. Write permission is taken to mean
                        // read access and folder creation too, which skips the extra probes for
                        // writable roots.
                        if (!drive.HasReadPermission.HasValue)
                        {
                            var hasWritePermission = Directory.HasWritePermission(drive.Path);
                            var hasReadPermisson = hasWritePermission || Directory.HasReadPermission(drive.Path);

                            drive.HasWritePermission = hasWritePermission;
                            drive.HasReadPermission = hasReadPermisson;
                            drive.CanCreateFolder = hasWritePermission || Directory.CanCreateFolder(drive.Path);
                        }

                        // SharePoint WebDAV drive
                        if (!drive.RequiresCheckIn.HasValue)
                        {
                            var driveinfo = ServiceManager.Windows.DriveList.Find(drive);
                            if (driveinfo != null)
                            {
                                if (driveinfo.DriveType == DriveType.Network)
                                {
                                    drive.RequiresCheckIn = await Office.RequiresSharePointCheckinAsync(drive.Path);
                                }
                                else
                                {
                                    drive.RequiresCheckIn = false;
                                }
                            }
                        }
                    }

                    await UIThreadHelper.RunAsyncEx(() =>
                    {
                        foreach (var drive in PlayerSettings.LocalRootDirectories)
                        {
                            // Only LocalDir, LocalUserWebDrive and CustomDir roots are placed in a
                            // list. Other types, such as Removable from GetDriveType, stay in the
                            // settings but appear in none of the three lists.
                            switch (drive.FileSystemType)
                            {
                                case FileSystemTypeEnum.LocalDir:
                                    drive.IconImage = new BitmapImage(new Uri("pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/FileFolders/Devices-drive-harddisk-icon.png"));
                                    drive.Icon = "Folder";
                                    if (!LocalDirectories.Contains(drive))
                                    {
                                        LocalDirectories.Add(drive);
                                    }
                                    break;

                                case FileSystemTypeEnum.LocalUserWebDrive:
                                    drive.Icon = "";
                                    if (!OnlineDirectories.Contains(drive))
                                    {
                                        OnlineDirectories.Add(drive);
                                    }
                                    break;

                                case FileSystemTypeEnum.CustomDir:
                                    drive.Icon = drive.Path.StartsWith(@"\\") ? "FolderNetwork" : "Folder";
                                    if (!CustomDirectories.Contains(drive))
                                    {
                                        CustomDirectories.Add(drive);
                                    }
                                    break;
                            }
                        }

                        // Sorting and saving happen only when a root was added or dropped.
                        // Permission and alias updates on their own are not saved here.
                        if (driveListChanged)
                        {
                            LocalDirectories.Sort();
                            OnlineDirectories.Sort();
                            CustomDirectories.Sort();
                            PlayerSettings.LocalRootDirectories.Sort();

                            PlayerSettings.Save();
                        }
                    });

                    // Clearing the flag lets the next drive change event start another refresh.
                    // Save is disabled because the visible lists now match the settings.
                    updatingDriveList = false;
                    CanSaveFoldersCommand = false;
                    DriveListReady = true;

                    await UIThreadHelper.RunAsyncEx(() =>
                    {
                        // The guest's root items are pointed at the settings collection itself, so
                        // later changes to LocalRootDirectories show up for the guest as well.
                        AppInfo.SignedInUsers[UserTypeEnum.Guest].FileSystemRoot.Items = PlayerSettings.LocalRootDirectories;
                    });
                }
            });
        }

        private string GetVolumnAlias(DriveInfo drive)
        {
            // The trailing separator is trimmed because the API expects a device name such as "Z:"
            // rather than "Z:\".
            var driveName = drive.Name;
            if (drive.Name.EndsWith(pathSeparator))
            {
                driveName = drive.Name.Substring(0, drive.Name.Length - 1);
            }

            try
            {
                // The buffer holds 512 characters, and its capacity is passed as the length the
                // API may fill.
                StringBuilder lpRemoteName = new StringBuilder(512);
                int capacity = lpRemoteName.Capacity;
                int error = WNetGetConnection(driveName, lpRemoteName, ref capacity);
                if (error == 0)
                {
                    // For a mapped drive whose label is blank or equals "Data", the alias is the
                    // last segment of the remote name. For example, "\\server\share\" is trimmed
                    // to "\\server\share", and the alias becomes "share".
                    if (string.IsNullOrWhiteSpace(drive.VolumeLabel) || drive.VolumeLabel.Equals("Data"))
                    {
                        var result = lpRemoteName.ToString();
                        if (result.EndsWith(pathSeparator))
                        {
                            result = result.Substring(0, result.Length - 1);
                        }
                        var index = result.LastIndexOf(Path.DirectorySeparatorChar);
                        return result.Substring(index + 1);
                    }

                    return drive.VolumeLabel;
                }

                // If the drive is not a mapped network connection (a non-zero result), the volume
                // label is used, falling back to the drive name such as "E:\".
                if (string.IsNullOrWhiteSpace(drive.VolumeLabel))
                {
                    return drive.Name;
                }

                return drive.VolumeLabel;
            }
            catch (DriveNotFoundException)
            {
                // Any failure, including a missing drive, yields the trimmed drive name, such as
                // "E:".
                return driveName;
            }
            catch
            {
                return driveName;
            }
        }

        /// <summary>
        /// Returns false, without saving, at the first custom folder whose path does not exist or
        /// whose alias is empty. A message is shown in that case. Roots listed in
        /// DeletedDirectories have already been removed from the settings in memory by then.
        /// </summary>
        private async Task<bool> SaveCustomDirectories()
        {
            foreach (var dir in DeletedDirectories)
            {
                var index = PlayerSettings.LocalRootDirectories.IndexOf(dir);
                if (index != -1)
                {
                    PlayerSettings.LocalRootDirectories.RemoveAt(index);
                }
            }
            DeletedDirectories.Clear();

            foreach (var dir in CustomDirectories)
            {
                if (!System.IO.Directory.Exists(dir.Path))
                {
                    var svm = Locator.Current.GetService<SettingsViewModel>();
                    svm.SetWindowClosable(false);
                    await dialogBox.ShowMessageBoxAsync(string.Format(LocalizationProviderHelper.GetLocalizedValue<string>("InvalidPath"), dir.Path));
                    svm.SetWindowClosable(true);
                    return false;
                }

                if (string.IsNullOrEmpty(dir.Alias))
                {
                    var svm = Locator.Current.GetService<SettingsViewModel>();
                    svm.SetWindowClosable(false);
                    await dialogBox.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("AliasInvalid"));
                    svm.SetWindowClosable(true);
                    return false;
                }
            }

            // A new folder is appended to the settings. An existing one is found by the model's
            // equality, and its fields are copied onto the entry held in the settings.
            foreach (var dir in CustomDirectories)
            {
                dir.IconImage = Directory.GetSystemIcon(dir.Path);
                var index = PlayerSettings.LocalRootDirectories.IndexOf(dir);

                if (index == -1)
                {
                    PlayerSettings.LocalRootDirectories.Add(dir);
                }
                else
                {
                    var oldDir = PlayerSettings.LocalRootDirectories[index];
                    oldDir.Path = dir.Path;
                    oldDir.IconImage = dir.IconImage;
                    oldDir.Icon = dir.Path.StartsWith(@"\\") ? "FolderNetwork" : "Folder";
                    oldDir.Alias = dir.Alias;
                    oldDir.FileSystemType = dir.FileSystemType;
                    oldDir.DisplayToUser = dir.DisplayToUser;
                }
            }

            // After a successful merge, the baseline for Reset is taken again from the saved
            // roots, and then the settings are written.
            initialFolderList.Clear();
            initialFolderList.AddRange(PlayerSettings.LocalRootDirectories);
            initialFolderValues = initialFolderList.Select(d => (d.Path, d.Alias)).ToList();
            PlayerSettings.Save();
            return true;
        }

        /// <summary>
        /// Only removable drives map to Removable. Every other drive type, including network and CD
        /// drives, maps to LocalDir, so it is shown in LocalDirectories.
        /// </summary>
        private FileSystemTypeEnum GetDriveType(DriveInfo drive)
        {
            switch (drive.DriveType)
            {
                case DriveType.NoRootDirectory: return FileSystemTypeEnum.LocalDir;
                case DriveType.CDRom: return FileSystemTypeEnum.LocalDir;
                case DriveType.Unknown: return FileSystemTypeEnum.LocalDir;
                case DriveType.Network: return FileSystemTypeEnum.LocalDir;
                case DriveType.Fixed: return FileSystemTypeEnum.LocalDir;
                case DriveType.Ram: return FileSystemTypeEnum.LocalDir;
                case DriveType.Removable: return FileSystemTypeEnum.Removable;
                default: return FileSystemTypeEnum.LocalDir;
            }
        }

        /// <summary>
        /// Cloud folders get a text icon, chosen by whether the path is a UNC path. Every other
        /// root type gets the hard disk bitmap.
        /// </summary>
        private void SetDriveImage(BaseFSModel drive)
        {
            switch (drive.FileSystemType)
            {
                case FileSystemTypeEnum.CloudDir:
                    drive.Icon = drive.Path.StartsWith(@"\\") ? "FolderNetwork" : "Folder";
                    break;

                default:
                    drive.IconImage = new BitmapImage(new System.Uri("pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/FileFolders/Devices-drive-harddisk-icon.png"));
                    break;
            }
        }

        #endregion Methods

        /// <summary>
        /// The command subscriptions are disposed only once, guarded by the disposed flag. The base
        /// class is still called on every Dispose call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (disposables != null && !disposables.IsDisposed)
                    {
                        disposables.Dispose();
                    }
                    disposables = null;
                }

                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
