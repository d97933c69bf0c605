/*
 * Runs a firmware-upgrade wizard. A Stateless state machine keeps the current step in
 * CurrentState, and each state's entry action swaps CurrentPage to the matching page view model
 * and records which of Back, Next and Exit the machine can fire. The Back, Next and Exit commands
 * are enabled only when the machine can fire their trigger and the current page allows the press;
 * running one fires that trigger. The page view models share Options and DeviceInfo, and each
 * page's CanShowPage flag both filters the visible Pages list and steers the dynamic transitions,
 * so hidden pages are skipped. On activation the options are applied and Next is fired once to
 * leave Initial; entering Exit disposes the open device, may relaunch a program, and closes the
 * dialog with DeviceInfo.ExitCode.
 */
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using ShadowSense;
using ShadowSense.Services;
using ShadowSense.Upgrade;
using Splat;
using Stateless;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Fennedor.Helpers;

namespace FWInstaller.ViewModels
{
    /// <summary>
    /// Uses the standard dispose pattern: subscriptions, commands and child pages are gathered in
    /// _disposables and released together in Dispose(true).
    /// </summary>
    public class WizardViewModel : Fennedor.Services.ReactiveObject<int>, IActivatableViewModel, IDisposable
    {
        private bool disposed = false;

        #region Members

        /// <summary>
        /// Holds every subscription, command and page created in the constructor, so one Dispose
        /// call in Dispose(true) tears them all down.
        /// </summary>
        private CompositeDisposable _disposables = new CompositeDisposable();

        /// <summary>
        /// Created with external state storage, so every transition goes through CurrentState and
        /// raises its change notification.
        /// </summary>
        private StateMachine<WizardState, WizardTrigger> stateMachine = null;
        private ReactiveList<WizardPageViewModel> _Pages = new ReactiveList<WizardPageViewModel>();
        /// <summary>
        /// Receives DeviceInfo.ExitCode when the Exit state is entered; the two shorter
        /// constructors route it to DialogHost.CloseDialogCommand.
        /// </summary>
        private Action<int> CloseDialog = null;

        #endregion Members

        #region Contructors

        /// <summary>
        /// Uses ApplySettingsRescanMode.External and closes through the MaterialDesign DialogHost.
        /// </summary>
        public WizardViewModel()
          : this(ApplySettingsRescanMode.External, () => GetApplicationVersionNumber(), exit => DialogHost.CloseDialogCommand.Execute(exit, null))
        {
        }

        public WizardViewModel(ApplySettingsRescanMode rescanMode)
            : this(rescanMode, () => GetApplicationVersionNumber(), exit => DialogHost.CloseDialogCommand.Execute(exit, null))
        {
        }

