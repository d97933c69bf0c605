/*
 * Code-behind for the shell window: it wires a view model to the window and keeps the UI in step
 * with it. At construction it subscribes to view-model properties and message-bus events that
 * drive the reminder flyout, the remote-connect popup, the floating keyboard, the camera debug
 * list and the dialog backdrop. Those subscriptions go into one CompositeDisposable, which Dispose
 * releases. On load it applies scaling, derives cache resolution and a UI scale factor from screen
 * size and DPI, builds colour-themed cursors, starts screen mirroring, checks the tray helper, and
 * hides the busy overlay once the dispatcher is idle. Monitor moves, DPI changes and
 * display-setting changes all rerun one rescale sequence. Other members place the window and cast
 * windows on chosen screens, toggle full screen, position and bound the floating keyboard, let the
 * dialog host be dragged, and put closing behind a confirmation prompt.
 */
using DevExpress.Xpf.Spreadsheet;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using ReactiveUI;
using SimpleImpersonation;
using Splat;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Fennedor.Controls;
using Fennedor.Core;
using Fennedor.Events;
using Fennedor.Helpers;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Controls.Services;
using Fennedor.Reactiv.Controls.Views;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Infrastructure;
using Fennedor.Reactiv.Interfaces;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Reactiv.ViewModels.Huddle;
using Fennedor.Services;
using Fennedor.Services.WindowsServices;
using Fennedor.Views;
using WPFLocalizeExtension.Engine;
using Cursors = System.Windows.Input.Cursors;
using Point = System.Windows.Point;
using Screen = Fennedor.Helpers.Screen;
using Size = System.Windows.Size;

namespace Fennedor.Reactiv.Views
{

    /// <summary>
    /// Interaction logic for Shell2View.xaml
    /// </summary>
    public partial class Shell2View : Window, IViewFor<Shell2ViewModel>, ISnapshotable, IAppWindow, IEnableLogger, IDisposable
    {
        private const double WINDOW_SCALER = 0.64;
        /// <summary>
        /// Backing dependency property for ViewModel. It is registered with a null default, so
        /// ViewModel reads null until the constructor that takes a view model assigns it.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(
                "ViewModel",
                typeof(Shell2ViewModel),
                typeof(Shell2View),
                new PropertyMetadata(null));

        /// <summary>
        /// Collects the long-lived subscriptions made in the constructor and the load handler.
        /// Dispose releases them all at once and then drops the reference.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Settings instance resolved once from the Splat locator when the window object is
        /// created. Resolution setup, keyboard sizing and dialog drag persistence all read or write
        /// it.
        /// </summary>
        private readonly PlayerSettings Settings = Splat.Locator.Current.GetService<PlayerSettings>();

        /// <summary>
        /// Shutdown service used two ways: to check whether a shutdown is already under way (in the
        /// start-up tray check and in OnClosing), and to request exit or shutdown.
        /// </summary>
        private readonly Fennedor.Reactiv.Services.IApplicationShutdownService appShutdownService = Splat.Locator.Current.GetService<Fennedor.Reactiv.Services.IApplicationShutdownService>();

        /// <summary>
        /// Handle of a marquee animation. It is disposed and cleared when ShowKeyboardInfo turns
        /// false, and Dispose releases it as well.
        /// </summary>
        private IDisposable remoteKeyboardInfoButtonMarqueeAnimDisposable;

        /// <summary>
        /// Remote-connect dialog view model taken from the locator. It stays null when the locator
        /// has none, and the show and hide helpers then skip it.
        /// </summary>
        private RemoteConnectDialogViewModel remoteConnectDialogViewModel;

        private Control previousTextBoxBaseWithFocus;

        /// <summary>
        /// Set while the exit confirmation prompt is open, so further close requests in that time
        /// do not open a second prompt. It is reset when the user cancels.
        /// </summary>
        private bool closingCalled;

        /// <summary>
        /// True between a mouse-down on the dialog host and the next mouse-up. The move handler
        /// only shifts the dialog while it is set.
        /// </summary>
        private bool dialogMouseDown;

        /// <summary>
        /// Window-relative pointer position from the previous drag step, so each move applies only
        /// the increment since the last event.
        /// </summary>
        private Point lastDialogTouchPosition;

        /// <summary>
        /// Working copy of the dialog host margin during a drag. Thickness is a struct, so edits
        /// here reach the host only when the copy is assigned back.
        /// </summary>
        private Thickness dialogMargin;

        /// <summary>
        /// Untyped view model used by ReactiveUI through IViewFor. The cast throws if anything
        /// other than a Shell2ViewModel is assigned.
        /// </summary>
        object IViewFor.ViewModel { get { return ViewModel; } set { ViewModel = (Shell2ViewModel)value; } }

        /// <summary>
        /// Cache of default cursors keyed by the brush's string form, so each theme colour is
        /// rendered into a cursor only once. The sibling dictionaries below do the same for the
        /// other cursor kinds.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor> ThemedDefaultCursors = new System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor>();
 
        public System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor> ThemedCrossArrowsCursors = new System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor>();
        
        public System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor> ThemedHandCursors = new System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor>();

        public System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor> ThemedPenCursors = new System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor>();

        public System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor> ThemedEraserCursors = new System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor>();

        public System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor> ThemedLaserPointerCursors = new System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor>();

        public System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor> ThemedMarkerCursors = new System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor>();

        public System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor> ThemedLassoCursors = new System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor>();

