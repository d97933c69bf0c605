/*
 * Starts the desktop application from a custom Main, which decides whether to warn about another
 * running process and sets the product flags. Main then resolves an optional instance id from the
 * environment or the command line, shows a splash screen on its own STA thread, registers shell
 * services with the Splat locator and runs the WPF application. OnStartup continues on the UI
 * thread: it reports each step on the splash, probes the config, keyboard and network services,
 * wires global hot keys and shows the main shell window. After that it waits for cache
 * permissions, checks the license and schedules update checks. Static state such as
 * STARTUP_IN_PROGRESS, ShellView and AppBootstrapper is shared between these stages and with
 * shutdown callbacks. On exit, the monitor the window was on is written to the per-user registry,
 * and GetStartScreenId reads it back for the next splash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Threading;
using DevExpress.Xpf.Core;
using Microsoft.Win32;
using Microsoft.Shell;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv;
using Fennedor.Reactiv.Common;
using Fennedor.Reactiv.Controls.Interfaces;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Helpers.UserManagement;
using Fennedor.Reactiv.Interfaces;
using Fennedor.Reactiv.ProxyClasses;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog;
using Fennedor.Reactiv.Views;
using Fennedor.Services;
using Fennedor.Services.Tools.Helpers;
using Fennedor.Services.WindowsServices;
using Fennedor.Services.WindowsServices.Helpers;
using WPFLocalizeExtension.Engine;
using wyDay.TurboActivate;

namespace Fennedor.Reactiv
{
    public partial class App : Application, IEnableLogger, ISingleInstanceApp
    {
        /// <summary>
        /// True from the first line of Main until the end of OnStartup. CheckLicense also sets it
        /// while the activation dialog and first-start wizard run, and clears it there only when
        /// the final confirmation box returns OK.
        /// </summary>
        public static bool STARTUP_IN_PROGRESS = false;
        static readonly bool DebuggingSubProcess = Debugger.IsAttached;

        /// <summary>
        /// Created in Main after the shell registrations. Its OnStartup runs from App.OnStartup,
        /// and its OnExit runs from the shutdown callback registered there.
        /// </summary>
        public static Bootstrapper AppBootstrapper;
        public static SplashScreenView SplashView;

        /// <summary>
        /// Set in OnStartup before HotKeyService is registered, because that service is built from
        /// this window. SaveStartupScreen reads it on exit and copes with it still being null.
        /// </summary>
        public static Shell2View ShellView;

        /// <summary>
        /// Guards EnsureCursorPolicyHooked so the PreProcessInput handler is attached once per
        /// process.
        /// </summary>
        private static bool cursorPolicyHooked;
        private const string Unique = "Reactive.Suite";
        private const string AppNameRunning = "ReactivSuite";
        /// <summary>
        /// Holds a type reference set in SetupDevExpressThemes; referencing the spreadsheet control
        /// type makes its assembly load before the theme resources are preloaded.
        /// </summary>
        static Type[] devexpress_preload_dll_reference;
        /// <summary>
        /// Started at the top of Main; nothing shown here stops it.
        /// </summary>
        public static Stopwatch StartupTimer = new Stopwatch();

        /// <summary>
        /// Per-user registry roots. GetStartScreenId and SaveStartupScreen both pick one by
        /// IsIwbSku, so they read and write the same key for a given build.
        /// </summary>
        private const string HKCU_IWBSoftwareRoot = "Software\\Fennedor\\Reactiv Suite IWB";
        private const string HKCU_PROSoftwareRoot = "Software\\Fennedor\\Reactiv Suite PRO";
        private const string StartMonitorIdKeyName = "StartMonitorId";


        /// <summary>
        /// Attaches the global cursor policy; the flag makes repeated calls no-ops.
        /// </summary>
        private static void EnsureCursorPolicyHooked()
        {
            if (cursorPolicyHooked)
                return;

            cursorPolicyHooked = true;
            InputManager.Current.PreProcessInput += InputManager_PreProcessInput;
        }

        /// <summary>
        /// Runs for every input item before WPF routes it. Stylus and touch input hide the cursor
        /// through Mouse.OverrideCursor, while real mouse input clears the override so the normal
        /// cursor comes back.
        /// </summary>
        private static void InputManager_PreProcessInput(object sender, PreProcessInputEventArgs e)
        {
            var input = e?.StagingItem?.Input;
            if (input == null)
                return;

            // Cursor queries are skipped so they cannot change the override they are asking about.
            if (input is QueryCursorEventArgs)
                return;

            if (input is StylusEventArgs)
            {
                // Hide cursor during pen input.
                if (Mouse.OverrideCursor != Cursors.None)
                    Mouse.OverrideCursor = Cursors.None;
                return;
            }

            if (input is TouchEventArgs)
            {
                // Hide cursor during touch input.
                if (Mouse.OverrideCursor != Cursors.None)
                    Mouse.OverrideCursor = Cursors.None;
                return;
            }

            // Ignore mouse events due to pen (e.g. on Surface devices).
            if (input is MouseEventArgs mouse)
            {
                // Mouse events promoted from a pen carry a StylusDevice; returning here keeps the
                // cursor hidden instead of restoring it for that synthesized input.
                if (mouse.StylusDevice != null)
                    return;

                // Writes only when an override is set, so ordinary mouse traffic does not reassign
                // the property on every event.
                if (Mouse.OverrideCursor != null)
                    Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Records the main window's native handle each time the application is activated.
        /// CurrentWindowHandle is seeded with it only while it is still zero, so a handle set
        /// elsewhere is kept.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            AppInfo.Instance.ReactivWindowHandle = new WindowInteropHelper(MainWindow).Handle;
            if (AppInfo.Instance.CurrentWindowHandle == IntPtr.Zero)
                AppInfo.Instance.CurrentWindowHandle = AppInfo.Instance.ReactivWindowHandle;
        }

        /// <summary>
        /// Looks for any other process with the same process name. An error while listing processes
        /// counts as none running, so startup goes on.
        /// </summary>
        private static bool IsAnotherReactivInstanceRunning()
        {
            try
            {
                var current = Process.GetCurrentProcess();
                var others = Process.GetProcessesByName(current.ProcessName);
                foreach (var p in others)
                {
                    if (p.Id != current.Id)
                        return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Order matters here: SetBuildFlags must run before the SKU checks and splash selection,
        /// the splash must be shown before its view model is initialized, and the locator
        /// registrations must exist before app.Run raises OnStartup.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Start timer of startup
            STARTUP_IN_PROGRESS = true;
            StartupTimer.Start();

            // Errors from the localization engine are ignored here; the same property is set again
            // once the splash is up.
            try { LocalizeDictionary.Instance.SetCurrentThreadCulture = true; } catch { }

            var launchArgs = Environment.GetCommandLineArgs();
            // Either REACTIV_SINGLE=1 in the environment or a --single-instance argument (in any
            // case) skips the duplicate-process prompt.
            bool checkOtherInstances = true;
            if (Environment.GetEnvironmentVariable("REACTIV_SINGLE") == "1" ||
                launchArgs.Any(a => string.Equals(a, "--single-instance", StringComparison.OrdinalIgnoreCase)))
            {
                checkOtherInstances = false;
            }

            // When another process is found, Cancel returns from Main before anything else is
            // initialized; OK marks this process as a secondary instance and startup continues.
            if (checkOtherInstances && IsAnotherReactivInstanceRunning())
            {
                var title = LocalizationProviderHelper.GetLocalizedValue<string>("System_MultiInstance_Title");
                var warning = LocalizationProviderHelper.GetLocalizedValue<string>("System_MultiInstance_Warning");
                // Falls back to a fixed English text when the localized warning is missing or
                // blank.
                if (string.IsNullOrWhiteSpace(warning))
                {
                    warning = "Reactiv SUITE is already running. Some services will connect only to the first instance.\n\nContinue launching another instance?";
                }
                if (MessageBox.Show(warning, title, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.Cancel)
                {
                    return;
                }
                AppInfo.Instance.IsSecondaryInstance = true;
            }

            // COM is initialized through the helper at the start of Main and released after
            // app.Run returns.
            Fennedor.Helpers.Com.Initialize(Fennedor.Helpers.ComInit.AptMultiThreaded);
            var splatLocator = Locator.CurrentMutable;

            // Splat and ReactiveUI must be set up on the mutable locator before any
            // RegisterLazySingleton call below or in the bootstrapper.
            Splat.ServiceLocationInitialization.InitializeSplat(splatLocator);
            ReactiveUI.DependencyResolverMixins.InitializeReactiveUI(splatLocator);

            // Sets the product flags read by every SKU check that follows, including the ones on
            // the splash thread.
            SetBuildFlags();

            if (AppInfo.Instance.IsIwbSku)
            {
                SplashScreenHelper.ShowText(NonTranslatedStrings.RegisteringShadowSenseService);
                ShadowSenseDeviceService.Register();
            }

            // The service manager is set up with the IsIwbSku flag before any service is queried
            // in OnStartup.
            ServiceManager.Init(AppInfo.Instance.IsIwbSku);

            // Maps the SKU to the suite name. Stage and Wall pick a test name when IsTestSku is
            // set, and any other SKU gets the generic suite name.
            switch (AppInfo.Instance.ProductSku)
            {
                case ProductSku.Professional:
                    AppInfo.Instance.ApplicationSuiteName = "Reactiv.Professional";
                    break;
                case ProductSku.Stage:
                    AppInfo.Instance.ApplicationSuiteName =
                        AppInfo.Instance.IsTestSku ? "Reactiv.IWB.Test" : "Reactiv.Stage";
                    break;
                case ProductSku.Wall:
                    AppInfo.Instance.ApplicationSuiteName =
                        AppInfo.Instance.IsTestSku ? "Reactiv.WALL.Test" : "Reactiv.Wall";
                    break;
                default:
                    AppInfo.Instance.ApplicationSuiteName = "Reactiv.Suite";
                    break;
            }

            // Either the --single-instance flag or the REACTIV_SINGLE=1 environment
            // variable turns the single-instance handling off.
            var args = Environment.GetCommandLineArgs();
            bool useSingleInstance = true;
            if (Environment.GetEnvironmentVariable("REACTIV_SINGLE") == "1")
            {
                useSingleInstance = false;
            }
            if (args.Any(a => string.Equals(a, "--single-instance", StringComparison.OrdinalIgnoreCase)))
            {
                useSingleInstance = false;
            }

            // Resolve instance id from environment or args: accept either
            // --instance <id> or --instance=<id>
            string instanceId = Environment.GetEnvironmentVariable("REACTIV_INSTANCE");
            // The REACTIV_INSTANCE variable wins over arguments. For the args "app.exe --instance
            // B", the =-form search finds nothing and the loop yields "B". The loop stops one
            // short of the end so args[i + 1] exists, which means a trailing "--instance" with no
            // value leaves the id null.
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                // first try --instance=value
                var kv = args.FirstOrDefault(a => a.StartsWith("--instance=", StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(kv))
                {
                    instanceId = kv.Substring("--instance=".Length);
                }
                else
                {
                    for (int i = 0; i < args.Length - 1; i++)
                    {
                        if (string.Equals(args[i], "--instance", StringComparison.OrdinalIgnoreCase))
                        {
                            instanceId = args[i + 1];
                            break;
                        }
                    }
                }
            }

            // A non-blank id is trimmed and written back to REACTIV_INSTANCE, so " B " becomes "B"
            // for later lookups in this process. A failure while setting the variable is ignored.
            if (!string.IsNullOrWhiteSpace(instanceId))
            {
                // Trim the instance id
                var effectiveId = instanceId.Trim();
                var uniqueName = $"Reactive.Suite:{effectiveId}";
                try
                {
                    // propagate to environment so runtime path lookups (Environment) see the instance
                    Environment.SetEnvironmentVariable("REACTIV_INSTANCE", effectiveId);
                }
                catch { }
            }
            else
            {
                if (useSingleInstance)
                {
                    var uniqueName = $"Reactive.Suite:pid={Process.GetCurrentProcess().Id}";
                }
            }

            // If no other instance is running, clean up stale PID caches from dead processes.
            if (!IsAnotherReactivInstanceRunning())
            {
                // Runs only when no other process of this name is alive, since the cache folders
                // of a live process look the same as orphaned ones. It runs on a pool thread and
                // waits for the data path itself.
                _ = Task.Run(() => CleanupOrphanedPidCaches());
            }

            // The event blocks Main until the splash thread has created and shown its window, so
            // SplashScreenHelper is populated when Initialize is called below.
            using (var mre = new ManualResetEvent(false))
            {
                // The splash screen runs on its own UI thread
                Thread agg = new Thread(() =>
                {
                    try
                    {
                        // Picks the splash image and view from the SKU and the IsNewlineSku and
                        // IsRalvirixSku flags. Wall, plain Stage and any unlisted SKU use the
                        // standard view.
                        switch (AppInfo.Instance.ProductSku)
                        {
                            case ProductSku.Wall:
                                SplashScreenHelper.SplashViewModel = new SplashScreenViewModel(@"pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/ReactivSplash_WALL.png");
                                SplashScreenHelper.SplashScreen = new SplashScreenView(SplashScreenHelper.SplashViewModel);
                                break;
                            case ProductSku.Stage:
                                if (AppInfo.Instance.IsNewlineSku)
                                {
                                    SplashScreenHelper.SplashViewModel = new SplashScreenViewModel(@"pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/NewlineGFX/Newline_SplashScreen.png");
                                    SplashScreenHelper.SplashScreen = new NewlineSplashScreenView(SplashScreenHelper.SplashViewModel);
                                }
                                else if (AppInfo.Instance.IsRalvirixSku)
                                {
                                    SplashScreenHelper.SplashViewModel = new SplashScreenViewModel(@"pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/RalvirixGFX/RALVIRIX_IWB_SplashScreen.png");
                                    SplashScreenHelper.SplashScreen = new SplashScreenView(SplashScreenHelper.SplashViewModel);
                                }
                                else
                                {
                                    SplashScreenHelper.SplashViewModel = new SplashScreenViewModel(@"pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/ReactivSplash.png");
                                    SplashScreenHelper.SplashScreen = new SplashScreenView(SplashScreenHelper.SplashViewModel);
                                }
                                break;
                            case ProductSku.Professional:
                                if (AppInfo.Instance.IsNewlineSku)
                                {
                                    SplashScreenHelper.SplashViewModel = new SplashScreenViewModel(@"pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/NewlineGFX/Newline_SplashScreen_PRO.png");
                                    SplashScreenHelper.SplashScreen = new NewlineSplashScreenView(SplashScreenHelper.SplashViewModel);
                                }
                                else if (AppInfo.Instance.IsRalvirixSku)
                                {
                                    SplashScreenHelper.SplashViewModel = new SplashScreenViewModel(@"pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/RalvirixGFX/RALVIRIX_PRO_SplashScreen.png");
                                    SplashScreenHelper.SplashScreen = new NewlineSplashScreenView(SplashScreenHelper.SplashViewModel);
                                }
                                else
                                {
                                    SplashScreenHelper.SplashViewModel = new SplashScreenViewModel(@"pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/ReactivSplash_Pro.png");
                                    SplashScreenHelper.SplashScreen = new SplashScreenViewPRO(SplashScreenHelper.SplashViewModel);
                                }
                                break;
                            default:
                                SplashScreenHelper.SplashViewModel = new SplashScreenViewModel(@"pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/ReactivSplash.png");
                                SplashScreenHelper.SplashScreen = new SplashScreenView(SplashScreenHelper.SplashViewModel);
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        // If building a view throws, the standard image and view are used instead.
                        SplashScreenHelper.SplashViewModel = new SplashScreenViewModel(@"pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/ReactivSplash.png");
                        SplashScreenHelper.SplashScreen = new SplashScreenView(SplashScreenHelper.SplashViewModel);
                    }
                    // Extra safety: ensure splash objects are initialized even if a prior exception path left nulls
                    // (avoids NullReferenceException later when accessing SplashScreenHelper.SplashViewModel)
                    if (SplashScreenHelper.SplashViewModel == null || SplashScreenHelper.SplashScreen == null)
                    {
                        SplashScreenHelper.SplashViewModel = new SplashScreenViewModel(@"pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/ReactivSplash.png");
                        SplashScreenHelper.SplashScreen = new SplashScreenView(SplashScreenHelper.SplashViewModel);
                    }
                    // The saved monitor id is read before Show, so the splash gets the start
                    // screen before it appears.
                    SplashScreenHelper.SplashViewModel.StartScreenId = GetStartScreenId();
                    SplashScreenHelper.Show();
                    // The event is released only after Show returns. Dispatcher.Run then keeps
                    // this thread pumping messages for the splash window.
                    mre.Set();
                    //Start the message handler loop
                    Dispatcher.Run();
                });

                // WPF windows need an STA thread, and IsBackground lets the process exit without
                // waiting for this thread.
                agg.SetApartmentState(ApartmentState.STA);
                agg.IsBackground = true;
                agg.Start();

                // Blocks until the splash thread calls Set.
                mre.WaitOne();
            }
            // Runs on the main thread once the wait above has ended.
            SplashScreenHelper.SplashViewModel.Initialize();

            LocalizeDictionary.Instance.SetCurrentThreadCulture = true;
            AppInfo.Instance.Init();
            

            // The App object exists from here, but its OnStartup runs only when app.Run is called
            // at the end of Main.
            var app = new App();
            // Fire-and-forget; the method checks the processor name and swallows its own errors.
            _ = Task.Run(() => Intel10thGenerationEnvironmentVariableFix());
            AppInfo.Instance.RootApplication = AppID.Home;
            AppInfo.Instance.CurrentApp = AppID.Home;

            // Mirror the app registration
            if (AppInfo.Instance.ProductSku == ProductSku.Professional)
            {
                _ = Task.Run(() => SetupMarketplace());
            }
            else
            {
                SetupMarketplace();
            }
            // Lazy singletons are built on first resolve. The interface registrations forward to
            // the concrete ones, so IShellFloatingKeyboard resolves the same Shell2ViewModel, and
            // IShellCommon and IShellContentViewModel resolve one shared ShellContentViewModel.
            // The view interfaces likewise share one ShellContentView.
            Locator.CurrentMutable.RegisterLazySingleton(() => new AppUpdater(), typeof(IAppUpdater));
            Locator.CurrentMutable.RegisterLazySingleton(() => new Shell2ViewModel());
            Locator.CurrentMutable.RegisterLazySingleton(() => Locator.Current.GetService<Shell2ViewModel>(), typeof(IShellFloatingKeyboard));
            Locator.CurrentMutable.RegisterLazySingleton(() => new ShellContentMenuView(), typeof(IViewFor<ShellContentMenuViewModel>));
            Locator.CurrentMutable.RegisterLazySingleton(() => new ShellContentViewModel());
            Locator.CurrentMutable.RegisterLazySingleton(() => Locator.Current.GetService<ShellContentViewModel>(), typeof(IShellCommon));
            Locator.CurrentMutable.RegisterLazySingleton(() => Locator.Current.GetService<ShellContentViewModel>(), typeof(IShellContentViewModel));
            Locator.CurrentMutable.RegisterLazySingleton(() => Locator.Current.GetService<ShellContentViewModel>(), typeof(IShellContentViewModel));
            Locator.CurrentMutable.RegisterLazySingleton(() => new ShellContentView(), typeof(ShellContentView));
            Locator.CurrentMutable.RegisterLazySingleton(() => Locator.Current.GetService<ShellContentView>(), typeof(IViewFor<ShellContentViewModel>));
            Locator.CurrentMutable.RegisterLazySingleton(() => Locator.Current.GetService<ShellContentView>(), typeof(IShellContentView));
            // The layout manager receives the shared content view model, resolved only when the
            // layout manager is first requested.
            Locator.CurrentMutable.RegisterLazySingleton(() => new LayoutManagerViewModel(Locator.Current.GetService<ShellContentViewModel>()));
            Locator.CurrentMutable.RegisterLazySingleton(() => new LayoutManagerView(), typeof(IViewFor<LayoutManagerViewModel>));

            AppBootstrapper = new Bootstrapper();
            // PlayerSettings is resolved after the bootstrapper is constructed, and its record
            // folder seeds the default screen-recording path.
            AppInfo.Instance.PlayerSettings = Locator.Current.GetService<PlayerSettings>();
            AppInfo.Instance.SetDefaultScreenRecPath(AppInfo.Instance.PlayerSettings.RecordConfig.DefaultSaveFolder);

            // This is the last splash message from Main before the application object loads its
            // XAML.
            SplashScreenHelper.ShowText(NonTranslatedStrings.InitializingAppWindow);

            // InitializeComponent loads the App.xaml resources. Run starts the UI dispatcher,
            // raises OnStartup and returns only when the application exits, after which COM is
            // uninitialized.
            app.InitializeComponent();
            app.Run();
            Fennedor.Helpers.Com.Uninitialize();
        }

        /// <summary>
        /// Aligns the update source with the build and starts lock-file cleanup on a pool thread.
        /// It then returns whether the service manager reports the tray application as running.
        /// </summary>
        private static bool InitReactivUpdateViaTrayApp()
        {
            var settings = Locator.Current.GetService<PlayerSettings>();

            // Safeguard: ensure correct update source for platform
            if (AppInfo.Instance.IsNewlineSku && settings.ApplicationUpdateAzurePath == PlayerSettings.UpdateServer.FileServerNewline)
            {
                settings.ApplicationUpdateAzurePath = PlayerSettings.UpdateServer.FileServerNewline;
            }
            else if (!AppInfo.Instance.IsNewlineSku && settings.ApplicationUpdateAzurePath != PlayerSettings.UpdateServer.FileServerReactiv)
            {
                settings.ApplicationUpdateAzurePath = PlayerSettings.UpdateServer.FileServerReactiv;
            }

            // Clean up old lock files
            _ = Task.Run(() => ClearOldLockFiles(settings));

            // Return tray app running status
            return ServiceManager.TrayApp.IsTrayAppRunning;
        }

        /// <summary>
        /// Called when another launch forwards its arguments to this process. The arguments are
        /// ignored; the main window is restored from minimized and brought to the front.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            if (MainWindow.WindowState == WindowState.Minimized)
            {
                MainWindow.WindowState = WindowState.Normal;
            }
            MainWindow.Activate();

            return true;
        }

        /// <summary>
        /// Loads the spreadsheet assembly, turns off the application theme and preloads the
        /// Office2019Colorful theme resources. OnStartup starts this early and awaits it just
        /// before the main window is shown.
        /// </summary>
        static async Task SetupDevExpressThemes()
        {
            devexpress_preload_dll_reference = new[]
            {
                typeof (DevExpress.Xpf.Spreadsheet.SpreadsheetControl)
            };
            ApplicationThemeHelper.ApplicationThemeName = "None";
            await ThemeManager.PreloadThemeResourceAsync("Office2019Colorful");
        }

        /// <summary>
        /// Continues startup on the UI thread after app.Run, reporting each step on the splash. The
        /// main window is shown only after the theme preload has finished and the window manager is
        /// resolved.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The cursor policy is installed before any window exists, so it applies from the
            // first input the shell receives.
            EnsureCursorPolicyHooked();
            UiPlacement.EnsureHooked();

            SplashScreenHelper.ShowText(NonTranslatedStrings.SpreadsheetThemesSetup);
            var spreadsheetThemeTask = SetupDevExpressThemes();

            var settings = Locator.Current.GetService<PlayerSettings>();
            SplashScreenHelper.ShowText("PlayerSettings loaded");

            SplashScreenHelper.ShowText(NonTranslatedStrings.VerifyingGraphicsCardRegistry);
            // The GPU preference string in the user registry is written or removed to match
            // EnableGPU on every start.
            if (settings.EnableGPU)
            {
                RegestryHelper.CurrentUser.SetGPUString(AppInfo.Instance.IsIwbSku);
            }
            else
            {
                RegestryHelper.CurrentUser.DeleteGPUString(AppInfo.Instance.IsIwbSku);
            }
            SplashScreenHelper.ShowText("GPU preference set: " + (settings.EnableGPU ? "Enabled" : "Disabled"));

            // Check that the services are alive
            SplashScreenHelper.ShowText("Starting services communications");
            
            SplashScreenHelper.ShowText("Checking Config Service");
            string serviceVersion = string.Empty;
            bool configRunning = false;
            // The config service counts as connected only when it reports running and a non-blank
            // version. Any exception counts as not responding.
            try
            {
                serviceVersion = ServiceManager.ConfigService.Version;
                configRunning = ServiceManager.ConfigService.IsRunning && !string.IsNullOrWhiteSpace(serviceVersion);
            }
            catch { configRunning = false; }
            SplashScreenHelper.ShowText("Config Service: " + (configRunning ? "Connected" : "Not responding"));
            
            SplashScreenHelper.ShowText("Checking Keyboard Service");
            bool keyboardRunning = false;
            try { keyboardRunning = ServiceManager.Keyboard.IsRunning; }
            catch { keyboardRunning = false; }
            SplashScreenHelper.ShowText("Keyboard Service: " + (keyboardRunning ? "Connected" : "Not responding"));
            
            SplashScreenHelper.ShowText("Checking Network Service");
            bool networkConnected = false;
            try { networkConnected = ServiceManager.Network.HasInternetConnection; }
            catch { networkConnected = false; }
            SplashScreenHelper.ShowText("Network: " + (networkConnected ? "Internet available" : "No internet"));
            // Sign-in is allowed when the user setting permits it and the network check above
            // succeeded. networkConnected is captured once, so later network changes do not
            // re-evaluate it, while changes to AllowUserSignIn do.
            settings.UserSettings.WhenAnyValue(x => x.AllowUserSignIn)
                .Subscribe(allow => AppInfo.Instance.CanSignIn = allow && networkConnected);
            
            SplashScreenHelper.ShowText("Services communication ready");
            
            SplashScreenHelper.ShowText(NonTranslatedStrings.CheckingTrayAppStatus);
            // The result is stored on AppInfo and shown on the splash.
            var isTrayAppRunning = InitReactivUpdateViaTrayApp();
            AppInfo.Instance.TrayAppRunning = isTrayAppRunning;
            SplashScreenHelper.ShowText("Tray app status: " + (isTrayAppRunning ? "Running" : "Not running"));

            // Registers a shutdown wait for pending file operations.
            DelayShutdownForIOCompletion();
            SplashScreenHelper.ShowText("IO completion delay configured");

            SplashScreenHelper.ShowText(NonTranslatedStrings.CreatingScreenMirrorServices);
            // Resolving the service is enough to create it; the returned instance is not kept
            // here.
            Locator.Current.GetService<IScreenMirrorService>();
            SplashScreenHelper.ShowText("Screen mirror services ready");

            SplashScreenHelper.ShowText(NonTranslatedStrings.BootstrapperInit);
            // The bootstrapper's startup receives the same event arguments; its AclPermissionsTask
            // is awaited later in this method.
            AppBootstrapper.OnStartup(e);
            SplashScreenHelper.ShowText("Bootstrapper initialized");

            this.Log().Info("Starting up");

            SplashScreenHelper.ShowText(NonTranslatedStrings.InitAppWindow);
            SplashScreenHelper.ShowText("Resolving Shell2ViewModel");
            // The view model is the lazy singleton registered in Main. The registrations that
            // follow need this window, so they are made here rather than in Main.
            var vm = Locator.Current.GetService<Shell2ViewModel>();
            SplashScreenHelper.ShowText("Creating Shell2View");
            ShellView = new Shell2View(vm);
            SplashScreenHelper.ShowText("Registering HotKeyService and AppWindow");
            // HotKeyService is built from the shell window, and the window itself is registered as
            // the IAppWindow constant.
            Locator.CurrentMutable.RegisterLazySingleton(() => new HotKeyService(ShellView));
            Locator.CurrentMutable.RegisterConstant<IAppWindow>(ShellView);

            // Set while a log upload is in progress, so repeated Ctrl+Shift+S or L presses do not
            // start another upload before the first finishes.
            var sendingData = false;

            Locator.Current.GetService<HotKeyService>().HotKeyUpObservable.Subscribe(
                async x =>
                {
                    // This check ignores modifiers. With left Ctrl and left Shift held, the F6
                    // branch below also shows the dialog afterwards and then forces garbage
                    // collection.
                    if (x.Key == Key.F6)
                    {
                        await Locator.Current.GetService<IEnterWorkspaceDialog>().Show(Current.MainWindow, AppID.FreeCanvas);
                    }

                    // Only left Ctrl and left Shift count here; the later block accepts either
                    // side.
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift))
                    {
                        // Screen share reminder
                        if (x.Key == Key.F9)
                        {
                            StartScreenShareReminderPromptViewModel ssvm = new StartScreenShareReminderPromptViewModel(true);
                            var result = await Locator.Current.GetService<IDialogHostService>().ShowDialogAsync<StandardMessageBoxResult>(ssvm);
                        }

                        if (x.Key == Key.F6)
                        {
                            await Locator.Current.GetService<IEnterWorkspaceDialog>().Show(Current.MainWindow, AppID.FreeCanvas);

                            // After the workspace dialog closes, a forced full collection and a
                            // wait for pending finalizers follow.
                            GC.Collect(2, GCCollectionMode.Forced);
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                        }

                        if (x.Key == Key.F7)
                        {
                            // Ctrl+Shift+F7 and F8 both run the scan first, then show their own
                            // screen-share command.
                            var scs = Locator.Current.GetService<ZoomTeamsMuteService>();
                            await scs.ScanCommand.Execute();
                            await scs.ShowZoomScreenShareCommand.Execute();

                            scs = null;
                        }

                        if (x.Key == Key.F8)
                        {
                            var scs = Locator.Current.GetService<ZoomTeamsMuteService>();
                            await scs.ScanCommand.Execute();
                            await scs.ShowTeamsScreenShareCommand.Execute();

                            scs = null;
                        }

                        if (x.Key == Key.F4)
                        {
                            await Locator.Current.GetService<LicensingService>().ShowFreemiumPopup(
                                "This is a premium feature, please buy it!!!");
                        }

                        if (x.Key == Key.F3)
                            Locator.Current.GetService<IActivationWindowService>().ShowDialog(Current.MainWindow);

                        // Firstrun Screen
                        if (x.Key == Key.F2)
                            await Locator.Current.GetService<IShellContentViewModel>().ShowFirstStartWizard();

                        if (x.Key == Key.F5)
                        {
                            var mvm = Locator.Current.GetService<MainMenuViewModel>();
                            String path = null;
                            if (Keyboard.IsKeyDown(Key.LeftAlt))
                            {
                                path = await FileExplorer.SelectFolderAsync(mvm);
                            }
                            // Holding left Alt first asks for a folder. A null path (no Alt, or no
                            // folder chosen) creates a new empty workspace; otherwise the
                            // workspace is created from that folder.
                            await mvm.OpenAddEditWorkspaceWizard(path, path == null ? MainMenuViewModel.WorkspaceEditMode.NewWorkspace : MainMenuViewModel.WorkspaceEditMode.NewWorkspaceFromFolder, null);
                        }
                    }
                    else
                    {
                        // F1 opens help only when left Ctrl and left Shift are not both held.
                        if (x.Key == Key.F1)
                            Locator.Current.GetService<WebHelpLaunchService>().ShowHelp(null, null, false);
                    }


                    // Ctrl+Shift on either side: S or L uploads event logs, T shows and U hides
                    // the tray application, and E applies the environment variable setting
                    // regardless of the processor.
                    if ((Keyboard.IsKeyDown(Key.LeftCtrl) ||
                        Keyboard.IsKeyDown(Key.RightCtrl))
                        && (Keyboard.IsKeyDown(Key.LeftShift) ||
                        Keyboard.IsKeyDown(Key.RightShift)))
                    {
                        if (x.Key == Key.S || x.Key == Key.L)
                        {
                            var asd = Locator.Current.GetService<IStandardMessageBoxService>();
                            if (sendingData == false)
                            {
                                // When the log file at SaveLogPath does not exist, nothing is
                                // uploaded and the user is told all logs were sent.
                                if (!Fennedor.Helpers.IO.File.Exists(EventLogHelper.SaveLogPath))
                                {
                                    await asd.ShowMessageBoxAsync($"All logs have been sent.", StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning);
                                    return;
                                }

                                sendingData = true;

                                var api = Locator.Current.GetService<Fennedor.Interfaces.ILicensePortalProxy>();

                                this.Log().Info($"\nAttempting to Save Data from CTRL+SHFT+{x.Key}");
                                // The upload gets true for L and false for S.
                                var result = await api.SendData((x.Key == Key.L));

                                if (result)
                                {
                                    this.Log().Info("\nSent EventLog Data");
                                    await asd.ShowMessageBoxAsync("Sent EventLog Data", StandardMessageBoxButton.OK, StandardMessageBoxImage.Information);
                                }
                                else
                                {
                                    this.Log().Info("\nFailed to send Event Logs");
                                    await asd.ShowMessageBoxAsync("Failed to send Event Logs", StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning);
                                }
                                // Cleared once the result box is closed, so the next press can
                                // upload again.
                                sendingData = false;
                            }
                        }
                        else if (x.Key == Key.T)
                        {
                            ServiceManager.TrayApp.SetTrayAppVisibility(true);
                        }
                        else if (x.Key == Key.U)
                        {
                            ServiceManager.TrayApp.SetTrayAppVisibility(false);
                        }
                        else if (x.Key == Key.E)
                        {
                            Intel10thGenerationEnvironmentVariableFix(true);
                        }
                    }
                });

            SplashScreenHelper.ShowText(NonTranslatedStrings.SpreadsheetThemesSetup);
            // The theme preload started at the top has run alongside the steps above; awaiting
            // here ensures it is done before the main window is shown.
            await spreadsheetThemeTask;
            SplashScreenHelper.ShowText(NonTranslatedStrings.SpreadsheetThemesSetup + " done");

            SplashScreenHelper.ShowText(NonTranslatedStrings.InitWindowManager);
            // Resolving the window manager creates it before the main window is shown.
            Locator.Current.GetService<IWindowManager>();

            SplashScreenHelper.ShowText("Showing main window...");
            // The splash is closed only after the main window is shown, so a window stays on
            // screen throughout. The main window is then activated and focused.
            MainWindow = ShellView;
            MainWindow.Show();

            SplashScreenHelper.ShowText("Closing splash screen...");
            SplashScreenHelper.Close();

            MainWindow.Activate();

            // Cast screens are updated after the window has been shown and activated.
            ShellView.UpdateCastScreens();

            MainWindow.Focus();

            // Wait for ACL grant before any cache-reading service starts.
            // If already completed, skip.
            try
            {
                // Waits for the bootstrapper's cache-permission task, with a busy hint when the
                // shell content view model is available. A null or completed task is skipped, and
                // a failed task is swallowed so startup continues.
                var aclTask = Bootstrapper.AclPermissionsTask;
                if (aclTask != null && !aclTask.IsCompleted)
                {
                    // Show a busy hint while waiting.
                    var scvm = Locator.Current.GetService<IShellContentViewModel>();
                    if (scvm != null)
                    {
                        scvm.IsBusyProgressText = "Waiting for cache permissions…";
                        scvm.QueueIsBusy(this, scvm.IsBusyProgressText, 1);
                        await aclTask;
                        scvm.DeQueueIsBusy(this);
                    }
                    else
                    {
                        await aclTask;
                    }
                }
            }
            catch
            {
                // Never block startup on task failure.
            }

            // Check app version
            PerformVersionCheck();

            // Make sure we call that when closing
            Locator.Current.GetService<IApplicationShutdownService>().RegisterShutdownCallbackAsync(
                async x => await UIThreadHelper.RunAsync(() =>
                {
                    // Runs on the UI thread during shutdown: license library cleanup, the exit log
                    // entry, then the bootstrapper's exit handling.
                    TurboActivate.Cleanup();

                    EventLogHelper.Instance.LogExit();

                    AppBootstrapper.OnExit();
                })
            );

            // CheckLicense may show the activation dialog and request shutdown when activation
            // fails; the steps below still follow it.
            await CheckLicense();

            // Chromecast is turned off and saved, and all users are signed out, on every start.
            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            playerSettings.AllowChromecast = false;
            await playerSettings.SaveAsync();
            UserHelper.Instance.SignOutAllUsers(true);

            await EventLogHelper.Instance.LogStartupAsync();

            // With auto update on, one check runs now and then one every
            // CheckForUpdateIntervalInMinutes; with a value of 60, later checks come hourly. The
            // interval subscription is kept for the life of the process.
            if (settings.IsAutoUpdate == true)
            {
                CheckForUpdate(settings);

                // Set up periodic checks
                Observable.Interval(TimeSpan.FromMinutes(settings.CheckForUpdateIntervalInMinutes))
                    .Subscribe(x => CheckForUpdate(settings));
            }
            else
            {
                this.Log().Info("Automatic updates disabled via IsAutoUpdate setting");
            }

            // Marks startup as finished; CheckLicense may already have cleared the flag.
            STARTUP_IN_PROGRESS = false;

        }

        /// <summary>
        /// Shows the activation dialog when the product is not activated and checks again
        /// afterwards. It then either confirms activation and runs first-run setup, or requests
        /// shutdown. In both cases it continues by refreshing offline activation data, creating the
        /// tour view model and opening help once when that flag is set.
        /// </summary>
        private async Task CheckLicense()
        {
            var licenseService = Locator.Current.GetService<LicensingService>();
            var settings = Locator.Current.GetService<PlayerSettings>();
            var svm = Locator.Current.GetService<Shell2ViewModel>();

            if (!licenseService.IsActivatedCheck())
            {
                IStandardMessageBoxService mbs = Locator.Current.GetService<IStandardMessageBoxService>();
                mbs.DefaultCaption = AppInfo.Instance.AppTitle;
                IActivationWindowService asvc = Locator.Current.GetService<IActivationWindowService>();

                // Marks startup as in progress again while the activation dialog and first-run
                // steps run.
                STARTUP_IN_PROGRESS = true;
                asvc.ShowDialog(Current.MainWindow);

                if (licenseService.IsActivatedCheck())
                {
                    // Set default identity name on first activation (before any UI uses HostName).
                    SystemIdentityViewModel.EnsureReactivIdentityNameAtFirstStart();
                    // Confirms activation; tempResult may be replaced by the expiry notice below.
                    StandardMessageBoxResult tempResult = await mbs.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("Activation_ReactivActivated"),
                        StandardMessageBoxButton.OK, StandardMessageBoxImage.Information);
                    // Convert.ToInt32 rounds the remaining days. An end date 0.4 days away gives 0
                    // and shows the expiry notice, while one 0.6 days away gives 1 and shows
                    // nothing.
                    if (Convert.ToInt32(licenseService.SuiteKeyData.ActivationEndDate.Subtract(DateTime.Now).TotalDays) <= 0)
                    {
                        tempResult = await mbs.ShowMessageBoxAsync($"{LocalizationProviderHelper.GetLocalizedValue<string>("LicenseExpiredAsOf")} {licenseService.GetExpiryDate()}", 
                            StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning);
                    }

                    // Asset copying and the first-start wizard follow once the last message box
                    // (OK only) is confirmed; the wizard is skipped when it was completed before.
                    if (tempResult == StandardMessageBoxResult.OK)
                    {
                        // The busy indicator stays up while the background files are copied. The
                        // wizard runs only when it has not been completed before.
                        IShellContentViewModel is2Vm = Locator.Current.GetService<IShellContentViewModel>();

                        is2Vm.QueueIsBusy(this, null, 0.5);
                        await CopyReactivUserAssets();
                        is2Vm.DeQueueIsBusy(this);

                        if (!settings.IsStartWizardCompleted)
                        {
                            await is2Vm.ShowFirstStartWizard();
                        }
                        
                        STARTUP_IN_PROGRESS = false;
                    }
                }
                else
                {
                    // Without activation after the dialog, the application is asked to exit with
                    // ShutdownState.Exit.
                    Locator.Current.GetService<IApplicationShutdownService>().RequestShutDown(ShutdownState.Exit);
                }
            }

            // Runs the refresh command with empty handlers, so its result and any error are
            // discarded.
            Locator.Current.GetService<OfflineActivationDialogViewModel>()
                .RefreshCommand.Execute().Subscribe(_ => { }, _ => { });

            // Resolving the tour view model creates it; the instance is not used here.
            Locator.Current.GetService<TourDialogViewModel>();

            if (settings.ShowHomeHelpVideoAtStart == true)
            {
                // The flag is cleared and saved before the help page opens, so the page shows on
                // one start only.
                settings.ShowHomeHelpVideoAtStart = false;
                settings.SaveAsync();
                await Locator.Current.GetService<WebHelpLaunchService>().ShowHelp(
                    "https://fennedor.com/docs/tutorials/reactiv-suite/",
                    null,
                    false);
            }
        }

        /// <summary>
        /// Copies six background images on a pool thread, "Speech Background 1.png" to "Speech
        /// Background 6.png", into the assets folder as "Reactiv BG 1.png" to "Reactiv BG 6.png",
        /// overwriting existing files.
        /// </summary>
        private Task CopyReactivUserAssets()
        {
            return Task.Run(() =>
            {
                try
                {
                    try
                    {
                        Directory.CreateDirectory(ReactivSuite.REACTIV_ASSETS_PATH);
                        // i runs from 0 to 5, so v names files 1 to 6. A failed copy is logged and
                        // reported, and the loop goes on with the next file.
                        for (int i = 0; i < 6; ++i)
                        {
                            int v = i + 1;
                            string source = Path.Combine(ReactivSuite.REACTIV_PITCH_BGS_PATH, $"Speech Background {v}.png");
                            string dest = Path.Combine(ReactivSuite.REACTIV_ASSETS_PATH, $"Reactiv BG {v}.png");
                            try
                            {
                                File.Copy(source, dest, true);
                            }
                            catch (Exception copyEx)
                            {
                                LogHost.Default.Error(copyEx, $"Error copying background file from {source} to {dest}", "CopyReactivUserAssets");
                                // The message box is queued on the UI thread and not awaited, so
                                // the copy loop is not held up by the dialog.
                                _ = UIThreadHelper.RunAsync(async () =>
                                {
                                    var msgService = Locator.Current.GetService<IStandardMessageBoxService>();
                                    if (msgService != null)
                                    {
                                        await msgService.ShowMessageBoxAsync($"{LocalizationProviderHelper.GetLocalizedValue<string>("ErrorWhileSaving")}: {copyEx.Message}", LocalizationProviderHelper.GetLocalizedValue<string>("FileSystemError"),
                                            StandardMessageBoxButton.OK, StandardMessageBoxImage.Error);
                                    }
                                });
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Reached when the assets folder cannot be created or another error
                        // escapes the loop; the remaining files are not copied.
                        LogHost.Default.Error(e, e.Message, "CopyReactivUserAssets");
                        _ = UIThreadHelper.RunAsync(async () =>
                        {
                            var msgService = Locator.Current.GetService<IStandardMessageBoxService>();
                            if (msgService != null)
                            {
                                await msgService.ShowMessageBoxAsync($"{LocalizationProviderHelper.GetLocalizedValue<string>("FileSystemError")}: {e.Message}", LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"),
                                    StandardMessageBoxButton.OK, StandardMessageBoxImage.Error);
                            }
                        });
                    }
                }
                catch (Exception e)
                {
                    // The outer catch only logs, covering anything thrown while reporting the
                    // error above.
                    LogHost.Default.Error(e, e.Message, "CopyReactivUserAssets");
                }
            });
        }
            
        /// <summary>
        /// For builds with IsIwbSku set, compares the config service's version string with the file
        /// version of the running assembly and warns when they differ. OnStartup starts it without
        /// awaiting it.
        /// </summary>
        private async void PerformVersionCheck()
        {
            if (AppInfo.Instance.IsIwbSku)
            {
                // The version comes from the file version resource of the executing assembly.
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // if the service version differs from the client version notify user
                if (ServiceManager.ConfigService.Version != versionInfo.FileVersion)
                    await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(
                        LocalizationProviderHelper.GetLocalizedValue<string>("OutOfDateWarning"),
                        LocalizationProviderHelper.GetLocalizedValue<string>("Warning"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Resolves the updater and starts a check without awaiting it; nothing happens when no
        /// updater is registered.
        /// </summary>
        private static void CheckForUpdate(PlayerSettings settings)
        {
            IAppUpdater au = Locator.Current.GetService<IAppUpdater>();
            if (au == null)
                return;

            au.CheckAndStartSoftwareUpdate(true).Forget();
        }


        /// <summary>
        /// The start screen is saved before the base exit handling runs.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // Save last screen
            SaveStartupScreen();

            base.OnExit(e);
        }

        /// <summary>
        /// Product flags are fixed here. Main calls this before any SKU check, so the splash choice
        /// and the suite name follow from these values.
        /// </summary>
        private static void SetBuildFlags()
        {
            AppInfo.Instance.ProductSku = ProductSku.Wall;
            AppInfo.Instance.IsFTISku = false;
            AppInfo.Instance.IsRalvirixSku = false;
            AppInfo.Instance.IsNewlineSku = false;
            AppInfo.Instance.IsTestSku = false;
            AppInfo.Instance.UseHuddle = false;
            AppInfo.Instance.UseMultiMon = true;
        }

        /// <summary>
        /// Reads the processor name through WMI. For a matching name, or when called from the
        /// Ctrl+Shift+E hot key, it ensures OPENSSL_ia32cap holds the value below, setting it
        /// through the windows service only when the check reports a mismatch. Any failure is
        /// swallowed.
        /// </summary>
        static void Intel10thGenerationEnvironmentVariableFix(bool useHotKey = false)
        {
            try
            {
                var env = "OPENSSL_ia32cap";
                var value = "~0x200000200000000";
                var processor = "";

                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    // Win32_Processor is queried only on Windows NT platforms; elsewhere processor
                    // stays empty.
                    using (var mc = new ManagementClass("Win32_Processor"))
                    {
                        ManagementObjectCollection moc = mc.GetInstances();

                        PropertyDataCollection searchparams = mc.Properties;

                        // With several processor entries, the name of the last one is kept.
                        foreach (ManagementObject mo in moc)
                        {
                            processor = mo.Properties["Name"].Value.ToString();
                        }
                    }
                }

                // The non-short-circuit | evaluates both sides, and useHotKey alone is enough to
                // enter.
                if (processor.Contains("Intel(R) Core(TM) i")|useHotKey)
                {
                    // Two characters starting at index 21 are parsed as the model number. A name
                    // that is too short or not numeric there throws, and the catch below ends the
                    // method without setting anything; this parse also runs on the hot key path.
                    var intelModel = int.Parse(processor.Substring(21,2));
                    // Enumerable.Range(10, 19) covers 10 to 28, so a parsed model of 12 passes and
                    // 9 does not, unless useHotKey is set.
                    if (Enumerable.Range(10,19).Contains(intelModel) | useHotKey)
                    {
                        if(!ServiceManager.Windows.CheckEnvironmentVariable(env, value))
                            ServiceManager.Windows.SetEnvironmentVariable(env,value);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes the lock file recorded in the settings, then clears the path and saves, so the
        /// next start finds nothing to delete.
        /// </summary>
        static void ClearOldLockFiles(PlayerSettings settings)
        {
            if (!string.IsNullOrWhiteSpace(settings.LockFilePath))
            {
                Fennedor.Helpers.IO.Unmanaged.DeleteFile(settings.LockFilePath);
                settings.LockFilePath = string.Empty;
                settings.Save();
            }
        }
        
        /// <summary>
        /// Registers a shutdown callback that waits for AppInfo's IO counter to reach zero. It
        /// polls every 100 ms for at most 10 seconds (about 100 polls), then logs an error if
        /// operations are still pending.
        /// </summary>
        static void DelayShutdownForIOCompletion()
        {
            Locator.Current.GetService<IApplicationShutdownService>().RegisterShutdownCallbackAsync(async x =>
            {
                // The deadline is now plus 10 000 ms, in ticks.
                var timeoutTime = DateTime.Now.Ticks + TimeSpan.FromMilliseconds(10000L).Ticks;

                while (AppInfo.Instance.CurrentIOOperations > 0 && DateTime.Now.Ticks < timeoutTime)
                    await Task.Delay(100);

                if (AppInfo.Instance.CurrentIOOperations > 0)
                {
                    LogHost.Default.Error(
                        $"Reactiv shutdown with {AppInfo.Instance.CurrentIOOperations} pending operations", "DelayShutdownForIOCompletion");
                }
            });
        }

        /// <summary>
        /// Configures the marketplace helper with its storage settings and the running assembly,
        /// initializes it and registers this instance as a lazy singleton.
        /// </summary>
        private static void SetupMarketplace()
        {
            MarketplaceHelper marketplaceHelper = new MarketplaceHelper
            {
                VersionFileName = "marketplace.xml",
                BlobAccountName = "appupdate",
                BlobAccountKey = "<BLOB_ACCOUNT_KEY>",
                BlobContainerName = "reactivsamples",
                ExecutingAssembly = System.Reflection.Assembly.GetExecutingAssembly()
            };

            marketplaceHelper.Init();

            // Registered after Init, so any resolve gets the initialized helper.
            Locator.CurrentMutable.RegisterLazySingleton(() => marketplaceHelper);
        }

        /// <summary>
        /// Gets the monitor ID where Reactiv should open on startup from registry.
        /// </summary>
        /// <returns>The monitor ID or null if not set or invalid.</returns>
        public static int? GetStartScreenId()
        {
            // The registry root follows the same SKU choice as SaveStartupScreen.
            string HKCU_Software_Root = AppInfo.Instance.IsIwbSku ? HKCU_IWBSoftwareRoot : HKCU_PROSoftwareRoot;
            Object storedValue = null;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(HKCU_Software_Root))
                {
                    if (key == null)
                        return null;

                    storedValue = key.GetValue(StartMonitorIdKeyName);
                    int monitorId;
                    // Only an integer (DWORD) value is accepted; strings or other types give null.
                    if (storedValue is int)
                    {
                        monitorId = (int)storedValue;
                    }
                    else
                    {
                        return null;
                    }

                    // Validate that the monitor still exists
                    if (Screen.AllScreens.FirstOrDefault(x => x.Id == monitorId) == null)
                        return null;

                    return monitorId;
                }
            }
            catch (Exception)
            {
                // Registry or screen errors give null instead of failing the splash thread.
                return null;
            }
        }

        /// <summary>
        /// Saves the current Reactiv window monitor ID to the registry for future startups.
        /// </summary>
        public static void SaveStartupScreen()
        {
            string HKCU_Software_Root = AppInfo.Instance.IsIwbSku ? HKCU_IWBSoftwareRoot : HKCU_PROSoftwareRoot;
            try
            {
                // CreateSubKey opens the key or creates it, so the first exit can also write the
                // value.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(HKCU_Software_Root))
                {
                    if (key == null)
                        return;

                    var settings = Locator.Current.GetService<PlayerSettings>();

                    // If "Remember Last Screen" is enabled, save that instead
                    if (settings.EnableDisplaySettings == true)
                    {
                        // With display settings enabled, the configured primary screen's Id is
                        // stored. A null primary screen removes the value, so the next start has
                        // no saved monitor.
                        DisplaySettings d = settings.PrimaryScreen;
                        if (d == null)
                        {
                            key.DeleteValue(StartMonitorIdKeyName, false);
                        }
                        else
                        {
                            key.SetValue(StartMonitorIdKeyName, d.Id);
                        }
                    }
                    // Otherwise save the current window's monitor
                    else
                    {
                        // Otherwise the monitor currently hosting the shell window is stored. When
                        // there is no window or host screen, the old value is left unchanged.
                        var shellView = ShellView;
                        if (shellView != null)
                        {
                            Screen currentScreen = shellView.CurrentHostScreen;
                            if (currentScreen != null)
                            {
                                key.SetValue(StartMonitorIdKeyName, currentScreen.Id);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Performs a best-effort cleanup of PID-suffixed cache directories.
        /// Removes browser cache (ReactivBrowserCache_pid-*) and Chromium/CEF user data
        /// (ChromiumUserData/pid-* and CEF/pid-*) folders that do not belong to the
        /// current process. This reclaims disk space from processes
        /// that crashed or closed gracefully.
        /// </summary>
        private static void CleanupOrphanedPidCaches()
        {
            try
            {
                // Poll AppData path — Bootstrapper.InitializeAsync populates it asynchronously.
                // Wait up to 5s so cleanup actually runs on slow hosts instead of silently skipping.
                for (int i = 0; string.IsNullOrEmpty(AppInfo.Instance.ApplicationDataPath) && i < 10; i++)
                    Thread.Sleep(500);
                // Up to ten 500 ms waits, about five seconds, are made for the data path; if it is
                // still empty, nothing is cleaned.
                if (string.IsNullOrEmpty(AppInfo.Instance.ApplicationDataPath))
                    return;
                var appDataPath = AppInfo.Instance.ApplicationDataPath;
                // This process's own folders are kept by comparing their names with
                // pid-{currentPid}.
                var currentPid = Process.GetCurrentProcess().Id;

                try
                {
                    var browserPattern = "ReactivBrowserCache_pid-*";
                    foreach (var directory in Directory.GetDirectories(appDataPath, browserPattern))
                    {
                        var dirName = Path.GetFileName(directory);
                        // Browser caches end in pid-<id>: with a current pid of 412,
                        // "ReactivBrowserCache_pid-412" is skipped and
                        // "ReactivBrowserCache_pid-77" is deleted. Each failed delete is ignored,
                        // so one locked folder does not stop the rest.
                        if (dirName.EndsWith($"pid-{currentPid}"))
                            continue;
                        try { Directory.Delete(directory, true); } catch { }
                    }
                }
                catch { }

                // Under each root, folders named exactly pid-<id> other than this process's are
                // deleted.
                var cacheRoots = new[] { "ChromiumUserData", "CEF" };
                foreach (var root in cacheRoots)
                {
                    try
                    {
                        var rootPath = Path.Combine(appDataPath, root);
                        // A missing root skips to the next one.
                        if (!Directory.Exists(rootPath))
                            continue;

                        var pidPattern = "pid-*";
                        foreach (var directory in Directory.GetDirectories(rootPath, pidPattern))
                        {
                            var dirName = Path.GetFileName(directory);
                            if (dirName.Equals($"pid-{currentPid}"))
                                continue;
                            try { Directory.Delete(directory, true); } catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
