/*
 * Runs a Stateless state machine over launcher, lobby and workspace screens; each trigger first
 * enters a transition state whose entry action swaps CurrentViewModel and the library tabs, then
 * fires Continue or Cancel. Navigation commands fire only when CanFire allows, and their
 * can-execute streams also wait on transitionSubject, so they are off mid-transition. The
 * workspace exit guard saves stage, scribble, presentation and settings before the lobby returns,
 * and the Lobby entry action releases the busy overlay it raises. Fields such as defaultAppId,
 * previousAppId and browserUrl carry choices from one entry action to a later one.
 */
using ReactiveUI;
using SimpleImpersonation;
using Stateless;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Fennedor.Helpers;
using Fennedor.Input;
using Fennedor.Input.Utility;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.ProxyClasses;
using Fennedor.Services;
using Fennedor.Services.Events;
using Fennedor.Services.Tools.Models;
using Fennedor.Services.WindowsServices;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Reactiv.ViewModels.Speech;
using Fennedor.Services.Tools;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Resources.Services;
using Splat;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Fennedor.Reactiv.Cache;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.UserManagement;
using Fennedor.Reactiv.ViewModels.Huddle;
using IO = Fennedor.Helpers.IO;

namespace Fennedor.Reactiv.ViewModels
{
#pragma warning disable 0162   // Ignore unreachable code (windows app).
#pragma warning disable 4014   // Not awaiting async methods.

    public class ShellContentViewModel : ReactiveObject, IActivatableViewModel, IShellCommon, IShellContentViewModel, IDisposable
    {
        #region COLORS
        /// <summary>
        /// Accent colours passed to AppWindowManager.ChangeAccent: the lobby variant in
        /// Enter_LobbySpeech, the other Pitch colour in Enter_WorkspaceSpeech, STAGE_UI_COLOR on
        /// launcher and stage entry, SCRIBBLE_UI_COLOR on scribble entry. They are static but not
        /// readonly, so they can be reassigned at run time.
        /// </summary>
        public static string PITCH_UI_COLOR_LOBBY = "#ae1b49";
        public static string PITCH_UI_COLOR = "#e74f6f";
        public static string STAGE_UI_COLOR = "#f58b33";
        public static string SCRIBBLE_UI_COLOR = "#04d7b0";
        #endregion

        #region DISPOSABLE STUFF
        /// <summary>
        /// Collects subscriptions, commands and lazily created child view models so Dispose(true)
        /// tears them down together; subscriptions made inside WhenActivated go to the activation's
        /// own disposable instead.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        private bool disposed;
        #endregion

        #region PRIVATE
        /// <summary>
        /// How long the screenshot flash stays on before the timer turns Flash off again.
        /// </summary>
        private static readonly TimeSpan FadeTime = TimeSpan.FromMilliseconds(300);

        /// <summary>
        /// Emits true while a transition state's entry action runs and false once Continue or
        /// Cancel has been fired; each navigation command's can-execute stream is combined with it
        /// so no move can start mid-transition.
        /// </summary>
        private BehaviorSubject<bool> transitionSubject;

        private IApplicationMenuService menuService;

        /// <summary>
        /// Keeps its state in CurrentState through the getter and setter lambdas given to its
        /// constructor, so the bound property changes as soon as the machine changes state.
        /// </summary>
        private StateMachine<ShellState, ShellTrigger> stateMachine;

        private ShellState currentState;
        /// <summary>
        /// The view model the shell displays; after construction only ProcessTransitionAsync and
        /// ProcessExplorer change it, and a constructor subscription derives help and tour context
        /// and tool visibility from it.
        /// </summary>
        private object currentViewModel;
        /// <summary>
        /// Pending browser address: written by ProcessBrowserCommand and Enter_Workspace, then
        /// applied and reset to null by the next Enter_LauncherBrowser or Enter_WorkspaceBrowser.
        /// </summary>
        private string browserUrl;

        private string selectedWorkspace = string.Empty;
        /// <summary>
        /// Last workspace app among Stage, Scribble and Browser; Enter_WorkspaceHuddle leaves it
        /// alone, so Leave from the huddle returns to the app open before it.
        /// </summary>
        private AppID previousAppId = AppID.Unknown;
        /// <summary>
        /// The app the lobby opens by default: set by the launcher-to-lobby transitions and by
        /// stage or scribble workspace entry, reset to Unknown on launcher entry, and read by
        /// ProcessSelectCommand and the lobby entry actions.
        /// </summary>
        private AppID defaultAppId = AppID.Unknown;

        /// <summary>
        /// Per-trigger enable flags, written by UpdateCommandStates from stateMachine.CanFire and
        /// cleared by DisableCommandStates when a transition starts; each feeds one command's
        /// can-execute stream.
        /// </summary>
        private bool canExecuteBack;
        private bool canExecuteSelect;
        private bool canExecuteSpeech;
        private bool canExecuteStage;
        private bool canExecuteScribble;
        private bool canExecuteHuddle;
        private bool canExecuteLeave;
        private bool canExecuteBrowser;

        /// <summary>
        /// Child view models are created on first access of their properties; those built with new
        /// are added to disposables when created, while locator-resolved ones are not added.
        /// </summary>
        private Lazy<MainMenuViewModel> lobbyViewModel;
        private Lazy<SpeechMenuViewModel> speechViewModel;
        private Lazy<LauncherWebControlViewModel> browserViewModel;
        private Lazy<StageViewModel> stageViewModel;
        private Lazy<ScribbleViewModel> scribbleViewModel;
        private Lazy<HuddleViewModel> huddleViewModel;
        private Lazy<LayoutManagerViewModel> layoutManager;
        private Lazy<CustomPopupLayerService> customPopupLayerService;
        private LibraryViewModel libraryViewModel;
        /// <summary>
        /// Set by the CurrentViewModel subscription: true only while ScribbleViewModel is
        /// displayed.
        /// </summary>
        private bool showTools;
        private ToolsViewModel tools;
        private FloatingControlToolbarViewModel floatingControlToolbarViewModel;
        private bool enableFileTransfer;
        /// <summary>
        /// Which library tabs to show; the ShowLibrary subscription in the constructor turns it
        /// into LibraryViewModel.LibraryTabs.
        /// </summary>
        private LibraryState showLibrary;
        /// <summary>
        /// Tour and help contexts follow CurrentViewModel, except that the browser view changes
        /// only the help context and speech workspace entry sets both to
        /// PresentationVideoConferencing.
        /// </summary>
        private AppContext currentTourContext;
        private AppContext currentHelpContext;
        private Models.PresentationModel activePresentation;
        private readonly IStandardMessageBoxService dialogBox;

        private bool showKeyboardInfo = false;

        private bool fullScreen;
        private bool isBusy;
        private string isBusyProgressText;
        private bool inWorkspace;

        private bool flash;

        /// <summary>
        /// Drag-and-drop indicator settings exposed for binding; the defaults place a 35% opaque
        /// icon at the bottom with 75 units of bottom margin.
        /// </summary>
        private bool showDraggingIcon;
        private double draggingIconOpacity = 0.35;
        private VerticalAlignment draggingIconAlignment = VerticalAlignment.Bottom;
        private bool enableDragdrop;
        private Thickness dragDropMargin = new Thickness(0, 0, 0, 75);

        private bool fileDropCopyingInProgress;

        /// <summary>
        /// Cached AppInfo singleton used for the CurrentLibraryTab subscription; most other members
        /// read AppInfo.Instance directly.
        /// </summary>
        private AppInfo appInfo = AppInfo.Instance;
        private ObservableCollectionEx<MediaItemViewModel> items = new ObservableCollectionEx<MediaItemViewModel>();

        public ObservableCollectionEx<MediaItemViewModel> Items
        {
            get => items;
            set => this.RaiseAndSetIfChanged(ref items, value);
        }

        /// <summary>
        /// Backs UserInactivityTimeoutObservable; as a BehaviorSubject it hands Unit.Default to
        /// each new subscriber at once.
        /// </summary>
        private BehaviorSubject<Unit> userInactivitySubject = new BehaviorSubject<Unit>(Unit.Default);

        private bool inWorkspaceAndLoaded;  // Specifically used to refer to whether StartWizard has been loaded

        /// <summary>
        /// Opacity of the busy overlay background; QueueIsBusy overwrites it on every call, 0.5
        /// unless the caller passes another value.
        /// </summary>
        private double _IsBusyBackgroundOpacity = 0.5;
        private bool _TeamsNoiseOverlayRunning = false;

        private bool _ShowTeanmsNoiseDebugUI = false;

        /// <summary>
        /// Objects currently holding the busy overlay; IsBusy stays true until the last one is
        /// removed, and a given object counts once however often it is queued.
        /// </summary>
        private List<object> IsBusyQueue = new List<object>();

        /// <summary>
        /// Cleared on the first move from the launcher into the lobby, so only that first entry via
        /// scribble raises the busy overlay.
        /// </summary>
        private bool firstTimeLobbyEntry = true;

        /// <summary>
        /// Makes CheckForCameraConfiguartions show its no-cameras dialog at most once per instance,
        /// whichever workspace is entered.
        /// </summary>
        private bool cameraSetupDialogShownThisSession;
        #endregion

        #region CONSTRUCTOR
        /// <summary>
        /// Resolves shared services, sets the initial state to LauncherMain before the state
        /// machine is built, configures every state and transition, and creates the commands last
        /// so their can-execute streams see flags UpdateCommandStates has already filled.
        /// </summary>
        public ShellContentViewModel()
        {
            Activator = new ViewModelActivator();
            dialogBox = Locator.Current.GetService<IStandardMessageBoxService>();
            // Starts false so the commands follow their flags from the outset; disposed with the
            // shell.
            transitionSubject = new BehaviorSubject<bool>(false).DisposeWith(disposables);
            UserServices = UserServices.Instance;
            PlayerSettings = Locator.Current.GetService<PlayerSettings>();
            ThrowToCastControl = Locator.Current.GetService<ThrowToCastController>();
            LibraryViewModel = Locator.Current.GetService<LibraryViewModel>();
            Tools = Locator.Current.GetService<ToolsViewModel>();
            // Registers the library as the current one in AppInfo, which
            // UpdateActivityStatusOnLibraryMediaItems and the file imports read.
            AppInfo.Instance.CurrentLibraryVM = LibraryViewModel;
            // Menu and launcher view models receive this shell and are disposed with it.
            MenuViewModel = new ShellContentMenuViewModel(this).DisposeWith(disposables);
            LauncherViewModel = new LauncherViewModel(this, null).DisposeWith(disposables);

            // ExecutionAndPublication makes concurrent first accesses share one instance and run
            // the factory once.
            lobbyViewModel = new Lazy<MainMenuViewModel>(() => Locator.Current.GetService<MainMenuViewModel>(), LazyThreadSafetyMode.ExecutionAndPublication);
            speechViewModel = new Lazy<SpeechMenuViewModel>(() => Locator.Current.GetService<SpeechMenuViewModel>(), LazyThreadSafetyMode.ExecutionAndPublication);
            // Factories that build with new register the instance in disposables at creation time,
            // so only instances actually created are disposed.
            browserViewModel = new Lazy<LauncherWebControlViewModel>(() => new LauncherWebControlViewModel().DisposeWith(disposables), LazyThreadSafetyMode.ExecutionAndPublication);
            stageViewModel = new Lazy<StageViewModel>(() => new StageViewModel().DisposeWith(disposables), LazyThreadSafetyMode.ExecutionAndPublication);
            scribbleViewModel = new Lazy<ScribbleViewModel>(() => new ScribbleViewModel().DisposeWith(disposables), LazyThreadSafetyMode.ExecutionAndPublication);
            huddleViewModel = new Lazy<HuddleViewModel>(() => new HuddleViewModel().DisposeWith(disposables), LazyThreadSafetyMode.ExecutionAndPublication);
            layoutManager = new Lazy<LayoutManagerViewModel>(() => Locator.Current.GetService<LayoutManagerViewModel>());
            customPopupLayerService = new Lazy<CustomPopupLayerService>(() => Locator.Current.GetService<CustomPopupLayerService>(), LazyThreadSafetyMode.ExecutionAndPublication);

            // Set through the property before the machine exists; the machine's state accessor
            // then reads this value, so it starts in LauncherMain.
            CurrentState = ShellState.LauncherMain;

            // Keeps browser visibility, help and tour context and the tools panel in step with the
            // displayed view model; Scribble returns early so ShowTools stays true, every other
            // case falls through and hides the tools.
            this.WhenAnyValue(x => x.CurrentViewModel)
                .Subscribe(x =>
                {
                    // The web browser service is told whether the browser view model is the one
                    // displayed.
                    Locator.Current.GetService<WebBrowserService>().BrowserShowing = x is LauncherWebControlViewModel;
                    if (CurrentViewModel is LauncherViewModel)
                    {
                        currentHelpContext = currentTourContext = AppContext.Launcher;
                    }
                    else if (CurrentViewModel is MainMenuViewModel)
                    {
                        currentHelpContext = currentTourContext = AppContext.Lobby;
                    }
                    else if (CurrentViewModel is StageViewModel)
                    {
                        currentHelpContext = currentTourContext = AppContext.Stage;
                    }
                    else if (CurrentViewModel is ScribbleViewModel)
                    {
                        currentHelpContext = currentTourContext = AppContext.Scribble;
                        ShowTools = true;
                        return;
                    }
                    else if (CurrentViewModel is LauncherWebControlViewModel)
                    {
                        // Only the help context changes for the browser, so the tour context keeps
                        // the previous screen's value.
                        currentHelpContext = AppContext.Browser;
                    }

                    ShowTools = false;
                })
                .DisposeWith(disposables);

            // Only webcams that are not capture devices and sit in the shell's own Items are
            // removed here; the flags are set before Dispose and the library's active markers are
            // recomputed afterwards.
            MessageBus.Current.Listen<RemoveMediaItemEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(e =>
                {
                    if (e.MediaItemViewModel is WebcamConnectionViewModel webcam && !webcam.IsCaptureDevice && Items.Contains(webcam))
                    {
                        Items.Remove(webcam);
                        webcam.WasRemoved = true;
                        webcam.IsOnCanvas = false;
                        webcam.Dispose();
                        UpdateActivityStatusOnLibraryMediaItems();
                    }
                })
                .DisposeWith(disposables);

            // Maps ShowLibrary onto library tabs: ShowConfTab limits the library to the conference
            // tab and selects it, ShowNoTabs hides every tab, and any other value, Hide included,
            // enables all four tabs.
            this.WhenAnyValue(x => x.ShowLibrary)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(show =>
                {
                    if (show == LibraryState.ShowConfTab)
                    {
                        LibraryViewModel.LibraryTabs = LibraryTabEnum.ConferenceTab;
                        LibraryViewModel.SelectedTab = LibraryViewModel.ConferenceTab;
                        return;
                    }

                    if (show == LibraryState.ShowNoTabs)
                    {
                        LibraryViewModel.LibraryTabs = LibraryTabEnum.None;
                        return;
                    }

                    LibraryViewModel.LibraryTabs = LibraryTabEnum.MediaTab | LibraryTabEnum.DeviceTab | LibraryTabEnum.ConferenceTab | LibraryTabEnum.SharedMediaTab;
                })
                .DisposeWith(disposables);

            // Workspace loads announced on the message bus run the first-entry dialogs in
            // HandleWorkspaceEntry on the main thread.
            MessageBus.Current.Listen<WorkspaceLoadCompletedEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async x => await HandleWorkspaceEntry())
                .DisposeWith(disposables);

