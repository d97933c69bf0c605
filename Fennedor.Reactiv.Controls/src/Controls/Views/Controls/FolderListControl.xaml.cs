/*
 * Lets the user edit a list of folder shortcuts as a working copy and then write that list back to
 * either the shared settings or the active user's settings. The constructor sets up reactive
 * subscriptions. Later changes to FolderType or to the current presentation reload the copy
 * through ResetFolder, and the header properties drive the title text and the icon. Buttons and
 * text boxes change the items in FolderList and turn on Save and Reset. ProcessPath and the shared
 * branch of SaveLogic switch AppInfo's active user to the guest user while they work, then switch
 * back.
 */
namespace Fennedor.Reactiv.Controls.Views.Controls
{
	using ReactiveUI;
	using Splat;
	using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Reactive;
	using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Reactive.Threading.Tasks;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using Fennedor.Controls;
    using Fennedor.Helpers;
    using Fennedor.Reactiv.Enums;
    using Fennedor.Reactiv.Events;
    using Fennedor.Reactiv.Helpers;
    using Fennedor.Reactiv.Models;
    using Fennedor.Reactiv.Models.FileIO;
    using Fennedor.Reactiv.Models.UserManagement;
    using Fennedor.Reactiv.Services.FileIO;
	using Fennedor.Services;
	using LocalizationProviderHelper = Fennedor.Helpers.LocalizationProviderHelper;
    using Workspace = Fennedor.Helpers.IO.Workspace;

    /// <summary>
    /// Interaction logic for FolderListControl.xaml
    /// </summary>
    public partial class FolderListControl : UserControl, IDisposable
    {
		/// <summary>
		/// Set once by Dispose(bool), so later dispose calls do nothing.
		/// </summary>
		private bool disposed = false;

		/// <summary>
		/// The settings and the message box service are resolved from Splat's locator when the
		/// control is constructed. Shared folders are read from these settings and saved back to
		/// them.
		/// </summary>
		private readonly PlayerSettings settings = Splat.Locator.Current.GetService<PlayerSettings>();
        private readonly IStandardMessageBoxService dialogBox = Splat.Locator.Current.GetService<IStandardMessageBoxService>();
        /// <summary>
        /// Gets a new GUID string on each add click, and the new folder uses it as its ID.
        /// </summary>
        private string lastAddedFolderModel = string.Empty;

		/// <summary>
		/// Holds every subscription made in the constructor, so that Dispose can release them all
		/// together.
		/// </summary>
		private CompositeDisposable disposables = new CompositeDisposable();

        #region Dependency properties
        public static readonly DependencyProperty HeaderIconProperty = DependencyProperty.Register("HeaderIcon", typeof(string), typeof(FolderListControl));
        public static readonly DependencyProperty HeaderTitleProperty = DependencyProperty.Register("HeaderTitle", typeof(string), typeof(FolderListControl));
        /// <summary>
        /// FolderType picks the store to use: "Shared", "Private", "NetworkUser" or "CloudUser".
        /// Any other value leaves the list unchanged on reset and skips storing on save.
        /// </summary>
        public static readonly DependencyProperty FolderTypeProperty = DependencyProperty.Register("FolderType", typeof(string), typeof(FolderListControl));
        /// <summary>
        /// AdminMode is passed to the folder picker. UseLocalFolders makes ProcessPath resolve
        /// paths as the guest user.
        /// </summary>
        public static readonly DependencyProperty AdminModeProperty = DependencyProperty.Register("AdminMode", typeof(bool), typeof(FolderListControl));
        public static readonly DependencyProperty UseLocalFoldersProperty = DependencyProperty.Register("UseLocalFolders", typeof(bool), typeof(FolderListControl));
        public static readonly DependencyProperty DefaultPathProperty = DependencyProperty.Register("DefaultPath", typeof(string), typeof(FolderListControl));
        #endregion Dependency properties

        // Folder list control ViewModel
        public ReactiveObject ViewModel { get; set; }

