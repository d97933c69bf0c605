/*
 * Backs the launcher screen. It fills a web-app tile list from player settings and rebuilds it
 * whenever a web-app-list-changed message arrives. It derives the video background, sign-in state,
 * avatar and trial or freemium banner flags from settings, the app-wide info object and the
 * licensing service. Every subscription and command created in the constructor is added to one
 * composite disposable, except the plan-type subscription, and `Dispose(true)` tears them down
 * together. Which branches run depends on `IsIwbSku`: only that SKU gets sign-in, the avatar and
 * in-app help browsing, while the other SKUs open links in the external browser.
 */
using ReactiveUI;
using System.ComponentModel;
using System.Reactive.Linq;
using DynamicData;
using Fennedor.Reactiv.Services;
using System.Windows.Media;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Helpers;
using System.IO;
using Fennedor.Reactiv.Models.Huddle;
using System.Reactive.Disposables;
using Fennedor.Reactiv.Events;
using Fennedor.Services;
using Fennedor.Reactiv.ViewModels.Controls;
using Fennedor.Reactiv.ProxyClasses;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using Fennedor.Reactiv.Models;
using System.Reactive;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Reactiv.ViewModels.Dialogs;
using System.Windows.Media.Animation;
using Splat;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// View model that turns app, settings and licensing state into bindable properties and
    /// commands for the launcher view; it implements IDisposable so its subscriptions end with the
    /// view's lifetime.
    /// </summary>
    public class LauncherViewModel : ReactiveObject, IActivatableViewModel, IDisposable
    {
        /// <summary>
        /// Guard flag so `Dispose(bool)` runs its cleanup once; later calls do nothing.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Collects the subscriptions and commands built in the constructor so one `Dispose` call
        /// ends them all; it is nulled after disposal.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Supplies the Speech, Stage, Scribble and Huddle commands, which the matching properties
        /// read on every get.
        /// </summary>
        private IShellCommon commands;

        private ObservableAsPropertyHelper<bool> meetingActive;

        /// <summary>
        /// Output helper behind `UserLoggedIn`; it is fed by the active-user stream on the IWB SKU
        /// and by a constant `false` elsewhere.
        /// </summary>
        private ObservableAsPropertyHelper<bool> userLoggedIn;

        private bool showBusy = false;

        /// <summary>
        /// Mutable source of web-app tiles; changes flow through `Connect()` into
        /// `webAppCollection`, which the view binds to.
        /// </summary>
        private SourceList<WebAppViewModel> webAppList;

        /// <summary>
        /// Read-only mirror of `webAppList`, kept up to date on the main thread by the `Bind`
        /// pipeline in the constructor.
        /// </summary>
        private ReadOnlyObservableCollection<WebAppViewModel> webAppCollection;

        private string launcherBackgroundPath;

        private bool showLauncherVideoBackground;

        private string launcherVideoBackgroundPath;

        private string avatarDisplayName = string.Empty;

        private BitmapImage avatarBitmapImage = null;

        private bool avatarBitmapValid = false;

        private string avatarInitials = string.Empty;

        private Brush avatarBackground = Brushes.Transparent;

        private Brush avatarForeground = Brushes.Transparent;

        private bool avatarVisible = false;

        private bool calendarBoardNameVisibile = false;

        private bool isFreemiumBannerVisible = false;

        public LauncherMainMenuViewModel Launcher { get; } = Locator.Current.GetService<LauncherMainMenuViewModel>();

        public O365CalendarViewModel BoardCalendar { get; } = Locator.Current.GetService<O365CalendarViewModel>();

        public AppInfo AppInfo { get; } = AppInfo.Instance;

        private readonly LicensingService licensingService = Locator.Current.GetService<LicensingService>();

        private bool _ShowBuyNowBtn = false;

        private bool _ShowTrialDaysRemaining = false;

        private string _TrialDaysRemaining;

        [Obsolete("Only use for design mode support")]
        public LauncherViewModel()
            : this(new DummyShellCommands(), new DummyMeetingLauncher(true, true))
        {

        }

        /// <summary>
        /// Wires everything up in order: the background path, then the tiles and their live
        /// updates, then the SKU-specific sign-in and browser behaviour, the help commands, and
        /// finally licensing messaging.
        /// </summary>
        public LauncherViewModel(IShellCommon commands, IMeetingLauncher launcher)
        {
            this.commands = commands;

            //Initialize
            LauncherBackgroundPath = AppInfo.Instance.LauncherBackgroundPath;

            Activator = new ViewModelActivator();

            webAppList = new SourceList<WebAppViewModel>();

            var playerSettings = Locator.Current.GetService<PlayerSettings>();

            if (playerSettings != null)
            {
                // Startup fills in defaults: a blank thumbnail gets the bundled weblink icon and a
                // blank link gets the current app weblink, so every tile has both values.
                foreach (var webapp in playerSettings.HuddleSettingsModel.WebAppList)
                {
                    var image = webapp.ThumbnailImage;
                    var link = webapp.WebLink;

                    if (string.IsNullOrWhiteSpace(image))
                    {
                        image = "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/Huddle/Weblink-icon.png";
                    }

                    if (string.IsNullOrWhiteSpace(link))
                    {
                        link = AppInfo.Instance.CurrentFennedorWeblink;
                    }

                    webAppList.Add(new WebAppViewModel(image, link));
                }
            }

            if(playerSettings != null)
            {
                // `WhenAnyValue` emits the current value at once and again on each change. Only
                // the IWB SKU reacts, and it always turns the video feature on; a missing or
                // nonexistent file yields an empty path, so the view falls back to its default
                // image.
                playerSettings.WhenAnyValue(x => x.LauncherVideoBackground).Subscribe(x =>
                {
                    if (AppInfo.Instance.IsIwbSku)
                    {
                        //check to see if launcher video exists
                        if (!string.IsNullOrEmpty(x) && Fennedor.Helpers.IO.File.Exists(x))
                        {
                            //show feature
                            this.ShowLauncherVideoBackground = true;
                            this.LauncherVideoBackgroundPath = x;
                        }
                        else
                        {
                            //show feature but empty will allow for default image
                            this.ShowLauncherVideoBackground = true;
                            this.LauncherVideoBackgroundPath = "";
                        }
                    }
                }).DisposeWith(disposables);
            }

            // Replaces the whole tile list on each message and marshals to the UI thread first. A
            // null list leaves the tiles empty, and items are added as given, without the
            // thumbnail or link fallbacks used at startup.
            MessageBus.Current.Listen<WebAppListChangedEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(wace =>
                 {
                     webAppList.Clear();

                     if (wace.WebAppList != null)
                     {
                         foreach (var webapp in wace.WebAppList)
                         {
                             webAppList.Add(new WebAppViewModel(webapp.ThumbnailImage, webapp.WebLink));
                         }
                     }
                 }).DisposeWith(disposables);

            // The reset threshold of 25 makes DynamicData send a single reset notification,
            // instead of per-item events, when a change set holds more than 25 changes.
            webAppList.Connect()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Bind(out webAppCollection, 25)
                .Subscribe()
                .DisposeWith(disposables);


            if (AppInfo.Instance.IsIwbSku)
            {
                // Must run before `UserLoggedIn` is read, because it creates the `userLoggedIn`
                // helper for this SKU; the other branch creates it with a constant instead.
                InitIwbSignInFeatures();

                // On the IWB SKU, links open through the in-app help launcher and are awaited.
                BrowserCommand = ReactiveCommand.CreateFromTask<string, Unit>(
                    async (link) =>
                    {
                        var webHelpLaunchService = Locator.Current.GetService<WebHelpLaunchService>();
                        await webHelpLaunchService.ShowHelp(link);
                        return Unit.Default;
                    }).DisposeWith(disposables);
            }
            else
            {
                //open external browser
                BrowserCommand = ReactiveCommand.CreateFromTask<string, Unit>((link) => Task.Run(async() => {
                    await OpenURLInExternalBrowser(link);
                    return Unit.Default;
                })).DisposeWith(disposables);

                //hide sign in button since signing not supported in this version of the app
                this.userLoggedIn = Observable.Return(false).ToProperty(this, x => x.UserLoggedIn).DisposeWith(disposables);
            }

            HelpCommand = ReactiveCommand.Create(() => {
                var webHelpLaunchService = Locator.Current.GetService<WebHelpLaunchService>();
                webHelpLaunchService.ShowHelp("https://help.example/docs/tutorials/");
            }).DisposeWith(disposables);

            ShowHelpVideoCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                var webHelpLaunchService = Locator.Current.GetService<WebHelpLaunchService>();
                await webHelpLaunchService.ShowHelp(WebpageTutorialURLs.HomePage);
            }).DisposeWith(disposables);

            WhatsNewCommand = ReactiveCommand.CreateFromTask(() => Task.Run(async() => {
                var webHelpLaunchService = Locator.Current.GetService<WebHelpLaunchService>();
                await webHelpLaunchService.ShowHelp("https://help.example/docs/whats-new/");
            })).DisposeWith(disposables);

            // Clears the completed-tours state and the startup flag before opening the tutorial
            // home page, so the tour starts over.
            TourCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                var settings = Locator.Current.GetService<PlayerSettings>();

                var tourService = Locator.Current.GetService<TourDialogViewModel>();
                tourService.ToggleToursCompleted(false);

                settings.StartupState = false;

                var webHelpLaunchService = Locator.Current.GetService<WebHelpLaunchService>();
                await webHelpLaunchService.ShowHelp(WebpageTutorialURLs.HomePage);
            }).DisposeWith(disposables);

            // Because `WhenAnyValue` emits immediately, this runs `SetTrialExpiryMessaging` once
            // during construction and again on every plan-type change. It is not added to
            // `disposables`, so `Dispose` does not end it.
            AppInfo.Instance
                .WhenAnyValue(x => x.ZohoPlanType)
                .Subscribe((ZoHoPlanType zohoPlan) =>
               {
                   SetTrialExpiryMessaging();
               });

            // A license refresh can change activation or the end date, so the banner flags are
            // recomputed on the UI thread, where the bound properties are raised.
            licensingService.LicenseRefreshed
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe((licenseRefresh) =>
               {
                   SetTrialExpiryMessaging();
               }).DisposeWith(disposables);

            BuyNowCommand = ReactiveCommand.CreateFromTask(() => Task.Run(() =>
            {
                var licenseService = Locator.Current.GetService<LicensingService>();

                licenseService.BuyNow_SendToBrowser();

            })).DisposeWith(disposables);

            // Opening settings is a message-bus broadcast, so this view model needs no reference
            // to the settings view.
            SettingsCommand = ReactiveCommand.CreateFromTask(ProcessSettingsCommand).DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                Disposable.Create(() =>
                {

                }).DisposeWith(d);
            });

        }

        /// <summary>
        /// Sets the banner, buy-now and trial-days flags from settings, activation and plan type.
        /// When the license is not activated, nothing is assigned and the flags keep whatever
        /// values they had.
        /// </summary>
        private void SetTrialExpiryMessaging()
        {
            var settings = Locator.Current.GetService<PlayerSettings>();

            if (settings != null)
            {
                // Suppression takes priority over licensing: all three flags are cleared before
                // any license check runs.
                if (settings.SuppressNebula)
                {
                    IsFreemiumBannerVisible = false;
                    ShowBuyNowBtn = false;
                    ShowTrialDaysRemaining = false;
                    return;
                }
            }

            //there are cases where activation status updates out of band, so lets just recheck everything
            bool isActivated = licensingService.IsActivatedCheck();

            if (isActivated)
            {
                // A plan type of Free or Undefined counts as freemium; every other plan goes to
                // the trial and cancellation branch below.
                bool showFreemiumInfoLinks =
                    AppInfo.Instance.ZohoPlanType == ZoHoPlanType.Free ||
                    AppInfo.Instance.ZohoPlanType == ZoHoPlanType.Undefined;

                // `Convert.ToInt32` rounds the fractional day count to the nearest integer, with
                // halves going to the even neighbour. An end date 2.6 days away gives 3, 0.4 days
                // gives 0, which hides the counter, and a past end date gives a negative number.
                var trialDaysRemaining = Convert.ToInt32(licensingService.SuiteKeyData.ActivationEndDate.Subtract(DateTime.Now).TotalDays);

                if (showFreemiumInfoLinks)
                {
                    // On Newline and Ralvirix SKUs this branch never sets the banner or buy-now
                    // flags, so they keep their previous values.
                    if (!AppInfo.Instance.IsNewlineSku && 
                        !AppInfo.Instance.IsRalvirixSku)
                    {
                        IsFreemiumBannerVisible = true;
                        ShowBuyNowBtn = true;
                    }

                    //freemium and trial - freemium overrides everything
                    if (trialDaysRemaining <= 0)
                    {
                        ShowTrialDaysRemaining = false;
                    }
                    else
                    {
                        ShowTrialDaysRemaining = true;
                    }

                    // The label is rebuilt even when the counter is hidden; with 3 days left it
                    // reads the localized prefix followed by ": 3".
                    TrialDaysRemaining = $"{LocalizationProviderHelper.GetLocalizedValue<string>("TrialDaysRemaining")}: {trialDaysRemaining}";

                }
                else
                {
                    //not freemium, check if it is a trial
                    if (trialDaysRemaining <= 0 || AppInfo.Instance.ZohoPlanCancelled)
                    {
                        IsFreemiumBannerVisible = true;
                    }
                    else
                    {
                        IsFreemiumBannerVisible = false;
                    }

                    //either way, hide these
                    ShowBuyNowBtn = false;
                    ShowTrialDaysRemaining = false;
                }
            }
        }

        /// <summary>
        /// Hands the URL to the shell's default handler. It resolves to true on success, or logs
        /// the error, shows a localized warning box and resolves to false; no exception escapes the
        /// task.
        /// </summary>
        private static Task<bool> OpenURLInExternalBrowser(string url)
        {
            return Task.Run(async () => {

                try
                {
                    Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                    return true;
                }
                catch (Exception e)
                {
                    LogHost.Default.Error(e.Message, nameof(OpenURLInExternalBrowser));

                    var standardMessageBoxService = Locator.Current.GetService<IStandardMessageBoxService>();

                    await standardMessageBoxService.ShowMessageBoxAsync(
                        LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"),
                        StandardMessageBoxButton.OK,
                        StandardMessageBoxImage.Warning,
                        true);

                    return false;
                }

            });
        }

        /// <summary>
        /// Builds the sign-in state, the command and the avatar tracking for the IWB SKU; all
        /// resulting subscriptions go into `disposables`.
        /// </summary>
        private void InitIwbSignInFeatures()
        {
            //user needs internet and must be a guest user
            var dialogHostService = Locator.Current.GetService<IDialogHostService>();
            var messageBoxService = Locator.Current.GetService<IStandardMessageBoxService>();

            // Sign-in is enabled only while sign-in is allowed and the active user is a guest;
            // this stream is the command's can-execute condition.
            var userLoggedInAndCanSignIn = AppInfo.Instance
                .WhenAnyValue(x => x.CanSignIn, x => x.ActiveUser, (canSignIn, user) => canSignIn && GetGuestLoggedIn(user))
                .ObserveOn(RxApp.MainThreadScheduler);

            // Any active user that is not a `GuestUser` counts as logged in, including null, since
            // `null is GuestUser` is false.
            var userLoggedIn = AppInfo.Instance.WhenAnyValue(x => x.ActiveUser, user => GetUserLoggedIn(user))
                .ObserveOn(RxApp.MainThreadScheduler);

            this.userLoggedIn = userLoggedIn.ToProperty(this, x => x.UserLoggedIn).DisposeWith(disposables);

            SignInCommand = ReactiveCommand.CreateFromTask(() =>
            {
                return ProcessSignInCommand();
            }, userLoggedInAndCanSignIn).DisposeWith(disposables);

            AppInfo.Instance.WhenAnyValue(x => x.SignedInUser).Subscribe((user) =>
            {
                // Avatar details are shown only for a CloudUser (Microsoft) with an avatar. Any other user
                // clears them and shows the calendar board name instead.
                if (user is CloudUser && user.Avatar != null)
                {
                    BrushConverter brushConverter = new BrushConverter();
                    // `BrushConverter` parses the avatar's color strings into brushes; a string it
                    // cannot parse throws here, inside the subscription.
                    AvatarBackground = (Brush)brushConverter.ConvertFromString(user.Avatar.Background);
                    AvatarDisplayName = user.Avatar.DisplayName;
                    AvatarForeground = (Brush)brushConverter.ConvertFromString(user.Avatar.Foreground);
                    AvatarBitmapImage = user.Avatar.Image;

                    // Lets the view choose between the bitmap and the initials; a missing image
                    // gives false.
                    AvatarBitmapValid = user.Avatar.Image != null;

                    AvatarInitials = user.Avatar.Initials;
                    // Blank or whitespace initials hide the avatar, even for a signed-in cloud
                    // user.
                    AvatarVisible = !string.IsNullOrWhiteSpace(user.Avatar.Initials);
                    CalendarBoardNameVisibile = false;
                }
                else
                {
                    // Resets every avatar field to its initial default so nothing from a previous
                    // user stays visible.
                    AvatarBackground = Brushes.Transparent;
                    AvatarDisplayName = string.Empty;
                    AvatarForeground = Brushes.Transparent;
                    AvatarBitmapImage = null;
                    AvatarBitmapValid = false;
                    AvatarInitials = string.Empty;
                    AvatarVisible = false;
                    CalendarBoardNameVisibile = true;
                }

            }).DisposeWith(disposables);
        }

        public ViewModelActivator Activator { get; }

        /// <summary>
        /// Reads the value of the `meetingActive` helper.
        /// </summary>
        public bool MeetingActive
        {
            get { return meetingActive.Value; }
        }

        /// <summary>
        /// Value comes from the helper set up in the constructor: live for the IWB SKU, constantly
        /// false elsewhere.
        /// </summary>
        public bool UserLoggedIn
        {
            get { return userLoggedIn.Value; }
        }

        /// <summary>
        /// Like the other settable properties, raises change notifications only when the new value
        /// differs from the stored one.
        /// </summary>
        public bool ShowBusy
        {
            get { return showBusy; }
            set { this.RaiseAndSetIfChanged(ref showBusy, value); }
        }

        public ReadOnlyObservableCollection<WebAppViewModel> WebAppCollection
        {
            get { return webAppCollection; }
        }

        public string LauncherBackgroundPath
        {
            get { return launcherBackgroundPath; }
            set { this.RaiseAndSetIfChanged(ref launcherBackgroundPath, value); }
        }

        public bool ShowLauncherVideoBackground
        {
            get { return showLauncherVideoBackground; }
            set { this.RaiseAndSetIfChanged(ref showLauncherVideoBackground, value); }
        }

        public string LauncherVideoBackgroundPath
        {
            get { return launcherVideoBackgroundPath; }
            set { this.RaiseAndSetIfChanged(ref launcherVideoBackgroundPath, value); }
        }

        public string AvatarDisplayName
        {
            get { return avatarDisplayName; }
            private set { this.RaiseAndSetIfChanged(ref avatarDisplayName, value); }
        }

        public BitmapImage AvatarBitmapImage
        {
            get { return avatarBitmapImage; }
            set { this.RaiseAndSetIfChanged(ref avatarBitmapImage, value); }
        }

        public bool AvatarBitmapValid
        {
            get { return avatarBitmapValid; }
            set { this.RaiseAndSetIfChanged(ref avatarBitmapValid, value); }
        }

        public string AvatarInitials
        {
            get { return avatarInitials; }
            set { this.RaiseAndSetIfChanged(ref avatarInitials, value); }
        }

        public Brush AvatarBackground
        {
            get { return avatarBackground; }
            set { this.RaiseAndSetIfChanged(ref avatarBackground, value); }
        }

        public Brush AvatarForeground
        {
            get { return avatarForeground; }
            set { this.RaiseAndSetIfChanged(ref avatarForeground, value); }
        }

        public bool AvatarVisible
        {
            get { return avatarVisible; }
            private set { this.RaiseAndSetIfChanged(ref avatarVisible, value); }
        }

        public bool CalendarBoardNameVisibile
        {
            get { return calendarBoardNameVisibile; }
            private set { this.RaiseAndSetIfChanged(ref calendarBoardNameVisibile, value); }
        }

        public bool IsFreemiumBannerVisible
        {
            get { return isFreemiumBannerVisible; }
            private set { this.RaiseAndSetIfChanged(ref isFreemiumBannerVisible, value); }
        }

        public bool ShowBuyNowBtn
        {
            get { return _ShowBuyNowBtn; }
            set { this.RaiseAndSetIfChanged(ref _ShowBuyNowBtn, value); }
        }

        public ReactiveCommand<Unit, Unit> SpeechCommand
        {
            // Forwarded from the injected shell commands on each get rather than copied, so the
            // view binds to the shell's own command instance.
            get { return this.commands.SpeechCommand; }
        }

        public ReactiveCommand<Unit, Unit> StageCommand
        {
            get { return this.commands.StageCommand; }
        }

        public ReactiveCommand<Unit, Unit> ScribbleCommand
        {
            get { return this.commands.ScribbleCommand; }
        }

        public ReactiveCommand<Unit, Unit> HuddleCommand
        {
            get { return this.commands.HuddleCommand; }
        }

        public ReactiveCommand<string, Unit> BrowserCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> HelpCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> ShowHelpVideoCommand { get; }

        public ReactiveCommand<Unit, Unit> TourCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> WhatsNewCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> SignInCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> SettingsCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> BuyNowCommand { get; private set; }

       

        public bool ShowTrialDaysRemaining
        {
            get { return _ShowTrialDaysRemaining; }
            set { this.RaiseAndSetIfChanged(ref _ShowTrialDaysRemaining, value); }
        }

        public string TrialDaysRemaining
        {
            get { return _TrialDaysRemaining; }
            set { this.RaiseAndSetIfChanged(ref _TrialDaysRemaining, value); }
        }

        /// <summary>
        /// Resolves the main menu view model at call time and returns its sign-in task, so the
        /// command stays busy until sign-in finishes.
        /// </summary>
        private Task ProcessSignInCommand()
        {
            return Locator.Current.GetService<LauncherMainMenuViewModel>().HandleUserSignIn();
        }

        /// <summary>
        /// Sends the open-settings message on a thread-pool thread; the task completes as soon as
        /// the message is sent.
        /// </summary>
        private Task ProcessSettingsCommand()
        {
            return Task.Run(() =>
            {
                MessageBus.Current.SendMessage(new ShowSettingsEvent(ShowSettingsState.Open));
            });
        }

        /// <summary>
        /// The opposite of `GetGuestLoggedIn` for every input, including null, which counts as
        /// logged in here.
        /// </summary>
        private bool GetUserLoggedIn(BaseUser user)
        {
            return user is GuestUser ? false : true;
        }

        private bool GetGuestLoggedIn(BaseUser user)
        {
            return (user is GuestUser) ? true : false;
        }

        #region IDisposable

        /// <summary>
        /// Standard dispose pattern: managed cleanup runs only when `disposing` is true, and the
        /// flag makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Disposing the composite ends every subscription and command added to it;
                    // clearing the references then releases them to the collector.
                    disposables.Dispose();
                    disposables = null;
                    commands = null;

                    this.HelpCommand = null;
                    this.SignInCommand = null;
                    this.SettingsCommand = null;
                }
                disposed = true;
            }
        }

        /// <summary>
        /// The finalizer path passes false, so it only marks the object disposed and touches no
        /// managed objects, which may already be finalized.
        /// </summary>
        ~LauncherViewModel()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Explicit disposal does the full cleanup and then suppresses the finalizer, whose work
        /// would be redundant.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable
    }
}
