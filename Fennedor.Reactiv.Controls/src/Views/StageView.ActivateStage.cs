/*
 * Sets up the stage view each time its workspace is activated. It hooks a Ctrl+plus layout
 * shortcut, shows a busy indicator, and subscribes to background, branding, focus, stage data
 * path, message bus and presentation changes. It starts the inactivity timers, and on wall builds
 * with TUIO or automation enabled it starts the TUIO router and the automation bridge.
 * Subscriptions go into the passed CompositeDisposable, and a final Disposable.Create adds the
 * teardown that unhooks events, shuts down TUIO and automation, and releases timers, so disposing
 * that collection undoes the activation.
 */
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Controls.Interfaces;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.ViewModels;
using Action = System.Action;
using TuioNet.Common;
using TuioNet.Demo;
using MilaFen.Core.Services;
using MediaLookupService = TuioNet.Demo.MediaLookupService;

namespace Fennedor.Reactiv.Views {
    public partial class StageView : UserControl, IWorkArea, IViewFor<StageViewModel>, IActivatableView, IDisposable {

        #region Methods

        /// <summary>
        /// Because the method is async void, callers cannot await it. Everything after the first
        /// await resumes later, so the teardown is added to waDisposables only once the awaited
        /// TUIO steps and the 250 ms delay have finished.
        /// </summary>
        private async void ActivateStage(CompositeDisposable waDisposables) {
            Grid root = Locator.Current.GetService<IShellContentView>().LayoutRoot;
            KeyEventHandler handler = null;
            // The shortcut is hooked only in the ReactivFE app. The delegate is kept in a local so
            // the teardown can remove this same instance.
            if (AppInfo.Instance.CurrentApp == AppID.ReactivFE) {
                handler = (s, e) => {
                    // The check uses exact equality on the modifiers, so Ctrl+Shift+plus or
                    // Ctrl+Alt+plus does not select the next layout.
                    if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.OemPlus) {
                        var ls = Locator.Current.GetService<Fennedor.Reactiv.Controls.LayoutService>();
                        ls.SelectNextRecentLayout();
                    }
                };
                // PreviewKeyDown tunnels from the layout root down, so the shortcut is seen before
                // focused child controls can handle the key.
                root.PreviewKeyDown += handler;
            }

            var shellContentVM = Locator.Current.GetService<IShellContentViewModel>();
            _shellContentViewModel = shellContentVM;
            shellContentVM.QueueIsBusy(_stageBusyToken, "Entering workspace...", 0.5);
            // This is a hard timeout. After TuioSpinnerHardTimeoutMs the busy token is dequeued on
            // the dispatcher even if the awaited steps below never finish. Errors from posting to
            // the dispatcher are swallowed.
            Task.Delay(TuioSpinnerHardTimeoutMs).ContinueWith(t => {
                try {
                    Dispatcher.BeginInvoke(new Action(() => shellContentVM.DeQueueIsBusy(_stageBusyToken)));
                }
                catch {
                }
            });

            var backgroundSettings = Locator.Current.GetService<StageBackgroundSettingsViewModel>();

            // When ViewModel is null, no background subscription is made. Results are marshalled
            // to the UI thread because SetupBackground works on visuals.
            ViewModel?.WhenAnyValue(x => x.Background.Background)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(SetupBackground)
                .DisposeWith(waDisposables);

            // This subscription has no ObserveOn, so SetupTuioDevice runs on whichever thread
            // raises the update request.
            backgroundSettings.RequestStageBGUpdate
                .Subscribe(SetupTuioDevice)
                .DisposeWith(waDisposables);

            // A change to any of the five branding properties calls SetupBrandIcon with the
            // current values of all five.
            ViewModel?.WhenAnyValue(
                    x => x.Background.Background.BrandingImagePath,
                    x => x.Background.Background.BrandingImageX,
                    x => x.Background.Background.BrandingImageY,
                    x => x.Background.Background.BrandingImageWidth,
                    x => x.Background.Background.BrandingImageHeight)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(SetupBrandIcon)
                .DisposeWith(waDisposables);