        /// <summary>
        /// closeDialog is kept and called from OnExitAsync; rescanMode only reaches
        /// SaveProfileViewModel.
        /// </summary>
        public WizardViewModel(ApplySettingsRescanMode rescanMode, Func<string> getApplicationVersionInfo, Action<int> closeDialog)
        {
            this.Activator = new ViewModelActivator();
            CloseDialog = closeDialog;

            stateMachine = new StateMachine<WizardState, WizardTrigger>(
              () => CurrentState,
              s => CurrentState = s);

            // From Initial, Next goes to the first visible page: Start, else TouchFrameSelect,
            // else FirmwareFileSelect. For example, with SkipIntro set and a matching DevicePath,
            // both flags are false and the wizard opens on FirmwareFileSelect. Back and Exit are
            // ignored, so they do nothing here and do not throw.
            stateMachine.Configure(WizardState.Initial)
                .Ignore(WizardTrigger.Back)
                .PermitDynamic(WizardTrigger.Next, () => !StartPage.CanShowPage ? (!TouchFramePage.CanShowPage ? WizardState.FirmwareFileSelect : WizardState.TouchFrameSelect) : WizardState.Start)
                .Ignore(WizardTrigger.Exit);

            // Start has no Back transition; Next skips the touch-frame page when it is hidden.
            stateMachine.Configure(WizardState.Start)
                .PermitDynamic(WizardTrigger.Next, () => TouchFramePage.CanShowPage ? WizardState.TouchFrameSelect : WizardState.FirmwareFileSelect)
                .Permit(WizardTrigger.Exit, WizardState.Exit)
                .OnEntryAsync(OnStartAsync);

            // The guard makes CanFire(Back) false when the start page is hidden, which keeps the
            // Back button disabled on this page.
            stateMachine.Configure(WizardState.TouchFrameSelect)
                .PermitIf(WizardTrigger.Back, WizardState.Start, () => StartPage.CanShowPage)
                .Permit(WizardTrigger.Next, WizardState.FirmwareFileSelect)
                .Permit(WizardTrigger.Exit, WizardState.Exit)
                .OnEntryAsync(OnTouchFrameSelectAsync);

            // Back returns to the nearest earlier visible page. When both earlier pages are
            // hidden, this page is the first one and Back is blocked.
            stateMachine.Configure(WizardState.FirmwareFileSelect)
                .PermitDynamicIf(WizardTrigger.Back, () => TouchFramePage.CanShowPage ? WizardState.TouchFrameSelect : WizardState.Start, () => TouchFramePage.CanShowPage || StartPage.CanShowPage)
                .Permit(WizardTrigger.Next, WizardState.SensorBarSelect)
                .Permit(WizardTrigger.Exit, WizardState.Exit)
                .OnEntryAsync(OnUpgradeFileSelectAsync);

            stateMachine.Configure(WizardState.SensorBarSelect)
                .Permit(WizardTrigger.Back, WizardState.FirmwareFileSelect)
                .Permit(WizardTrigger.Next, WizardState.ShowProgress)
                .Permit(WizardTrigger.Exit, WizardState.Exit)
                .OnEntryAsync(OnSensorBarSelectAsync);

            // ShowProgress has no Back or Exit transition, so both buttons stay disabled while it
            // is shown. Next goes to SelectProfile only if that page is visible, the upgrade did
            // not end in Error, and the master is not in DFU mode; a null UpgradeInfo counts as
            // not in DFU mode. In every other case Next goes to ShowResults.
            stateMachine.Configure(WizardState.ShowProgress)
                .PermitDynamic(WizardTrigger.Next, () => ((SelectProfilePage.CanShowPage && DeviceInfo.UpgradeResultType != ResultType.Error && ((DeviceInfo.UpgradeInfo?.MasterInDfuMode ?? false) == false)) ? WizardState.SelectProfile : WizardState.ShowResults))
                .OnEntryAsync(OnShowProgressAsync);

            // The save step is entered only when a profile was chosen; otherwise Next goes
            // straight to the results.
            stateMachine.Configure(WizardState.SelectProfile)
                .PermitDynamic(WizardTrigger.Next, () => DeviceInfo.DeviceProfile != null ? WizardState.SaveProfile : WizardState.ShowResults)
                .Permit(WizardTrigger.Exit, WizardState.Exit)
                .OnEntryAsync(OnSelectProfileAsync);

            stateMachine.Configure(WizardState.SaveProfile)
                .Permit(WizardTrigger.Next, WizardState.ShowResults)
                .Permit(WizardTrigger.Exit, WizardState.Exit)
                .OnEntryAsync(OnSaveProfileAsync);

            // Next is allowed only with MultipleDevices and loops back to the touch-frame page.
            // Without it, CanFire(Next) is false and only Exit remains.
            stateMachine.Configure(WizardState.ShowResults)
                .PermitIf(WizardTrigger.Next, WizardState.TouchFrameSelect, () => Options.MultipleDevices)
                .Permit(WizardTrigger.Exit, WizardState.Exit)
                .OnEntryAsync(OnShowResultsAsync);

            // All triggers are ignored here, so repeated presses neither run OnExitAsync again nor
            // throw.
            stateMachine.Configure(WizardState.Exit)
                .Ignore(WizardTrigger.Back)
                .Ignore(WizardTrigger.Next)
                .Ignore(WizardTrigger.Exit)
                .OnEntryAsync(OnExitAsync);

            
            // Options comes from the Splat locator and is not added to _disposables, so this class
            // never disposes it.
            this.Options = Locator.Current.GetService<OptionsViewModel>();
            this.DeviceInfo = new DeviceInfoViewModel().DisposeWith(_disposables);
            // Each page receives this wizard and is disposed along with _disposables.
            this.StartPage = new StartViewModel(this).DisposeWith(_disposables);
            this.TouchFramePage = new TouchFrameViewModel(this).DisposeWith(_disposables);
            this.FirmwareFilePage = new FirmwareFileViewModel(this).DisposeWith(_disposables);
            this.SensorBarPage = new SensorBarViewModel(this).DisposeWith(_disposables);
            this.ProgressPage = new ProgressViewModel(this).DisposeWith(_disposables);
            this.SelectProfilePage = new SelectProfileViewModel(this).DisposeWith(_disposables);
            this.SaveProfilePage = new SaveProfileViewModel(this, rescanMode).DisposeWith(_disposables);
            this.ResultsPage = new ResultsViewModel(this).DisposeWith(_disposables);

            // The list runs in the same order as the wizard steps.
            _Pages = new ReactiveList<WizardPageViewModel>()
            {
                StartPage,
                TouchFramePage,
                FirmwareFilePage,
                SensorBarPage,
                ProgressPage,
                SelectProfilePage,
                SaveProfilePage,
                ResultsPage
            };

            // Without change tracking, the derived list would react only to added or removed
            // items, not to a page's CanShowPage changing.
            _Pages.ChangeTrackingEnabled = true;

            // Pages contains only the pages whose CanShowPage is true, updated on the main-thread
            // scheduler.
            this.Pages = _Pages.CreateDerivedCollection(d => d, d => d.CanShowPage, scheduler: RxApp.MainThreadScheduler).DisposeWith(_disposables);


            // Apply theme
            var palette = new PaletteHelper();
            // Blue and LightBlue are used when the options leave the colours null.
            palette.ReplacePrimaryColor(Options.PrimaryColor ?? "Blue");
            palette.ReplaceAccentColor(Options.AccentColor ?? "LightBlue");
            palette.SetLightDark(Options.DarkMode);

            // Apply the user language
            if (Options.Language != null)
                LocalizationProviderHelper.Instance.SetCurrentCulture(new System.Globalization.CultureInfo(Options.Language));


            // Back is enabled only if the state machine allows Back and the current page allows
            // it. The CurrentPage.CanPressBack chain follows CurrentPage as it changes. For
            // example, on TouchFrameSelect with the start page hidden, CanFireBack is false, so
            // Back stays disabled whatever the page says.
            var backObservable = this.WhenAnyValue(x => x.CanFireBack, x => x.CurrentPage.CanPressBack, (canFire, canPress) => canFire && canPress).ObserveOn(RxApp.MainThreadScheduler);
            var nextObservable = this.WhenAnyValue(x => x.CanFireNext, x => x.CurrentPage.CanPressNext, (canFire, canPress) => canFire && canPress).ObserveOn(RxApp.MainThreadScheduler);
            var exitObservable = this.WhenAnyValue(x => x.CanFireExit, x => x.CurrentPage.CanPressExit, (canFire, canPress) => canFire && canPress).ObserveOn(RxApp.MainThreadScheduler);

            // Exposes the combined flag for binding; the initial value of false keeps the button
            // disabled until the first value arrives.
            backObservable
                .ToProperty(this, x => x.CanPressBack, out _CanPressBack, initialValue: false)
                .DisposeWith(_disposables);

            nextObservable
                .ToProperty(this, x => x.CanPressNext, out _CanPressNext, initialValue: false)
                .DisposeWith(_disposables);

            exitObservable
                .ToProperty(this, x => x.CanPressExit, out _CanPressExit, initialValue: false)
                .DisposeWith(_disposables);

            // The same observable is the command's canExecute, and ReactiveCommand also blocks
            // re-execution while the trigger task is running.
            BackButton = ReactiveCommand.CreateFromTask(async () => await FireTriggerAsync(WizardTrigger.Back), backObservable)
                .DisposeWith(_disposables);

            NextButton = ReactiveCommand.CreateFromTask(async () => await FireTriggerAsync(WizardTrigger.Next), nextObservable)
                .DisposeWith(_disposables);

            ExitButton = ReactiveCommand.CreateFromTask(async () => await FireTriggerAsync(WizardTrigger.Exit), exitObservable)
                .DisposeWith(_disposables);

            // The toggle can run only while Options.ExpertMode is true.
            var expertModeObservable = this.WhenAnyValue(x => x.Options.ExpertMode).ObserveOn(RxApp.MainThreadScheduler);
            ToggleExpertModeOptions = ReactiveCommand.Create(() =>
            {
                DeviceInfo.ShowExpertModeOptions = !DeviceInfo.ShowExpertModeOptions;
            }, expertModeObservable)
                .DisposeWith(_disposables);

            
            // Runs each time the view activates, including the initial Next below.
            this.WhenActivated(d =>
            {
                // The CanShowPage flags set here feed the Initial state's dynamic Next fired
                // below.
                UIThreadHelper.Run(() =>
                {
                    if (Options.SkipIntro)
                        StartPage.CanShowPage = false;

                    // In multiple-device mode DevicePath is cleared, so no frame is preselected
                    // and the touch-frame page is left as it is.
                    if (Options.MultipleDevices)
                        Options.DevicePath = null;

                    // Apply the specified touch frame
                    if (Options.DevicePath != null)
                    {
                        var shadowSenseService = Locator.Current.GetService<IShadowSenseService>();
                        
                        DeviceInfo.TouchFrames = new ObservableCollection<ShadowSenseDeviceInfo>(shadowSenseService.AllDevices);

                        // "auto" takes the first enumerated device; any other value must match a
                        // device path, ignoring case. No match gives null.
                        if (string.Equals(Options.DevicePath, "auto", StringComparison.OrdinalIgnoreCase))
                            DeviceInfo.CurrentTouchFrame = DeviceInfo.TouchFrames.FirstOrDefault();
                        else
                            DeviceInfo.CurrentTouchFrame = DeviceInfo.TouchFrames.FirstOrDefault(frame => string.Equals(frame.DevicePath, Options.DevicePath, StringComparison.OrdinalIgnoreCase));

                        // Chained assignment: the touch-frame page is hidden, and
                        // HasDeviceSelection cleared, only when a frame was found. For example,
                        // "auto" with no devices gives null, so the page is shown for a manual
                        // choice.
                        TouchFramePage.CanShowPage = DeviceInfo.HasDeviceSelection = DeviceInfo.CurrentTouchFrame == null;
                    }

                    // Skip profiles?
                    if (Options.SkipProfiles)
                    {
                        SelectProfilePage.CanShowPage = false;
                        SaveProfilePage.CanShowPage = false;
                    }
                });

                // Fire-and-forget: the activation callback does not await the first transition.
                stateMachine.FireAsync(WizardTrigger.Next).Forget();

                // An empty disposable is tied to activation, so deactivation has nothing to undo.
                Disposable.Create(() =>
                {
                }).DisposeWith(d);
            });
        }

