/*
 * Hosts the shell's main content area. It binds its view model, keeps the left navigation column
 * and library visibility in step with workspace, clean-UI and full-screen state, and attaches cast
 * screens resolved from the Splat locator. Its main job is a throw gesture: when the view model's
 * throw control becomes Active, a snapshot of the hosted view appears and shrinks. Touch moves
 * record deltas, and release starts a per-frame fling. UpdateVelocity moves and slows the snapshot
 * until HitThrowBounds picks a screen contract, and UpdateScreenCast sends the visual there.
 * Subscriptions that live as long as the view go into disposables, while those that live for one
 * activation go into the WhenActivated disposable.
 */
using DevExpress.Xpf.Spreadsheet.Menu;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Fennedor.Controls;
using Fennedor.Core;
using Fennedor.Helpers;
using Fennedor.Input.Utility;
using Fennedor.Reactiv;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Controls.Interfaces;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Infrastructure;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Views;
using Fennedor.Services.Tools;

namespace Fennedor.Reactiv.Views
{
    public partial class ShellContentView : UserControl, IViewFor<ShellContentViewModel>, IActivatableView, IShellContentView, IWorkArea, IDisposable, IEnableLogger
    {
        /// <summary>
        /// Set in the constructor, so it refers to the most recently constructed view; constructing
        /// another replaces it.
        /// </summary>
        public static ShellContentView Instance;

        #region Properties
        /// <summary>
        /// Created in the constructor as an identity scale of 1, 1.
        /// </summary>
        public ScaleTransform Scale { get; private set; }
        /// <summary>
        /// Mirrors the rendered size, so it reads as zero width and height before the first layout
        /// pass.
        /// </summary>
        public Size ScreenSpaceDimensions => RenderSize;
        /// <summary>
        /// Looked up by the element name PART_ScatterView under ShellLayoutRoot the first time Tab
        /// or Ctrl+G needs it in Stage, then cached.
        /// </summary>
        public ScatterView Stage_ScatterView { get; private set; }
        /// <summary>
        /// Looked up by the element name Scribble_ScatterView on the first Scribble Tab press, then
        /// cached.
        /// </summary>
        public ScatterView Scribble_ScatterView { get; private set; }
        public bool FromFullScreen { get; private set; }
        /// <summary>
        /// Written from the full-screen service subscription on the dispatcher at Background
        /// priority.
        /// </summary>
        public bool IsFullScreen { get => isFullScreen; set => isFullScreen = value; }
        #endregion

        /// <summary>
        /// Guards Dispose so a second call, from the shutdown callback or from user code, does
        /// nothing.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Resolved at field initialisation, before the constructor body runs; used on activation
        /// to register the save-and-dispose callback.
        /// </summary>
        private readonly IApplicationShutdownService appShutdownService = Locator.Current.GetService<IApplicationShutdownService>();

        /// <summary>
        /// Contract string chosen by HitThrowBounds and read later by UpdateScreenCast to pick
        /// which screen receives the thrown visual.
        /// </summary>
        private string lastScreenContract;
        /// <summary>
        /// Bounds of the throw visual from the previous frame, used to work out which edge was
        /// crossed first at a corner. Null means there is no earlier sample.
        /// </summary>
        private Rect? previousThrowBounds;
        /// <summary>
        /// The left screen is resolved in every case. The right and top screens are resolved only
        /// with multiple monitors, and the top-left and top-right screens only on the wall SKU; the
        /// rest stay null.
        /// </summary>
        private ScreenCast sView, rightView, topView, topLeftView, topRightView;
        private bool isFullScreen;
        /// <summary>
        /// Created on each activation. It fires once, 2.5 seconds after the application is
        /// deactivated, to hide the dragging icon again.
        /// </summary>
        private DispatcherTimer DragDropIconTimer;
        /// <summary>
        /// Resolved from the locator on the first touch-up that needs it, then reused.
        /// </summary>
        private CustomPopupLayerService customPopUpService;
        /// <summary>
        /// Time of the last accepted touch-move sample; it drives the 16 ms throttle in
        /// Window_PreviewTouchMove.
        /// </summary>
        private DateTime lastSampleTime;

        /// <summary>
        /// A dependency property, so the view model can be set from XAML and observed through
        /// WhenAnyValue.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register
                (
                    name: "ViewModel",
                    propertyType: typeof(ShellContentViewModel),
                    ownerType: typeof(ShellContentView)
                );

        public ShellContentViewModel ViewModel
        {
            get { return (ShellContentViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        /// <summary>
        /// Explicit IViewFor implementation. Assigning an object that is not a
        /// ShellContentViewModel throws InvalidCastException, while null passes through.
        /// </summary>
        object ReactiveUI.IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (ShellContentViewModel)value; }
        }

        /// <summary>
        /// Holds subscriptions that live as long as the view, including the WhenActivated
        /// registration. Dispose(true) disposes it and sets it to null.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        public ShellContentView()
        {
            InitializeComponent();
            // The static reference is published before any subscription is set up.
            Instance = this;
            
            // Mirrors ViewModel into DataContext so that XAML bindings follow every view model
            // swap.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            // Each non-null view model gets its Items bound to the webcam scatter view; each of
            // these bindings is added to the view-lifetime disposables.
            this.WhenAnyValue(x => x.ViewModel)?.Subscribe((vm) =>
            {
                if (vm != null)
                {
                    vm.WhenAnyValue(y => y.Items)
                        .BindTo(PART_ScatterView_WebCams, y => y.ItemsSource)
                        .DisposeWith(disposables);
                }
            }).DisposeWith(disposables);
            // The as-cast yields null when the registered service is not a ScreenCast.
            sView = Locator.Current.GetService<IScreenCast>("CastLeft") as ScreenCast;
            Scale = new ScaleTransform(1, 1);
            // Extra cast screens exist only with multiple monitors, and the two top corners only
            // on the wall SKU.
            if (AppInfo.Instance.UseMultiMon)
            {
                rightView = Locator.Current.GetService<IScreenCast>("CastRight") as ScreenCast;
                topView = Locator.Current.GetService<IScreenCast>("CastTop") as ScreenCast;
                if (AppInfo.Instance.IsWallSku)
                {
                    topLeftView = Locator.Current.GetService<IScreenCast>("CastTopLeft") as ScreenCast;
                    topRightView = Locator.Current.GetService<IScreenCast>("CastTopRight") as ScreenCast;
                }
            }

            // The body runs on every activation, and everything added to waDisposable is disposed
            // on deactivation, so handlers and timers here are rebuilt each time.
            this.WhenActivated(waDisposable =>
            {
                // Captured per activation. It stays null until the first workspace entry, so
                // leaving a workspace that was never entered in this activation restores nothing.
                bool? wasInFullScreen = null;

                // Entering a workspace forces player full screen and remembers the earlier value.
                // For example, FullScreen false becomes true with false remembered, and leaving
                // sets it back to false. The restore runs only while FullScreen is still true and
                // a value was remembered.
                ViewModel?.WhenAnyValue(x => x.InWorkspace)
                    .Subscribe(inWorkspace =>
                    {
                        var playerSettings = Locator.Current.GetService<PlayerSettings>();
                        if (inWorkspace)
                        {
                            wasInFullScreen = playerSettings.FullScreen;
                            playerSettings.FullScreen = true;
                        }
                        else
                        {
                            if (playerSettings.FullScreen && wasInFullScreen != null)
                                playerSettings.FullScreen = (bool)wasInFullScreen;
                        }
                    })
                    .DisposeWith(waDisposable);

                // The subscription above tolerates a null view model through ?.; everything below
                // it assumes a view model.
                if (ViewModel == null)
                    return;

                // The nav column is 0 wide only when clean UI is on and a workspace is open; every
                // other combination gives 60. The width is posted at Background priority so it is
                // set on the UI thread after pending layout.
                Observable.CombineLatest(
                    ViewModel
                        .WhenAnyValue(x => x.InWorkspace),
                    Locator.Current.GetService<PlayerSettings>()
                        .WhenAnyValue(x => x.UseCleanUI),
                        (inWorkspace, useCleanUI) => new { inWorkspace, useCleanUI })
                            .Subscribe(x =>
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    if (x.useCleanUI)
                                    {
                                        if (x.inWorkspace)
                                            LeftSideColumn.Width = new GridLength(0);
                                        else
                                            LeftSideColumn.Width = new GridLength(60);
                                    }
                                    else
                                        LeftSideColumn.Width = new GridLength(60);
                                }), DispatcherPriority.Background);
                            })
                            .DisposeWith(waDisposable);

