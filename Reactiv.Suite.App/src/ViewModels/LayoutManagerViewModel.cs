/*
 * View model for the shell's status bar and layout: a ticking clock, device name, signed-in
 * avatar, remote-keyboard link and QR code, main icon, test label, and whether the status bar
 * shows. The constructor resolves services through Splat's Locator and turns their property
 * changes into subscriptions that set the bound properties, most of them marshalled onto
 * RxApp.MainThreadScheduler first. Every subscription goes into one CompositeDisposable, so
 * Dispose(true) stops all of them, including the one-second timer. Avatar and keyboard wiring
 * happen only when AppInfo.Instance.IsIwbSku is true; otherwise those properties keep their
 * initial values and ShowQrCode stays null.
 */
namespace Fennedor.Reactiv.ViewModels
{
    using MaterialDesignThemes.Wpf;
    using ReactiveUI;
    using Reactiv.ViewModels;
    using Splat;
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Media;
    using System.Net.NetworkInformation;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using Fennedor.Helpers;
    using Fennedor.Reactiv.Controls;
    using Fennedor.Reactiv.Models;
    using Fennedor.Reactiv.Events;
    using Fennedor.Reactiv.Resources;
    using Fennedor.Reactiv.Services;
    using Fennedor.Reactiv.ViewModels.Dialogs;
    using Fennedor.Reactiv.Views;
    using Fennedor.Services;
    using Fennedor.Services.WindowsServices;
    using Button = System.Windows.Controls.Button;
    using Ellipse = System.Windows.Shapes.Ellipse;
    using MenuItem = System.Windows.Controls.MenuItem;
    using RadioButton = System.Windows.Controls.RadioButton;

    public class LayoutManagerViewModel : ReactiveUI.ReactiveObject, ReactiveUI.IActivatableViewModel, IDisposable
    {
        #region Constructors
        private bool disposed = false;
        /// <summary>
        /// Shared sink for every subscription made in the constructor and in
        /// InitHtmlKeyboardService; disposing it is the only thing that stops them, and
        /// Dispose(true) does that.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Starting value for KeyboardLinkUrl, kept only when InitHtmlKeyboardService skips its
        /// branch; otherwise it is overwritten at once from the settings view model's
        /// KeyboardUrlPath.
        /// </summary>
        private string keyboardLinkUrl = "https://192.168.0.78/Reactiv";
        private object hostPresentation = null;
        private string timeText = string.Empty;
        private string dateText = string.Empty;
        private string avatarDisplayName = string.Empty;
        private string avatarInitials = string.Empty;
        private Brush avatarBackground = Brushes.Transparent;
        private Brush avatarForeground = Brushes.Transparent;