        /// <summary>
        /// Eight caches, one per 45 degree rotation of the corner-resize arrow. They are indexed
        /// like AppInfo.Instance.ResizeRotatedCursors: index 0 is 0 degrees and index 7 is 315
        /// degrees.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor>[] ThemedResizeRotatedCursors = {
            new System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor>(),
            new System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor>(),
            new System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor>(),
            new System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor>(),
            new System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor>(),
            new System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor>(),
            new System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor>(),
            new System.Collections.Generic.Dictionary<string, System.Windows.Input.Cursor>(),
        };

        /// <summary>
        /// Serialises screen scaling updates when the window changes location
        /// </summary>
        private SemaphoreSlim updateScreenScalingLock = new SemaphoreSlim(1);

        /// <summary>
        /// Parameterless constructor for the designer. It skips InitializeComponent and all wiring,
        /// so a window built this way has no view model and no subscriptions.
        /// </summary>
        [Obsolete("For Designer Only")]
        public Shell2View()
        {
        }

        /// <summary>
        /// Builds the visual tree, hooks the scale and DPI events, assigns the view model as both
        /// DataContext and ViewModel, then wires every view-model and message-bus subscription.
        /// viewModel must not be null, because several subscriptions below dereference it directly.
        /// </summary>
        public Shell2View(Shell2ViewModel viewModel)
        {
            InitializeComponent();
            // Changes to monitor resolution or layout rerun the same rescale sequence that DPI
            // changes use.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
            DpiChanged += Shell2View_DpiChanged;

            // Assigned before any subscription below, since those read ViewModel and its child
            // view models.
            DataContext = ViewModel = viewModel;

            // Any exception while wiring the remote-connect dialog or its show/hide listener is
            // swallowed, so the rest of the constructor still runs without that feature.
            try
            {
                // Listen for its visibility changes and update its content
                remoteConnectDialogViewModel = Splat.Locator.Current.GetService<RemoteConnectDialogViewModel>();
                if (this.RemoteConnectDialog != null && remoteConnectDialogViewModel != null)
                {
                    this.RemoteConnectDialog.ViewModel = remoteConnectDialogViewModel;

                    // Mirrors the view model's IsVisible onto the popup container on the UI
                    // thread, so hiding from the view-model side also collapses the container.
                    remoteConnectDialogViewModel.WhenAnyValue(x => x.IsVisible).ObserveOn(RxApp.MainThreadScheduler).Subscribe((visible) =>
                    {
                        if (RemoteConnectPopupContainer != null)
                            RemoteConnectPopupContainer.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                    }).DisposeWith(disposables);
                }

                // Handle Show/Hide
                MessageBus.Current.Listen<ShowRemoteConnectPopupEvent>().ObserveOn(RxApp.MainThreadScheduler).Subscribe((evt) =>
                {
                    // Show and hide requests arrive over the message bus from anywhere in the app.
                    // They are marshalled to the UI thread before they touch the dialog.
                    if (evt.Show)
                        this.ShowRemoteConnectDialog();
                    else
                        this.HideRemoteConnectDialog();
                }).DisposeWith(disposables);
            }
            catch { }


            // Initialise on screen keyboard
            OnScreenKeyboardService keyboardService = Splat.Locator.Current.GetService<OnScreenKeyboardService>();
            // Registers this window and its FloatingKeyboard with the on-screen keyboard service.
            keyboardService.SetOwnerAndKeyboardView(this, true, FloatingKeyboard, previousTextBoxBaseWithFocus);

            // Moving the window onto another monitor triggers the serialised rescale in
            // Shell2View_LocationChanged.
            LocationChanged += Shell2View_LocationChanged;

            var wm = Splat.Locator.Current.GetService<Fennedor.Reactiv.IWindowManager>() as Fennedor.Reactiv.AppWindowManager;
            // Applies the stage accent colour at start-up. The cursor set built on load listens
            // for UI colour changes from the same window manager service.
            wm.ChangeAccent(ShellContentViewModel.STAGE_UI_COLOR);


            // Key-up of F11 toggles full screen through the view-model command. Each key event is
            // mapped to Unit before the command is invoked.
            this.Events().KeyUp
                .Where(y => y.Key == System.Windows.Input.Key.F11)
                .Select(_ => Unit.Default)
                .InvokeCommand(ViewModel?.ToggleFullScreen);

            // Reminder flyout: when Show becomes true it fades in over 250 ms. When Show becomes
            // false it fades out over 500 ms and is collapsed in the completion callback.
            ViewModel.WhenAnyValue(x => x.ReminderViewModel.Show).ObserveOn(RxApp.MainThreadScheduler).Subscribe(x =>
            {
                if (x)
                {
                    // Releases any opacity animation still attached before forcing opacity to 0,
                    // so the fade-in starts from fully transparent.
                    UIAnimationHelper.ReleaseOpacityAnimator(NotificationFlyout);

                    NotificationFlyout.Opacity = 0;
                    NotificationFlyout.Visibility = Visibility.Visible;
                    UIAnimationHelper.OpacityToAnimator(NotificationFlyout, 1, 1000 / 4, () => {

                    });
                }
                else
                {
                    // Kept visible during the fade-out so the fade can be seen. Only the
                    // completion callback collapses it.
                    NotificationFlyout.Visibility = Visibility.Visible;
                    UIAnimationHelper.OpacityToAnimator(NotificationFlyout, 0, 1000 / 2, () =>
                    {
                        NotificationFlyout.Visibility = Visibility.Collapsed;
                    });
                }
            }).DisposeWith(disposables);


            // Only the false transition has an effect: the marquee animation handle is disposed
            // and cleared.
            ViewModel.WhenAnyValue(x => x.ShowKeyboardInfo).ObserveOn(RxApp.MainThreadScheduler).Subscribe(x =>
            {
                // remote keyboard waiting
                if (!x)
                {
                    remoteKeyboardInfoButtonMarqueeAnimDisposable?.Dispose();
                    remoteKeyboardInfoButtonMarqueeAnimDisposable = null;
                }
            }).DisposeWith(disposables);

            ViewModel.FloatingKeyboardViewModel.WhenAnyValue(x => x.ShowRemoteKeyboardInfo).Subscribe(x =>
            {
            }).DisposeWith(disposables);

            // DistinctUntilChanged drops repeated values. ShowAndCentreKeyboard sets
            // ShowPopOutKeyboard to true again, but that is no change, so it does not re-enter
            // this handler.
            ViewModel.FloatingKeyboardViewModel.WhenAnyValue(x => x.ShowPopOutKeyboard).DistinctUntilChanged().ObserveOn(RxApp.MainThreadScheduler).Subscribe(show =>
            {
                if (!show)
                {
                    return;
                }

                // Placement happens only for the on-screen keyboard tab, and only when the remote
                // keyboard info is not showing. A null view model or keyboard view model counts as
                // false.
                bool showTabKeyboard = ViewModel?.FloatingKeyboardViewModel?.ShowOnScreenKeyboardTab == true;
                bool showRemoteKeyboard = ViewModel?.FloatingKeyboardViewModel?.ShowRemoteKeyboardInfo == true;

                if (showTabKeyboard && !showRemoteKeyboard)
                {
                    this.ShowAndCentreKeyboard();
                }
            }).DisposeWith(disposables);

            // Show camera render statistics in the debug list.
            {
                // Per-camera display lines keyed by camera Id. The subscription below captures
                // this dictionary and touches it only on the UI thread, after ObserveOn.
                Dictionary<string, string> camInfos = new Dictionary<string, string>();

                MessageBus.Current.Listen<DebugCameraRenderInfoEvent>().ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe((DebugCameraRenderInfoEvent x) =>
                    {
                        // Two-digit rates get a leading zero so they line up with three-digit
                        // ones: 45 becomes 045, while 7 and 120 stay as they are.
                        string fps = x.FPS.ToString();
                        if (fps.Length == 2)
                        {
                            fps = "0" + fps;
                        }
                        string line;

                        // Both branches store the same text, so the net effect is
                        // insert-or-replace: one line per camera Id, refreshed on every event.
                        if (camInfos.TryGetValue(x.Id, out line))
                        {
                            line = $"{x.Name}\t\t| FPS: {fps} | Drop Frame Count: {x.DropframeCount}";
                            camInfos[x.Id] = line;
                        }
                        else
                        {
                            camInfos.Add(x.Id, $"{x.Name}\t\t| FPS: {fps} | Drop Frame Count: {x.DropframeCount}");
                        }

                        // A fresh array is assigned on every event, so the list control gets a new
                        // items source and shows the updated lines.
                        this.CameraList.ItemsSource = camInfos.Values.ToArray();


                    });
            }

            // Shows the transparent backdrop while a window dialog reports itself open and
            // collapses it on close. DialogHost_DialogOpened and DialogHost_DialogClosing toggle
            // the same backdrop.
            MessageBus.Current.Listen<WindowDialogOpenStateEvent>().ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe((WindowDialogOpenStateEvent open) =>
                {
                    if (open.IsOpen)
                    {
                        //dismissable transparent layer Added
                        DialogPopupBG.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        //dismissable transparent layer. Removed.
                        DialogPopupBG.Visibility = Visibility.Collapsed;
                    }

                });

            // NEW ON SCREEN KEYBOARD SERVICE
            //----------------------------------------------------------------------------------------------
            OnScreenKeyboardService keyBoardService = Splat.Locator.Current.GetService<OnScreenKeyboardService>();
            // The keyboard service and the browser view model keep each other in step. The
            // service's show/hide stream sets KeyboardMode, and KeyboardMode changes show or close
            // the keyboard.
            ShellContentViewModel scvm = Splat.Locator.Current.GetService<ViewModels.ShellContentViewModel>();
            keyBoardService.ShowKeyboardObservable.ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe((bool show) =>
                {
                    scvm.BrowserViewModel.KeyboardMode = show;
                }).DisposeWith(disposables);

            // Skip(1) drops the value that WhenAnyValue emits as soon as it subscribes, so
            // building the window does not itself open or close the keyboard.
            scvm.BrowserViewModel.WhenAnyValue(wb => wb.KeyboardMode).Skip(1).Subscribe((bool BrowserToolbarKeyboard) =>
            {
                if (BrowserToolbarKeyboard)
                {
                    keyBoardService.ShowKeyboard();
                }
                else
                {
                    keyBoardService.CloseKeyboard(false);
                }

            }).DisposeWith(disposables);

            // Opening the browser help menu hides the pop-out keyboard.
            scvm.BrowserViewModel.HelpMenuOpenedObservable.Subscribe(x =>
            {
                ViewModel.FloatingKeyboardViewModel.ShowPopOutKeyboard = false;
            }).DisposeWith(disposables);

            // END OF NEW ONSCREEN KEYBOARD SERVICE
            // ---------------------------------------------------------------------------------------------

            if (AppInfo.Instance.IsIwbSku)
            {
                // When IsIwbSku is set, the motion sensor countdown can ask for the dialog
                // backdrop to be collapsed. Only a true value acts; false leaves the backdrop as
                // it is.
                var VM = Splat.Locator.Current.GetService<MotionSensorCountdownViewModel>().WhenAnyValue(x => x.TriggerCollapseDialogPopUpBG).Subscribe( triggerCollapseDialogPopUpBG =>
                {
                    if(triggerCollapseDialogPopUpBG == true)
                    {
                        DialogPopupBG.Visibility = Visibility.Collapsed;
                    }
                }).DisposeWith(disposables);
            }

            // Full screen follows ViewModel.FullScreen only while the view is activated. The inner
            // subscription is disposed on deactivation, and the activation hook itself is disposed
            // with the other subscriptions.
            this.WhenActivated(d =>
            {
                this.WhenAnyValue(x => x.ViewModel.FullScreen).Subscribe(this.FullScreen).DisposeWith(d);
            }).DisposeWith(disposables);
        }


        /// <summary>
        /// Show the Remote COnnect Dialog
        /// </summary>
        private void ShowRemoteConnectDialog()
        {
            // The callback runs when the dialog is dismissed from inside. The view model has
            // already hidden itself by then, so only the container is collapsed here.
            remoteConnectDialogViewModel?.Show(() =>
            {
                // Dismissed from the dialog:Its already hidden in the VM: to stop the thread 
                if (RemoteConnectPopupContainer != null)
                    RemoteConnectPopupContainer.Visibility = Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Hide the Remote COnnect Dialog
        /// </summary>
        private void HideRemoteConnectDialog()
        {
            // Hides the view model first, then collapses the container directly rather than
            // waiting for the IsVisible subscription.
            remoteConnectDialogViewModel?.Hide();

            // Let the Thread stop
            if (RemoteConnectPopupContainer != null)
                RemoteConnectPopupContainer.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Runs once the window handle exists, so UpdatePrimaryScreen can move and size the window.
        /// With IsIwbSku it uses the primary display chosen in display settings; otherwise it uses
        /// the start screen id or the system primary screen. A missing id falls back to 0, and
        /// UpdatePrimaryScreen changes nothing when no screen has that id.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            if (AppInfo.Instance.IsIwbSku)
            {
                var displaySettings = Splat.Locator.Current.GetService<DisplaySettingsViewModel>();
                var primaryScreenId = displaySettings?.Primary?.Display?.Id;
                UpdatePrimaryScreen(primaryScreenId ?? 0);
            }
            else
            {
                var cloneScreenId = App.GetStartScreenId() ?? Screen.PrimaryScreen?.Id;
                UpdatePrimaryScreen(cloneScreenId ?? 0);
            }
        }

        private void Shell2View_LayoutUpdated(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Per-monitor DPI change: reapplies the window scale on Root and recomputes the global
        /// scale factor from the user's UIScale. The guard returns early when Root is not
        /// available.
        /// </summary>
        private void Shell2View_DpiChanged(object sender, DpiChangedEventArgs e)
        {
            if (Root is null)
            {
                return;
            }

            Fennedor.Helpers.Screen.SetMainAppWindowsScale(Root);
            var playerSettings = Splat.Locator.Current.GetService<Fennedor.Reactiv.PlayerSettings>();
            AppInfo.Instance.GlobalScaleFactor =
                Screen.RescaleAfterWinowsDPIChange(Root, playerSettings.UIScale);
        }

        /// <summary>
        /// Same rescale sequence as the DPI handler, run when display settings change.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            if (Root is null)
            {
                return;
            }

            Fennedor.Helpers.Screen.SetMainAppWindowsScale(Root);
            var playerSettings = Splat.Locator.Current.GetService<Fennedor.Reactiv.PlayerSettings>();
            AppInfo.Instance.GlobalScaleFactor =
                Screen.RescaleAfterWinowsDPIChange(Root, playerSettings.UIScale);
        }

        /// <summary>
        /// Runs the rescale only when the screen found for Root differs from CurrentHostScreen. The
        /// semaphore lets only one rescale run at a time; a second move event waits, then repeats
        /// the sequence using the screen read after the wait.
        /// </summary>
        private async void Shell2View_LocationChanged(object sender, EventArgs e)
        {
            if (Fennedor.Helpers.Screen.FromVisual(Root) != CurrentHostScreen)
            {
                await updateScreenScalingLock.WaitAsync();
                // Updated right after the lock is taken and before the delay, so the comparison
                // above uses the new screen from then on.
                CurrentHostScreen = Fennedor.Helpers.Screen.FromVisual(Root);

                // Delay Setting MainWindowDpi to allow System Events to handle screen
                await Task.Delay(500);

                // Set Main Window Dpi to what dpi we are on
                Fennedor.Helpers.Screen.SetMainAppWindowsScale(Root);
                var playerSettings = Splat.Locator.Current.GetService<Fennedor.Reactiv.PlayerSettings>();
                AppInfo.Instance.GlobalScaleFactor =
                    Screen.RescaleAfterWinowsDPIChange(Root, playerSettings.UIScale);

                updateScreenScalingLock.Release();
            }
        }

        /// <summary>
        /// Keeps the cast windows in step with this window: Normal or Maximized maximizes each of
        /// them, and Minimized minimizes them. Top-left and top-right casts are only looked up when
        /// IsWallSku is set. Casts that are not registered, or are not ScreenCast, come back null
        /// and are skipped.
        /// </summary>
        private void ShellView_StateChanged(object sender, EventArgs e)
        {
            var castLeft = Splat.Locator.Current.GetService<IScreenCast>("CastLeft") as ScreenCast;
            var castRight = Splat.Locator.Current.GetService<IScreenCast>("CastRight") as ScreenCast;
            var castTop = Splat.Locator.Current.GetService<IScreenCast>("CastTop") as ScreenCast;
            ScreenCast castTopLeft = null;
            ScreenCast castTopRight = null;
            if (AppInfo.Instance.IsWallSku)
            {
                castTopLeft = Splat.Locator.Current.GetService<IScreenCast>("CastTopLeft") as ScreenCast;
                castTopRight = Splat.Locator.Current.GetService<IScreenCast>("CastTopRight") as ScreenCast;
            }

            var castWindows = new[] { castLeft, castRight, castTop, castTopLeft, castTopRight };

            switch (WindowState)
            {
                case WindowState.Maximized:
                case WindowState.Normal:
                    foreach (var castWindow in castWindows)
                    {
                        if (castWindow != null)
                        {
                            MetroWindowHelper.Maximize(castWindow);
                        }
                    }
                    break;
                case WindowState.Minimized:
                    foreach (var castWindow in castWindows)
                    {
                        if (castWindow != null)
                        {
                            MetroWindowHelper.Minimize(castWindow);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Typed view model stored in ViewModelProperty, so bindings and ReactiveUI both see the
        /// same value.
        /// </summary>
        public Fennedor.Reactiv.ViewModels.Shell2ViewModel ViewModel
        {
            get
            {
                return (Fennedor.Reactiv.ViewModels.Shell2ViewModel)GetValue(ViewModelProperty);
            }
            set
            {
                SetValue(ViewModelProperty, value);
            }
        }

        public bool KeyboardInfoGridHit { get; private set; }

        /// <summary>
        /// Screen the window was last found on. It is set on load and on each cross-monitor move,
        /// and compared in Shell2View_LocationChanged.
        /// </summary>
        public Screen CurrentHostScreen { get; private set; }

        /// <summary>
        /// Start-up sequence run when the window loads, in this order: manipulation threshold and
        /// touch events, then host screen, primary DPI scale and UI scale binding. Next come the
        /// busy overlay, resolution settings and cursors, screen mirroring, the tray check and
        /// interaction monitoring, and finally the layout is revealed. It is async void, so the
        /// Loaded event does not wait for it.
        /// </summary>
        private async void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ScatterViewItem.MANIP_DISTANCE_THRESHOLD = Settings.CancelScaleRotateThreshold;

            MouseTouchDevice.RegisterEvents(this);

            CurrentHostScreen = Fennedor.Helpers.Screen.FromVisual(Root);
           // Primary screen DPI as a multiple of the 96 DPI baseline; for example, 144 DPI gives
           // 1.5.
           ReactivInkCanvas.PrimaryScreenOrigScale = Fennedor.Helpers.Screen.PrimaryScreen.Dpi.X / 96.0;


            var playerSettings = Splat.Locator.Current.GetService<Fennedor.Reactiv.PlayerSettings>();

            // WhenAnyValue emits the current UIScale immediately, so the scale is applied here on
            // load and again whenever the user changes it.
            playerSettings.WhenAnyValue(x => x.UIScale).Subscribe((double uiScale) =>
            {
                if (Root is null)
                {
                    return;
                }
                Fennedor.Helpers.Screen.SetMainAppWindowsScale(Root);
                AppInfo.Instance.GlobalScaleFactor =
                    Screen.RescaleAfterWinowsDPIChange(Root, uiScale);
            }).DisposeWith(disposables);

            // The busy overlay starts visible. The app updater can toggle it through RequestWait,
            // and the idle callback at the end of this method collapses it.
            IsBusyGrid.Visibility = Visibility.Visible;
            IAppUpdater updater = Splat.Locator.Current.GetService<IAppUpdater>();
            this.ProgressText.Text = NonTranslatedStrings.ProgressBar_App_Updater;
            if (updater != null)
            {
                updater.RequestWait.Subscribe((x) =>
                {
                    if (x)
                    {
                        IsBusyGrid.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        IsBusyGrid.Visibility = Visibility.Collapsed;
                    }
                });
            }

            // Reads screen bounds and DPI from this visual, so it runs once the window is on its
            // screen. The cursors are built after it.
            SetupResolutionEnvironment();
            InitCustomCursors();

            Splat.LogHost.Default.Info("Start Screen Mirror");


            // Start the remote screen mirror
            ProgressText.Text = NonTranslatedStrings.ProgressBar_App_Update_StartingScreenMirrorService;
            await Task.Delay(0);
            // Forget starts the screen-mirror servers without awaiting them, so loading continues
            // while they start. They get ProgressText to report into.
            Splat.Locator.Current.GetService<Fennedor.Reactiv.Services.IScreenMirrorService>().StartServers(ProgressText).Forget();

            await Task.Delay(0);

            // Check TrayAppRunning
            Fennedor.Reactiv.AppInfo.Instance.TrayAppRunning = ServiceManager.TrayApp.IsTrayAppRunning;
            // If the tray app is not running and no shutdown is in progress, the user is asked
            // whether to shut down. Yes requests a full shutdown; No lets loading carry on.
            if (Fennedor.Reactiv.AppInfo.Instance.TrayAppRunning == false && appShutdownService.IsShuttingDown == false)
            {
                IStandardMessageBoxService msgService = Splat.Locator.Current.GetService<Fennedor.Services.IStandardMessageBoxService>();
                var dlgresult = await msgService.ShowMessageBoxAsync(
                                       "Shutdown?",
                                       String.Format("Reactiv TrayApp is not running, may require reboot"),
                                       StandardMessageBoxButton.YesNo,
                                       StandardMessageBoxImage.Question,
                                       true
                                       );

                if (dlgresult == StandardMessageBoxResult.Yes)
                {
                    appShutdownService.RequestShutDown(Fennedor.Reactiv.Services.ShutdownState.Shutdown);
                }

            }

            await Task.Delay(0);

            // Initialise Autosignout Service
            if ((AppInfo.Instance.IsIwbSku && playerSettings.UseAutoSignOut) || playerSettings.UseCleanUI)
            {
                // The monitor is set up when IsIwbSku is set with UseAutoSignOut, or when
                // UseCleanUI is set. Auto sign-out itself is only enabled in the first case.
                // IsIwbSku uses SignedInNoInteractionTimeout minutes (15 gives 15 minutes);
                // otherwise the timeout is 30 minutes.
                bool useAutoSignout = (AppInfo.Instance.IsIwbSku && playerSettings.UseAutoSignOut);
                TimeSpan timeout = AppInfo.Instance.IsIwbSku ? TimeSpan.FromMinutes(playerSettings.SignedInNoInteractionTimeout) : TimeSpan.FromMinutes(30);
                InteractionMonitor.Initialize(this, useAutoSignout, timeout);
            }
            // Initializes the monitor without auto sign-out the first time UseCleanUI is true.
            // WhenAnyValue emits the current value first, so when UseCleanUI is already true this
            // runs right after the block above.
            playerSettings.WhenAnyValue(x => x.UseCleanUI).Where((useCleanUI) => useCleanUI == true).Take(1).Subscribe((_) =>
            {
                InteractionMonitor.Initialize(this, false, TimeSpan.FromMinutes(30));

            });


            // Make sure the UI is up to date before the busy overlay is hidden.
            await this.Dispatcher.BeginInvoke(new Action(async () =>
           {
               // Queued at ContextIdle so pending layout and rendering finish first. The lambda is
               // async void, so the outer await completes when the lambda reaches its first await,
               // not when the overlay is hidden.
               IAudioVideoDeviceService deviceService = Splat.Locator.Current.GetService<IAudioVideoDeviceService>();
               if (deviceService != null)
               {
                   await deviceService.RefreshAsync();
               }

               if (playerSettings.ShowDebugStartUpTime)
               {
                   // Elapsed milliseconds turned into seconds: 4250 ms reads as 4.25 seconds. The
                   // text stays on screen for two seconds.
                   this.ProgressText.Text = String.Format("UI Ready in: {0} seconds", App.StartupTimer.ElapsedMilliseconds * 0.001);
                   await Task.Delay(2000);

               }

               // The layout is revealed and the busy overlay hidden only after the device refresh
               // and the optional timing display. The start-up timer stops here.
               this.LayoutManagerView.Visibility = Visibility.Visible;
               IsBusyGrid.Visibility = Visibility.Collapsed;
               App.StartupTimer.Stop();

           }), System.Windows.Threading.DispatcherPriority.ContextIdle);


            // Cast windows start following this window's state only from this point, after load.
            this.StateChanged += ShellView_StateChanged;

        }


        /// <summary>
        /// Derives resolution-dependent settings from the host screen. IsLowRes and the document
        /// cache resolution come from the bounds height; a UI scale factor comes from the aspect
        /// ratio and from the height divided by the DPI. For example, a 1920 by 1080 surface at 96
        /// DPI has aspect 1.78 and height 11.25, so it lands in the last 16:9 case at 0.8. At 144
        /// DPI the height is 7.5 and the factor is 0.6.
        /// </summary>
        private void SetupResolutionEnvironment()
        {
            // Get Screen Info
            Rect screenSurface = Fennedor.Helpers.Screen.FromVisual(this).Bounds;
            Rect workingArea = Fennedor.Helpers.Screen.GetWorkingArea(this);
            Point dpiPrimaryMonitor = Fennedor.Helpers.Screen.GetDpiFromVisual(this);
            var playerSettings = Splat.Locator.Current.GetService<Fennedor.Reactiv.PlayerSettings>();


            // Determine Strategy
            //               1366768, 1600900 -> low resolution
            if (!AppInfo.Instance.IsTestSku)
            {
                // Test builds are always treated as low resolution. Otherwise a screen counts as
                // low resolution when its bounds height is 1080 or less.
                AppInfo.Instance.IsLowRes = screenSurface.Height <= 1080;
            }
            else
            {
                AppInfo.Instance.IsLowRes = true;
            }

            if (AppInfo.Instance.IsLowRes)
            {
                AppInfo.Instance.DocCacheResolution = ReactivSuite.Default_LOW_DocumentCachePageResolution;
            }
            else
            {
                AppInfo.Instance.DocCacheResolution = ReactivSuite.Default_HIGH_DocumentCachePageResolution;
            }

            // define how much the screen will be scaled
            Settings.UIScaleFactor = 1;
            // screenHeight is the bounds height divided by the X DPI. The branches compare it with
            // thresholds such as 6.5 and 11, which the comments treat as inches.
            double screenAspect = screenSurface.Width / screenSurface.Height;
            double screenHeight = screenSurface.Height / dpiPrimaryMonitor.X;


            // Max Scale Factor Setting
            
            // Calculate the UiScaleFactor Based on Height and AppInfo instance UiScale: Based on i7-12700 with Intel Iris XE - This technically should be, resolution, and available CPU and GPU power - but I'm satisfied for now.
            double maxScaleFactorSetting = 0.8;

            // Aspect bands are tested in increasing order, so the first band that fits wins: up to
            // 1.25, then up to 1.34, then up to 1.78, then anything wider.
            if (screenAspect <= 1.25) // 1280x1024
            {
                // 6.5 TV - 0.5 yield 41fps
                // 7.5 TV - 0.63 yield 46fps
                // 8.6 TV - 0.73 yeidl 52fps
                // 9.5 TV - 0.80  yield 55fps
                if (screenHeight <= 6.5) // 816
                {
                    playerSettings.UIScaleFactor = 0.30;
                }
                else if (screenHeight <= 7.5) // 900
                {
                    playerSettings.UIScaleFactor = 0.4;
                }
                else if (screenHeight <= 8.6) // 1024
                {
                    playerSettings.UIScaleFactor = 0.50;
                }
                else if (screenHeight <= 9.5) // 1200
                {
                    playerSettings.UIScaleFactor = 0.6;
                }
                else if (screenHeight <= 11) // 1600
                {
                    playerSettings.UIScaleFactor = 0.70;
                }
                else
                {
                    playerSettings.UIScaleFactor = maxScaleFactorSetting; // beyond 1600, would need to know cpu and gpu power
                }
            }
            else if (screenAspect <= 1.34) // 1440x1080
            {
                if (screenHeight <= 7.2) // 900
                {
                    playerSettings.UIScaleFactor = 0.4;
                }
                else if (screenHeight <= 8.4) // 1050
                {
                    playerSettings.UIScaleFactor = 0.50; // 1400x...
                }
                else if (screenHeight <= 9.5) // 1200
                {
                    playerSettings.UIScaleFactor = 0.6;
                }
                else if (screenHeight <= 11) // 1600
                {
                    playerSettings.UIScaleFactor = 0.70;
                }
                else
                {
                    playerSettings.UIScaleFactor = maxScaleFactorSetting;
                }
            }
            else if (screenAspect <= 1.78) // 16:9 
            {
                // The 16:9 band and the wider band share the same thresholds: up to 5 gives 0.4,
                // up to 7 gives 0.5, up to 9 gives 0.6, up to 11 gives 0.7, and anything beyond
                // gets the 0.8 cap.
                if (screenHeight <= 5)
                {
                    playerSettings.UIScaleFactor = 0.4;
                }
                else if (screenHeight <= 7)
                {
                    playerSettings.UIScaleFactor = 0.50;
                }
                else if (screenHeight <= 9)
                {
                    playerSettings.UIScaleFactor = 0.6;
                }
                else if (screenHeight <= 11)
                {
                    playerSettings.UIScaleFactor = 0.70;
                }
                else
                {
                    playerSettings.UIScaleFactor = maxScaleFactorSetting;
                }
            }
            else // > 16:9: aspect is bigger 
            {
                if (screenHeight <= 5)
                {
                    playerSettings.UIScaleFactor = 0.4;
                }
                else if (screenHeight <= 7)
                {
                    playerSettings.UIScaleFactor = 0.50;
                }
                else if (screenHeight <= 9)
                {
                    playerSettings.UIScaleFactor = 0.6;
                }
                else if (screenHeight <= 11)
                {
                    playerSettings.UIScaleFactor = 0.70;
                }
                else/*More than 11 inches, not sure its gonna be so performant*/
                {
                    playerSettings.UIScaleFactor = maxScaleFactorSetting;
                }
            }

            // Caps the value copied to Settings at maxScaleFactorSetting, so no branch can push
            // the effective factor above 0.8.
            Settings.UIScaleFactor = Math.Min(playerSettings.UIScaleFactor, maxScaleFactorSetting);
        }

        /// <summary>
        /// Builds colour-matched cursors from vector icons, publishes them on AppInfo.Instance, and
        /// rebuilds them whenever the UI colour changes. All icons share one size and the current
        /// PrimaryHueLightBrush. onUIColorChanged recolours them and asks ResolveCursorUIColor for
        /// each cursor, which reuses cached cursors for colours seen before.
        /// </summary>
        private void InitCustomCursors()
        {
            // Width and height of every icon. The hotspot offsets below derive from it; for
            // example, the hand hotspot x is (int)(35 × 0.33) = 11.
            const int colorSize = 35;
            var playerSettings = Splat.Locator.Current.GetService<Fennedor.Reactiv.PlayerSettings>();

            SolidColorBrush uiColor = this.FindResource("PrimaryHueLightBrush") as SolidColorBrush;
            ReactivIcon mouse = new ReactivIcon()
            {
                Kind = ReactivIconKind.Mouse,
                Width = colorSize,
                Height = colorSize,
                Foreground = uiColor
            };
            ReactivIcon hand = new ReactivIcon()
            {
                Kind = ReactivIconKind.Hand,
                Width = colorSize,
                Height = colorSize,
                Foreground = uiColor
            };
            ReactivIcon crossArrows = new ReactivIcon()
            {
                Kind = ReactivIconKind.CrossArrows,
                Width = colorSize,
                Height = colorSize,
                Foreground = uiColor
            };

            ReactivIcon pen = new ReactivIcon()
            {
                Kind = ReactivIconKind.Pen,
                Width = colorSize,
                Height = colorSize,
                Foreground = uiColor
            };

            ReactivIcon eraser = new ReactivIcon()
            {
                Kind = ReactivIconKind.ClearVariant,
                Width = colorSize,
                Height = colorSize,
                Foreground = uiColor
            };

            ReactivIcon laserPointer = new ReactivIcon()
            {
                Kind = ReactivIconKind.LaserPointer,
                Width = colorSize,
                Height = colorSize,
                Foreground = uiColor
            };

            ReactivIcon marker = new ReactivIcon()
            {
                Kind = ReactivIconKind.Marker,
                Width = colorSize,
                Height = colorSize,
                Foreground = uiColor
            };

            ReactivIcon lasso = new ReactivIcon()
            {
                Kind = ReactivIconKind.Lasso,
                Width = colorSize,
                Height = colorSize,
                Foreground = uiColor
            };

            ReactivIcon cornerResizeTopLt = new ReactivIcon()
            {
                Kind = ReactivIconKind.ArrowTopLeft,
                Width = colorSize,
                Height = colorSize,
                Foreground = uiColor
            };

            // initialise cursors
            onUIColorChanged();

            // auto switch cursors on color change

            var wm = Splat.Locator.Current.GetService<Fennedor.Reactiv.IWindowManager>() as Fennedor.Reactiv.AppWindowManager;
            // Each UI colour change re-reads the brush, then rebuilds or reuses the cursors for
            // the new colour.
            wm.CurrentUIColorChanged.Subscribe((x) =>
            {
                onUIColorChanged();

            });

            // Local function that captures the icon instances and the uiColor variable. The call
            // above runs it once before the subscription is made.
            void onUIColorChanged()
            {
                UIThreadHelper.Run(() =>
                {
                    uiColor = this.FindResource("PrimaryHueLightBrush") as SolidColorBrush;

                    mouse.Foreground = uiColor;
                    hand.Foreground = uiColor;
                    crossArrows.Foreground = uiColor;
                    pen.Foreground = uiColor;
                    eraser.Foreground = uiColor;
                    laserPointer.Foreground = uiColor;
                    marker.Foreground = uiColor;
                    lasso.Foreground = uiColor;
                    cornerResizeTopLt.Foreground = uiColor;

                    // Hotspot offsets per cursor: default and cross arrows at (7, 0), hand at (11,
                    // 0) and pen at its bottom-left (0, 35). Eraser and marker sit at the left
                    // middle (0, 17), laser pointer at (35, 0) and lasso at (8, 8).
                    AppInfo.Instance.DefaultCursor = ResolveCursorUIColor(Root, ThemedDefaultCursors, uiColor, mouse, 7, 0);
                    AppInfo.Instance.CrossArrowsCursor = ResolveCursorUIColor(Root, ThemedCrossArrowsCursors, uiColor, crossArrows, 7, 0);
                    AppInfo.Instance.HandCursor = ResolveCursorUIColor(Root, ThemedHandCursors, uiColor, hand, (int)(hand.Width * 0.33));
                    AppInfo.Instance.PenCursor = ResolveCursorUIColor(Root, ThemedPenCursors, uiColor, pen, 0, (int)pen.Height);
                    AppInfo.Instance.EraserCursor = ResolveCursorUIColor(Root, ThemedEraserCursors, uiColor, eraser, 0, (int)(eraser.Height * 0.50));
                    AppInfo.Instance.LaserPointerCursor = ResolveCursorUIColor(Root, ThemedLaserPointerCursors, uiColor, laserPointer, (int)laserPointer.Width);
                    AppInfo.Instance.MarkerCursor = ResolveCursorUIColor(Root, ThemedMarkerCursors, uiColor, marker, 0, (int)(marker.Height * 0.50));
                    AppInfo.Instance.LassoCursor = ResolveCursorUIColor(Root, ThemedLassoCursors, uiColor, lasso, (int)(lasso.Width * 0.25), (int)(lasso.Height * 0.25));

                    // The top-left arrow is rotated in 45 degree steps, giving angles 0 to 315 for
                    // indices 0 to 7. A positive RotateTransform turns clockwise, so 90 degrees
                    // points the arrow top-right and 180 degrees points it bottom-right.
                    double angle = 0;
                    for (int i = 0; i < 8; i++)
                    {
                        AppInfo.Instance.ResizeRotatedCursors[i] = ResolveCursorUIColor(Shell.Root, ThemedResizeRotatedCursors[i], uiColor, cornerResizeTopLt, (int)(cornerResizeTopLt.Width * 0.25), (int)(cornerResizeTopLt.Height * 0.25), angle);
                        angle += 45;
                    }
                    // Corner aliases picked from the rotated set: index 0 (0°) is top-left, 2
                    // (90°) top-right, 4 (180°) bottom-right and 6 (270°) bottom-left.
                    AppInfo.Instance.ResizeBtmLeftCursor = AppInfo.Instance.ResizeRotatedCursors[6];
                    AppInfo.Instance.ResizeBtmRightCursor = AppInfo.Instance.ResizeRotatedCursors[4];
                    AppInfo.Instance.ResizeTopLeftCursor = AppInfo.Instance.ResizeRotatedCursors[0];
                    AppInfo.Instance.ResizeTopRightCursor = AppInfo.Instance.ResizeRotatedCursors[2];

                    // Applies the new default cursor to this window, then queues a layout pass at
                    // ContextIdle.
                    this.Cursor = AppInfo.Instance.DefaultCursor;
                    this.Dispatcher.InvokeAsync(() =>
                    {
                        this.UpdateLayout();
                    }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                });

            }
        }




        /// <summary>
        /// Returns the cursor for this icon in the given colour, building it at most once per
        /// colour. The cache key is the brush's string form, so a new colour misses and a colour
        /// seen before hits. On a miss, the icon's path data is filled with the colour, outlined in
        /// one-unit black and optionally rotated. It is then wrapped in a grid of the icon's size
        /// and turned into a cursor by CursorHelper with the hotspot offsets.
        /// </summary>
        private static Cursor ResolveCursorUIColor(Panel panel, Dictionary<string, Cursor> cursorGrp, SolidColorBrush colour, Fennedor.Controls.ReactivIcon icon, int offsetX = 0, int offsetY = 0, double? rotation = null)
        {
            if (cursorGrp.TryGetValue(colour.ToString(), out var retCursor))
            {
                return retCursor;
            }
            var path = new System.Windows.Shapes.Path()
            {
                Fill = colour,
                Stretch = Stretch.Uniform,
                Stroke = System.Windows.Media.Brushes.Black,
                StrokeThickness = 1,
                Data = Geometry.Parse(icon.Data)
            };

            if (rotation.HasValue)
            {
                RotateTransform rt = new RotateTransform(rotation.Value);
                // LayoutTransform rather than RenderTransform, so the rotated path is measured and
                // laid out inside the grid rather than only drawn rotated.
                path.LayoutTransform = rt;
            }
            var wrap = new Grid()
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            wrap.Children.Add(path);
            wrap.Width = icon.Width;
            wrap.Height = icon.Height;
            var cursor = CursorHelper.CreateCursor(wrap, offsetX, offsetY,
                icon.Width, icon.Height);
            panel.Children.Remove(wrap);

            // This Add follows a TryGetValue miss, so the key is not yet present.
            cursorGrp.Add(colour.ToString(), cursor);
            return cursor;

        }

        /// <summary>
        /// Kiosk mode always cancels the close. When PopupDialog.BlockAppClosing is set, the close
        /// goes through unchanged. Otherwise this close is cancelled and, unless a shutdown is
        /// already running or a prompt is open, the user is asked to confirm; OK hands off to the
        /// shutdown service instead of letting this close proceed.
        /// </summary>
        protected override async void OnClosing(CancelEventArgs e)
        {
            if (AppInfo.Instance.IsInKioskMode)
            {
                e.Cancel = true;
                return;
            }

            if (PopupDialog.BlockAppClosing)
            {
                base.OnClosing(e);
                return;
            }

            // Set before the first await, because the caller reads Cancel as soon as this async
            // void method yields; a later change would come too late.
            e.Cancel = true;
            if (!appShutdownService.IsShuttingDown && !closingCalled)
            {
                closingCalled = true;

                var exitMessageBox = new PopupMessageBox()
                {
                    Title = LocalizationProviderHelper.GetLocalizedValue<string>("ExitApplication"),
                    UseButtonIcons = true,
                    MessageBoxButtons = StandardMessageBoxButton.OKCancel,
                    Placement = PlacementMode.Center,
                    PlacementTarget = Root
                };

                if (await exitMessageBox.ShowAsync() == StandardMessageBoxResult.OK)
                {
                    // Releases the on-screen keyboard from this window before requesting exit.
                    Splat.Locator.Current.GetService<OnScreenKeyboardService>().ResetOwner(false, false);
                    appShutdownService.RequestShutDown(Fennedor.Reactiv.Services.ShutdownState.Exit);
                }
                else
                {
                    // Cancel clears the flag so the next close request prompts again.
                    closingCalled = false;
                }
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Disposes all collected subscriptions and the marquee animation. disposables is set to
        /// null afterwards, so this is meant to run once.
        /// </summary>
        public void Dispose()
        {
            disposables.Dispose();
            disposables = null;
            remoteKeyboardInfoButtonMarqueeAnimDisposable?.Dispose();
        }

        /// <summary>
        /// Unsubscribes itself first, so it runs once per subscription. It forces a display update
        /// and logs any result other than Successful under this method's name. It then dequeues
        /// this window's busy entry on the shell content view model.
        /// </summary>
        private async void ResumeOn_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            this.PreviewMouseUp -= ResumeOn_PreviewMouseUp;
            var res = await SetResolution.ForceDisplayUpdateAsync();

            if (res != SetResolution.UpdateDisplayResult.Successful)
            {
                LogHost.Default.Error(res.ToString(), nameof(ResumeOn_PreviewMouseUp));
            }

            var sessionLock = Splat.Locator.Current.GetService<IShellContentViewModel>();
            sessionLock.DeQueueIsBusy(this);
        }

        /// <summary>
        /// Sets UiElementHasKeyboardFocus to true for an editable TextBoxBase or any PasswordBox.
        /// It is false for a read-only text box, for any other element and when nothing has focus.
        /// </summary>
        private void CheckKeyboardFocus()
        {
            var focusedUI = Keyboard.FocusedElement;
            if (focusedUI is TextBoxBase)
            {
                ViewModel.UiElementHasKeyboardFocus = !(focusedUI as TextBoxBase).IsReadOnly;
            }
            else if (focusedUI is PasswordBox)
            {
                ViewModel.UiElementHasKeyboardFocus = true;
            }
            else
            {
                ViewModel.UiElementHasKeyboardFocus = false;
            }
        }


        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
        }

        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);
        }

        protected override void OnPreviewTouchDown(TouchEventArgs e)
        {
            base.OnPreviewTouchDown(e);
        }

        protected override void OnPreviewTouchMove(TouchEventArgs e)
        {
            base.OnPreviewTouchMove(e);
        }

        protected override void OnPreviewTouchUp(TouchEventArgs e)
        {
            base.OnPreviewTouchUp(e);

        }

        /// <summary>
        /// Shows the pop-out keyboard and places it near whatever last triggered it. Its size is
        /// 1030 by 350, times the size multiplier (tab keyboard only), times UIScaleFactor; that is
        /// 824 by 280 at multiplier 1 and factor 0.8. Placement prefers the last trigger element
        /// within three seconds, then a recorded trigger rectangle, then the bottom centre of the
        /// window. The drag limits are set last.
        /// </summary>
        private void ShowAndCentreKeyboard()
        {
            ViewModel.FloatingKeyboardViewModel.ShowPopOutKeyboard = true;

            double mod = ViewModel.FloatingKeyboardViewModel.ShowOnScreenKeyboardTab ? Settings.OnScreenKeyboardSizeMultiplier : 1;
            Window wnd = Window.GetWindow(this);
            Point dpi = Screen.GetDpiFromVisual(this);
            // DPI as a multiple of 96. Screen coordinates are divided by these values to get
            // device-independent units.
            double monitorDpiX = dpi.X / 96.0;
            double monitorDpiY = dpi.Y / 96.0;
            double kbWidth = (1030 * mod) * Settings.UIScaleFactor;
            double kbHeight = (350 * mod) * Settings.UIScaleFactor;

            // Ensure hooks are installed and try to get the element that was last clicked inside the app.
            UiPlacement.EnsureHooked();

            Window win = null;
            Rect rectScreen = default;

            // Element placement: the keyboard is left-aligned with the element, 12 units below it,
            // or 12 units above it if below would pass the working-area bottom minus 12. Example
            // at 1.5 scale: an element at pixels (300, 900) to (600, 960) becomes (200, 600) to
            // (400, 640). Below gives a top of 652, and 652 + 280 exceeds 693.3 - 12 for a
            // 1040-pixel-high working area, so the top becomes 600 - 280 - 12 = 308.
            if (UiPlacement.TryGetLastTrigger(TimeSpan.FromSeconds(3), out var lastEl))
            {
                try
                {
                    // Element-based placement
                    Point screenPos = lastEl.PointToScreen(new Point(0, 0));
                    Point screenPosBottomRight = lastEl.PointToScreen(new Point(lastEl.ActualWidth, lastEl.ActualHeight));

                    Point physLeftTop = new Point(screenPos.X / monitorDpiX, screenPos.Y / monitorDpiY);
                    Point physRightBottom = new Point(screenPosBottomRight.X / monitorDpiX, screenPosBottomRight.Y / monitorDpiY);
                    Rect elementRectPhysical = new Rect(physLeftTop, physRightBottom);

                    double baseLeft = elementRectPhysical.Left;
                    double baseTopBelow = elementRectPhysical.Bottom + 12;
                    double baseTopAbove = elementRectPhysical.Top - kbHeight - 12;

                    // Screen-for-element bounds
                    var screenForElement = Screen.FromPoint(screenPos) ?? Screen.FromVisual(this);
                    // The working area is divided by the same scale, so the monitor and element
                    // rectangles share units. An unknown screen leaves it empty, which skips all
                    // clamping.
                    Rect monitorRectPhysical = screenForElement != null ? screenForElement.WorkingArea : Rect.Empty;
                    Rect monitorRectDevice = monitorRectPhysical != Rect.Empty ? new Rect(monitorRectPhysical.X / monitorDpiX, monitorRectPhysical.Y / monitorDpiY, monitorRectPhysical.Width / monitorDpiX, monitorRectPhysical.Height / monitorDpiY) : Rect.Empty;

                    double baseTop = baseTopBelow;
                    if (monitorRectDevice != Rect.Empty)
                    {
                        if (baseTopBelow + kbHeight > monitorRectDevice.Bottom - 12)
                            baseTop = baseTopAbove;
                    }
                    if (monitorRectDevice != Rect.Empty)
                    {
                        // Keeps the keyboard inside the working area with a 12-unit margin. Right
                        // is checked before left and top before bottom, so a keyboard larger than
                        // the area ends up pinned to the left edge and the bottom edge.
                        if (baseLeft + kbWidth > monitorRectDevice.Right - 12) baseLeft = monitorRectDevice.Right - kbWidth - 12;
                        if (baseLeft < monitorRectDevice.Left + 12) baseLeft = monitorRectDevice.Left + 12;

                        if (baseTop < monitorRectDevice.Top + 12) baseTop = monitorRectDevice.Top + 12;
                        if (baseTop + kbHeight > monitorRectDevice.Bottom - 12) baseTop = monitorRectDevice.Bottom - kbHeight - 12;
                    }

                    // Popup offsets are set in the same units as the rectangles computed above.
                    FloatingKeyboard.HorizontalOffset = baseLeft;
                    FloatingKeyboard.VerticalOffset = baseTop;
                }
                catch
                {
                    // Fallback to centered bottom placement if anything goes wrong
                    FloatingKeyboard.HorizontalOffset = wnd.Left + (wnd.ActualWidth - kbWidth) / 2.0;
                    // This fallback centres the keyboard horizontally on the window and puts its
                    // bottom edge 80 units above the window's bottom edge.
                    FloatingKeyboard.VerticalOffset = wnd.Top + wnd.ActualHeight - kbHeight - 80;
                }
            }
            else if (UiPlacement.TryGetLastTriggerRectScreen(TimeSpan.FromSeconds(3), out win, out rectScreen))
            {
                try
                {
                    // Same placement as the element branch, but from a screen rectangle recorded
                    // for the last trigger. The monitor is found from that rectangle, else from
                    // the trigger window, else from this window.
                    Point screenTopLeft = new Point(rectScreen.Left, rectScreen.Top);
                    Point screenBottomRight = new Point(rectScreen.Right, rectScreen.Bottom);

                    // convert screen coordinates (physical) into DIPs relative to this window's DPI
                    Point physLeftTop = new Point(screenTopLeft.X / monitorDpiX, screenTopLeft.Y / monitorDpiY);
                    Point physRightBottom = new Point(screenBottomRight.X / monitorDpiX, screenBottomRight.Y / monitorDpiY);
                    Rect elementRectPhysical = new Rect(physLeftTop, physRightBottom);

                    double baseLeft = elementRectPhysical.Left;
                    double baseTopBelow = elementRectPhysical.Bottom + 12;
                    double baseTopAbove = elementRectPhysical.Top - kbHeight - 12;

                    // Determine screen (monitor) for the trigger rect using Screen helpers
                    var screenForRect = Screen.FromRectangle(rectScreen) ?? (win != null ? Screen.FromWindow(win) : Screen.FromVisual(this));
                    Rect monitorRectPhysical = screenForRect != null ? screenForRect.WorkingArea : Rect.Empty;
                    Rect monitorRectDevice = monitorRectPhysical != Rect.Empty ? new Rect(monitorRectPhysical.X / monitorDpiX, monitorRectPhysical.Y / monitorDpiY, monitorRectPhysical.Width / monitorDpiX, monitorRectPhysical.Height / monitorDpiY) : Rect.Empty;

                    double baseTop = baseTopBelow;
                    if (monitorRectDevice != Rect.Empty)
                    {
                        if (baseTopBelow + kbHeight > monitorRectDevice.Bottom - 12)
                            baseTop = baseTopAbove;
                    }
                    if (monitorRectDevice != Rect.Empty)
                    {
                        if (baseLeft + kbWidth > monitorRectDevice.Right - 12) baseLeft = monitorRectDevice.Right - kbWidth - 12;
                        if (baseLeft < monitorRectDevice.Left + 12) baseLeft = monitorRectDevice.Left + 12;

                        if (baseTop < monitorRectDevice.Top + 12) baseTop = monitorRectDevice.Top + 12;
                        if (baseTop + kbHeight > monitorRectDevice.Bottom - 12) baseTop = monitorRectDevice.Bottom - kbHeight - 12;
                    }

                    FloatingKeyboard.HorizontalOffset = baseLeft;
                    FloatingKeyboard.VerticalOffset = baseTop;
                }
                catch
                {
                    // Fallback
                    FloatingKeyboard.HorizontalOffset = wnd.Left + (wnd.ActualWidth - kbWidth) / 2.0;
                    FloatingKeyboard.VerticalOffset = wnd.Top + wnd.ActualHeight - kbHeight - 80;
                }
            }
            else
            {
                // fallback to centered bottom placement
                FloatingKeyboard.HorizontalOffset = wnd.Left + (wnd.ActualWidth - kbWidth) / 2.0;
                FloatingKeyboard.VerticalOffset = wnd.Top + wnd.ActualHeight - kbHeight - 80;
            }

            // Runs after every placement path, so the drag limits match the current screen and
            // keyboard size.
            RestrictKeyboardBounds();
        }

        /// <summary>
        /// Sets the floating keyboard's drag limits from the screen this window is on. Top and
        /// bottom are the screen bounds converted to device-independent units and pulled in by 10,
        /// and left is converted with no margin. For right, the keyboard width plus 10 is
        /// subtracted from the pixel right edge before converting. Example at 1.5 scale with bounds
        /// right 1920 and an 824-unit keyboard: (1920 - 834) / 1.5 = 724.
        /// </summary>
        private void RestrictKeyboardBounds()
        {
            var activeScreen = Screen.FromVisual(this);

            double mod = ViewModel.FloatingKeyboardViewModel.ShowOnScreenKeyboardTab ? Settings.OnScreenKeyboardSizeMultiplier : 1;
            double kbWidth = (1030 * mod) * Settings.UIScaleFactor;

            double top = activeScreen.Bounds.Top;

            // Convert pixels to DIPs.
            top /= activeScreen.Dpi.Y / 96.0;

            // Don't hit the top of the screen.
            top += 10;

            double bottom = activeScreen.Bounds.Bottom;

            // Convert pixels to DIPs.
            bottom /= activeScreen.Dpi.Y / 96.0;

            // Don't hit the bottom of the deck.
            bottom -= 10;

            double right = activeScreen.Bounds.Right;

            // Reduce the right area by the width of the keyboard.
            right -= (kbWidth) + 10;

            // Convert pixels to DIPs.
            right /= activeScreen.Dpi.X / 96.0;

            double left = activeScreen.Bounds.Left;

            // Convert pixels to DIPs.
            left /= activeScreen.Dpi.X / 96.0;

            FloatingKeyboard.maxRight = right;
            FloatingKeyboard.maxLeft = left;
            FloatingKeyboard.maxTop = top;
            FloatingKeyboard.maxBottom = bottom;
        }

        /// <summary>
        /// Starts a drag of the dialog host by recording the pointer and the current margin. It
        /// hooks window-level preview move and up handlers, so the drag continues when the pointer
        /// leaves the dialog. The host is aligned top-left so its left and top margin act as an
        /// offset from the window corner. A second mouse-down during a drag is ignored.
        /// </summary>
        private void DialogHost_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!dialogMouseDown)
            {
                System.Windows.Point pointToWindow = e.GetPosition(this);

                this.dialogMouseDown = true;
                this.lastDialogTouchPosition = pointToWindow;
                this.dialogMargin = this.DialogHost.DialogMargin;

                this.PreviewMouseMove += WindowMouseMove;
                this.PreviewMouseUp += WindowMouseUp;

                this.DialogHost.HorizontalAlignment = HorizontalAlignment.Left;
                this.DialogHost.VerticalAlignment = VerticalAlignment.Top;
            }
        }

        /// <summary>
        /// Moves the dialog by the pointer's change since the last event, writing back only Left
        /// and Top. Example: margin (100, 50) and a move from (400, 300) to (430, 280) give delta
        /// (30, -20) and margin (130, 30).
        /// </summary>
        private void WindowMouseMove(object sender, MouseEventArgs e)
        {
            if (this.dialogMouseDown)
            {
                Point pointToWindow = e.GetPosition(this);

                Vector delta = pointToWindow - this.lastDialogTouchPosition;

                double l = this.dialogMargin.Left;
                double r = this.dialogMargin.Right;
                double t = this.dialogMargin.Top;
                double b = this.dialogMargin.Bottom;

                l += delta.X;
                r -= delta.X;

                t += delta.Y;
                b -= delta.Y;

                this.dialogMargin.Left = l;
                this.dialogMargin.Top = t;

                this.DialogHost.DialogMargin = this.dialogMargin;

                this.lastDialogTouchPosition = pointToWindow;
            }
        }

        /// <summary>
        /// Ends the drag. The host's final left/top margin is stored in
        /// Settings.PopupDialogPosition only when it differs. The flag and window handlers are
        /// cleared even when no drag was active.
        /// </summary>
        private void WindowMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (this.dialogMouseDown)
            {
                var newPositionPoint = new System.Windows.Point(this.DialogHost.DialogMargin.Left, this.DialogHost.DialogMargin.Top);
                if (Settings.PopupDialogPosition != newPositionPoint)
                {
                    Settings.PopupDialogPosition = newPositionPoint;
                }

            }
            this.dialogMouseDown = false;
            this.PreviewMouseMove -= WindowMouseMove;
            this.PreviewMouseUp -= WindowMouseUp;
        }

        /// <summary>
        /// Shows the backdrop and gives the dialog content the themed default cursor.
        /// </summary>
        private void DialogHost_DialogOpened(object sender, MaterialDesignThemes.Wpf.DialogOpenedEventArgs eventArgs)
        {
            DialogPopupBG.Visibility = Visibility.Visible;
            var diag = DialogHost?.DialogContent as FrameworkElement;
            if (diag is not null)
            {
                diag.Cursor = AppInfo.Instance.DefaultCursor;
            }
        }


        /// <summary>
        /// Collapses the backdrop and restores centred alignment with zero margin, so a dialog that
        /// was dragged opens centred next time.
        /// </summary>
        private void DialogHost_DialogClosing(object sender, MaterialDesignThemes.Wpf.DialogClosingEventArgs eventArgs)
        {
            DialogPopupBG.Visibility = Visibility.Collapsed;
            DialogHost.HorizontalAlignment = HorizontalAlignment.Center;
            DialogHost.VerticalAlignment = VerticalAlignment.Center;
            DialogHost.DialogMargin = new System.Windows.Thickness(0);
        }



        /// <summary>
        /// Calls to this method take effect only in builds that define TEST_DEVEXPRESS_TRIAL,
        /// because of the Conditional attribute. The control it inserts first in Root is zero-size,
        /// hidden, disabled and read-only.
        /// </summary>
        [Conditional("TEST_DEVEXPRESS_TRIAL")]
        private void TestBuild_AddDevExpressSpreadsheet()
        {
            SpreadsheetControl spreadSheetControl = new SpreadsheetControl()
            {
                Width = 0,
                Height = 0,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                CommandBarStyle = DevExpress.Xpf.Spreadsheet.CommandBarStyle.Ribbon,
                Focusable = false,
                HorizontalScrollbarVisibility = DevExpress.Xpf.Spreadsheet.SpreadsheetElementVisibility.Hidden,
                IsEnabled = false,
                IsHitTestVisible = false,
                IsTabStop = false,
                ReadOnly = true,
                ShowFormulaBar = false,
                ShowStatusBar = false,
                ShowTabSelector = false,
                VerticalScrollbarVisibility = DevExpress.Xpf.Spreadsheet.SpreadsheetElementVisibility.Hidden,
                Visibility = Visibility.Hidden
            };

            Root.Children.Insert(0, spreadSheetControl);
        }

        /// <summary>
        /// Moves the window to the screen with the given id. The window is made normal, bordered
        /// and resizable so the move applies, and shown if hidden. It is then placed 25 units
        /// inside the working area on every side and returned to full screen or maximized. For a
        /// working area at (0, 0) of 1920 by 1040, the window goes to (25, 25) with size 1870 by
        /// 990. An unknown id leaves the window untouched.
        /// </summary>
        public void UpdatePrimaryScreen(int screenId)
        {
            var activeScreen = Screen.AllScreens.FirstOrDefault(x => x.Id == screenId);

            if (activeScreen != null)
            {
                bool wasMaxmized = WindowState == WindowState.Maximized;
                WindowStartupLocation = WindowStartupLocation.Manual;
                WindowStyle = WindowStyle.SingleBorderWindow;
                WindowState = WindowState.Normal;
                ResizeMode = ResizeMode.CanResize;

                if (!IsVisible)
                {
                    Show();
                }

                var windowsRect = activeScreen.WorkingArea;
                WindowHelper.MoveWindow(this, (int)windowsRect.X + (int)(25),
                    (int)windowsRect.Y + (int)(25),
                    (int)(windowsRect.Width - 50),
                    (int)(windowsRect.Height - 50));

                // Full screen from the view model takes priority over restoring the earlier
                // maximized state.
                if (ViewModel?.FullScreen == true)
                {
                    WindowStyle = WindowStyle.None;
                    ResizeMode = ResizeMode.NoResize;
                    WindowState = WindowState.Maximized;
                }
                else if (wasMaxmized)
                {
                    WindowState = WindowState.Maximized;
                }
            }
        }

        /// <summary>
        /// Positions each cast window on its configured display. Ids are read only when display
        /// settings are enabled; otherwise they stay null and each cast window is hidden. The left
        /// cast is always handled, right and top only when IsIwbSku is set, and top-left and
        /// top-right only when IsWallSku is set.
        /// </summary>
        public void UpdateCastScreens()
        {
            this.ProgressText.Text = NonTranslatedStrings.ProgressBar_App_Update_Cast_Screen;

            var displaySettings = Splat.Locator.Current.GetService<DisplaySettingsViewModel>();
            int? leftScreenId = null;
            int? rightScreenId = null;
            int? topScreenId = null;

            int? topLeftScreenId = null;
            int? topRightScreenId = null;

            if (displaySettings.EnableDisplaySettings)
            {
                leftScreenId = displaySettings?.CastLeft?.Display?.Id;
                rightScreenId = displaySettings?.CastRight?.Display?.Id;
                topScreenId = displaySettings?.CastTop?.Display?.Id;
                topLeftScreenId = displaySettings?.CastTopLeft?.Display?.Id;
                topRightScreenId = displaySettings?.CastTopRight?.Display?.Id;
            }

            UpdateCastScreen(leftScreenId, nameof(ScreenCastContract.CastLeft));
            if (AppInfo.Instance.IsIwbSku)
            {
                UpdateCastScreen(rightScreenId, nameof(ScreenCastContract.CastRight));
                UpdateCastScreen(topScreenId, nameof(ScreenCastContract.CastTop));
            }
            if (AppInfo.Instance.IsWallSku)
            {
                UpdateCastScreen(topLeftScreenId, nameof(ScreenCastContract.CastTopLeft));
                UpdateCastScreen(topRightScreenId,  nameof(ScreenCastContract.CastTopRight));
            }

            LogHost.Default.Info($"Finished Updating Cast Screen(s)");
        }

        /// <summary>
        /// Moves the cast window registered under contract to the screen with screenId. It hides
        /// the window when no id is given or no screen has that id. Contracts without a registered
        /// Window are ignored, and errors are logged with the contract and screen.
        /// </summary>
        public void UpdateCastScreen(int? screenId, string contract)
        {
            // The pattern both checks the locator result and casts it; a null or non-Window
            // registration returns early.
            if ((Splat.Locator.Current.GetService<IScreenCast>(contract) as Window) is not Window window)
            {
                return;
            }
            Screen newDispScreen = default;
            if (screenId != null)
            {
                newDispScreen = Screen.AllScreens.FirstOrDefault(x => x.Id == screenId.Value);
            }

            try
            {
                if (newDispScreen != null)
                {
                    // GetWindowPlacement() will return the base size of the window with the save position and maximized/minimized state and this will cause the Window to go off screen on other devices (due to bigger monitor resolution)
                    // This issue is present on older versions of Windows and there is no way to fix unless we hardcode window positions/sizes 
                    // To work around the problem and also keep restoring the application window state we simply reset the Width/Height on the window whenever it is hidden and moved.
                    window.Width = 0;
                    window.Height = 0;
                    window.MoveToScreen(newDispScreen.Id);
                }
                else if (window.Visibility == Visibility.Visible)
                {
                    // Hidden only if it is currently visible.
                    window.Hide();
                }
            }
            catch (Exception ex)
            {
                var msg = (newDispScreen != null) ? $"Error moving {contract} screen to Screen#{newDispScreen.Id}" : $"Error hiding {contract} screen";
                this.Log().Error(ex, msg);
            }
        }

        /// <summary>
        /// Whether the window was maximized and resizable before entering full screen; this state
        /// is restored when leaving it.
        /// </summary>
        private bool wasMaximized;

        /// <summary>
        /// Entering full screen removes the border, makes the window non-resizable and maximizes
        /// it. Leaving restores the border and resizing, and returns to maximized or normal state.
        /// Leaving is skipped when the window is already Normal.
        /// </summary>
        public void FullScreen(bool setFullScreen)
        {
            if (setFullScreen)
            {
                // A NoResize window is treated as already full screen, so entering full screen
                // twice does not record maximized as the state to return to.
                wasMaximized = WindowState == WindowState.Maximized && (ResizeMode != ResizeMode.NoResize);
                WindowStyle = WindowStyle.None;
                // Setting Maximized when the window is already Maximized is no state change.
                // Passing through Minimized makes the maximize apply again with the border
                // removed.
                if (WindowState == WindowState.Maximized)
                {
                    WindowState = WindowState.Minimized;
                }
                ResizeMode = ResizeMode.NoResize;
                WindowState = WindowState.Maximized;
            }
            else
            {
                if (WindowState != WindowState.Normal)
                {
                    WindowStyle = WindowStyle.SingleBorderWindow;
                    WindowState = wasMaximized ? WindowState.Maximized : WindowState.Normal;
                    ResizeMode = ResizeMode.CanResize;
                }
            }
        }

        /// <summary>
        /// Maps radio buttons named DispatcherRB_0 to DispatcherRB_5 to dispatcher invoke modes 0
        /// to 5; any other name keeps the current mode. The debug configuration is reapplied in
        /// every case.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            var rb = (RadioButton)sender;
            if (rb != null)
            {
                if (rb.Name == "DispatcherRB_0")
                {
                    VideoRenderCameraWinRT.DispatcherInvokeMode = 0;
                }
                if (rb.Name == "DispatcherRB_1")
                {
                    VideoRenderCameraWinRT.DispatcherInvokeMode = 1;
                }
                if (rb.Name == "DispatcherRB_2")
                {
                    VideoRenderCameraWinRT.DispatcherInvokeMode = 2;
                }
                if (rb.Name == "DispatcherRB_3")
                {
                    VideoRenderCameraWinRT.DispatcherInvokeMode = 3;
                }
                if (rb.Name == "DispatcherRB_4")
                {
                    VideoRenderCameraWinRT.DispatcherInvokeMode = 4;
                }
                if (rb.Name == "DispatcherRB_5")
                {
                    VideoRenderCameraWinRT.DispatcherInvokeMode = 5;
                }
                VideoRenderCameraWinRT.SetDebugConfig();
            }
        }

        /// <summary>
        /// Copies the check box state into the renderer's static flag and reapplies the debug
        /// configuration. IsChecked.Value needs a two-state box.
        /// </summary>
        private void SwapBufferInsideLock_CB_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb != null)
            {
                VideoRenderCameraWinRT.SwapBufferInsideLock = cb.IsChecked.Value;
                VideoRenderCameraWinRT.SetDebugConfig();
            }
        }

        /// <summary>
        /// Same pattern for the subresource-region copy flag.
        /// </summary>
        private void UseSwapCopySubresourceRegion_CB_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb != null)
            {
                VideoRenderCameraWinRT.UseSwapCopySubresourceRegion = cb.IsChecked.Value;
                VideoRenderCameraWinRT.SetDebugConfig();
            }
        }

        private void UseOriginalCode_CB_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb != null)
            {
                VideoRenderCameraWinRT.UseOriginalCode = cb.IsChecked.Value;
                VideoRenderCameraWinRT.SetDebugConfig();
            }
        }

        /// <summary>
        /// Only reapplies the debug configuration; the check box state is not copied anywhere here.
        /// </summary>
        private void UseWPFSyncFlag_CB_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox sd)
            {
                VideoRenderCameraWinRT.SetDebugConfig();
            }
        }
    }
}
