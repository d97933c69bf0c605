/*
 * Drives the per-item overlay toolbar of a ScatterViewItem: its screenshot card, close button,
 * zoom and sticky-note flyouts, toolbar dragging and screenshot capture. Control_Loaded wires
 * event handlers and ReactiveUI subscriptions into one CompositeDisposable, and Dispose tears them
 * down. The toolbar position lives in VirtualToolBarPos, which each placement routine updates
 * before copying it into Canvas.Left/Top. BoundaryChecking then clamps it and, once the user has
 * dragged it, records a normalized position that RestoreToolbarFromNormalizedPosition reapplies
 * after scaling. GetScreenShotBitmapAsync renders the item by content type, saves it and posts the
 * file as a new image item.
 */
using Fennedor.Core;
using Fennedor.Helpers;
using Fennedor.Input;
using Fennedor.Input.Utility;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Controls.Events;
using Fennedor.Reactiv.Controls.Spreadsheet;
using Fennedor.Reactiv.Controls.Viewer;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.ViewModels;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq.Expressions;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Splat;
using ReactiveUI;
using Fennedor.Reactiv;
using Fennedor.Services;
using System.IO;
using IO = Fennedor.Helpers.IO;
using Fennedor.Reactiv.Controls.Helpers;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for MediaItemScibbleOverlayControls.xaml
    /// </summary>
    /// 

    public partial class MediaItemScibbleOverlayControls : UserControl

{
        /// <summary>
        /// Holds the window-level pointer handlers attached by MonitorClickOff while ScreenShotCard
        /// is visible. It is disposed and replaced on every visibility change of the card, and
        /// disposed again in Dispose, so at most one set of window handlers is attached at a time.
        /// </summary>
        IDisposable clickOffDisposable;
        /// <summary>
        /// Resolved from AppInfo.Instance.CurrentLibraryVM on the first screenshot and reused
        /// afterwards; unpinBorder is looked up in the same step.
        /// </summary>
        private LibraryViewModel Library;
        public bool DetectMouseCursorApproach { get; set; }
        public bool TriggerZoomOutAnimationPreview { get; set; }
        public bool MirrorImage
        {
            get { return (bool)GetValue(MirrorImageProperty); }
            set { SetValue(MirrorImageProperty, value); }
        }

        public static readonly DependencyProperty MirrorImageProperty =
            DependencyProperty.Register(nameof(MirrorImage), typeof(bool), typeof(MediaItemScibbleOverlayControls),
                new PropertyMetadata(false, OnMirrorImageChanged));