            shellContentVM.UpdateActivityStatusOnLibraryMediaItems();

            // Timers are created and have their Tick handlers attached only when missing. Reusing
            // an existing timer avoids attaching a second handler on a repeated activation.
            if (inactivityTimer == null) {
                inactivityTimer = new DispatcherTimer();
                inactivityTimer.Interval = TimeSpan.FromMilliseconds(INACTIVTYELAPSED);
                inactivityTimer.Tick += InactivityTimerElapsed;
            }
            if (mouseInactivityTimer == null) {
                mouseInactivityTimer = new DispatcherTimer();
                mouseInactivityTimer.Interval = TimeSpan.FromMilliseconds(MOUSEINACTIVTYELAPSED);
                mouseInactivityTimer.Tick += MouseInactivityTimerElapsed;
            }
            ResetInactivityControls();

            var annotationParent = ViewModel?.AnnotationViewModel?.Parent;
            if (annotationParent != null) {
                annotationParent.DisableControls = false;
            }

            // The main window is stored so the teardown unsubscribes from the same window it
            // subscribed to.
            applicationWindow = Application.Current.MainWindow;
            applicationWindow.LostKeyboardFocus += OnLostFocus;
            mouseInactivityTimer.Start();
            BackgroundView.Focus();
            isPointerDown = false;

            BackgroundView.WhenAnyValue(x => x.IsKeyboardFocusWithin)
                .Subscribe(SetupContentView)
                .DisposeWith(waDisposables);

            this.WhenAnyValue(x => x.ViewModel.FocusBackgroundOnLoad)
                .Where(x => x)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(SetupFocusBackgroundOnLoad)
                .DisposeWith(waDisposables);

            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            // TUIO and automation setup runs only on wall builds, and only when at least one of
            // the two features is enabled in the player settings.
            if (AppInfo.Instance.IsWallSku && playerSettings != null &&
                (playerSettings.AllowTuioRecieveMessages || playerSettings.EnableAutomationServer)) {
                var shellVM = Locator.Current.GetService<IShellContentViewModel>();
                string workspaceRoot = GetTuioWorkspaceRoot();
                // If the workspace root is, for example, D:\ws, the meta folder is that root
                // combined with StageDataFolderName. A blank root falls back to asking the stage
                // view model for its folder asynchronously.
                string stageMetaFolder = !string.IsNullOrWhiteSpace(workspaceRoot)
                    ? Path.Combine(workspaceRoot, ReactivSuite.StageDataFolderName)
                    : await shellVM.StageViewModel.GetStageDataFolderAsync();

                _tuioStageMetaFolder = stageMetaFolder;
                _tuioWorkspaceRoot = workspaceRoot;
                // The layouts folder stays null when no meta folder could be resolved.
                _tuioStageLayoutsFolder = string.IsNullOrEmpty(stageMetaFolder) ? null : Path.Combine(stageMetaFolder, "stageLayouts");

                try {
                    if (playerSettings.AllowTuioRecieveMessages) {
                        string serverIp = playerSettings?.TuioServerIp;
                        if (string.IsNullOrWhiteSpace(serverIp)) {
                            serverIp = "127.0.0.1";
                        }
                        var connectionType = playerSettings.TuioUseUdp ? TuioConnectionType.UDP : TuioConnectionType.Websocket;

                        // These events are static, so removing the handlers before adding them
                        // keeps a repeated activation from registering them twice.
                        MediaLookupService.TuioConfigReloaded -= OnTuioConfigReloaded;
                        MediaLookupService.TuioConfigParseFailed -= OnTuioConfigParseFailed;
                        MediaLookupService.TuioConfigReloaded += OnTuioConfigReloaded;
                        MediaLookupService.TuioConfigParseFailed += OnTuioConfigParseFailed;

                        // The router uses TUIO 1.1 on fixed port 3333, over UDP or WebSocket as
                        // configured.
                        TuioEventRouter.Initialize(stageMetaFolder, workspaceRoot, TuioVersion.Tuio11, connectionType, serverIp, 3333);
                        TuioEventRouter.ObjectAdded += TuioEventRouter_ObjectAdded;
                        TuioEventRouter.ObjectUpdated += TuioEventRouter_ObjectUpdated;
                        TuioEventRouter.ObjectRemoved += TuioEventRouter_ObjectRemoved;
                        ShowTuioDebugMessage(string.Format("TUIO init {0} {1}:3333", connectionType, serverIp));
                    }

                    if (playerSettings.EnableAutomationServer) {
                        InitializeAutomationBridge(stageMetaFolder);
                        await RefreshActiveAutomationForNewConfigAsync("Initial automation activation -> refreshed");
                    }

                    // The pucks are refreshed even when only the automation server is enabled.
                    await RefreshActiveTuioPucksForNewConfigAsync("Initial TUIO activation");
                }
                catch (Exception ex) {
                    ShowTuioDebugMessage("TUIO/Automation init error: " + ex.Message);
                }
            }