        #endregion Contructors

        public ViewModelActivator Activator { get; private set; }

        #region Properties

        private WizardState firstState;
        public WizardState FirstState
        {
            get => firstState;
            private set => this.RaiseAndSetIfChanged(ref firstState, value);
        }


        private ObservableAsPropertyHelper<bool> _CanPressExit;
        /// <summary>
        /// Reads false until ToProperty has assigned the helper in the constructor.
        /// </summary>
        public bool CanPressExit => _CanPressExit?.Value ?? false;


        private ObservableAsPropertyHelper<bool> _CanPressBack;
        public bool CanPressBack => _CanPressBack?.Value ?? false;


        private ObservableAsPropertyHelper<bool> _CanPressNext;
        public bool CanPressNext => _CanPressNext?.Value ?? false;


        private bool canFireExit;
        /// <summary>
        /// The three CanFire flags are set only in SelectPage, from the state machine, and are
        /// combined with the page's own CanPress flags.
        /// </summary>
        private bool CanFireExit
        {
            get => canFireExit;
            set => this.RaiseAndSetIfChanged(ref canFireExit, value);
        }


        private bool canFireBack;
        private bool CanFireBack
        {
            get => canFireBack;
            set => this.RaiseAndSetIfChanged(ref canFireBack, value);
        }


