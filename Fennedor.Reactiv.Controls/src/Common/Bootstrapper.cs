/*
 * Builds the application's service graph and manages its lifetime around it. The constructor runs
 * Initialize, which sets up NLog, creates the cache folders, loads the shared PlayerSettings from
 * a JSON file and registers services, view models and views with the Splat locator as lazy
 * singletons, per-request factories or ready-made constants. OnStartup depends on those
 * registrations: it logs environment details, routes the three global exception events into
 * DisplayException and, unless settings bypass it, prepares browser cache folders and initializes
 * CefSharp, offering a relaunch in repair mode if that fails. OnExit saves settings and disposes
 * services, with CEF and NLog shut down last.
 */
using CefSharp;
using CefSharp.Wpf;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Input.NativeMethods;
using Fennedor.Interfaces;
using Fennedor.Reactiv.Cache;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Controls.Services;
using Fennedor.Reactiv.Controls.SimpleWeb;
using Fennedor.Reactiv.Controls.Spreadsheet;
using Fennedor.Reactiv.Controls.Viewer;
using Fennedor.Reactiv.Controls.Views;
using Fennedor.Reactiv.Controls.Views.AVDeviceSettingsViews;
using Fennedor.Reactiv.Controls.Views.Controls;
using Fennedor.Reactiv.Controls.Views.Dialogs;
using Fennedor.Reactiv.Controls.Views.Dialogs.ActivationDialog;
using Fennedor.Reactiv.Controls.Views.Dialogs.AddEditWorkspace;
using Fennedor.Reactiv.Controls.Views.Dialogs.HelpDialogs;
using Fennedor.Reactiv.Controls.Views.Huddle;
using Fennedor.Reactiv.Controls.Views.IWB;
using Fennedor.Reactiv.Controls.Views.Settings;
using Fennedor.Reactiv.Controls.Views.Settings.Admin;
using Fennedor.Reactiv.Controls.Views.Speech;
using Fennedor.Reactiv.DirectX;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Infrastructure;
using Fennedor.Reactiv.ProxyClasses;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Resources.Services;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.FileIO;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.Services.UserManagement;
using Fennedor.Reactiv.UserControls;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Controls;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Reactiv.ViewModels.Dialogs.AddEditWorkspace;
using Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog;
using Fennedor.Reactiv.ViewModels.Dialogs.HelpDialogs;
using Fennedor.Reactiv.ViewModels.Dialogs.PITCHEnterWorkspaceWizard;
using Fennedor.Reactiv.ViewModels.Huddle;
using Fennedor.Reactiv.ViewModels.Settings;
using Fennedor.Reactiv.ViewModels.Settings.Admin;
using Fennedor.Reactiv.ViewModels.Settings.HuddleSettings;
using Fennedor.Reactiv.ViewModels.SideNav;
using Fennedor.Reactiv.ViewModels.Speech;
using Fennedor.Reactiv.Views;
using Fennedor.Reactiv.Views.Dialogs.ActivationDialog;
using Fennedor.Reactiv.Watcher;
using Fennedor.Services;
using Fennedor.Services.Tools;
using Fennedor.Services.WindowsServices;
using Fennedor.Services.WindowsServices.Helpers;

namespace Fennedor.Reactiv.Common
{
    /// <summary>
    /// Expected call order is constructor, then OnStartup, then OnExit. OnStartup and OnExit read
    /// PlayerSettings, the crash report service and other services back from the locator, so they
    /// only work after the constructor has registered them. Three registration styles are used
    /// throughout: RegisterConstant stores an object built right now, RegisterLazySingleton builds
    /// one object on the first request and returns it from then on, and Register runs its factory
    /// on every request, so each resolve gets a fresh instance.
    /// </summary>
    public class Bootstrapper : ReactiveUI.ReactiveObject, IEnableLogger
    {
        /// <summary>
        /// Compared with an exception's HResult in DisplayException to pick out WPF render-thread
        /// failures, which take a separate path that ends the application.
        /// </summary>
        private const int UCEERR_RENDERTHREADFAILURE = unchecked((int)0x88980406);
        /// <summary>
        /// Shared by every call to DisplayException and only changed through Interlocked. It stays
        /// 0 until the first render-thread failure. While it is above 0, DisplayException ignores
        /// every exception it receives, including ordinary ones.
        /// </summary>
        private int fatalExceptionCount = 0;
        /// <summary>
        /// Set only when Initialize finds no marker file and starts the background permission pass.
        /// It stays null if the marker already exists, so code that waits on it must check for null
        /// first.
        /// </summary>
        public static Task AclPermissionsTask { get; private set; }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AllocConsole();

        /// <summary>
        /// Registration runs synchronously inside the constructor, so building the Bootstrapper
        /// blocks until every service is registered and the splash screen has shown each step.
        /// </summary>
        public Bootstrapper()
        {
            Initialize();
        }

