/*
 * Drives the left navigation bar by watching the shell's current content view model, the app
 * branding, the UI culture and the remote keyboard service, and turning them into bindable flags,
 * a back-button icon and label, and a tour context. The navigation subscription in the constructor
 * does most of the work: each content change clears the selection flags, then sets the visibility,
 * labels and tour context for that screen. The branding and culture subscriptions only patch the
 * tour context or the label in place. The tour context stored this way is what the help command
 * later maps to a help page. The remote-connect section keeps the button visibility and the QR
 * image current as settings or network addresses change.
 */
using System;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using ReactiveUI;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels.Huddle;
using Fennedor.Reactiv.ViewModels.Speech;
using Fennedor.Services;
using Fennedor.Services.WindowsServices;
using Splat;

namespace Fennedor.Reactiv.ViewModels.SideNav
{
    public class LeftSideNavViewModel : ReactiveObject
    {
        bool _InWorkspace;
        bool _StageSelected;
        bool _ScribbleSelected;
        bool _HuddleSelected;
        bool _ShowStageBtn;
        bool _ShowScribbleBtn;
        bool _ShowHuddleBtn;
        bool _ShowBackBtn;
        bool _ShowWhatsNewBtn;
        /// <summary>
        /// Starts visible, and nothing in this class sets it afterwards.
        /// </summary>
        bool _ShowHelpBtn = true;
        string _BackBtnLabelText;
        /// <summary>
        /// Created on the main-thread scheduler so the view's confirmation handler runs on the UI
        /// thread. HomeCommand passes in the shell's workspace flag and acts on the bool the
        /// handler returns.
        /// </summary>
        private Interaction<bool, bool> confirmHome = new Interaction<bool, bool>(RxApp.MainThreadScheduler);
        /// <summary>
        /// This is a plain property that raises no change notification. SetTourContext sets it from
        /// the subscriptions below, and it is read only when HelpCommand runs, so the help page
        /// follows whichever context was set last.
        /// </summary>
        public ToursEnum TourContext { get; set; }
        ReactivIconKind _BackBtnIcon = ReactivIconKind.Home;
        /// <summary>
        /// Resolved from the service locator once, while the instance is built; the Settings setter
        /// can replace it later.
        /// </summary>
        private PlayerSettings _Settings = Locator.Current.GetService<PlayerSettings>();
        bool _CleanUI_Collapse = true;
        /// <summary>
        /// Starts true and is recomputed in the constructor from the keyboard settings or the
        /// keyboard service.
        /// </summary>
        bool _ShowRemoteConnectButton = true;
        bool _ShowRemoteConnectPopup;
        BitmapImage _RemoteConnectQrCodeImage;

        public ReactiveCommand<Unit, Unit> OpenSettings { get; }
        public ReactiveCommand<Unit, Unit> HelpCommand { get; }
        public ReactiveCommand<Unit, Unit> HomeCommand { get; }
        public ReactiveCommand<Unit, Unit> WhatsNewCommand { get; }
        public ReactiveCommand<Unit, Unit> ShowRemoteConnectCommand { get; private set; }

        public IShellContentViewModel ShellContentVM { get; }
        public PlayerSettings Settings { get => _Settings; set => this.RaiseAndSetIfChanged(ref _Settings, value); }
        public bool InWorkspace { get => _InWorkspace; set => this.RaiseAndSetIfChanged(ref _InWorkspace, value); }
        public string BackBtnLabelText { get => _BackBtnLabelText; set => this.RaiseAndSetIfChanged(ref _BackBtnLabelText, value); }
        public bool CleanUI_Collapse { get => _CleanUI_Collapse; set => this.RaiseAndSetIfChanged(ref _CleanUI_Collapse, value); }
        public bool StageSelected { get => _StageSelected; set => this.RaiseAndSetIfChanged(ref _StageSelected, value); }
        public bool ScribbleSelected { get => _ScribbleSelected; set => this.RaiseAndSetIfChanged(ref _ScribbleSelected, value); }
        public bool HuddleSelected { get => _HuddleSelected; set => this.RaiseAndSetIfChanged(ref _HuddleSelected, value); }
        public bool ShowStageBtn { get => _ShowStageBtn; set => this.RaiseAndSetIfChanged(ref _ShowStageBtn, value); }
        public bool ShowScribbleBtn { get => _ShowScribbleBtn; set => this.RaiseAndSetIfChanged(ref _ShowScribbleBtn, value); }
        public bool ShowHuddleBtn { get => _ShowHuddleBtn; set => this.RaiseAndSetIfChanged(ref _ShowHuddleBtn, value); }
        public bool ShowBackBtn { get => _ShowBackBtn; set => this.RaiseAndSetIfChanged(ref _ShowBackBtn, value); }
        public bool ShowWhatsNewBtn { get => _ShowWhatsNewBtn; set => this.RaiseAndSetIfChanged(ref _ShowWhatsNewBtn, value); }
        public bool ShowHelpBtn { get => _ShowHelpBtn; set => this.RaiseAndSetIfChanged(ref _ShowHelpBtn, value); }
        public ReactivIconKind BackBtnIcon { get => _BackBtnIcon; set => this.RaiseAndSetIfChanged(ref _BackBtnIcon, value); }
        public Interaction<bool, bool> ConfirmHome => confirmHome;