        private bool canFireNext;
        private bool CanFireNext
        {
            get => canFireNext;
            set => this.RaiseAndSetIfChanged(ref canFireNext, value);
        }


        private OptionsViewModel options;
        public OptionsViewModel Options
        {
            get => options;
            private set => this.RaiseAndSetIfChanged(ref options, value);
        }


        private DeviceInfoViewModel deviceInfo;
        public DeviceInfoViewModel DeviceInfo
        {
            get => deviceInfo;
            private set => this.RaiseAndSetIfChanged(ref deviceInfo, value);
        }


        private StartViewModel startPage;
        public StartViewModel StartPage
        {
            get => startPage;
            private set => this.RaiseAndSetIfChanged(ref startPage, value);
        }


        private TouchFrameViewModel touchFramePage;
        public TouchFrameViewModel TouchFramePage
        {
            get => touchFramePage;
            private set => this.RaiseAndSetIfChanged(ref touchFramePage, value);
        }


        private FirmwareFileViewModel firmwareFilePage;
        public FirmwareFileViewModel FirmwareFilePage
        {
            get => firmwareFilePage;
            private set => this.RaiseAndSetIfChanged(ref firmwareFilePage, value);
        }


        private SensorBarViewModel sensorBarPage;
        public SensorBarViewModel SensorBarPage
        {
            get => sensorBarPage;
            private set => this.RaiseAndSetIfChanged(ref sensorBarPage, value);
        }