        void Initialize()
        {

            // Runs before anything is registered, so it cannot depend on any locator service.
            UiPlacement.EnsureHooked();
            // These five UI services are registered as constants before logging is configured, so
            // they are available to every later step, including error dialogs shown during
            // startup.
            Locator.CurrentMutable.RegisterConstant<IDialogHostRequestService>(new DialogHostRequestService());
            Locator.CurrentMutable.RegisterConstant<IStandardMessageBoxService>(new StandardMessageBoxService());
            Locator.CurrentMutable.RegisterConstant<ICustomMessageBoxService>(new CustomMessageBoxService());
            Locator.CurrentMutable.RegisterConstant<IDialogHostService>(new DialogHostService());
            Locator.CurrentMutable.RegisterConstant<IWindowHostService>(new WindowHostService());

            // Each step posts a line to the splash screen first. If startup stalls, the last text
            // shown identifies the step that was running.
            SplashScreenHelper.ShowText(NonTranslatedStrings.ConfigureLogging);
            // ConfigureLogging registers Splat's ILogger. Every this.Log() call in this class, and
            // in any later code that logs through Splat, goes through the NLog configuration built
            // there.
            ConfigureLogging();

            // Redirect Console output and Debug output to the log
            ConsoleRedirector.Initialize();
            DebugOutputListener.Start();

            SplashScreenHelper.ShowText(NonTranslatedStrings.SetupExceptionHandling);
            // ReactiveUI sends errors that no observer in a reactive pipeline handles to this
            // observer. Each one goes to the same DisplayException path as the global exception
            // events hooked in OnStartup, so they all end in one crash report flow.
            RxApp.DefaultExceptionHandler = Observer.Create<Exception>(async e => await DisplayException(e));

            SplashScreenHelper.ShowText(NonTranslatedStrings.LoadingPDFLicenses);
            Spire.License.LicenseProvider.SetLicenseKey("YOUR_SPIRE_LICENSE_KEY");
            // The key has to be set before LoadLicense, and both run before any view or service
            // that uses the PDF library is created.
            Spire.License.LicenseProvider.LoadLicense();

            // Lazy registration, so PlatformOperations is not created until something asks for
            // IPlatformOperations.
            Locator.CurrentMutable.RegisterLazySingleton<IPlatformOperations>(() => new Fennedor.Controls.PlatformOperations());

            SplashScreenHelper.ShowText(NonTranslatedStrings.VerifyingCacheFolders);
            SplashScreenHelper.ShowText("Creating folder: " + AppInfo.Instance.ApplicationDataPath);
            // All four folders are created before anything reads from them.
            // ApplicationCommonDataPath in particular has to exist before the settings file is
            // loaded from it and before the permission marker is checked there.
            Unmanaged.CreateDirectory(AppInfo.Instance.ApplicationDataPath);
            SplashScreenHelper.ShowText("Creating folder: " + AppInfo.Instance.BlobCachePath);
            Unmanaged.CreateDirectory(AppInfo.Instance.BlobCachePath);
            SplashScreenHelper.ShowText("Creating folder: " + AppInfo.Instance.MarketplaceDownloads);
            Unmanaged.CreateDirectory(AppInfo.Instance.MarketplaceDownloads);
            SplashScreenHelper.ShowText("Creating folder: " + AppInfo.Instance.ApplicationCommonDataPath);
            Unmanaged.CreateDirectory(AppInfo.Instance.ApplicationCommonDataPath);

            SplashScreenHelper.ShowText(NonTranslatedStrings.SetupAudioVideoDeviceService);

            // Registered under its concrete type, so callers must resolve VideoDeviceNotification
            // itself and not an interface.
            Locator.CurrentMutable.RegisterLazySingleton(() => new VideoDeviceNotification());

            // Built eagerly and kept in a local so the same instance can be wired to the settings
            // save handler, passed to the device selection view models and handed to
            // VideoRenderService through the locator in the switch below.
            AudioVideoDeviceService avService = new AudioVideoDeviceService();
            Locator.CurrentMutable.RegisterConstant<IAudioVideoDeviceService>(avService);

            // The settings file sits in the common data folder created above, so every user of the
            // machine loads the same settings.
            string settingsFile = Path.Combine(AppInfo.Instance.ApplicationCommonDataPath, "reactivsettings.json");
            SplashScreenHelper.ShowText(NonTranslatedStrings.LoadingSettings + ": " + settingsFile);

            // This single PlayerSettings object is shared by almost everything registered below.
            // It is captured directly by many factory lambdas and registered as a constant, so any
            // change made through one consumer is seen by all of them.
            PlayerSettings settings = PlayerSettings.Load(settingsFile);

            // Subscribed before ReconnectWebcams runs, so any SettingsChanged raised while webcams
            // reconnect is already saved. Each event saves the whole settings object.
            avService.SettingsChanged += (sender, e) => { settings.Save(); };

            SplashScreenHelper.ShowText("Reconnecting webcams...");
            avService.ReconnectWebcams();

            // Only turns the flag on. If the setting is off, UseHuddle keeps whatever value
            // AppInfo already has.
            if (settings.EnableHuddleInApplication)
            {
                AppInfo.Instance.UseHuddle = true;
            }

            SplashScreenHelper.ShowText(NonTranslatedStrings.SettingCachePermissions);

            // The empty catch means a failure to check the marker or start the task does not stop
            // startup. The permission pass is then simply retried on the next launch because no
            // marker was written.
            try
            {
                string basePath = AppInfo.Instance.ApplicationCommonDataPath;
                string aclMarker = System.IO.Path.Combine(basePath, ".acl_applied");
                // The marker file records that permissions were applied once. Its presence alone
                // skips the whole pass, and its contents are never read here.
                if (!System.IO.File.Exists(aclMarker))
                {
                    SplashScreenHelper.ShowText("Applying permissions in background...");
                    // Runs on the thread pool, so startup does not wait for the permission change
                    // on what may be a large folder tree. Any code that needs the permissions in
                    // place has to wait on AclPermissionsTask.
                    AclPermissionsTask = Task.Run(() =>
                    {
                        // The marker is written only when SetFullPermissions reports success. A
                        // failed pass leaves no marker, so the next launch tries again.
                        if (ServiceManager.FileIO.SetFullPermissions(basePath))
                        {
                            // Writes the current UTC time in round-trip ("o") format. A write
                            // failure is ignored, and its only effect is that the permission pass
                            // runs again next time.
                            try { System.IO.File.WriteAllText(aclMarker, System.DateTime.UtcNow.ToString("o")); } catch { }
                        }
                    });
                }
                else
                {
                    SplashScreenHelper.ShowText("Permissions already applied (skipped)");
                }
            }
            catch
            {
            }

            SplashScreenHelper.ShowText("Register Keyboard helper");
            Locator.CurrentMutable.RegisterLazySingleton(() => new KeyboardHelper());

            SplashScreenHelper.ShowText("Register workspace locking code");
            Locator.CurrentMutable.RegisterLazySingleton(() => new ReactivWorkspaceLock());

            SplashScreenHelper.ShowText("Register crash reports");
            // UpdateCrashExtraData is passed as a callback, so the board and version details are
            // gathered when a report is built, not at registration. The report's log file is the
            // same path used by the main NLog target in ConfigureLogging.
            Locator.CurrentMutable.RegisterLazySingleton<ICrashReportService>(() => new CrashReportService(UpdateCrashExtraData)
            {
                Email = new CrashReportEmail
                {
                    From = new CrashReportEmailAddress("crashinfo@crashreports.example", "Reactiv Suite"),
                    To = new CrashReportEmailAddress("techsupport@crashreports.example", "Fennedor Technical Support"),
                    Subject = "Error Report"
                },
                LogFile = AppInfo.Instance.LogFilePath
            });

            SplashScreenHelper.ShowText("Register Player settings");
            // From here on, Locator.Current.GetService<PlayerSettings>() returns the same object
            // that the lambdas in this method captured directly.
            Locator.CurrentMutable.RegisterConstant<PlayerSettings>(settings);

            // Wraps the same settings instance, so interaction settings read through this
            // interface follow later changes to PlayerSettings.
            Locator.CurrentMutable.RegisterConstant<IWindowHostInteractionSettings>(new WindowHostInteractionSettings(settings));

            SplashScreenHelper.ShowText("Register UI Scaler");
            // The settings object itself is registered as the UI scaler, so scale values are
            // stored in and saved with PlayerSettings.
            Locator.CurrentMutable.RegisterConstant<IUIScaler>(settings);

            SplashScreenHelper.ShowText(NonTranslatedStrings.CreatingAVServices);

            // The camera rendering backend is fixed at startup by the saved setting. Any value
            // other than the three named cases, including one added later, falls to the WinRT
            // factory, so changing the setting takes effect only after a restart.
            switch (settings.VideoRenderCameraType)
            {
                case VideoRenderCameraType.DirectX:
                    // The GetService call runs immediately, not lazily. It relies on the
                    // IAudioVideoDeviceService constant registered above, and it would receive
                    // null if that registration were moved below this switch.
                    Locator.CurrentMutable.RegisterConstant(
                        new VideoRenderService(Locator.Current.GetService<IAudioVideoDeviceService>(), new VideoRenderFactoryDirectX()));
                    break;
                case VideoRenderCameraType.WpfCapWB:
                    Locator.CurrentMutable.RegisterConstant(
                        new VideoRenderService(Locator.Current.GetService<IAudioVideoDeviceService>(), new VideoRenderFactoryWpfCapWB()));
                    break;
                case VideoRenderCameraType.WpfCapIB:
                    Locator.CurrentMutable.RegisterConstant(
                        new VideoRenderService(Locator.Current.GetService<IAudioVideoDeviceService>(), new VideoRenderFactoryWpfCapIB()));
                    break;
                default:
                    Locator.CurrentMutable.RegisterConstant(new VideoRenderService(
                    Locator.Current.GetService<IAudioVideoDeviceService>(), new VideoRenderFactoryWinRT()));
                    break;
            }

            SplashScreenHelper.ShowText("Register WebHelpLaunchService");
            // WebHelpLaunchService and ZoomTeamsMuteService are registered by concrete type only,
            // with no interface alias.
            Locator.CurrentMutable.RegisterLazySingleton(() => new WebHelpLaunchService());

            SplashScreenHelper.ShowText("Register ZoomTeamsMuteService");
            Locator.CurrentMutable.RegisterLazySingleton(() => new ZoomTeamsMuteService());

            SplashScreenHelper.ShowText("Register VideoRenderService");
            // Points the interface at the concrete VideoRenderService constant from the switch, so
            // resolving either type returns the same instance. OnExit disposes it through the
            // interface.
            Locator.CurrentMutable.RegisterLazySingleton<IVideoRenderService>(() => Locator.Current.GetService<VideoRenderService>());
            SplashScreenHelper.ShowText("Register AudioRenderService");
            // The same pattern as video: the concrete constant is registered first and the
            // interface forwards to it, so both lookups share one AudioRenderService.
            Locator.CurrentMutable.RegisterConstant(new AudioRenderService(), typeof(AudioRenderService));
            Locator.CurrentMutable.RegisterLazySingleton<IAudioRenderService>(() => Locator.Current.GetService<AudioRenderService>());

            SplashScreenHelper.ShowText("Register device views");
            // Several views are registered for the same IViewFor type and told apart by contract
            // string. The view locator returns the one whose contract matches the contract the
            // host requests, for example "settings_compact" for the compact layout.
            Locator.CurrentMutable.Register(() => new MicrophoneDeviceRegularView(), typeof(IViewFor<MicrophoneDevice>), "settings_regular");
            Locator.CurrentMutable.Register(() => new MicrophoneDeviceWaveformView(), typeof(IViewFor<MicrophoneDevice>), "settings_waveform");
            Locator.CurrentMutable.Register(() => new SpeakerDeviceRegularView(), typeof(IViewFor<SpeakerDevice>), "settings_regular");
            Locator.CurrentMutable.Register(() => new VideoDeviceRegularView(), typeof(IViewFor<VideoDevice>), "settings_regular");

            Locator.CurrentMutable.Register(() => new MicrophoneDeviceCompactView(), typeof(IViewFor<MicrophoneDevice>), "settings_compact");
            Locator.CurrentMutable.Register(() => new SpeakerDeviceCompactView(), typeof(IViewFor<SpeakerDevice>), "settings_compact");
            Locator.CurrentMutable.Register(() => new VideoDeviceCompactView(), typeof(IViewFor<VideoDevice>), "settings_compact");

            Locator.CurrentMutable.Register(() => new SpeakerDeviceLargeView(), typeof(IViewFor<SpeakerDevice>), "settings_large");
            // Only microphone and speaker devices have a "settings_large" view. Asking for that
            // contract with a video device finds no registration here.
            Locator.CurrentMutable.Register(() => new MicrophoneDeviceLargeView(), typeof(IViewFor<MicrophoneDevice>), "settings_large");

            SplashScreenHelper.ShowText("Register PitchCameraBackgroundViewModel");
            Locator.CurrentMutable.RegisterLazySingleton(() => new PitchCameraBackgroundViewModel());


            SplashScreenHelper.ShowText("Register audio settings viewmodels");

            // These view models capture avService and settings directly instead of resolving them,
            // so they always get the instances created earlier in this method.
            Locator.CurrentMutable.RegisterLazySingleton(() => new DefaultMicrophoneSettingsViewModel(settings));
            Locator.CurrentMutable.RegisterLazySingleton(() => new DefaultMicrophoneSelectionViewModel(avService, settings));
            Locator.CurrentMutable.RegisterLazySingleton(() => new DefaultSpeakerSelectionViewModel(avService, settings));
            Locator.CurrentMutable.RegisterLazySingleton(() => new DefaultSpeakerSettingsViewModel(settings));

            SplashScreenHelper.ShowText("Register audio settings views");
            // Views use Register, so each request builds a new view, while the matching view
            // models are lazy singletons shared by every view that shows them.
            Locator.CurrentMutable.Register<IViewFor<DefaultSpeakerSettingsViewModel>>(() => new DefaultSpeakerSettingsView());
            Locator.CurrentMutable.Register<IViewFor<DefaultMicrophoneSettingsViewModel>>(() => new DefaultMicrophoneSettingsView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new DefaultAudioSettingsViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<DefaultAudioSettingsViewModel>>(() => new DefaultAudioSettingsView());

            SplashScreenHelper.ShowText("Register capture device settings");

            Locator.CurrentMutable.RegisterLazySingleton(() => new CaptureDeviceSettingsViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<CaptureDeviceCombo>>(() => new CaptureDeviceComboView());
            Locator.CurrentMutable.Register<IViewFor<CaptureDeviceSettingsViewModel>>(() => new CaptureDeviceSettingsView());

            SplashScreenHelper.ShowText("Register conference device settings");

            Locator.CurrentMutable.RegisterLazySingleton(() => new ConferenceDeviceSettingsViewModel(settings));
            // Conference device combos have two views, chosen by contract: "settings_normal" for
            // the settings page and "SPEECH_Config" for the speech configuration screen.
            Locator.CurrentMutable.Register<IViewFor<ConferenceDeviceCombo>>(() => new ConferenceDeviceComboView(), "settings_normal");
            Locator.CurrentMutable.Register<IViewFor<ConferenceDeviceCombo>>(() => new ConferenceDeviceComboSPEECHView(), "SPEECH_Config");
            Locator.CurrentMutable.Register<IViewFor<ConferenceDeviceSettingsViewModel>>(() => new ConferenceDeviceSettingsView());

            SplashScreenHelper.ShowText("Register GFX settings");
            Locator.CurrentMutable.RegisterLazySingleton(() => new GFXSettingsViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<GFXSettingsViewModel>>(() => new GFXSettingsView());

            SplashScreenHelper.ShowText("Register video control settings");

            Locator.CurrentMutable.RegisterLazySingleton(() => new VideoControlSettingsViewModel(settings));

            Locator.CurrentMutable.Register<IViewFor<VideoControlSettingsViewModel>>(() => new VideoControlSettingsView());

            SplashScreenHelper.ShowText("Register screen recording service");
            Locator.CurrentMutable.RegisterLazySingleton<IScreenRecorderService>(() => new Services.ScreenRecLibService.ScreenRecLibService());


            SplashScreenHelper.ShowText("Register LeftSideNavViewModel");
            Locator.CurrentMutable.RegisterLazySingleton(() => new LeftSideNavViewModel());


            SplashScreenHelper.ShowText("Register UI dialogs");
            Locator.CurrentMutable.Register<IViewFor<PaginationSaveDialogViewModel>>(() => new PaginationSaveDialogView());
            Locator.CurrentMutable.Register<IViewFor<ScreenRecordDialogViewModel>>(() => new ScreenRecordDialogView());
            Locator.CurrentMutable.Register<IViewFor<FloatingControlToolbarViewModel>>(() => new FloatingControlToolbarView());

            SplashScreenHelper.ShowText("Register DisplaySettingsViewModel");
            // Resolves PlayerSettings immediately, which only works because the settings constant
            // was registered earlier in this method.
            Locator.CurrentMutable.RegisterConstant(new DisplaySettingsViewModel(Locator.Current.GetService<PlayerSettings>()));

            SplashScreenHelper.ShowText("Register property resolver");
            // ReactiveUI asks every registered ICreatesObservableForProperty for an affinity score
            // per property and uses the highest scorer, so this resolver takes part in property
            // observation alongside the built-in ones.
            Locator.CurrentMutable.Register<ICreatesObservableForProperty>(() => new CustomPropertyResolver());

            SplashScreenHelper.ShowText(NonTranslatedStrings.LoadingDialogServices);
            SplashScreenHelper.ShowText("Register ViewModelActivator");
            // A single shared ViewModelActivator is handed to anything that resolves this type
            // instead of creating its own.
            Locator.CurrentMutable.RegisterLazySingleton(() => new ReactiveUI.ViewModelActivator());
            SplashScreenHelper.ShowText("Register WindowManager");
            Locator.CurrentMutable.RegisterLazySingleton<IWindowManager>(() => new AppWindowManager());
            SplashScreenHelper.ShowText("Register WindowsDialogs");
            // The window manager is resolved when WindowsDialogs is first created, not now, so the
            // order of these two registrations does not matter.
            Locator.CurrentMutable.RegisterLazySingleton<IWindowsDialogs>(() => new WindowsDialogs(Locator.Current.GetService<IWindowManager>()));
            SplashScreenHelper.ShowText("Register file dialog services");
            Locator.CurrentMutable.RegisterLazySingleton<IFolderBrowserDialogService>(() => new FolderBrowserDialogService());
            Locator.CurrentMutable.RegisterLazySingleton<IOpenFileDialogService>(() => new OpenFileDialogService());
            Locator.CurrentMutable.RegisterLazySingleton<ISaveFileDialogService>(() => new SaveFileDialogService());

            SplashScreenHelper.ShowText("Register ScreenCast services");

            // Each cast position gets its own view model and ScreenCast, paired by the same
            // contract name. For example, resolving IScreenCast with "CastTop" creates the
            // "CastTop" view model on first use and passes that name to the ScreenCast.
            Locator.CurrentMutable.RegisterLazySingleton(() => new ScreenCastViewModel(), "CastLeft");
            Locator.CurrentMutable.RegisterLazySingleton<IScreenCast>(() => new ScreenCast(Locator.Current.GetService<ScreenCastViewModel>("CastLeft"), "CastLeft"), "CastLeft");
            Locator.CurrentMutable.RegisterLazySingleton(() => new ScreenCastViewModel(), "CastRight");
            Locator.CurrentMutable.RegisterLazySingleton<IScreenCast>(() => new ScreenCast(Locator.Current.GetService<ScreenCastViewModel>("CastRight"), "CastRight"), "CastRight");
            Locator.CurrentMutable.RegisterLazySingleton(() => new ScreenCastViewModel(), "CastTop");
            Locator.CurrentMutable.RegisterLazySingleton<IScreenCast>(() => new ScreenCast(Locator.Current.GetService<ScreenCastViewModel>("CastTop"), "CastTop"), "CastTop");
            Locator.CurrentMutable.RegisterLazySingleton(() => new ScreenCastViewModel(), "CastTopLeft");
            Locator.CurrentMutable.RegisterLazySingleton<IScreenCast>(() => new ScreenCast(Locator.Current.GetService<ScreenCastViewModel>("CastTopLeft"), "CastTopLeft"), "CastTopLeft");
            Locator.CurrentMutable.RegisterLazySingleton(() => new ScreenCastViewModel(), "CastTopRight");
            Locator.CurrentMutable.RegisterLazySingleton<IScreenCast>(() => new ScreenCast(Locator.Current.GetService<ScreenCastViewModel>("CastTopRight"), "CastTopRight"), "CastTopRight");

            SplashScreenHelper.ShowText("Register ThrowToCastController");
            Locator.CurrentMutable.RegisterLazySingleton(() => new ThrowToCastController());

            SplashScreenHelper.ShowText("Register ExternalAppLaunchService");
            Locator.CurrentMutable.RegisterLazySingleton(() => new ExternalAppLaunchService());
            SplashScreenHelper.ShowText("Register ApplicationShutdownService");
            Locator.CurrentMutable.RegisterLazySingleton<IApplicationShutdownService>(() => new ApplicationShutdownService());
            SplashScreenHelper.ShowText("Register ApplicationMenuService");
            Locator.CurrentMutable.RegisterLazySingleton<IApplicationMenuService>(() => new ApplicationMenuService());
            SplashScreenHelper.ShowText("Register Launcher View");
            // The launcher view is chosen once by product SKU. Both choices are registered as lazy
            // singletons, so one launcher view instance is reused for the lifetime of the process.
            if (AppInfo.Instance.IsIwbSku)
            {
                Locator.CurrentMutable.RegisterLazySingleton<IViewFor<LauncherViewModel>>(() => new LauncherViewIwb());
            }
            else
            {
                Locator.CurrentMutable.RegisterLazySingleton<IViewFor<LauncherViewModel>>(() => new LauncherView());
            }

            SplashScreenHelper.ShowText("Register core app views");
            // Registered as singletons, so the same view instance is reused each time the view
            // locator resolves it, unlike the per-request views elsewhere in this method.
            Locator.CurrentMutable.RegisterLazySingleton<IViewFor<StageViewModel>>(() => new StageView());
            Locator.CurrentMutable.RegisterLazySingleton<IViewFor<ScribbleViewModel>>(() => new ScribbleView());
            Locator.CurrentMutable.RegisterLazySingleton<IViewFor<HuddleViewModel>>(() => new HuddleView());
            Locator.CurrentMutable.RegisterLazySingleton(() => new TouchHoldService());
            SplashScreenHelper.ShowText(NonTranslatedStrings.LoadingFileWatcher);
            SplashScreenHelper.ShowText("Register cache and watcher services");
            Locator.CurrentMutable.RegisterLazySingleton<IReactivCacheService>(() => new ReactivCacheService());
            // The queue receives the cache service singleton on its first creation, so both share
            // one cache service instance.
            Locator.CurrentMutable.RegisterLazySingleton<IReactivCacheQueue>(() => new ReactivCacheQueue(Locator.Current.GetService<IReactivCacheService>()));
            Locator.CurrentMutable.RegisterLazySingleton<IReactivWatcherService>(() => new ReactivWatcherService());

            // The title depends on the root application. For Huddle it also depends on the SKU:
            // Touch gives the IWB title, Wall gives the WALL title, and anything else gives PRO.
            // If none of the three apps matches, AppTitle keeps its existing value.
            if (AppInfo.Instance.RootApplication == AppID.Scribble)
            {
                AppInfo.Instance.AppTitle = "Reactiv | Scribble";
            }
            else if (AppInfo.Instance.RootApplication == AppID.Stage)
            {
                AppInfo.Instance.AppTitle = "Reactiv | Stage";
            }
            else if (AppInfo.Instance.RootApplication == AppID.Huddle)
            {
                if (AppInfo.Instance.ProductSku == ProductSku.Touch)
                {
                    AppInfo.Instance.AppTitle = "Reactiv SUITE IWB";
                }
                else if (AppInfo.Instance.ProductSku == ProductSku.Wall)
                {
                    AppInfo.Instance.AppTitle = "Reactiv SUITE WALL";
                }
                else
                {
                    AppInfo.Instance.AppTitle = "Reactiv SUITE PRO";
                }
            }

            SplashScreenHelper.ShowText("Set application title for services");
            // Copied after the title is chosen, so services outside the locator see the final
            // title.
            ServiceManager.ReactivAppTitle = AppInfo.Instance.AppTitle;
            // All five dependencies are resolved when the main menu is first requested, so
            // services registered later in this method or elsewhere are available by then.
            Locator.CurrentMutable.RegisterLazySingleton(() => new MainMenuViewModel(
                Locator.Current.GetService<IShellCommon>(),
                Locator.Current.GetService<IWindowManager>(),
                Locator.Current.GetService<IWindowsDialogs>(),
                Locator.Current.GetService<IMeetingLauncher>(),
                Locator.Current.GetService<PlayerSettings>()
                ));

            // Uses Register, so each request gets a new choice view model with fresh state.
            Locator.CurrentMutable.Register(() => new AddNewOrExistingFolderChoiceViewModel());
            Locator.CurrentMutable.Register<IViewFor<AddNewOrExistingFolderChoiceViewModel>>(() => new AddNewOrExistingFolderChoiceView());
            // AppInfo.Instance.AppTitle is read when the view model is first created, not at
            // registration, so it sees the title chosen above.
            Locator.CurrentMutable.RegisterLazySingleton(() => new AboutSettingsViewModel(Locator.Current.GetService<PlayerSettings>(), AppInfo.Instance.AppTitle));

            Locator.CurrentMutable.RegisterLazySingleton(() => new PresentationIOService());
            Locator.CurrentMutable.RegisterLazySingleton(() => new ViewModels.ToolsViewModel());
            Locator.CurrentMutable.RegisterLazySingleton<IScreenUnitConverter>(() => new ScreenUnitConverter());

            // Exposes the existing LicensingService instance through the locator, so the locator
            // and direct callers of Instance share one object.
            Locator.CurrentMutable.RegisterLazySingleton(() => LicensingService.Instance);
            Locator.CurrentMutable.RegisterLazySingleton(() => new LicensingStageViewModel(Locator.Current.GetService<PlayerSettings>()));

            Locator.CurrentMutable.RegisterLazySingleton(() => new FreemiumPopupViewModel());
            Locator.CurrentMutable.Register<IViewFor<FreemiumPopupViewModel>>(() => new FreemiumPopupView());
            Locator.CurrentMutable.Register(() => new NoCamerasConfiguredAlertViewModel());
            Locator.CurrentMutable.Register<IViewFor<NoCamerasConfiguredAlertViewModel>>(() => new NoCamerasConfiguredAlertView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new TourDialogViewModel(Locator.Current.GetService<PlayerSettings>()));
            Locator.CurrentMutable.Register<IViewFor<TourDialogViewModel>>(() => new TourDialogView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new HelpOverlayViewModel());

            // Registered here for IWB SKUs only. Inside it the ShadowSense service is resolved
            // eagerly, so that device service is created during startup rather than on first use.
            AddShadowSense();

            SplashScreenHelper.ShowText(NonTranslatedStrings.InitilizatingMediaItemTemplates);
            Locator.CurrentMutable.Register<IViewFor<ImageViewModel>>(() => new ImageControl());
            Locator.CurrentMutable.Register<IViewFor<DocumentViewModel>>(() => new DocumentControl());
            Locator.CurrentMutable.Register<IViewFor<SpreadsheetViewModel>>(() => new SpreadsheetView());
            Locator.CurrentMutable.RegisterLazySingleton(() => new PptNotesViewerViewModel());
            Locator.CurrentMutable.Register<IViewFor<PptNotesViewerViewModel>>(() => new PowerPointNotesView());
            Locator.CurrentMutable.Register<IViewFor<StickyNoteViewModel>>(() => new StickyNoteView());
            Locator.CurrentMutable.Register<IViewFor<VideoItemViewModel>>(() => new VideoItemControl());
            Locator.CurrentMutable.Register<IViewFor<SlideShowViewModel>>(() => new SlideShowView());
            Locator.CurrentMutable.RegisterLazySingleton(() => new CustomPopupLayerService());

            Locator.CurrentMutable.RegisterLazySingleton(() => new SpeechLayoutPopupViewModel());
            Locator.CurrentMutable.RegisterLazySingleton<IViewFor<SpeechLayoutPopupViewModel>>(() => new SpeechLayoutPopup());

            Locator.CurrentMutable.RegisterLazySingleton<IViewFor<LibraryViewModel>>(() => new LibraryView3());
            Locator.CurrentMutable.Register<IViewFor<ScreenMirrorConnectionViewModel>>(() => new ScreenMirrorConnectionView());
            Locator.CurrentMutable.Register<IViewFor<ScreenMirrorThumbnailViewModel>>(() => new ScreenMirrorThumbnailView());
            // The same thumbnail view model has a second view under the "render" contract.
            // Requests with no contract get the thumbnail view, and requests with "render" get the
            // full render view. Webcams below follow the same pattern.
            Locator.CurrentMutable.Register<IViewFor<ScreenMirrorThumbnailViewModel>>(() => new ScreenMirrorRenderView(), "render");
            Locator.CurrentMutable.Register<IViewFor<WebcamConnectionViewModel>>(() => new WebcamConnectionView());
            Locator.CurrentMutable.Register<IViewFor<WebcamThumbnailViewModel>>(() => new WebcamThumbnailView());

            Locator.CurrentMutable.Register<IViewFor<WebcamThumbnailViewModel>>(() => new WebcamRenderView(), "render");

            Locator.CurrentMutable.Register<IViewFor<WebViewModel>>(() => new SimpleWebControl());

            Locator.CurrentMutable.Register<IViewFor<ButtonItemViewModel>>(() => new ButtonItemView());
            Locator.CurrentMutable.Register<IViewFor<TextViewModel>>(() => new TextItemView());

            // Adds a fourth microphone view, selected by the "avsettings" contract alongside the
            // "settings_*" ones registered earlier.
            Locator.CurrentMutable.Register<IViewFor<MicrophoneDevice>>(() => new AVCaptureWaveformView(), "avsettings");

            Locator.CurrentMutable.RegisterLazySingleton(() => new FloatingKeyboardViewModel());
            Locator.CurrentMutable.RegisterLazySingleton(() => new PaginationViewModel());
            Locator.CurrentMutable.RegisterLazySingleton(() => new SmartInsertViewModel());
            Locator.CurrentMutable.RegisterLazySingleton<IViewFor<ScribbleSheetViewModel>>(() => new ScribbleSheet());
            Locator.CurrentMutable.Register<IViewFor<PagePreviewPopupViewModel>>(() => new PagePreviewPopupView());
            Locator.CurrentMutable.Register<IViewFor<PaginationExportPopupViewModel>>(() => new PaginationExportPopupView());
            Locator.CurrentMutable.Register<IViewFor<ScreenSaverViewModel>>(() => new ScreenSaverView());
            Locator.CurrentMutable.RegisterLazySingleton<IViewFor<MainMenuViewModel>>(() => new MainMenuView());
            Locator.CurrentMutable.Register<IViewFor<LauncherWebControlViewModel>>(() => new LauncherWebControl());

            Locator.CurrentMutable.Register<IViewFor<AddEditMeetingViewModel>>(() => new AddEditMeetingView());
            Locator.CurrentMutable.RegisterLazySingleton(() => new DeviceManagerViewModel(settings));
            Locator.CurrentMutable.RegisterLazySingleton(() => new ExitApplicationOptionsViewModel(settings));
            Locator.CurrentMutable.RegisterLazySingleton(() => new VideoStandControlSettingsViewModel(settings));
            Locator.CurrentMutable.RegisterLazySingleton(() => new SleepSettingsViewModel(settings));
            // The window manager and dialogs are resolved when the language settings view model is
            // first created, which is after both lazy registrations above exist.
            Locator.CurrentMutable.RegisterLazySingleton(() => new LanguageSettingsViewModel(settings, Locator.Current.GetService<IWindowManager>(), Locator.Current.GetService<IWindowsDialogs>()));

            SplashScreenHelper.ShowText(NonTranslatedStrings.LoadingSettingsViews);
            Locator.CurrentMutable.Register<IViewFor<DeviceManagerViewModel>>(() => new DeviceManagerView());
            Locator.CurrentMutable.Register<IViewFor<ExitApplicationOptionsViewModel>>(() => new ExitApplicationOptionsView());
            Locator.CurrentMutable.Register<IViewFor<SleepSettingsViewModel>>(() => new SleepSettingsView());
            Locator.CurrentMutable.Register<IViewFor<TouchScreenSettingsViewModel>>(() => new TouchScreenSettingsView());
            Locator.CurrentMutable.Register<IViewFor<ViewModels.Settings.OSDMenuViewModel>>(() => new OSDMenuView());
            Locator.CurrentMutable.Register<IViewFor<VideoStandControlSettingsViewModel>>(() => new VideoStandControlSettingsView());

            Locator.CurrentMutable.Register<IViewFor<OnScreenKeyboardSettingsViewModel>>(() => new OnScreenKeyboardSettingsView());

            Locator.CurrentMutable.Register<IViewFor<ToggleFullScreenSettingsViewModel>>(() => new ToggleFullScreenSettingsView());
            Locator.CurrentMutable.Register<IViewFor<AccentColorSettingsViewModel>>(() => new AccentColorSettingsView());
            Locator.CurrentMutable.Register<IViewFor<DefaultPenSettingsViewModel>>(() => new DefaultPenSettingsView());
            Locator.CurrentMutable.Register<IViewFor<PenQualitySettingsViewModel>>(() => new PenQualitySettingsView());
            Locator.CurrentMutable.Register<IViewFor<ThemeSettingsViewModel>>(() => new ThemeSettingsView());
            Locator.CurrentMutable.Register<IViewFor<LanguageSettingsViewModel>>(() => new LanguageSettingsView());
            Locator.CurrentMutable.Register<IViewFor<BackgroundMediaSettingsViewModel>>(() => new BackgroundMediaSettingsView());
            Locator.CurrentMutable.Register<IViewFor<UIScaleSettingsViewModel>>(() => new UIScaleSettingsView());
            Locator.CurrentMutable.Register<IViewFor<AdditionalSettingsViewModel>>(() => new AdditionalSettingsView());
            Locator.CurrentMutable.Register<IViewFor<AboutSettingsViewModel>>(() => new AboutSettingsView());
            Locator.CurrentMutable.Register<IViewFor<DisplaySettingsViewModel>>(() => new DisplaySettingsView());
            Locator.CurrentMutable.Register<IViewFor<HelpSettingsViewModel>>(() => new HelpSettingsView());
            Locator.CurrentMutable.Register<IViewFor<LicensingMasterViewModel>>(() => new LicensingSettingsMasterView());
            Locator.CurrentMutable.Register<IViewFor<ProjectorLinkViewModel>>(() => new ProjectorSettingsView());
            Locator.CurrentMutable.Register<IViewFor<SWUpdateViewModel>>(() => new SWUpdateView());
            // One view class serves both licensing view models, and each request builds a new
            // LicensingSettingsView.
            Locator.CurrentMutable.Register(() => new LicensingSettingsView(), typeof(IViewFor<LicensingStageViewModel>));
            Locator.CurrentMutable.Register(() => new LicensingSettingsView(), typeof(IViewFor<LicensingScribbleViewModel>));
            Locator.CurrentMutable.RegisterLazySingleton(() => new HuddleFeatureSettingsViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<HuddleFeatureSettingsViewModel>>(() => new HuddleFeatureSettingsView());

            Locator.CurrentMutable.Register<IViewFor<SystemBrowserSettingsViewModel>>(() => new SystemBrowserSettingsView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new SettingsViewModel(settings, Locator.Current.GetService<IWindowManager>(), Locator.Current.GetService<IWindowsDialogs>()));
            Locator.CurrentMutable.Register<IViewFor<SettingsViewModel>>(() => new SettingsView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new ReminderViewModel());

            // Registers the control, IWB, dialog and settings groups, in that order, through the
            // helper methods below.
            AddMvvmContent(settings);
            Locator.CurrentMutable.RegisterLazySingleton(() => new HelpSettingsViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<HelpSettingsViewModel>>(() => new HelpSettingsView());
            // The factory returns the same Instance on every resolve, so although it uses
            // Register, all ILicensePortalProxy consumers share one object.
            Locator.CurrentMutable.Register(() => EventLogHelper.Instance, typeof(ILicensePortalProxy));
            Locator.CurrentMutable.Register<IViewFor<UserInterfaceSettingsViewModel>>(() => new UserInterfaceSettingsView());
            Locator.CurrentMutable.Register<IViewFor<PenOptionsViewModel>>(() => new PenOptionsView());
            // Each request creates a new Crypto object.
            Locator.CurrentMutable.Register(() => new Crypto());

            Locator.CurrentMutable.Register<IViewFor<WindowsSettingsViewModel>>(() => new WindowsSettingsView());
            Locator.CurrentMutable.Register<IViewFor<HotspotSettingsViewModel>>(() => new HotspotSettingsView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new LibraryViewModel());
            Locator.CurrentMutable.Register<IViewFor<LibraryMediaTabViewModel>>(() => new LibraryMediaTabView());
            // The tab is resolved through the LibraryViewModel singleton, so asking for the tab
            // first also creates the library view model. The registered type is the MediaTab
            // property's type. If the library view model were missing, null would be cached as the
            // singleton value.
            Locator.CurrentMutable.RegisterLazySingleton(() => Locator.Current.GetService<LibraryViewModel>()?.MediaTab);
            Locator.CurrentMutable.Register<IViewFor<LibrarySharedMediaTabViewModel>>(() => new LibrarySharedMediaTabView());
            Locator.CurrentMutable.Register<IViewFor<LibraryDeviceTabViewModel>>(() => new LibraryDeviceTabView());
            Locator.CurrentMutable.RegisterLazySingleton(() => Locator.Current.GetService<LibraryViewModel>()?.DeviceTab);
            Locator.CurrentMutable.Register<IViewFor<LibraryConferenceTabViewModel>>(() => new LibraryConferenceTabView());
            Locator.CurrentMutable.RegisterLazySingleton(() => Locator.Current.GetService<LibraryViewModel>()?.ConferenceTab);

            Locator.CurrentMutable.RegisterLazySingleton(() => new LauncherMainMenuViewModel());
            Locator.CurrentMutable.RegisterLazySingleton(() => new LicensingMasterViewModel(Locator.Current.GetService<PlayerSettings>()));

            Locator.CurrentMutable.RegisterLazySingleton(() => new ViewsStatusService());
            Locator.CurrentMutable.RegisterLazySingleton(() => new WebBrowserService());
            Locator.CurrentMutable.RegisterLazySingleton(() => new FullScreenService());
            Locator.CurrentMutable.RegisterLazySingleton<IScreenMirrorService>(() => new ScreenMirrorService());
            Locator.CurrentMutable.RegisterLazySingleton(() => new WebBrowserDialogService());
            Locator.CurrentMutable.RegisterLazySingleton(() => new ProjectorLinkViewModel(Locator.Current.GetService<PlayerSettings>()));
            Locator.CurrentMutable.RegisterLazySingleton(() => new OnScreenKeyboardService());
            SplashScreenHelper.ShowText(NonTranslatedStrings.BootStrapperComplete);
        }

        /// <summary>
        /// Builds the extra fields attached to a crash report. With no PlayerSettings registered it
        /// returns an empty list. Otherwise it returns exactly two pairs: the Huddle meeting room
        /// name labelled as the board ID, and a product string labelled as the version.
        /// </summary>
        List<Tuple<string, string>> UpdateCrashExtraData()
        {
            var value = new List<Tuple<string, string>>();

            PlayerSettings settings = Locator.Current.GetService<PlayerSettings>();
            if (settings != null)
            {
                Tuple<string, string> reactivBoardID = new Tuple<string, string>("Reactiv Board ID", settings.HuddleSettingsModel.MeetingRoomId.MeetingRoomName);
                string applicationId;
                // The product string is picked by SKU. The IWB or PRO base name comes first, then
                // the first set flag among the three vendor checks, tested in the order shown,
                // adds a vendor prefix. For example, an IWB SKU with only the second flag set gets
                // the second vendor prefix plus "Reactiv SUITE IWB". With no flag set, the plain
                // base name is used.
                if (AppInfo.Instance.IsIwbSku)
                {
                    if (AppInfo.Instance.IsNewlineSku)
                        applicationId = "NORTHWIND - Reactiv SUITE IWB";
                    else if (AppInfo.Instance.IsRalvirixSku)
                        applicationId = "RALVIRIX - Reactiv SUITE IWB";
                    else if (AppInfo.Instance.IsFTISku)
                        applicationId = "FABRIKAM - Reactiv SUITE IWB";
                    else
                        applicationId = "Reactiv SUITE IWB";
                }
                else
                {
                    if (AppInfo.Instance.IsNewlineSku)
                        applicationId = "NORTHWIND - Reactiv PRO";
                    else if (AppInfo.Instance.IsRalvirixSku)
                        applicationId = "RALVIRIX - Reactiv PRO";
                    else if (AppInfo.Instance.IsFTISku)
                        applicationId = "FABRIKAM - Reactiv PRO";
                    else
                        applicationId = "Reactiv PRO";
                }
                Tuple<string, string> reactivApplicationId = new Tuple<string, string>("Reactiv Version", applicationId);

                value.Add(reactivBoardID);
                value.Add(reactivApplicationId);
            }
            return value;
        }

        /// <summary>
        /// The helpers run in a fixed order. AddSettings itself calls AddSystemSettings, which in
        /// turn calls AddProjectSettings and AddRemoteConnectSettings.
        /// </summary>
        private void AddMvvmContent(PlayerSettings settings)
        {
            AddControls();
            AddIwbControls();
            AddDialogs();
            AddSettings(settings);
        }

        private void AddIwbControls()
        {
            // The calendar view models and views exist only on IWB SKUs. On other SKUs nothing is
            // registered, so resolving these types returns null.
            if (AppInfo.Instance.IsIwbSku)
            {
                Locator.CurrentMutable.RegisterLazySingleton(() => new O365CalendarViewModel());
                Locator.CurrentMutable.Register<IViewFor<O365CalendarViewModel>>(() => new O365CalendarView());
                Locator.CurrentMutable.RegisterLazySingleton(() => new O365CalendarDayViewModel());
                Locator.CurrentMutable.Register<IViewFor<O365CalendarDayViewModel>>(() => new O365CalendarDayView());
            }
        }

        private void AddControls()
        {
            Locator.CurrentMutable.RegisterLazySingleton(() => new FileExplorerPanelViewModel());
            Locator.CurrentMutable.Register<IViewFor<FileExplorerPanelViewModel>>(() => new FileExplorerPanelView());
        }

        private void AddDialogs()
        {

            //MVVM Code Starts here:
            Locator.CurrentMutable.RegisterLazySingleton(() => new ActivationDialogViewModel());
            // Dialog windows use Register, so each resolve creates a new window centred on its
            // owner. A closed WPF window cannot be shown again, so a new one is needed for each
            // use.
            Locator.CurrentMutable.Register<IActivationWindowService>(() => new ActivationWindowDialog()
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            });
            Locator.CurrentMutable.RegisterLazySingleton(() => new ActivationErrorViewModel());
            Locator.CurrentMutable.Register<IViewFor<ActivationErrorViewModel>>(() => new ActivationErrorView());

            Locator.CurrentMutable.Register<IAddEditWorkspaceService>(() => new AddEditWorkspaceDialog()
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            });

            Locator.CurrentMutable.Register<IEnterWorkspaceDialog>(() => new EnterWorkspaceDialog()
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            });

            Locator.CurrentMutable.Register<IHelpBrowser>(() => new HelpBrowserDialog()
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            });

            Locator.CurrentMutable.Register<IPitchWizard>(() => new Fennedor.Reactiv.Views.Dialogs.PITCHEnterWorkspaceWizard()
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            });

            Locator.CurrentMutable.Register<IViewFor<ActivationDialogViewModel>>(() => new ActivationDialogView());

            // This registration for the offline activation view model carries the Online contract,
            // so it is found only when that contract is requested.
            Locator.CurrentMutable.Register(() => new LicensingSettingsView(), typeof(IViewFor<OfflineActivationDialogViewModel>), LicensingViewModel.Contract.Online);

            //new dialog mvvm
            Locator.CurrentMutable.RegisterLazySingleton(() => new ActivationUserInfoViewModel());
            Locator.CurrentMutable.RegisterLazySingleton(() => new ActivationDealerInfoViewModel());
            Locator.CurrentMutable.RegisterLazySingleton(() => new ActivationRedeemCouponViewModel());
            Locator.CurrentMutable.RegisterLazySingleton(() => new ActivationSystemInfoViewModel());
            Locator.CurrentMutable.RegisterLazySingleton(() => new ActivationOfflineViewModel());
            Locator.CurrentMutable.RegisterLazySingleton(() => new ActivationGetKeyViewModel());

            Locator.CurrentMutable.Register<IViewFor<ActivationUserInfoViewModel>>(() => new ActivationUserInfoView());
            Locator.CurrentMutable.Register<IViewFor<ActivationDealerInfoViewModel>>(() => new ActivationDealerInfoView());
            Locator.CurrentMutable.Register<IViewFor<ActivationRedeemCouponViewModel>>(() => new ActivationRedeemCouponView());
            Locator.CurrentMutable.Register<IViewFor<ActivationSystemInfoViewModel>>(() => new ActivationSystemInfoView());
            Locator.CurrentMutable.Register<IViewFor<ActivationOfflineViewModel>>(() => new ActivationOfflineView());
            Locator.CurrentMutable.Register<IViewFor<ActivationGetKeyViewModel>>(() => new ActivationGetKeyView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new OfflineDeactivationViewModel());
            Locator.CurrentMutable.Register<IViewFor<OfflineDeactivationViewModel>>(() => new OfflineDeactivationView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new EULADialogViewModel());
            Locator.CurrentMutable.Register<IViewFor<EULADialogViewModel>>(() => new EULADialogView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new StartWizardViewModel());
            Locator.CurrentMutable.Register<IViewFor<StartWizardViewModel>>(() => new StartWizardView());

            Locator.CurrentMutable.Register(() => new ReactivFilePickerViewModel());
            Locator.CurrentMutable.Register<IViewFor<ReactivFilePickerViewModel>>(() => new ReactivFilePickerView());
            Locator.CurrentMutable.RegisterLazySingleton<IFileExplorerService>(() => new ReactivFilePickerService());
            // The keyboard service is a lazy singleton under the interface. The next line exposes
            // that same object under its concrete type by casting the interface result, so both
            // lookups return one instance as long as the interface stays mapped to this class.
            Locator.CurrentMutable.RegisterLazySingleton<IOnScreenKeyboard>(() => new OnScreenKeyboardService());
            Locator.CurrentMutable.Register(() => (OnScreenKeyboardService)Locator.Current.GetService<IOnScreenKeyboard>());

            Locator.CurrentMutable.Register(() => new FileDownloadDialogViewModel());
            Locator.CurrentMutable.Register<IViewFor<FileDownloadDialogViewModel>>(() => new FileDownloadDialogView());

            Locator.CurrentMutable.Register(() => new FileUploadDialogViewModel());
            Locator.CurrentMutable.Register<IViewFor<FileUploadDialogViewModel>>(() => new FileUploadDialogView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new HelpDialogViewModel());
            Locator.CurrentMutable.Register<IViewFor<HelpDialogViewModel>>(() => new HelpDialogView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new MeetingDetailsDialogViewModel());
            Locator.CurrentMutable.Register<IViewFor<MeetingDetailsDialogViewModel>>(() => new MeetingDetailsDialogView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new MotionSensorCountdownViewModel());
            Locator.CurrentMutable.Register<IViewFor<MotionSensorCountdownViewModel>>(() => new MotionSensorCountdownView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new RemoteConnectDialogViewModel());
            Locator.CurrentMutable.RegisterLazySingleton<IViewFor<RemoteConnectDialogViewModel>>(() => new RemoteConnectDialogView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new WirelessDeviceDialogViewModel());
            Locator.CurrentMutable.RegisterLazySingleton<IViewFor<WirelessDeviceDialogViewModel>>(() => new WirelessDeviceDialogView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new AddMediaDialogViewModel());
            Locator.CurrentMutable.RegisterLazySingleton<IViewFor<AddMediaDialogViewModel>>(() => new AddMediaDialogView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new AddSharedMediaDialogViewModel());
            Locator.CurrentMutable.RegisterLazySingleton<IViewFor<AddSharedMediaDialogViewModel>>(() => new AddSharedMediaDialogView());


            Locator.CurrentMutable.RegisterLazySingleton(() => new SignInDialogViewModel());
            Locator.CurrentMutable.Register<IViewFor<SignInDialogViewModel>>(() => new SignInDialogView());

            Locator.CurrentMutable.Register<IViewFor<WebImportDialogViewModel>>(() => new WebImportDialogView());
            Locator.CurrentMutable.Register<IViewFor<AddWebLinkDialogViewModel>>(() => new AddWebLinkDialogView());
            Locator.CurrentMutable.Register<IViewFor<StartScreenShareReminderPromptViewModel>>(() => new StartScreenShareReminderPromptView());
            Locator.CurrentMutable.Register<IViewFor<StartScreenRecDialogViewModel>>(() => new StartScreenRecDialogView());
            Locator.CurrentMutable.Register<IViewFor<WhatsNewBrowserDialogViewModel>>(() => new WhatsNewBrowserDialogView());


            //AVDeviceSettingsViews
            Locator.CurrentMutable.RegisterLazySingleton(() => new ConferenceCamSettingsViewModel());
            Locator.CurrentMutable.Register<IViewFor<ConferenceCamSettingsViewModel>>(() => new ConferenceCamSettingsView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new CaptureCamSettingsViewModel());
            Locator.CurrentMutable.Register<IViewFor<CaptureCamSettingsViewModel>>(() => new CaptureCamSettingsView());

            //SpeechViews
            Locator.CurrentMutable.RegisterLazySingleton(() => new SpeechMenuViewModel());
            Locator.CurrentMutable.RegisterLazySingleton<IViewFor<SpeechMenuViewModel>>(() => new SpeechMenuView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new SpeechCameraSelectViewModel());
            Locator.CurrentMutable.RegisterLazySingleton(() => new SpeechDialogViewModel());
            Locator.CurrentMutable.Register<IViewFor<SpeechDialogViewModel>>(() => new SpeechDialogView());
            Locator.CurrentMutable.Register<IViewFor<SpeechCameraSelectViewModel>>(() => new SpeechCameraSelectView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new SpeechDeviceSelectViewModel());
            Locator.CurrentMutable.Register<IViewFor<SpeechDeviceSelectViewModel>>(() => new SpeechDeviceSelectView());

            //Stage Background
            Locator.CurrentMutable.RegisterLazySingleton(() => new StageLayoutsViewModel());
            // Both dependencies are resolved when LayoutService is first created. The stage
            // layouts view model is the singleton registered just above.
            Locator.CurrentMutable.RegisterLazySingleton(() =>
                new LayoutService(Locator.Current.GetService<IShellContentViewModel>(), Locator.Current.GetService<StageLayoutsViewModel>()));

            Locator.CurrentMutable.RegisterLazySingleton(() => new StageBackgroundSettingsViewModel());
            Locator.CurrentMutable.Register<IViewFor<StageBackgroundSettingsViewModel>>(() => new StageBackgroundSettingsView());

            Locator.CurrentMutable.Register(() => new PickFolderViewModel());
            Locator.CurrentMutable.RegisterLazySingleton(() => new PickBackgroundImageViewModel());
            Locator.CurrentMutable.Register(() => new PickFolderImageViewModel());
        }

