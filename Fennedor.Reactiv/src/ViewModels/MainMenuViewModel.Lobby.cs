/*
 * The lobby part of MainMenuViewModel holds the state the lobby view binds to: sign-in and license
 * flags, the USB flag, the selected tab, button texts and the current presentations. It also holds
 * the command slots, the guest's and the signed-in user's workspace lists, and the sort selection.
 * USB detection takes WMI volume events from a background thread and moves them to the main
 * scheduler, where it recomputes IsUsbConnected by scanning every drive rather than reading the
 * event. SortProject changes SelectedWorkspaceSortOption, which makes the lists re-sort, and then
 * stores the choice in PlayerSettings. Dispose ends the subscriptions collected in disposables and
 * both watchers.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Management;
using System.Reactive.Concurrency;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using DynamicData;
using ReactiveUI;
using Splat;
using Fennedor.Controls;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Models.UserManagement;

namespace Fennedor.Reactiv.ViewModels
{
    // Lobby members the other MainMenuViewModel parts use and no part declares.
    public partial class MainMenuViewModel
    {
        // Activate() creates the activator before the WhenActivated blocks are registered.
        public ViewModelActivator Activator { get; set; }

        // Subscriptions and commands made in Activate() are added here (DisposeWith) and end with the view model.
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Ends every subscription and command registered in disposables first, then the two
        /// watchers. Both watchers are readonly fields created at construction, so they are never
        /// null here, even when Activate never ran.
        /// </summary>
        public void Dispose()
        {
            this.disposables.Dispose();
            this.insertWatcher.Dispose();
            this.removeWatcher.Dispose();
        }

        #region USB drives (IWB: Activate starts the watchers)

        // Volume arrival (2) and removal (3) events; WMI raises them on a background thread.
        private readonly ManagementEventWatcher insertWatcher = new ManagementEventWatcher();
        private readonly ManagementEventWatcher removeWatcher = new ManagementEventWatcher();
        /// <summary>
        /// The two queries differ only in the EventType filter. Each is kept as a field so a
        /// watcher can be given it while it stays alive for the view model's lifetime.
        /// </summary>
        private readonly WqlEventQuery insertQuery = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2");
        private readonly WqlEventQuery removeQuery = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 3");

        /// <summary>
        /// The event arguments are never read. The drive list is scanned again instead, so the flag
        /// shows the current state even when several events arrive together or a non-removable
        /// volume raised this one. Scheduling onto the main thread keeps the PropertyChanged from
        /// IsUsbConnected on the UI thread that the bindings use.
        /// </summary>
        private void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            RxApp.MainThreadScheduler.Schedule(() => this.IsUsbConnected = AnyRemovableDrive());
        }

        /// <summary>
        /// This does the same as on insertion. With two sticks in and one removed, the scan still
        /// finds the other, so IsUsbConnected stays true.
        /// </summary>
        private void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            RxApp.MainThreadScheduler.Schedule(() => this.IsUsbConnected = AnyRemovableDrive());
        }

        /// <summary>
        /// A drive counts only if it is removable and ready. An empty card reader slot reports
        /// Removable, but IsReady is false, so it does not count. With no drives at all, Any
        /// returns false.
        /// </summary>
        private static bool AnyRemovableDrive()
        {
            return DriveInfo.GetDrives().Any(d => d.DriveType == DriveType.Removable && d.IsReady);
        }

        #endregion USB drives

        /// <summary>
        /// This is looked up through Splat's locator on every read and is never cached, so it
        /// always returns the instance registered at that moment.
        /// </summary>
        public PlayerSettings PlayerSettings => Locator.Current.GetService<PlayerSettings>();

        public AppInfo AppInfo => AppInfo.Instance;

        // Held while a workspace is open (the shell releases it on leaving) and while the lobby clears
        // a workspace's caches, so no other instance opens it meanwhile.
        public readonly ReactivWorkspaceLock workspaceLock = new ReactivWorkspaceLock();

        #region Commands (created in Activate)

        /// <summary>
        /// These stay null until assigned through their private setters. Any binding read before
        /// that sees null.
        /// </summary>
        public ReactiveCommand<Unit, Unit> HelpVideoCommand_STAGE_SCRIBBLE_Lobby { get; private set; }
        public ReactiveCommand<Unit, Unit> SortAlphabeticalAscendingCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> SortAlphabeticalDescendingCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> SortOldestToNewestCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> SortNewestToOldestCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> ShowSettingsCommand { get; private set; }
        public ReactiveCommand<string[], Unit> NewPublicPresentation { get; private set; }
        public ReactiveCommand<Unit, Unit> AddExistingFolderCommand { get; private set; }
        public ReactiveCommand<string[], Unit> NewUserPresentation { get; private set; }
        public ReactiveCommand<PresentationModel, Unit> EditPresentation { get; private set; }
        public ReactiveCommand<PresentationModel, Unit> DeletePresentationCache { get; private set; }
        public ReactiveCommand<PresentationModel, Unit> DeletePresentation { get; private set; }
        public ReactiveCommand<PresentationModel, Unit> CancelPresentationMenu { get; private set; }
        public ReactiveCommand<Unit, Unit> OpenDialogCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> USBMode { get; private set; }
        public ReactiveCommand<Unit, Unit> GetMarketplacePresentationsCommand { get; private set; }
        public ReactiveCommand<PresentationModel, Unit> AddFile { get; private set; }
        public ReactiveCommand<Unit, Unit> CloseEditDialog { get; private set; }
        public ReactiveCommand<PresentationModel, Unit> StartPresentation { get; private set; }
        public ReactiveCommand<PresentationModel, Unit> Hold { get; private set; }

        #endregion Commands (created in Activate)

        #region State

        /// <summary>
        /// Each state property below goes through RaiseAndSetIfChanged, which notifies only when
        /// the new value differs. Setting the same value twice raises a single change.
        /// </summary>
        private bool _EnableHuddleSwitch;
        public bool EnableHuddleSwitch
        {
            get { return _EnableHuddleSwitch; }
            set { this.RaiseAndSetIfChanged(ref _EnableHuddleSwitch, value); }
        }

        private bool _IsUsbConnected;
        public bool IsUsbConnected
        {
            get { return _IsUsbConnected; }
            set { this.RaiseAndSetIfChanged(ref _IsUsbConnected, value); }
        }

        // Index of the selected lobby tab (0 public, 2 private, 4 marketplace).
        private int _ProjectListIndex;
        public int ProjectListIndex
        {
            get { return _ProjectListIndex; }
            set { this.RaiseAndSetIfChanged(ref _ProjectListIndex, value); }
        }

        private bool _AppBarIsLicenseValidSuide;
        public bool AppBarIsLicenseValidSuide
        {
            get { return _AppBarIsLicenseValidSuide; }
            set { this.RaiseAndSetIfChanged(ref _AppBarIsLicenseValidSuide, value); }
        }

        private bool _ShowLicenseValid;
        public bool ShowLicenseValid
        {
            get { return _ShowLicenseValid; }
            set { this.RaiseAndSetIfChanged(ref _ShowLicenseValid, value); }
        }

        private bool _UserSignedIn;
        public bool UserSignedIn
        {
            get { return _UserSignedIn; }
            set { this.RaiseAndSetIfChanged(ref _UserSignedIn, value); }
        }

        private bool _SignedIntoNetwork;
        public bool SignedIntoNetwork
        {
            get { return _SignedIntoNetwork; }
            set { this.RaiseAndSetIfChanged(ref _SignedIntoNetwork, value); }
        }

        private bool _SignedIntoMicrosoft;
        public bool SignedIntoMicrosoft
        {
            get { return _SignedIntoMicrosoft; }
            set { this.RaiseAndSetIfChanged(ref _SignedIntoMicrosoft, value); }
        }

        private bool _IsStage;
        public bool IsStage
        {
            get { return _IsStage; }
            set { this.RaiseAndSetIfChanged(ref _IsStage, value); }
        }

        private string _EnterWorkspaceBtnText;
        public string EnterWorkspaceBtnText
        {
            get { return _EnterWorkspaceBtnText; }
            set { this.RaiseAndSetIfChanged(ref _EnterWorkspaceBtnText, value); }
        }

        private string _AddNewWorkspaceBtnText;
        public string AddNewWorkspaceBtnText
        {
            get { return _AddNewWorkspaceBtnText; }
            set { this.RaiseAndSetIfChanged(ref _AddNewWorkspaceBtnText, value); }
        }

        private PresentationModel _CurrentPresentation;
        public PresentationModel CurrentPresentation
        {
            get { return _CurrentPresentation; }
            set { this.RaiseAndSetIfChanged(ref _CurrentPresentation, value); }
        }

        private PresentationModel _CurrentSignedInUserPresentation;
        public PresentationModel CurrentSignedInUserPresentation
        {
            get { return _CurrentSignedInUserPresentation; }
            set { this.RaiseAndSetIfChanged(ref _CurrentSignedInUserPresentation, value); }
        }

        #endregion State

        #region Workspace lists

        // The guest's workspaces (public tab) and the signed-in user's (private tab): the users' own lists.
        public SourceList<PresentationModel> PublicPresentations { get; private set; }
        /// <summary>
        /// These hold the users' own SourceList references, not copies. An edit made through the
        /// user or through this property changes the same list.
        /// </summary>
        public SourceList<PresentationModel> PrivatePresentations { get; private set; }

        // Sorted views of the lists above, bound in OnUserChanged.
        private ReadOnlyObservableCollection<PresentationModel> publicWorkspaceUIList;
        /// <summary>
        /// This exposes only the read-only view, so the UI cannot add or remove items except
        /// through the underlying SourceList.
        /// </summary>
        public ReadOnlyObservableCollection<PresentationModel> PublicWorkspaceUIList => publicWorkspaceUIList;

        private ReadOnlyObservableCollection<PresentationModel> privateWorkspaceUIList;
        public ReadOnlyObservableCollection<PresentationModel> PrivateWorkspaceUIList => privateWorkspaceUIList;

        /// <summary>
        /// A GuestUser fills the public slot and every other BaseUser fills the private slot. The
        /// other slot is left untouched, so the guest's list stays in PublicPresentations after a
        /// user signs in. A null user takes the else branch and throws on user.WorkspaceList.
        /// </summary>
        private void InitializeWorkspaceList(BaseUser user)
        {
            if (user is GuestUser)
            {
                this.PublicPresentations = user.WorkspaceList;
            }
            else
            {
                this.PrivatePresentations = user.WorkspaceList;
            }
        }

        // Two workspace paths name the same folder: full paths compared without trailing separators,
        // ignoring case (Windows file system).
        internal static bool PathsEqual(string a, string b)
        {
            // If either side is null or whitespace the result is false, even when both sides are
            // blank.
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            {
                return false;
            }
            // GetFullPath resolves relative parts against the current directory and can throw on a
            // malformed path; nothing here catches that. For example, "C:\Work\Deck\" and
            // "c:\work\..\work\deck" both normalize to a path without the trailing separator, and
            // the case-insensitive compare returns true.
            string Normalize(string p) => System.IO.Path.GetFullPath(p).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
        }

        #endregion Workspace lists

        #region Sorting

        private ObservableCollection<WorkspaceSortOption> _WorkspaceSortOptionList;
        public ObservableCollection<WorkspaceSortOption> WorkspaceSortOptionList
        {
            get { return _WorkspaceSortOptionList; }
            set { this.RaiseAndSetIfChanged(ref _WorkspaceSortOptionList, value); }
        }

        // The lists re-sort when this changes (OnUserChanged sorts by it).
        private WorkspaceSortOption _SelectedWorkspaceSortOption;
        public WorkspaceSortOption SelectedWorkspaceSortOption
        {
            get { return _SelectedWorkspaceSortOption; }
            set { this.RaiseAndSetIfChanged(ref _SelectedWorkspaceSortOption, value); }
        }

        // Selects the sort entry and keeps it as the default for the next start.
        private async Task SortProject(SortOption sortOption)
        {
            // If the option list is null or has no entry for sortOption, the method returns before
            // touching either the selection or the settings.
            var option = this.WorkspaceSortOptionList?.FirstOrDefault(x => x.SortOption == sortOption);
            if (option == null)
            {
                return;
            }
            // The selection is set before the save, so the lists re-sort right away and do not
            // wait for the settings to be written.
            this.SelectedWorkspaceSortOption = option;
            this.PlayerSettings.DefultSortOption = sortOption;
            await this.PlayerSettings.SaveAsync();
        }

        #endregion Sorting
    }
}