     private static void OnMirrorImageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
           
        }


        /// <summary>
        /// Loaded can fire again when the control is re-parented; the initComplete flag in
        /// Control_Loaded keeps the one-time wiring from running twice.
        /// </summary>
        public MediaItemScibbleOverlayControls()

        {
            InitializeComponent();
            Loaded += Control_Loaded;
            Unloaded += OnUnloaded;
        }
        /// <summary>
        /// Set by the first Control_Loaded call that gets past the view-model checks; later Loaded
        /// events return before adding subscriptions a second time.
        /// </summary>
        bool initComplete;
        /// <summary>
        /// Owns every Rx subscription created in Control_Loaded; Dispose disposes it, which ends
        /// all of them together.
        /// </summary>
        CompositeDisposable disposables = new CompositeDisposable();
        private ScatterViewItem scatterViewItem;
        private ScatterView scatterView;
        private MediaItemViewModel ViewModel;
        private ScribbleSheet scribbleSheet;
        private Grid gridToScreenshot;
        private Border unpinBorder;
        private Fennedor.Controls.ViewModelViewHost scatterViewItemViewHost;
        private Viewbox videoScreenshotText;
        /// <summary>
        /// Path returned by the last save in GetScreenShotBitmapAsync; it is checked for existence
        /// before the new image is placed next to the item.
        /// </summary>
        private string finalPath = null;
        /// <summary>
        /// Becomes true once a drag has covered more than 24 units of pointer travel (see
        /// SetPosition). While true, CalcToolbarPos restores the saved normalized position instead
        /// of re-placing the toolbar, and BoundaryChecking saves the normalized position.
        /// ResetToolbarPosition clears it, and so does the edge check in BoundaryChecking when the
        /// toolbar ends within 5 units of a side.
        /// </summary>
        private bool toolbarIsMoved = false;
        /// <summary>
        /// Pointer position of the previous drag step, in ToolbarCanvas coordinates; each move
        /// event computes its delta from it.
        /// </summary>
        private System.Windows.Point lastPos;
        private System.Windows.Point startDragPos;
        /// <summary>
        /// The working toolbar position in ToolbarCanvas coordinates. Placement, drag and clamp
        /// code always change this first and then copy it into Canvas.Left/Top of ToolBar.
        /// </summary>
        private System.Windows.Point VirtualToolBarPos;
        /// <summary>
        /// With the value 0, every "- LEFT_RIGHT_PADDING" term in the clamps and placements leaves
        /// the bound unchanged.
        /// </summary>
        private const double LEFT_RIGHT_PADDING = 0;
        
        // Normalized position for toolbar (0.0-1.0 range relative to attached item)
        // This ensures the toolbar position is scale-independent
        private System.Windows.Point normalizedToolbarPos = new System.Windows.Point(0, 0);
        /// <summary>
        /// True only after SaveNormalizedToolbarPosition has stored a position;
        /// ResetToolbarPosition and the edge reset in BoundaryChecking clear it.
        /// </summary>
        private bool hasValidNormalizedPos = false;
        
        // Track when position is being restored to prevent forced reset
        private bool isRestoringPosition = false;
        
        // Track if position was just restored (ignore boundary check to preserve restored position)
        private bool justRestoredPosition = false;
        
        // Store last pointer position for context menu positioning
        private System.Windows.Point lastPointerPos;
        /// <summary>
        /// Set by the Wall pointer handlers and cleared by the Wall branch of SetToolbarPosition,
        /// so each recorded touch point is used for one placement; later placements fall back to
        /// the live mouse position.
        /// </summary>
        private bool hasLastPointerPos = false;

        /// <summary>
        /// Installed as the LayoutTransform of ToolBar. CounterScale sets it to OriginalScale
        /// divided by the scribble sheet scale, so a sheet zoom of 2 gives 0.5 and the toolbar
        /// keeps its on-screen size.
        /// </summary>
        private ScaleTransform Scale { get; set; } = new ScaleTransform();

        private double OriginalScale { get; set; } = 1.0;

        /// <summary>
        /// Start offset for Translate, which OnApplyTemplate creates at -60 on X with the default
        /// value.
        /// </summary>
        private double OriginalAnimationOffset { get; set; } = 60.0;

        private TranslateTransform Translate { get; set; }

        public bool IsDragging { get; private set; }

        public Point DockLeftPos { get; private set; }

        public Point DockRightPos { get; private set; }

        /// <summary>
        /// Sum of the step lengths of the current drag; reset on pointer down and when the edge
        /// check clears the moved state.
        /// </summary>
        double totalDeltaMoved = 0;
        /// <summary>
        /// Read from the CloserButtonSize resource in OnApplyTemplate, so that resource must exist
        /// and be a double. It is the top margin for the toolbar and the base height of the close
        /// button.
        /// </summary>
        private double rawXBtnHeight;

        /// <summary>
        /// Caches the ScribbleSheet ancestor, installs Scale as the toolbar layout transform and
        /// configures the screenshot re-enable timer before any Loaded handling uses them.
        /// </summary>
        public override void OnApplyTemplate()

        {
            scribbleSheet = Fennedor.Helpers.Util.GetVisualAncestor<ScribbleSheet>(this);
            Translate = new TranslateTransform(-OriginalAnimationOffset, 0);
            Scale.ScaleX = Scale.ScaleY = OriginalScale;
            ToolBar.LayoutTransform = Scale;

            // With AutoReset off the timer fires once per Start; every screenshot path calls
            // Start, and 600 ms later EnableScreenShot sets CanScreenShot back to true.
            screenshotDisabledTimer.AutoReset = false;
            screenshotDisabledTimer.Elapsed += EnableScreenShot;
            screenshotDisabledTimer.Interval = 600;
            rawXBtnHeight = (double)FindResource("CloserButtonSize");
        }

        /// <summary>
        /// Wires the overlay to its item and view model. Template parts are looked up once, the
        /// view-model and app checks decide whether a toolbar is shown at all, and everything after
        /// initComplete runs only on the first call that gets that far.
        /// </summary>
        void Control_Loaded(object sender, RoutedEventArgs e)
        {
            if (scatterViewItem == null)
                scatterViewItem = Fennedor.Helpers.Util.FindParent<ScatterViewItem>(this);

            // PART_Grid is the element that screenshots render and PART_Content hosts the item's
            // view; both are fetched once and kept until Dispose.
            if (scatterViewItem != null && gridToScreenshot == null && scatterViewItemViewHost == null)
            {
                gridToScreenshot = VisualUtility.FindChild(scatterViewItem, "PART_Grid") as Grid;
                scatterViewItemViewHost = VisualUtility.FindChild(scatterViewItem, "PART_Content") as Fennedor.Controls.ViewModelViewHost;
            }


            // Only MediaItemViewModel data contexts get a working toolbar; any other DataContext
            // returns before anything is wired.
            if (!(DataContext is MediaItemViewModel vm)) return;

            // Outside Workspace, only a webcam connection that is not a capture device continues;
            // every other item returns here.
            if (AppInfo.Instance.CurrentApp != AppID.Workspace)
            {
                if (!(vm is WebcamConnectionViewModel wvm && !wvm.IsCaptureDevice)) return;
            }

            // Clears any pointer recorded before this load so the Wall placement does not reuse a
            // stale touch point.
            hasLastPointerPos = false;

            // Below are needed for the first time around,
            if (initComplete) return;
            // Set before the subscriptions are made, so a later Loaded event for the same instance
            // returns above instead of subscribing twice.
            initComplete = true;

            // WhenAnyValue emits the current app at once and again on every change. The
            // background-camera toggle is visible only when the app is STAGE and the item is a
            // non-capture webcam; all other cases collapse it.
            AppInfo.Instance.WhenAnyValue(x => x.CurrentApp).ObserveOn(RxApp.MainThreadScheduler).Subscribe((appId) =>
            {
                if (appId == AppID.STAGE)
                {
                    if (vm is WebcamConnectionViewModel wvm)
                        if (!wvm.IsCaptureDevice)
                        {
                            CamBGToggleBtn.Visibility = Visibility.Visible;
                            return;
                        }
                }
                CamBGToggleBtn.Visibility = Visibility.Collapsed;

            }).DisposeWith(disposables);

            if (vm is WebcamConnectionViewModel tempVm && !tempVm.IsCaptureDevice)
            {
                if (AppInfo.Instance.CurrentApp == AppID.STAGE)
                {
                    // An incoming event that reports the background camera is no longer shown
                    // unchecks the toggle. When the toggle is already unchecked the assignment
                    // changes nothing, so no new message is sent.
                    MessageBus.Current.Listen<STAGECameraBgToggleEvent>().Subscribe(x => { if (!x.ShowingBGCam) CamBGToggleBtn.IsChecked = false; }).DisposeWith(disposables);
                    // Turning the toggle on shows this camera as the Stage background (ScatterView hides its item); off shows the item again.
                    CamBGToggleBtn.WhenAnyValue(x => x.IsChecked).Skip(1)
                        .Subscribe(on => MessageBus.Current.SendMessage(new STAGECameraBgToggleEvent(on == true, true, tempVm.ConnectionMoniker, tempVm)))
                        .DisposeWith(disposables);
                }
            }

            // Leaving the workspace tears the control down even if it is never unloaded.
            MessageBus.Current.Listen<LeavingWorkspaceEvent>().ObserveOn(RxApp.MainThreadScheduler).Subscribe((x) =>
            {
                Dispose();
            }).DisposeWith(disposables);


            // Any exception while wiring the touchback state is discarded so the rest of
            // Control_Loaded still runs.
            try
            {
                if (vm is ScreenMirrorConnectionViewModel screenMirror
                    && screenMirror.IsMiracast)
                {
                  
                    // Every change of the touchback flag re-applies the close-button state on the
                    // UI thread; the direct call below applies the current state as well.
                    screenMirror
                        .WhenAnyValue(x => x.IsMiracastTouchbackEnabled)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(_ => ApplyTouchbackCloseButtonState())
                        .DisposeWith(disposables);

                    ApplyTouchbackCloseButtonState();
                }
            }
            catch { }


            // Reacts only when the event's view model is the same instance as this control's view
            // model: controls are re-enabled and the toolbar is put back at (0, 0), which also
            // clears the moved state and ends any drag.
            MessageBus.Current.Listen<ResetToolbarEvent>().Subscribe(x =>
            {
                var c = (x.MIVM as MediaItemViewModel);
                if (c == null) return;
                if ((c as MediaItemViewModel) == vm)
                {
                    c.DisableControls = false;
                    ResetToolbarPosition(new System.Windows.Point(0, 0));
                }
            }).DisposeWith(disposables);

            // Handlers that run later read the view model through this field, and Dispose sets it
            // to null, so after teardown those handlers find null and return.
            ViewModel = vm;
            var sivi = scatterViewItem;
            if (vm == null || sivi == null) return;

            // Starting state for placement: the toolbar counts as not yet dragged and has no saved
            // normalized position.
            toolbarIsMoved = false;
            hasValidNormalizedPos = false;
            hasLastPointerPos = false;

            // Only on Wall: track the pointer on the item so the toolbar can be placed at the point of touch.
            if (AppInfo.Instance != null && AppInfo.Instance.IsWallSku)
            {
                // On Wall these preview handlers record where the item was touched or clicked;
                // Dispose detaches them again.
                sivi.PreviewTouchDown += ScatterItem_PreviewTouchDown;
                sivi.PreviewMouseDown += ScatterItem_PreviewMouseDown;
            }

            if (vm.AnnotationViewModel != null)
            {
                // Turning the mask on can change the toolbar layout, so the flyout positions are
                // recomputed; turning it off does nothing here.
                vm.AnnotationViewModel.WhenAnyValue(x => x.ConferenceCamMaskEnabled)
                .Subscribe(x =>
                {
                    if (x)
                    {
                        PlaceSubMenus();
                    }
                }).DisposeWith(disposables);
            }


            if (ToolbarCanvas != null)
            {
                // The first child of ToolbarCanvas is expected to be the toolbar Viewbox. Its
                // preview handlers drive dragging, and PlaceTools docks it at the left edge and
                // clamps it.
                if (ToolbarCanvas.Children[0] is Viewbox tb)
                {
                    tb.PreviewTouchDown += ItemToolBar_PreviewTouchDown;
                    tb.PreviewStylusDown += ItemToolBar_PreviewStylusDown;
                    tb.PreviewTouchMove += ItemToolBar_PreviewTouchMove;
                    tb.PreviewStylusMove += ItemToolBar_PreviewStylusMove;
                    tb.PreviewTouchUp += ItemToolBar_PreviewTouchUp;
                    tb.PreviewStylusUp += ItemToolBar_PreviewStylusUp;
                    tb.LostTouchCapture += tb_LostTouchCapture;
                    tb.LostStylusCapture += ItemToolBar_LostStylusCapture;

                    PlaceTools(true, tb);
                }
            }


            // Non-capture webcam connections show full screen, camera settings and video mute and
            // hide the screenshot button; capture devices show the screenshot button and hide
            // video mute.
            if (vm is WebcamConnectionViewModel wcVm)
            {
                if (!wcVm.IsCaptureDevice)
                {
                    FullScreenBtnContainer.Visibility = Visibility.Visible;
                }

                if (!wcVm.IsCaptureDevice)
                {

                    ScreenShotButton.Visibility = Visibility.Collapsed;
                    ConfCamSettingsBtn.Visibility = Visibility.Visible;

                    VideoMuteButn.Visibility = Visibility.Visible;

                    // The full-screen button is hidden while the app is DENTAL and shown for every
                    // other app, re-evaluated on each app change.
                    AppInfo.Instance.WhenAnyValue(x => x.CurrentApp)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(x =>
                        {
                            if (x == AppID.DENTAL)
                            {
                                FullScreenBtnContainer.Visibility = Visibility.Collapsed;
                                return;
                            }
                            FullScreenBtnContainer.Visibility = Visibility.Visible;

                        }).DisposeWith(disposables);
                }
                else
                {
                    ScreenShotButton.Visibility = Visibility.Visible;
                    VideoMuteButn.Visibility = Visibility.Collapsed;
                }
            }


            // When the scribble container scale changes, the item's counter-scaled controls update
            // first and the toolbar is then resized, counter-scaled and clamped against the new
            // sizes.
            MessageBus.Current.Listen<ScribbleContainerScaleChangedEvent>()
                .ObserveOn(RxApp.MainThreadScheduler).Subscribe(x =>
            {
                scatterViewItem?.CounterScalableContainer?.UpdateCounterScaleControls();
                UpdateToolbarAndFlyouts();
            }).DisposeWith(disposables);



            // CanExecuteIO is turned off before the capture starts and turned back on by
            // GetScreenShotBitmapAsync; the returned task is not awaited here.
            vm.SaveScribbleScreenShot.Subscribe(x =>
            {
                if (ViewModel != null)
                {
                    ViewModel.CanExecuteIO = false;
                    GetScreenShotBitmapAsync().Forget();
                }
            }).DisposeWith(disposables);

            if (ScreenShotButton != null)
            {
                // Card and close button start transparent and hidden; the DisableControls
                // subscription below fades them in.
                ScreenShotCard.Opacity = 0;
                ScreenShotCard.Visibility = Visibility.Hidden;
                ScatterItemDeleteButton.Opacity = 0;
                ScatterItemDeleteButton.Visibility = Visibility.Collapsed;
                var ease = new ExponentialEase();
                ease.EasingMode = EasingMode.EaseInOut;

                // Fades the card and close button in over 250 ms or out over 50 ms when
                // DisableControls changes. WhenAnyValue also emits the current value at once, so
                // the first call decides the initial state.
                vm.WhenAnyValue(x => x.DisableControls).Subscribe(x =>
                {
                    // Function to check and set the final state based on DisableControls
                    Action checkAndSetStateAfterAnim = () =>
                    {
                        if (ViewModel == null) return; // Added safety check

                        if (ViewModel.DisableControls)
                        {
                            ScatterItemDeleteButton.IsHitTestVisible = false;
                            // Always collapse when disabled, regardless of speech mode
                            ScatterItemDeleteButton.Visibility = Visibility.Collapsed;
                            ScreenShotCard.Visibility = Visibility.Hidden;
                        }
                        else
                        {
                            ScatterItemDeleteButton.IsHitTestVisible = true;
                            // Show only if not in speech mode
                            ScatterItemDeleteButton.Visibility = vm.IsSpeechMode ? Visibility.Collapsed : Visibility.Visible;
                            ScreenShotCard.Visibility = Visibility.Visible;
                        }
                    };

                    if (!x) // Entering Visible State
                    {
                        // Made visible before the fade-in starts; a collapsed or hidden element
                        // would not show the opacity animation.
                        ScreenShotCard.Visibility = Visibility.Visible;
                        ScatterItemDeleteButton.Visibility = vm.IsSpeechMode ? Visibility.Collapsed : Visibility.Visible;
                        UIAnimationHelper.OpacityToAnimator(ScreenShotCard, 1, 250);
                        UIAnimationHelper.OpacityToAnimator(ScatterItemDeleteButton, 1, 250, () => {
                             checkAndSetStateAfterAnim(); 
                        });
                        ScreenShotCard.IsEnabled = true;
                        ScatterItemDeleteButton.IsEnabled = true;
                    }
                    else // Entering Collapsed/Hide State
                    {
                        // On hide the elements stay visible until the 50 ms fade ends; the
                        // callback then hides them.
                        UIAnimationHelper.OpacityToAnimator(ScreenShotCard, 0, 50);
                        UIAnimationHelper.OpacityToAnimator(ScatterItemDeleteButton, 0, 50, () => {
                             checkAndSetStateAfterAnim(); 
                        });
                        ScreenShotCard.IsEnabled = false;
                        ScatterItemDeleteButton.IsEnabled = false;
                    }

                    // Showing or hiding the controls can change the layout, so the toolbar is
                    // clamped again after every change.
                    BoundaryChecking();

                }).DisposeWith(disposables);

                // Decides how to place the toolbar on each request. On Wall with an item, the flag
                // picks between clamping only and a new placement at the pointer. Elsewhere a
                // dragged toolbar with a saved normalized position is restored; otherwise the flag
                // true clamps only, and false places it anew unless it was dragged. For example, a
                // dragged toolbar without a saved position gets a clamp only when the flag is true
                // and nothing when it is false.
                vm.CalcToolbarPos.Subscribe((justBoundryCheck) =>
                {
                    // Wall: set position at point of touch. Desk: legacy center-clamp or normalized restore.
                    if (AppInfo.Instance != null && AppInfo.Instance.IsWallSku && scatterViewItem != null)
                    {
                        if (justBoundryCheck)
                            BoundaryChecking();
                        else
                            SetToolbarPosition();
                    }
                    else if (toolbarIsMoved && hasValidNormalizedPos)
                        RestoreToolbarFromNormalizedPosition();
                    else if (justBoundryCheck)
                        BoundaryChecking();
                    else if (!toolbarIsMoved)
                        SetToolbarPosition();
                }).DisposeWith(disposables);
                // Skip(1) drops the initial value. For non-annotatable items the whole overlay is
                // collapsed while the thumbnail refreshes and shown again afterwards.
                vm.WhenAnyValue(x => x.RefreshingThumbnail).Skip(1).Subscribe((x) =>
                {
                    if (vm.IsAnnotatable) return;
                    this.Visibility = x ? Visibility.Collapsed : Visibility.Visible;

                }).DisposeWith(disposables);

                if (vm.AnnotationViewModel != null)
                {
                    // Skip(1) ignores the initial value. Showing the zoom flyout before it has
                    // been laid out forces a measure and arrange so PlaceSubMenus can read its
                    // width when placing it to the left of the toolbar.
                    vm.AnnotationViewModel.WhenAnyValue(x => x.IsZoomFlyoutVisible).Skip(1).Subscribe((x) =>
                    {
                        if (x)
                        {
                            ZoomFlyoutViewbox.Visibility = Visibility.Visible;
                            if (ZoomFlyoutViewbox.ActualWidth == 0 || ZoomFlyoutViewbox.ActualHeight == 0)
                            {
                                ZoomFlyoutViewbox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                                ZoomFlyoutViewbox.Arrange(new Rect(0, 0, DesiredSize.Width, DesiredSize.Height));
                                UpdateLayout();
                            }
                            PlaceSubMenus();
                        }
                        else
                        {
                            ZoomFlyoutViewbox.Visibility = Visibility.Collapsed;
                        }

                    }).DisposeWith(disposables);
                }

                if (vm.AnnotationViewModel != null)
                {
                    // Same handling as the zoom flyout, applied to the sticky note flyout.
                    vm.AnnotationViewModel.WhenAnyValue(x => x.StickyNotePopupEnabled).Skip(1).Subscribe((x) =>
                    {
                        if (x)
                        {
                            StickyNoteViewbox.Visibility = Visibility.Visible;
                            if (StickyNoteViewbox.ActualWidth == 0 || StickyNoteViewbox.ActualHeight == 0)
                            {
                                StickyNoteViewbox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                                StickyNoteViewbox.Arrange(new Rect(0, 0, DesiredSize.Width, DesiredSize.Height));
                                UpdateLayout();
                            }
                            PlaceSubMenus();
                        }
                        else
                        {
                            StickyNoteViewbox.Visibility = Visibility.Collapsed;
                        }

                    }).DisposeWith(disposables);
                }

                // Only Workspace has touch monitoring
                if (AppInfo.Instance.CurrentApp == AppID.Workspace)
                {
                    // Click-off monitoring runs only while the card is visible; the previous
                    // window handlers are always removed first so a second visible notification
                    // cannot attach a duplicate set.
                    ScreenShotCard.WhenAnyValue(x => x.IsVisible).Subscribe(x =>
                    {
                        // Dispose of old disposables
                        if (clickOffDisposable != null)
                        {
                            clickOffDisposable.Dispose();
                            clickOffDisposable = null;
                        }

                        if (x)
                        {
                            clickOffDisposable = MonitorClickOff();
                        }
                    }).DisposeWith(disposables);
                }


                // Becoming visible gives the card a size, so the toolbar and flyouts are
                // recomputed.
                ScreenShotCard.WhenAnyValue(x => x.IsVisible)
                 .Subscribe((x) =>
                 {
                     if (x)
                     {
                         UpdateToolbarAndFlyouts();
                     }
                 }).DisposeWith(disposables);

                AppInfo.Instance.WhenAnyValue(x => x.GlobalScaleFactor).Subscribe((x) =>
                {
                    UpdateToolbarAndFlyouts();
                }).DisposeWith(disposables);

                // Emits only when all four sizes are positive, the same condition
                // UpdateToolbarAndFlyouts checks, so each layout change that produces real sizes
                // triggers a full update.
                this.WhenAnyValue(
                    x => x.ToolBar.ActualHeight,
                    x => x.ToolBar.ActualWidth,
                    x => x.ScreenShotCard.ActualHeight,
                     x => x.ScreenShotCard.ActualWidth,
                     (x1, x2, x3, x4) => x1 > 0 && x2 > 0 && x3 > 0 && x4 > 0)
                    .Where(x => x)
                    .Subscribe(_ =>
                    {
                       UpdateToolbarAndFlyouts();
                   })
                    .DisposeWith(disposables);
                // Runs once now; before layout the size guard inside makes this call return
                // without changes.
                UpdateToolbarAndFlyouts();

                if (ZoomFlyoutViewbox != null)
                {
                    // Handle MouseWheel events individually
                    ZoomFlyoutViewbox.MouseWheel += ZoomFlyout_MouseWheel;
                    // The same handler is registered for the tunnelling and bubbling wheel events,
                    // so a wheel over the flyout is marked handled at the first stage.
                    ZoomFlyoutViewbox.PreviewMouseWheel += ZoomFlyout_MouseWheel;
                    ZoomFlyoutViewbox.ManipulationStarting += ZoomFlyout_ManipulationStarting;

                    // Add mouse enter/leave for better control
                    ZoomFlyoutViewbox.MouseEnter += ZoomFlyout_MouseEnter;
                    ZoomFlyoutViewbox.MouseLeave += ZoomFlyout_MouseLeave;

                    ZoomFlyoutViewbox.IsHitTestVisible = true;
                }
            }


        }

        /// <summary>
        /// Unloaded also fires when the item is only re-parented. Teardown happens only when there
        /// is no item, the item has no view model, or that view model was removed; otherwise the
        /// subscriptions stay for the next Loaded.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (scatterViewItem != null && scatterViewItem.MIVM != null && !scatterViewItem.MIVM.WasRemoved)
                return;
            Dispose();
        }

        /// <summary>
        /// Does nothing until the toolbar and the card both have a non-zero size. The order
        /// matters: the toolbar is resized, then counter-scaled, then clamped with the new size,
        /// and only then are the flyouts placed next to the final position.
        /// </summary>
        private void UpdateToolbarAndFlyouts()

        {
            if (ToolBar.ActualWidth > 0 && ToolBar.ActualHeight > 0 && ScreenShotCard.ActualWidth > 0 && ScreenShotCard.ActualHeight > 0)
            {
                UpdateToolbarSize();
                CounterScale();
                BoundaryChecking();
                PlaceSubMenus();
            }
            
        }

        /// <summary>
        /// Keeps the toolbar the same size on screen while the scribble sheet zooms, and scales the
        /// flyouts to match the card. The card's transform relative to this control is used for the
        /// flyouts; if the card is not a descendant at this moment the transform call throws and
        /// the method returns unchanged.
        /// </summary>
        private void CounterScale()

        {
            if (ViewModel == null) return;

            double scribbleSheetScale = scribbleSheet?.Scale?.ScaleX ?? 1.0;

            GeneralTransform topTransform;

            try
            {
                topTransform = ScreenShotCard.TransformToAncestor(this);
            }
            catch (Exception)
            { return; }

            // Calculate the updated Scale for the entire annotation component
            var updatedScale = OriginalScale / scribbleSheetScale;

            Scale.ScaleX = updatedScale;
            Scale.ScaleY = updatedScale;

            // Calculate x/y counter scale 
           
            var m11 = (topTransform as MatrixTransform).Matrix.M11;

            if (m11 > 0)
            {
                var counterScaleX = m11;


                StickyNoteViewbox.RenderTransform = new ScaleTransform(counterScaleX, counterScaleX);
                ZoomFlyoutViewbox.RenderTransform = new ScaleTransform(counterScaleX, counterScaleX);

                PlaceSubMenus();
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // A size change alters the available height and the clamp bounds, so the toolbar, its
            // scale and the flyouts are recomputed.
            UpdateToolbarAndFlyouts();

        }


        /// <summary>
        /// Pins the item: IsPinned becomes true and IsBeingPinned is cleared. Other handlers call
        /// it with null arguments, which it never reads.
        /// </summary>
        private void GridTouchDown(object sender, TouchEventArgs e)
        {
            if (ViewModel != null && ViewModel as MediaItemViewModel != null)
            {
                ViewModel.IsPinned = true;
                ViewModel.IsBeingPinned = false;
            }
        }

        /// <summary>
        /// Sets the visibility of the close button in the toolbar.
        /// </summary>
        public void SetCloseButtonVisible(bool isVisible)
        {
            try
            {
                // The close button is looked up by name in the visual tree; only a Viewbox with
                // that name is changed, and any exception is discarded.
                if (VisualUtility.FindChild(this, "ScatterItemDeleteButton") is Viewbox deleteBtn)
                {
                    deleteBtn.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies close button visibility based on MiraCast touchback state.
        /// Hides close button when touchback is enabled, shows it when disabled.
        /// </summary>
        private void ApplyTouchbackCloseButtonState()
        {
            try
            {
                if (!(DataContext is MediaItemViewModel vm))
                    return;

                // Check if this is a MiraCast with touchback enabled
                bool shouldHideCloseButton = vm is ScreenMirrorConnectionViewModel screenMirror
                                              && screenMirror.IsMiracast
                                              && screenMirror.IsMiracastTouchbackEnabled;

                SetCloseButtonVisible(!shouldHideCloseButton);
            }
            catch { }
        }

        private void CloseButton_TouchDown(object sender, TouchEventArgs e)
        {
            // Touch from a MouseTouchDevice is ignored here. Real touch runs the button's command
            // directly and marks the event handled, so it does not route on.
            if (e.Device is Fennedor.Core.MouseTouchDevice)
                return;
            if (sender is System.Windows.Controls.Button btn && btn.Command != null)
            {
                btn.Command.Execute(btn.CommandParameter);
                e.Handled = true;
            }
        }


        /// <summary>
        /// A touch on the popup background pins the item and closes the sticky-note and zoom
        /// flyouts, plus the opacity-mask popup for non-capture webcams.
        /// </summary>
        void ToolbarPopupBackgroundGridTouchDown(object sender, TouchEventArgs e)
        {
            GridTouchDown(null, null);
            var vm = this.ViewModel;
            var avm = vm?.AnnotationViewModel;
            if (avm != null)
            {
                avm.StickyNotePopupEnabled = false;
                avm.IsZoomFlyoutVisible = false;
            }
            if (vm is WebcamConnectionViewModel wvm && !wvm.IsCaptureDevice)
            {
                wvm.OpacityMaskPopupEnabled = false;
            }

        }

        private void ScreenShotButton_LostFocus(object sender, RoutedEventArgs e)
        {
            ReleasePins(sender, null);
        }

        private void ScreenShotButton_LostMouseCapture(object sender, MouseEventArgs e)
        {
            ReleasePins(sender, null);
        }

        private void ScreenShotButton_LostStylusCapture(object sender, StylusEventArgs e)
        {
            ReleasePins(sender, null);

        }
        /// <summary>
        /// Gives the same pinned state as GridTouchDown; the screenshot button's focus and capture
        /// loss handlers all end here.
        /// </summary>
        void ReleasePins(object sender, TouchEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.IsPinned = true;
                ViewModel.IsBeingPinned = false;
            }
        }

        private System.Timers.Timer screenshotDisabledTimer = new System.Timers.Timer();

        /// <summary>
        /// Captures the item as an image and adds it to the canvas. Overlay and unpin border are
        /// hidden during the capture, the capture method depends on the hosted view type, and the
        /// end sets CanExecuteIO back to true and starts the 600 ms timer that restores
        /// CanScreenShot.
        /// </summary>
        public async Task GetScreenShotBitmapAsync()

        {
            var vm = ViewModel;
            // Assigns the found item to both the local and the field of the same name, so the
            // field is refreshed as well.
            ScatterViewItem scatterViewItem = scatterViewItem = Util.FindParent<ScatterViewItem>(this);

            object scatterItemVM = scatterViewItemViewHost?.Content;

            // Without a view model, a parent item or hosted content there is nothing to capture,
            // and the method returns before anything is hidden.
            if (vm == null || scatterViewItem == null || scatterItemVM == null) return;

            if (Library == null)
            {
                Library = AppInfo.Instance.CurrentLibraryVM;
                unpinBorder = VisualUtility.FindChild(scatterViewItem, "UnpinBorder") as Border;
            }

            var library = Library;
            if (library == null) return;
            if (scatterItemVM is StickyNoteViewModel)
            {
                vm.CanExecuteIO = false;
                return;
            }

            // All file work runs inside the delegate passed to IO.Workspace.Impersonate; the outer
            // await finishes when that delegate does.
            await Fennedor.Helpers.IO.Workspace.Impersonate(
            async () =>
            {
                // Blocks further screenshots until the re-enable timer fires after the paths below
                // start it.
                vm.CanScreenShot = false;

                string dx = LibraryViewModel.GetRootFolderPath(library);
                string screenshotTime = IO.Util.GetReactivDateTime();

                // Screenshot names are the source file name without extension after a fixed
                // prefix; for a source named Report.pdf this gives Sshtz_Report.
                string fileName = "Sshtz_" + System.IO.Path.GetFileNameWithoutExtension(ViewModel.AbsolutePath);

                // Overlay and unpin border are hidden so they are not part of the rendered grid;
                // the paths below show them again.
                unpinBorder.Visibility = Visibility.Hidden;
                this.Visibility = Visibility.Hidden;


                string scrbFolderPath = ReactivSuite.GetScribbleDataFolderPath(dx);

                var cachePath = System.IO.Path.Combine(scrbFolderPath, "scrb_screenshots");

                string screenShotPath;
                if (IO.Directory.Exists(cachePath))
                {
                    var vm2 = scatterViewItem.DataContext as MediaItemViewModel;
                    // When the item is itself a screenshot whose file exists, the new shot is
                    // written next to that file instead of into the cache folder.
                    if (vm2 != null && vm2.IsScreenShot && IO.File.Exists(vm2.AbsolutePath))
                    {
                        char[] end = { '1', '2', '3', '4', '5', '6', ' ', '7', '8', '9', '.' };


                        // TrimEnd strips any trailing run of the listed digits, spaces and dots; a
                        // name of Shot 12 becomes Shot, and the unique-path helper then picks the
                        // final name.
                        var result = Path.GetFileNameWithoutExtension(vm2.AbsolutePath).TrimEnd(end);

                        var updatedPath = Path.Combine(Path.GetDirectoryName(vm2.AbsolutePath), result);

                        var uniqueScreenshotPath = updatedPath + ".png";
                        uniqueScreenshotPath = await IO.Util.CreateUniquePathAsync(uniqueScreenshotPath);
                        //already preseved screenshot
                        if (await ImageHelper.SaveAsPngAsync(gridToScreenshot, Path.ChangeExtension(uniqueScreenshotPath, null), 0))
                        {
                            AddScreenshotToCanvas(scatterViewItem, uniqueScreenshotPath);
                        }

                        unpinBorder.Visibility = Visibility.Visible;
                        this.Visibility = Visibility.Visible;
                        screenshotDisabledTimer.Start();

                        vm.CanExecuteIO = true;

                        return;
                    }
                }
                else
                {
                    try
                    {
                        // The cache folder is created on first use. If that fails, a warning is
                        // shown and the overlay, timer and IO flag are restored before returning
                        // without a screenshot.
                        await IO.Directory.CreateDirectoryAsync(cachePath);
                    }
                    catch (Exception ex1)
                    {
                        await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(ex1.Message, LocalizationProviderHelper.GetLocalizedValue<string>("ScreenShot"), StandardMessageBoxButton.Close, StandardMessageBoxImage.Warning, true);

                        this.Visibility = Visibility.Visible;
                        unpinBorder.Visibility = Visibility.Visible;
                        screenshotDisabledTimer.Start();

                        vm.CanExecuteIO = true;
                        return;
                    }
                }

                // for easier convention legacy file path for screenshoted file remains but the folder location has changed.
                screenShotPath = System.IO.Path.Combine(cachePath, fileName) + screenshotTime;

                // For video, the video screenshot caption is shown and the playback controls
                // hidden during capture, then both are switched back.
                if (scatterItemVM is VideoItemControl)
                {
                    var VideoControls = (scatterItemVM as VideoItemControl).VideoControls;
                    if (videoScreenshotText == null)
                    {
                        videoScreenshotText = VisualUtility.FindChild((scatterItemVM as VideoItemControl), "VideoScreenShotTextBox") as Viewbox;
                    }
                    videoScreenshotText.Visibility = Visibility.Visible;
                    VideoControls.Visibility = Visibility.Hidden;
                    var vvm = this.DataContext as VideoItemViewModel;
                    // The caption width scales with the item width: an item 1440 wide gives 150,
                    // one 720 wide gives 75.
                    double VideoTextBoxWidthRatio = 150.0 / 1440.0;
                    double videoScreenShotTextBoxWidth = vvm.Width * VideoTextBoxWidthRatio;
                    vvm.VideoScreenShotTextBoxWidth = videoScreenShotTextBoxWidth;
                    // Forces the visibility and width changes into layout before the grid is
                    // rendered, so they appear in the capture.
                    this.UpdateLayout();

                    finalPath = await vm.SaveScreenShotAsync(gridToScreenshot, screenShotPath);
                    videoScreenshotText.Visibility = Visibility.Hidden;
                    VideoControls.Visibility = Visibility.Visible;
                }
                else if (scatterItemVM is DocumentControl)
                {
                    // Document screenshots add the page index to the name, for example a suffix of
                    // _Page-3 for index 3.
                    screenshotTime = screenshotTime + "_Page-" + (scatterItemVM as DocumentControl).CurrIndex;
                    screenShotPath = System.IO.Path.Combine(cachePath, fileName) + screenshotTime;

                    var sliderControls = VisualUtility.FindChild((scatterItemVM as DocumentControl), "SliderViewBox") as Grid;
                    sliderControls.Visibility = Visibility.Hidden;
                    var presenter = VisualUtility.FindChild(gridToScreenshot, "PART_CurrentItem") as ContentControl;
                    if (presenter != null && presenter.Content != null)
                    {
                        var image = (presenter.Content as DocPage).xPage;

                        // Create BMP and apply zoom changes
                        var imgSrc = (image.Source as BitmapSource); if (imgSrc == null) return;
                        // Rendering the page image at these DPI values gives a bitmap whose pixel
                        // size equals the source; a source 1920 wide shown in an item 960 wide
                        // uses 192 dpi.
                        var xdpi = (imgSrc.Width / scatterViewItem.ActualWidth) * 96;
                        var ydpi = (imgSrc.Height / scatterViewItem.ActualHeight) * 96;

                        RenderTargetBitmap bmp = new RenderTargetBitmap((int)imgSrc.Width, (int)imgSrc.Height, xdpi, ydpi, PixelFormats.Default);
                        bmp.Render(image);
                        bmp.Freeze();
                        // The frozen bitmap is cropped to the zoomed region before saving.
                        var img = GetZoomedImage(bmp, scatterViewItem);

                        finalPath = await vm.SaveScreenShotBitmapAsync(screenShotPath, img);

                    }
                    sliderControls.Visibility = Visibility.Visible;
                }
                else if (scatterItemVM is SpreadsheetView)
                {
                    // The spreadsheet view itself is rendered rather than PART_Grid.
                    finalPath = await vm.SaveScreenShotAsync(scatterItemVM as SpreadsheetView, screenShotPath);
                }

                else if (scatterItemVM is ScreenMirrorConnectionView)
                {
                    // The mirror's video controls are collapsed during capture and shown again
                    // afterwards.
                    var VideoControls = VisualUtility.FindChild((scatterViewItemViewHost.Content as ScreenMirrorConnectionView), "PART_VideoControls") as Control;
                    VideoControls.Visibility = Visibility.Collapsed;

                    finalPath = await vm.SaveScreenShotAsync(gridToScreenshot, screenShotPath);
                    VideoControls.Visibility = Visibility.Visible;
                }
                else if (scatterItemVM is SimpleWebControl)
                {
                    // The web page image is cloned and frozen before cropping; freezing makes the
                    // bitmap unmodifiable and usable from other threads.
                    var baseImage = (VisualUtility.FindChild(gridToScreenshot, "PART_image") as Image).Source as BitmapSource;

                    if (baseImage != null)
                    {
                        var clonedImage = baseImage.Clone();
                        clonedImage.Freeze();

                        var zoomedImage = GetZoomedImage(clonedImage, scatterViewItem);
                        finalPath = await vm.SaveScreenShotBitmapAsync(screenShotPath, zoomedImage);
                    }
                }

                else if (scatterItemVM is WebcamConnectionView)
                {
                    var VideoControls = VisualUtility.FindChild((scatterViewItemViewHost.Content as WebcamConnectionView), "PART_VideoControls") as Control;
                    VideoControls.Visibility = Visibility.Collapsed;

                    // After the capture the webcam restarts its video before the controls are
                    // shown again.
                    finalPath = await vm.SaveScreenShotAsync(gridToScreenshot, screenShotPath);
                    // Reset screenshot flag and restart video after snapshot is captured
                    if (vm is WebcamConnectionViewModel wvm)
                    {
                        wvm.RestartVideoAfterSnapshot();
                    }
                    VideoControls.Visibility = Visibility.Visible;
                }

                else
                {
                    // Any other content is taken from the PART_Image element's source and cropped
                    // to the zoomed region.
                    var currImg = (VisualUtility.FindChild(gridToScreenshot, "PART_Image") as Image).Source as BitmapSource;
                    var zoomedImage = GetZoomedImage(currImg, scatterViewItem);
                    finalPath = await vm.SaveScreenShotBitmapAsync(screenShotPath, zoomedImage);
                }



                this.Visibility = Visibility.Visible;
                unpinBorder.Visibility = Visibility.Visible;
                // A returned path that does not exist on disk produces a warning instead of a new
                // canvas item.
                if (finalPath != null)
                {
                    if (System.IO.File.Exists(finalPath))
                    {
                        AddScreenshotToCanvas(scatterViewItem, finalPath);
                    }

                    else
                    {
                        await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("CantWriteToFolder") + " : " + finalPath, LocalizationProviderHelper.GetLocalizedValue<string>("ScreenShot"), StandardMessageBoxButton.Close, StandardMessageBoxImage.Warning, true);
                    }
                }

                // The success and failure paths here both re-arm the screenshot timer, re-enable
                // IO and clear the toolbar-moving flag.
                screenshotDisabledTimer.Start();

                vm.CanExecuteIO = true;
                if (vm.AnnotationViewModel != null)
                    vm.AnnotationViewModel.IsToolBarMoving = false;
            });
        }

        /// <summary>
        /// The new image takes the original item's position and scale, and the original is shifted
        /// right by its scaled width plus 1%. With PositionX 100, ActualWidth 400 and ScaleX 0.5,
        /// the scaled width is 200, the target X is 100 + 200 + 2 = 302, and the item is translated
        /// by 202.
        /// </summary>
        private void AddScreenshotToCanvas(ScatterViewItem scatterViewItem, string finalPath)
        {
            // create a new view model to be added to a canvas

            Point newPoint = new Point();

            var scatterViewItemActualWidth = scatterViewItem.ActualWidth *
                                             scatterViewItem.ScaleX;
            newPoint.X = scatterViewItem.PositionX + scatterViewItemActualWidth + scatterViewItemActualWidth * 0.01;
            newPoint.Y = scatterViewItem.PositionY;
            var imageViewModel = new ImageViewModel
                { LoadedFromFile = true, PositionX = scatterViewItem.PositionX, PositionY = scatterViewItem.PositionY, Scale = scatterViewItem.ScaleX };


            scatterViewItem.TranslateScatterItem(newPoint.X - scatterViewItem.PositionX,
                newPoint.Y - scatterViewItem.PositionY);



            imageViewModel.AbsolutePath = finalPath;
            imageViewModel.NeedsPlacementIntoScatterView = true;
            imageViewModel.IsScreenShot = true;
            // Records whether the source item was itself an image before the new item is sent for
            // placement.
            imageViewModel.IsImageScreenshot = scatterViewItem.MIVM is ImageViewModel;

            MessageBus.Current.SendMessage(new AddMediaItemEvent(imageViewModel));
        }


        /// <summary>
        /// Returns only the part of the image visible in a zoomed item, scaled back up. With
        /// CurrentScale 2, an image 2000 pixels wide in an item 1000 wide and a content offset of
        /// -500, the crop starts at (-500 / 2) * -1 * 2 = 500, is 1000 pixels wide, and the scale
        /// by 2 makes it 2000 wide again. At CurrentScale 1 or less the input is returned
        /// unchanged.
        /// </summary>
        private BitmapSource GetZoomedImage(BitmapSource imgSrc, Fennedor.Reactiv.Controls.ScatterViewItem scatterViewItem)
        {
            BitmapSource result;
            if (scatterViewItem.CurrentScale > 1)
            {
                var st = scatterViewItem.PART_Content.RenderTransform as MatrixTransform;
                int sourceOffsetX = (int)((st.Value.OffsetX / scatterViewItem.CurrentScale) * -1 * (imgSrc.PixelWidth / scatterViewItem.ActualWidth));
                int sourceOffsetY = (int)((st.Value.OffsetY / scatterViewItem.CurrentScale) * -1 * (imgSrc.PixelHeight / scatterViewItem.ActualHeight));



                result = new TransformedBitmap(new CroppedBitmap(imgSrc,
                        new Int32Rect(sourceOffsetX, sourceOffsetY,
                        (int)(imgSrc.PixelWidth / scatterViewItem.CurrentScale),
                        (int)(imgSrc.PixelHeight / scatterViewItem.CurrentScale))),
                        new ScaleTransform(scatterViewItem.CurrentScale, scatterViewItem.CurrentScale));


                result.Freeze();
            }
            else
            {
                result = imgSrc;
            }



            return result;

        }

        /// <summary>
        /// Places the sticky-note and zoom flyouts beside the toolbar, aligned in height with their
        /// trigger buttons. Each flyout is placed only while its trigger is visible.
        /// </summary>
        private void PlaceSubMenus()
        {
            // Function to get the width of a Viewbox considering its scale transformation
            double GetFlyoutWidth(Viewbox flyout)
            {
                // Uses the rendered width, since CounterScale may have set a ScaleTransform on the
                // flyout.
                double scale = (flyout.RenderTransform as ScaleTransform)?.ScaleX ?? 1.0;
                return flyout.ActualWidth * scale;
            }
            if (ViewModel == null) { return; }

            bool placeFlyoutAtRight = true;
            // set flyout on canvases based on ToolBar lpos

            // toolbar position 
            double tbX = Canvas.GetLeft(ToolBar);

            // A toolbar whose left edge lies past half the width sends the flyouts to its left
            // side. An unset Canvas.Left gives NaN, the comparison is false, and the flyouts go
            // right.
            if (tbX > ActualWidth * 0.5)
            {
                placeFlyoutAtRight = false;
            }

            // place subflyouts

            if (StickyNoteBackgroundTB.IsVisible)
            {
                // Set the initial top and left placement values
                double currentScaleFactor = Scale.ScaleX;
                double flyoutTop = StickyNoteBackgroundTB.TranslatePoint(new Point(0, 0), ToolbarCanvas).Y;
                // Right side starts at the toolbar's scaled right edge; left side ends at its left
                // edge. With tbX 500 and a flyout 200 wide rendered at 0.5, the left placement is
                // 500 - 100 = 400.
                double flyoutLeft = placeFlyoutAtRight
                    ? tbX + ToolBar.ActualWidth * currentScaleFactor
                    : tbX - GetFlyoutWidth(StickyNoteViewbox);

                Canvas.SetTop(StickyNoteViewbox, flyoutTop);
                Canvas.SetLeft(StickyNoteViewbox, flyoutLeft);
            }



            if (ZoomButton.IsVisible)
            {
                // Set the initial top and left placement values
                double currentScaleFactor = Scale.ScaleX;
                double flyoutTop = ZoomButton.TranslatePoint(new Point(0, 0), ToolbarCanvas).Y;
                double flyoutLeft = placeFlyoutAtRight
                    ? tbX + ToolBar.ActualWidth * currentScaleFactor
                    : tbX - GetFlyoutWidth(ZoomFlyoutViewbox);

                Canvas.SetTop(ZoomFlyoutViewbox, flyoutTop);
                Canvas.SetLeft(ZoomFlyoutViewbox, flyoutLeft);
            }
            // Forces layout so the new canvas positions are applied before the caller continues.
            this.UpdateLayout();
        }

        /// <summary>
        /// Translates the point, given in this control's coordinates, into each toolbar button in
        /// visual-tree order and returns the first button whose own hit test succeeds; null means
        /// no button is under the point.
        /// </summary>
        private ButtonBase GetToolbarButtonAtPoint(Point point)

        {
            foreach (var u in ToolBar.VisualTreeDescendants().OfType<ButtonBase>())
            {
                Point relativePoint = TranslatePoint(point, u);
                var result = VisualTreeHelper.HitTest(u, relativePoint);

                if (result != null)

                {
                    return u;
                }
            }

            return null;

        }

        /// <summary>
        /// Fires the action or command, if any, associated with a button.
        /// </summary>
        /// <param name="buttonBase">The button that was pressed.</param>
        /// <returns>True if the button's event was captured, false if it was not.</returns>
        private bool FireButton(ButtonBase buttonBase)

        {
            {
                // A Button without a command is neither executed nor toggled, so it returns false.
                if (buttonBase is System.Windows.Controls.Button u && u.Command != null)

                {
                    u.Command.Execute(u.CommandParameter);
                    return true;

                }
                else if (buttonBase is ToggleButton tog)
                {
                    // Click handlers are not raised. A null IsChecked stays null, since negating a
                    // null bool? gives null.
                    tog.IsChecked = !tog.IsChecked;
                    return true;
                }
                else
                {
                    return false;

                }
            }

        }
        /// <summary>
        /// Captures the last pointer position on the main attached item for context menu positioning.
        /// </summary>
        private void ScatterItem_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            // Skips touch from a MouseTouchDevice; the mouse handler records that input instead.
            if (e.Device is Fennedor.Core.MouseTouchDevice) return;

            var touchPoint = e.GetTouchPoint(ToolbarCanvas);
            lastPointerPos = touchPoint.Position;
            hasLastPointerPos = true;
        }
        
        /// <summary>
        /// Captures the last pointer position on the main attached item for context menu positioning.
        /// </summary>
        private void ScatterItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A non-null StylusDevice means the mouse event was promoted from stylus or touch,
            // which the touch handler already recorded.
            if (e.StylusDevice != null) return;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                lastPointerPos = e.GetPosition(ToolbarCanvas);
                hasLastPointerPos = true;
            }
        }

       
        private void ItemToolBar_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            ItemToolBar_PreviewPointerDown(sender, new ReactivPointerArgs(e));

        }

        private void ItemToolBar_PreviewStylusDown(object sender, StylusDownEventArgs e)
        {
            // In Workspace stylus input is not used for dragging; elsewhere only a device
            // recognized as a stylus is forwarded.
            if (AppInfo.Instance.CurrentApp == AppID.Workspace) return;
            if (InputHelpers.IsStylus(e.StylusDevice))
            {
                ItemToolBar_PreviewPointerDown(sender, new ReactivPointerArgs(e));
            }
        }

        /// <summary>
        /// -1 means no drag. Only the pointer that started the drag moves the toolbar; moves and
        /// lifts from other pointer IDs are ignored.
        /// </summary>
        private int DraggingTouchId = -1;

        /// <summary>
        /// Starts a drag when none is active: the pointer ID, start point and current canvas
        /// position are recorded. The toolbar captures the device so moves outside it still arrive.
        /// Marking the event handled keeps the item below from reacting.
        /// </summary>
        private void ItemToolBar_PreviewPointerDown(object sender, ReactivPointerArgs e)
        {
            if (DraggingTouchId == -1)
            {
                var pos = e.GetPosition(ToolbarCanvas);


                DraggingTouchId = e.Id;
                totalDeltaMoved = 0;
                IsDragging = true;
                lastPos = pos;
                startDragPos = lastPos;
                VirtualToolBarPos = new System.Windows.Point(Canvas.GetLeft(ToolBar), Canvas.GetTop(ToolBar));
                if (ViewModel.AnnotationViewModel != null)
                    ViewModel.AnnotationViewModel.IsToolBarMoving = true;
                if (e.Device is TouchDevice tDev)

                {
                    ToolBar.CaptureTouch(tDev);
                }
                else if (e.Device is StylusDevice)
                {
                    ToolBar.CaptureStylus();
                }

                e.Handled = true;

            }

        }






        private void ItemToolBar_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            ItemToolBar_PreviewPointerMove(sender, new ReactivPointerArgs(e));

        }

        private void ItemToolBar_PreviewStylusMove(object sender, StylusEventArgs e)
        {
            if (AppInfo.Instance.CurrentApp == AppID.Workspace) return;
            if (InputHelpers.IsStylus(e.StylusDevice))
            {
                ItemToolBar_PreviewPointerMove(sender, new ReactivPointerArgs(e));
            }
        }

        /// <summary>
        /// Moves the toolbar by the pointer's step since the last event. No clamping happens during
        /// the drag; EndToolbarDrag clamps when the pointer is lifted or capture is lost.
        /// </summary>
        private void ItemToolBar_PreviewPointerMove(object sender, ReactivPointerArgs e)
        {
            if (DraggingTouchId == e.Id)
            {
                var pos = e.GetPosition(ToolbarCanvas);

                var delta = pos - lastPos;

                lastPos = pos;



                var counterScalable = scatterViewItemViewHost?.Content;
                if (counterScalable != null)
                {
                    var MIcontainer = counterScalable as Fennedor.Reactiv.Controls.ICounterScalable;
                    if (MIcontainer != null)
                    {
                        var xScale = MIcontainer.BottomScaleTransform.ScaleX;
                    }
                }

                SetPosition(delta);

                PlaceSubMenus();
            }
        }

        private void ItemToolBar_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            ItemToolBar_PreviewPointerUp(sender, new ReactivPointerArgs(e));

        }

        private void ItemToolBar_PreviewStylusUp(object sender, StylusEventArgs e)
        {
            if (AppInfo.Instance.CurrentApp == AppID.Workspace) return;
            if (InputHelpers.IsStylus(e.StylusDevice))
            {
                ItemToolBar_PreviewPointerUp(sender, new ReactivPointerArgs(e));
            }
        }

        /// <summary>
        /// Ends the drag for the pointer that started it. Releasing capture raises the lost-capture
        /// event, which calls EndToolbarDrag again; that repeat only clamps and places the flyouts
        /// again.
        /// </summary>
        private void ItemToolBar_PreviewPointerUp(object sender, ReactivPointerArgs e)
        {
            if (DraggingTouchId == e.Id)
            {
                EndToolbarDrag();

                if (e.Device is TouchDevice tdev)
                {
                    ToolBar.ReleaseTouchCapture(tdev);
                }
                else if (e.Device is StylusDevice)
                {
                    ToolBar.ReleaseStylusCapture();

                    // Stylus acting like a mouse cannot push stock buttons.  Do this ourselves.
                    var point = e.GetPosition(this);

                    var button = GetToolbarButtonAtPoint(point);

                    if (button != null)
                    {
                        // The event is marked handled only when FireButton ran a command or
                        // flipped a toggle.
                        e.Handled = FireButton(button);
                    }
                }
            }
        }


        /// <summary>
        /// Capture can be lost without a lift, for example when another element takes it; the drag
        /// is ended then too so DraggingTouchId does not stay set.
        /// </summary>
        private void tb_LostTouchCapture(object sender, TouchEventArgs e)

        {
            if (e.Source == ToolBar)

            {
                EndToolbarDrag();

            }

        }


        private void ItemToolBar_LostStylusCapture(object sender, StylusEventArgs e)
        {
            if (e.Source == ToolBar)

            {
                EndToolbarDrag();

            }
        }


        /// <summary>
        /// Clears the drag state, then clamps the toolbar, which also saves its normalized position
        /// once it has been dragged, and places the flyouts against the final position.
        /// </summary>
        private void EndToolbarDrag()
        {
            DraggingTouchId = -1;

            IsDragging = false;
            if (ViewModel.AnnotationViewModel != null)
                ViewModel.AnnotationViewModel.IsToolBarMoving = false;

            BoundaryChecking();
            PlaceSubMenus();
        }
        
        // Save normalized position only when user drags (not on item resize)
        private void SaveNormalizedToolbarPosition()
        {
            // Don't save normalized position if we're currently restoring to prevent feedback loop
            if (isRestoringPosition) return;
            // Stores the toolbar position as a 0 to 1 fraction of the room it has inside the item,
            // measured in ScatterView coordinates. With the item at X 100 and 500 wide and the
            // toolbar at X 300 and 100 wide, the travel is 400 and X is (300 - 100) / 400 = 0.5.
            if (!TryGetToolbarAndItemBoundsInScatterView(
                    out Rect itemBounds,
                    out Rect toolbarBounds,
                    out Vector toolbarOffsetInScatter))
            {
                return;
            }

            // Check scale consistency - if scale changed, invalidate normalized position
            // This prevents position drift when scale changes
            double scaleX = ToolBar.ActualWidth;
            // Compares the toolbar's width as seen in the ScatterView with its layout width; a
            // ratio of 150 / 100 = 1.5 is outside the 0.9 to 1.1 band, so the stored fraction is
            // kept unchanged.
            double scaleRatio = toolbarBounds.Width / scaleX;
            if (scaleRatio < 0.9 || scaleRatio > 1.1)
            {
                // Scale changed significantly, don't update normalized position
                // Keep old normalized position until we re-sync
                return;
            }
            
            // Travel is at least 1, so a toolbar as wide or tall as the item divides by 1 instead
            // of zero or a negative number.
            double travelX = Math.Max(itemBounds.Width - toolbarBounds.Width, 1.0);
            double travelY = Math.Max(itemBounds.Height - toolbarBounds.Height, 1.0);

            double normalizedX = (toolbarBounds.X - itemBounds.X) / travelX;
            double normalizedY = (toolbarBounds.Y - itemBounds.Y) / travelY;

            normalizedToolbarPos = new Point(
                Math.Max(0.0, Math.Min(normalizedX, 1.0)),
                Math.Max(0.0, Math.Min(normalizedY, 1.0))
            );

            hasValidNormalizedPos = true;
        }
        
        // Restore toolbar position from normalized coordinates (triggered by scale changes)
        private void RestoreToolbarFromNormalizedPosition()
        {
            if (!hasValidNormalizedPos || !toolbarIsMoved) { return; }









            if (!TryGetToolbarAndItemBoundsInScatterView(
                    out Rect itemBounds,
                    out Rect toolbarBounds,
                    out Vector toolbarOffsetInScatter))
            {
                return;
            }

            double travelX = Math.Max(itemBounds.Width - toolbarBounds.Width, 1.0);
            double travelY = Math.Max(itemBounds.Height - toolbarBounds.Height, 1.0);

            Point scatterViewPos = new Point(
                itemBounds.X + normalizedToolbarPos.X * travelX,
                itemBounds.Y + normalizedToolbarPos.Y * travelY
            );

            // Convert ScatterView coordinates to ToolbarCanvas coordinates
            Point virtualToolbarPos = new Point(
                scatterViewPos.X - toolbarOffsetInScatter.X,
                scatterViewPos.Y - toolbarOffsetInScatter.Y
            );

            if (!TryMapScatterViewPointToCanvas(virtualToolbarPos, out Point canvasPos))
            {
                return;
            }

            VirtualToolBarPos = canvasPos;

            Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
            Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);

            // Set flags to prevent recursive calls and forced reset
            isRestoringPosition = true;
            // While isRestoringPosition is set, BoundaryChecking neither saves a new fraction nor
            // runs the edge reset. justRestoredPosition stays set afterwards and keeps later
            // checks from resetting the position until SetPosition clears it on the next drag
            // step.
            justRestoredPosition = true; // Preserve restored position - don't force reset
            try
            {
                // While restoring from normalized position, only perform edge boundary checks
                // (Do NOT synchronize and do NOT overwrite normalizedToolbarPos here.)
                BoundaryChecking();
            }
            finally
            {
                isRestoringPosition = false;
                // Keep justRestoredPosition = true to prevent 5px boundary from resetting while dragging on wall
                // It will be reset when user resets the position via ResetToolbarPosition
            }
            PlaceSubMenus();
        }
        
        
        
        
        
        /// <summary>
        /// Returns false unless the ScatterView and item are found, every transform succeeds and
        /// all four sizes are positive. The offset output is the distance between where the toolbar
        /// is actually drawn and where its Canvas.Left/Top point lies in the ScatterView. A NaN
        /// Left or Top counts as 0.
        /// </summary>
        private bool TryGetToolbarAndItemBoundsInScatterView(out Rect itemBounds, out Rect toolbarBounds, out Vector toolbarOffsetInScatter)
        {
            itemBounds = Rect.Empty;
            toolbarBounds = Rect.Empty;
            toolbarOffsetInScatter = default(Vector);
            
            if (ToolBar == null || this.ActualWidth <= 0 || this.ActualHeight <= 0)
                return false;
            
            // An unmeasured toolbar is measured and arranged here so its size can be used.
            if (ToolBar.ActualWidth == 0 || ToolBar.ActualHeight == 0)
            {
                ToolBar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                ToolBar.Arrange(new Rect(0, 0, DesiredSize.Width, DesiredSize.Height));
            }
            
            if (scatterView == null)
                scatterView = Fennedor.Helpers.Util.GetVisualAncestor<Fennedor.Reactiv.Controls.ScatterView>(this);
            
            if (scatterView == null)
                return false;
            
            if (scatterViewItem == null)
                scatterViewItem = Fennedor.Helpers.Util.FindParent<ScatterViewItem>(this);
            
            if (scatterViewItem == null)
                return false;
            
            try
            {
                var itemTransform = scatterViewItem.TransformToAncestor(scatterView);
                itemBounds = itemTransform.TransformBounds(new Rect(0, 0, scatterViewItem.ActualWidth, scatterViewItem.ActualHeight));
                
                var toolbarTransform = ToolBar.TransformToAncestor(scatterView);
                toolbarBounds = toolbarTransform.TransformBounds(new Rect(0, 0, ToolBar.ActualWidth, ToolBar.ActualHeight));
                
                var toolbarOriginInScatter = toolbarTransform.Transform(new Point(0, 0));
                double toolbarLeft = Canvas.GetLeft(ToolBar);
                double toolbarTop = Canvas.GetTop(ToolBar);
                if (double.IsNaN(toolbarLeft))
                    toolbarLeft = 0;
                if (double.IsNaN(toolbarTop))
                    toolbarTop = 0;
                var virtualToolbarInScatter = ToolbarCanvas.TransformToAncestor(scatterView).Transform(new Point(toolbarLeft, toolbarTop));
                
                toolbarOffsetInScatter = new Vector(
                    toolbarOriginInScatter.X - virtualToolbarInScatter.X,
                    toolbarOriginInScatter.Y - virtualToolbarInScatter.Y
                );
                
                return itemBounds.Width > 0 && itemBounds.Height > 0 && toolbarBounds.Width > 0 && toolbarBounds.Height > 0;
            }
            catch
            {
                return false;
            }
        }
        
        
       
        
        
        /// <summary>
        /// Relies on the ScatterView cached by TryGetToolbarAndItemBoundsInScatterView; a missing
        /// canvas or view, or a failing transform, returns false.
        /// </summary>
        private bool TryMapScatterViewPointToCanvas(Point scatterViewPoint, out Point canvasPoint)
        {
            canvasPoint = default(Point);
            
            if (ToolbarCanvas == null || scatterView == null)
                return false;
            
            try
            {
                var transform = scatterView.TransformToVisual(ToolbarCanvas);
                canvasPoint = transform.Transform(scatterViewPoint);
                return true;
            }
            catch
            {
                return false;
            }
        }
        
   
        /// <summary>
        /// Attaches preview pointer handlers to the hosting window and returns a disposable that
        /// detaches them; without a window the disposable has nothing to detach.
        /// </summary>
        private IDisposable MonitorClickOff()
        {
            var window = Window.GetWindow(this);

            if (window != null)
            {
                window.PreviewMouseDown += Window_PreviewMouseDown;
                window.PreviewTouchDown += Window_PreviewTouchDown;
                window.PreviewStylusDown += Window_PreviewStylusDown;
            }

            return Disposable.Create(() =>
            {
                if (window != null)
                {
                    window.PreviewMouseDown -= Window_PreviewMouseDown;
                    window.PreviewTouchDown -= Window_PreviewTouchDown;
                    window.PreviewStylusDown -= Window_PreviewStylusDown;
                }
            });
        }

        /// <summary>
        /// Any real stylus press counts as a click off, wherever it lands.
        /// </summary>
        private void Window_PreviewStylusDown(object sender, StylusDownEventArgs e)
        {
            if (InputHelpers.IsStylus(e.StylusDevice))
            {
                ProcessClickOff();
            }
        }

        /// <summary>
        /// Touch presses count as a click off only when no touch is over the item; mouse-promoted
        /// touch is left to the mouse handler.
        /// </summary>
        private void Window_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            if (e.Device is Fennedor.Core.MouseTouchDevice)
                return;

            var sivi = scatterViewItem;
            if (sivi == null) return;

            if (sivi.AreAnyTouchesOver)
                return; // alternative to not use the escape router

            ProcessClickOff();
        }

        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Promoted mouse events are skipped, and a press while the mouse is over the item is
            // not a click off.
            if (e.StylusDevice != null) return;

            var sivi = scatterViewItem;
            if (sivi == null) return;

            if (sivi.IsMouseOver)
                return; // alternative to not use the escape router

            ProcessClickOff();
        }

        private void ProcessClickOff()
        {
            scatterViewItem?.ShowControls(false, false, true, false, false);
        }


        /// <summary>
        /// Applies a drag step without clamping. The steps add up: three steps of length 10 give
        /// 30, which passes 24 and marks the toolbar as moved. The first step also clears
        /// justRestoredPosition, so edge resets apply again.
        /// </summary>
        private void SetPosition(System.Windows.Vector delta)

        {
            // Clear the flag when user starts dragging - they're actively moving the toolbar
            justRestoredPosition = false;
            
            totalDeltaMoved += delta.Length;
            if (totalDeltaMoved > 24)
                toolbarIsMoved = true;

            VirtualToolBarPos = new System.Windows.Point(VirtualToolBarPos.X + delta.X, VirtualToolBarPos.Y + delta.Y);

            Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
            Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);

        }

        /// <summary>
        /// Shrinks the toolbar and close button when the item is too short for them. With a close
        /// button of 40, a bottom margin of 60 under a bottom scale of 2 (giving 30), a card 300
        /// high and an item 200 high at sheet scale 1, the factor is 200 / 370, about 0.54. The
        /// factor is capped at 1 and is also published to the view model.
        /// </summary>
        private void UpdateToolbarSize()
        {
            var tvalue = scatterViewItemViewHost?.Content;
            double counterCompensateRateValue = 1;

            var MIcontainer = tvalue as ICounterScalable;
            if (MIcontainer != null && MIcontainer.BottomScaleTransform != null)
            {
                counterCompensateRateValue = MIcontainer.BottomScaleTransform.ScaleX;
            }

            var topBottomMargins = GetTopAndBottomMargins();

            var bottomMargin = topBottomMargins.Item2;
            bottomMargin /= counterCompensateRateValue;

            double scribbleSheetScale = scribbleSheet?.Scale?.ScaleX ?? 1.0;
            // We need to factor in the current scribblesheet scale.
            double counteredXBtnSize = rawXBtnHeight / scribbleSheetScale;

            // Full height of the toolbar and x close button 
            // toolbarMinH + margins + xBtnH
            var countrDToolbarHeight = rawXBtnHeight + bottomMargin + ScreenShotCard.ActualHeight;

            // toolbar height relative to the scribblesheet
            double toolbarHeightVsItemHeight = Math.Min(ActualHeight * scribbleSheetScale / countrDToolbarHeight, 1);

            // if Actualheight -= 0 then we are in the process of removing the visual.
            if (!(toolbarHeightVsItemHeight > 0)) return;

            ScatterItemDeleteButton.Height = counteredXBtnSize * toolbarHeightVsItemHeight;
            if (DataContext is MediaItemViewModel dataVm)
                dataVm.ToolbarVertSizeThresholdValue = toolbarHeightVsItemHeight;

            ToolbarScaleTrans.ScaleY = ToolbarScaleTrans.ScaleX = toolbarHeightVsItemHeight;

        }





        /// <summary>
        /// Docks the toolbar at the left edge and clamps it; the call does nothing unless
        /// placeTools is true.
        /// </summary>
        private void PlaceTools(bool placeTools = false, object sender = null)
        {
            DockLeftPos = new Point(LEFT_RIGHT_PADDING, 0);

            if (placeTools)
            {
                VirtualToolBarPos = DockLeftPos;
                startDragPos = VirtualToolBarPos;
                Canvas.SetTop(ToolBar, DockLeftPos.Y);
                Canvas.SetLeft(ToolBar, DockLeftPos.X);
                BoundaryChecking();
                PlaceSubMenus();

            }
        }

        /// <summary>
        /// Puts the toolbar at the given point, forgets the drag state and the stored fraction, and
        /// ends any drag, which also clamps it.
        /// </summary>
        private void ResetToolbarPosition(System.Windows.Point point)

        {
            toolbarIsMoved = false;
            hasValidNormalizedPos = false; // Clear normalized position when resetting
            VirtualToolBarPos = point;

            Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
            Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);
            EndToolbarDrag();
        
        }

        /// <summary>
        /// Places the toolbar for a new showing. On Wall with an item it goes beside the pointer;
        /// otherwise it docks to the left or right edge at the mouse's height, and is then clamped.
        /// </summary>
        private void SetToolbarPosition()
        {
            var tmpToolBar = ToolBar;

            // Wall SKU: place toolbar at point of touch/click.
            if (AppInfo.Instance != null && AppInfo.Instance.IsWallSku && scatterViewItem != null)
            {
                // Uses the recorded touch point once, otherwise the current mouse position on the
                // canvas.
                var pos = hasLastPointerPos ? lastPointerPos : Mouse.GetPosition(ToolbarCanvas);
                hasLastPointerPos = false;
                var playerSettings = Locator.Current.GetService<PlayerSettings>();
                double offset = playerSettings != null ? playerSettings.ToolbarOffset : 0;
                if (offset < 0) offset = 0;
                // Convert physical pixels to logical/device-independent pixels
                double scribbleSheetScale = scribbleSheet?.Scale?.ScaleX ?? 1.0;
                if (scribbleSheetScale > 0)
                    offset /= scribbleSheetScale;
                double toolbarWidth = tmpToolBar.RenderSize.Width * (Scale?.ScaleX ?? 1.0);
                double maxX = (ToolbarCanvas?.ActualWidth ?? this.ActualWidth) - LEFT_RIGHT_PADDING;
                // The toolbar goes right of the pointer by the offset unless that would pass maxX.
                // With the pointer at X 700, offset 20, width 150 and maxX 800, 720 + 150 = 870 is
                // too far, so X becomes 700 - 20 - 150 = 530.
                double newX = (pos.X + offset) + toolbarWidth > maxX ? pos.X - offset - toolbarWidth : pos.X + offset;
                VirtualToolBarPos = new Point(newX, pos.Y);
                Canvas.SetLeft(tmpToolBar, VirtualToolBarPos.X);
                Canvas.SetTop(tmpToolBar, VirtualToolBarPos.Y);
                BoundaryChecking();
                PlaceSubMenus();
                return;
            }

            var pos2 = Mouse.GetPosition(this);
            var ScribbleHalfwayWidth = (this.ActualWidth * 0.5);

            // A mouse on the left half docks the toolbar left; a right-half mouse, or a toolbar
            // that has been dragged, docks it right.
            if (!toolbarIsMoved && pos2.X < ScribbleHalfwayWidth)
            {
                if (scatterViewItem == null)
                {
                    VirtualToolBarPos = new Point(tmpToolBar.ActualWidth, 0);
                }
                else
                {
                    VirtualToolBarPos = new Point(LEFT_RIGHT_PADDING, 0);
                }
            }
            else
            {
                if (!double.IsNaN(tmpToolBar.ActualWidth))
                {
                    if (scatterViewItem == null)
                    {
                        VirtualToolBarPos = new Point(this.ActualWidth - tmpToolBar.ActualWidth * 2.0, 0);
                    }
                    else
                    {
                        VirtualToolBarPos = new Point(this.ActualWidth - tmpToolBar.ActualWidth - LEFT_RIGHT_PADDING, 0);
                    }
                }
            }
                        
            // The toolbar height follows the mouse; BoundaryChecking then keeps it within the
            // margins.
            VirtualToolBarPos = new System.Windows.Point(VirtualToolBarPos.X, pos2.Y);
            Canvas.SetTop(tmpToolBar, VirtualToolBarPos.Y);
            Canvas.SetLeft(tmpToolBar, VirtualToolBarPos.X);
            BoundaryChecking();
            PlaceSubMenus();
        }





        //This method checks the boundaries of the toolbar relative to the scatterViewItem and the visible area of the scribblesheet
        //and sees if we are in danger of having the toolbast move outside these boundaries. 
        private void BoundaryChecking()

        {
            if (scatterViewItem == null)
            {
                scatterViewItem = Fennedor.Helpers.Util.FindParent<ScatterViewItem>(this);
            }

            if (scatterView == null)
            {
                scatterView = Fennedor.Helpers.Util.GetVisualAncestor<ScatterView>(this);
            }

            MediaItemViewModel vm = this.ViewModel;
            var tmpToolBar = ToolBar;
            ScrollContentPresenter sp = Fennedor.Helpers.Util.GetVisualAncestor<ScrollContentPresenter>(this);
            var tmpSVI = scatterViewItem;
            var tmpSV = scatterView;
            var tmpScribbleSheet = scribbleSheet;





            if (vm == null || tmpToolBar == null || tmpSVI == null || tmpSV == null)
                return;

            // The toolbar may not be measured yet before boundary checking
            if (tmpToolBar.ActualWidth == 0 || tmpToolBar.ActualHeight == 0)
            {
                tmpToolBar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                tmpToolBar.Arrange(new Rect(0, 0, DesiredSize.Width, DesiredSize.Height));
            }

            

            // margin value based on type of underlying media
            var tvalue = scatterViewItemViewHost?.Content;
            double counterCompensateRateValue = 1;


            var MIcontainer = tvalue as ICounterScalable;
            if (MIcontainer != null && MIcontainer.BottomScaleTransform != null)
            {
                counterCompensateRateValue = MIcontainer.BottomScaleTransform.ScaleX;
            }


            // Both sizes use Scale.ScaleX, since Scale is always set uniformly.
            double ToolBarWidth = tmpToolBar.RenderSize.Width * Scale.ScaleX;
            double ToolBarHeight = tmpToolBar.RenderSize.Height * Scale.ScaleX;


            var topBottomMargins = GetTopAndBottomMargins();

            double topMargin = topBottomMargins.Item1;
            double bottomMargin = topBottomMargins.Item2;


            // Wall SKU: toolbar uses full screen width; ToolbarCanvas may not be fully laid out yet (ActualWidth 0), fall back to ScribbleSheet width
            bool isWallOnAttachedItem = AppInfo.Instance != null && AppInfo.Instance.IsWallSku && tmpSVI != null;
            double rightXBoundary;
            if (isWallOnAttachedItem)
            {
                double contentWidth = ToolbarCanvas?.ActualWidth ?? 0;
                rightXBoundary = (contentWidth > 0 ? contentWidth : this.ActualWidth) - ToolBarWidth - LEFT_RIGHT_PADDING;
            }
            else
            {
                // Without Wall the width is divided by the bottom scale of the content: an
                // ActualWidth of 800, a bottom scale of 2 and a toolbar 100 wide give a right
                // bound of 300.
                rightXBoundary = this.ActualWidth / counterCompensateRateValue - ToolBarWidth - LEFT_RIGHT_PADDING;
            }
            
            if (VirtualToolBarPos.X > rightXBoundary)
            {
                VirtualToolBarPos = new System.Windows.Point(rightXBoundary, VirtualToolBarPos.Y);
                Canvas.SetLeft(tmpToolBar, VirtualToolBarPos.X);
                Canvas.SetTop(tmpToolBar, VirtualToolBarPos.Y);
            }

            // The left check runs after the right one, so in a control narrower than the toolbar X
            // ends at 0; likewise the top check below wins over the bottom one.
            if (VirtualToolBarPos.X < 0)
            {
                VirtualToolBarPos = new System.Windows.Point(0, VirtualToolBarPos.Y);
                Canvas.SetLeft(tmpToolBar, VirtualToolBarPos.X);
                Canvas.SetTop(tmpToolBar, VirtualToolBarPos.Y);

            }

            double bottomYBOundaryScaleCounter = this.ActualHeight - ToolBarHeight - bottomMargin;


            if (VirtualToolBarPos.Y > bottomYBOundaryScaleCounter)

            {
                VirtualToolBarPos = new System.Windows.Point(VirtualToolBarPos.X, bottomYBOundaryScaleCounter);

                Canvas.SetLeft(tmpToolBar, VirtualToolBarPos.X);
                Canvas.SetTop(tmpToolBar, VirtualToolBarPos.Y);

            }

            if (VirtualToolBarPos.Y < topMargin)

            {
                VirtualToolBarPos = new System.Windows.Point(VirtualToolBarPos.X, topMargin);

                Canvas.SetLeft(tmpToolBar, VirtualToolBarPos.X);
                Canvas.SetTop(tmpToolBar, VirtualToolBarPos.Y);

            }

            // May occur if loading into workspace
            if (this.ActualWidth == 0 || this.ActualHeight == 0) { return; }



             // Without a scribble sheet and scroll presenter the visible area is the ScatterView's
             // own size from the origin.
             double myScrollContentPresenterLeft = 0, myScrollContentPresenterTop = 0;
            double myScrollContentPresenterRight = myScrollContentPresenterLeft + tmpSV.ActualWidth;
            double myScrollContentPresenterBottom = myScrollContentPresenterTop + tmpSV.ActualHeight;

            // In regards to the ScribbleSheet
            if (tmpScribbleSheet != null && sp != null)
            {
                // Scroll offsets and viewport size are divided by the sheet scale to turn them
                // into sheet units, the units of the item's PositionX/PositionY.
                myScrollContentPresenterLeft = sp.HorizontalOffset / tmpScribbleSheet.Scale.ScaleX;
                myScrollContentPresenterTop = sp.VerticalOffset / tmpScribbleSheet.Scale.ScaleX;
                myScrollContentPresenterRight = myScrollContentPresenterLeft + (sp.ActualWidth / tmpScribbleSheet.Scale.ScaleX);
                myScrollContentPresenterBottom = myScrollContentPresenterTop + (sp.ActualHeight / tmpScribbleSheet.Scale.ScaleX);
            }


            // Compares the toolbar's right edge in sheet units with the viewport's right edge.
            // With PositionX 1000, toolbar X 300, width 100 and a viewport right of 1300, the edge
            // at 1400 is too far, and the new X works out to 1300 - 1000 - 100 = 200.
            double CurrentXPositionSize = tmpSVI.PositionX + VirtualToolBarPos.X + ToolBarWidth;

            if (CurrentXPositionSize > myScrollContentPresenterRight)

            {
                VirtualToolBarPos = new System.Windows.Point(this.ActualWidth - (tmpSVI.PositionX + this.ActualWidth - myScrollContentPresenterRight) - ToolBarWidth, VirtualToolBarPos.Y);
                Canvas.SetLeft(tmpToolBar, VirtualToolBarPos.X);
                Canvas.SetTop(tmpToolBar, VirtualToolBarPos.Y);

            }

            if (VirtualToolBarPos.X + tmpSVI.PositionX < myScrollContentPresenterLeft)
            {
                VirtualToolBarPos = new System.Windows.Point((myScrollContentPresenterLeft - tmpSVI.PositionX), VirtualToolBarPos.Y);
                Canvas.SetLeft(tmpToolBar, VirtualToolBarPos.X);
                Canvas.SetTop(tmpToolBar, VirtualToolBarPos.Y);

            }

            if (VirtualToolBarPos.Y + tmpSVI.PositionY < myScrollContentPresenterTop)
            {
                VirtualToolBarPos = new System.Windows.Point(VirtualToolBarPos.X, myScrollContentPresenterTop - tmpSVI.PositionY);
                Canvas.SetLeft(tmpToolBar, VirtualToolBarPos.X);
                Canvas.SetTop(tmpToolBar, VirtualToolBarPos.Y);

            }

            // The new Y works out to viewport bottom minus PositionY, toolbar height and bottom
            // margin, and never goes below 0.
            if (tmpSVI.PositionY + VirtualToolBarPos.Y + ToolBarHeight > myScrollContentPresenterBottom)
            {
                double yPos = this.ActualHeight - (tmpSVI.PositionY + this.ActualHeight
                      - myScrollContentPresenterBottom) - ToolBarHeight - bottomMargin;

                if (yPos < 0) yPos = 0;
                VirtualToolBarPos = new System.Windows.Point(VirtualToolBarPos.X, yPos);
                Canvas.SetLeft(tmpToolBar, VirtualToolBarPos.X);
                Canvas.SetTop(tmpToolBar, VirtualToolBarPos.Y);

            }
            
            
            
            // A dragged toolbar outside the Wall item case that ends within 5 units of the left (X
            // 5 or less) or right bound is treated as docked again: the drag state and stored
            // fraction are cleared and the method returns before saving a new fraction.
            if (toolbarIsMoved && !isRestoringPosition && !justRestoredPosition)
            {
                bool isWall = AppInfo.Instance != null && AppInfo.Instance.IsWallSku;
                bool onItem = isWall && tmpSVI != null;
                if (!onItem)
                {
                    double toolbarX = VirtualToolBarPos.X;
                    double maxX = this.ActualWidth - tmpToolBar.ActualWidth - LEFT_RIGHT_PADDING;
                    double tolerance = 5; // 5 pixels tolerance for left/right edges
                    bool isAtLeftEdge = toolbarX <= tolerance;
                    bool isAtRightEdge = toolbarX >= maxX - tolerance;
                    if (isAtLeftEdge || isAtRightEdge)
                    {
                        toolbarIsMoved = false;
                        hasValidNormalizedPos = false;
                        totalDeltaMoved = 0;
                        return;
                    }
                }
            }
            
            
            // This ensures the toolbar remains attached to the item across scale changes without being forcibly reset.
            if (toolbarIsMoved)
            {
                // Stores the current fraction so the toolbar stays at the same relative place on
                // the item when it is scaled.
                SaveNormalizedToolbarPosition();
            }
        }

        /// <summary>
        /// Returns the margins adjacent to the prospective toolbar position.
        /// </summary>
        /// <returns></returns>
        private (double top, double bottom) GetTopAndBottomMargins()
        {
            double topMargin = rawXBtnHeight;
            double bottomMargin ;

            var tvalue = scatterViewItemViewHost?.Content;

            if (tvalue == null)
            {
                bottomMargin = 0;
                return (topMargin, bottomMargin);
            }

            // Determine bottom margin based on content type
            if (tvalue is DocumentControl documentControl)
            {
                bottomMargin = (documentControl.SliderViewBox != null && documentControl.SliderViewBox.IsVisible)
                    ? documentControl.SliderViewBox.ActualHeight
                    : 0;
            }
            else if (tvalue is VideoItemControl videoItemControl)
            {
                bottomMargin = (videoItemControl.VideoControls != null && videoItemControl.VideoControls.IsVisible)
                    ? videoItemControl.VideoControls.ActualHeight
                    : 0;
            }
            else if (tvalue is ScreenMirrorConnectionView screenMirrorConnectionView)
            {
                bottomMargin = (screenMirrorConnectionView.PART_VideoControls != null && screenMirrorConnectionView.PART_VideoControls.IsVisible)
                    ? screenMirrorConnectionView.PART_VideoControls.ActualHeight
                    : 0;
            }
            else if (tvalue is WebcamConnectionView webCamConnectionView)
            {
                bottomMargin = (webCamConnectionView.PART_VideoControls != null && webCamConnectionView.PART_VideoControls.IsVisible)
                    ? webCamConnectionView.PART_VideoControls.ActualHeight
                    : 0;
            }
            else if (tvalue is SimpleWebControl simpleWebControl)
            {
                // For an embedded view marked IsYoutubeEmbed, the margins scale with the item: at
                // ScaleY 0.5 the top margin is at least 52 and the bottom margin is 40.
                if (simpleWebControl.ViewModel?.IsYoutubeEmbed == true)
                {
                    // Embedded YouTube: extend from the surface's bottom edge to the panel's own visual top edge
                    double s = scatterViewItem?.ScaleY ?? 1;
                    topMargin = Math.Max(topMargin, 104.0 * s);
                    bottomMargin = 80.0 * s;
                }
                else
                {
                    bottomMargin = (simpleWebControl.PART_ControlsViewBox != null && simpleWebControl.PART_ControlsViewBox.IsVisible)
                        ? simpleWebControl.PART_ControlsViewBox.ActualHeight
                        : 0;
                }
            }
            else
            {
                bottomMargin = 0;
            }

            return (topMargin, bottomMargin);
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread, so the view-model change is posted to the
        /// control's dispatcher.
        /// </summary>
        private void EnableScreenShot(object sender, ElapsedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var vm = ViewModel;
                if (vm != null)
                    vm.CanScreenShot = true;
            }));

        }

        /// <summary>
        /// Stores the toggle state on the annotation view model, then asks the full-screen service
        /// to switch the item.
        /// </summary>
        private void FullScreenTB_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel?.AnnotationViewModel == null) return;
            var on = FullScreenTB.IsChecked == true;
            ViewModel.AnnotationViewModel.FullScreenEnabled = on;
            Locator.Current.GetService<Fennedor.Reactiv.Services.FullScreenService>().ToggleScatterViewItemFullScreen(on, false, true);
        }

        private void FullScreenTB_TouchUp(object sender, TouchEventArgs e)
        {
            if (ViewModel != null)
            {
                var avm = ViewModel.AnnotationViewModel;
            }
        }
        /// <summary>
        /// Touch from a MouseTouchDevice is ignored. Real touch flips the toggle: unchecked or
        /// indeterminate becomes checked, checked becomes unchecked.
        /// </summary>
        private void ZoomButton_TouchDown(object sender, TouchEventArgs e)
        {
            if (e.Device is Fennedor.Core.MouseTouchDevice)
                return;
            ZoomButton.IsChecked = (ZoomButton.IsChecked == true ? false : true);
        }
        /// <summary>
        /// Tears the control down: the sheet's manipulation bypass is reset, any drag ends and
        /// captures are released, subscriptions and click-off handlers are disposed, event handlers
        /// are detached, references are set to null and the Translate animation is released.
        /// </summary>
        private void Dispose()
        {
            if (disposables == null)
            {
                return;
            }

            try
            {
                if (scribbleSheet != null)
                    scribbleSheet.BypassManip = false;
            }
            catch { }

            // Capture release and drag end are wrapped so a failure there does not stop the rest
            // of the teardown.
            try
            {
                EndToolbarDrag();
                ToolBar?.ReleaseAllTouchCaptures();
                ToolBar?.ReleaseStylusCapture();
            }
            catch { }

                if (disposables != null && !disposables.IsDisposed)
            {
                disposables.Dispose();
            }

            // Dispose the click-off handling
            if (clickOffDisposable != null)
            {
                clickOffDisposable.Dispose();
                clickOffDisposable = null;
            }

            if (ZoomFlyoutViewbox != null)
            {
                ZoomFlyoutViewbox.MouseWheel -= ZoomFlyout_MouseWheel;
                ZoomFlyoutViewbox.PreviewMouseWheel -= ZoomFlyout_MouseWheel;
                ZoomFlyoutViewbox.ManipulationStarting -= ZoomFlyout_ManipulationStarting;
                ZoomFlyoutViewbox.MouseEnter -= ZoomFlyout_MouseEnter;
                ZoomFlyoutViewbox.MouseLeave -= ZoomFlyout_MouseLeave;
            }

            if (scatterViewItem != null)
            {
                scatterViewItem.PreviewTouchDown -= ScatterItem_PreviewTouchDown;
                scatterViewItem.PreviewMouseDown -= ScatterItem_PreviewMouseDown;
            }
            // Nulling these makes later handler calls and lookups find nothing cached;
            // BoundaryChecking and the bounds helper search the tree again if they run.
            scatterViewItem = null;
            scatterView = null;

            if (ToolbarCanvas != null)
            {
                if (ToolbarCanvas.Children[0] is Viewbox tb)
                {
                    tb.PreviewTouchDown -= ItemToolBar_PreviewTouchDown;
                    tb.PreviewStylusDown -= ItemToolBar_PreviewStylusDown;
                    tb.PreviewTouchMove -= ItemToolBar_PreviewTouchMove;
                    tb.PreviewStylusMove -= ItemToolBar_PreviewStylusMove;
                    tb.PreviewTouchUp -= ItemToolBar_PreviewTouchUp;
                    tb.PreviewStylusUp -= ItemToolBar_PreviewStylusUp;
                    tb.LostTouchCapture -= tb_LostTouchCapture;
                    tb.LostStylusCapture -= ItemToolBar_LostStylusCapture;
                }
            }

            unpinBorder = null;
            gridToScreenshot = null;
            scatterViewItemViewHost = null;
            videoScreenshotText = null;

            ViewModel = null;
            scribbleSheet = null;

            if (Translate != null)
            {
                UIAnimationHelper.ReleaseAnimationFromTransform(Translate, null, null);
            }

            Translate = null;

            Scale = null;

        }

        // Event handlers for mouse wheel control
        private void ZoomFlyout_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Handle mouse wheel consistently
            e.Handled = true;
        }

        /// <summary>
        /// Cancelling the manipulation stops touch gestures on the flyout from panning or scaling
        /// elements beneath it.
        /// </summary>
        private void ZoomFlyout_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            // Cancel manipulation to prevent scrolling
            e.Cancel();
            e.Handled = true;
        }

        /// <summary>
        /// The bypass is set only while the mouse is over the zoom flyout; leaving the flyout and
        /// Dispose both turn it off.
        /// </summary>
        private void ZoomFlyout_MouseEnter(object sender, MouseEventArgs e)
        {
            // Tell SimpleWebControl to bypass manipulation entirely for scroll events
            if (scribbleSheet != null)
            {
                scribbleSheet.BypassManip = true;
            }
        }

        private void ZoomFlyout_MouseLeave(object sender, MouseEventArgs e)
        {
            // Restore manipulation behavior
            if (scribbleSheet != null)
            {
                scribbleSheet.BypassManip = false;
            }
        }



    }

}