        private void AddSettings(PlayerSettings settings)
        {
            // The system settings page is registered first, then AddSystemSettings registers its
            // sub-pages, all sharing the same settings object.
            Locator.CurrentMutable.RegisterLazySingleton(() => new SystemSettingsViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<SystemSettingsViewModel>>(() => new SystemSettingsView());
            AddSystemSettings(settings);
        }

        private void AddSystemSettings(PlayerSettings settings)
        {
            Locator.CurrentMutable.RegisterLazySingleton(() => new SystemAdvancedViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<SystemAdvancedViewModel>>(() => new SystemAdvancedView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new ScreenRecordSettingsViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<ScreenRecordSettingsViewModel>>(() => new ScreenRecordSettingsView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new SystemExitApplicationViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<SystemExitApplicationViewModel>>(() => new SystemExitApplicationView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new FolderSettingsViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<FolderSettingsViewModel>>(() => new FolderSettingsView());

            AddProjectSettings(settings);

            Locator.CurrentMutable.RegisterLazySingleton(() => new SystemBrowserSettingsViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<SystemBrowserSettingsViewModel>>(() => new SystemBrowserSettingsView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new SignInOptionsViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<SignInOptionsViewModel>>(() => new SignInOptionsView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new LocalFoldersViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<LocalFoldersViewModel>>(() => new LocalFoldersView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new SystemIdentityViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<SystemIdentityViewModel>>(() => new SystemIdentityView());

            // Huddle IDs are kept in a separate JSON file in the common data folder, together with
            // the machine name read at first creation.
            Locator.CurrentMutable.RegisterLazySingleton<global::Fennedor.Reactiv.Interfaces.IHuddleAuthServiceSettings>(() => new HuddleAuthServiceSettings(Path.Combine(AppInfo.Instance.ApplicationCommonDataPath, "huddleids.json"), Environment.MachineName));
            Locator.CurrentMutable.RegisterLazySingleton(() => new HuddleIDViewModel());
            Locator.CurrentMutable.Register<IViewFor<HuddleIDViewModel>>(() => new HuddleIDView());
            Locator.CurrentMutable.RegisterLazySingleton(() => new HuddleMeetingIDSettingsViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<HuddleMeetingIDSettingsViewModel>>(() => new HuddleMeetingIDSettingsView());


            // HuddleIDViewModel has two views: the default page view and a dialog view selected
            // with the "DialogView" contract.
            Locator.CurrentMutable.Register<IViewFor<HuddleIDViewModel>>(() => new HuddleIDDialogView(), "DialogView");

            Locator.CurrentMutable.RegisterLazySingleton(() => new HuddleSettingsViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<HuddleSettingsViewModel>>(() => new HuddleSettingsView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new O365CalendarSettingsViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<O365CalendarSettingsViewModel>>(() => new O365CalendarSettingsView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new SystemRemoteConnectViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<SystemRemoteConnectViewModel>>(() => new SystemRemoteConnectView());
            AddRemoteConnectSettings(settings);

            Locator.CurrentMutable.RegisterLazySingleton(() => new SystemSignInViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<SystemSignInViewModel>>(() => new SystemSignInView());

            // The offline activation view model is a singleton built with the shared settings. The
            // following view registration has no contract, unlike the Online one added in
            // AddDialogs.
            Locator.CurrentMutable.RegisterLazySingleton(() => new OfflineActivationDialogViewModel(settings));
            Locator.CurrentMutable.Register(() => new LicensingSettingsView(), typeof(IViewFor<OfflineActivationDialogViewModel>));
        }

        private void AddProjectSettings(PlayerSettings settings)
        {
            // Returns the existing UserServices instance on every request.
            Locator.CurrentMutable.Register<IUserServices>(() => UserServices.Instance);
            Locator.CurrentMutable.RegisterLazySingleton(() => new NetworkFoldersViewModel(settings));

            Locator.CurrentMutable.Register<IViewFor<NetworkFoldersViewModel>>(() => new NetworkFoldersView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new OneDriveFoldersViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<OneDriveFoldersViewModel>>(() => new OneDriveFoldersView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new SharedMediaSettingsViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<SharedMediaSettingsViewModel>>(() => new SharedMediaSettingsView());
        }

        private void AddRemoteConnectSettings(PlayerSettings settings)
        {
            Locator.CurrentMutable.RegisterLazySingleton(() => new AirplaySettingsViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<AirplaySettingsViewModel>>(() => new AirplaySettingsView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new HtmlKeyboardSettingsViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<HtmlKeyboardSettingsViewModel>>(() => new HtmlKeyboardSettingsView());

            Locator.CurrentMutable.RegisterLazySingleton(() => new MiracastSettingsViewModel(settings));
            Locator.CurrentMutable.Register<IViewFor<MiracastSettingsViewModel>>(() => new MiracastSettingsView());
        }
        private void AddShadowSense()
        {
            // Both ShadowSense services are registered only on IWB SKUs. On other SKUs
            // IShadowSenseDeviceService resolves to null and nothing updates the touch flag.
            if (AppInfo.Instance.IsIwbSku)
            {
                SplashScreenHelper.ShowText(NonTranslatedStrings.VerifyingShadowSense);
                Locator.CurrentMutable.RegisterLazySingleton<IShadowSenseDeviceService>(() => new ShadowSenseDeviceService());
                Locator.CurrentMutable.RegisterLazySingleton<IOSDCommunicationService>(() => new OSDCommunicationService(Locator.Current.GetService<IShadowSenseDeviceService>()));

                // Resolving here creates the device service immediately. WhenAnyValue emits the
                // current value at once and then each change, so TouchHandler starts in sync and
                // stays in sync for as long as the process runs, because the subscription is never
                // disposed.
                Locator.Current.GetService<IShadowSenseDeviceService>().WhenAnyValue(x => x.ShadowSenseDetected).Subscribe(x =>
                {
                    // Not sure how to get StylusDevice to report ShadowSense so instead doing it via IS_SHADOWSENSE_DEVICE flag
                    TouchHandler.IS_SHADOWSENSE_DEVICE = x;
                });
            }
        }

        /// <summary>
        /// Builds the NLog configuration in code and installs it before the Splat logger is
        /// registered. Loggers whose names match one of the two dedicated prefixes write only to
        /// their own files; everything else at Info or above goes to the main log.
        /// </summary>
        private void ConfigureLogging()
        {
            // The main target rolls over once the file passes 2097152 bytes (2 MiB). It keeps at
            // most 4 archives, numbered in sequence, so the main log uses about 10 MiB on disk at
            // most.
            var config = new NLog.Config.LoggingConfiguration();

            //Main log file
            var logFile = new NLog.Targets.FileTarget()
            {
                FileName = AppInfo.Instance.LogFilePath,
                Layout = "${longdate}|${level}|${message} ${exception:format=ToString,StackTrace}",
                ArchiveAboveSize = 2097152,
                ArchiveNumbering = NLog.Targets.ArchiveNumberingMode.Sequence,
                MaxArchiveFiles = 4
            };

            //Dedicated log files for the Airplay and Miracast components
            try
            {
                // The dedicated files are placed next to the main log. If this block throws,
                // neither dedicated rule is added and those loggers fall through to the default
                // rule.
                string logDir = Path.GetDirectoryName(AppInfo.Instance.LogFilePath);
                string airplayLog = Path.Combine(logDir, "Airplay.log");
                string miracastLog = Path.Combine(logDir, "Miracast.log");

                var airplayFile = new NLog.Targets.FileTarget()
                {
                    FileName = airplayLog,
                    Layout = "${longdate}|${level}|${message} ${exception:format=ToString,StackTrace}",
                    ArchiveAboveSize = 2097152,
                    ArchiveNumbering = NLog.Targets.ArchiveNumberingMode.Sequence,
                    MaxArchiveFiles = 4
                };

                var miracastFile = new NLog.Targets.FileTarget()
                {
                    FileName = miracastLog,
                    Layout = "${longdate}|${level}|${message} ${exception:format=ToString,StackTrace}",
                    ArchiveAboveSize = 2097152,
                    ArchiveNumbering = NLog.Targets.ArchiveNumberingMode.Sequence,
                    MaxArchiveFiles = 4
                };

                // Final stops NLog from checking later rules for a matching logger. Because these
                // rules are added before the catch-all rule, their messages go to their own files
                // only, at every level from Trace up, and not also to the main log.
                var airplayRule = new NLog.Config.LoggingRule("EvmeniaAirplay*", NLog.LogLevel.Trace, airplayFile) { Final = true };
                config.LoggingRules.Add(airplayRule);

                var miracastRule = new NLog.Config.LoggingRule("EvmeniaMiracast*", NLog.LogLevel.Trace, miracastFile) { Final = true };
                config.LoggingRules.Add(miracastRule);
            }
            catch
            {
            }

            // Default rule - all other logs go to main file
            var defaultRule = new NLog.Config.LoggingRule("*", NLog.LogLevel.Info, logFile);
            // Added last so the two Final rules above are checked first. Loggers that do not match
            // them are written at Info and above only, so Debug and Trace from other code are
            // dropped.
            config.LoggingRules.Add(defaultRule);

            NLog.LogManager.Configuration = config;

            // Registers Splat's ILogger as a wrapper over an NLog logger, which is what makes
            // every this.Log() call in the application write through the configuration above.
            Locator.CurrentMutable.RegisterConstant<ILogger>(new NLogLogger(NLog.LogManager.GetCurrentClassLogger()));

        }

        /// <summary>
        /// Deletes the cookie files under dir and its subfolders; a missing folder or a file that
        /// cannot be deleted is skipped.
        /// </summary>
        private static void DeleteCookieFiles(string dir)
        {
            try
            {
                if (System.IO.Directory.Exists(dir))
                {
                    // The list is built in full before any deletion, so removing files does not
                    // disturb the directory enumeration. The pattern matches any file whose name
                    // starts with "Cookies", for example "Cookies" and "Cookies-journal".
                    var cookieFiles = System.IO.Directory.EnumerateFiles(dir, "Cookies*", System.IO.SearchOption.AllDirectories).ToList();
                    for (int i = 0; i < cookieFiles.Count; i++)
                    {
                        // Attributes are reset first so a read-only file can still be deleted.
                        // Each file has its own catch, so one locked file does not stop the rest.
                        try { System.IO.File.SetAttributes(cookieFiles[i], System.IO.FileAttributes.Normal); } catch { }
                        try { System.IO.File.Delete(cookieFiles[i]); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs after the constructor, and depends on its registered ILogger and PlayerSettings. It
        /// can end by shutting down the application when CEF fails and the user accepts the repair
        /// relaunch.
        /// </summary>
        public void OnStartup(StartupEventArgs startupEvt)
        {
            this.Log().Info("Fennedor Suite is starting...");
            this.Log().Info("******************************");
            this.Log().Info("**                          **");
            this.Log().Info("**      Reactiv Suite       **");
            this.Log().Info("**                          **");
            this.Log().Info("******************************");
            this.Log().Info("Application version: " + AppInfo.Instance.Version?.ToString());
            this.Log().Info("OS Version: " + System.Environment.OSVersion.VersionString);
            this.Log().Info("Current culture: " + CultureInfo.InstalledUICulture.Name);

            this.Log().Info("This is a {0} application", AppInfo.Instance.IsPortable ? "portable" : "non-portable");

            try
            {
                // The GPU check is for logging only: a mismatch adds warnings, and any exception
                // from the check is logged at Debug level and ignored.
                var gpuConfigResult = EventLogHelper.CheckGpuDisplayConfiguration();

                if (gpuConfigResult.AllGpus.Count > 0)
                {
                    this.Log().Info("GPU Configuration Check:");
                    foreach (var gpu in gpuConfigResult.AllGpus)
                    {
                        this.Log().Info($"  - {gpu.Name}: Integrated={gpu.IsIntegrated}, HasDisplay={gpu.IsActive}");
                    }
                }

                if (gpuConfigResult.HasMismatch)
                {
                    this.Log().Warn("*** GPU CONFIGURATION WARNING ***");
                    this.Log().Warn(gpuConfigResult.Message);
                    this.Log().Warn("This misconfiguration may cause c0020001 DirectX crashes.");
                    this.Log().Warn("*********************************");
                }
            }
            catch (Exception ex)
            {
                this.Log().Debug("GPU config check skipped: " + ex.Message);
            }

            // The three global handlers are attached here, after Initialize, so exceptions thrown
            // during registration in the constructor do not reach DisplayException through them.
            Application.Current.DispatcherUnhandledException +=
                this.OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException +=
                this.OnUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += this.OnUnobservedTaskException;

            SplashScreenHelper.ShowText(NonTranslatedStrings.InitializingWebComponents);
            this.Log().Info(NonTranslatedStrings.InitializingWebComponents);

            var settings = Locator.Current.GetService<PlayerSettings>();
            // When the bypass setting is on, the whole CEF setup is skipped and only the
            // completion message is logged.
            if (!settings.BypassCEFBrowserInit)
            {
                // Process command-line flags
                bool repairArg = false;
                bool clearCookiesArg = false;
                if (startupEvt != null && startupEvt.Args != null)
                {
                    // Flag names are compared case-insensitively, so "--CEF-Repair" also counts.
                    // Any other argument is ignored here.
                    for (int i = 0; i < startupEvt.Args.Length; i++)
                    {
                        string a = startupEvt.Args[i];
                        if (string.Equals(a, "--cef-repair", StringComparison.OrdinalIgnoreCase))
                        {
                            repairArg = true;
                        }
                        else if (string.Equals(a, "--cef-clear-cookies", StringComparison.OrdinalIgnoreCase))
                        {
                            clearCookiesArg = true;
                        }
                    }
                }

                // External flag files allow the UAC elevated instance to signal normal-level launch
                try
                {
                    string dataDir = AppInfo.Instance.ApplicationDataPath;
                    string repairFlag = System.IO.Path.Combine(dataDir, "cef_repair.flag");
                    string clearCookiesFlag = System.IO.Path.Combine(dataDir, "cef_clear_cookies.flag");
                    // Each flag file switches on the matching option for this launch only. It is
                    // deleted right after being seen, so it does not apply again on the next
                    // start.
                    if (System.IO.File.Exists(repairFlag))
                    {
                        repairArg = true;
                        try { System.IO.File.Delete(repairFlag); } catch { }
                    }
                    if (System.IO.File.Exists(clearCookiesFlag))
                    {
                        clearCookiesArg = true;
                        try { System.IO.File.Delete(clearCookiesFlag); } catch { }
                    }
                }
                catch { }

                // Optional: separate browser data per app instance (multi-instance support)
                // Set REACTIV_INSTANCE env var to give each instance its own CEF cache
                // Only applies to second+ instances - first instance keeps default cache paths
                var appInstance = Environment.GetEnvironmentVariable("REACTIV_INSTANCE");
                bool isFirstInstance;
                try
                {
                    var current = Process.GetCurrentProcess();
                    // Counts other running processes with the same name. This process is the first
                    // instance only if there are none.
                    isFirstInstance = Process.GetProcessesByName(current.ProcessName).Count(p => p.Id != current.Id) == 0;
                }
                catch
                {
                    // If the process list cannot be read, the instance is treated as an additional
                    // one, so it gets its own cache and does not compete for the default folders.
                    isFirstInstance = false;
                }

                string cachePath;
                string userDataDir;
                // Only a first instance with no REACTIV_INSTANCE value uses the default folders.
                // Setting the variable gives even the first instance its own named folders.
                if (isFirstInstance && string.IsNullOrWhiteSpace(appInstance))
                {
                    // First instance: Use default paths
                    cachePath = Path.Combine(AppInfo.Instance.ApplicationDataPath, "ChromiumUserData");
                    userDataDir = Path.Combine(AppInfo.Instance.ApplicationDataPath, "ReactivBrowserCache");
                    this.Log().Info("CEF: First instance using default cache paths");
                }
                else
                {
                    // Additional instance: Use separate caches to avoid lock conflicts
                    if (string.IsNullOrWhiteSpace(appInstance))
                    {
                        // Generate instance ID from PID for additional instances
                        appInstance = "pid-" + Process.GetCurrentProcess().Id;
                        // For example, a second copy with process id 4312 and no variable gets
                        // "pid-4312", giving ChromiumUserData\pid-4312 and
                        // ReactivBrowserCache_pid-4312 under the application data folder.
                        this.Log().Info("CEF: Additional instance using PID-based cache: " + appInstance);
                    }
                    else
                    {
                        this.Log().Info("CEF: Using specified instance cache: " + appInstance);
                    }
                    // cachePath is later passed to the user-data-dir switch and userDataDir to
                    // CefSettings.CachePath, so the two names are the other way round from where
                    // each value ends up.
                    cachePath = Path.Combine(AppInfo.Instance.ApplicationDataPath, "ChromiumUserData", appInstance);
                    userDataDir = Path.Combine(AppInfo.Instance.ApplicationDataPath, "ReactivBrowserCache_" + appInstance);
                }

                // Both folders are created before the repair step and before CEF starts. A failure
                // is ignored and left for CEF to report.
                try { System.IO.Directory.CreateDirectory(cachePath); } catch { }
                try { System.IO.Directory.CreateDirectory(userDataDir); } catch { }

                // Repair deletes this instance's two folders, then any singleton lock folder and
                // lock files left inside cachePath, then the shared BrowserCachePath. Each delete
                // has its own catch, so one failure does not stop the others.
                if (repairArg)
                {
                    try
                    {
                        // Remove cache dirs and CEF singleton lock files
                        try
                        {
                            if (System.IO.Directory.Exists(cachePath))
                            {
                                System.IO.Directory.Delete(cachePath, true);
                            }
                        }
                        catch { }
                        try
                        {
                            if (System.IO.Directory.Exists(userDataDir))
                            {
                                System.IO.Directory.Delete(userDataDir, true);
                            }
                        }
                        catch { }

                        string singletonDir = System.IO.Path.Combine(cachePath, "ProcessSingleton");
                        if (System.IO.Directory.Exists(singletonDir))
                        {
                            try { System.IO.Directory.Delete(singletonDir, true); } catch { }
                        }

                        // These three names are the singleton lock entries that a browser profile
                        // folder can hold.
                        string[] lockFiles = new string[] { "SingletonLock", "SingletonCookie", "SingletonSocket" };
                        for (int i = 0; i < lockFiles.Length; i++)
                        {
                            string p = System.IO.Path.Combine(cachePath, lockFiles[i]);
                            if (System.IO.File.Exists(p)) { try { System.IO.File.Delete(p); } catch { } }
                        }

                        // Also clean global browser data path used by app
                        try
                        {
                            // This path is the application-wide browser cache, not one per
                            // instance, so repairing any instance clears it for all of them.
                            var globalCache = AppInfo.Instance.BrowserCachePath;
                            if (System.IO.Directory.Exists(globalCache))
                            {
                                System.IO.Directory.Delete(globalCache, true);
                            }
                        }
                        catch { }

                        // Optionally clear cookies too
                        if (clearCookiesArg)
                        {
                            DeleteCookieFiles(cachePath);
                        }
                    }
                    catch { }
                }

                bool shutdownOnParentAbort = true;
                // Must be set before Cef.Initialize. With it on, the browser subprocesses exit
                // when this process closes, including when it ends abnormally.
                CefSharpSettings.SubprocessExitIfParentProcessClosed = shutdownOnParentAbort;

                var cefSettings = new CefSettings();
                cefSettings.CachePath = userDataDir;
                // cachePath is given as the user-data-dir switch, while userDataDir becomes CEF's
                // cache path on the line above.
                cefSettings.CefCommandLineArgs.Add("user-data-dir", cachePath);
                cefSettings.CefCommandLineArgs.Add("enable-media-stream");

                cefSettings.CefCommandLineArgs.Add("disable-pinch", "1");
                // The indexer sets the value, replacing any earlier value for that key, while Add
                // is used for switches added only once.
                cefSettings.CefCommandLineArgs["autoplay-policy"] = "no-user-gesture-required";
                // Enable client hints so CEF sends full UA headers (including platform brand/version)
                cefSettings.CefCommandLineArgs["enable-features"] = "UserAgentClientHint";

                // Apply user agent override if provided by settings
                if (!string.IsNullOrWhiteSpace(settings.CEFUserAgentOverride))
                {
                    // Only a non-blank override replaces the browser's default user agent.
                    cefSettings.UserAgent = settings.CEFUserAgentOverride;
                    this.Log().Info("CEF: User agent override applied");
                }

                // Apply proxy settings if configured
                if (settings.UseCEFSystemProxy)
                {
                    this.Log().Info("CEF: Using Windows system proxy settings (for OKTA/corporate network)");
                    // proxy-auto-detect is added only when the setting is on. Otherwise no proxy
                    // switch is added.
                    cefSettings.CefCommandLineArgs.Add("proxy-auto-detect", "1");
                }
                else
                {
                    this.Log().Info("CEF: System proxy disabled");
                }

                // Apply system SSL certificates if configured
                if (settings.UseCEFSystemCertificates)
                {
                    this.Log().Info("CEF: Using Windows system SSL certificates (for corporate SSL inspection)");
                    // use-system-ssl-cert-store is added only when the setting is on.
                    cefSettings.CefCommandLineArgs.Add("use-system-ssl-cert-store", "1");
                }
                else
                {
                    this.Log().Info("CEF: System SSL certificates disabled");
                }

                // Apply cookie persistence setting
                if (!settings.PersistCEFCookies)
                {
                    this.Log().Info("CEF: Cookie persistence disabled - OKTA SSO sessions will NOT persist");
                    // This switch is added only when cookies are not meant to persist, and the
                    // cookie files are then removed from both folders below.
                    cefSettings.CefCommandLineArgs.Add("disable-application-cache", "1");
                    // Cookie files left on disk by an earlier run are removed so no session carries over.
                    DeleteCookieFiles(cachePath);
                    DeleteCookieFiles(userDataDir);
                }
                else
                {
                    this.Log().Info("CEF: Cookies will persist (required for OKTA SSO sessions)");
                }

                try
                {
                    // A false return is turned into an exception so both kinds of failure reach
                    // the same catch and the same repair prompt.
                    var initOk = Cef.Initialize(cefSettings);
                    if (!initOk)
                    {
                        throw new Exception("Cef.Initialize returned false");
                    }
                }
                catch (Exception initEx)
                {
                    this.Log().Info("CEF failed to initialize: " + initEx.Message);
                    // The prompt text and title come from the localized resources, so they follow
                    // the UI language.
                    string msg = LocalizationProviderHelper.GetLocalizedValue<string>("CEFRepairPrompt_Text");
                    string title = LocalizationProviderHelper.GetLocalizedValue<string>("CEFRepairPrompt_Title");
                    var res = MessageBox.Show(
                        msg,
                        title,
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Exclamation);

                    // With OK, a new copy of the program is started with --cef-repair and this one
                    // shuts down. With Cancel, startup continues with no initialized browser and
                    // logs completion below.
                    if (res == MessageBoxResult.OK)
                    {
                        try
                        {
                            string exePath = Process.GetCurrentProcess().MainModule.FileName;
                            // GetCommandLineArgs returns the program path as element 0, which the
                            // loop below skips.
                            string[] origArgs = System.Environment.GetCommandLineArgs();

                            var sb = new System.Text.StringBuilder();
                            var list = new System.Collections.Generic.List<string>();
                            for (int i = 1; i < origArgs.Length; i++)
                            {
                                // Any existing --cef-repair is dropped and one is appended at the
                                // end, so the flag appears exactly once however many relaunches
                                // happen.
                                if (!string.Equals(origArgs[i], "--cef-repair", StringComparison.OrdinalIgnoreCase))
                                {
                                    list.Add(origArgs[i]);
                                }
                            }
                            list.Add("--cef-repair");

                            for (int i = 0; i < list.Count; i++)
                            {
                                if (i > 0) sb.Append(' ');
                                string part = list[i];
                                // Arguments with a space are wrapped in double quotes. For
                                // example, the list [--x, C:\My Files\a.rtv, --cef-repair]
                                // becomes: --x "C:\My Files\a.rtv" --cef-repair.
                                if (part.Contains(' ')) { sb.Append('"').Append(part).Append('"'); }
                                else { sb.Append(part); }
                            }

                            var psi = new System.Diagnostics.ProcessStartInfo(exePath, sb.ToString());
                            // With UseShellExecute off, the executable is started directly with
                            // the built argument string.
                            psi.UseShellExecute = false;
                            try
                            {
                                System.Diagnostics.Process.Start(psi);
                            }
                            catch { }
                        }
                        catch { }

                        // The shutdown runs even if the relaunch failed. The return skips the
                        // completion log line.
                        Application.Current.Shutdown();
                        return;
                    }
                }
            }

            this.Log().Info("Browser settings complete");
        }

        /// <summary>
        /// Each shutdown step has its own try, so a failure in one step is logged and the later
        /// steps still run.
        /// </summary>
        public void OnExit()
        {
            this.Log().Info("Starting Fennedor Presento Player shutdown");
            this.Log().Info("Saving the player settings");
            try
            {
                // The keyboard helper is disposed before the settings save, and both share one
                // try, so a throw from the keyboard helper also skips the save.
                Locator.Current.GetService<KeyboardHelper>().Dispose();
                var settings = Locator.Current.GetService<PlayerSettings>();
                settings?.Save();
            }
            catch (Exception ex)
            {
                this.Log().Info("Save Settings exception: " + ex.Message);
            }

            try
            {
                // The render service is resolved through the interface and disposed only if it
                // implements IDisposable. This is the same instance as the concrete
                // VideoRenderService constant.
                var vr = Locator.Current.GetService<IVideoRenderService>();
                (vr as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                this.Log().Info("Video Render Service dispose exception: " + ex.Message);
            }
            try
            {
                // Disposed after video rendering, because the render service was built on top of
                // this device service.
                var av = Locator.Current.GetService<IAudioVideoDeviceService>();
                (av as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                this.Log().Info("Audio Video Device Service dispose exception: " + ex.Message);
            }

            this.Log().Info("Shutting down BlobCaches");
            try
            {
                // Called even when CEF initialization was bypassed or failed. Any exception is
                // caught and logged.
                Cef.Shutdown();
            }
            catch (Exception ex)
            {
                this.Log().Info("Cef ShutDown exception: " + ex.Message);
            }

            try
            {
                this.Log().Info("Shutting down NLog");
                // NLog is shut down last so the earlier shutdown messages are flushed to the files
                // first.
                NLog.LogManager.Shutdown();
                this.Log().Info("Shutdown finished");
            }
            catch
            { }
        }

        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Marking the exception observed stops the task scheduler from treating it as
            // unhandled. The display task is started and not awaited.
            e.SetObserved();
            DisplayException(e.Exception).Forget();
        }

        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Setting Handled keeps the WPF dispatcher running. The crash report flow then decides
            // what happens next.
            e.Handled = true;
            DisplayException(e.Exception).Forget();
        }

        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        public void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // This event cannot be cancelled, so the process may still end after the report
            // starts. ExceptionObject is passed on only if it is an Exception; otherwise null is
            // passed.
            DisplayException(e.ExceptionObject as Exception).Forget();
        }

        /// <summary>
        /// Handles every unhandled error reported to this class. A render-thread failure ends the
        /// application with a plain message box on its first occurrence. Any other error, unless a
        /// render failure has already happened, is logged on the UI thread, unlocks the workspace,
        /// hides the main window and opens the crash report.
        /// </summary>
        public async Task DisplayException(Exception e)
        {
            if (e.HResult == UCEERR_RENDERTHREADFAILURE)
            {
                // Increment returns the new count, so only the first render failure shows the box
                // and shuts down. Later render failures, even from other threads at the same time,
                // just return.
                if (Interlocked.Increment(ref fatalExceptionCount) == 1)
                {
                    this.Log().Info($"DefaultExceptionHandler: {e.Message}");
                    this.Log().Info($"DefaultExceptionHandler: {e.StackTrace}");

                    var wsl = Locator.Current.GetService<ReactivWorkspaceLock>();
                    // The workspace lock is released before the message box blocks and before
                    // shutdown. wsl is checked for null because this can run before the lock
                    // service exists.
                    wsl?.Unlock();

                    System.Windows.Forms.MessageBox.Show(
                        text: "Fatal Error rendering occurred. Closing the application.",
                        caption: "Error",
                        buttons: System.Windows.Forms.MessageBoxButtons.OK,
                        icon: System.Windows.Forms.MessageBoxIcon.Hand);
                    System.Windows.Application.Current.Shutdown();
                }
                return;
            }

            // CompareExchange with 0 and 0 is an atomic read that never changes the field. Once a
            // render failure has started the shutdown, every other exception is dropped so no
            // crash report appears on top of it.
            if (Interlocked.CompareExchange(ref fatalExceptionCount, 0, 0) > 0)
                return;

            // Everything below runs on the UI thread, because it touches the main window, the
            // splash screen and the crash report dialog, whichever thread raised the exception.
            await UIThreadHelper.RunAsync(async () =>
            {
                this.Log().Info($"DefaultExceptionHandler: {e.Message}");
                this.Log().Info($"DefaultExceptionHandler: {e.StackTrace}");

                var wsl = Locator.Current.GetService<ReactivWorkspaceLock>();
                wsl?.Unlock();

                // The Fatal entry, with the exception attached, is written only when no debugger
                // is attached. The two Info lines above are always written.
                if (!Debugger.IsAttached)
                    this.Log().Fatal(e, "An unhandled exception occurred, opening the crash report");
                // The main window is hidden and the splash closed first, so the crash report
                // window is the only one left on screen.
                System.Windows.Application.Current?.MainWindow?.Hide();
                SplashScreenHelper.Close();

                // Awaited inside the UI-thread callback, so the callback is not complete until the
                // crash report service has finished showing the exception.
                await Locator.Current.GetService<ICrashReportService>().ShowExceptionAsync(e);
            });
        }
    }
}