        public bool ShowRemoteConnectPopup { get => _ShowRemoteConnectPopup; set => this.RaiseAndSetIfChanged(ref _ShowRemoteConnectPopup, value); }
        public bool ShowRemoteConnectButton { get => _ShowRemoteConnectButton; set => this.RaiseAndSetIfChanged(ref _ShowRemoteConnectButton, value); }
        public BitmapImage RemoteConnectQrCodeImage { get => _RemoteConnectQrCodeImage; set => this.RaiseAndSetIfChanged(ref _RemoteConnectQrCodeImage, value); }

        public LeftSideNavViewModel()
        {
            // Resolved before any subscription because every handler below reads its
            // CurrentViewModel.
            ShellContentVM = Locator.Current.GetService<IShellContentViewModel>();

            // WhenAnyValue emits the current branding at once and then on each change. The tour
            // context is updated only while the main menu is shown; for example, switching
            // branding to Scribble there gives SCRIBBLE_Lobby_1. Any other branding keeps the
            // previous context, whereas the navigation handler below falls back to Lobby.
            AppInfo.Instance.WhenAnyValue(x => x.CurrentAppBranding).Subscribe(x =>
            {
                if (ShellContentVM.CurrentViewModel is MainMenuViewModel)
                {
                    if (AppInfo.Instance.CurrentAppBranding == AppID.Stage)
                    {
                        SetTourContext(ToursEnum.STAGE_Lobby_1);
                    }
                    else if (AppInfo.Instance.CurrentAppBranding == AppID.Scribble)
                    {
                        SetTourContext(ToursEnum.SCRIBBLE_Lobby_1);
                    }
                }
            });

            // On each culture change the back label is read again in the new language for the
            // screen now shown. Screens not listed here, such as the launcher or the huddle, keep
            // their current label.
            LocalizationProviderHelper.Instance.CurrentCultureObservable.SubscribeOn(RxApp.MainThreadScheduler).Subscribe(culture =>
            {
                switch (ShellContentVM.CurrentViewModel)
                {
                    case MainMenuViewModel mm:
                        BackBtnLabelText = LocalizationProviderHelper.GetLocalizedValue<string>("HomeLowercase");
                        break;
                    case SpeechMenuViewModel smvm:
                        BackBtnLabelText = LocalizationProviderHelper.GetLocalizedValue<string>("HomeLowercase");
                        break;

                    case StageViewModel svm:
                        BackBtnLabelText = LocalizationProviderHelper.GetLocalizedValue<string>("ExitPresentation");
                        break;

                    case ScribbleViewModel scvm:
                        BackBtnLabelText = LocalizationProviderHelper.GetLocalizedValue<string>("ExitWhiteboard");
                        break;

                    case LauncherWebControlViewModel vm:
                        BackBtnLabelText = LocalizationProviderHelper.GetLocalizedValue<string>("ExitWorkspace");
                        break;
                }
            });

            // This is the main navigation handler, run for the initial view model and on each
            // change. The three selection flags are cleared first, so at most one is true once a
            // case has run. A view model that matches no case leaves all three false and every
            // other flag unchanged.
            ShellContentVM.WhenAnyValue(x => x.CurrentViewModel).Subscribe(x =>
            {
                StageSelected = false;
                ScribbleSelected = false;
                HuddleSelected = false;

                switch (x)
                {
                    // The launcher is the home screen itself, so the back button and all three
                    // switch buttons are hidden.
                    case LauncherViewModel vm:
                        SetTourContext(ToursEnum.Home);
                        ShowBackBtn = false;
                        ShowStageBtn = false;
                        ShowScribbleBtn = false;
                        ShowHuddleBtn = false;
                        break;

                    case MainMenuViewModel mm:
                        // Branding picks the lobby tour, and any branding other than Stage or
                        // Scribble gets the generic Lobby context.
                        if (AppInfo.Instance.CurrentAppBranding == AppID.Stage)
                        {
                            SetTourContext(ToursEnum.STAGE_Lobby_1);
                        }
                        else if (AppInfo.Instance.CurrentAppBranding == AppID.Scribble)
                        {
                            SetTourContext(ToursEnum.SCRIBBLE_Lobby_1);
                        }
                        else
                        {
                            SetTourContext(ToursEnum.Lobby);
                        }

                        ShowBackBtn = true;
                        BackBtnIcon = ReactivIconKind.Home;
                        BackBtnLabelText = LocalizationProviderHelper.GetLocalizedValue<string>("HomeLowercase");

                        ShowStageBtn = false;
                        ShowScribbleBtn = false;
                        ShowHuddleBtn = false;
                        break;

                    // The speech menu behaves like the main menu, with a home back button and no
                    // switch buttons, but it always uses the general pitch lobby tour.
                    case SpeechMenuViewModel smvm:
                        SetTourContext(ToursEnum.PITCH_Lobby_General);
                        ShowBackBtn = true;
                        BackBtnIcon = ReactivIconKind.Home;
                        BackBtnLabelText = LocalizationProviderHelper.GetLocalizedValue<string>("HomeLowercase");
                        ShowStageBtn = false;
                        ShowScribbleBtn = false;
                        ShowHuddleBtn = false;
                        break;

                    // Neither branch sets ShowBackBtn, so it keeps the value left by the previous
                    // screen, such as true after the main menu.
                    case StageViewModel svm:
                        // In Speech branding the stage is a presentation: the switch buttons are
                        // hidden and the label reads ExitPresentation. Otherwise it is a workspace
                        // with Stage highlighted, the Stage and Scribble buttons shown, and the
                        // huddle button shown only when UseHuddle is on.
                        if(AppInfo.Instance.CurrentAppBranding == AppID.Speech)
                        {
                            SetTourContext(ToursEnum.Speech);

                            BackBtnIcon = ReactivIconKind.ChevronLeft;
                            BackBtnLabelText = LocalizationProviderHelper.GetLocalizedValue<string>("ExitPresentation");
                            ShowStageBtn = false;
                            ShowScribbleBtn = false;
                            ShowHuddleBtn = false;
                        }
                        else
                        {
                            StageSelected = true;
                            SetTourContext(ToursEnum.Stage);

                            BackBtnIcon = ReactivIconKind.ChevronLeft;
                            BackBtnLabelText = LocalizationProviderHelper.GetLocalizedValue<string>("ExitWorkspace");
                            ShowStageBtn = true;
                            ShowScribbleBtn = true;
                            ShowHuddleBtn = AppInfo.Instance.UseHuddle;
                        }
                        

                        break;

                    // Mirrors the non-Speech stage case, with Scribble highlighted and the
                    // ExitWhiteboard label instead.
                    case ScribbleViewModel scvm:
                        ScribbleSelected = true;
                        SetTourContext(ToursEnum.Scribble);

                        BackBtnIcon = ReactivIconKind.ChevronLeft;
                        BackBtnLabelText = LocalizationProviderHelper.GetLocalizedValue<string>("ExitWhiteboard");
                        ShowStageBtn = true;
                        ShowScribbleBtn = true;
                        ShowHuddleBtn = AppInfo.Instance.UseHuddle;
                        break;

                    // Only marks the huddle as selected, so button visibility, the labels and the
                    // tour context stay as the previous screen left them.
                    case HuddleViewModel hvm:
                        HuddleSelected = true;
                        break;
                }
            });

            // Only publishes an open request on the message bus; whatever listens for
            // ShowSettingsEvent shows the panel.
            OpenSettings = ReactiveCommand.Create(() =>
            {
                MessageBus.Current.SendMessage(new ShowSettingsEvent(ShowSettingsState.Open));
            });

            HelpCommand = ReactiveCommand.Create(() =>
            {
                string url = "";
                // Maps the tour context current at execution time to a help page, and several
                // contexts share the same page. Contexts with no page, including the dialog and
                // library ones and any unlisted value, leave an empty string, which is still
                // passed to ShowHelp.
                switch (TourContext)
                {
                    #region Core Contexts
                    case ToursEnum.Home:
                        url = "https://fennedor.com/docs/tutorials/reactiv-suite/the-home-screen/";
                        break;
                    case ToursEnum.Lobby:
                        url = "https://fennedor.com/docs/tutorials/reactiv-stage/reactiv-stage-lobby/";
                        break;
                    case ToursEnum.Stage:
                        url = "https://fennedor.com/docs/tutorials/reactiv-stage/";
                        break;
                    case ToursEnum.Scribble:
                        url = "https://fennedor.com/docs/tutorials/reactiv-scribble/";
                        break;
                    case ToursEnum.Speech:
                        url = "https://fennedor.com/docs/tutorials/reactiv-pitch/the-presentation-workspace/";
                        break;
                    case ToursEnum.SpeechLobby:
                        url = "https://fennedor.com/docs/tutorials/reactiv-pitch/reactiv-pitch-lobby/";
                        break;
                    #endregion

                    #region Specific Contexts
                    case ToursEnum.HomePage_1:
                        url = "https://fennedor.com/docs/tutorials/reactiv-suite/the-home-screen/";
                        break;
                    case ToursEnum.STAGE_Lobby_1:
                        url = "https://fennedor.com/docs/tutorials/reactiv-stage/reactiv-stage-lobby/";
                        break;
                    case ToursEnum.SCRIBBLE_Lobby_1:
                        url = "https://fennedor.com/docs/tutorials/reactiv-scribble/reactiv-scribble-lobby/";
                        break;
                    case ToursEnum.STAGE_Workspace_1:
                        url = "https://fennedor.com/docs/tutorials/reactiv-stage/the-workspace/";
                        break;
                    case ToursEnum.SCRIBBLE_Workspace_1:
                        url = "https://fennedor.com/docs/tutorials/reactiv-scribble/the-workspace/";
                        break;
                    case ToursEnum.PITCH_Workspace_1:
                        url = "https://fennedor.com/docs/tutorials/reactiv-pitch/the-presentation-workspace/";
                        break;
                    case ToursEnum.PITCH_Workspace_2:
                        url = "https://fennedor.com/docs/tutorials/reactiv-pitch/the-presentation-workspace/";
                        break;
                    case ToursEnum.BgEditor_1:
                        url = "https://fennedor.com/docs/tutorials/reactiv-pitch/custom-background-best-practices/";
                        break;
                    case ToursEnum.PITCH_Lobby_General:
                        url = "https://fennedor.com/docs/tutorials/reactiv-pitch/reactiv-pitch-lobby/";
                        break;
                    case ToursEnum.PITCH_Lobby_1:
                        url = "https://fennedor.com/docs/tutorials/reactiv-pitch/choose-a-layout-for-your-content/";
                        break;
                    case ToursEnum.PITCH_Lobby_2:
                        url = "https://fennedor.com/docs/tutorials/reactiv-pitch/choose-a-background-image/";
                        break;
                    case ToursEnum.PITCH_Lobby_3:
                        url = "https://fennedor.com/docs/tutorials/reactiv-pitch/pick-a-file-to-present/";
                        break;
                    case ToursEnum.AVCaptureDialogSettings_1:
                        url = "";
                        break;
                    case ToursEnum.CameraDialogSettings_1:
                        url = "";
                        break;
                    case ToursEnum.LibrarySharedMedia:
                        url = "";
                        break;
                    case ToursEnum.LibraryDevices:
                        url = "";
                        break;
                    case ToursEnum.LibraryCameras:
                        url = "";
                        break;
                    #endregion
                    default:
                        url = "";
                        break;
                }

                // The help service is looked up from the locator each time the command runs.
                Locator.Current.GetService<WebHelpLaunchService>().ShowHelp(url);
            });

            HomeCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // The interaction handler receives the shell's InWorkspace flag and answers with a
                // bool. Only a true answer leads to back navigation.
                var inWorkspace = await UIThreadHelper.Run(() => ConfirmHome.Handle(ShellContentVM.InWorkspace));
                if (inWorkspace)
                {
                    // Execute returns an observable that is awaited, so HomeCommand stays busy
                    // until the back navigation completes.
                    await Locator.Current.GetService<IShellContentViewModel>().BackCommand.Execute();
                }
            });

