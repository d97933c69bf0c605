using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using DynamicData;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Resources.Services;
using Fennedor.Reactiv.Services;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels
{
    // The lobby's command targets and the members the other MainMenuViewModel parts and the lobby
    // views call: open/create/edit/delete a workspace, the workspace lists, tabs and touch state.
    public partial class MainMenuViewModel
    {
        #region Construction

        private readonly IShellCommon shellCommon;

        // Created once by the bootstrapper (lazy singleton). The lobby wires its commands and
        // subscriptions at once: Activate creates the activator before its first await.
        public MainMenuViewModel(IShellCommon shellCommon, IWindowManager windowManager, IWindowsDialogs windowsDialogs, IMeetingLauncher meetingLauncher, PlayerSettings playerSettings)
        {
            this.shellCommon = shellCommon;
            this.activation = Activate();
        }

        private readonly Task activation;

        #endregion Construction

        #region Services

        // The parts were written against a separate model object; the view model is that model.
        private MainMenuViewModel mainMenuModel => this;

        private IShellContentViewModel shellContentVM => Locator.Current.GetService<IShellContentViewModel>();

        private IApplicationMenuService menuService => Locator.Current.GetService<IApplicationMenuService>();

        private WebBrowserService browserService => Locator.Current.GetService<WebBrowserService>();

        public LauncherMainMenuViewModel LauncherMenu => Locator.Current.GetService<LauncherMainMenuViewModel>();

        public MicrosoftLoginViewModel MicrosoftLoginViewModel { get; } = new MicrosoftLoginViewModel();

        #endregion Services

        #region State used by the views

        // Set once the first load of the lobby has completed (OnLoadingComplete).
        public bool Initialized { get; set; }

        private bool _MenuIsOpen;
        public bool MenuIsOpen
        {
            get { return _MenuIsOpen; }
            set { this.RaiseAndSetIfChanged(ref _MenuIsOpen, value); }
        }

        // Touch/mouse state of the workspace tiles, set by the lobby views' input handlers.
        public bool TouchDown { get; set; }
        public bool RightMouseDown { get; set; }
        public bool CancelHold { get; set; }
        public Point? LastTouchPos { get; set; }

        private ButtonMenuOption _ButtonMenuOption;
        public ButtonMenuOption ButtonMenuOption
        {
            get { return _ButtonMenuOption; }
            set { this.RaiseAndSetIfChanged(ref _ButtonMenuOption, value); }
        }

        private string _PublicTabName;
        public string PublicTabName
        {
            get { return _PublicTabName; }
            set { this.RaiseAndSetIfChanged(ref _PublicTabName, value); }
        }

        private string _PrivateTabName;
        public string PrivateTabName
        {
            get { return _PrivateTabName; }
            set { this.RaiseAndSetIfChanged(ref _PrivateTabName, value); }
        }

        private bool _IsTestSku;
        public bool IsTestSku
        {
            get { return _IsTestSku; }
            set { this.RaiseAndSetIfChanged(ref _IsTestSku, value); }
        }

        private bool _AllowUsb;
        public bool AllowUsb
        {
            get { return _AllowUsb; }
            set { this.RaiseAndSetIfChanged(ref _AllowUsb, value); }
        }

        private PresentationModel _CurrentMarketplacePresentation;
        public PresentationModel CurrentMarketplacePresentation
        {
            get { return _CurrentMarketplacePresentation; }
            set { this.RaiseAndSetIfChanged(ref _CurrentMarketplacePresentation, value); }
        }

        private ObservableCollection<MarketplaceSample> _MarketplacePresentations;
        public ObservableCollection<MarketplaceSample> MarketplacePresentations
        {
            get { return _MarketplacePresentations; }
            set { this.RaiseAndSetIfChanged(ref _MarketplacePresentations, value); }
        }

        // Asked before a workspace is deleted; the view answers true to delete.
        public Interaction<PresentationModel, bool> ConfirmDeleteWorkspace { get; } = new Interaction<PresentationModel, bool>();

        #endregion State used by the views

        #region Tabs

        // Lobby tab indexes: 0 public, 2 private, 4 marketplace (ChangeActiveWorkspaceTab).
        public void SetWorkspaceTab(WorkspaceTabEnum tab)
        {
            switch (tab)
            {
                case WorkspaceTabEnum.Private:
                    this.ProjectListIndex = 2;
                    break;
                case WorkspaceTabEnum.Marketplace:
                case WorkspaceTabEnum.Online_MarketPlace:
                    this.ProjectListIndex = 4;
                    break;
                default:
                    this.ProjectListIndex = 0;
                    break;
            }
        }

        // The private tab is named after the kind of signed-in user.
        private void SetTabTitles()
        {
            this.PublicTabName = LocalizationProviderHelper.GetLocalizedValue<string>("PublicContent");
            var user = AppInfo.Instance?.SignedInUser;
            if (user is NetworkUser)
            {
                this.PrivateTabName = NonTranslatedStrings.Active_Directory_Content;
            }
            else if (user is CloudUser)
            {
                this.PrivateTabName = NonTranslatedStrings.Microsoft_OneDrive_Content;
            }
            else
            {
                this.PrivateTabName = LocalizationProviderHelper.GetLocalizedValue<string>("PrivateContent");
            }
        }

        private void TestSkuSubscribe(bool isTestSku)
        {
            this.IsTestSku = isTestSku;
        }

        private void AllowUsbSubscribe(bool allowUsb)
        {
            this.AllowUsb = allowUsb;
            FileExplorer.ShowRemovableDrives = allowUsb && this.IsUsbConnected;
        }

        private void IsUsbConnectedSubscribe(bool connected)
        {
            FileExplorer.ShowRemovableDrives = connected && this.PlayerSettings.AllowUsb;
            AppInfo.Instance.CurrentRootDrives = Fennedor.Helpers.IO.Workspace.RootDrives;
        }

        #endregion Tabs

        #region Workspace lists

        /// <summary>
        /// Reads the workspaces (.stage files) of the guest (public projects folder) and of the
        /// signed-in user (the user's data folder) into their lists.
        /// </summary>
        public async Task InitializeWorkspaces()
        {
            if (this.PublicPresentations != null)
            {
                await LoadWorkspacesAsync(this.PublicPresentations, AppInfo.Instance.PublicProjectsRootFolder, AppInfo.Instance.SignedInUsers[UserTypeEnum.Guest]);
            }
            var signedIn = AppInfo.Instance.SignedInUser;
            if (this.PrivatePresentations != null && signedIn is ISignedInUser)
            {
                await LoadWorkspacesAsync(this.PrivatePresentations, signedIn.MyReactivDataFolder, signedIn);
            }
        }

        private static async Task LoadWorkspacesAsync(SourceList<PresentationModel> list, string folder, BaseUser user)
        {
            var loaded = new List<PresentationModel>();
            if (!string.IsNullOrWhiteSpace(folder) && user != null && user.Directory_Exists(folder))
            {
                foreach (var file in user.Directory_GetFiles(folder, "*.stage"))
                {
                    var pres = await user.Impersonate(() => Presentation.LoadFromFile(file));
                    if (pres != null)
                    {
                        loaded.Add(pres);
                    }
                }
            }
            list.Edit(inner =>
            {
                inner.Clear();
                inner.AddRange(loaded);
            });
        }

        // The marketplace tab shows the samples downloaded to the marketplace folder (one zip each).
        private Task TryToGetMarketplacePresentationsAsync()
        {
            CheckMarketPlaceSamples();
            return Task.CompletedTask;
        }

        private void CheckMarketPlaceSamples()
        {
            var folder = AppInfo.Instance.MarketplaceDownloadedPresentationsPath;
            if (this.MarketplacePresentations == null)
            {
                this.MarketplacePresentations = new ObservableCollection<MarketplaceSample>();
            }
            var zips = (!string.IsNullOrWhiteSpace(folder) && System.IO.Directory.Exists(folder))
                ? System.IO.Directory.GetFiles(folder, "*.zip").Select(Path.GetFileName).ToList()
                : new List<string>();

            foreach (var gone in this.MarketplacePresentations.Where(x => !zips.Contains(x.ZipFilename, StringComparer.OrdinalIgnoreCase)).ToList())
            {
                this.MarketplacePresentations.Remove(gone);
            }
            foreach (var zip in zips.Where(z => !this.MarketplacePresentations.Any(x => string.Equals(x.ZipFilename, z, StringComparison.OrdinalIgnoreCase))))
            {
                this.MarketplacePresentations.Add(new MarketplaceSample
                {
                    ZipFilename = zip,
                    StageFilePath = Path.Combine(AppInfo.Instance.PublicProjectsRootFolder ?? string.Empty, Path.GetFileNameWithoutExtension(zip) + ".stage"),
                });
            }
        }

        #endregion Workspace lists

        #region Create, open, edit

        // A folder dropped or given as the first path becomes the workspace folder; otherwise a new
        // workspace is made. Public workspaces belong to the guest, user workspaces to the signed-in user.
        private async Task CreatePublicWorkspace(string[] files)
        {
            SetWorkspaceTab(WorkspaceTabEnum.Public);
            await CreateWorkspaceAsync(files);
        }

        private async Task CreateUserWorkspace(string[] files)
        {
            SetWorkspaceTab(WorkspaceTabEnum.Private);
            await CreateWorkspaceAsync(files);
        }

        private async Task CreateWorkspaceAsync(string[] files)
        {
            var folder = files?.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f) && Fennedor.Helpers.IO.Directory.Exists(f));
            if (folder != null)
            {
                await OpenAddEditWorkspaceWizard(folder, WorkspaceEditMode.NewWorkspaceFromFolder, null, null);
            }
            else
            {
                await OpenAddEditWorkspaceWizard(null, WorkspaceEditMode.NewWorkspace, null, null);
            }
        }

        private async Task HandleOpenButton()
        {
            await ShowOpenDialogAsync();
        }

        /// <summary>
        /// Picks a workspace folder and opens the workspace saved for it: one already in the active
        /// list, else a .stage file in the folder. Returns true when a workspace was opened.
        /// </summary>
        private async Task<bool> ProcessOpenDialog()
        {
            var locations = new LocationsHelper();
            bool loaded = await locations.Load();
            string folder = await FileExplorer.SelectFolderAsync(this, locations.LastWorkspaceFolder);
            if (string.IsNullOrWhiteSpace(folder))
            {
                return false;
            }
            if (loaded)
            {
                locations.LastWorkspaceFolder = folder;
                await locations.Save();
            }

            var list = AppInfo.Instance.ActiveUser is GuestUser ? this.PublicPresentations : this.PrivatePresentations;
            var pres = list?.Items.FirstOrDefault(x => x.RootProjectPaths.Count > 0 && PathsEqual(x.RootProjectPaths[0], folder));
            if (pres == null)
            {
                var user = AppInfo.Instance.ActiveUser;
                var stageFile = user.Directory_GetFiles(folder, "*.stage").FirstOrDefault();
                if (stageFile != null)
                {
                    pres = await user.Impersonate(() => Presentation.LoadFromFile(stageFile));
                }
            }
            if (pres == null)
            {
                await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("FolderInaccessable"),
                    LocalizationProviderHelper.GetLocalizedValue<string>("FileSystemError"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning, true);
                return false;
            }
            await ProcessStartPresentation(pres);
            return true;
        }

        /// <summary>
        /// Opens a workspace: marks it opened now, loads its folders into the library, makes it the
        /// current presentation (the shell's Select enters the Stage or Scribble) and publishes its
        /// files for download.
        /// </summary>
        private async Task SetupPresentation(PresentationModel pres)
        {
            if (pres == null)
            {
                return;
            }
            await CancelPresentationMenuCommand(pres);

            var user = AppInfo.Instance.ActiveUser;
            var roots = pres.RootProjectPaths.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            if (roots.Count == 0 || !roots.Any(p => user.Directory_Exists(p)))
            {
                await ShowPresentationNotLoadedDialog();
                return;
            }

            // The workspace stays locked while it is open; the shell releases the lock on leaving.
            if (!await this.workspaceLock.Lock(roots[0]))
            {
                await ShowPresentationLockedDialog();
                return;
            }

            // The .stage file is not rewritten here: leaving the workspace stamps its date
            // (ShellContentViewModel.SavePresentationDateTimeStamp, which keeps its sheets).
            pres.LastOpenedDate = DateTime.Now;

            var library = Locator.Current.GetService<LibraryViewModel>();
            var folders = new List<FolderViewModel>();
            foreach (var root in roots)
            {
                var folder = new FolderViewModel();
                folder.SetAbsolutePath(root);
                folder.DefaultFolder = folders.Count == 0;
                folder.IsInvalidFolder = !user.Directory_Exists(root);
                folders.Add(folder);
            }
            await UIThreadHelper.RunAsync(async () =>
            {
                library.UnloadWorkspace();
                await library.LoadNewWorkspace(folders);
            });

            AppInfo.Instance.ActivePresentationPath = roots[0];
            var shell = this.shellCommon ?? Locator.Current.GetService<IShellCommon>();
            if (shell != null)
            {
                await shell.SelectCommand.Execute(pres);
            }
            else
            {
                AppInfo.Instance.CurrentPresentation = pres;
            }
            SetFileDownloadListFnF();
        }

        // Adds files to the workspace: the chosen file is copied into the workspace's first folder.
        private async Task CopyFileIntoWorkspaceAsync(PresentationModel pres)
        {
            var target = pres?.RootProjectPaths.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(target))
            {
                return;
            }
            await CancelPresentationMenuCommand(pres);
            string file = await FileExplorer.SelectFileAsync(this, null, FileMasks.Supported, LocalizationProviderHelper.GetLocalizedValue<string>("AddFile"));
            if (string.IsNullOrWhiteSpace(file))
            {
                return;
            }
            var user = AppInfo.Instance.ActiveUser;
            string dest = await Fennedor.Helpers.IO.Util.CreateUniquePathAsync(Path.Combine(target, Path.GetFileName(file)));
            try
            {
                await user.File_CopyAsync(file, dest, false);
            }
            catch (Exception e)
            {
                LogHost.Default.Error(e, "Adding a file to the workspace failed: " + dest, nameof(CopyFileIntoWorkspaceAsync));
                await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("FileSystemError"),
                    StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning, true);
            }
        }

        // Closes the open workspace menu and the lobby menu.
        private async Task ProcessCloseEditDialog()
        {
            await CancelPresentationMenuCommand(null);
            this.MenuIsOpen = false;
        }

        // Closes the menu of the given workspace tile; the views pass none (a press beside the
        // tiles), which closes every open menu.
        private Task CancelPresentationMenuCommand(PresentationModel pres)
        {
            foreach (var p in pres != null ? new[] { pres } : AllPresentations())
            {
                p.IsHeld = false;
            }
            return Task.CompletedTask;
        }

        private IEnumerable<PresentationModel> AllPresentations()
        {
            var all = new List<PresentationModel>();
            if (this.PublicPresentations != null) all.AddRange(this.PublicPresentations.Items);
            if (this.PrivatePresentations != null) all.AddRange(this.PrivatePresentations.Items);
            return all;
        }

        // USB mode: a connected USB drive is offered as the folder of a new workspace.
        private async Task SetUsbModeDialog()
        {
            var drive = DriveInfo.GetDrives().FirstOrDefault(d => d.DriveType == DriveType.Removable && d.IsReady);
            if (drive == null)
            {
                await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("FolderInaccessable"),
                    StandardMessageBoxButton.OK, StandardMessageBoxImage.Information, true);
                return;
            }
            await OpenAddEditWorkspaceWizard(drive.RootDirectory.FullName, WorkspaceEditMode.NewWorkspaceFromFolder, null, null);
        }

        // The lobby view hands its key-up events here; no key has a lobby meaning of its own.
        public Task HandleKeyboardAsync(System.Windows.Input.KeyEventArgs e)
        {
            return Task.CompletedTask;
        }

        private async Task ShowPresentationNotLoadedDialog()
        {
            await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("FolderInaccessable"),
                LocalizationProviderHelper.GetLocalizedValue<string>("FileSystemError"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning, true);
        }

        private async Task ShowPresentationLockedDialog()
        {
            await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("WorkspaceLocked"),
                StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning, true);
        }

        #endregion Create, open, edit
    }

    /// <summary>The lobby's menu mode in the IWB Scribble lobby.</summary>
    public enum ButtonMenuOption
    {
        ScribblePresenter,
        ScribbleCollaborator,
    }

    /// <summary>
    /// A downloaded marketplace sample: its zip in the marketplace folder and its stage file.
    /// MarketplaceDownload unpacks the zip (the stage file and its workspace folder) into the public
    /// projects folder and reads the workspace lists again.
    /// </summary>
    public class MarketplaceSample
    {
        public MarketplaceSample()
        {
            this.MarketplaceDownload = ReactiveCommand.CreateFromTask<MarketplaceSample>(async sample =>
            {
                var zip = Path.Combine(AppInfo.Instance.MarketplaceDownloadedPresentationsPath, sample.ZipFilename);
                var folder = Path.Combine(AppInfo.Instance.PublicProjectsRootFolder, Path.GetFileNameWithoutExtension(sample.ZipFilename));
                if (!await ZipFileHelper.UnPack(zip, folder))
                {
                    return;
                }
                var lobby = Locator.Current.GetService<MainMenuViewModel>();
                foreach (var stageFile in System.IO.Directory.GetFiles(folder, "*.stage", SearchOption.AllDirectories))
                {
                    var pres = await Presentation.LoadFromFile(stageFile, true);
                    if (pres != null && lobby.PublicPresentations != null && !lobby.PublicPresentations.Items.Any(x => PathsEqual(x.FullName, pres.FullName)))
                    {
                        lobby.PublicPresentations.Add(pres);
                    }
                }
            });
        }

        public string ZipFilename { get; set; }
        public string StageFilePath { get; set; }

        private static bool PathsEqual(string a, string b) => MainMenuViewModel.PathsEqual(a, b);

        public ReactiveCommand<MarketplaceSample, Unit> MarketplaceDownload { get; }
    }
}