        /// <summary>
        /// Initializes a new instance of the LayoutManagerViewModel class.
        /// </summary>
        public LayoutManagerViewModel() : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the LayoutManagerViewModel class.
        /// </summary>
        /// <param name="presentation">Host presentation</param>
        public LayoutManagerViewModel(object presentation)
        {
            this.Activator = new ReactiveUI.ViewModelActivator();
            this.AppInfo = AppInfo.Instance;

            // Used only by the icon stream further down, where BrowserShowing overrides the app
            // branding.
            var webBrowserService = Locator.Current.GetService<WebBrowserService>();
            this.HostPresentation = presentation;
            var systemInfoVM = Locator.Current.GetService<SystemIdentityViewModel>();

            // Skipped when a designer hosts the view, so there DeviceName stays at its null
            // default.
            if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                systemInfoVM.WhenAnyValue(x => x.DeviceName)
                .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    this.DeviceName = x;
                    // Also copies the name into the AppInfo singleton, so code that reads
                    // AppInfo.Instance sees the same value as this property.
                    Fennedor.Reactiv.AppInfo.Instance.DeviceName = x;
                }).DisposeWith(this.disposables);
            }


            InitHtmlKeyboardService();

            if (AppInfo.Instance.IsIwbSku)
            {
                // One converter is reused for every avatar update to turn the avatar's colour
                // strings into brushes.
                var bc = new BrushConverter();
                // CombineLatest emits only after all three sources have produced a value, then
                // again on any change. The culture value is dropped by the selector, but a culture
                // change still re-runs the handler and reassigns every avatar property.
                this.AppInfo.SafeWhenAnyValue(x => x.IsInLobby, false)
                    .CombineLatest(
                        this.AppInfo.SafeWhenAnyValue(x => x.SignedInUser.Avatar, (UserAvatarModel)null),
                        LocalizationProviderHelper.Instance.CurrentCultureObservable,
                        (lobby, avatar, culture) =>
                        new Tuple<bool, UserAvatarModel>(lobby, avatar)
                    )
                    .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                    .Subscribe(x =>
                    {
                        // Item1 is the lobby flag: while in the lobby every avatar property is
                        // cleared and the avatar hidden, whatever Item2 holds.
                        if (x.Item1)
                        {
                            this.AvatarDisplayName = String.Empty;
                            this.AvatarBitmapImage = null;
                            this.AvatarBitmapValid = false;
                            this.AvatarInitials = String.Empty;
                            this.AvatarBackground = Brushes.Transparent;
                            this.AvatarForeground = Brushes.Transparent;
                            this.AvatarVisible = false;
                        }
                        else
                        {
                            if (x.Item2 != null)
                            {
                                this.AvatarDisplayName = x.Item2.DisplayName;
                                this.AvatarBitmapImage = x.Item2.Image;
                                // True only when the avatar carries an image, so the view can tell
                                // the bitmap case from the initials case.
                                this.AvatarBitmapValid = x.Item2.Image!=null;
                                this.AvatarInitials = x.Item2.Initials;
                                // BrushConverter accepts strings such as "#FF3366" or a named
                                // colour; a string it cannot parse throws here, inside the
                                // subscription handler.
                                this.AvatarBackground =  (Brush)bc.ConvertFromString(x.Item2.Background);
                                this.AvatarForeground =  (Brush)bc.ConvertFromString(x.Item2.Foreground);
                                // Visibility depends on the initials alone: an avatar with an
                                // image but blank initials leaves AvatarVisible false.
                                this.AvatarVisible = !String.IsNullOrWhiteSpace(x.Item2.Initials);
                            }
                            else
                            {
                                // Outside the lobby with no avatar, the display name falls back to
                                // PublicMeeting and the rest is cleared, as in the lobby case.
                                this.AvatarDisplayName = NonTranslatedStrings.PublicMeeting;
                                this.AvatarBitmapImage = null;
                                this.AvatarBitmapValid = false;
                                this.AvatarInitials = String.Empty;
                                this.AvatarBackground = Brushes.Transparent;
                                this.AvatarForeground = Brushes.Transparent;
                                this.AvatarVisible = false;
                            }
                        }
                    }).DisposeWith(this.disposables);
            }

            // ToProperty assigns the helper through its out argument and also returns it, so this
            // assignment stores the same helper. TestServer reads "Test" when IsTestSku is true
            // and an empty string otherwise.
            this.testServer = this.AppInfo.WhenAnyValue(x => x.IsTestSku)
                 .Select(test => test ? "Test" : String.Empty)
                 .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                 .ToProperty(this, x => x.TestServer, out testServer)
                 .DisposeWith(this.disposables);

            // BrowserShowing takes precedence: with branding Stage and the browser showing the
            // icon is Web, and with the browser hidden it is Stage. Present also maps to Web, and
            // any branding not listed maps to Reactiv.
            this.iconType = this.AppInfo
                .WhenAnyValue(x => x.CurrentAppBranding)
                .CombineLatest(webBrowserService.WhenAnyValue(x => x.BrowserShowing),
                (currentApp, browserShowing) => {
                    if (browserShowing) return MainIconType.Web;
                    switch (currentApp)
                    {
                        case AppID.Scribble:
                            return MainIconType.Scribble;
                        case AppID.Stage:
                            return MainIconType.Stage;
                        case AppID.Pitch:
                            return MainIconType.Pitch;
                        case AppID.Present:
                            return MainIconType.Web;
                        case AppID.Huddle:
                            return MainIconType.Huddle;
                        default:
                            return MainIconType.Reactiv;
                    }
                })
                .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.IconType, out iconType)
                .DisposeWith(this.disposables);
            
            var fullScreenService = Locator.Current.GetService<FullScreenService>();
            // Stored in a property so the status bar stream below can watch its InWorkspace value.
            this.ShellContentVM = Locator.Current.GetService<IShellContentViewModel>();
            // The status bar always shows outside a workspace; inside one it shows only when clean
            // UI is off and no scatter item is full screen. Example: inWorkspace true, cleanUI
            // false, full screen true gives false. With no ObserveOn, ShowStatusBar is set on the
            // thread of whichever source emitted last.
            this.PlayerSettings.WhenAnyValue(x => x.UseCleanUI)
                .CombineLatest(this.ShellContentVM.WhenAnyValue(x => x.InWorkspace),
                    fullScreenService.IsScatterItemFullScreenObservable,
                    (cleanUI, inWorkspace, fullscreenData) =>
                    {
                        return !inWorkspace || (!cleanUI && !fullscreenData.IsFullScreen);
                    })
                .Subscribe(x =>
                {
                    this.ShowStatusBar = x;
                }).DisposeWith(this.disposables);

            // current time and date update every second
            Observable
                .Interval(TimeSpan.FromSeconds(1))
                .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                .Subscribe(_ => {
                    // Local time, formatted with the current culture: "h:mm:ss tt" gives an
                    // unpadded hour with an AM/PM designator, and "MMMM dd, yyyy" gives the full
                    // month name, a two-digit day and a four-digit year.
                    var time = DateTime.Now;
                    this.TimeText = time.ToString("h:mm:ss tt");
                    this.DateText = time.ToString("MMMM dd, yyyy");
                })
                .DisposeWith(this.disposables);


        }

        /// <summary>
        /// Wires the remote-keyboard status properties and creates the ShowQrCode command. It must
        /// run from the constructor, because its subscriptions go into the shared disposables.
        /// </summary>
        private void InitHtmlKeyboardService()
        {
            if (AppInfo.Instance.IsIwbSku)
            {
                var htmlKeyboardSettings = Locator.Current.GetService<HtmlKeyboardSettingsViewModel>();
                // Provisional value only: WhenAnyValue emits the current flags as soon as it is
                // subscribed, so the handler below replaces it at once.
                this.ShowRemoteServicesInStatusBar = true;
                htmlKeyboardSettings
                    .WhenAnyValue(x => x.EnableRemoteText, y => y.EnableFileTransfer, z => z.EnableWebBrowsing, zz => zz.EnableDownload)
                    .Subscribe(x =>
                    {
                        // The non-short-circuit OR reads all four flags and gives true if any one
                        // of them is enabled, e.g. only EnableDownload set still shows remote
                        // services.
                        if (x.Item1 | x.Item2 | x.Item3 | x.Item4)
                        {
                            this.ShowRemoteServicesInStatusBar = true;
                        }
                        else
                        {
                            this.ShowRemoteServicesInStatusBar = false;
                        }
                    }).DisposeWith(this.disposables);
                // Copies the current URL and QR image straight away; the two subscriptions below
                // keep them in step with later changes.
                this.KeyboardLinkUrl = htmlKeyboardSettings.KeyboardUrlPath;
                this.QrCodeImage = htmlKeyboardSettings.QrCodeBitmapImage;
                htmlKeyboardSettings.WhenAnyValue(x => x.KeyboardUrlPath)
                    .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                    .Subscribe(url =>
                    {
                        this.KeyboardLinkUrl = url;
                    }).DisposeWith(this.disposables);
                htmlKeyboardSettings.WhenAnyValue(x => x.QrCodeBitmapImage)
                     .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                     .Subscribe(img =>
                     {
                         this.QrCodeImage = img;
                     }).DisposeWith(this.disposables);

                // One observable used two ways: it drives ShowKeyboardInfo and ShowQRCode, and it
                // is the canExecute stream of ShowQrCode. Each Subscribe makes its own
                // subscription to WhenAnyValue.
                IObservable<bool> showKeyboardInformation = htmlKeyboardSettings.WhenAnyValue(x => x.DisplayKeyboardDataToUser)
                    .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler);

                showKeyboardInformation.Subscribe(showLink =>
                {
                    // ShowRemoteServicesInStatusBar is left to the four feature flags; this
                    // stream decides ShowKeyboardInfo.
                    this.ShowKeyboardInfo = showLink;
                    this.ShowQRCode = showLink;
                    // When the link is to be shown, the URL and image are reloaded from settings,
                    // which overwrites any status message an earlier hidden state put into
                    // KeyboardLinkUrl.
                    if (showLink)
                    {
                        this.KeyboardLinkUrl = htmlKeyboardSettings.KeyboardUrlPath;
                        this.QrCodeImage = htmlKeyboardSettings.QrCodeBitmapImage;
                    }
                    else
                    {
                        // When hidden, KeyboardLinkUrl carries a localized reason instead of a
                        // link. No network is checked first, so it wins over a stopped keyboard
                        // service; if both checks pass, the previous URL is left as it was.
                        if (!NetworkInterface.GetIsNetworkAvailable())
                        {
                            this.KeyboardLinkUrl = LocalizationProviderHelper.GetLocalizedValue<string>("System_RemoteConnect_NoNetworkAvailable");
                            return;
                        }
                        if (!ServiceManager.Keyboard.IsRunning)
                        {
                            this.KeyboardLinkUrl = LocalizationProviderHelper.GetLocalizedValue<string>("System_RemoteConnect_KeyboardServiceNotRunning");
                            return;
                        }
                    }
                }).DisposeWith(this.disposables);

                // The command can run only while DisplayKeyboardDataToUser is true, because
                // showKeyboardInformation is its canExecute. Running it asks for the
                // remote-connect popup through ProcessShowQrCodeAsync.
                this.ShowQrCode = ReactiveCommand.CreateFromTask(async () =>
                {
                    await ProcessShowQrCodeAsync();
                }, showKeyboardInformation).DisposeWith(this.disposables);
            }
        }
        #endregion Constructors

        #region Properties
        private IShellContentViewModel _ShellContentVM;
        /// <summary>
        /// Set once in the constructor from the Locator; the status bar stream depends on its
        /// InWorkspace value.
        /// </summary>
        public IShellContentViewModel ShellContentVM
        {
            get { return _ShellContentVM; }
            set
            {
                this.RaiseAndSetIfChanged(ref _ShellContentVM, value);
            }
        }

        public ReactiveUI.ViewModelActivator Activator
        {
            get;
            private set;
        }
        public AppInfo AppInfo { get; private set; }

        public string AvatarDisplayName
        {
            get => avatarDisplayName;
            private set => this.RaiseAndSetIfChanged(ref avatarDisplayName, value);
        }

        private BitmapImage avatarBitmapImage;

        public BitmapImage AvatarBitmapImage
        {
            get { return avatarBitmapImage; }
            set
            {
                this.RaiseAndSetIfChanged(ref avatarBitmapImage, value);
            }
        }

        private bool avatarBitmapValid = false;

        public bool AvatarBitmapValid
        {
            get { return avatarBitmapValid; }
            set { this.RaiseAndSetIfChanged(ref avatarBitmapValid, value); }
        }

        public string AvatarInitials
        {
            get => avatarInitials;
            set => this.RaiseAndSetIfChanged(ref avatarInitials, value);
        }

        public Brush AvatarBackground
        {
            get => avatarBackground;
            set => this.RaiseAndSetIfChanged(ref avatarBackground, value);
        }

        public Brush AvatarForeground
        {
            get => avatarForeground;
            set => this.RaiseAndSetIfChanged(ref avatarForeground, value);
        }

        private bool avatarVisible = false;
        public bool AvatarVisible
        {
            get => avatarVisible;
            private set => this.RaiseAndSetIfChanged(ref avatarVisible, value);
        }


        bool _VisToggle_ShowRemoteServicesInStatusBar = false;
        public bool VisToggle_ShowRemoteServicesInStatusBar
        {
            get { return _VisToggle_ShowRemoteServicesInStatusBar; }
            set
            {
                this.RaiseAndSetIfChanged(ref _VisToggle_ShowRemoteServicesInStatusBar, value);
            }
        }

        private bool showRemoteServicesInStatusBar = false;
        public bool ShowRemoteServicesInStatusBar
        {
            get => showRemoteServicesInStatusBar;
            set => this.RaiseAndSetIfChanged(ref showRemoteServicesInStatusBar, value);
        }

        /// <summary>
        /// Field initializers run before the constructor body, so PlayerSettings is already
        /// resolved when the constructor subscribes to UseCleanUI.
        /// </summary>
        public PlayerSettings PlayerSettings { get; } = Locator.Current.GetService<PlayerSettings>();
        public object HostPresentation
        {
            get => hostPresentation;
            set => this.RaiseAndSetIfChanged(ref hostPresentation, value);
        }

        /// <summary>
        /// Assigned through ToProperty in the constructor; IconType returns the value the icon
        /// stream emitted most recently.
        /// </summary>
        private readonly ReactiveUI.ObservableAsPropertyHelper<MainIconType> iconType;
        public MainIconType IconType => iconType.Value;

        private readonly ReactiveUI.ObservableAsPropertyHelper<string> testServer;
        public string TestServer => testServer.Value;

        private bool _ShowQRCode = false;
        public bool ShowQRCode
        {
            get { return _ShowQRCode; }
            set { this.RaiseAndSetIfChanged(ref _ShowQRCode, value); }
        }

        /// <summary>
        /// Starts true, so the status bar shows until the combined visibility stream first emits.
        /// </summary>
        private bool showStatusBar = true;
        public bool ShowStatusBar
        {
            get => showStatusBar;
            set => this.RaiseAndSetIfChanged(ref showStatusBar, value);
        }
        private bool showKeyboardInfo = false;
        public bool ShowKeyboardInfo
        {
            get => showKeyboardInfo;
            set => this.RaiseAndSetIfChanged(ref showKeyboardInfo, value);
        }

        public string KeyboardLinkUrl
        {
            get { return keyboardLinkUrl; }
            set { this.RaiseAndSetIfChanged(ref keyboardLinkUrl, value); }
        }

        private BitmapImage qrCodeImage = null;
        public BitmapImage QrCodeImage
        {
            get { return qrCodeImage; }
            private set { this.RaiseAndSetIfChanged(ref qrCodeImage, value); }
        }

        public string TimeText
        {
            get => timeText;
            private set => this.RaiseAndSetIfChanged(ref timeText, value);
        }

        public string DateText
        {
            get => dateText;
            private set => this.RaiseAndSetIfChanged(ref dateText, value);
        }

        private string deviceName;
        public string DeviceName
        {
            get => deviceName;
            set => this.RaiseAndSetIfChanged(ref deviceName, value);
        }

        /// <summary>
        /// Created only in the IwbSku branch of InitHtmlKeyboardService; in any other case it stays
        /// null.
        /// </summary>
        public ReactiveUI.ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ShowQrCode { get; private set; }

        /// <summary>
        /// Sends ShowRemoteConnectPopupEvent(true) on the shared MessageBus through
        /// UIThreadHelper.RunAsync and returns that task, so the command completes only when the
        /// send has been handed off.
        /// </summary>
        private Task ProcessShowQrCodeAsync()
        {
            return UIThreadHelper.RunAsync(() =>
            {
                ReactiveUI.MessageBus.Current.SendMessage(new ShowRemoteConnectPopupEvent(true));
            });
        }

        #endregion Properties

        /// <summary>
        /// The disposed flag makes repeat calls do nothing. With disposing true, all subscriptions
        /// are disposed and Activator and AppInfo are cleared; with false, as from the finalizer,
        /// only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    this.disposables.Dispose();
                    this.Activator = null;
                    this.AppInfo = null;
                }
                disposed = true;
            }
        }
#pragma warning disable S1206 // "Equals(Object)" and "GetHashCode()" should be overridden in pairs
#pragma warning disable S1175 // "Equals(Object)" and "GetHashCode()" should be overridden in pairs
        /// <summary>
        /// Dispose(false) touches no managed state, so finalization only marks the instance as
        /// disposed; subscriptions are released only through Dispose().
        /// </summary>
        ~LayoutManagerViewModel()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }
#pragma warning restore S1175
#pragma warning restore S1206

        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }
    }
}