            WhatsNewCommand = ReactiveCommand.CreateFromTask(() =>
            {
                // The work runs on the thread pool. When IsIwbSku is false the page opens in the
                // system browser; otherwise it goes through the help launch service.
                return Task.Run(async () =>
                {
                    var url = @"https://fennedor.com/docs/whats-new/";
                    if (!AppInfo.Instance.IsIwbSku)
                    {
                        await OpenURLInExternalBrowser(url);
                    }
                    else
                    {
                        await Locator.Current.GetService<WebHelpLaunchService>().ShowHelp(url);
                    }
                });
            });

            // Sets the local popup flag and also broadcasts the same state on the message bus for
            // other listeners.
            ShowRemoteConnectCommand = ReactiveCommand.Create(() =>
            {
                ShowRemoteConnectPopup = true;
                MessageBus.Current.SendMessage(new ShowRemoteConnectPopupEvent(true));
            });

            #region Remote Connect Service Initialization
            // An exception while reading the keyboard settings hides the remote connect button
            // rather than failing construction.
            try
            {
                var keyboardSettingsVm = Locator.Current.GetService<HtmlKeyboardSettingsViewModel>();
                if (keyboardSettingsVm != null)
                {
                    // Set directly as well as in the subscription below, because ObserveOn
                    // delivers even the first WhenAnyValue emission later, through the main
                    // scheduler.
                    ShowRemoteConnectButton = keyboardSettingsVm.DisplayKeyboardDataToUser;

                    // A change to any of these six properties recomputes visibility from
                    // DisplayKeyboardDataToUser; the changed values themselves are ignored.
                    keyboardSettingsVm.WhenAnyValue(
                            x => x.EnableRemoteText,
                            x => x.EnableFileTransfer,
                            x => x.EnableWebBrowsing,
                            x => x.EnableDownload,
                            x => x.IsNetworkAvailable,
                            x => x.ConfigServiceIsRunning)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(_ =>
                        {
                            ShowRemoteConnectButton = keyboardSettingsVm.DisplayKeyboardDataToUser;
                        });
                }
                else
                {
                    // Without the settings view model, the button shows only when a keyboard
                    // service exists.
                    ShowRemoteConnectButton = ServiceManager.Keyboard != null;
                }

            }
            catch
            {
                ShowRemoteConnectButton = false;
            }