        #region Public properties
        public string HeaderIcon
        {
            get { return (string)GetValue(HeaderIconProperty); }
            set { SetValue(HeaderIconProperty, value); }
        }
        public string HeaderTitle
        {
            get { return (string)GetValue(HeaderTitleProperty); }
            set { SetValue(HeaderTitleProperty, value); }
        }
        public string FolderType
        {
            get { return (string)GetValue(FolderTypeProperty); }
            set { SetValue(FolderTypeProperty, value); }
        }
        public bool AdminMode
        {
            get { return (bool)GetValue(AdminModeProperty); }
            set { SetValue(AdminModeProperty, value); }
        }
        public bool UseLocalFolders
        {
            get { return (bool)GetValue(UseLocalFoldersProperty); }
            set { SetValue(UseLocalFoldersProperty, value); }
        }
        public string DefaultPath
        {
            get { return (string)GetValue(DefaultPathProperty); }
            set { SetValue(DefaultPathProperty, value); }
        }
        /// <summary>
        /// Working copy shown by the items control. ResetFolder replaces this instance instead of
        /// clearing it, which is why it also reassigns ItemsSource.
        /// </summary>
        public ObservableCollection<BaseFSModel> FolderList { get; set; } = new ObservableCollection<BaseFSModel>();
        #endregion Public properties

        public FolderListControl()
        {
            InitializeComponent();
            // Copies DataContext into ViewModel, which EditFolder passes to the folder picker.
            this.WhenAnyValue(x => x.DataContext).BindTo(this, x => x.ViewModel).DisposeWith(disposables);
            // Skip(1) drops the value emitted when subscribing, so only later changes of
            // FolderType reload the list.
            this.WhenAnyValue(x => x.FolderType).Skip(1).Subscribe((folderType) => { if (folderType != null) { ResetFolder(); } }).DisposeWith(disposables);
            this.WhenAnyValue(x => x.HeaderTitle).Skip(1).Subscribe((headerTitle) => { if (headerTitle != null) { TitleBox.Text = headerTitle; } }).DisposeWith(disposables);

            // There is no Skip here, so an icon name that is already set is applied at once.
            // GetIcon falls back to Share when the name does not parse.
            this.WhenAnyValue(x => x.HeaderIcon).Subscribe((headerIcon) => { if (headerIcon != null) { TitleIcon.Kind = GetIcon(); } }).DisposeWith(disposables);
			// A new non-null presentation throws away unsaved edits and reloads the list from
			// storage.
			AppInfo.Instance.WhenAnyValue(x => x.CurrentPresentation).Skip(1).Subscribe((currentPresentation) =>
			{
				if (currentPresentation != null)
				{
					ResetFolder();
				}
			}).DisposeWith(disposables);
		}

        private void AddShortcutButton_Click(object sender, RoutedEventArgs e)
        {
            // The new folder starts without a path and keeps the add icon until a path is picked
            // or typed for it.
            lastAddedFolderModel = Guid.NewGuid().ToString();
            var newFolder = new FolderFSModel
            {
                ID = lastAddedFolderModel,
                Parent = null,
                FileSystemType = FileSystemTypeEnum.Folder,
                HasReadPermission = true,
                HasWritePermission = true,
                CanCreateFolder = true,
                Icon = "FolderAdd",
            };

            FolderList.Add(newFolder);
        }

        /// <summary>
        /// This is async void because it is an event handler. It only acts on buttons whose
        /// DataContext is a folder model.
        /// </summary>
        private async void EditShortcut_Click(object sender, RoutedEventArgs e)
        {
            if (e.Source is Button button)
            {
                if (button.DataContext is BaseFSModel fsm)
                {
                    await EditFolder(fsm);
                }
            }
        }
        private void DeleteShortcut_Click(object sender, RoutedEventArgs e)
        {
            if (e.Source is Button button)
            {
                if (button.DataContext is BaseFSModel fsm)
                {
                    // Only the working copy changes here. Storage is untouched until Save.
                    FolderList.Remove(fsm);
                    SaveButton.IsEnabled = true;
                    ResetButton.IsEnabled = true;
                }
            }
        }

        private void AliasTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SaveButton.IsEnabled = true;
            ResetButton.IsEnabled = true;
        }

