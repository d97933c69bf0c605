/*
 * Shell view model that wires the application's top-level commands, message-bus listeners and
 * system events, and opens the Settings dialog as a hosted window. The constructor resolves shared
 * services through the Splat locator and adds every subscription and command to one
 * CompositeDisposable, which Dispose releases. Navigation home, settings requests and display
 * changes come in as message-bus events, are moved onto the main thread scheduler, and run the
 * matching command. Opening Settings snapshots or restores the display assignments, sizes and
 * places the dialog on a screen, waits for it to close, then saves PlayerSettings and broadcasts a
 * ShowSettingsEvent with state Off. Remote keyboard text is turned into a web link, offered in a
 * dialog, and loaded in the browser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DevExpress.Xpf.Spreadsheet;
using Microsoft.Win32;
using ReactiveUI;
using Splat;
using Fennedor.Core;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Reactiv.Resources.Services;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.UserManagement;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Reactiv.ViewModels.Settings;
using Fennedor.Reactiv.ViewModels.Settings.Admin;
using Fennedor.Services;
using Fennedor.Services.Events;
using Fennedor.Services.WindowsServices;
using Fennedor.Interfaces;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Implements IDisposable because it holds Rx subscriptions and a static SystemEvents handler;
    /// Dispose must run, or the static event keeps this instance reachable.
    /// </summary>
    public class Shell2ViewModel : ReactiveUI.ReactiveObject, IShellFloatingKeyboard, IEnableLogger, IReactivSettings, IDisposable
    {
        private readonly AppWindowManager windowManager;
        private MainMenuViewModel presentationMenuViewModel;

        // Saved display configuration before Settings opened (for resetting displays to user config after Settings closed, preventing Windows Display settings from persisting)
        private DisplayViewModel unsavedLeftDisplay;
        private DisplayViewModel unsavedPrimaryDisplay;
        private DisplayViewModel unsavedRightDisplay;
        private DisplayViewModel unsavedTopDisplay;
        private Presentation activePresentation;
        private IApplicationMenuService menuService;
        private bool editFlyoutOpen;
        private bool enableShellWebButton;
        private bool remoteHostActive;
        private bool fullScreen;
        private bool meetingStatusVisible;
        private bool isSettingsOpen;
        private string dateText;
        private string timeText;
        private object screenShareSurface;
        private int _ProjectListIndex;
        private IScreenMirrorService screenMirror;
        private bool _UiElementHasKeyboardFocus;
        private string _BusyText;
        private string _KeyboardLinkUrl;
        private BitmapImage _QrCodeImage;
        private bool _ShowKeyboardInfo;

        public Shell2ViewModel()
        {
            // This is a direct cast, so construction throws InvalidCastException if the registered
            // IWindowManager is not an AppWindowManager.
            this.windowManager = (AppWindowManager)Locator.Current.GetService<IWindowManager>();
            this.PresentationMenuViewModel = Locator.Current.GetService<MainMenuViewModel>();
            this.PlayerSettings = Locator.Current.GetService<PlayerSettings>();
            IWindowHostService service = Locator.Current.GetService<IWindowHostService>();
            if (service != null)
            {
                // Hosted windows and dialogs get the application-wide close-all observables, so
                // one call on AppInfo closes every hosted window or dialog.
                service.ForceClose = AppInfo.Instance.CloseAllWindowsObservable;
            }
            DialogHostLocator.ForceClose = AppInfo.Instance.CloseAllDialogsObservable;
            // This static event handler is never removed, so every dialog is closed each time any
            // hosted window closes, for as long as the process runs.
            WindowHostService.HostedWindowClosed += delegate (object o, EventArgs e)
            {
                AppInfo.Instance.CloseAllDialogs();
            };
            // Assigning null only clears the backing field; the ScreenMirror getter resolves the
            // service again on first read.
            this.ScreenMirror = null;
            // ReminderViewModel is set only on the IWB SKU; on every other SKU it stays null, so
            // bindings to it must tolerate null.
            if (AppInfo.Instance.IsIwbSku)
            {
                this.ReminderViewModel = Locator.Current.GetService<ReminderViewModel>();
            }
            this.VideoRenderService = Locator.Current.GetService<VideoRenderService>();
            this.LayoutManager = Locator.Current.GetService<LayoutManagerViewModel>();
            this.menuService = Locator.Current.GetService<IApplicationMenuService>();

            // FloatingKeyboardViewModel is usable here because its field initializer runs before
            // the constructor body.
            this.FloatingKeyboardViewModel.WhenAnyValue(x => x.ShowPopOutKeyboard)
                .Subscribe(show =>
                {
                })
                .DisposeWith(this.disposables);

            this.Whiteboard = ReactiveCommand.CreateFromTask(async () =>
            {
                await this.ProcessWhiteboard();
            })
            .DisposeWith(this.disposables);

            // Runs the lobby transition in three awaited steps: start the menu transition, tear
            // down the current presentation, then finish the transition. A second wait of the same
            // length follows before Home is enabled again.
            this.ExplorerCommand = ReactiveCommand.CreateFromTask(async () =>
                    {
                        // One duration is shared by the start call, the end call and the final
                        // delay, so changing it here keeps the three steps in step.
                        var transitionMs = 250;

                        await menuService.RequestToLobbyFromAppStart(transitionMs);
                        await this.ProcessExplorer();
                        await menuService.RequestToLobbyFromAppEnd(transitionMs);
                        await Task.Delay(transitionMs); // match your transition duration
                        // Runs only if every awaited step finished; if one throws, CanExecuteHome
                        // keeps its previous value.
                        CanExecuteHome = true;

                    })
                .DisposeWith(this.disposables);

            this.ToggleFullScreen = ReactiveCommand.Create(this.ProcessToggleFullScreen)
                .DisposeWith(this.disposables);

            // The parameter chooses which Settings page to open; ProcessShowSettings treats Off
            // and Open differently from every other state.
            this.ShowSettingsCommand = ReactiveCommand.CreateFromTask(async (ShowSettingsState state) =>
            {
                await this.ProcessShowSettings(state);
            })
            .DisposeWith(this.disposables);

            this.EnableFlyout = ReactiveCommand.CreateFromTask(async () =>
            {
                await this.ProcessEnableFlyout();
            })
            .DisposeWith(this.disposables);

            // Marks the player as in a presentation before starting the main menu's edit command
            // on the current presentation, so that state is already set while the edit starts.
            this.SelectSettingsCommand = ReactiveCommand.Create(() =>
            {
                this.PlayerSettings.IsInPresentation = true;
                Locator.Current.GetService<MainMenuViewModel>().EditPresentation.Execute(this.AppInfo.CurrentPresentation).Subscribe(_ => { }, _ => { });
            })
            .DisposeWith(this.disposables);

            // A NavigateHomeEvent from anywhere in the app leaves presentation mode and runs the
            // same lobby transition as ExplorerCommand.
            MessageBus.Current.Listen<NavigateHomeEvent>()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(e =>
            {
                this.PlayerSettings.IsInPresentation = false;

                // The empty error handler stops a failing command from surfacing as an unhandled
                // error on this subscription; ReactiveCommand still reports the failure through
                // ThrownExceptions.
                this.ExplorerCommand.Execute().Subscribe(_ => { }, _ => { });
            })
            .DisposeWith(this.disposables);

            // ProcessShowSettings itself sends a ShowSettingsEvent with state Off when the dialog
            // closes, and this listener ignores Off, so that message never reopens Settings.
            MessageBus.Current.Listen<ShowSettingsEvent>()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(e =>
            {
                if (e.State != ShowSettingsState.Off)
                {
                    // The pop-out keyboard is hidden before Settings opens.
                    this.FloatingKeyboardViewModel.ShowPopOutKeyboard = false;
                    this.ShowSettingsCommand.Execute(e.State).Subscribe(_ => { }, _ => { });
                }
            })
            .DisposeWith(this.disposables);

            // SystemEvents is static, so this subscription keeps the instance alive until Dispose
            // removes it.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;

            // Handles text sent from a remote keyboard. It is ignored while a local UI element has
            // keyboard focus, because the text is then meant for that element.
            ServiceManager.Keyboard.TextSent += (sender, args) =>
            {
                if (!this.UiElementHasKeyboardFocus)
                {
                    // Only web links are handled here, and only when the user setting allows sent
                    // links to be opened.
                    if (args.IsWebLink && this.PlayerSettings.OpenSentWebLinks)
                    {
                        var scvm = Locator.Current.GetService<ShellContentViewModel>();
                        // Nothing happens if the shell content cannot fire the browser trigger at
                        // this moment, unless the browser shows: then the link is loaded in it
                        // (LauncherWebControl listens for RemoteWebLinkInBrowserEvent).
                        var browserShowing = Locator.Current.GetService<WebBrowserService>().BrowserShowing;
                        if (scvm.CanFire(ShellTrigger.Browser) || browserShowing)
                        {
                            // Invoke receives an async lambda, so it returns at the first await;
                            // the dialog result is handled later on the dispatcher thread.
                            Application.Current.Dispatcher.Invoke(async () =>
                            {
                                // Lower-casing is used only for the prefix test; the original
                                // casing of TextSent is kept for encoding and loading.
                                var urlCheck = args.TextSent.ToLower();
                                if (!urlCheck.StartsWith("http://") && !urlCheck.StartsWith("https://") && !urlCheck.StartsWith("www"))
                                {
                                    // HttpUtility.UrlEncode encodes spaces as '+', so "cat pics"
                                    // becomes "cat+pics".
                                    var replaceText = HttpUtility.UrlEncode(args.TextSent);
                                    var queryString = "https://" + WebBrowserService.DefaultWebBrowser + "/search?q=" + replaceText;
                                    var customSearchUrl = this.PlayerSettings.DefaultSearchEngineFormat;

                                    // A configured search format takes precedence over the default
                                    // query. Only its first "%s" is replaced, so a format
                                    // containing "%s" receives "cat+pics" at that spot.
                                    if (customSearchUrl != null)
                                    {
                                        queryString = customSearchUrl.ReplaceFirst("%s", replaceText);
                                    }
                                    args.TextSent = queryString;
                                }

                                // The same dialog type is used for file uploads.
                                // IsFileUpload=false makes it show the web query and the sending
                                // user's name instead.
                                var linkDialog = Locator.Current.GetService<FileUploadDialogViewModel>();
                                linkDialog.UserName = args.UserName;
                                linkDialog.IsFileUpload = false;
                                linkDialog.WebQueryString = args.TextSent;

                                // The link is opened only when the dialog returns Launch; any
                                // other result drops it.
                                if (await Locator.Current.GetService<IDialogHostService>().ShowDialogAsync<FileUploadDialogResult>(linkDialog) == FileUploadDialogResult.Launch)
                                {
                                    if (browserShowing)
                                        MessageBus.Current.SendMessage(new RemoteWebLinkInBrowserEvent(args.TextSent));
                                    else
                                        scvm.StartBrowserFromUrlImport(args.TextSent);
                                }
                            });
                        }
                    }
                }
            };

            // After cast screen changes are applied, the current display assignments become the
            // new snapshot that a later restore uses.
            MessageBus.Current.Listen<CastScreenChangesAppliedEvent>()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(e =>
            {
                RefreshSavedDisplays();
            })
            .DisposeWith(this.disposables);

            // Full screen is on when either the player's FullScreen setting or IWB kiosk mode is
            // true. On other SKUs the kiosk input is a constant false.
            var fs1 = Observable.Return(false);
            var fs2 = this.PlayerSettings.WhenAnyValue(x => x.FullScreen);
            var fs3 = AppInfo.Instance.IsIwbSku
                ? AppInfo.Instance.WhenAnyValue(x => x.IsInKioskMode)
                : Observable.Return(false);



            // CombineLatest emits once every input has produced a value, and again on each later
            // change. The result is pushed to FullScreen on the main thread.
            Observable.CombineLatest(fs1, fs2, fs3, (m, f, k) => f || k)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    this.FullScreen = x;
                })
                .DisposeWith(this.disposables);
        }

        /// <summary>
        /// Initialized as a field so it exists before the constructor body adds subscriptions with
        /// DisposeWith. Dispose sets it to null.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        public bool EditFlyoutOpen
        {
            get { return this.editFlyoutOpen; }
            set { this.RaiseAndSetIfChanged(ref this.editFlyoutOpen, value); }
        }

        public VideoRenderService VideoRenderService { get; private set; }

        /// <summary>
        /// Resolved on first access only; ExecutionAndPublication lets just one thread run the
        /// factory, and every caller gets that same instance.
        /// </summary>
        private Lazy<SettingsViewModel> settingsViewModelLazy = new Lazy<SettingsViewModel>(
            () => Locator.Current.GetService<SettingsViewModel>(), LazyThreadSafetyMode.ExecutionAndPublication);

        public SettingsViewModel SettingsViewModel => this.settingsViewModelLazy.Value;

        public PlayerSettings PlayerSettings { get; private set; }

        public ReminderViewModel ReminderViewModel { get; }

        public LayoutManagerViewModel LayoutManager { get; }

        public bool MeetingStatusVisible
        {
            get { return this.meetingStatusVisible; }
            set { this.RaiseAndSetIfChanged(ref this.meetingStatusVisible, value); }
        }

        public string MeetingStatus
        {
            get { return this.meetingStatus; }
            set { this.RaiseAndSetIfChanged(ref this.meetingStatus, value); }
        }

        public string TimeText
        {
            get { return this.timeText; }
            set { this.RaiseAndSetIfChanged(ref this.timeText, value); }
        }

        /// <summary>
        /// Resolves the screen mirror service lazily and caches it. A null field, set by the
        /// constructor or Dispose, means the next read resolves the service again.
        /// </summary>
        public IScreenMirrorService ScreenMirror
        {
            get
            {
                if (this.screenMirror == null)
                {
                    this.screenMirror = Locator.Current.GetService<IScreenMirrorService>();
                }
                return this.screenMirror;
            }
            private set
            {
                this.screenMirror = value;
            }
        }

        public string DateText
        {
            get { return this.dateText; }
            set { this.RaiseAndSetIfChanged(ref this.dateText, value); }
        }

        public bool EnableAppControlButtons
        {
            get { return this.enableShellWebButton; }
            set { this.RaiseAndSetIfChanged(ref this.enableShellWebButton, value); }
        }

        public bool AppControlVis { get { return this.appcontrolVis; } set { this.RaiseAndSetIfChanged(ref this.appcontrolVis, value); } }

        public bool StatusBarVis { get { return this.enableShellWebButton; } set { this.RaiseAndSetIfChanged(ref this.enableShellWebButton, value); } }

        public bool statusBarVis = true;
        public bool appcontrolVis = true;
        private bool canExecuteHome = true;
        private bool canExecuteHomeToHuddle = true;
        private string meetingStatus = "";

        public object ScreenShareSurface
        {
            get { return this.screenShareSurface; }
            set { this.RaiseAndSetIfChanged(ref this.screenShareSurface, value); }
        }

        public bool RemoteHostViewActive
        {
            get { return this.remoteHostActive; }
            set { this.RaiseAndSetIfChanged(ref this.remoteHostActive, value); }
        }

        /// <summary>
        /// Created directly instead of through the locator; the constructor subscribes to this
        /// instance, so a later assignment through the setter is not followed by that subscription.
        /// </summary>
        private FloatingKeyboardViewModel floatingKeyboardViewModel = new FloatingKeyboardViewModel();
        public FloatingKeyboardViewModel FloatingKeyboardViewModel
        {
            get { return this.floatingKeyboardViewModel; }
            set { this.RaiseAndSetIfChanged(ref this.floatingKeyboardViewModel, value); }
        }

        /// <summary>
        /// Resolved on first read; the HelpOverlayViewModel setter ignores any assigned value, so
        /// the lazy instance is the only one ever returned.
        /// </summary>
        private Lazy<HelpOverlayViewModel> helpOverlayViewModelLazy = new Lazy<HelpOverlayViewModel>(
            () => Locator.Current.GetService<HelpOverlayViewModel>(), LazyThreadSafetyMode.ExecutionAndPublication);

        public HelpOverlayViewModel HelpOverlayViewModel
        {
            get { return this.helpOverlayViewModelLazy.Value; }
            set { }
        }

        public UserServices UserServices { get; } = UserServices.Instance;

        public Presentation ActivePresentation
        {
            get { return this.activePresentation; }
            set { this.RaiseAndSetIfChanged(ref this.activePresentation, value); }
        }

        public bool FullScreen
        {
            get
            {
                return this.fullScreen;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref this.fullScreen, value);
            }
        }

        public MainMenuViewModel PresentationMenuViewModel
        {
            get { return this.presentationMenuViewModel; }
            set { this.RaiseAndSetIfChanged(ref this.presentationMenuViewModel, value); }
        }

        private readonly Lazy<PresentationIOService> presentationIOServiceLazy = new Lazy<PresentationIOService>(
                    () => Locator.Current.GetService<PresentationIOService>(), LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Resolved when the object is built, because field initializers run before the constructor
        /// body.
        /// </summary>
        private readonly IStandardMessageBoxService dialogBox = Locator.Current.GetService<IStandardMessageBoxService>();


        public bool IsSettingsOpen
        {
            get { return this.isSettingsOpen; }
            set { this.RaiseAndSetIfChanged(ref this.isSettingsOpen, value); }
        }

        private AppInfo _AppInfo = AppInfo.Instance;

        public AppInfo AppInfo
        {
            get { return this._AppInfo; }
            set { this.RaiseAndSetIfChanged(ref this._AppInfo, value); }
        }

        public int ProjectListIndex
        {
            get
            {
                return this._ProjectListIndex;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref this._ProjectListIndex, value);
            }
        }

        public bool UiElementHasKeyboardFocus
        {
            get
            {
                return this._UiElementHasKeyboardFocus;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref this._UiElementHasKeyboardFocus, value);
            }
        }

        public string BusyText
        {
            get { return this._BusyText; }
            set { this.RaiseAndSetIfChanged(ref this._BusyText, value); }
        }

        public ReactiveCommand<Unit, Unit> GridAlignEnable { get; private set; }
        public ReactiveCommand<Unit, Unit> Whiteboard { get; private set; }
        public ReactiveCommand<Unit, Unit> ExplorerCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> EnableFlyout { get; private set; }
        public ReactiveCommand<Unit, Unit> ToggleFullScreen { get; private set; }
        public ReactiveCommand<ShowSettingsState, Unit> ShowSettingsCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> SelectSettingsCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> ShowBlueJeans { get; private set; }

        public string KeyboardLinkUrl
        {
            get { return this._KeyboardLinkUrl; }
            private set { this.RaiseAndSetIfChanged(ref this._KeyboardLinkUrl, value); }
        }

        public BitmapImage QrCodeImage
        {
            get { return this._QrCodeImage; }
            private set { this.RaiseAndSetIfChanged(ref this._QrCodeImage, value); }
        }

        public bool ShowKeyboardInfo
        {
            get { return this._ShowKeyboardInfo; }
            set { this.RaiseAndSetIfChanged(ref this._ShowKeyboardInfo, value); }
        }

        /// <summary>
        /// The setter is private; only the explorer transition writes this flag, and it is set to
        /// true when that transition finishes.
        /// </summary>
        public bool CanExecuteHome
        {
            get { return this.canExecuteHome; }
            private set { this.RaiseAndSetIfChanged(ref this.canExecuteHome, value); }
        }

        public bool CanExecuteHomeToHuddle
        {
            get { return this.canExecuteHomeToHuddle; }
            private set { this.RaiseAndSetIfChanged(ref this.canExecuteHomeToHuddle, value); }
        }

        /// <summary>
        /// Public entry point that always passes Off. With Off, Settings opens on the current page,
        /// or on the sign-in page when admin is locked, and the network folder list is reloaded.
        /// </summary>
        public Task ShowSettings()
        {
            return this.ProcessShowSettings(ShowSettingsState.Off);
        }

        private async Task ProcessWhiteboard()
        {
            await UIThreadHelper.RunAsync(() =>
            {
            });
        }

        /// <summary>
        /// Prepares the quick-start presentation (with false) before requesting the suite launcher
        /// with the menu animation duration. The order means the launcher opens with the
        /// presentation already set up.
        /// </summary>
        private async Task ProcessSuiteMenuHome()
        {
            await UIThreadHelper.RunAsync(async () =>
            {
                await this.PresentationMenuViewModel.SetupQuickStartPresentationAsync(false);
                await this.menuService.RequestToSuiteLauncher(true, ApplicationMenuService.MENU_ANIM_DUR);
            });
        }

        /// <summary>
        /// Runs on the UI thread because disposing the presentation stops content that is playing
        /// in the UI.
        /// </summary>
        private async Task ProcessExplorer()
        {
            await UIThreadHelper.RunAsync(() =>
            {
                // Close the active presentation (this stops currently playing presentation with its content)
                if (this.PresentationMenuViewModel != null)
                {
                    // Clear the active presentation reference
                    this.ActivePresentation = null;
                    
                    // Dispose the current presentation if it exists
                    if (this.PresentationMenuViewModel.CurrentPresentation != null)
                    {
                        // CurrentPresentation is disposed first and then set to null, so nothing
                        // keeps a reference to a disposed presentation.
                        this.PresentationMenuViewModel.CurrentPresentation.Dispose();
                        this.PresentationMenuViewModel.CurrentPresentation = null;
                    }
                }

            });
        }

        /// <summary>
        /// Inverts IsSettingsOpen on the UI thread; it does not open the Settings dialog itself.
        /// </summary>
        private async Task ProcessEnableFlyout()
        {
            await UIThreadHelper.RunAsync(() =>
            {
                this.IsSettingsOpen = !this.IsSettingsOpen;
            });
        }

        /// <summary>
        /// In kiosk mode this does nothing, because kiosk mode forces full screen through the
        /// combined stream. Otherwise it flips the saved setting, and the new value reaches
        /// FullScreen through the WhenAnyValue subscription.
        /// </summary>
        private void ProcessToggleFullScreen()
        {
            if (!AppInfo.Instance.IsInKioskMode)
            {
                this.PlayerSettings.FullScreen = !this.FullScreen;
            }
        }

        /// <summary>
        /// View show setting dialog method
        /// </summary>
        /// <param name="state"></param>
        /// <returns>view task</returns>
        private Task ProcessShowSettings(ShowSettingsState state)
        {
            // The whole flow runs on the UI thread and awaits the modal dialog, so the returned
            // task finishes only after Settings closes and the settings are saved.
            return UIThreadHelper.RunAsync(async () =>
            {
                // Update admin settings availability based on SKU
                if (AppInfo.Instance.IsIwbSku)
                {
                    // On IWB, admin is unlocked only when no admin password is set. The sign-in
                    // fields are cleared, so a password typed earlier does not stay in them.
                    AppInfo.Instance.IsAdminUnlocked = string.IsNullOrEmpty(ServiceManager.Reactiv.AdminPassword);

                    var ss = Locator.Current.GetService<SystemSignInViewModel>();
                    ss.Password = null;
                    ss.ConfirmPassword = null;
                }
                else
                {
                    // Other SKUs have no admin lock.
                    AppInfo.Instance.IsAdminUnlocked = true;
                }

                // Any state other than Off counts as opening the flyout; with Off,
                // ResetUserSettings also reloads the network directory list.
                var openSettingsFlyout = state != ShowSettingsState.Off;
                this.ResetUserSettings(openSettingsFlyout);

                var svm = this.SettingsViewModel;
                // Any state other than Open and Off jumps straight to the device manager page,
                // even when admin is locked. Open and Off show the sign-in page only when admin is
                // locked.
                if (state != ShowSettingsState.Open && state != ShowSettingsState.Off)
                {
                    svm.CurrentSettingsView = svm.DeviceManager;
                }
                else if (!AppInfo.Instance.IsAdminUnlocked)
                {
                    Locator.Current.GetService<SystemSettingsViewModel>().CurrentSettingsView =
                        Locator.Current.GetService<SystemSignInViewModel>();
                }

                // Reset displays to user's saved settings when Settings is closed to prevent new Windows Display settings from persisting
                if (!this.IsSettingsOpen)
                {
                    // While the flag is false, the current display assignments are copied into the
                    // snapshot fields before the flag is flipped below.
                    RefreshSavedDisplays();
                }
                else if (this.IsSettingsOpen)
                {
                    // While the flag is true, the display selectors are set back from the
                    // snapshot, discarding assignments made since it was taken.
                    this.SettingsViewModel.Displays.Primary.Display = this.unsavedPrimaryDisplay;
                    this.SettingsViewModel.Displays.CastLeft.Display = this.unsavedLeftDisplay;
                    this.SettingsViewModel.Displays.CastRight.Display = this.unsavedRightDisplay;
                    this.SettingsViewModel.Displays.CastTop.Display = this.unsavedTopDisplay;

                }

                // The flag is flipped before the dialog is shown, so the next call takes the other
                // branch above.
                this.IsSettingsOpen = !this.IsSettingsOpen;

                var mainWindow = Application.Current.MainWindow;
                // Sizes are computed in device-independent units: pixel values from the screen are
                // divided by its DPI scale. A scale of zero or less is treated as 1.0 to avoid
                // dividing by zero.
                var windowScreen = Screen.FromVisual(mainWindow);

                var windowHostService = Locator.Current.GetService<IWindowHostService>();
                if (windowHostService != null)
                {
                    var dpiScaleX = windowScreen.DpiScale.X > 0 ? windowScreen.DpiScale.X : 1.0;
                    var dpiScaleY = windowScreen.DpiScale.Y > 0 ? windowScreen.DpiScale.Y : 1.0;
                    var workingAreaWidth = windowScreen.WorkingArea.Width / dpiScaleX;
                    var workingAreaHeight = windowScreen.WorkingArea.Height / dpiScaleY;

                    // A width or height of zero or less means no size was saved, and a default is
                    // derived below.
                    double widthWindow = PlayerSettings.SettingsWindowSize.Width;
                    double heightWindow = PlayerSettings.SettingsWindowSize.Height;
                    var noSavedSettingsSize = widthWindow <= 0 || heightWindow <= 0;

                    // Example: a maximized window on a 1920x1040-pixel working area at scale 1.0
                    // gives 80%, which is 1536x832. This is under the 1920x1080 cap and inside the
                    // 800x500 to working-area clamp, so it stays 1536x832.
                    if (noSavedSettingsSize)
                    {
                        if (mainWindow.WindowState == WindowState.Normal)
                        {
                            widthWindow = mainWindow.Width * 0.8;
                            heightWindow = mainWindow.Height * 0.8;
                        }
                        else
                        {
                            widthWindow = workingAreaWidth * 0.8;
                            heightWindow = workingAreaHeight * 0.8;
                        }

                        // The cap is 1920x1080 pixels in DIPs. At scale 1.5 it is 1280x720, so the
                        // 80% of a 2560x1400-pixel area (1365x747 DIPs) is cut to 1280x720.
                        widthWindow = Math.Min(widthWindow, 1920 / dpiScaleX);
                        heightWindow = Math.Min(heightWindow, 1080 / dpiScaleY);
                    }

                    // Saved sizes are clamped as well: at least 800x500, but never larger than the
                    // working area. If the working area is smaller than the minimum, the working
                    // area wins.
                    widthWindow = Math.Min(Math.Max(widthWindow, 800.0), workingAreaWidth);
                    heightWindow = Math.Min(Math.Max(heightWindow, 500.0), workingAreaHeight);

                    SettingsViewModel.WindowWidth = widthWindow;
                    SettingsViewModel.WindowHeight = heightWindow;

                    /* WORKING AREA SIZE = The maximum size of a window that fits entirely on the screen without being obscured by the taskbar or other top level windows placed as topmost z-order */
                    var workingAreaLeft = windowScreen.WorkingArea.Left / dpiScaleX;
                    var workingAreaTop = windowScreen.WorkingArea.Top / dpiScaleY;
                    var screenRight = workingAreaLeft + workingAreaWidth;
                    var screenBottom = workingAreaTop + workingAreaHeight;
                    bool hasRestrictedMultiMonitorPlacement;
                    // Wall SKUs always use restricted placement; other SKUs use it only when the
                    // wall-style placement option for the Settings window is set, and when that
                    // option is missing they use centered placement.
                    if (!AppInfo.Instance.IsWallSku)
                    {
                        hasRestrictedMultiMonitorPlacement = PlayerSettings?.WallStyleDialogPlacement?.SettingsWindow ?? false;
                    }
                    else
                    {
                        hasRestrictedMultiMonitorPlacement = true;
                    }

                    // The default position centers the window in the working area. With 1536x832
                    // on 1920x1040 at origin 0,0 this gives left 192 and top 104.
                    var windowLeft = workingAreaLeft + (workingAreaWidth - widthWindow) / 2;
                    var windowTop = workingAreaTop + (workingAreaHeight - heightWindow) / 2;

                    // With restricted placement, centering is dropped. The window is placed next
                    // to the trigger element, or next to the Settings button when no trigger
                    // rectangle is available.
                    if (hasRestrictedMultiMonitorPlacement)
                    {
                        windowLeft = 0;
                        windowTop = 0;

                        Rect triggerScreenRect = Rect.Empty;
                        // UiPlacement is asked for a last trigger rectangle in screen coordinates
                        // with a two-second span. If it reports none, the rectangle stays Empty.
                        if (UiPlacement.TryGetLastTriggerRectScreen(TimeSpan.FromSeconds(2), out var triggerWindow,
                                out var triggerWorkingAreaScreenRect))
                        {
                            triggerScreenRect = triggerWorkingAreaScreenRect;
                        }

                        // The Settings button in the left navigation is a fallback anchor. Its
                        // top-right corner becomes the trigger rectangle only when UiPlacement
                        // gave none.
                        var navPanel = mainWindow.FindVisualChildren<Fennedor.Reactiv.Controls.Views.Navigation.LeftSideNav>().FirstOrDefault();
                        if (navPanel != null)
                        {
                            if (navPanel.FindName("SettingsBtn") is Button settingsBtn)
                            {
                                try
                                {
                                    // PointToScreen throws when the button is not connected to a
                                    // presentation source; the catch keeps the position computed
                                    // so far.
                                    var topLeft = settingsBtn.PointToScreen(new Point(0, 0));
                                    var topRight = settingsBtn.PointToScreen(new Point(settingsBtn.ActualWidth, 0));
                                    
                                    if (triggerScreenRect == Rect.Empty)
                                    {
                                        triggerScreenRect = new Rect(topRight, new Size(1, 1));
                                    }

                                    // The window starts at the button's right edge and top.
                                    // Without a saved size, its bottom is aligned to the working
                                    // area's bottom instead.
                                    windowLeft = topRight.X / dpiScaleX;
                                    windowTop = topLeft.Y / dpiScaleY;
                                    if (noSavedSettingsSize)
                                    {
                                        // Always open settings on-screen by bottom-aligning on this display first.
                                        windowTop = screenBottom - heightWindow;
                                    }
                                }
                                catch (Exception)
                                {
                                    // ignore placement failures
                                }
                            }
                        }

                        // When a trigger rectangle exists, the working area is recomputed for the
                        // screen that contains it, so multi-monitor placement uses that screen's
                        // bounds and DPI.
                        if (triggerScreenRect != Rect.Empty)
                        {
                            // Place the window beside the trigger on the screen that holds it.
                            var triggerScreen = Screen.FromRectangle(triggerScreenRect) ?? windowScreen;
                            // Without a trigger screen, or with a non-positive scale, the main
                            // window screen's scale is used.
                            var triggerDpiX = triggerScreen != null && triggerScreen.DpiScale.X > 0 ? triggerScreen.DpiScale.X : dpiScaleX;
                            var triggerDpiY = triggerScreen != null && triggerScreen.DpiScale.Y > 0 ? triggerScreen.DpiScale.Y : dpiScaleY;

                            workingAreaLeft = triggerScreen.WorkingArea.Left / triggerDpiX;
                            workingAreaTop = triggerScreen.WorkingArea.Top / triggerDpiY;
                            workingAreaWidth = triggerScreen.WorkingArea.Width / triggerDpiX;
                            workingAreaHeight = triggerScreen.WorkingArea.Height / triggerDpiY;
                            screenRight = workingAreaLeft + workingAreaWidth;
                            screenBottom = workingAreaTop + workingAreaHeight;

                            // The size is shrunk to fit the trigger screen and written back to the
                            // view model, so the dialog settings below use the fitted size.
                            widthWindow = Math.Min(widthWindow, workingAreaWidth);
                            heightWindow = Math.Min(heightWindow, workingAreaHeight);
                            SettingsViewModel.WindowWidth = widthWindow;
                            SettingsViewModel.WindowHeight = heightWindow;

                            // The window opens right of the trigger. If that overflows the screen,
                            // it flips to the trigger's left side: a trigger spanning 1750 to 1800
                            // with width 1280 on a screen ending at 1920 gives 3080, so left
                            // becomes 1750-1280=470.
                            var triggerLeft = triggerScreenRect.Right / triggerDpiX;
                            if (triggerLeft + widthWindow > screenRight)
                            {
                                triggerLeft = triggerScreenRect.Left / triggerDpiX - widthWindow;
                            }

                            windowLeft = triggerLeft;
                            windowTop = triggerScreenRect.Top / triggerDpiY;
                            if (noSavedSettingsSize)
                            {
                                windowTop = screenBottom - heightWindow;
                            }
                        }
                    }

                    // Keep the window fully on the chosen screen.
                    if (windowLeft + widthWindow > screenRight)
                    {
                        windowLeft = screenRight - widthWindow;
                    }
                    if (windowLeft < workingAreaLeft)
                    {
                        windowLeft = workingAreaLeft;
                    }
                    if (windowTop + heightWindow > screenBottom)
                    {
                        windowTop = screenBottom - heightWindow;
                    }
                    if (windowTop < workingAreaTop)
                    {
                        windowTop = workingAreaTop;
                    }


                    // These values are stored on the view model and copied into the host settings
                    // below.
                    SettingsViewModel.WindowTop = windowTop;
                    SettingsViewModel.WindowLeft = windowLeft;

                    // Manual startup location with absolute screen positioning makes the host use
                    // the computed Top and Left instead of centering.
                    var windowHostSettings = new WindowHostSettings
                    {
                        ShowMaxRestoreButton = false,
                        ShowMinButton = false,
                        ShowFullScreenButton = false,
                        
                        // Size properties - use full WindowHostSettings range (does not modify PlayerSettings)
                        Height = SettingsViewModel.WindowHeight,
                        Width = SettingsViewModel.WindowWidth,
                        MinHeight = 500,
                        MinWidth = 800,

                        // Position properties (set based on available monitor space)
                        Top = SettingsViewModel.WindowTop,
                        Left = SettingsViewModel.WindowLeft,

                        // Additional settings
                        DefaultToCenter = false,
                        MultiMonitorCenterOnOwner = false,
                        WindowStartupLocation = WindowStartupLocation.Manual,
                        UseAbsoluteScreenPositioning = true
                    };

                    // A failure while showing the dialog is only logged. The alias cleanup, the
                    // save and the Off broadcast below still run.
                    try
                    {
                        await windowHostService.ShowDialogAsync<bool>(
                            windowHostSettings,
                            ownerViewModel: this,
                            viewModel: this.SettingsViewModel);

                    }
                    catch (Exception e)
                    {
                        LogHost.Default.Error(e, e.Message);
                    }

                    // An empty alias falls back to the directory path; other aliases are trimmed.
                    // This runs before the save, so the stored settings contain the cleaned
                    // aliases.
                    foreach (var rd in this.PlayerSettings.LocalRootDirectories)
                    {
                        rd.Alias = string.IsNullOrEmpty(rd.Alias) ? rd.Path : rd.Alias.Trim();
                    }

                    // Settings are saved every time the dialog closes, whether or not anything
                    // changed.
                    this.PlayerSettings.Save();

                    // Broadcasts that Settings has closed. The listener in this class ignores Off,
                    // so this does not reopen the dialog.
                    MessageBus.Current.SendMessage<ShowSettingsEvent>(new ShowSettingsEvent(ShowSettingsState.Off));
                }
            });
        }

        /// <summary>
        /// Brings the network folders page back to the user's stored values. Saving is disabled
        /// first, so the assignments below are not saved as edits.
        /// </summary>
        private void ResetUserSettings(bool openSettingsFlyout)
        {
            var nfvm = Locator.Current.GetService<NetworkFoldersViewModel>();
            nfvm.CanSaveNetworkPaths = false;

            nfvm.NetworkProjectsRootFolder = UserServices.Instance.NetworkProjectsRootFolder;

            // The directory list is replaced only when not opening the flyout. When opening, the
            // current list is kept.
            if (!openSettingsFlyout)
            {
                nfvm.NetworkDirectories.Clear();
                nfvm.NetworkDirectories.AddRange(UserServices.Instance.RootNetworkDirectories);
            }
        }

        /// <summary>
        /// Raised when Windows display settings change; the new assignments become both the
        /// snapshot and the saved screen settings.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            // Save display settings changed by Windows Display settings
            RefreshSavedDisplays();
            // Runs after the snapshot is refreshed, so the saved screen settings and the snapshot
            // hold the same assignments.
            this.SettingsViewModel.Displays.SaveScreenSettings();
        }

        /// <summary>
        /// Copies the current display selector values; ProcessShowSettings writes them back when
        /// Settings is open.
        /// </summary>
        private void RefreshSavedDisplays()
        {
            unsavedPrimaryDisplay = this.SettingsViewModel.Displays.Primary.Display;
            unsavedLeftDisplay = this.SettingsViewModel.Displays.CastLeft.Display;
            unsavedRightDisplay = this.SettingsViewModel.Displays.CastRight.Display;
            unsavedTopDisplay = this.SettingsViewModel.Displays.CastTop.Display;
        }

        #region IDisposable Support
        /// <summary>
        /// Makes repeated Dispose calls harmless; without it, a second call would call Dispose on
        /// the null disposables field.
        /// </summary>
        private bool disposed = false; // To detect redundant calls

        /// <summary>
        /// Standard dispose pattern: managed cleanup runs only when disposing is true, and the
        /// finalizer path only sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Disposing the composite ends every command and message-bus subscription made
                    // in the constructor.
                    this.disposables.Dispose();
                    this.disposables = null;
                    this.ScreenMirror = null;

                    // Removing the static handler lets the instance be collected after disposal.
                    Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;

                    // Clear saved display configurations
                    unsavedPrimaryDisplay = null;
                    unsavedLeftDisplay = null;
                    unsavedRightDisplay = null;
                    unsavedTopDisplay = null;
                }

                disposed = true;
            }
        }

        /// <summary>
        /// The finalizer passes false, so it releases nothing itself; the static handler is removed
        /// only by an explicit Dispose.
        /// </summary>
        ~Shell2ViewModel()
        {
            Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // After an explicit Dispose, the finalizer has nothing left to do, so it is
            // suppressed.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