        private ProgressViewModel progressPage;
        public ProgressViewModel ProgressPage
        {
            get => progressPage;
            private set => this.RaiseAndSetIfChanged(ref progressPage, value);
        }


        private SelectProfileViewModel selectProfilePage;
        public SelectProfileViewModel SelectProfilePage
        {
            get => selectProfilePage;
            private set => this.RaiseAndSetIfChanged(ref selectProfilePage, value);
        }


        private SaveProfileViewModel saveProfilePage;
        public SaveProfileViewModel SaveProfilePage
        {
            get => saveProfilePage;
            private set => this.RaiseAndSetIfChanged(ref saveProfilePage, value);
        }


        private ResultsViewModel resultsPage;
        public ResultsViewModel ResultsPage
        {
            get => resultsPage;
            private set => this.RaiseAndSetIfChanged(ref resultsPage, value);
        }

        public IReactiveDerivedList<WizardPageViewModel> Pages { get; private set; }


        private WizardState currentState;
        /// <summary>
        /// Written only through the state machine's state accessor, since the setter is private.
        /// </summary>
        public WizardState CurrentState
        {
            get => currentState;
            private set => this.RaiseAndSetIfChanged(ref currentState, value);
        }


        private WizardPageViewModel currentPage;
        /// <summary>
        /// SelectPage sets this on each state entry, and the CanPress observables follow it.
        /// </summary>
        public WizardPageViewModel CurrentPage
        {
            get => currentPage;
            set => this.RaiseAndSetIfChanged(ref currentPage, value);
        }

        public ReactiveCommand<Unit, Unit> BackButton { get; private set; }

        public ReactiveCommand<Unit, Unit> NextButton { get; private set; }

        public ReactiveCommand<Unit, Unit> ExitButton { get; private set; }

        public ReactiveCommand<Unit, Unit> ToggleExpertModeOptions { get; private set; }
        #endregion Properties

        #region Methods