            try
            {
                // Loads the QR image once now; the handler below reloads it whenever network
                // addresses change.
                UpdateRemoteConnectQr();
                // NetworkAddressChanged is raised off the UI thread, so the refresh is queued on
                // the WPF dispatcher with BeginInvoke. With no application or dispatcher the
                // update is skipped, and exceptions here are swallowed.
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (s, e) =>
                {
                    try
                    {
                        Application.Current?.Dispatcher?.BeginInvoke(new Action(UpdateRemoteConnectQr));
                    }
                    catch
                    {
                    }
                };
            }
            catch
            {
            }
            #endregion

            // Copies the shell's InWorkspace onto this view model on the main thread. WhenAnyValue
            // on the nested path also delivers the current value when the subscription starts.
            this.WhenAnyValue(x => x.ShellContentVM.InWorkspace).ObserveOn(RxApp.MainThreadScheduler).Subscribe(x =>
            {
                InWorkspace = x;
            });
        }

        /// <summary>
        /// Copies the keyboard service's current QR image. A missing service, or an exception while
        /// reading, leaves the image null.
        /// </summary>
        private void UpdateRemoteConnectQr()
        {
            try
            {
                RemoteConnectQrCodeImage = ServiceManager.Keyboard?.QRCodeImage;
            }
            catch
            {
                RemoteConnectQrCodeImage = null;
            }
        }

        /// <summary>
        /// Opens the URL with the shell's default handler. UseShellExecute must be true, because
        /// otherwise Process.Start treats the URL as an executable path and fails. Success yields
        /// true without waiting for the browser; failure logs the message, shows a localized error
        /// box and yields false.
        /// </summary>
        private static Task<bool> OpenURLInExternalBrowser(string url)
        {
            return Task.Run(async () =>
            {
                try
                {
                    var procStartInfo = new ProcessStartInfo { FileName = url, UseShellExecute = true };
                    Process.Start(procStartInfo);
                    return true;
                }
                catch (Exception ex)
                {
                    LogHost.Default.Error(ex.Message, "OpenURLInExternalBrowser");
                    await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(
                       LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"),
                       StandardMessageBoxButton.OK,
                       StandardMessageBoxImage.Error,
                       true);
                    return false;
                }
            });
        }

        /// <summary>
        /// Only stores the context and raises no notification, so the change takes effect the next
        /// time HelpCommand runs.
        /// </summary>
        public void SetTourContext(ToursEnum context)
        {
            TourContext = context;
        }
    }
}