            // The launcher is shown before any transition has run, matching the initial
            // LauncherMain state.
            CurrentViewModel = LauncherViewModel;

            // External state storage: the machine reads and writes CurrentState, so every state
            // change raises a property change for bindings.
            stateMachine = new StateMachine<ShellState, ShellTrigger>(() => CurrentState, s => CurrentState = s);

            // Launcher, Lobby and Workspace are superstates; their entry and exit actions run only
            // when a move crosses from one of them into another, not between two substates of the
            // same one.
            stateMachine.Configure(ShellState.Launcher)
                .OnEntryAsync(Enter_Launcher)
                .OnExitAsync(Exit_Launcher);

            stateMachine.Configure(ShellState.Lobby)
                .OnEntryAsync(Enter_Lobby)
                .OnExitAsync(Exit_Lobby);

            stateMachine.Configure(ShellState.Workspace)
                .OnEntryAsync(Enter_Workspace)
                .OnExitAsync(Exit_Workspace);

            // Each leaf state maps a user trigger to a Transition_* state rather than to the
            // target; that state's entry action swaps views and then fires Continue to reach the
            // target or Cancel to come back here. Ignore(Leave) lets Leave be fired here without
            // changing state.
            stateMachine.Configure(ShellState.LauncherMain)
                .SubstateOf(ShellState.Launcher)
                .Ignore(ShellTrigger.Leave)
                .Permit(ShellTrigger.Browser, ShellState.Transition_LauncherMain_LauncherBrowser)
                .Permit(ShellTrigger.Stage, ShellState.Transition_LauncherMain_LobbyMain_Via_Stage)
                .Permit(ShellTrigger.Scribble, ShellState.Transition_LauncherMain_LobbyMain_Via_Scribble)
                .Permit(ShellTrigger.Huddle, ShellState.Transition_LauncherMain_LauncherHuddle)
                .Permit(ShellTrigger.Speech, ShellState.Transition_LauncherMain_LobbySpeech)
                .OnEntryAsync(Enter_LauncherMain);

            stateMachine.Configure(ShellState.LauncherBrowser)
                .SubstateOf(ShellState.Launcher)
                .Ignore(ShellTrigger.Leave)
                .Permit(ShellTrigger.Back, ShellState.Transition_LauncherBrowser_LauncherMain)
                .OnEntryAsync(Enter_LauncherBrowser)
                .OnExitAsync(Exit_LauncherBrowser);

            stateMachine.Configure(ShellState.LauncherHuddle)
                .SubstateOf(ShellState.Launcher)
                .Permit(ShellTrigger.Leave, ShellState.Transition_LauncherHuddle_LauncherMain_Via_Leave)
                .Permit(ShellTrigger.Back, ShellState.Transition_LauncherHuddle_LauncherMain_Via_Back)
                .OnEntryAsync(Enter_LauncherHuddle);

            // Select and Stage both lead to the stage workspace; ProcessSelectCommand only checks
            // Select and then fires Stage or Scribble itself.
            stateMachine.Configure(ShellState.LobbyMain)
                .SubstateOf(ShellState.Lobby)
                .Ignore(ShellTrigger.Leave)
                .Permit(ShellTrigger.Back, ShellState.Transition_LobbyMain_LauncherMain)
                .Permit(ShellTrigger.Select, ShellState.Transition_LobbyMain_WorkspaceStage)
                .Permit(ShellTrigger.Stage, ShellState.Transition_LobbyMain_WorkspaceStage)
                .Permit(ShellTrigger.Scribble, ShellState.Transition_LobbyMain_WorkspaceScribble)
                .OnEntryAsync(Enter_LobbyMain);

            stateMachine.Configure(ShellState.LobbySpeech)
                .SubstateOf(ShellState.Lobby)
                .Ignore(ShellTrigger.Leave)
                .Permit(ShellTrigger.Back, ShellState.Transition_LobbySpeech_LauncherMain)
                .Permit(ShellTrigger.Speech, ShellState.Transition_LobbySpeech_WorkspaceSpeech)
                .OnEntryAsync(Enter_LobbySpeech);

            stateMachine.Configure(ShellState.WorkspaceBrowser)
                .SubstateOf(ShellState.Workspace)
                .Ignore(ShellTrigger.Leave)
                .Permit(ShellTrigger.Back, ShellState.Transition_WorkspaceBrowser_LobbyMain)
                .Permit(ShellTrigger.Stage, ShellState.Transition_WorkspaceBrowser_WorkspaceStage)
                .Permit(ShellTrigger.Scribble, ShellState.Transition_WorkspaceBrowser_WorkspaceScribble)
                .Permit(ShellTrigger.Huddle, ShellState.Transition_WorkspaceBrowser_WorkspaceHuddle)
                .OnEntryAsync(Enter_WorkspaceBrowser)
                .OnExitAsync(Exit_WorkspaceBrowser);

            stateMachine.Configure(ShellState.WorkspaceStage)
                .SubstateOf(ShellState.Workspace)
                .Ignore(ShellTrigger.Leave)
                .Permit(ShellTrigger.Back, ShellState.Transition_WorkspaceStage_LobbyMain)
                .Permit(ShellTrigger.Browser, ShellState.Transition_WorkspaceStage_WorkspaceBrowser)
                .Permit(ShellTrigger.Scribble, ShellState.Transition_WorkspaceStage_WorkspaceScribble)
                .Permit(ShellTrigger.Huddle, ShellState.Transition_WorkspaceStage_WorkspaceHuddle)
                .OnEntryAsync(Enter_WorkspaceStage);

            stateMachine.Configure(ShellState.WorkspaceScribble)
                .SubstateOf(ShellState.Workspace)
                .Ignore(ShellTrigger.Leave)
                .Permit(ShellTrigger.Back, ShellState.Transition_WorkspaceScribble_LobbyMain)
                .Permit(ShellTrigger.Browser, ShellState.Transition_WorkspaceScribble_WorkspaceBrowser)
                .Permit(ShellTrigger.Stage, ShellState.Transition_WorkspaceScribble_WorkspaceStage)
                .Permit(ShellTrigger.Huddle, ShellState.Transition_WorkspaceScribble_WorkspaceHuddle)
                .OnEntryAsync(Enter_WorkspaceScribble);

            // Leave picks its target when fired: Scribble or Browser if previousAppId names one,
            // otherwise Stage, including while previousAppId is still Unknown.
            stateMachine.Configure(ShellState.WorkspaceHuddle)
                .SubstateOf(ShellState.Workspace)
                .PermitDynamic(ShellTrigger.Leave, () =>
                {
                    switch (previousAppId)
                    {
                        case AppID.Scribble:
                            return ShellState.Transition_WorkspaceHuddle_WorkspaceScribble;
                        case AppID.Browser:
                            return ShellState.Transition_WorkspaceHuddle_WorkspaceBrowser;
                        default:
                            return ShellState.Transition_WorkspaceHuddle_WorkspaceStage;
                    }
                })
                .Permit(ShellTrigger.Back, ShellState.Transition_WorkspaceHuddle_LobbyMain)
                .Permit(ShellTrigger.Browser, ShellState.Transition_WorkspaceHuddle_WorkspaceBrowser)
                .Permit(ShellTrigger.Stage, ShellState.Transition_WorkspaceHuddle_WorkspaceStage)
                .Permit(ShellTrigger.Scribble, ShellState.Transition_WorkspaceHuddle_WorkspaceScribble)
                .OnEntryAsync(Enter_WorkspaceHuddle);

            stateMachine.Configure(ShellState.WorkspaceSpeech)
                .SubstateOf(ShellState.Workspace)
                .Ignore(ShellTrigger.Leave)
                .Permit(ShellTrigger.Back, ShellState.Transition_WorkspaceSpeech_LobbySpeech)
                .OnEntryAsync(Enter_WorkspaceSpeech);

            // Each call creates a transition state under the source's superstate; Continue goes to
            // the third argument, Cancel returns to the fourth, and the last argument is the entry
            // action doing the work. Crossing into another superstate on Continue therefore runs
            // that superstate's exit and entry actions.
            ConfigureTransition(ShellState.Transition_LauncherMain_LauncherBrowser, ShellState.Launcher, ShellState.LauncherBrowser, ShellState.LauncherMain, Enter_Transistion_LauncherMain_LauncherBrowser);
            ConfigureTransition(ShellState.Transition_LauncherBrowser_LauncherMain, ShellState.Launcher, ShellState.LauncherMain, ShellState.LauncherBrowser, Enter_Transistion_LauncherBrowser_LauncherMain);
            ConfigureTransition(ShellState.Transition_LauncherMain_LobbyMain_Via_Stage, ShellState.Launcher, ShellState.LobbyMain, ShellState.LauncherMain, Enter_Transition_LauncherMain_LobbyMain_Via_Stage);
            ConfigureTransition(ShellState.Transition_LauncherMain_LobbyMain_Via_Scribble, ShellState.Launcher, ShellState.LobbyMain, ShellState.LauncherMain, Enter_Transition_LauncherMain_LobbyMai_Via_Scribble);
            ConfigureTransition(ShellState.Transition_LauncherMain_LauncherHuddle, ShellState.Launcher, ShellState.LauncherHuddle, ShellState.LauncherMain, Enter_Transistion_LauncherMain_LauncherHuddle);
            ConfigureTransition(ShellState.Transition_LauncherMain_LobbySpeech, ShellState.Launcher, ShellState.LobbySpeech, ShellState.LauncherMain, Enter_Transistion_LauncherMain_LobbySpeech);
            ConfigureTransition(ShellState.Transition_LauncherHuddle_LauncherMain_Via_Back, ShellState.Launcher, ShellState.LauncherMain, ShellState.LauncherHuddle, Enter_Transistion_LauncherHuddle_LauncherMain_Via_Back);
            ConfigureTransition(ShellState.Transition_LauncherHuddle_LauncherMain_Via_Leave, ShellState.Launcher, ShellState.LauncherMain, ShellState.LauncherHuddle, Enter_Transistion_LauncherHuddle_LauncherMain_Via_Leave);
            ConfigureTransition(ShellState.Transition_LobbyMain_LauncherMain, ShellState.Lobby, ShellState.LauncherMain, ShellState.LobbyMain, Enter_Transition_LobbyMain_LauncherMain);
            ConfigureTransition(ShellState.Transition_LobbyMain_WorkspaceStage, ShellState.Lobby, ShellState.WorkspaceStage, ShellState.LobbyMain, Enter_Transition_LobbyMain_WorkspaceStage);
            ConfigureTransition(ShellState.Transition_LobbyMain_WorkspaceScribble, ShellState.Lobby, ShellState.WorkspaceScribble, ShellState.LobbyMain, Enter_Transition_LobbyMain_WorkspaceScribble);
            ConfigureTransition(ShellState.Transition_LobbySpeech_WorkspaceSpeech, ShellState.Lobby, ShellState.WorkspaceSpeech, ShellState.LobbySpeech, Enter_Transition_LobbySpeech_WorkspaceSpeech);
            ConfigureTransition(ShellState.Transition_LobbySpeech_LauncherMain, ShellState.Lobby, ShellState.LauncherMain, ShellState.LobbySpeech, Enter_Transition_LobbySpeech_LauncherMain);
            ConfigureTransition(ShellState.Transition_WorkspaceBrowser_WorkspaceStage, ShellState.Workspace, ShellState.WorkspaceStage, ShellState.WorkspaceBrowser, Enter_Transition_WorkspaceBrowser_WorkspaceStage);
            ConfigureTransition(ShellState.Transition_WorkspaceBrowser_WorkspaceScribble, ShellState.Workspace, ShellState.WorkspaceScribble, ShellState.WorkspaceBrowser, Enter_Transition_WorkspaceBrowser_WorkspaceScribble);
            ConfigureTransition(ShellState.Transition_WorkspaceBrowser_WorkspaceHuddle, ShellState.Workspace, ShellState.WorkspaceHuddle, ShellState.WorkspaceBrowser, Enter_Transition_WorkspaceBrowser_WorkspaceHuddle);
            ConfigureTransition(ShellState.Transition_WorkspaceBrowser_LobbyMain, ShellState.Workspace, ShellState.LobbyMain, ShellState.WorkspaceBrowser, Enter_Transition_WorkspaceBrowser_LobbyMain);
            ConfigureTransition(ShellState.Transition_WorkspaceStage_WorkspaceBrowser, ShellState.Workspace, ShellState.WorkspaceBrowser, ShellState.WorkspaceStage, Enter_Transition_WorkspaceStage_WorkspaceBrowser);
            ConfigureTransition(ShellState.Transition_WorkspaceStage_WorkspaceScribble, ShellState.Workspace, ShellState.WorkspaceScribble, ShellState.WorkspaceStage, Enter_Transition_WorkspaceStage_WorkspaceScribble);
            ConfigureTransition(ShellState.Transition_WorkspaceStage_WorkspaceHuddle, ShellState.Workspace, ShellState.WorkspaceHuddle, ShellState.WorkspaceStage, Enter_Transition_WorkspaceStage_WorkspaceHuddle);
            ConfigureTransition(ShellState.Transition_WorkspaceStage_LobbyMain, ShellState.Workspace, ShellState.LobbyMain, ShellState.WorkspaceStage, Enter_Transition_WorkspaceStage_LobbyMain);
            ConfigureTransition(ShellState.Transition_WorkspaceScribble_WorkspaceBrowser, ShellState.Workspace, ShellState.WorkspaceBrowser, ShellState.WorkspaceScribble, Enter_Transition_WorkspaceScribble_WorkspaceBrowser);
            ConfigureTransition(ShellState.Transition_WorkspaceScribble_WorkspaceStage, ShellState.Workspace, ShellState.WorkspaceStage, ShellState.WorkspaceScribble, Enter_Transition_WorkspaceScribble_WorkspaceStage);
            ConfigureTransition(ShellState.Transition_WorkspaceScribble_WorkspaceHuddle, ShellState.Workspace, ShellState.WorkspaceHuddle, ShellState.WorkspaceScribble, Enter_Transition_WorkspaceScribble_WorkspaceHuddle);
            ConfigureTransition(ShellState.Transition_WorkspaceScribble_LobbyMain, ShellState.Workspace, ShellState.LobbyMain, ShellState.WorkspaceScribble, Enter_Transition_WorkspaceScribble_LobbyMain);
            ConfigureTransition(ShellState.Transition_WorkspaceHuddle_WorkspaceBrowser, ShellState.Workspace, ShellState.WorkspaceBrowser, ShellState.WorkspaceHuddle, Enter_Transition_WorkspaceHuddle_WorkspaceBrowser);
            ConfigureTransition(ShellState.Transition_WorkspaceHuddle_WorkspaceStage, ShellState.Workspace, ShellState.WorkspaceStage, ShellState.WorkspaceHuddle, Enter_Transition_WorkspaceHuddle_WorkspaceStage);
            ConfigureTransition(ShellState.Transition_WorkspaceHuddle_WorkspaceScribble, ShellState.Workspace, ShellState.WorkspaceScribble, ShellState.WorkspaceHuddle, Enter_Transition_WorkspaceHuddle_WorkspaceScribble);
            ConfigureTransition(ShellState.Transition_WorkspaceHuddle_LobbyMain, ShellState.Workspace, ShellState.LobbyMain, ShellState.WorkspaceHuddle, Enter_Transition_WorkspaceHuddle_LobbyMain);
            ConfigureTransition(ShellState.Transition_WorkspaceSpeech_LobbySpeech, ShellState.Workspace, ShellState.LobbySpeech, ShellState.WorkspaceSpeech, Enter_Transition_WorkspaceSpeech_LobbySpeech);