                // When a scatter item goes full screen, the nav is collapsed and its column
                // zeroed. On exit the nav is shown again, but the column goes back to 60 only when
                // clean UI is off; otherwise it keeps its zero width.
                Locator.Current.GetService<FullScreenService>()
                    .IsScatterItemFullScreenObservable
                    .Subscribe(x =>
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (x.IsFullScreen)
                            {
                                LeftSideColumn.Width = new GridLength(0);
                                LeftSideNav.Visibility = Visibility.Collapsed;
                            }
                            else
                            {
                                // add in check for clean UI.
                                if (!Locator.Current.GetService<PlayerSettings>().UseCleanUI)
                                    LeftSideColumn.Width = new GridLength(60);

                                LeftSideNav.Visibility = Visibility.Visible;
                            }

                            // Updated after the layout change, inside the same dispatcher call.
                            IsFullScreen = x.IsFullScreen;

                        }), DispatcherPriority.Background);
                    })
                    .DisposeWith(waDisposable);

                // Requests to add a scatter item are handled on the main thread. A null event, or
                // one without a media item view, is ignored.
                MessageBus.Current.Listen<AddScatterViewItemEvent>()
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(e =>
                    {
                        if (e?.MediaItemView == null)
                            return;

                        ScatterViewHelper.GenerateScatterItemFromFilePath(this, e.MediaItemView);
                    })
                    .DisposeWith(waDisposable);

                ViewModel?.Items
                    ?.ItemsAdded
                    ?.Subscribe(x =>
                    {
                        
                    })?.DisposeWith(disposables);

                // The library state drives both the webcam layer and the library panel; any state
                // other than Hide shows both.
                ViewModel?
                    .WhenAnyValue(x => x.ShowLibrary)
                    .Subscribe(x =>
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Hidden rather than Collapsed, so the webcam layer keeps its layout
                            // while the library is hidden (outside a workspace).
                            PART_ScatterView_WebCams.Visibility = (x == LibraryState.Hide) ? Visibility.Hidden : Visibility.Visible;
                            // The library is collapsed so it gives up its layout space, unlike the
                            // webcam layer above.
                            Part_Library.Visibility = (x == LibraryState.Hide) ? Visibility.Collapsed : Visibility.Visible;
                        }), DispatcherPriority.Background);
                    }).DisposeWith(waDisposable);
            

                // The view must be inside a Window when it is activated, because the handler is
                // attached to the result without a null check.
                Window window = Window.GetWindow(this);
                // Handles Ctrl+N; the Disposable.Create at the end of this block detaches it on
                // deactivation.
                window.PreviewKeyDown += Window_PreviewKeyDown;

                // Window touch, mouse-leave and application activation handlers live only while a
                // workspace is open. WhenAnyValue also emits the starting value, so a starting
                // false first runs the detach branch; removing handlers that were never attached
                // does nothing.
                ViewModel?
                    .WhenAnyValue(x => x.InWorkspace)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(x =>
                    {
                        var w = Window.GetWindow(this);

                        if (x)
                        {
                            w.PreviewTouchMove += Window_PreviewTouchMove;
                            w.PreviewTouchUp += Window_PreviewTouchUp;
                            w.MouseLeave += Window_MouseLeave;
                            Application.Current.Activated += Application_Activated;
                            Application.Current.Deactivated += Application_Deactivated;
                        }
                        else
                        {
                            // Leaving the workspace also removes the conference cameras from the
                            // webcam layer.
                            PART_ScatterView_WebCams?.RemoveAllConfCams();

                            w.PreviewTouchMove -= Window_PreviewTouchMove;
                            w.PreviewTouchUp -= Window_PreviewTouchUp;
                            w.MouseLeave -= Window_MouseLeave;  
                            Application.Current.Activated -= Application_Activated;
                            Application.Current.Deactivated -= Application_Deactivated;
                        }
                    }).DisposeWith(waDisposable);

                // Leaving a workspace blanks every cast screen that exists.
                MessageBus.Current.Listen<LeavingWorkspaceEvent>()
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(a => ClearCastScreens())
                    .DisposeWith(waDisposable);

                // Drag and drop is enabled whenever a workspace is open or the current page is the
                // main menu, and this is recalculated on every app switch. Outside a workspace,
                // the dragging icon is also forced off.
                AppInfo.Instance.WhenAnyValue(x => x.CurrentApp)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(x => 
                    {
                        ViewModel.EnableDragDrop = ViewModel.InWorkspace || ViewModel.CurrentViewModel is MainMenuViewModel;
                        
                        if (!ViewModel.InWorkspace)
                        {
                            ViewModel.ShowDraggingIcon = false;
                        }
                    })
                    .DisposeWith(waDisposable);

                // A new timer is built on each activation, and its Tick handler hides the icon and
                // stops the timer.
                DragDropIconTimer = new DispatcherTimer();
                DragDropIconTimer.Tick += DisableDragDropIcon;
                DragDropIconTimer.Interval = TimeSpan.FromSeconds(2.5);

                // The ancestor Grid named Root is the visual every cast screen mirrors by default.
                var mainWindow = Util.GetVisualAncestor<Grid>(this, "Root");
                // Local copies used by the ScreenMirror handler below; the top and right copies
                // stay null without multiple monitors.
                var sCast = Locator.Current.GetService<IScreenCast>("CastLeft") as ScreenCast;
                ScreenCast topCast = null, rightCast = null;

                if (AppInfo.Instance.UseMultiMon)
                {
                    topCast = Locator.Current.GetService<IScreenCast>("CastTop") as ScreenCast;
                    rightCast = Locator.Current.GetService<IScreenCast>("CastRight") as ScreenCast;

                    // Each screen is pointed at the root grid and switched off; null screens are
                    // skipped by InitializeCastScreen.
                    InitializeCastScreen(topCast, mainWindow);
                    InitializeCastScreen(rightCast, mainWindow);
                    InitializeCastScreen(topLeftView, mainWindow);
                    InitializeCastScreen(topRightView, mainWindow);
                }

                InitializeCastScreen(sCast, mainWindow);

                if (ViewModel != null)
                {
                    // Each ScreenMirror message names a contract and an on/off flag. The matching
                    // screen switches between Mirror and Off. The two corner contracts are
                    // honoured only on the wall SKU, and unknown contracts are ignored.
                    ViewModel.ScreenMirror
                        .SubscribeOn(RxApp.MainThreadScheduler)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(screenInfo =>
                        {
                            if (screenInfo.CastScreenContract == "CastLeft")
                            {
                                if (sCast != null)
                                    sCast.ActiveVisual = screenInfo.Turnon ? ScreenActive.Mirror : ScreenActive.Off;
                            }
                            else if (screenInfo.CastScreenContract == "CastTop")
                            {
                                if (topCast != null)
                                    topCast.ActiveVisual = screenInfo.Turnon ? ScreenActive.Mirror : ScreenActive.Off;
                            }
                            else if (screenInfo.CastScreenContract == "CastRight")
                            {
                                if (rightCast != null)
                                    rightCast.ActiveVisual = screenInfo.Turnon ? ScreenActive.Mirror : ScreenActive.Off;
                            }
                            else if (screenInfo.CastScreenContract == "CastTopLeft" && AppInfo.Instance.IsWallSku)
                            {
                                if (topLeftView != null)
                                    topLeftView.ActiveVisual = screenInfo.Turnon ? ScreenActive.Mirror : ScreenActive.Off;
                            }
                            else if (screenInfo.CastScreenContract == "CastTopRight" && AppInfo.Instance.IsWallSku)
                            {
                                if (topRightView != null)
                                    topRightView.ActiveVisual = screenInfo.Turnon ? ScreenActive.Mirror : ScreenActive.Off;
                            }
                        })
                        .DisposeWith(waDisposable);
                }

                // One easing instance is shared by the show and hide animations, and its mode is
                // switched before each use.
                var ease = new BackEase
                {
                    EasingMode = EasingMode.EaseOut
                };

                // The view model must exist here, because it is read without ?.. A null throw
                // control turns off all throw handling for this activation.
                var throwToCast = ViewModel.ThrowToCastControl;
                if (throwToCast != null)
                {
                    // Active true shows the snapshot and shrinks it to a quarter of its size.
                    // Active false shrinks it to nothing and then collapses the canvas.
                    throwToCast
                        .WhenAnyValue(x => x.Active)
                        .Subscribe(async active =>
                        {
                            if (active)
                            {
                                // Get Screen image
                                var screenVisual = GetScreenVisual();
                                // Assigning null first means the property passes through a
                                // different value even when GetScreenVisual returns the same
                                // object as last time.
                                throwToCast.DefaultVisual = null;
                                throwToCast.DefaultVisual = screenVisual;

                                if (screenVisual != null)
                                {
                                    throwToCast.CastThumb = screenVisual;
                                    throwToCast.CastThrowVisual = screenVisual;
                                }

                                // Stops any fling still running from a previous throw before the
                                // new one starts.
                                SubscribeToCompositionTargetRendering(false);

                                if (ScreenCastThrowCanvas.Visibility == Visibility.Collapsed)
                                    ScreenCastThrowCanvas.Visibility = Visibility.Visible;

                                // Awaiting an empty callback at Render priority lets the
                                // dispatcher run pending layout and render work for the canvas
                                // that was just made visible before continuing.
                                await Dispatcher.InvokeAsync(() =>
                                {

                                }, DispatcherPriority.Render);

                                // Active is checked again because it may have turned false during
                                // the await.
                                if (throwToCast.Active)
                                {
                                    // Falls back to the default visual when the snapshot was null
                                    // and no earlier thumbnail exists.
                                    throwToCast.CastThumb ??= throwToCast.DefaultVisual;

                                    UpdateThrowVisualSize();

                                    var startPosition = throwToCast.StartPosition;

                                    // Called before X and Y are written directly; in WPF an
                                    // animation still holding a property would hide a locally set
                                    // value.
                                    UIAnimationHelper.ReleaseAnimationFromTransform(ScreenCastThrowTrans, ScreenCastThrowScale, null);
                                    ScreenCastThrowTrans.X = startPosition.X;
                                    ScreenCastThrowTrans.Y = startPosition.Y;

                                    // Forces layout so that the bounds read next reflect the new
                                    // start position.
                                    UpdateLayout();

                                    // Seeds the previous-frame bounds, so that a fling reaching a
                                    // corner on its first frame still has a sample to compare
                                    // against.
                                    previousThrowBounds = Util.BoundsRelativeTo(ScreenCastScalableInnerItem, this);

                                    // Grows into place over 300 ms to a quarter of its size, with
                                    // a BackEase that overshoots slightly before settling.
                                    int duration = 300;
                                    double scale = 0.25;

                                    ease.EasingMode = EasingMode.EaseOut;
                                    UIAnimationHelper.ScaleTransformToAnimator(ScreenCastThrowScale, scale, scale, duration, ease);
                                }
                            }
                            else
                            {
                                // Clears the corner-tracking sample so the next throw starts
                                // fresh.
                                previousThrowBounds = null;

                                int duration = 250;
                                int scale = 0;

                                ease.EasingMode = EasingMode.EaseIn;
                                UIAnimationHelper.ScaleTransformToAnimator(ScreenCastThrowScale, scale, scale, duration, ease);

                                // Waits for the 250 ms shrink to finish before collapsing the
                                // canvas, so the animation is not cut off.
                                await Task.Delay(duration);
                                ScreenCastThrowCanvas.Visibility = Visibility.Collapsed;
                            }
                        })
                        .DisposeWith(waDisposable);

                    // Switching between mirror and page mode, or a new page size, resizes the
                    // visual; layout is forced only while a throw is showing.
                    throwToCast
                        .WhenAnyValue(x => x.IsMirror, x => x.ThrowVisualSize)
                        .Subscribe(a =>
                        {
                            UpdateThrowVisualSize();
                            if (throwToCast.Active)
                                UpdateLayout();
                        })
                        .DisposeWith(waDisposable);
                }

                // Not added to waDisposable: it disposes itself on the first true InWorkspace
                // value, so InitHotkeyBehavior runs once per activation that reaches a workspace.
                IDisposable tempDisp = null;
                tempDisp = ViewModel.WhenAnyValue(z => z.InWorkspace)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(inWorkspace =>
                    {
                        if (inWorkspace)
                        {
                            InitHotkeyBehavior();
                            tempDisp.Dispose();
                        }
                    });

                // Registered on every activation. At shutdown it saves through the view model on
                // the UI thread and then disposes this view; the async lambda's Task is awaited,
                // so the save finishes before Dispose.
                appShutdownService.RegisterShutdownCallbackAsync(async x =>
                {
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await ViewModel.SaveOnAppExitAsync();
                        Dispose();
                    });
                });

                // Pairs with the PreviewKeyDown attachment above, so reactivation does not stack
                // handlers.
                Disposable.Create(() => window.PreviewKeyDown -= Window_PreviewKeyDown)
                    .DisposeWith(waDisposable);
            }).DisposeWith(disposables);

            // Initialised so the first touch move is compared against construction time.
            lastSampleTime = DateTime.Now;
        }

        /// <summary>
        /// A pointer leaving the window during a throw counts as a release. Only a throw with a
        /// live touch, meaning TouchId is not -1, is ended, and the fling starts from the velocity
        /// recorded so far.
        /// </summary>
        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            var throwCtrl = ViewModel.ThrowToCastControl;
            if (throwCtrl?.Active == true)
            {
                if (throwCtrl.TouchId != -1)
                {
                    // Simulate end of touch
                    throwCtrl.End();
                    throwCtrl.LastTouchPos = null;
                    throwCtrl.Deltas.Clear();
                    SubscribeToCompositionTargetRendering(true);
                }
            }
        }

        /// <summary>
        /// The handler is always removed first, so it can never be attached twice; true attaches it
        /// again and false just stops the per-frame fling. Removing a handler that is not attached
        /// does nothing.
        /// </summary>
        private void SubscribeToCompositionTargetRendering(bool subscribe)
        {
            CompositionTarget.Rendering -= UpdateVelocity;
            if (subscribe == true)
            {
                CompositionTarget.Rendering += UpdateVelocity;
            }
        }

        /// <summary>
        /// A touch-up outside the popup host hides the custom popup, and an active throw is
        /// released into a fling. The throw control is read without a null check.
        /// </summary>
        private void Window_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            if (!CustomPopUpHost.IsMouseOver)
            {
                if (customPopUpService != null)
                {
                    customPopUpService.ShowPopup = false;
                }
                else
                {
                    customPopUpService = Locator.Current.GetService<CustomPopupLayerService>();
                    if (customPopUpService != null)
                    {
                        customPopUpService.ShowPopup = false;
                    }
                }
            }

            ThrowToCastController throwToCast = ViewModel.ThrowToCastControl;
            if (throwToCast.Active)
            {
                // A mouse-driven touch released outside this view may leave Velocity at zero. In
                // that case the older of the two stored deltas is used. For example, with Deltas
                // [(5,-3),(4,-2)] and velocity (0,0), velocity becomes (5,-3).
                if ((e.Device is MouseTouchDevice) && !IsMouseOver)
                {
                    // If mouse TouchUp value is out of bounds just use the last Delta as the velocity
                    if (throwToCast.Velocity.X == 0.0 && throwToCast.Velocity.Y == 0.0 && throwToCast.Deltas.Count > 0)
                    {
                        throwToCast.Velocity.X = throwToCast.Deltas[0].X;
                        throwToCast.Velocity.Y = throwToCast.Deltas[0].Y;
                    }
                }

                // Simulate end of touch
                throwToCast.End();
                throwToCast.LastTouchPos = null;
                throwToCast.Deltas.Clear();
                // Starts UpdateVelocity on every rendered frame until the fling stops or reaches
                // an edge.
                SubscribeToCompositionTargetRendering(true);
            }
        }

        /// <summary>
        /// Ctrl+N toggles ShowTeanmsNoiseDebugUI when Shift is also held, and
        /// TeamsNoiseOverlayRunning otherwise. It does nothing unless DataContext implements
        /// IShellContentViewModel, and the key is left unhandled.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.N && (System.Windows.Input.Keyboard.IsKeyDown(Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                if (this.DataContext is IShellContentViewModel shellContentViewModel)
                {
                    if (System.Windows.Input.Keyboard.IsKeyDown(Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(Key.RightShift))
                    {
                        shellContentViewModel.ShowTeanmsNoiseDebugUI = !shellContentViewModel.ShowTeanmsNoiseDebugUI;
                    }
                    else
                    {
                        shellContentViewModel.TeamsNoiseOverlayRunning = !shellContentViewModel.TeamsNoiseOverlayRunning;
                    }
                }
            }
        }

        /// <summary>
        /// Tracks only the touch that owns the throw. It moves the visual to the finger and records
        /// the step as the previous position minus the current one, which UpdateVelocity later
        /// subtracts. For example, moving from (100,200) to (110,190) gives delta (-10,10), and the
        /// fling then keeps heading right and up.
        /// </summary>
        private void Window_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            if (ViewModel == null)
                return;

            ThrowToCastController throwToCast = ViewModel.ThrowToCastControl;
            if (throwToCast.Active && throwToCast.TouchId == e.TouchDevice.Id)
            {
                // Add a throttle to allow for better accuracy in fast motion
                if ((DateTime.Now - lastSampleTime).TotalMilliseconds < 16.0)
                    return;

                TouchPoint touchPoint = e.GetTouchPoint(this);

                if (touchPoint == null)
                    return;

                Point point = touchPoint.Position;
                Vector lastTouchPos = new Vector(point.X, point.Y);

                lastSampleTime = DateTime.Now;

                // On the first sample there is no earlier point, so the current one is used and
                // that step's delta is zero.
                if (!throwToCast.LastTouchPos.HasValue)
                    throwToCast.LastTouchPos = lastTouchPos;

                ScreenCastThrowTrans.X = point.X;
                ScreenCastThrowTrans.Y = point.Y;

                throwToCast.DeltaX = throwToCast.LastTouchPos.Value.X - lastTouchPos.X;
                throwToCast.DeltaY = throwToCast.LastTouchPos.Value.Y - lastTouchPos.Y;

                // Keeps at most two deltas: once two are stored, the oldest is dropped before the
                // new one is added, so Deltas[0] is always the older sample.
                if (throwToCast.Deltas.Count > 1)
                {
                    throwToCast.Deltas.RemoveAt(0);
                }

                throwToCast.Deltas.Add(new Point(throwToCast.DeltaX, throwToCast.DeltaY));
                throwToCast.Velocity = new Point(throwToCast.DeltaX, throwToCast.DeltaY);

                throwToCast.LastTouchPos = lastTouchPos;
            }
        }

        /// <summary>
        /// Joins the MainCanvas children of every given scatter view, newest LastTimeTouched first.
        /// Views with null children are skipped, and an empty or all-null input gives an empty
        /// ordered sequence. Every child must be a ScatterViewItem, because Cast throws
        /// InvalidCastException on any other element.
        /// </summary>
        public static IOrderedEnumerable<ScatterViewItem> CombinedScatterViewItemsListOrdered(ScatterView[] scatterViews)
        {
            List<ScatterViewItem> scatterViewItems = null;
            foreach (var sv in scatterViews)
            {
                var items = sv.MainCanvas.Children;
                if (scatterViewItems == null)
                {
                    scatterViewItems = items?.Cast<ScatterViewItem>().ToList();
                }
                else
                {
                    var tempArray = items?.Cast<ScatterViewItem>().ToArray();
                    if (tempArray != null)
                    {
                        scatterViewItems.AddRange(tempArray);
                    }
                }
            }

            if (scatterViewItems == null)
            {
                // OrderBy on a constant key only wraps the empty sequence to fit the
                // IOrderedEnumerable return type.
                return Enumerable.Empty<ScatterViewItem>().OrderBy(x => 1);
            }

            var itemsOlder = scatterViewItems
                .OrderByDescending(x => x.LastTimeTouched);

            if (itemsOlder.Count() > 0)
                return itemsOlder;

            return Enumerable.Empty<ScatterViewItem>().OrderBy(x => 1);
        }

        /// <summary>
        /// The stage and annotation view models are captured once, while the annotation control is
        /// searched for again until found. On each full-screen change, the annotation layer is
        /// collapsed only when an item is full screen and annotation does not have
        /// FullScreenEnabled.
        /// </summary>
        private void InitHotkeyBehavior()
        {
            AnnotationView stageAnnotationControl = VisualUtility.FindChild(this, "AnnotationControl") as AnnotationView;
            StageViewModel stageViewModel = ViewModel.StageViewModel;
            AnnotationViewModel stageAnnotationVM = stageViewModel.AnnotationViewModel;

            Locator.Current.GetService<FullScreenService>()
                    .IsScatterItemFullScreenObservable
                    .Subscribe(x =>
                    {
                        if (stageAnnotationControl == null)
                        {
                            stageAnnotationControl = VisualUtility.FindChild(this, "AnnotationControl") as AnnotationView;
                        }
                        if (stageAnnotationControl == null)
                        {
                            return;
                        }
                        if (stageViewModel == null)
                        {
                            return;
                        }
                        if (stageAnnotationVM == null)
                        {
                            return;
                        }

                        if (x.IsFullScreen && !stageAnnotationVM.FullScreenEnabled)
                        {
                            stageAnnotationControl.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            stageAnnotationControl.Visibility = Visibility.Visible;
                        }
                    })
                    .DisposeWith(disposables);
        }

        /// <summary>
        /// These shortcuts apply only while a workspace is open. Modifiers are compared exactly,
        /// so, for example, Ctrl+Shift+R matches nothing. Tab with no modifier moves forward and
        /// Shift+Tab moves back; any other modifier leaves Tab to WPF.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (ViewModel is null || !(ViewModel.InWorkspace))
                return;

            if (e.Key == Key.Tab)
            {
                bool moveForward;

                if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
                {
                    moveForward = true;
                }
                else if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Shift)
                {
                    moveForward = false;
                }
                else
                {
                    return;
                }
                // Stage and Wallpaper share the stage focus ring; in other apps Tab is not marked
                // handled, so normal focus navigation applies.
                if (AppInfo.Instance.CurrentApp == AppID.Stage || AppInfo.Instance.CurrentApp == AppID.Wallpaper)
                {
                    MoveStageFocus(moveForward);
                    e.Handled = true;
                }
                else if (AppInfo.Instance.CurrentApp == AppID.Scribble)
                {
                    MoveScribbleFocus(moveForward);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.R && System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Repeats from a held key are ignored so one press starts one recording. When
                // recording is not allowed, the early return leaves the key unhandled.
                if (!e.IsRepeat)
                {
                    var playerSettings = Locator.Current.GetService<PlayerSettings>();
                    if (!playerSettings.AllowScreenRecord)
                        return;

                    var library = AppInfo.Instance.CurrentLibraryVM;
                    // The empty error handler keeps a failing command from throwing through the
                    // subscription.
                    library?.ScreenRecordCommand.Execute().Subscribe(_ => { }, _ => { });
                }
                e.Handled = true;
            }
            else if (e.Key == Key.G && System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Ctrl+G arranges the stage items only in Stage, but the key is marked handled in
                // every app.
                if (!e.IsRepeat && AppInfo.Instance.CurrentApp == AppID.Stage)
                {
                    if (this.Stage_ScatterView == null)
                    {
                        this.Stage_ScatterView = VisualUtility.FindChild(this.ShellLayoutRoot, "PART_ScatterView") as ScatterView;
                    }
                    
                    this.Stage_ScatterView?.GridStack();
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// The focus ring is the visible stage items, then the visible webcams, then the background
        /// view. When nothing in the ring has keyboard focus, the first entry is focused. The
        /// result is the value returned by Focus.
        /// </summary>
        private bool MoveStageFocus(bool forward)
        {
            if (this.Stage_ScatterView == null)
            {
                this.Stage_ScatterView = VisualUtility.FindChild(this.ShellLayoutRoot, "PART_ScatterView") as ScatterView;
            }
            var eeFirstScatterChildren = this.Stage_ScatterView?.MainCanvas?.Children?.OfType<UIElement>().Where(x => x.IsVisible) ?? Enumerable.Empty<UIElement>();

            var eeWebcams = PART_ScatterView_WebCams.MainCanvas?.Children?.OfType<UIElement>().Where(x => x.IsVisible) ?? Enumerable.Empty<UIElement>();

            UIElement eeBackgroundView = VisualUtility.FindChild(this.ShellLayoutRoot, "BackgroundView") as UIElement;

            var tabOrder = eeFirstScatterChildren
                .Concat(eeWebcams)
                .Append(eeBackgroundView)
                .ToList();

            UIElement currentFocus = tabOrder.FirstOrDefault(x => x.IsKeyboardFocusWithin);
            var currentIndex = tabOrder.IndexOf(currentFocus);
            if (currentFocus == null || currentIndex == -1)
            {
                return tabOrder[0].Focus();
            }
            // Wraps at both ends. With 4 entries, forward from index 3 goes to 0, and backward
            // from 0 goes to 3.
            var newFocusIndex = forward ?
                currentIndex == tabOrder.Count - 1 ? 0 : currentIndex + 1
                : currentIndex == 0 ? tabOrder.Count - 1 : currentIndex - 1;

            return tabOrder[newFocusIndex].Focus();
        }

        /// <summary>
        /// Same ring logic as MoveStageFocus, using the visible scribble items, then the visible
        /// webcams, then the element named ScrollViewer.
        /// </summary>
        private bool MoveScribbleFocus(bool forward)
        {
            if (this.Scribble_ScatterView == null)
            {
                this.Scribble_ScatterView = VisualUtility.FindChild(this.ShellLayoutRoot, "Scribble_ScatterView") as ScatterView;
            }
            var scribbleItems = this.Scribble_ScatterView?.MainCanvas?.Children?.OfType<UIElement>().Where(x => x.IsVisible) ?? Enumerable.Empty<UIElement>();
            
            var webcamsItems = PART_ScatterView_WebCams.MainCanvas?.Children?.OfType<UIElement>().Where(x => x.IsVisible) ?? Enumerable.Empty<UIElement>();

            var scrollViewer = VisualUtility.FindChild(this.ShellLayoutRoot, "ScrollViewer") as UIElement;

            var tabOrder = scribbleItems
                .Concat(webcamsItems)
                .Append(scrollViewer)
                .ToList();

            var currentFocus = tabOrder.FirstOrDefault(x => x.IsKeyboardFocusWithin);
            var currentIndex = tabOrder.IndexOf(currentFocus);
            
            if (currentFocus == null || currentIndex == -1)
            {
                return tabOrder[0].Focus();
            }
            var newFocusIndex = forward ?
                currentIndex == tabOrder.Count - 1 ? 0 : currentIndex + 1
                : currentIndex == 0 ? tabOrder.Count - 1 : currentIndex - 1;

            return tabOrder[newFocusIndex].Focus();
        }

        /// <summary>
        /// Points a screen at the visual it mirrors and starts it switched off; a null screen is
        /// ignored.
        /// </summary>
        private void InitializeCastScreen(ScreenCast screen, Visual castVisual)
        {
            if (screen != null)
            {
                screen.MirrorVisual = castVisual;
                screen.ActiveVisual = ScreenActive.Off;
            }
        }

        private void ClearCastScreens()
        {
            // The left screen is used without a null check, so CastLeft must resolve to a
            // ScreenCast; the others are optional.
            sView.ClearCast();
            topView?.ClearCast();
            rightView?.ClearCast();
            topLeftView?.ClearCast();
            topRightView?.ClearCast();
        }

        /// <summary>
        /// Runs once per rendered frame during a fling. The bounds check happens before the move.
        /// When both velocity components are under 1 pixel, or an edge is hit, velocity is zeroed,
        /// the per-frame handler is removed and the cast is resolved, so no further movement
        /// happens.
        /// </summary>
        private void UpdateVelocity(object sender, EventArgs e)
        {
            ThrowToCastController throwToCast = ViewModel.ThrowToCastControl;
            bool hitThrowBounds = HitThrowBounds();

            if ((Math.Abs(throwToCast.Velocity.X) < 1 && Math.Abs(throwToCast.Velocity.Y) < 1)
                || hitThrowBounds)
            {
                throwToCast.Velocity = new Point(0, 0);
                SubscribeToCompositionTargetRendering(false);
                UpdateScreenCast(hitThrowBounds);
            }

            // Each frame moves four times the velocity and then scales the velocity by Drag. For
            // example, with velocity (10,0) and Drag 0.9, moves are 40, 36, 32.4 pixels and so on,
            // and the fling stops after 22 decays, once 10×0.9^22 ≈ 0.98 drops below 1.
            ScreenCastThrowTrans.X -= throwToCast.Velocity.X * 4;
            ScreenCastThrowTrans.Y -= throwToCast.Velocity.Y * 4;

            double x = throwToCast.Velocity.X * throwToCast.Drag;
            double y = throwToCast.Velocity.Y * throwToCast.Drag;

            throwToCast.Velocity = new Point(x, y);
        }

        /// <summary>
        /// Does nothing unless a throw is active. In mirror mode the item takes this view's size;
        /// otherwise it uses ThrowVisualSize when both sides exceed 1. For example, 800×600 puts
        /// the scale centre at (400,300) and the offset translate at (-400,-300).
        /// </summary>
        private void UpdateThrowVisualSize()
        {
            var throwToCast = ViewModel.ThrowToCastControl;
            if (!throwToCast.Active)
                return;

            double width = ActualWidth;
            double height = ActualHeight;

            if (!throwToCast.IsMirror)
            {
                Size size = throwToCast.ThrowVisualSize;
                if (size.Width > 1 && size.Height > 1)
                {
                    width = size.Width;
                    height = size.Height;
                }
            }

            ScreenCastScalableInnerItem.Width = width;
            ScreenCastScalableInnerItem.Height = height;

            double centerX = width * 0.5;
            double centerY = height * 0.5;
            ScreenCastThrowScale.CenterX = centerX;
            ScreenCastThrowScale.CenterY = centerY;
            ScreenCastOffsetTrans.X = -centerX;
            ScreenCastOffsetTrans.Y = -centerY;
        }

        /// <summary>
        /// Reads the throw visual's bounds in this view's coordinates and returns true once the
        /// left, top or right edge is reached; the bottom edge is never tested. On a hit it records
        /// the chosen contract; otherwise it stores the bounds for the next frame.
        /// </summary>
        private bool HitThrowBounds()
        {
            LibraryViewModel library = AppInfo.Instance.CurrentLibraryVM;

            Rect throwBounds = Util.BoundsRelativeTo(ScreenCastScalableInnerItem, this);

            // if use multimon true
            if (AppInfo.Instance.UseMultiMon)
            {
                bool hLeft = throwBounds.Left <= 0;
                bool hTop = throwBounds.Top <= 0;
                bool hRight = throwBounds.Right >= ActualWidth;

                bool hBounds = hTop || hLeft || hRight;
                if (!hBounds)
                {
                    previousThrowBounds = throwBounds;
                    return false;
                }

                #region MultiMon
                #region Setup

                // Whether each neighbouring screen is active decides the target at a corner. A
                // missing screen counts as inactive, and the two top corners are considered only
                // on the wall SKU.
                bool isTopScreenActive = topView?.IsActive ?? false;
                bool isLeftScreenActive = sView?.IsActive ?? false;
                bool isRightScreenActive = rightView?.IsActive ?? false;
                // WallSKU specific 
                bool isTopLeftScreenActive = AppInfo.Instance.IsWallSku ? topLeftView?.IsActive ?? false : false;
                bool isTopRightScreenActive = AppInfo.Instance.IsWallSku ? topRightView?.IsActive ?? false : false;

                // Local helper that records the contract in this view and on the current library
                // view model, so the library view model must exist on this path.
                bool SetCastAndReturn(string contract)
                {
                    lastScreenContract = contract;
                    library.recentScreenCastContract = lastScreenContract;
                    previousThrowBounds = throwBounds;
                    return true;
                }
                #endregion

                // Top-left corner: an active top-left screen wins first. Next, if both top and
                // left are active, the edge crossed earlier wins. Failing that, the single active
                // one wins, and when neither is active the choice is CastTop.
                if (hTop && hLeft)
                {
                    // Wall-sku
                    if (isTopLeftScreenActive)
                    {
                        return SetCastAndReturn("CastTopLeft");
                    }

                    var hasActiveT = isTopScreenActive || isLeftScreenActive;
                    if (hasActiveT)
                    {
                        if (isTopScreenActive && isLeftScreenActive)
                        {
                            // Each fraction is the share of the last frame's step taken before
                            // crossing its edge. It is 0 when the edge was already crossed and 1
                            // when it was not crossed this frame. With no earlier sample both are
                            // 0, and the tie goes to CastTop.
                            double previousFractionTop = 1;
                            double previousFractionLeft = 1;
                            if (previousThrowBounds == null)
                            {
                                previousFractionTop = 0;
                                previousFractionLeft = 0;
                            }
                            else
                            {
                                var prevTop = previousThrowBounds.Value.Top;
                                var prevLeft = previousThrowBounds.Value.Left;
                                var curTop = throwBounds.Top;
                                var curLeft = throwBounds.Left;

                                // Calculates fraction of the distance from top and left edge the visual traveled 
                                if (prevTop <= 0)
                                {
                                    previousFractionTop = 0;
                                }
                                else if (curTop <= 0 && prevTop != curTop)
                                {
                                    // For example, prevTop 20 and curTop -10 give 20/30 ≈ 0.67,
                                    // while prevLeft 5 and curLeft -20 give 5/25 = 0.2, so the
                                    // left edge was crossed first and CastLeft is chosen.
                                    previousFractionTop = prevTop / (prevTop - curTop);
                                }

                                if (prevLeft <= 0)
                                {
                                    previousFractionLeft = 0;
                                }
                                else if (curLeft <= 0 && prevLeft != curLeft)
                                {
                                    previousFractionLeft = prevLeft / (prevLeft - curLeft);
                                }
                            }

                            return SetCastAndReturn(previousFractionTop <= previousFractionLeft ? "CastTop" : "CastLeft");
                        }
                        else if (isLeftScreenActive)
                            return SetCastAndReturn("CastLeft");

                        return SetCastAndReturn("CastTop");
                    }
                    else
                        return SetCastAndReturn("CastTop");
                }
                else if (hTop && hRight)
                {
                    // Wall-sku
                    if (isTopRightScreenActive)
                    {
                        return SetCastAndReturn("CastTopRight");
                    }

                    var hasActiveB = isTopScreenActive || isRightScreenActive;
                    if (hasActiveB)
                    {
                        if (isTopScreenActive && isRightScreenActive)
                        {
                            double previousFractionTop = 1;
                            double previousFractionRight = 1;
                            if (previousThrowBounds == null)
                            {
                                previousFractionTop = 0;
                                previousFractionRight = 0;
                            }
                            else
                            {
                                var prevTop = previousThrowBounds.Value.Top;
                                // Right distances are Right minus ActualWidth, so they are
                                // negative while still inside the view.
                                var prevRight = previousThrowBounds.Value.Right - ActualWidth;
                                var curTop = throwBounds.Top;
                                var curRight = throwBounds.Right - ActualWidth;

                                // Calculates fraction of the distance from top and right edge the visual traveled 
                                if (prevTop <= 0)
                                {
                                    previousFractionTop = 0;
                                }
                                else if (curTop <= 0 && prevTop != curTop)
                                {
                                    previousFractionTop = prevTop / (prevTop - curTop);
                                }

                                if (prevRight >= 0)
                                {
                                    previousFractionRight = 0;
                                }
                                else if (curRight >= 0 && prevRight != curRight)
                                {
                                    // For example, with width 1000, prevRight 990 and curRight
                                    // 1030 become -10 and 30, giving 10/40 = 0.25.
                                    previousFractionRight = -prevRight / (curRight - prevRight);
                                }
                            }

                            return SetCastAndReturn(previousFractionTop <= previousFractionRight ? "CastTop" : "CastRight");
                        }
                        else if (isRightScreenActive)
                            return SetCastAndReturn("CastRight");

                        return SetCastAndReturn("CastTop");
                    }
                    else
                        return SetCastAndReturn("CastTop");
                }
                else if (hTop)
                {
                    return SetCastAndReturn("CastTop");
                }
                else if (hLeft)
                {
                    return SetCastAndReturn("CastLeft");
                }
                else
                {
                    return SetCastAndReturn("CastRight");
                }
                #endregion
            }
            else
            {
                // With one monitor, any edge except the bottom selects CastLeft. The
                // corner-tracking sample is cleared, and the library's recent contract is not
                // updated.
                if (throwBounds.Left <= 0 || throwBounds.Right >= ActualWidth || throwBounds.Top <= 0)
                {
                    lastScreenContract = "CastLeft";
                    previousThrowBounds = null;
                    return true;
                }

                previousThrowBounds = throwBounds;
                return false;
            }
        }

        /// <summary>
        /// On a hit, the thrown visual is sent to the screen named by lastScreenContract. A
        /// non-mirror throw with a page id of 0 or more also passes a page reference; for example,
        /// id 3 gives "page:3". Either way, clearing Active triggers the hide animation.
        /// </summary>
        private void UpdateScreenCast(bool hitThrowBounds)
        {
            ThrowToCastController throwToCast = ViewModel.ThrowToCastControl;

            if (hitThrowBounds)
            {
                LibraryViewModel library = AppInfo.Instance.CurrentLibraryVM;

                string ssMirrorHref = null;
                if (!throwToCast.IsMirror && throwToCast.CastPageId >= 0)
                {
                    ssMirrorHref = "page:" + throwToCast.CastPageId.ToString();
                }

                // CastTop and CastRight are only chosen with multiple monitors, when topView and
                // rightView were resolved in the constructor; CastLeft relies on the left screen
                // always being resolved.
                if (lastScreenContract == "CastLeft")
                    sView.ChangeActiveVisual(throwToCast.CastThrowVisual,
                        throwToCast.IsMirror,
                        ssMirrorHref
                      );
                else if (lastScreenContract == "CastTopLeft")
                    topLeftView?.ChangeActiveVisual(throwToCast.CastThrowVisual,
                        throwToCast.IsMirror,
                        ssMirrorHref
                      );
                else if (lastScreenContract == "CastTop")
                    topView.ChangeActiveVisual(throwToCast.CastThrowVisual,
                        throwToCast.IsMirror,
                        ssMirrorHref
                      );
                else if (lastScreenContract == "CastTopRight")
                    topRightView?.ChangeActiveVisual(throwToCast.CastThrowVisual,
                        throwToCast.IsMirror,
                        ssMirrorHref
                      );
                else if (lastScreenContract == "CastRight")
                    rightView.ChangeActiveVisual(throwToCast.CastThrowVisual,
                        throwToCast.IsMirror,
                        ssMirrorHref
                      );
            }

            throwToCast.Active = false;
        }


        /// <summary>
        /// Attached only while a workspace is open. Regaining focus hides the dragging icon at
        /// once.
        /// </summary>
        private void Application_Activated(object sender, EventArgs e)
        {
            DisableDragDropIcon(null, null);
        }

        /// <summary>
        /// Outside the IWB SKU and Wallpaper, losing focus shows the dragging icon at the bottom,
        /// above the library by a margin equal to the library's height. The timer hides it again
        /// after 2.5 seconds.
        /// </summary>
        private void Application_Deactivated(object sender, EventArgs e)
        {
            if (!AppInfo.Instance.IsIwbSku && AppInfo.Instance.CurrentApp != AppID.Wallpaper)
            {
                ViewModel.DragDropMargin = new Thickness(0, 0, 0, Part_Library.ActualHeight);
                ViewModel.ShowDraggingIcon = true;
                ViewModel.DraggingIconAlignment = VerticalAlignment.Bottom;

                DragDropIconTimer.Start();
            }
        }

        /// <summary>
        /// Serves both as the timer's Tick handler and as a direct call. Stopping the timer makes
        /// each Start fire at most once.
        /// </summary>
        private void DisableDragDropIcon(object sender, EventArgs e)
        {
            if (!AppInfo.Instance.IsIwbSku && AppInfo.Instance.CurrentApp != AppID.Wallpaper)
            {
                ViewModel.ShowDraggingIcon = false;
                DragDropIconTimer.Stop();
            }
        }

        /// <summary>
        /// Drops are accepted only in a workspace. The icon is hidden and its opacity reset to the
        /// idle 0.35, and only file-drop data is passed on to the workspace helper.
        /// </summary>
        private void WorkspaceFileDrop(object sender, DragEventArgs e)
        {
            if (ViewModel == null)
                return;

            ShellContentViewModel contentViewModel = ViewModel;
            if (contentViewModel.InWorkspace)
            {
                contentViewModel.ShowDraggingIcon = false;
                contentViewModel.DraggingIconOpacity = 0.35;

                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    string[] fileNameAndPath = (string[])e.Data.GetData(DataFormats.FileDrop);

                    WorkspaceHelper.AddFilesAndFolders(this, fileNameAndPath, true, false);
                }
            }
        }

        /// <summary>
        /// No drag feedback is shown in Wallpaper or on the IWB SKU. Inside a workspace the icon is
        /// shown at full opacity, unless the drag is a pagination preview page.
        /// </summary>
        private void OnPreviewDragEnter(object sender, DragEventArgs e)
        {
            if (AppInfo.Instance.CurrentApp == AppID.Wallpaper)
                return;

            if (AppInfo.Instance.IsIwbSku)
            {
                return;
            }

            if (!AppInfo.Instance.IsIwbSku && ViewModel.InWorkspace)
            {
                var paginationViewModel = Locator.Current.GetService<PaginationViewModel>();
                if (paginationViewModel is { IsDraggingPreviewPage: true })
                {
                    return;
                }
                ViewModel.ShowDraggingIcon = true;
                ViewModel.DraggingIconAlignment = VerticalAlignment.Bottom;
                ViewModel.DraggingIconOpacity = 1.0;
            }
        }

        /// <summary>
        /// Leaving during a drag resets the icon to its idle opacity and hides it through the same
        /// path as the timer.
        /// </summary>
        private void OnPreviewDragLeave(object sender, DragEventArgs e)
        {
            if (ViewModel.InWorkspace)
            {
                ViewModel.DraggingIconAlignment = VerticalAlignment.Bottom;
                ViewModel.DraggingIconOpacity = 0.35;
                DisableDragDropIcon(null, null);
            }
        }

        /// <summary>
        /// Forces layout on the host and returns its first visual child as the snapshot source.
        /// When the host has no visual child the host itself is returned, and a missing host gives
        /// null.
        /// </summary>
        private Visual GetScreenVisual()
        {
            if (ReactivViewHost == null)
                return null;

            ReactivViewHost.UpdateLayout();
            if (VisualTreeHelper.GetChildrenCount(ReactivViewHost) > 0)
            {
                var visual = VisualTreeHelper.GetChild(ReactivViewHost, 0) as Visual;
                if (visual != null)
                    return visual;
            }
            return ReactivViewHost;
        }

        #region IShellContentView Interface
        public ScatterView WebcamScatterView => PART_ScatterView_WebCams;

        /// <summary>
        /// Found on first access by searching under ShellLayoutRoot and cached. Dispose clears this
        /// cache and the ScribbleSheet one.
        /// </summary>
        public StageView StageView => _StageView ?? (_StageView = VisualUtility.FindChild<StageView>(ShellLayoutRoot));
        private StageView _StageView;

        public ScribbleSheet ScribbleSheet => _ScribbleSheet ?? (_ScribbleSheet = VisualUtility.FindChild<ScribbleSheet>(ShellLayoutRoot));
        private ScribbleSheet _ScribbleSheet;

        public ToolbarView ToolbarView => _ToolbarView ?? (_ToolbarView = VisualUtility.FindChild<ToolbarView>(ShellLayoutRoot));
        private ToolbarView _ToolbarView;

        public Grid LayoutRoot => ShellLayoutRoot;
        #endregion

        #region IDisposable
        /// <summary>
        /// disposing true comes from Dispose. It detaches the timer handler, drops the cached views
        /// and disposes the view-lifetime subscriptions, which ends the WhenActivated registration.
        /// The finalizer path only sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    DragDropIconTimer.Tick -= DisableDragDropIcon;

                    _StageView = null;
                    _ScribbleSheet = null;

                    disposables.Dispose();
                    disposables = null;
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, since Dispose suppresses finalization.
        /// </summary>
        ~ShellContentView()
        {
            Dispose(false);
        }

        /// <summary>
        /// Also called by the shutdown callback after the view model has saved.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