        private void PathTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SaveButton.IsEnabled = true;
            ResetButton.IsEnabled = true;
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            await SaveLogic();
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            ResetFolder();
        }

        /// <summary>
        /// Rebuilds FolderList from the store that matches FolderType, using each model's
        /// Duplicate, so edits stay apart from the stored collection until SaveLogic. For the user
        /// types, a null MySettings keeps the previous FolderList. Afterwards Save and Reset are
        /// turned off, because the list now matches storage.
        /// </summary>
        private void ResetFolder()
        {
            MainBox.IsEnabled = false;

            if (FolderType == "Shared")
            {
                FolderList = Duplicate(settings.SharedMediaFolders);
            }
            else if (FolderType == "Private" || FolderType == "NetworkUser" || FolderType == "CloudUser")
            {
                if (AppInfo.Instance.ActiveUser.MySettings != null)
                {
                    FolderList = Duplicate(AppInfo.Instance.ActiveUser.MySettings.MyMediaFolders);
                }
            }

            // FolderList may now be a new collection, so the items control has to be pointed at it
            // again.
            ShortcutControl.ItemsSource = FolderList;

            SaveButton.IsEnabled = false;
            ResetButton.IsEnabled = false;
            MainBox.IsEnabled = true;
        }

        /// <summary>
        /// Returns a new collection holding one Duplicate() per item, in the same order. An empty
        /// input gives an empty collection.
        /// </summary>
        private ObservableCollection<BaseFSModel> Duplicate(ObservableCollection<BaseFSModel> toCopy)
        {
            ObservableCollection<BaseFSModel> toReturn = new ObservableCollection<BaseFSModel>();

            foreach (var model in toCopy)
            {
                toReturn.Add(model.Duplicate());
            }

            return toReturn;
        }

        /// <summary>
        /// An empty path is seeded with the active user's default root drive so the picker opens
        /// there. If the picker returns null, the old path is restored, and ProcessPath then
        /// ignores the null, so a cancel leaves the model as it was.
        /// </summary>
        private async Task EditFolder(BaseFSModel model)
        {
            var oldPath = model.Path;
            model.Path = string.IsNullOrEmpty(model.Path) ? AppInfo.Instance.ActiveUser.DefaultRootDrive : model.Path;
            var p = await FileExplorer.SelectFolderAsync(ViewModel, model, AdminMode);

            if (p == null)
            {
                model.Path = oldPath;
            }

            ProcessPath(model, p);
        }

        private void PathTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (e.Source is TextBox textBox)
            {
                if (textBox.DataContext is BaseFSModel fsm)
                {
                    ProcessPath(fsm, textBox.Text);
                }
            }
        }

        /// <summary>
        /// Applies a picked or typed path to a model. A bare drive is completed, so "D:" becomes
        /// "D:\". The path is also stored as the user's default directory. An empty or null path
        /// changes nothing apart from the temporary user switch. With UseLocalFolders, the current
        /// user is captured first and restored at the end.
        /// </summary>
        private void ProcessPath(BaseFSModel model, string folderPath)
        {
            var curUser = AppInfo.Instance.ActiveUser;

            if (UseLocalFolders)
            {
                // Switches to the guest user and recomputes the root drives, so the path is
                // handled as a local one.
                AppInfo.Instance.ActiveUser = AppInfo.Instance.SignedInUsers[UserTypeEnum.Guest];
                AppInfo.Instance.CurrentRootDrives = Workspace.RootDrives;
            }

            if (!string.IsNullOrEmpty(folderPath))
            {
                AppInfo.Instance.ActiveUser.DefaultDir = folderPath;

                model.Path = folderPath.EndsWith(":") ? folderPath + "\\" : folderPath;

                // Removing the model and inserting it again at the same index raises change
                // notifications, so the item is redrawn. A model that is not in the list is
                // appended.
                int index = FolderList.IndexOf(model);
                if (index >= 0)
                {
                    FolderList.Remove(model);
                    FolderList.Insert(index, model);
                }
                else
                {
                    FolderList.Add(model);
                }

                // Invalid path text can make DirectoryInfo throw. The path has already been
                // stored, so only the alias, display path and icon are skipped, and the error is
                // logged. For example, "C:\Media\Clips" gives the alias "Clips".
                try
                {
                    model.Alias = new DirectoryInfo(folderPath).Name;
                    model.DisplayPath = Workspace.GetDisplayPath(folderPath);
                    // A path starting with two backslashes (a UNC share) gets the network folder
                    // icon.
                    model.Icon = model.Path.StartsWith(@"\\") ? "FolderNetwork" : "Folder";
                }
                catch (Exception ex)
                {
                    LogHost.Default.Error(ex.Message, "ProcessPath");
                }

                SaveButton.IsEnabled = true;
                ResetButton.IsEnabled = true;
            }

            // Restores the user captured at the start and recomputes the root drives for that
            // user.
            if (UseLocalFolders)
            {
                AppInfo.Instance.ActiveUser = curUser;
                AppInfo.Instance.CurrentRootDrives = Workspace.RootDrives;
            }
        }

        /// <summary>
        /// Validates FolderList and then replaces the matching store's contents with it. Shared
        /// folders are checked as local paths under the guest user. Private and NetworkUser folders
        /// are checked as network paths. CloudUser folders first get Path rebuilt from DisplayPath.
        /// On success the list is saved, a SharedMediaUpdateEvent is sent, and a confirmation is
        /// shown. If validation fails, nothing is stored. The stores receive the same model objects
        /// that FolderList holds.
        /// </summary>
        private async Task SaveLogic()
        {
            MainBox.IsEnabled = false;

            if (FolderType == "Shared")
            {
                var currActiveUser = AppInfo.Instance.ActiveUser;
                // Verification runs as the guest user with that user's root drives. The original
                // user is restored after it, whether it passed or failed.
                AppInfo.Instance.ActiveUser = AppInfo.Instance.SignedInUsers[UserTypeEnum.Guest];
                AppInfo.Instance.CurrentRootDrives = Workspace.RootDrives;

                if (await FileSystemTools.VerifyLocalPathsAsync(FolderList))
                {
                    settings.SharedMediaFolders.Clear();
                    settings.SharedMediaFolders.AddRange(FolderList);
                    settings.Save();

                    ReactiveUI.MessageBus.Current.SendMessage(new SharedMediaUpdateEvent());
                    await dialogBox.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("SettingsHaveBeenApplied"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Information, true);
                    SaveButton.IsEnabled = false;
                    ResetButton.IsEnabled = false;
                }

                AppInfo.Instance.ActiveUser = currActiveUser;
                AppInfo.Instance.CurrentRootDrives = Workspace.RootDrives;
            }
            else if (FolderType == "Private" || FolderType == "NetworkUser")
            {
                if (await FileSystemTools.EnsureNetworkPathsAsync(FolderList, true))
                {
                    AppInfo.Instance.ActiveUser.MySettings.MyMediaFolders.Clear();
                    AppInfo.Instance.ActiveUser.MySettings.MyMediaFolders.AddRange(FolderList);
                    await AppInfo.Instance.ActiveUser.MySettings.Save();

                    ReactiveUI.MessageBus.Current.SendMessage(new SharedMediaUpdateEvent());
                    await dialogBox.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("SettingsHaveBeenApplied"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Information, true);
                    SaveButton.IsEnabled = false;
                    ResetButton.IsEnabled = false;
                }
            }
            else if (FolderType == "CloudUser")
            {
                // Only the display path will be relevant
                foreach (var model in FolderList)
                {
                    // Any Path already set is overwritten by the physical path derived from
                    // DisplayPath.
                    model.Path = Workspace.GetPhysicalPath(model.DisplayPath);
                }

                if (await FileSystemTools.VerifyCloudPathsAsync(FolderList))
                {
                    AppInfo.Instance.ActiveUser.MySettings.MyMediaFolders.Clear();
                    AppInfo.Instance.ActiveUser.MySettings.MyMediaFolders.AddRange(FolderList);
                    await AppInfo.Instance.ActiveUser.MySettings.Save();

                    ReactiveUI.MessageBus.Current.SendMessage(new SharedMediaUpdateEvent());
                    await dialogBox.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("SettingsHaveBeenApplied"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Information, true);
                }
            }

            MainBox.IsEnabled = true;
        }

        /// <summary>
        /// Parses HeaderIcon as an enum member name, which Enum.Parse matches case-sensitively. Any
        /// failure, including a null or unknown name, gives Share.
        /// </summary>
        private ReactivIconKind GetIcon()
        {
            try
            {
                return (ReactivIconKind)Enum.Parse(typeof(ReactivIconKind), HeaderIcon);
            }
            catch
            {
                return ReactivIconKind.Share;
            }
        }

		/// <summary>
		/// Called with true from Dispose and with false from the finalizer. Subscriptions are
		/// released only in the true case, and the disposed flag makes repeated calls do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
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
		}

		/// <summary>
		/// Passes false, so the finalizer does not touch the subscriptions.
		/// </summary>
		~FolderListControl()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			// After an explicit dispose there is nothing left for the finalizer to do, so
			// finalization is suppressed.
			GC.SuppressFinalize(this);
		}
	}
}