            // Runs on each activation of the view: subscriptions go into d and end on
            // deactivation, the current view model and view reload their state, and the disposable
            // added last saves that state when activation ends.
            this.WhenActivated(async (CompositeDisposable d) =>
            {
                Locator.Current.GetService<IAudioVideoDeviceService>().VideoDeviceConnected
                    .Subscribe(async device =>
                    {
                        // Devices announced while the app is still starting are ignored.
                        if (App.STARTUP_IN_PROGRESS)
                        {
                            return;
                        }

                        PlayerSettings settings = Locator.Current.GetService<PlayerSettings>();

                        // A device counts as known when its moniker matches the video part of any
                        // configured conference or capture combo; only unknown devices prompt for
                        // setup.
                        ConferenceDeviceCombo conferenceDevice = settings.ConferenceDeviceCollection.Where(x => x.Video.Moniker == device.Moniker).FirstOrDefault();
                        CaptureDeviceCombo captureDevice = settings.CaptureDeviceCollection.Where(x => x.Video.Moniker == device.Moniker).FirstOrDefault();

                        if (conferenceDevice == null && captureDevice == null)
                        {
                            StandardMessageBoxResult result = await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(device.Name, LocalizationProviderHelper.GetLocalizedValue<string>("SetupPresentationCamera") + "?", StandardMessageBoxButton.YesNo, StandardMessageBoxImage.Question, true);
                            // Yes or OK opens camera settings with the new device already chosen;
                            // any other answer leaves it unconfigured, and the prompt comes back
                            // the next time that device connects.
                            if (result == StandardMessageBoxResult.OK || result == StandardMessageBoxResult.Yes)
                            {
                                await Locator.Current.GetService<ConferenceDeviceSettingsViewModel>().OpenCamSettingsDirectlyAndAddDevice(true, device);
                            }
                        }
                    })
                    .DisposeWith(d);

                // Library toolbar buttons: screenshot flashes the screen, home runs the left
                // navigation's HomeCommand with errors ignored, and mirror screen forwards the
                // parameter to ScreenMirror.
                MessageBus.Current.Listen<LibraryButtonEvent>()
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(x =>
                    {
                        if (x.Command == LibraryCommands.Screenshot)
                        {
                            // The flash lasts FadeTime (300 ms); the timer's own subscription is
                            // disposed from inside its callback once Flash has been reset.
                            Flash = true;
                            IDisposable dispose = null;
                            dispose = Observable.Timer(FadeTime).Subscribe(t =>
                            {
                                Flash = false;
                                dispose.Dispose();
                            });
                        }
                        else if (x.Command == LibraryCommands.Home)
                            Locator.Current.GetService<SideNav.LeftSideNavViewModel>().HomeCommand.Execute().Subscribe(_ => { }, _ => { });
                        else if (x.Command == LibraryCommands.MirrorScreen)
                            ScreenMirror.Execute((LibraryButtonEvent.ScreenMirrorInfo)x.Parameter).Subscribe();
                    })
                    .DisposeWith(d);

                // Awaited inside the activation block, so the current view model's LoadAsync runs
                // before the save-on-deactivate disposable is registered.
                await LoadCurrentStateAsync();

                Disposable.Create(async () => await SaveCurrentStateAsync()).DisposeWith(d);
            });

            // Fills the CanExecute flags for the initial LauncherMain state before the commands
            // below start observing them.
            UpdateCommandStates();

            // Switching to the media or shared media tab recomputes which library items are on the
            // canvas.
            appInfo.WhenAnyValue(x => x.CurrentLibraryTab)
                .Subscribe(currentLibraryTab =>
                {
                    if (currentLibraryTab == LibraryTabEnum.MediaTab || currentLibraryTab == LibraryTabEnum.SharedMediaTab)
                    {
                        UpdateActivityStatusOnLibraryMediaItems();
                    }
                })
                .DisposeWith(disposables);

            // Pattern repeated for each navigation command: enabled only while its flag is true
            // and no transition is running, with the result delivered on the main thread.
            IObservable<bool> canBack = this.WhenAnyValue(x => x.CanExecuteBack)
                .CombineLatest(transitionSubject, (enabled, transitioning) => enabled && !transitioning)
                .ObserveOn(RxApp.MainThreadScheduler);
            BackCommand = ReactiveCommand.CreateFromTask(ProcessBackCommand, canBack).DisposeWith(disposables);

            IObservable<bool> canSelect = this.WhenAnyValue(x => x.CanExecuteSelect)
                .CombineLatest(transitionSubject, (enabled, transitioning) => enabled && !transitioning)
                .ObserveOn(RxApp.MainThreadScheduler);
            SelectCommand = ReactiveCommand.CreateFromTask<PresentationModel, bool>(ProcessSelectCommand, canSelect).DisposeWith(disposables);

            IObservable<bool> canStage = this.WhenAnyValue(x => x.CanExecuteStage)
                .CombineLatest(transitionSubject, (enabled, transitioning) => enabled && !transitioning)
                .ObserveOn(RxApp.MainThreadScheduler);
            StageCommand = ReactiveCommand.CreateFromTask(ProcessStageCommand, canStage).DisposeWith(disposables);

            IObservable<bool> canSpeech = this.WhenAnyValue(x => x.CanExecuteSpeech)
                .CombineLatest(transitionSubject, (enabled, transitioning) => enabled && !transitioning)
                .ObserveOn(RxApp.MainThreadScheduler);
            SpeechCommand = ReactiveCommand.CreateFromTask<Unit>(ProcessSpeechCommand, canSpeech).DisposeWith(disposables);

            IObservable<bool> canScribble = this.WhenAnyValue(x => x.CanExecuteScribble)
                .CombineLatest(transitionSubject, (enabled, transitioning) => enabled && !transitioning)
                .ObserveOn(RxApp.MainThreadScheduler);
            ScribbleCommand = ReactiveCommand.CreateFromTask(ProcessScribbleCommand, canScribble).DisposeWith(disposables);

            IObservable<bool> canLeave = this.WhenAnyValue(x => x.CanExecuteLeave)
                .CombineLatest(transitionSubject, (enabled, transitioning) => enabled && !transitioning)
                .ObserveOn(RxApp.MainThreadScheduler);
            LeaveCommand = ReactiveCommand.CreateFromTask(ProcessLeaveCommand, canLeave).DisposeWith(disposables);

            IObservable<bool> canBrowser = this.WhenAnyValue(x => x.CanExecuteBrowser)
                .CombineLatest(transitionSubject, (enabled, transitioning) => enabled && !transitioning)
                .ObserveOn(RxApp.MainThreadScheduler);
            BrowserCommand = ReactiveCommand.CreateFromTask<string>(ProcessBrowserCommand, canBrowser).DisposeWith(disposables);

            // Resolved here because ExplorerCommand's lambda uses it.
            menuService = Locator.Current.GetService<IApplicationMenuService>();