        /// <summary>
        /// Returns the entry assembly's ProductVersion, or an empty string when there is no entry
        /// assembly or no version info.
        /// </summary>
        private static string GetApplicationVersionNumber()
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly != null)
            {
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(entryAssembly.Location);

                if (versionInfo != null)
                {
                    return versionInfo.ProductVersion.ToString();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Public entry point for driving the wizard. Stateless throws for a trigger that is
        /// neither permitted nor ignored in the current state, and the buttons avoid this by gating
        /// on CanFire.
        /// </summary>
        public Task FireTriggerAsync(WizardTrigger trigger) => stateMachine.FireAsync(trigger);

        /// <summary>
        /// Entry actions run after the new state is set, so CanFire here sees the new state's
        /// guards. The flags are evaluated only at this moment; later CanShowPage changes do not
        /// refresh them until the next page change.
        /// </summary>
        private Task SelectPage(WizardPageViewModel page)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                CanFireBack = stateMachine.CanFire(WizardTrigger.Back);
                CanFireNext = stateMachine.CanFire(WizardTrigger.Next);
                CanFireExit = stateMachine.CanFire(WizardTrigger.Exit);
                CurrentPage = page;
            });
        }

        private Task OnStartAsync() => SelectPage(StartPage);

        private Task OnTouchFrameSelectAsync() => SelectPage(TouchFramePage);

        private Task OnUpgradeFileSelectAsync() => SelectPage(FirmwareFilePage);

        private Task OnSensorBarSelectAsync() => SelectPage(SensorBarPage);

        private Task OnShowProgressAsync() => SelectPage(ProgressPage);

        private Task OnSelectProfileAsync() => SelectPage(SelectProfilePage);

        private Task OnSaveProfileAsync() => SelectPage(SaveProfilePage);

        private Task OnShowResultsAsync() => SelectPage(ResultsPage);

        /// <summary>
        /// The device is closed, an optional relaunch happens, and then the dialog is closed, all
        /// on the UI thread.
        /// </summary>
        private Task OnExitAsync()
        {
            return UIThreadHelper.RunAsync(() =>
            {
                // Close the device
                if (DeviceInfo.CurrentDevice != null)
                {
                    // CurrentDevice is cleared before Dispose, so DeviceInfo never exposes a
                    // disposed device. The forced collection and wait let pending finalizers run
                    // before any relaunch.
                    var device = DeviceInfo.CurrentDevice;
                    DeviceInfo.CurrentDevice = null;
                    device.Dispose();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }

                // Relaunch?
                var relaunchPath = Options.RelaunchPath;
                // Relaunches only when the path is non-blank and the file exists. UseShellExecute
                // lets the shell open the path, so a non-executable file opens with its associated
                // program.
                if (!string.IsNullOrWhiteSpace(relaunchPath) && File.Exists(relaunchPath))
                {
                    var process = new Process() { StartInfo = new ProcessStartInfo(relaunchPath) { UseShellExecute = true } };
                    process.Start();
                }

                // The exit code left in DeviceInfo is passed to the dialog closer.
                CloseDialog(DeviceInfo.ExitCode);
            });
        }

        #endregion Methods

        #region IDisposable Support

        /// <summary>
        /// The disposed flag turns repeat calls into no-ops. With disposing false, as from the
        /// finalizer, no managed objects are touched.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Dispose of managed resources.
                    _disposables.Dispose();

                    // _disposables has already disposed the pages and commands, so these
                    // assignments only drop the references.
                    Activator = null;

                    // The list is emptied before it is released. The page objects it held were
                    // already disposed through _disposables.
                    _Pages.Clear();
                    _Pages = null;

                    Pages = null;
                    Options = null;
                    DeviceInfo = null;

                    StartPage = null;
                    TouchFramePage = null;
                    FirmwareFilePage = null;
                    SensorBarPage = null;
                    ProgressPage = null;
                    SelectProfilePage = null;
                    SaveProfilePage = null;
                    ResultsPage = null;

                    BackButton = null;
                    NextButton = null;
                    ExitButton = null;
                }

                disposed = true;
            }
        }

        /// <summary>
        /// The finalizer calls Dispose(false), which only sets the disposed flag.
        /// </summary>
        ~WizardViewModel()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // Finalization is suppressed because Dispose(true) has already done all the cleanup.
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable Support
    }
}