            // The comparison ignores case, so a path change from C:\Data to c:\data does not
            // trigger a second reload.
            Locator.Current.GetService<IShellContentViewModel>()?.StageViewModel?
                .WhenAnyValue(x => x.StageDataPath)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .DistinctUntilChanged(StringComparer.OrdinalIgnoreCase)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(WaViewModel_WhenAnyValue_StageDataPath)
                .DisposeWith(waDisposables);

            MessageBus.Current.Listen<WorkspaceLoadCompletedEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnSubscribeWorkspaceLoadCompletedEvent)
                .DisposeWith(waDisposables);

            MessageBus.Current.Listen<RemoveMediaItemEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnSubscribeRemoveMediaItem)
                .DisposeWith(waDisposables);

            AppInfo.Instance
                .WhenAnyValue(x => x.CurrentPresentation)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnSubscribePresentationModel)
                .DisposeWith(waDisposables);

            IDisposable pitchKeysDisp = PitchSendKeysToDocumentHandler();

            // The busy indicator stays up for a short settling delay before being dequeued.
            await Task.Delay(250);
            shellContentVM.DeQueueIsBusy(_stageBusyToken);

            // The router's events are unhooked and tracked pucks cleared before the router shuts
            // down, so no puck callbacks arrive while it stops.
            Disposable.Create(() => {
                TuioEventRouter.ObjectAdded -= TuioEventRouter_ObjectAdded;
                TuioEventRouter.ObjectUpdated -= TuioEventRouter_ObjectUpdated;
                TuioEventRouter.ObjectRemoved -= TuioEventRouter_ObjectRemoved;
                MediaLookupService.TuioConfigReloaded -= OnTuioConfigReloaded;
                MediaLookupService.TuioConfigParseFailed -= OnTuioConfigParseFailed;
                ClearTrackedPucks();
                TuioEventRouter.Shutdown();
                ShutdownAutomationBridge();
                try {
                    // Any failure while clearing the cache is swallowed so the remaining teardown
                    // steps still run.
                    MediaEventService.ClearActiveCacheSilently();
                }
                catch {
                }
                ResetTuioSpinner();
                _shellContentViewModel = null;
                if (handler != null) {
                    root.PreviewKeyDown -= handler;
                }
                pitchKeysDisp.Dispose();
                shellContentVM.DeQueueIsBusy(_stageBusyToken);
                // The mouse timer is dropped, so the next activation creates it again and attaches
                // a fresh handler.
                if (mouseInactivityTimer != null) {
                    mouseInactivityTimer.Tick -= MouseInactivityTimerElapsed;
                    mouseInactivityTimer = null;
                }
                // The inactivity timer is only stopped and keeps its Tick handler, so the next
                // activation reuses it.
                inactivityTimer.Stop();
                applicationWindow.LostKeyboardFocus -= OnLostFocus;
                if (doubleTapCheckTimer != null) {
                    doubleTapCheckTimer.Stop();
                }
                ItemCanvas = null;
            }).DisposeWith(waDisposables);
        }
        #endregion

    }
}