            // Wraps the lobby switch in the menu service's start and end calls with a 250 ms
            // delay, then waits that delay once more before clearing the current presentation.
            ExplorerCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                int delay = 250;
                await menuService.RequestToLobbyFromAppStart(delay);
                await ProcessExplorer();
                await menuService.RequestToLobbyFromAppEnd(delay);
                await Task.Delay(delay);
                AppInfo.Instance.CurrentPresentation = null;
            }).DisposeWith(disposables);

            // Marks the player as in a presentation and asks the lobby view model to edit the
            // current one; errors from that command are swallowed by the empty error handler.
            SelectSettingsCommand = ReactiveCommand.Create(() =>
            {
                PlayerSettings.IsInPresentation = true;
                Locator.Current.GetService<MainMenuViewModel>().EditPresentation.Execute(AppInfo.Instance.CurrentPresentation).Subscribe(_ => { }, _ => { });
            }).DisposeWith(disposables);

            // Passes each mirror request through unchanged, so subscribers to the command's
            // results receive the same info it was executed with.
            ScreenMirror = ReactiveCommand.CreateFromTask<LibraryButtonEvent.ScreenMirrorInfo, LibraryButtonEvent.ScreenMirrorInfo>(
                async x => await ProcessScreenMirror(x)).DisposeWith(disposables);

            // A home navigation clears the presentation flag and reuses ExplorerCommand to show
            // the lobby.
            MessageBus.Current.Listen<NavigateHomeEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(e =>
                {
                    PlayerSettings.IsInPresentation = false;
                    ExplorerCommand.Execute().Subscribe();
                })
                .DisposeWith(disposables);

            floatingControlToolbarViewModel = new FloatingControlToolbarViewModel(this).DisposeWith(disposables);

            // When IsIwbSku is set, the keyboard upload folder is deleted now and again on
            // disposal, and each FileUploaded event is handled by UploadFiles in between.
            if (AppInfo.Instance.IsIwbSku)
            {
                ServiceManager.FileIO.DeleteFolder(ServiceManager.Keyboard.FileUploadRootFolder);

                Observable.FromEventPattern<FileUploadEventArgs>(
                        (EventHandler<FileUploadEventArgs> handler) => ServiceManager.Keyboard.FileUploaded += handler,
                        (EventHandler<FileUploadEventArgs> handler) => ServiceManager.Keyboard.FileUploaded -= handler)
                    .Subscribe(async e => await UploadFiles(e.Sender, e.EventArgs))
                    .DisposeWith(disposables);

                Disposable.Create(() => ServiceManager.FileIO.DeleteFolder(ServiceManager.Keyboard.FileUploadRootFolder))
                    .DisposeWith(disposables);
            }
        }
        #endregion

        #region PROPERTIES
        public bool TeamsNoiseOverlayRunning
        {
            get => _TeamsNoiseOverlayRunning;
            set => this.RaiseAndSetIfChanged(ref _TeamsNoiseOverlayRunning, value);
        }

        public bool ShowTeanmsNoiseDebugUI
        {
            get => _ShowTeanmsNoiseDebugUI;
            set => this.RaiseAndSetIfChanged(ref _ShowTeanmsNoiseDebugUI, value);
        }

        public AppContext CurrentTourContext => currentTourContext;
        public AppContext CurrentHelpContext => currentHelpContext;

        /// <summary>
        /// Turned on by the screenshot button and off by the FadeTime timer.
        /// </summary>
        public bool Flash
        {
            get => flash;
            set => this.RaiseAndSetIfChanged(ref flash, value);
        }

        /// <summary>
        /// Required by IActivatableViewModel; the WhenActivated block in the constructor hooks into
        /// it.
        /// </summary>
        public ViewModelActivator Activator { get; private set; }

        public ThrowToCastController ThrowToCastControl { get; private set; }
        /// <summary>
        /// Lazy-backed properties create their view model on first read; the ?. only matters after
        /// Dispose has nulled the Lazy fields, when they return null.
        /// </summary>
        public CustomPopupLayerService CustomPopupLayerService => customPopupLayerService?.Value;
        public MainMenuViewModel LobbyViewModel
        {
            get => lobbyViewModel?.Value;
        }
        public SpeechMenuViewModel SpeechViewModel
        {
            get => speechViewModel?.Value;
        }
        public LauncherWebControlViewModel BrowserViewModel
        {
            get => browserViewModel?.Value;
        }

        public StageViewModel StageViewModel
        {
            get => stageViewModel?.Value;
        }
        public ScribbleViewModel ScribbleViewModel
        {
            get => scribbleViewModel?.Value;
        }
        public HuddleViewModel HuddleViewModel
        {
            get => huddleViewModel?.Value;
        }
        public LayoutManagerViewModel LayoutManager
        {
            get => layoutManager?.Value;
        }
        public LibraryViewModel LibraryViewModel
        {
            get => libraryViewModel;
            private set => this.RaiseAndSetIfChanged(ref libraryViewModel, value);
        }
        public bool ShowTools
        {
            get => showTools;
            set => this.RaiseAndSetIfChanged(ref showTools, value);
        }
        public ToolsViewModel Tools
        {
            get => tools;
            set => this.RaiseAndSetIfChanged(ref tools, value);
        }
        public ShellContentMenuViewModel MenuViewModel { get; private set; }
        public LauncherViewModel LauncherViewModel { get; private set; }

        /// <summary>
        /// Written by the state machine's mutator and once in the constructor before the machine
        /// exists.
        /// </summary>
        public ShellState CurrentState
        {
            get => currentState;
            private set => this.RaiseAndSetIfChanged(ref currentState, value);
        }

        public object CurrentViewModel
        {
            get => currentViewModel;
            private set => this.RaiseAndSetIfChanged(ref currentViewModel, value);
        }

        public string SelectedWorkspace
        {
            get => selectedWorkspace;
            private set => this.RaiseAndSetIfChanged(ref selectedWorkspace, value);
        }

        public PlayerSettings PlayerSettings { get; private set; }

        public UserServices UserServices { get; private set; }

        /// <summary>
        /// Set by ProcessSelectCommand and cleared by ProcessExplorer;
        /// SavePresentationDateTimeStamp requires it to be set.
        /// </summary>
        public Models.PresentationModel ActivePresentation
        {
            get => activePresentation;
            set => this.RaiseAndSetIfChanged(ref activePresentation, value);
        }

        public bool FullScreen
        {
            get => fullScreen;
            set => this.RaiseAndSetIfChanged(ref fullScreen, value);
        }

        public bool ShowKeyboardInfo
        {
            get => showKeyboardInfo;
            set => this.RaiseAndSetIfChanged(ref showKeyboardInfo, value);
        }

        public bool ShowDraggingIcon
        {
            get => showDraggingIcon;
            set => this.RaiseAndSetIfChanged(ref showDraggingIcon, value);
        }

        public double DraggingIconOpacity
        {
            get => draggingIconOpacity;
            set => this.RaiseAndSetIfChanged(ref draggingIconOpacity, value);
        }

        public VerticalAlignment DraggingIconAlignment
        {
            get => draggingIconAlignment;
            set => this.RaiseAndSetIfChanged(ref draggingIconAlignment, value);
        }

        public bool EnableDragDrop
        {
            get => enableDragdrop;
            set => this.RaiseAndSetIfChanged(ref enableDragdrop, value);
        }

        public Thickness DragDropMargin
        {
            get => dragDropMargin;
            set => this.RaiseAndSetIfChanged(ref dragDropMargin, value);
        }

        public bool FileDropCopyingInProgress
        {
            get => fileDropCopyingInProgress;
            set => this.RaiseAndSetIfChanged(ref fileDropCopyingInProgress, value);
        }

        /// <summary>
        /// Gathers webcam tiles from the shell's Items, the stage and the current scribble sheet,
        /// using an empty collection where a source is null; Distinct drops a tile found in more
        /// than one list. Reading StageViewModel here creates it if needed.
        /// </summary>
        public IEnumerable<WebcamConnectionViewModel> GetAllCameras()
        {
            return Items
                .Concat(StageViewModel?.Items ?? new ObservableCollectionEx<MediaItemViewModel>())
                .Concat(ScribbleViewModel?.CurrentScribbleSheetViewModel?.Items ?? new ObservableCollectionEx<MediaItemViewModel>())
                .OfType<WebcamConnectionViewModel>()
                .Distinct();
        }

        public ReactiveCommand<LibraryButtonEvent.ScreenMirrorInfo, LibraryButtonEvent.ScreenMirrorInfo> ScreenMirror { get; private set; }

        public ReactiveCommand<Unit, Unit> BackCommand { get; private set; }
        public ReactiveCommand<PresentationModel, bool> SelectCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> SpeechCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> StageCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> ScribbleCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> HuddleCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> LeaveCommand { get; private set; }
        public ReactiveCommand<string, Unit> BrowserCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> ExplorerCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> SelectSettingsCommand { get; set; }

        public IObservable<Unit> UserInactivityTimeoutObservable => userInactivitySubject;

        /// <summary>
        /// Exposes transitionSubject so other code can tell when the shell is mid-transition; new
        /// subscribers get the latest value at once.
        /// </summary>
        public IObservable<bool> Transitioning => this.transitionSubject;

        /// <summary>
        /// True from workspace superstate entry until its exit.
        /// </summary>
        public bool EnableFileTransfer
        {
            get => enableFileTransfer;
            private set => this.RaiseAndSetIfChanged(ref enableFileTransfer, value);
        }

        public LibraryState ShowLibrary
        {
            get => showLibrary;
            private set => this.RaiseAndSetIfChanged(ref showLibrary, value);
        }

        /// <summary>
        /// All private except CanExecuteSpeech, whose getter is public.
        /// </summary>
        private bool CanExecuteBack { get => canExecuteBack; set => this.RaiseAndSetIfChanged(ref canExecuteBack, value); }
        private bool CanExecuteSelect { get => canExecuteSelect; set => this.RaiseAndSetIfChanged(ref canExecuteSelect, value); }

        public bool CanExecuteSpeech { get => canExecuteSpeech; private set => this.RaiseAndSetIfChanged(ref canExecuteSpeech, value); }
        private bool CanExecuteStage { get => canExecuteStage; set => this.RaiseAndSetIfChanged(ref canExecuteStage, value); }
        private bool CanExecuteScribble { get => canExecuteScribble; set => this.RaiseAndSetIfChanged(ref canExecuteScribble, value); }
        private bool CanExecuteHuddle { get => canExecuteHuddle; set => this.RaiseAndSetIfChanged(ref canExecuteHuddle, value); }
        private bool CanExecuteLeave { get => canExecuteLeave; set => this.RaiseAndSetIfChanged(ref canExecuteLeave, value); }
        private bool CanExecuteBrowser { get => canExecuteBrowser; set => this.RaiseAndSetIfChanged(ref canExecuteBrowser, value); }

        /// <summary>
        /// Changed only by QueueIsBusy and DeQueueIsBusy.
        /// </summary>
        public bool IsBusy
        {
            get => isBusy;
            private set => this.RaiseAndSetIfChanged(ref isBusy, value);
        }

        public double IsBusyBackgroundOpacity
        {
            get => _IsBusyBackgroundOpacity;
            set => this.RaiseAndSetIfChanged(ref _IsBusyBackgroundOpacity, value);
        }

        /// <summary>
        /// Cleared when the busy queue empties; several steps set it directly before queuing.
        /// </summary>
        public string IsBusyProgressText
        {
            get => isBusyProgressText;
            set => this.RaiseAndSetIfChanged(ref isBusyProgressText, value);
        }

        /// <summary>
        /// True from Workspace superstate entry until an exit guard clears it; SaveOnAppExitAsync
        /// saves stage and scribble only while it is set.
        /// </summary>
        public bool InWorkspace
        {
            get => inWorkspace;
            private set
            {
                this.RaiseAndSetIfChanged(ref inWorkspace, value);
            }
        }

        /// <summary>
        /// Returns the mirror request unchanged after switching to the UI thread.
        /// </summary>
        private async Task<LibraryButtonEvent.ScreenMirrorInfo> ProcessScreenMirror(LibraryButtonEvent.ScreenMirrorInfo turnOn)
        {
            return await UIThreadHelper.RunAsync(() => turnOn);
        }

        /// <summary>
        /// Sets the busy text before moving back; if Back cannot fire in the current state nothing
        /// moves and the text stays.
        /// </summary>
        public Task ForceBack()
        {
            IsBusyProgressText = NonTranslatedStrings.ReturningToHomeScreen;
            return ProcessBackCommand();
        }

        /// <summary>
        /// Checks CanFire first because Stateless throws on a trigger the current state does not
        /// handle; the same check guards every Process method.
        /// </summary>
        private Task ProcessBackCommand()
        {
            if (!stateMachine.CanFire(ShellTrigger.Back))
            {
                return Task.CompletedTask;
            }

            return stateMachine.FireAsync(ShellTrigger.Back);
        }

        /// <summary>
        /// Select only gates this command; the move itself uses the Stage or Scribble trigger
        /// chosen by defaultAppId. Any other value leaves the shell in the lobby and still returns
        /// true. With no library folders, a warning is shown, no presentation is set and no app
        /// opens.
        /// </summary>
        private async Task<bool> ProcessSelectCommand(Models.PresentationModel presentation)
        {
            if (!stateMachine.CanFire(ShellTrigger.Select))
            {
                return false;
            }

            // hasFolders is captured by the UI-thread lambda and read after it completes, so the
            // move depends on the library state seen on that thread.
            bool hasFolders = false;
            await UIThreadHelper.RunAsync(async () =>
            {
                var library = LibraryViewModel;
                if (library?.Folders is { Count: > 0 })
                {
                    // The first library folder becomes the presentation's root, and the
                    // presentation is published both here and in AppInfo before the scribble data
                    // loads.
                    presentation.RootFolder = library.Folders[0];
                    hasFolders = true;
                    ActivePresentation = presentation;
                    AppInfo.Instance.CurrentPresentation = presentation;
                
                    // Reassigns the library just read, keeping LibraryViewModel and
                    // AppInfo.CurrentLibraryVM on one instance.
                    LibraryViewModel = library;
                    AppInfo.Instance.CurrentLibraryVM = library;

                    IsBusyProgressText = NonTranslatedStrings.Loading;
                    // Reading ScribbleViewModel creates it if needed, and its data loads before
                    // either workspace opens, whichever app defaultAppId chooses.
                    await ScribbleViewModel.LoadData();
                }
                else
                {
                    await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("ProjectHasNoFolders"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning);
                }
            });

            if (!hasFolders)
            {
                return false;
            }

            // defaultAppId comes from the launcher transition taken (Via_Stage or Via_Scribble) or
            // from the last stage or scribble workspace visited.
            switch (defaultAppId)
            {
                case AppID.Scribble:
                    {

                        await stateMachine.FireAsync(ShellTrigger.Scribble);
                        break;
                    }
                case AppID.Stage:
                    {
                        await stateMachine.FireAsync(ShellTrigger.Stage);
                        break;
                    }
            }

            return true;
        }

        //Helps us case from other screens
        public async Task<bool> ProcessSpeechSelect()
        {
            // Public twin of ProcessSpeechCommand that reports whether the Speech trigger was
            // fired.
            if (!stateMachine.CanFire(ShellTrigger.Speech))
            {
                return false;
            }
            await stateMachine.FireAsync(ShellTrigger.Speech);
            return true;
        }

        /// <summary>
        /// Lets other code ask the state machine directly whether a trigger applies in the current
        /// state.
        /// </summary>
        public bool CanFire(ShellTrigger trigger)
        {
            return stateMachine.CanFire(trigger);
        }
        
        private async Task<Unit> ProcessSpeechCommand()
        {
            if (!stateMachine.CanFire(ShellTrigger.Speech))
            {
                return Unit.Default;
            }

            await stateMachine.FireAsync(ShellTrigger.Speech);

            return Unit.Default;
        }

        private Task ProcessStageCommand()
        {
            if (!stateMachine.CanFire(ShellTrigger.Stage))
            {
                return Task.CompletedTask;
            }

            return stateMachine.FireAsync(ShellTrigger.Stage);
        }

        private Task ProcessScribbleCommand()
        {
            if (!stateMachine.CanFire(ShellTrigger.Scribble))
            {
                return Task.CompletedTask;
            }

            return stateMachine.FireAsync(ShellTrigger.Scribble);
        }

        /// <summary>
        /// Opens the browser on the given link (none: the page it shows); the browser state's entry
        /// action applies the link.
        /// </summary>
        private Task ProcessBrowserCommand(string url)
        {
            if (!stateMachine.CanFire(ShellTrigger.Browser))
            {
                return Task.CompletedTask;
            }

            // Whitespace-only input counts as no link and leaves browserUrl as it was.
            if (!string.IsNullOrWhiteSpace(url))
            {
                browserUrl = url;
            }

            return stateMachine.FireAsync(ShellTrigger.Browser);
        }

        private Task ProcessLeaveCommand()
        {
            if (!stateMachine.CanFire(ShellTrigger.Leave))
            {
                return Task.CompletedTask;
            }

            return stateMachine.FireAsync(ShellTrigger.Leave);
        }

        /// <summary>
        /// Shows the no-cameras alert at most once per instance, and only when cameras are
        /// attached, no conference device is configured, the popup setting is on and no attached
        /// camera matches a capture device by moniker. Example: two webcams attached, empty
        /// conference list, one webcam in the capture list: the loop finds it and nothing is shown.
        /// </summary>
        public async Task CheckForCameraConfiguartions()
        {
            IAudioVideoDeviceService avService = Locator.Current.GetService<IAudioVideoDeviceService>();
            PlayerSettings playerSettings = Locator.Current.GetService<PlayerSettings>();

            if (avService.VideoCollection.Count == 0)
            {
                // No cameras attached, so don't show this popup, even if it's enabled.
                return;
            }

            if (playerSettings.ConferenceDeviceCollection.Count > 0 || !playerSettings.ShowNoCamerasConfiguredPopup || cameraSetupDialogShownThisSession)
            {
                // Cameras are configured, or the popup is disabled, or we have already 
                // shown it this session, so don't show the popup window again.
                return;
            }

            // Check that all attached cameras have an entry in settings
            bool found = false;
            // One matching capture device is enough to skip the alert.
            foreach (VideoDevice videoDevice in avService.VideoCollection)
            {
                CaptureDeviceCombo capDevice = playerSettings.CaptureDeviceCollection.Where(x => x.Video.Moniker == videoDevice.Moniker).FirstOrDefault();
                if (capDevice != null)
                {
                    found = true;
                    break;
                }
            }

            if (found)
            {
                return;
            }

            // Set before the dialog is awaited, so a second call while it is open also returns
            // early.
            cameraSetupDialogShownThisSession = true;   // Remember that we've done this; so we only show it once per session.
            IDialogHostService dialogSvc = Locator.Current.GetService<IDialogHostService>();
            NoCamerasConfiguredAlertViewModel noCamVM = Locator.Current.GetService<NoCamerasConfiguredAlertViewModel>();
            StandardMessageBoxResult noCamResult = await dialogSvc.ShowDialogAsync(noCamVM);
            // OK opens camera settings without a preselected device; any other result just closes
            // the alert.
            if (noCamResult == StandardMessageBoxResult.OK)
            {
                // Take the user directly to camera setup with a combobox allowing them to choose 
                // a camera and get a preview of that devices video.
                await Locator.Current.GetService<ConferenceDeviceSettingsViewModel>().OpenCamSettingsDirectlyAndAddDevice(true);
            }
        }

        /// <summary>
        /// Handles WorkspaceLoadCompletedEvent: on the dispatcher it raises the busy overlay under
        /// a fresh key, waits a second, and on the first load of a workspace visit shows that app's
        /// screen-share dialog unless its don't-show-again setting is on, then runs the camera
        /// check.
        /// </summary>
        public async Task HandleWorkspaceEntry()
        {
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                var qObj = new object();
                QueueIsBusy(qObj);

                // Gives the workspace a second to settle while the overlay is up.
                await Task.Delay(1000);

                PlayerSettings playerSettings = Locator.Current.GetService<PlayerSettings>();

                // inWorkspaceAndLoaded is reset by both workspace exit guards, so the dialogs run
                // once per visit; it becomes true even for apps the switch does not list.
                if (playerSettings != null && !inWorkspaceAndLoaded)
                {
                    IEnterWorkspaceDialog enterWorkspaceDialog = Locator.Current.GetService<IEnterWorkspaceDialog>();

                    switch (AppInfo.Instance.CurrentApp)
                    {
                        case AppID.Scribble:
                        {
                            if (!playerSettings.DontShowScreenShareDialogAgain_SCRIBBLE)
                            {
                                await enterWorkspaceDialog.Show(Application.Current.MainWindow,
                                    AppInfo.Instance.CurrentApp);
                            }
                            await CheckForCameraConfiguartions();
                            break;
                        }
                        case AppID.Stage:
                        {
                            if (!playerSettings.DontShowScreenShareDialogAgain_STAGE)
                            {
                                await enterWorkspaceDialog.Show(Application.Current.MainWindow,
                                    AppInfo.Instance.CurrentApp);
                            }
                            await CheckForCameraConfiguartions();
                            break;
                        }
                        case AppID.Pitch:
                        {
                            if (!playerSettings.DontShowScreenShareDialogAgain_PITCH)
                            {
                                await enterWorkspaceDialog.Show(Application.Current.MainWindow,
                                    AppInfo.Instance.CurrentApp);
                            }
                            await CheckForCameraConfiguartions();
                            break;
                        }
                    }
                    inWorkspaceAndLoaded = true;

                }

                // Releases only this call's key; other holders keep the overlay up.
                DeQueueIsBusy(qObj);
            });
        }

        /// <summary>
        /// Progress text is taken only when source is new, while opacity is applied on every call.
        /// Example: QueueIsBusy(a, "Saving") then QueueIsBusy(a, "Other", 0.8) keeps "Saving" but
        /// sets opacity 0.8, and a single DeQueueIsBusy(a) undoes both calls.
        /// </summary>
        public void QueueIsBusy(object source, string progText = null, double bgOpacity = 0.5)
        {
            UIThreadHelper.Run(() =>
            {
                if (!IsBusyQueue.Contains(source))
                {
                    IsBusyProgressText = progText ?? IsBusyProgressText;
                    IsBusyQueue.Add(source);
                }
                IsBusyBackgroundOpacity = bgOpacity;
                if (IsBusyQueue.Count > 0)
                {
                    IsBusy = true;
                }
                else
                {
                    IsBusy = false;
                }
            });
        }

        /// <summary>
        /// Removing an absent source does nothing; the overlay and its text clear only when no
        /// holder is left. Example: with a and b queued, removing a keeps IsBusy true and removing
        /// b clears it.
        /// </summary>
        public void DeQueueIsBusy(object source)
        {
            UIThreadHelper.Run(() =>
            {
                IsBusyQueue.Remove(source);
                if (IsBusyQueue.Count == 0)
                {
                    IsBusyProgressText = string.Empty;
                    IsBusy = false;
                }
            });
        }

        /// <summary>
        /// Shows the EULA until it is accepted for the current RootApplication; acceptance is
        /// recorded as a marker file under ApplicationCommonDataPath in the firstRun folder. The
        /// marker is created only on OK, so declining or failing to write it brings the dialog back
        /// next launch.
        /// </summary>
        public async Task ShowEULA()
        {
            string firstRunPath = System.IO.Path.Combine(AppInfo.Instance.ApplicationCommonDataPath, "firstRun");
            var exists = await IO.Directory.ExistsAsync(firstRunPath);
            if (!exists)
            {
                await IO.Directory.CreateDirectoryAsync(firstRunPath);
            }

            // RootApplication is appended to the marker name, so each root application tracks its
            // own acceptance.
            string checkFile = System.IO.Path.Combine(AppInfo.Instance.ApplicationCommonDataPath, $"firstRun\\firstLaunched{AppInfo.Instance.RootApplication}");

            var firstRunExists = await IO.File.ExistsAsync(checkFile);
            if (firstRunExists)
            {
                return;
            }

            EULADialogViewModel vm = Locator.Current.GetService<EULADialogViewModel>();
            vm.IsFirstLoad = true;
            CustomMessageBoxResult result = await Locator.Current.GetService<IDialogHostService>().ShowDialogAsync(vm);
            if (result == CustomMessageBoxResult.OK)
            {
                try
                {
                    //As first launched has been accepted we can create the tracking file.
                    Fennedor.Helpers.IO.File.Create(checkFile).Dispose();
                }
                catch (Exception ex)
                {
                    // A failed write is logged at Info level and otherwise ignored.
                    LogHost.Log(this).Info(ex, "Unable to save first Launched check file");
                }
            }
        }

        /// <summary>
        /// Shows the start wizard as a fixed 750 by 600 dialog with every window button hidden,
        /// owned by this view model; any failure is logged rather than thrown.
        /// </summary>
        public async Task ShowFirstStartWizard()
        {
            StartWizardViewModel startWizardViewModel = Locator.Current.GetService<StartWizardViewModel>();
            WindowHostSettings windowsSettings = new WindowHostSettings()
            {
                ShowMaxRestoreButton = false,
                ShowMinButton = false,
                ShowFullScreenButton = false,
                ShowCloseButton = false,
                Height = 600,
                Width = 750,
                EnableEnhancedTouch = false,
                DefaultToCenter = false
            };

            try
            {
                await Locator.Current.GetService<IWindowHostService>().ShowDialogAsync(windowsSettings, this,startWizardViewModel);
            }
            catch (Exception exception)
            {
                LogHost.Default.Error(exception, exception.Message, nameof(ShowFirstStartWizard));
            }
        }

        #endregion

        #region STATEMACHINE
        /// <summary>
        /// Every transition state ignores Leave, Back, Browser, Stage and Huddle, so presses during
        /// the move change nothing; Scribble, Speech and Select are not listed, so CanFire answers
        /// false for them and the Process methods return without firing. Only Continue and Cancel
        /// leave the state.
        /// </summary>
        private void ConfigureTransition(ShellState transition, ShellState parent, ShellState onContinue, ShellState onCancel, Func<Task> onEntry)
        {
            stateMachine.Configure(transition)
                .SubstateOf(parent)
                .Ignore(ShellTrigger.Leave)
                .Ignore(ShellTrigger.Back)
                .Ignore(ShellTrigger.Browser)
                .Ignore(ShellTrigger.Stage)
                .Ignore(ShellTrigger.Huddle)
                .Permit(ShellTrigger.Continue, onContinue)
                .Permit(ShellTrigger.Cancel, onCancel)
                .OnEntryAsync(onEntry);
        }

        #region Guards
        /// <summary>
        /// Result of a transition guard: Continue true lets the view swap run and fires Continue,
        /// false skips the swap and fires Cancel.
        /// </summary>
        public struct TransitionResult
        {
            public bool Continue;

            public TransitionResult(bool cont)
            {
                Continue = cont;
            }
        }

        /// <summary>
        /// Fixed guards: the launcher, screen-layout and workspace-entry checks always allow the
        /// move, while CanSwitchToHuddle always refuses it, so each move into a huddle state is
        /// cancelled back to where it started.
        /// </summary>
        private Task<TransitionResult> CanExitToLauncher()
        {
            return Task.FromResult(new TransitionResult(true));
        }

        private Task<TransitionResult> CanSwitchToHuddle()
        {
            return Task.FromResult(new TransitionResult(false));
        }

        private Task<TransitionResult> CanSwitchToScreenLayout()
        {
            return Task.FromResult(new TransitionResult(true));
        }

        private Task<TransitionResult> CanEnterIntoWorkspace()
        {
            return Task.FromResult(new TransitionResult(true));
        }

        /// <summary>
        /// Decides whether the workspace may be left and saves the stage on the way. In Pitch with
        /// a speech device selection open, the ink check is skipped; otherwise a stage with no
        /// inked item besides sticky notes goes straight to saving. With ink, Yes saves and allows,
        /// No refuses, and an error is logged and allows. Each path that saves leaves the overlay
        /// queued under this for Enter_Lobby to release.
        /// </summary>
        private async Task<bool> ConfirmExitFromWorkspace()
        {
            bool bQuit = false;
            IStandardMessageBoxService DialogService = Locator.Current.GetService<IStandardMessageBoxService>();

            bool isSelectingDevice = false;

            //if we are in the PITCH app and the speech window is open whilst we are in stage
            if (AppInfo.Instance.CurrentApp == AppID.Pitch)
            {
                // A null SpeechViewModel yields null here, which == true treats as not selecting.
                if (this.SpeechViewModel?.DialogViewModel.IsSelectingDevice == true)
                {
                    isSelectingDevice = true;
                }
            }

            if (!isSelectingDevice)
            {
                bool showInkWarningDialog = false;

                // Scans the stage items until the first inked item that is not a sticky note; one
                // is enough to ask.
                foreach (MediaItemViewModel vm in this.StageViewModel.Items)
                {
                    //Ignore stickynote inkovery as that been captured already by the runtime
                    if (vm.IsInked && !(vm is StickyNoteViewModel))
                    {
                        showInkWarningDialog = true;
                        break;
                    }
                }

                if (showInkWarningDialog)
                {
                    try
                    {
                        StandardMessageBoxResult result = await DialogService.ShowMessageBoxAsync(string.Empty, LocalizationProviderHelper.GetLocalizedValue<string>("DiscardInk"), StandardMessageBoxButton.YesNo, true);
                        // Yes queues the overlay before saving and leaves it up for the lobby
                        // entry to release.
                        if (result == StandardMessageBoxResult.Yes)
                        {
                            IsBusyProgressText = LocalizationProviderHelper.GetLocalizedValue<string>("SavingStageState");
                            QueueIsBusy(this);
                            await this.StageViewModel.SaveStageWorkspaceAsync();
                            bQuit = true;
                        }
                        else
                        {
                            // No keeps the user in the workspace; DeQueueIsBusy(this) is harmless
                            // when nothing was queued.
                            DeQueueIsBusy(this);
                            bQuit = false;
                        }

                        return bQuit;
                    }
                    catch (Exception ex)
                    {
                        LogHost.Default.Error(ex, ex.Message, nameof(ConfirmExitFromWorkspace));
                        return true;
                    }
                }
            }
            // Reached when no unsaved ink was found or a device is being selected: the stage is
            // saved and leaving is allowed.
            IsBusyProgressText = LocalizationProviderHelper.GetLocalizedValue<string>("SavingStageState");
            QueueIsBusy(this);
            await this.StageViewModel.SaveStageWorkspaceAsync();
            return true;
        }

        /// <summary>
        /// ActivePresentation must be set, since it is stamped before the try. The file at FullName
        /// is then reread as XML, and both it and the in-memory model get a fresh DateTime.Now
        /// before the file is rewritten under the active user's impersonation. Impersonation
        /// failures show the network-lost dialog; other errors are logged.
        /// </summary>
        public async Task SavePresentationDateTimeStamp()
        {
            ActivePresentation.LastOpenedDate = DateTime.Now;

            try
            {
                await AppInfo.Instance.ActiveUser.Impersonate(async () =>
                {
                    var p = Models.Presentation.DeserializeFromXML(ActivePresentation.FullName);
                    p.LastOpenedDate = ActivePresentation.LastOpenedDate = DateTime.Now;
                    await Models.Presentation.SaveToFileAsync(p, ActivePresentation.FullName);
                });
            }
            catch (ImpersonationException)
            {
                await MessageHelper.ShowNetworkConnectionLostDialog();
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, ex.Message, nameof(SavePresentationDateTimeStamp));
            }
        }

        /// <summary>
        /// Guard for leaving the speech workspace: after the exit confirmation it restores toggled
        /// conferencing cameras, stops the background camera, clears workspace items on the UI
        /// thread, sends LeavingWorkspaceEvent and resets both workspace flags. A refusal returns
        /// before anything is cleared.
        /// </summary>
        private async Task<TransitionResult> CanExitFromSpeechWorkspace()
        {
            if (!await ConfirmExitFromWorkspace())
            {
                return new TransitionResult(false);
            }

            await CheckZoomTeamsCameras();

            await Locator.Current.GetService<PitchCameraBackgroundViewModel>().StopCommand.Execute();

            await UIThreadHelper.RunAsync(() => ClearWorkspaceItems());

            MessageBus.Current.SendMessage(new LeavingWorkspaceEvent());

            InWorkspace = false;
            inWorkspaceAndLoaded = false;

            return new TransitionResult(true);
        }

        /// <summary>
        /// Guard for leaving a stage, scribble, huddle or browser workspace for the lobby, run on
        /// the UI thread at ContextIdle priority. A refused confirmation stops it before any
        /// cleanup; otherwise it resets last-manipulated items, restores cameras, stops the
        /// background camera, offers to clear the quick start project, stamps the presentation,
        /// cancels thumbnails, saves scribble and stage, unlocks and saves settings when the lobby
        /// view model resolves, then resets the current app.
        /// </summary>
        private Task<TransitionResult> CanExitFromWorkspace()
        {
            return UIThreadHelper.RunAsyncEx(
                async () =>
                {
                    ServiceManager.Keyboard.UpdateDownloadList(null);

                    MainMenuViewModel mainMenuVM = Locator.Current.GetService<MainMenuViewModel>();

                    if (!await ConfirmExitFromWorkspace())
                        return new TransitionResult(false);

                    // Clears the remembered last-manipulated stage, scribble and camera items
                    // before the workspace is torn down.
                    Fennedor.Reactiv.Controls.ScatterViewHelper.RESET_LAST_STAGE_ITEM_MANIPULATED();
                    Fennedor.Reactiv.Controls.ScatterViewHelper.RESET_LAST_SCRIBBLE_ITEM_MANIPULATED();
                    Fennedor.Reactiv.Controls.ScatterViewHelper.RESET_LAST_CAMERA_ITEM_MANIPULATED();

                    await CheckZoomTeamsCameras();

                    // On returning to lobby stop pitch cam in background if it's running
                    await Locator.Current.GetService<PitchCameraBackgroundViewModel>()?.StopCommand.Execute();

                    await ClearQuickStartWorkspace();

                    IsBusyProgressText = LocalizationProviderHelper.GetLocalizedValue<string>("StoppingThumbnail");
                    // If ConfirmExitFromWorkspace already queued this, the key is present and only
                    // the opacity is reapplied; Enter_Lobby releases it either way.
                    this.QueueIsBusy(this);
                    await this.SavePresentationDateTimeStamp();

                    // Cancel the thumbnail processing because we are exiting.
                    CancelThumbnailProcessing();

                    IsBusyProgressText = LocalizationProviderHelper.GetLocalizedValue<string>("SavingScribbleState");
                    // Scribble and stage then run their own exit work in turn, each under its own
                    // progress text.
                    await this.ScribbleViewModel.OnExitToMenuAsync();

                    IsBusyProgressText = NonTranslatedStrings.ClearingStageBackground;
                    await this.StageViewModel.OnExitToMenuAsync();

                    InWorkspace = false;
                    inWorkspaceAndLoaded = false;  // Specifically used to refer to whether StartWizard has been loaded
                    // Unlocking and the settings save depend on the lobby view model resolving
                    // from the locator; without it both are skipped.
                    if (mainMenuVM != null)
                    {
                        IsBusyProgressText = NonTranslatedStrings.UnlockingPresentation;
                        await mainMenuVM.workspaceLock.UnlockAsync();
                        IsBusyProgressText = LocalizationProviderHelper.GetLocalizedValue<string>("SavingSettings");
                        await this.PlayerSettings.SaveAsync();
                    }

                    IsBusyProgressText = NonTranslatedStrings.SavingPresentationTimestamp;
                    // CurrentApp is reset before LeavingWorkspaceEvent is sent, so listeners see
                    // Unknown.
                    AppInfo.Instance.CurrentApp = AppID.Unknown;
                    MessageBus.Current.SendMessage(new LeavingWorkspaceEvent());

                    return new TransitionResult(true);
                }, DispatcherPriority.ContextIdle);
        }

        //If there are any camera tiles that were marked as muted by zoom or teams, bring these back to life.
        private async Task CheckZoomTeamsCameras()
        {
            // Restores at most one camera per call: LastZoomCameraMonikerToggled is checked first
            // and LastTeamsCameraMonikerToggled only when it is blank. A tile qualifies if it is
            // in the shell's Items, has that moniker, is not video-muted and shows no error. On OK
            // the tile's video mute is toggled and, after 500 ms, the service rescans and toggles
            // its own mute. Both monikers are cleared on every path.
            ZoomTeamsMuteService zoomTeamsMuteService = Locator.Current.GetService<ZoomTeamsMuteService>();

            if (!string.IsNullOrWhiteSpace(zoomTeamsMuteService.LastZoomCameraMonikerToggled))
            {
                WebcamConnectionViewModel camera = Items.OfType<WebcamConnectionViewModel>()
                    .Where(x => x.CamMoniker == zoomTeamsMuteService.LastZoomCameraMonikerToggled && !x.VideoMuted && x.ErrorInformationVisibility != Visibility.Visible).FirstOrDefault();

                if (camera != null)
                {
                    var quest = await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync("Switch Camera back to Zoom?", StandardMessageBoxButton.OKCancel);

                    if (quest == StandardMessageBoxResult.OK)
                    {
                        await camera.ToggleVideoMuteCommand.Execute();
                        await Task.Delay(500);
                        await zoomTeamsMuteService.ScanCommand.Execute();
                        await zoomTeamsMuteService.ToggleZoomMuteCommand.Execute();
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(zoomTeamsMuteService.LastTeamsCameraMonikerToggled))
            {
                WebcamConnectionViewModel camera = Items.OfType<WebcamConnectionViewModel>()
                    .Where(x => x.CamMoniker == zoomTeamsMuteService.LastTeamsCameraMonikerToggled && !x.VideoMuted && x.ErrorInformationVisibility != Visibility.Visible).FirstOrDefault();

                if (camera != null)
                {
                    var quest = await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync("Switch Camera back to Teams?", StandardMessageBoxButton.OKCancel);

                    if (quest == StandardMessageBoxResult.OK)
                    {
                        await camera.ToggleVideoMuteCommand.Execute();
                        await Task.Delay(500);
                        await zoomTeamsMuteService.ScanCommand.Execute();
                        await zoomTeamsMuteService.ToggleTeamsMuteCommand.Execute();
                    }
                }
            }

            zoomTeamsMuteService.LastZoomCameraMonikerToggled = null;
            zoomTeamsMuteService.LastTeamsCameraMonikerToggled = null;
        }

        /// <summary>
        /// Requests cancellation of queued thumbnail work without waiting for it; a missing cache
        /// service is skipped.
        /// </summary>
        private void CancelThumbnailProcessing()
        {
            // Cancel the thumbnail processing because we are exiting.
            var cacheService = Locator.Current.GetService<IReactivCacheQueue>();
            cacheService?.CancelAsync(false).Forget();
        }

        /// <summary>
        /// Called on application exit: saves scribble and stage only while InWorkspace, stamps the
        /// current presentation, and logs then clears the presentation, huddle and screen-record
        /// statistics.
        /// </summary>
        public async Task SaveOnAppExitAsync()
        {
            // Dispose off timers, etc. before returning to menu.
            if (InWorkspace)
            {
                if (ScribbleViewModel != null)
                {
                    IsBusyProgressText = LocalizationProviderHelper.GetLocalizedValue<string>("SavingScribbleState");
                    // The overlay is raised only when a scribble view model exists and stays
                    // queued under this.
                    QueueIsBusy(this);
                    await ScribbleViewModel.SaveOnAppExitAsync();
                }

                if (StageViewModel != null)
                {
                    IsBusyProgressText = LocalizationProviderHelper.GetLocalizedValue<string>("SavingStageState");
                    await StageViewModel.SaveStageWorkspaceAsync();
                }
            }

            if (AppInfo.Instance.CurrentPresentation != null)
            {
                IsBusyProgressText = NonTranslatedStrings.SavingPresentationTimestamp;
                await SavePresentationDateTimeStamp();
            }

            if (AppInfo.Instance.PresentationStats != null)
            {
                // Presentation statistics get the current app before logging; the huddle and
                // screen-record statistics are passed to the logger and cleared without a null
                // check.
                AppInfo.Instance.PresentationStats.Update(AppInfo.Instance.CurrentApp);
                await EventLogHelper.Instance.LogPresentationEndAsync(AppInfo.Instance.PresentationStats);
                AppInfo.Instance.PresentationStats = null;
            }
            await EventLogHelper.Instance.LogHuddleEndAsync(AppInfo.Instance.HuddleStats);
            AppInfo.Instance.HuddleStats = null;

            await EventLogHelper.Instance.LogScreenRecordEndAsync(AppInfo.Instance.ScreenRecordStats);
            AppInfo.Instance.ScreenRecordStats = null;
        }

        /// <summary>
        /// Runs backwards so RemoveAt never shifts an item still to be visited. Before disposal,
        /// mirrors get a volume event of 0, and a document's page or a video's position is copied
        /// into the recent speech with the same ItemPath. The shell's own Items are then emptied
        /// the same way and the stage's annotation strokes cleared.
        /// </summary>
        private void ClearWorkspaceItems()
        {
            for (int i = StageViewModel.Items.Count - 1; i >= 0; i--)
            {
                MediaItemViewModel item = StageViewModel.Items[i];

                if (item is ScreenMirrorConnectionViewModel mirror)
                {
                    MessageBus.Current.SendMessage(new ScreenMirrorVolumeEvent(mirror.ConnectionId, mirror.ConnectionType, 0));
                }
                else if (item is DocumentViewModel dvm)
                {
                    SpeechModel speech = SpeechViewModel.RecentSpeeches.FirstOrDefault(x => x.ItemPath == dvm.AbsolutePath);
                    if (speech != null)
                    {
                        speech.CurrentPage = dvm.CurrentPage;
                    }
                }
                else if (item is VideoItemViewModel vivm)
                {
                    SpeechModel speech = SpeechViewModel.RecentSpeeches.FirstOrDefault(x => x.ItemPath == vivm.AbsolutePath);
                    if (speech != null)
                    {
                        speech.CurrentSeekPosition = vivm.CurrentVideoTimeStamp;
                    }
                }

                StageViewModel.Items.RemoveAt(i);
                item.WasRemoved = true;
                item.Dispose();
            }

            // The shell's own Items go the same way: removed, flagged, then disposed.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                MediaItemViewModel item = Items[i];
                Items.RemoveAt(i);
                item.WasRemoved = true;
                item.Dispose();
            }

            // ?. skips stroke clearing when the stage has no annotation view model.
            StageViewModel.AnnotationViewModel?.ClearStrokesOnExit();
        }

        /// <summary>
        /// Runs on the thread pool. Only for a QuickStart presentation with AutoClearQuickStart on
        /// and IsIwbSku set, it asks the user; Yes empties the DefaultWorkspaceName folder under
        /// the personal documents folder, keeping the folder itself, and deletes the quick start
        /// project file from PublicProjectsRootFolder.
        /// </summary>
        private async Task ClearQuickStartWorkspace()
        {
            await Task.Run(async () =>
            {
                if (AppInfo.Instance.CurrentPresentation != null
                && AppInfo.Instance.CurrentPresentation.Type == PresentationType.QuickStart && PlayerSettings.AutoClearQuickStart && AppInfo.Instance.IsIwbSku)
                {
                    StandardMessageBoxResult clearQuickResult =
                        await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(
                            string.Empty, LocalizationProviderHelper.GetLocalizedValue<string>("ClearQuickStartWorkspace"),
                            StandardMessageBoxButton.YesNo, StandardMessageBoxImage.Error);

                    if (clearQuickResult == StandardMessageBoxResult.Yes)
                    {
                        string myDocs =
                            Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                        string blankProjectFolder =
                            System.IO.Path.Combine(myDocs, AppInfo.Instance.DefaultWorkspaceName);

                        string fullFilePath =
                            System.IO.Path.Combine(AppInfo.Instance.PublicProjectsRootFolder, "Quick Start Project.stage");

                        // Existence is sampled before the folder is emptied, and the project file
                        // is deleted only if it was present at that moment.
                        var existsTest = IO.File.Exists(fullFilePath);

                        if (IO.Directory.Exists(blankProjectFolder))
                        {
                            var files =
                                IO.Directory.GetFiles(blankProjectFolder);

                            foreach (string file in files)
                            {
                                await IO.File.DeleteAsync(file);
                            }

                            var dirs =
                                IO.Directory.GetDirectories(
                                    blankProjectFolder);

                            foreach (string dir in dirs)
                            {
                                await IO.Directory.DeleteAsync(dir,
                                    true);
                            }
                        }

                        if (existsTest)
                        {
                            await IO.File.DeleteAsync(fullFilePath);
                            existsTest = false;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Empty: crossing into or out of the launcher superstate has no work of its own.
        /// </summary>
        private Task Enter_Launcher()
        {
            return UIThreadHelper.RunAsync(() =>
            {
            });
        }

        private Task Exit_Launcher()
        {
            return UIThreadHelper.RunAsync(() =>
            {
            });
        }

        /// <summary>
        /// Runs whenever the machine enters the lobby from another superstate: clears the current
        /// presentation and releases the overlay queued under this by the exit guards or the first
        /// scribble entry.
        /// </summary>
        private Task Enter_Lobby()
        {
            return UIThreadHelper.RunAsync(() =>
            {
                AppInfo.Instance.CurrentPresentation = null;

                DeQueueIsBusy(this);
            });
        }

        private Task Exit_Lobby()
        {
            return UIThreadHelper.RunAsync(() =>
            {
            });
        }

        /// <summary>
        /// Runs on entry into any workspace from outside it. CurrentAppBranding still holds the
        /// lobby's value here, so the status bar setting depends on the lobby just left; the
        /// default home page goes into the browser and browserUrl, so the next browser entry
        /// applies it unless a link replaces it.
        /// </summary>
        private Task Enter_Workspace()
        {
            return UIThreadHelper.RunAsync(() =>
            {
                if (AppInfo.Instance.CurrentAppBranding != AppID.Pitch)
                {
                    Locator.Current.GetService<LayoutManagerViewModel>().VisToggle_ShowRemoteServicesInStatusBar = true;
                }

                EnableFileTransfer = true;
                browserUrl = PlayerSettings.DefaultHomePage;
                BrowserViewModel.Address = PlayerSettings.DefaultHomePage;
                InWorkspace = true;
            });
        }

        /// <summary>
        /// Runs on leaving the workspace superstate: hides the remote services entry, then logs a
        /// clone of the presentation statistics without awaiting it and clears the shared object,
        /// so the logger works on its own copy.
        /// </summary>
        private Task Exit_Workspace()
        {
            return UIThreadHelper.RunAsync(() =>
            {
                Locator.Current.GetService<LayoutManagerViewModel>().VisToggle_ShowRemoteServicesInStatusBar = false;

                if (AppInfo.Instance.PresentationStats != null)
                {
                    AppInfo.Instance.PresentationStats.Update(AppInfo.Instance.CurrentApp);
                    Models.PresentationStatistics clonedStats =
                        AppInfo.Instance.PresentationStats.Clone() as Models.PresentationStatistics;
                    EventLogHelper.Instance.LogPresentationEndAsync(clonedStats);
                    AppInfo.Instance.PresentationStats = null;
                }

                EnableFileTransfer = false;
            });
        }

        /// <summary>
        /// Resets app and branding to Unknown, uses the stage accent for the launcher, and forgets
        /// defaultAppId so the next lobby entry takes it from the transition chosen.
        /// </summary>
        private Task Enter_LauncherMain()
        {
            return UIThreadHelper.RunAsync(() =>
            {
                // Runs first so the launcher commands follow LauncherMain's permits.
                UpdateCommandStates();

                AppInfo.Instance.CurrentApp = AppID.Unknown;
                AppInfo.Instance.CurrentAppBranding = AppID.Unknown;

                (Locator.Current.GetService<IWindowManager>() as AppWindowManager).ChangeAccent(STAGE_UI_COLOR);

                defaultAppId = AppID.Unknown;
            });
        }

        private Task Enter_LauncherBrowser()
        {

            // Command states are refreshed first so Back follows the launcher browser state's
            // permits.
            return UIThreadHelper.RunAsync(() =>
            {
                UpdateCommandStates();

                AppInfo.Instance.CurrentApp = AppID.Browser;
                AppInfo.Instance.CurrentAppBranding = AppID.Browser;

                // A pending address (the link BrowserCommand opens, or a home page left by a
                // workspace visit that never opened the browser) is applied here and consumed.
                if (browserUrl != null)
                {
                    BrowserViewModel.Address = browserUrl;
                    browserUrl = null;
                }

                BrowserViewModel.EnableWebImport = true;
            });
        }

        /// <summary>
        /// Leaving the launcher browser resets its address to the default home page and turns the
        /// on-screen keyboard off.
        /// </summary>
        private Task Exit_LauncherBrowser()
        {
            return UIThreadHelper.RunAsync(() =>
            {
                BrowserViewModel.Address = PlayerSettings.DefaultHomePage;

                HideOnScreenKeyboard();
            });
        }

        private Task Enter_LauncherHuddle()
        {
            return UIThreadHelper.RunAsync(() =>
            {
                UpdateCommandStates();

                AppInfo.Instance.CurrentApp = AppID.Huddle;
                AppInfo.Instance.CurrentAppBranding = AppID.Huddle;
            });
        }

        /// <summary>
        /// defaultAppId, chosen by the launcher transition or the last workspace, becomes the
        /// current app; only Stage and Scribble change the accent, so other values keep the
        /// previous colour.
        /// </summary>
        private Task Enter_LobbyMain()
        {
            return UIThreadHelper.RunAsync(() =>
            {
                UpdateCommandStates();

                AppInfo.Instance.CurrentApp = defaultAppId;
                AppInfo.Instance.CurrentAppBranding = defaultAppId;

                AppWindowManager wm = (Locator.Current.GetService<IWindowManager>() as AppWindowManager);

                if (AppInfo.Instance.CurrentApp == AppID.Stage)
                {
                    wm.ChangeAccent(STAGE_UI_COLOR);
                }
                else if (AppInfo.Instance.CurrentApp == AppID.Scribble)
                {
                    wm.ChangeAccent(SCRIBBLE_UI_COLOR);
                }

                MenuViewModel.CurrentApp = defaultAppId;
                SelectedWorkspace = string.Empty;
            });
        }

        /// <summary>
        /// Starts on the thread pool and posts the speech list update to the UI thread. For each
        /// recent speech without a thumbnail, HasThumbnail is rechecked against the file on disk
        /// while ThumbnailPath is blanked and then set back to the same path, and IsURL is
        /// recomputed from ItemPath. Branding becomes Pitch while CurrentApp takes defaultAppId.
        /// </summary>
        private Task Enter_LobbySpeech()
        {
            return Task.Run(async () =>
            {
                (Locator.Current.GetService<IWindowManager>() as AppWindowManager).ChangeAccent(PITCH_UI_COLOR_LOBBY);

                UpdateCommandStates();

                await UIThreadHelper.RunAsync(async () =>
                {
                    var speeches = Locator.Current.GetService<SpeechMenuViewModel>().RecentSpeeches.Where(x => !x.HasThumbnail);

                    foreach (SpeechModel speech in speeches)
                    {
                        string normalPath = speech.ThumbnailPath;
                        speech.ThumbnailPath = "";
                        speech.HasThumbnail = await Fennedor.Helpers.IO.File.ExistsAsync(normalPath);
                        speech.ThumbnailPath = normalPath;
                        speech.IsURL = ReactivSuite.IsUrlFile(speech.ItemPath);
                    }

                    AppInfo.Instance.CurrentApp = defaultAppId;
                    AppInfo.Instance.CurrentAppBranding = AppID.Pitch;
                    MenuViewModel.CurrentApp = defaultAppId;
                    SelectedWorkspace = string.Empty;
                });
            });
        }

        /// <summary>
        /// Records Browser as previousAppId so Leave from a huddle returns here, and applies a
        /// pending browserUrl once.
        /// </summary>
        private Task Enter_WorkspaceBrowser()
        {
            return UIThreadHelper.RunAsync(() =>
            {
                UpdateCommandStates();

                AppInfo.Instance.CurrentApp = AppID.Browser;
                AppInfo.Instance.CurrentAppBranding = AppID.Browser;
                MenuViewModel.CurrentApp = AppID.Browser;
                previousAppId = AppID.Browser;
                // IsInPresentation is set on every workspace app entry.
                PlayerSettings.IsInPresentation = true;

                if (browserUrl != null)
                {
                    BrowserViewModel.Address = browserUrl;
                    browserUrl = null;
                }

                BrowserViewModel.EnableWebImport = true;
            });
        }

        private Task Exit_WorkspaceBrowser()
        {
            return UIThreadHelper.RunAsync(() =>
            {
            });
        }

        /// <summary>
        /// Used by Exit_LauncherBrowser; reading BrowserViewModel creates it if needed.
        /// </summary>
        public void HideOnScreenKeyboard()
        {
            BrowserViewModel.KeyboardMode = false;
        }

        /// <summary>
        /// The first stage entry of a presentation with project paths clears InitialStageEntry;
        /// previousAppId and defaultAppId both become Stage, so Back to the lobby and a later
        /// Select from it reopen the stage.
        /// </summary>
        private Task Enter_WorkspaceStage()
        {
            return UIThreadHelper.RunAsync(() =>
            {
                if (AppInfo.Instance.CurrentPresentation.InitialStageEntry && AppInfo.Instance.CurrentPresentation.RootProjectPaths.Count > 0)
                {
                    AppInfo.Instance.CurrentPresentation.InitialStageEntry = false;
                }

                (Locator.Current.GetService<IWindowManager>() as AppWindowManager).ChangeAccent(STAGE_UI_COLOR);

                UpdateCommandStates();

                AppInfo.Instance.CurrentApp = AppID.Stage;
                AppInfo.Instance.CurrentAppBranding = AppID.Stage;
                MenuViewModel.CurrentApp = AppID.Stage;
                previousAppId = AppID.Stage;
                defaultAppId = AppID.Stage;
                PlayerSettings.IsInPresentation = true;
            });
        }

        /// <summary>
        /// Everything after the accent change runs inside workspace impersonation. On the first
        /// scribble entry with project paths, the background media listed for the first root path
        /// are downloaded; if that download fails the lambda returns before the app ids and command
        /// states are updated, so they keep their previous values.
        /// </summary>
        private Task Enter_WorkspaceScribble()
        {
            return UIThreadHelper.RunAsync(() =>
            {
                try
                {
                    (Locator.Current.GetService<IWindowManager>() as AppWindowManager).ChangeAccent(SCRIBBLE_UI_COLOR);

                    Fennedor.Helpers.IO.Workspace.Impersonate(async () =>
                    {
                        if (AppInfo.Instance.CurrentPresentation.InitialScribbleEntry && AppInfo.Instance.CurrentPresentation.RootProjectPaths.Count > 0)
                        {
                            AppInfo.Instance.CurrentPresentation.InitialScribbleEntry = false;

                            // T-1363: Download the background media synchronously as we have yet to enable the scribble tab.
                            List<string> scribbleMediaPaths = Models.Presentation.GetScribbleMediaFilePaths(AppInfo.Instance.CurrentPresentation.RootProjectPaths[0]);
                            if (scribbleMediaPaths.Count > 0)
                            {
                                if (!await Fennedor.Helpers.IO.Workspace.EnsureFilesDownloadedAsync(scribbleMediaPaths, false))
                                {
                                    return;
                                }
                            }
                        }

                        UpdateCommandStates();

                        AppInfo.Instance.CurrentApp = AppID.Scribble;
                        AppInfo.Instance.CurrentAppBranding = AppID.Scribble;
                        MenuViewModel.CurrentApp = AppID.Scribble;
                        previousAppId = AppID.Scribble;
                        defaultAppId = AppID.Scribble;
                        PlayerSettings.IsInPresentation = true;
                    });
                }
                catch (Exception ex)
                {
                    LogHost.Log(this).Error(ex);
                }
            });
        }

        /// <summary>
        /// Leaves previousAppId alone, so the PermitDynamic Leave rule still knows the app open
        /// before the huddle.
        /// </summary>
        private Task Enter_WorkspaceHuddle()
        {
            return UIThreadHelper.RunAsync(() =>
            {
                UpdateCommandStates();

                AppInfo.Instance.CurrentApp = AppID.Huddle;
                AppInfo.Instance.CurrentAppBranding = AppID.Huddle;
                MenuViewModel.CurrentApp = AppID.Huddle;
                PlayerSettings.IsInPresentation = true;
            });
        }

        /// <summary>
        /// The help and tour contexts are set here, overriding the Stage context the
        /// CurrentViewModel subscription set when the stage view model was shown during the
        /// transition. A new statistics object is created only if none exists, and the huddle and
        /// screen-record statistics each count one more presentation.
        /// </summary>
        private Task Enter_WorkspaceSpeech()
        {
            return UIThreadHelper.RunAsync(() =>
            {
                AppWindowManager wm =
                    Locator.Current.GetService<IWindowManager>() as AppWindowManager;
                wm.ChangeAccent(PITCH_UI_COLOR);

                UpdateCommandStates();

                AppInfo.Instance.CurrentApp = AppID.Pitch;
                AppInfo.Instance.CurrentAppBranding = AppID.Pitch;

                currentHelpContext = currentTourContext = AppContext.PresentationVideoConferencing;

                MenuViewModel.CurrentApp = AppID.Pitch;
                PlayerSettings.IsInPresentation = true;

                if (AppInfo.Instance.PresentationStats == null)
                {
                    AppInfo.Instance.PresentationStats = new Models.PresentationStatistics();
                    AppInfo.Instance.HuddleStats?.AddPresentation();
                    AppInfo.Instance.ScreenRecordStats?.AddPresentation();
                }
            });
        }

        /// <summary>
        /// Transition entry actions choose the outgoing and incoming view models, the library state
        /// and, where needed, the guard; those with a guard can cancel back to the source state.
        /// </summary>
        private Task Enter_Transistion_LauncherMain_LauncherBrowser()
        {
            return TransitionAsync(LauncherViewModel, BrowserViewModel, LibraryState.Hide, CanSwitchToScreenLayout);
        }

        private Task Enter_Transistion_LauncherBrowser_LauncherMain()
        {
            return TransitionAsync(BrowserViewModel, LauncherViewModel, LibraryState.Hide, CanExitToLauncher);
        }

        /// <summary>
        /// Clears firstTimeLobbyEntry without raising the overlay and makes Stage the lobby's
        /// default app.
        /// </summary>
        private async Task Enter_Transition_LauncherMain_LobbyMain_Via_Stage()
        {

            if (firstTimeLobbyEntry)
            {
                firstTimeLobbyEntry = false;
            }

            defaultAppId = AppID.Stage;

            await TransitionAsync(LauncherViewModel, LobbyViewModel, LibraryState.Hide);
        }

        private Task Enter_Transition_LauncherMain_LobbyMai_Via_Scribble()
        {
            if (firstTimeLobbyEntry)
            {
                // Bug 7426 - Added this to remove the scribble loads jumping about as scribble is 
                // the default entry for IWB but not stage layout
                QueueIsBusy(this);
                firstTimeLobbyEntry = false;
            }

            // Scribble becomes the lobby's default; the overlay raised on the first entry is
            // released by Enter_Lobby.
            defaultAppId = AppID.Scribble;
            return TransitionAsync(LauncherViewModel, LobbyViewModel, LibraryState.Hide);
        }

        private Task Enter_Transition_LobbyMain_LauncherMain()
        {
            return TransitionAsync(LobbyViewModel, LauncherViewModel, LibraryState.Hide);
        }

        private Task Enter_Transition_LobbyMain_WorkspaceStage()
        {
            return TransitionAsync(LobbyViewModel, StageViewModel, LibraryState.ShowAllTabs, CanEnterIntoWorkspace);
        }

        private Task Enter_Transition_LobbyMain_WorkspaceScribble()
        {
            return TransitionAsync(LobbyViewModel, ScribbleViewModel, LibraryState.ShowAllTabs, CanEnterIntoWorkspace);
        }

        /// <summary>
        /// The speech workspace shows StageViewModel with only the conference tab, with no guard.
        /// </summary>
        private Task Enter_Transition_LobbySpeech_WorkspaceSpeech()
        {
            return TransitionAsync(SpeechViewModel, StageViewModel, LibraryState.ShowConfTab);
        }

        private Task Enter_Transition_LobbySpeech_LauncherMain()
        {
            return TransitionAsync(SpeechViewModel, LauncherViewModel, LibraryState.Hide);
        }

        private Task Enter_Transistion_LauncherMain_LauncherHuddle()
        {
            return TransitionAsync(LauncherViewModel, HuddleViewModel, LibraryState.ShowConfTab, CanSwitchToHuddle);
        }

        /// <summary>
        /// The speech lobby also records Stage as default app, which Enter_LobbySpeech copies into
        /// CurrentApp.
        /// </summary>
        private Task Enter_Transistion_LauncherMain_LobbySpeech()
        {
            defaultAppId = AppID.Stage;
            return TransitionAsync(LauncherViewModel, SpeechViewModel, LibraryState.Hide);
        }

        private Task Enter_Transistion_LauncherHuddle_LauncherMain_Via_Back()
        {
            return TransitionAsync(HuddleViewModel, LauncherViewModel, LibraryState.Hide, CanExitToLauncher);
        }

        private Task Enter_Transistion_LauncherHuddle_LauncherMain_Via_Leave()
        {
            return TransitionAsync(HuddleViewModel, LauncherViewModel, LibraryState.Hide, CanSwitchToScreenLayout);
        }

        private Task Enter_Transition_WorkspaceBrowser_WorkspaceStage()
        {
            return TransitionAsync(BrowserViewModel, StageViewModel, LibraryState.ShowAllTabs);
        }

        private Task Enter_Transition_WorkspaceBrowser_WorkspaceScribble()
        {
            return TransitionAsync(BrowserViewModel, ScribbleViewModel, LibraryState.ShowAllTabs);
        }

        private Task Enter_Transition_WorkspaceBrowser_WorkspaceHuddle()
        {
            return TransitionAsync(BrowserViewModel, HuddleViewModel, LibraryState.ShowConfTab, CanSwitchToHuddle);
        }

        /// <summary>
        /// Each workspace app returns to the lobby through CanExitFromWorkspace, so a refusal
        /// cancels back into the app.
        /// </summary>
        private Task Enter_Transition_WorkspaceBrowser_LobbyMain()
        {
            return TransitionAsync(BrowserViewModel, LobbyViewModel, LibraryState.Hide, CanExitFromWorkspace);
        }

        private Task Enter_Transition_WorkspaceStage_WorkspaceBrowser()
        {
            return TransitionAsync(StageViewModel, BrowserViewModel, LibraryState.Hide);
        }

        private Task Enter_Transition_WorkspaceStage_WorkspaceScribble()
        {
            return TransitionAsync(StageViewModel, ScribbleViewModel, LibraryState.ShowAllTabs);
        }

        private Task Enter_Transition_WorkspaceStage_WorkspaceHuddle()
        {
            return TransitionAsync(StageViewModel, HuddleViewModel, LibraryState.ShowConfTab, CanSwitchToHuddle);
        }

        private Task Enter_Transition_WorkspaceStage_LobbyMain()
        {
            return TransitionAsync(StageViewModel, LobbyViewModel, LibraryState.Hide, CanExitFromWorkspace);
        }

        private Task Enter_Transition_WorkspaceScribble_WorkspaceBrowser()
        {
            return TransitionAsync(ScribbleViewModel, BrowserViewModel, LibraryState.Hide);
        }

        private Task Enter_Transition_WorkspaceScribble_WorkspaceStage()
        {
            return TransitionAsync(ScribbleViewModel, StageViewModel, LibraryState.ShowAllTabs);
        }

        private Task Enter_Transition_WorkspaceScribble_WorkspaceHuddle()
        {
            return TransitionAsync(ScribbleViewModel, HuddleViewModel, LibraryState.ShowConfTab, CanSwitchToHuddle);
        }

        private Task Enter_Transition_WorkspaceScribble_LobbyMain()
        {
            return TransitionAsync(ScribbleViewModel, LobbyViewModel, LibraryState.Hide, CanExitFromWorkspace);
        }

        private Task Enter_Transition_WorkspaceHuddle_WorkspaceBrowser()
        {
            // Leaving a huddle uses the always-true screen-layout guard.
            return TransitionAsync(HuddleViewModel, BrowserViewModel, LibraryState.Hide, CanSwitchToScreenLayout);
        }

        private Task Enter_Transition_WorkspaceHuddle_WorkspaceStage()
        {
            return TransitionAsync(HuddleViewModel, StageViewModel, LibraryState.ShowAllTabs, CanSwitchToScreenLayout);
        }

        private Task Enter_Transition_WorkspaceHuddle_WorkspaceScribble()
        {
            return TransitionAsync(HuddleViewModel, ScribbleViewModel, LibraryState.ShowAllTabs, CanSwitchToScreenLayout);
        }

        private Task Enter_Transition_WorkspaceHuddle_LobbyMain()
        {
            return TransitionAsync(HuddleViewModel, LobbyViewModel, LibraryState.Hide, CanExitFromWorkspace);
        }

        private Task Enter_Transition_WorkspaceSpeech_LobbySpeech()
        {
            // The speech workspace leaves through its own guard, CanExitFromSpeechWorkspace.
            return TransitionAsync(StageViewModel, SpeechViewModel, LibraryState.Hide, CanExitFromSpeechWorkspace);
        }
        #endregion
        #region Helper Transition Methods
        /// <summary>
        /// Unguarded move: marks the transition, swaps views, then fires Continue.
        /// </summary>
        private async Task TransitionAsync<FromViewModel, ToViewModel>(FromViewModel fromViewModel, ToViewModel toViewModel, LibraryState showLibrary)
            where FromViewModel : class
            where ToViewModel : class
        {
            await BeginTransitionAsync();
            await ProcessTransitionAsync(fromViewModel, toViewModel, showLibrary);
            await EndTransitionAsync();
        }

        /// <summary>
        /// Guarded move: the guard runs after the commands are disabled; when it refuses, the views
        /// stay as they are and Cancel returns the machine to the source state. Returns the guard's
        /// answer.
        /// </summary>
        private async Task<bool> TransitionAsync<FromViewModel, ToViewModel>(FromViewModel fromViewModel, ToViewModel toViewModel, LibraryState showLibrary, Func<Task<TransitionResult>> canTransition)
            where FromViewModel : class
            where ToViewModel : class
        {
            await BeginTransitionAsync();

            TransitionResult result = await CanTransistionAsync(canTransition);
            if (result.Continue)
            {
                await ProcessTransitionAsync(fromViewModel, toViewModel, showLibrary);
            }

            return await EndTransitionAsync(result.Continue);
        }

        /// <summary>
        /// Runs on the thread pool: announces the transition and clears the command flags; the
        /// can-execute streams move back to the main thread through ObserveOn.
        /// </summary>
        private Task BeginTransitionAsync()
        {
            return Task.Run(() =>
            {
                transitionSubject.OnNext(true);
                DisableCommandStates();
            });
        }

        /// <summary>
        /// If calling the guard throws, the move is treated as refused.
        /// </summary>
        private Task<TransitionResult> CanTransistionAsync(Func<Task<TransitionResult>> canTransition)
        {
            try
            {
                return canTransition();
            }
            catch (Exception)
            {
                return Task.FromResult(new TransitionResult(false));
            }
        }

        /// <summary>
        /// On the UI thread the outgoing view and view model save their state, CurrentViewModel and
        /// the library tabs switch, then the incoming view model and view load theirs. Views are
        /// resolved by the generic type argument, which is the declared type at the call site.
        /// </summary>
        private Task ProcessTransitionAsync<FromViewModel, ToViewModel>(FromViewModel fromViewModel, ToViewModel toViewModel, LibraryState showLibrary)
            where FromViewModel : class
            where ToViewModel : class
        {
            return UIThreadHelper.RunAsync(async () =>
            {
                var fromView = GetView<FromViewModel>();
                var toView = GetView<ToViewModel>();

                await SaveStateAsync(fromView);
                await SaveStateAsync(fromViewModel);
                CurrentViewModel = toViewModel;
                ShowLibrary = showLibrary;
                await LoadStateAsync(toViewModel);
                await LoadStateAsync(toView);
            });
        }

        /// <summary>
        /// Always fires Continue, then clears the transition flag.
        /// </summary>
        private async Task EndTransitionAsync()
        {
            await stateMachine.FireAsync(ShellTrigger.Continue);
            transitionSubject.OnNext(false);
        }

        /// <summary>
        /// Continue or Cancel by the guard's answer; either way the transition flag is cleared
        /// afterwards and the answer returned.
        /// </summary>
        private async Task<bool> EndTransitionAsync(bool canContinue)
        {
            if (canContinue)
            {
                await stateMachine.FireAsync(ShellTrigger.Continue);
            }
            else
            {
                await stateMachine.FireAsync(ShellTrigger.Cancel);
            }

            transitionSubject.OnNext(false);

            return canContinue;
        }

        /// <summary>
        /// Leaves CanExecuteSpeech as it is; SpeechCommand is held off during a move by the
        /// transition flag alone.
        /// </summary>
        private void DisableCommandStates()
        {
            CanExecuteBack = false;
            CanExecuteSelect = false;
            CanExecuteStage = false;
            CanExecuteScribble = false;
            CanExecuteHuddle = false;
            CanExecuteLeave = false;
            CanExecuteBrowser = false;
        }

        /// <summary>
        /// Called from leaf-state entry actions so each flag reflects whether the new state handles
        /// its trigger.
        /// </summary>
        private void UpdateCommandStates()
        {
            CanExecuteBack = stateMachine.CanFire(ShellTrigger.Back);
            CanExecuteSelect = stateMachine.CanFire(ShellTrigger.Select);
            CanExecuteSpeech = stateMachine.CanFire(ShellTrigger.Speech);
            CanExecuteStage = stateMachine.CanFire(ShellTrigger.Stage);
            CanExecuteScribble = stateMachine.CanFire(ShellTrigger.Scribble);
            CanExecuteHuddle = stateMachine.CanFire(ShellTrigger.Huddle);
            CanExecuteLeave = stateMachine.CanFire(ShellTrigger.Leave);
            CanExecuteBrowser = stateMachine.CanFire(ShellTrigger.Browser);
        }
        #endregion
        #region State Operations
        /// <summary>
        /// Calls LoadAsync on objects implementing IShellStateChangeAsync, on the UI thread. Null
        /// and other objects count as success, and an exception counts as failure instead of
        /// propagating.
        /// </summary>
        private static Task<bool> LoadStateAsync(object obj)
        {
            return UIThreadHelper.RunAsync(async () =>
            {
                // User actions can interrupt loading
                bool success = true;

                try
                {
                    if (obj is IShellStateChangeAsync stateChange)
                    {
                        success = await stateChange.LoadAsync();
                    }
                }
                catch (Exception)
                {
                    success = false;
                }

                return success;
            });
        }

        /// <summary>
        /// Counterpart of LoadStateAsync for SaveAsync, with the same success rules.
        /// </summary>
        private static Task<bool> SaveStateAsync(object obj)
        {
            return UIThreadHelper.RunAsync(async () =>
            {
                bool success = true;

                try
                {
                    if (obj is IShellStateChangeAsync stateChange)
                    {
                        success = await stateChange.SaveAsync();
                    }
                }
                catch (Exception)
                {
                    success = false;
                }

                return success;
            });
        }


        /// <summary>
        /// Loads the displayed view model first, then its view; both are tried, and the result is
        /// false if either fails.
        /// </summary>
        public Task<bool> LoadCurrentStateAsync()
        {
            return UIThreadHelper.RunAsync(async () =>
            {
                var success = true;
                // The view is looked up from the displayed view model's runtime type.
                var currentView = GetView(CurrentViewModel);

                if (!await LoadStateAsync(CurrentViewModel))
                {
                    success = false;
                }

                if (!await LoadStateAsync(currentView))
                {
                    success = false;
                }

                return success;
            });
        }

        /// <summary>
        /// Saves in the opposite order to LoadCurrentStateAsync: view first, then view model.
        /// </summary>
        public Task<bool> SaveCurrentStateAsync()
        {
            return UIThreadHelper.RunAsync(async () =>
            {
                var success = true;
                var currentView = GetView(CurrentViewModel);

                if (!await SaveStateAsync(currentView))
                {
                    success = false;
                }

                if (!await SaveStateAsync(CurrentViewModel))
                {
                    success = false;
                }

                return success;
            });
        }
        #endregion
        #region View Helpers
        /// <summary>
        /// Resolves the view registered for TViewModel through Splat; object has no view, and a
        /// registration that is not a UserControl gives null.
        /// </summary>
        private UserControl GetView<TViewModel>() where TViewModel : class
        {
            return typeof(TViewModel) != typeof(object)
                ? Locator.Current.GetService<IViewFor<TViewModel>>() as UserControl
                : null;
        }

        /// <summary>
        /// Runtime-type version of GetView for the untyped CurrentViewModel: builds
        /// IViewFor&lt;T&gt; from the object's actual type. Example: a StageViewModel instance
        /// looks up IViewFor&lt;StageViewModel&gt;.
        /// </summary>
        private UserControl GetView(object viewModel)
        {
            if (viewModel == null)
            {
                return null;
            }

            Type viewModelType = viewModel.GetType();
            if (viewModelType == null || viewModelType == typeof(object))
            {
                return null;
            }

            Type viewInterface = typeof(IViewFor<>).MakeGenericType(viewModelType);
            if (viewInterface == null)
            {
                return null;
            }

            return Locator.Current.GetService(viewInterface) as UserControl;
        }
        #endregion
        #endregion
        #region MISC
        /// <summary>
        /// Shows the lobby view model and drops the active presentation directly, without firing a
        /// trigger, so CurrentState stays where it was; the lobby's current presentation is
        /// disposed before being cleared.
        /// </summary>
        private async Task ProcessExplorer()
        {
            await UIThreadHelper.RunAsync(() =>
            {
                if (LobbyViewModel != null)
                {
                    CurrentViewModel = LobbyViewModel;
                    ActivePresentation = null;
                    LobbyViewModel.CurrentPresentation?.Dispose();
                    LobbyViewModel.CurrentPresentation = null;
                }
            });
        }

        /// <summary>
        /// Imports a URL as a web view into the library and places it on the canvas. Full screen is
        /// turned off first, even for a blank url. A current presentation with an active path and
        /// Stage or Scribble open are required, otherwise a warning is shown. The item goes to the
        /// scatter view named ShellCV inside the main window.
        /// </summary>
        public async void StartBrowserFromUrlImport(string url)
        {
            Locator.Current.GetService<FullScreenService>().ToggleScatterViewItemFullScreen(false, true, false);

            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            AppInfo appInfo = AppInfo.Instance;

            bool stateValid =
                appInfo.CurrentPresentation != null &&
                !string.IsNullOrWhiteSpace(appInfo.ActivePresentationPath);

            bool appValid =
                (appInfo.CurrentApp == AppID.Stage || appInfo.CurrentApp == AppID.Scribble);

            if (!stateValid || !appValid)
            {
                var messageBox = Locator.Current.GetService<IStandardMessageBoxService>();

                if (messageBox != null)
                {
                    await messageBox.ShowMessageBoxAsync(
                        NonTranslatedStrings.RemoteReceiveRequiresWorkspace,
                        StandardMessageBoxButton.OK,
                        StandardMessageBoxImage.Warning);
                }

                return;
            }

            // Both arguments are the url; a blank returned path means nothing was added and the
            // import stops.
            var newFilePath = await WebHelper.AddWebViewToMediaLibrary(url, url);

            if (string.IsNullOrWhiteSpace(newFilePath))
            {
                return;
            }

            var mediaItem = FolderViewModel.CreateFileObject(newFilePath);

            // A null file object also stops the import.
            if (mediaItem == null)
            {
                return;
            }

            // The item is tied to the current library before it is placed.
            mediaItem.Library = appInfo.CurrentLibraryVM;

            // Placement is queued on the UI thread and not awaited; a missing main window or shell
            // ends it quietly.
            UIThreadHelper.Run(() =>
            {
                Window currentWin = Application.Current?.MainWindow;

                if (currentWin == null)
                {
                    return;
                }

                UserControl shell =
                    VisualUtility.FindChild(currentWin, "ShellCV") as UserControl;

                if (shell == null)
                {
                    return;
                }

                ScatterViewHelper.GenerateScatterItemFromFilePath(shell, mediaItem);
            });
        }

        /// <summary>
        /// Marks each library thumbnail with whether an item of the same AbsolutePath is on the
        /// canvas: the stage's items, or the current scribble sheet's when Scribble is open,
        /// against the shared media tab when selected, else the media tab. Example: library a.png
        /// and b.png with a.png on the stage gives a true and b false.
        /// </summary>
        public async void UpdateActivityStatusOnLibraryMediaItems()
        {
            // needed so no collisions on scatterview items
            await Task.Delay(10);

            // Nothing to mark without a current library or media tab.
            LibraryViewModel library = AppInfo.Instance.CurrentLibraryVM;

            if (library == null)
            {
                return;
            }

            if (library.MediaTab == null)
            {
                return;
            }

            // StageViewModel is non-null until Dispose, so the stage's items are the default list.
            IEnumerable<MediaItemViewModel> items = null;
            if (StageViewModel != null)
            {
                items = StageViewModel.Items;
            }

            if (AppInfo.Instance.CurrentApp == AppID.Scribble)
            {
                ScribbleSheetViewModel scribbleSheet = ScribbleViewModel.CurrentScribbleSheetViewModel;
                if (scribbleSheet != null)
                {
                    // Scribble marks the items of its current sheet instead of the stage's.
                    items = scribbleSheet.Items;
                }
            }

            if (items == null)
            {
                return;
            }

            LibraryMediaTabViewModel libraryMediaTab = null;

            if (AppInfo.Instance.CurrentLibraryTab == LibraryTabEnum.SharedMediaTab)
            {
                libraryMediaTab = library.SharedMediaTab;
            }
            else
            {
                libraryMediaTab = library.MediaTab;
            }

            // Each flag is reset before the inner scan, so an item taken off the canvas loses its
            // marker on the next run.
            if (libraryMediaTab.CurrentItems != null)
            {
                foreach (MediaItemViewModel vm in libraryMediaTab.CurrentItems)
                {
                    vm.InstanceActiveOnCanvas = false;

                    foreach (MediaItemViewModel item in items)
                    {
                        if (item.AbsolutePath == vm.AbsolutePath)
                        {
                            if (item is StickyNoteViewModel)
                            {
                                // SetOriginalVM links the note to its library entry; the note's
                                // thumbnail is refreshed only when that returns true.
                                var submittedValue = ((StickyNoteViewModel)item).SetOriginalVM(vm);

                                if (submittedValue)
                                {
                                    ((StickyNoteViewModel)item).RefreshThumb();
                                }
                            }

                            vm.InstanceActiveOnCanvas = true;
                        }
                    }
                }
            }

            // Mirror thumbnails on the device tab get their activity markers from the same items.
            foreach (BaseThumbnailViewModel vm in library.DeviceTab.MirrorCollection.ToList())
            {
                vm.InstanceActiveOnCanvas = false;

                foreach (MediaItemViewModel item in items)
                {
                    if (item.AbsolutePath == vm.AbsolutePath)
                    {
                        vm.InstanceActiveOnCanvas = true;
                    }
                }
            }
        }

        /// <summary>
        /// Handles keyboard file uploads. With a current presentation and library, the library
        /// imports the batch and returns the paths to place; files are placed only while Stage or
        /// Scribble is open and each path is supported and exists. Without a presentation or
        /// library, the upload's root folder is deleted instead.
        /// </summary>
        private async Task UploadFiles(object sender, FileUploadEventArgs e)
        {
            if (AppInfo.Instance.CurrentPresentation != null)
            {
                var keyboardLibrary = LibraryViewModel;

                if (keyboardLibrary != null)
                {
                    List<string> imagesToAdd =
                        await keyboardLibrary.FileUploadedAsync(sender, e);

                    if (imagesToAdd != null && imagesToAdd.Count > 0)
                    {
                        AppInfo appInfo = AppInfo.Instance;

                        if (appInfo.CurrentApp == AppID.Stage || appInfo.CurrentApp == AppID.Scribble)
                        {
                            foreach (string filePath in imagesToAdd)
                            {
                                // IsSupportedFile is called with false, and the file must still
                                // exist when it is reached.
                                if (ReactivSuite.IsSupportedFile(filePath, false) &&
                                    IO.File.Exists(filePath))
                                {
                                    var mediaItem = FolderViewModel.CreateFileObject(filePath);

                                    if (mediaItem != null)
                                    {
                                        if (mediaItem is ImageViewModel ivm)
                                        {
                                            // Images get their size read from the file here rather
                                            // than loading directly; DelayCreation with no caching
                                            // reads the frame lazily.
                                            ivm.DirectLoad = false;

                                            try
                                            {
                                                // The file is opened under workspace impersonation
                                                // with ReadWrite sharing, so others may keep it open
                                                // while it is read.
                                                await Fennedor.Helpers.IO.Workspace.Impersonate(async () =>
                                                {
                                                    using (FileStream loadPicStream = IO.File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                                    {
                                                        BitmapFrame frame = BitmapFrame.Create(loadPicStream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);

                                                        var actualWidth = frame.PixelWidth;
                                                        var actualHeight = frame.PixelHeight;

                                                        BitmapMetadata metaData = frame.Metadata as BitmapMetadata;

                                                        // Orientation is read only when metadata is present
                                                        // and holds the query as a ushort.
                                                        if (metaData != null && metaData.ContainsQuery("System.Photo.Orientation"))
                                                        {
                                                            object o = metaData.GetQuery("System.Photo.Orientation");

                                                            if (o is ushort)
                                                            {
                                                                ushort orientation = (ushort)o;

                                                                // EXIF orientations 6 and 8 mean the image is stored
                                                                // turned by a quarter, so width and height are
                                                                // swapped. Example: a 4000 x 3000 frame with
                                                                // orientation 6 is sized 3000 x 4000.
                                                                if (orientation == 6 || orientation == 8)
                                                                {
                                                                    var tmpHeight = actualHeight;
                                                                    var tmpWidth = actualWidth;

                                                                    actualWidth = tmpHeight;
                                                                    actualHeight = tmpWidth;
                                                                }
                                                            }
                                                        }

                                                        // The possibly swapped size becomes the item's
                                                        // width, height and OriginalSize.
                                                        ivm.Width = actualWidth;
                                                        ivm.Height = actualHeight;
                                                        ivm.OriginalSize = new Size(actualWidth, actualHeight);
                                                    }
                                                });
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }

                                        // A failure while reading the image leaves its size unset,
                                        // but the item is still added.
                                        await ReactivSuite.EnsureBackingFile(filePath);

                                        mediaItem.Library = appInfo.CurrentLibraryVM;
                                        // The item may take up to 80% of the screen when first
                                        // shown and is handed on over the message bus.
                                        mediaItem.InitialMaxScreenPercent = 0.8;

                                        MessageBus.Current.SendMessage(
                                            new AddScatterViewItemEvent(mediaItem));
                                    }
                                }
                            }
                        }
                    }

                    // The upload folder is kept once a library has handled the batch.
                    return;
                }
            }

            ServiceManager.FileIO.DeleteFolder(e.RootFolder);
        }
        #endregion

        #region Disposable
        /// <summary>
        /// On explicit disposal, disposables end the subscriptions, commands and child view models
        /// created with new, and the references are dropped so the Lazy-backed properties return
        /// null; a second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                    floatingControlToolbarViewModel = null;
                    MenuViewModel = null;
                    LauncherViewModel = null;
                    ThrowToCastControl = null;
                    lobbyViewModel = null;
                    browserViewModel = null;
                    stageViewModel = null;
                    scribbleViewModel = null;
                    huddleViewModel = null;
                    layoutManager = null;
                }

                disposed = true;
            }
        }

        ~ShellContentViewModel()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
