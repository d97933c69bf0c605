using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv;
using Splat;
using ReactiveUI;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Threading;
using Fennedor.Input;
using Fennedor.Input.Utility;
using Fennedor.Reactiv.Controls.Helpers;
using Fennedor.Services;
using Fennedor.Controls;
using System.Collections.Generic;
using Fennedor.Reactiv.Services;
using System.Reactive;
using System.Reactive.Disposables;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Controls.Events;
using Fennedor.Reactiv.Events;
using System.Reactive.Concurrency;
using Fennedor.Behaviors;
using Fennedor.Helpers;
using Fennedor.Reactiv.Controls;

namespace Fennedor.Reactiv.Views;

public partial class ScribbleSheet : UserControl, IWorkArea, IViewFor<ScribbleSheetViewModel>, IDoubleTapHandler, IDisposable
{
    #region Public Enums

    /// <summary>
    /// Phase of a canvas manipulation. OnManipulationStarting sets ManipCanvas and
    /// OnManipulationCompleted returns to Idle; only ManipCanvas lets OnManipulationDelta pan and
    /// zoom. A pen-down or a throw-to-cast start also sets Idle, so a pinch already in progress
    /// stops moving the canvas.
    /// </summary>
    public enum ManipState
    {
        Idle          = 0,
        ManipContainer= 1,
        ManipCanvas   = 2,
    }
    #endregion Public Enums

    #region Private Structs

    /// <summary>
    /// Message sent through scribbleAutosaveObservable. OnAutoSaveRequested first stops the
    /// autosave timer if StopTimer is set, then starts it if StartTimer is set, so (true, true)
    /// restarts the countdown from zero.
    /// </summary>
    private struct AutoSaveData
    {
        /// <summary>
        /// Both flags default to true. new AutoSaveData(false) therefore only stops the timer,
        /// which is how touches on items or busy pagination hold off autosave until a later message
        /// restarts it.
        /// </summary>
        public AutoSaveData(bool startTimer = true, bool stopTimer = true)
        {
            StartTimer = startTimer;
            StopTimer = stopTimer;
        }

        public bool StartTimer { get; private set; }

        public bool StopTimer { get; private set; }
    }

    #endregion Private Structs

    #region Private Fields

    // Scale lookup table used by UpdateLayout to find an "effective" scale
    // that is the closest match to the current displayed scale.
    private static readonly double[] scaleTable = new double[]
    {
        8192,
        4096,
        2048,
        1024,
        512,
        256,
        128,
        64,
        32,
        16,
        8,
        4,
        2,
        1,
        0.5,
        0.25,
        0.125,
        0.0625,
        0.03125,
        0.015625,
        0.0078125,
        0.00390625,
        0.001953125,
        0.000976563,
        0.000488281,
        0.000244141,
        0.000122070
    };
    #endregion Private Fields

    #region Public Dependency Properties

    /// <summary>
    /// Scroll offsets on a ScrollViewer are read-only dependency properties, so they cannot be
    /// animated directly. AnimateCanvasBack animates this Vector property instead and copies each
    /// animated value into ScrollToHorizontalOffset and ScrollToVerticalOffset.
    /// </summary>
    public static readonly DependencyProperty VectorAnimProperty = DependencyProperty.Register("VectorAnim", typeof(System.Windows.Vector), typeof(ScribbleSheet));

    /// <summary>
    /// Setting this property reaches the rest of the view through the WhenAnyValue subscriptions in
    /// the constructor, which copy it into DataContext and ScribbleCanvas.DataContext.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        "ViewModel",
        typeof(ScribbleSheetViewModel),
        typeof(ScribbleSheet));

    #endregion Public Dependency Properties

    #region Private Fields

    /// <summary>
    /// Single-shot autosave countdown. Its Interval comes from PlayerSettings.AutoSaveInterval in
    /// seconds, it starts and stops only through OnAutoSaveRequested, and its tick handler stops it
    /// before saving.
    /// </summary>
    private DispatcherTimer autoSaveTimer = new DispatcherTimer();

    /// <summary>
    /// Subscriptions made in the constructor. Only Dispose(bool) disposes them, so they last for
    /// the whole life of the control.
    /// </summary>
    private CompositeDisposable lifetimeDisposables = new CompositeDisposable();

    /// <summary>
    /// Subscriptions made during the one-time init in ScribbleSheet_Loaded and on activation.
    /// OnInWorkspaceChanged clears them together with initComplete, so the next Loaded subscribes
    /// again without doubling handlers.
    /// </summary>
    private CompositeDisposable disposables = new CompositeDisposable();

    #endregion Private Fields

    #region Private Fields

    /// <summary>
    /// Grid cell size in canvas units at scale 1. OnContainerScaleChanged divides it by the nearest
    /// power-of-two scale, so at scale 2 a cell is 25 units, which is still drawn 50 pixels wide.
    /// </summary>
    private const double BASE_GRID_SIZE = 50;

    /// <summary>
    /// Splat-resolved service. It answers single-touch hold checks in OnPreviewPointerDown and is
    /// fed moves and ups through HoldOnMove and HoldOnUp.
    /// </summary>
    private TouchHoldService touchHoldService = null;

    /// <summary>
    /// Splat-resolved throw-to-cast controller. Its Active flag feeds ThrowBgItemActive, TouchId
    /// tells the touch-up handlers which touch ends the throw, and CastPageId holds the page being
    /// thrown, or -1.
    /// </summary>
    private ThrowToCastController throwToCast = null;

    /// <summary>
    /// Backing field for BypassManip. UpdateCanvasState recomputes it each time one of the five
    /// blocking flags is assigned.
    /// </summary>
    private bool bypassManip = false;

    /// <summary>
    /// RenderTransform of the whole sheet, separate from Scale. OnManipulationCompleted springs it
    /// back to 1 with a BackEase when it is below 1.
    /// </summary>
    private ScaleTransform selfScale;

    /// <summary>
    /// Ids of pointers that are drawing a stroke right now. Ids are added on pointer down and
    /// removed on pointer up or lost stylus capture, and the list is cleared when the manipulation
    /// handlers find nothing pressed, so a missed up cannot keep PensDown set.
    /// </summary>
    private List<int> currentPens = new List<int>();

    /// <summary>
    /// Zoom anchor in ScalingContainer coordinates, taken before a scale change.
    /// ScrollViewerUpdateAroundCenterAfterScale compares it with the same point measured after
    /// layout to shift the scroll offsets.
    /// </summary>
    private Point lastPositionOnTarget;

    /// <summary>
    /// Scale seen by the last OnContainerScaleChanged call. The zoom handlers compare against it to
    /// capture startingZoomCenter only on the first real scale change of a gesture.
    /// </summary>
    private double lastScale = 1.0;

    /// <summary>
    /// Scroll extent at the last anchor correction. The correction runs only when the extent
    /// differs from this stored value and its height counterpart.
    /// </summary>
    private double lastScrollbarExtentWidth;

    private double lastScrollbarExtentHeight;

    /// <summary>
    /// Applied as LayoutTransform rather than RenderTransform, so zooming changes the measured size
    /// of ScalingContainer and therefore the ScrollViewer extent and scrollable range.
    /// </summary>
    private ScaleTransform scale;

    private ScribbleSheet.ManipState manipState = ScribbleSheet.ManipState.Idle;

    /// <summary>
    /// Guards the block of subscriptions in ScribbleSheet_Loaded so they are made once. It is reset
    /// when leaving the workspace and in Dispose, which lets a later Loaded subscribe again.
    /// </summary>
    private bool initComplete = false;

    /// <summary>
    /// Interval in milliseconds of mouseInactivityTimer. ScrollViewer_MouseMove stops and restarts
    /// the timer, so it elapses only after this long without mouse movement.
    /// </summary>
    private const double MOUSEINACTIVTYELAPSED = 3000;

    private DispatcherTimer mouseInactivityTimer;

    /// <summary>
    /// False until the first manipulation after init. That first manipulation takes the initial
    /// currentContentBounds snapshot that limits panning.
    /// </summary>
    private bool hasBeenTouched = false;

    /// <summary>
    /// Set from throwToCast.Active by OnThrowToCastActiveChanged. Its setter, like the setters of
    /// the flags below, calls UpdateCanvasState.
    /// </summary>
    private bool throwBgItemActive = false;

    /// <summary>
    /// True while at least one scatter item reports a touch or was hit on pointer down. Canvas
    /// panning is blocked while it is set, so the item can take the gesture.
    /// </summary>
    private bool scatterItemsTouched = false;

    /// <summary>
    /// Mirrors Tools.AddingPaginationPageEnabled, which blocks canvas manipulation while a page is
    /// being added.
    /// </summary>
    private bool addingPage = false;

    /// <summary>
    /// True while currentPens holds at least one drawing pointer, so a pen stroke is never read as
    /// a pan.
    /// </summary>
    private bool pensDown = false;

    /// <summary>
    /// Lowest pinch-zoom scale, recomputed on each manipulation start as the scale at which the
    /// whole ScalingContainer width just fits the ScrollViewer width.
    /// </summary>
    private double minScale = 1.0;

    /// <summary>
    /// Two-way binding between ViewModel.Strokes and the ink canvas strokes. It is created in the
    /// one-time init and disposed both with disposables and in Dispose.
    /// </summary>
    private IReactiveBinding<ScribbleSheet, (object boundObject, bool conversionHasFailed)> strokesBinding = null;

    private bool scatterViewMultiTouched = false;

    /// <summary>
    /// Mirrors Tools.SmartInsertActivated, which blocks canvas manipulation while a smart-insert
    /// selection is open.
    /// </summary>
    private bool smartInsertActive = false;

    /// <summary>
    /// Size of scribbleTouchIds. Mouse downs are ignored while it is above zero, so mouse events
    /// promoted from a touch do not start a second action; lasso and touch-hold logic also test it
    /// for exactly one or two touches.
    /// </summary>
    private int touchCounter = 0;

    /// <summary>
    /// Touch device ids currently down inside this sheet. Both the window-level preview handler and
    /// OnPreviewPointerDown add the same id, and the HashSet makes sure it is counted once.
    /// </summary>
    private readonly HashSet<int> scribbleTouchIds = new HashSet<int>();

    /// <summary>
    /// Counts new touch ids reported by the window-level handler. It is reset to 0 on every pointer
    /// up and when a touch hold succeeds.
    /// </summary>
    private int pointCount = 0;

    /// <summary>
    /// Resolved on the first Loaded and kept. Window-level key, touch and focus handlers are
    /// attached on every Loaded and detached in Unloaded and Dispose; pointer positions are also
    /// read relative to it.
    /// </summary>
    private Window parentWindow = null;

    /// <summary>
    /// Region in canvas coordinates that OnPreviewPointerUp zooms to when a zoom hold has finished
    /// (IsZoomDone).
    /// </summary>
    private Rect touchRect = new Rect();

    /// <summary>
    /// Set by ActivityTimerElapsed once a zoom hold has lasted UNPINTIME. The next pointer up
    /// clears it, hides the overlay and zooms to touchRect; OnManipulationDelta clears
    /// TwoFingerZoom if a pinch moves before it is set.
    /// </summary>
    private bool IsZoomDone = false;

    /// <summary>
    /// Opacity mask of zoomBorder. CreateAdornerAnimations reads its two gradient stops by index,
    /// so it must keep exactly that stop order.
    /// </summary>
    private LinearGradientBrush zoomBrush = new LinearGradientBrush();

    /// <summary>
    /// Overlay host added to the ink canvas children so it lives in canvas coordinates. It is not
    /// hit-testable, so it never takes ink or touch input.
    /// </summary>
    private Canvas zoomCanvas = null;

    private Border zoomBorder = null;

    private TextBlock zoomText = null;

    private SolidColorBrush zoomAccentBrush = null;

    /// <summary>
    /// Length in milliseconds of the zoom hold: the activityTimer interval and the duration of the
    /// mask reveal animation, both cast to int from the same value.
    /// </summary>
    private double UNPINTIME = 600; //ms

    /// <summary>
    /// Cancels a pending CheckSingleTouchHold. It is replaced before each single-touch check,
    /// cancelled when a second touch arrives, and cancelled on every pointer up.
    /// </summary>
    private CancellationTokenSource touchHoldCancelationToken = new CancellationTokenSource();

    /// <summary>
    /// Animates both mask gradient stops from 0 to 1 over UNPINTIME, revealing the zoom overlay.
    /// </summary>
    private Storyboard adornerStartAnimationStoryboard = new Storyboard();

    /// <summary>
    /// Animates both mask gradient stops back toward 0 over 400 ms. OnTwoFingerZoomChanged rewrites
    /// its From values to the current offset so the fade starts where the reveal stopped.
    /// </summary>
    private Storyboard adornerStopAnimationStoryboard = new Storyboard();

    /// <summary>
    /// One-shot timer with an UNPINTIME interval. Its tick marks the zoom hold as done and shows
    /// the release-to-zoom text.
    /// </summary>
    private DispatcherTimer activityTimer;

    /// <summary>
    /// The first and second gradient stops of zoomBrush, kept so the stop animation can read the
    /// current offset.
    /// </summary>
    private GradientStop adornerGradientStop1 = null;

    private GradientStop adornerGradientStop2 = null;

    private Dictionary<int, TouchEventArgs> twoPoints = new Dictionary<int, TouchEventArgs>();

    /// <summary>
    /// Page thumbnail placed in ScalingContainer while a page is being thrown to cast. It is
    /// replaced at each new throw and removed when throwToCast deactivates or the sheet is
    /// disposed.
    /// </summary>
    private PageThumb pageThumb;

    /// <summary>
    /// View model of pageThumb. RefreshCastedPageVisual skips its work while this is null.
    /// </summary>
    private PageViewModel castPageThumbViewModel = null;

    /// <summary>
    /// Page that lay under the finger when the current throw-to-cast began. Zoom and resize paths
    /// call RefreshCastedPageVisual for it so the thumbnail stays aligned.
    /// </summary>
    private PageView currenCastedPage = null;

    /// <summary>
    /// ScrollViewer scrollable size at init and at each manipulation start.
    /// </summary>
    private Size lastScrollableSize;

    /// <summary>
    /// List copy of scaleTable, used for IndexOf lookups of a table entry.
    /// </summary>
    private List<double> scaleLookup = null;

    /// <summary>
    /// Union of all content bounds and the viewport rectangle at the origin, recomputed on each
    /// CanvasContentDirtied signal. CanvasDeltaOffset uses it as the pan limit.
    /// </summary>
    private Rect currentContentBounds = Rect.Empty;

    /// <summary>
    /// Fired after content changes: a stroke finishes, the item count changes, smart insert or page
    /// adding ends, or the last touched item is released. OnCanvasContentDirtied refreshes
    /// currentContentBounds from it.
    /// </summary>
    private Subject<Unit> canvasContentDirtied = new Subject<Unit>();

    /// <summary>
    /// Point in sheet coordinates where the current zoom gesture first changed scale. It is sent
    /// with scale events and cleared when the manipulation completes or the last tracked touch
    /// lifts.
    /// </summary>
    private Point? startingZoomCenter = null;

    /// <summary>
    /// Created once on first use and shared by every AnimateCanvasBack call.
    /// </summary>
    private ExponentialEase animEase = null;

    private IDialogHostService dialogHostService = null;

    /// <summary>
    /// Autosave requests from the input handlers. Each message goes to OnAutoSaveRequested on the
    /// same thread.
    /// </summary>
    private Subject<ScribbleSheet.AutoSaveData> scribbleAutosaveObservable = new Subject<ScribbleSheet.AutoSaveData>();

    private const bool _ExtraDebug = false;

    /// <summary>
    /// Sticky note that is in faux drawing mode. CheckStickyNoteKeyUp ends its faux draw and clears
    /// this field.
    /// </summary>
    private StickyNoteView StickyNodeInFauxMode = null;

    /// <summary>
    /// Scale step for keyboard zoom, added to ScaleX: 1.0 becomes 1.055, then clamped by Zoom.
    /// </summary>
    private const double ZoomFactor = 0.055;

    /// <summary>
    /// Makes Dispose(bool) run its cleanup at most once.
    /// </summary>
    private bool disposedValue;

    #endregion Private Fields

    #region Public Constructors

    /// <summary>
    /// The constructor wires the control and builds the zoom-hold overlay. Subscriptions that
    /// depend on the view model and services wait for activation and for Loaded.
    /// </summary>
    public ScribbleSheet()
    {
        this.InitializeComponent();

        // Loaded does the window hookup and the one-time data init; Unloaded detaches the window
        // handlers again.
        this.Loaded += new RoutedEventHandler(ScribbleSheet_Loaded);
        this.Unloaded += new RoutedEventHandler(ScribbleSheet_Unloaded);

        scaleLookup = new List<double>(scaleTable);
        // Taken before the first layout pass, so it normally holds zero sizes until Loaded and
        // manipulation start refresh it.
        lastScrollableSize = new Size(ScrollViewer.ScrollableWidth, ScrollViewer.ScrollableHeight);
        touchHoldService = Locator.Current.GetService<TouchHoldService>();
        throwToCast = Locator.Current.GetService<ThrowToCastController>();
        dialogHostService = Locator.Current.GetService<IDialogHostService>();

        // Both stops start at offset 0, black then transparent, so the mask shows nothing. As the
        // animations move both offsets toward 1, the opaque part sweeps over the border along the
        // brush's default diagonal from its top-left corner.
        GradientStopCollection stopCollection = new GradientStopCollection();
        GradientStop stop1 = new GradientStop(Colors.Black, 0);
        GradientStop stop2 = new GradientStop(Colors.Transparent, 0);
        // Accent brush from the resources, used for both the border outline and the hint text. It
        // is null when the resource is not a SolidColorBrush.
        zoomAccentBrush = this.FindResource("PrimaryHueMidBrush") as SolidColorBrush;
        stopCollection.Add(stop1);
        stopCollection.Add(stop2);

        zoomBrush = new LinearGradientBrush(stopCollection);

        // Half-transparent dark box with an accent outline whose visible part is set by zoomBrush.
        zoomBorder = new Border()
        {
            BorderBrush = zoomAccentBrush,
            Background = new SolidColorBrush(Color.FromArgb(100, 0, 0, 0)),
            BorderThickness = new Thickness(5),
            OpacityMask = zoomBrush
        };

        zoomCanvas = new Canvas();
        zoomCanvas.IsHitTestVisible = false;
        zoomCanvas.Children.Add(zoomBorder);
        Viewbox viewBox = new Viewbox();
        zoomBorder.Child = viewBox;
        // Hint shown once the zoom hold completes. It stays Hidden rather than Collapsed, so the
        // Viewbox keeps its layout size.
        zoomText = new TextBlock()
        {
            Name = "zoomText",
            Text = LocalizationProviderHelper.GetLocalizedValue<string>("ReleaseToZoom"),
            HorizontalAlignment = HorizontalAlignment.Center,

            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 30,
            FontWeight = FontWeights.Bold,
            Foreground = zoomAccentBrush,
            Visibility = System.Windows.Visibility.Hidden,
            Margin = new Thickness(20, 20, 20, 20)

        };
        viewBox.Child = zoomText;

        // Gives the border its own name scope and registers the text under its Name, so the text
        // can be found by name inside that scope.
        NameScope.SetNameScope(zoomBorder, new NameScope());
        zoomBorder.RegisterName(zoomText.Name, zoomText);
        // The overlay is added to the ink canvas children, so it scrolls and scales with the
        // content.
        this.ScribbleCanvas.ScribbleInkCanvas.Children.Add(zoomCanvas);

        zoomCanvas.Visibility = System.Windows.Visibility.Hidden;

        // Must run after zoomBorder exists, because it reads the gradient stops from the border's
        // opacity mask.
        CreateAdornerAnimations();

        activityTimer = new DispatcherTimer();

        // Interval equals UNPINTIME, so the tick fires once the reveal animation has run its full
        // length.
        activityTimer.Interval = TimeSpan.FromMilliseconds(UNPINTIME);
        activityTimer.Tick += ActivityTimerElapsed;

        // Scale zooms ScalingContainer through layout, while selfScale scales the whole control
        // through rendering.
        scale = new ScaleTransform(1, 1);
        ScalingContainer.LayoutTransform = Scale;
        selfScale = new ScaleTransform(1, 1);
        RenderTransform = selfScale;

        // Keeps DataContext equal to ViewModel for XAML bindings; the next subscription gives
        // ScribbleCanvas the same object.
        this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(lifetimeDisposables);
        this.WhenAnyValue(x => x.ViewModel).Subscribe((x) =>
        {
            ScribbleCanvas.DataContext = x;
        });
        // Tools is taken from the locator once and never changes afterwards, so the tool
        // subscriptions below rely on this single instance.
        Tools = Locator.Current.GetService<ToolsViewModel>();

        this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext);

        // Runs on each activation, and waDisposables is disposed on deactivation. Handlers
        // attached here are removed by the Disposable.Create block at the end, so activation
        // cycles do not stack them.
        this.WhenActivated((waDisposables) =>
        {
            // Paired with the removal in the deactivation block below; without it every activation
            // would add one more save per tick.
            autoSaveTimer.Tick += AutoSaveTimer_Tick;

            // The timer is rebuilt when deactivation has set it to null.
            if (mouseInactivityTimer == null)
            {
                mouseInactivityTimer = new DispatcherTimer();
                mouseInactivityTimer.Interval = TimeSpan.FromMilliseconds(MOUSEINACTIVTYELAPSED);
                mouseInactivityTimer.Tick += new EventHandler(MouseInactivityTimerElapsed);
            }

            ScrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
            ScrollViewer.Focus();

            // Faux ink or faux erase mode, started by holding a key, turns off hit testing on the
            // scatter view. Strokes drawn with the mouse then reach the ink canvas instead of the
            // items under the cursor.
            this.WhenAnyValue(x => x.Tools.IsFauxInkMode,
                              x => x.Tools.IsFauxEraseMode,
                              (ink, erase) =>
                                  {
                                      return ink || erase;
                                  }).DistinctUntilChanged().Subscribe(x =>
                                  {
                                      // DistinctUntilChanged above means this runs only when the
                                      // combined faux state flips.
                                      Scribble_ScatterView.IsHitTestVisible = !x;
                                  }).DisposeWith(disposables);

            // Loaded sets Opacity to 0. When the first valid container size arrives while the
            // sheet is still invisible, the busy indicator is queued and the sheet fades in over
            // 250 ms.
            ViewModel.WhenAnyValue(x => x.ContainerPixelSize).Subscribe(x =>
            {
                if (x.Width > 0 && x.Height > 0 && Opacity == 0)
                {
                    var res = true;
                    var innerVM = ViewModel.ScribbleViewModel;
                    // The StrongBox is the key that identifies this busy request. The same
                    // instance is passed to DeQueueIsBusy when the fade completes.
                    var qVar = new System.Runtime.CompilerServices.StrongBox<bool>(res);

                    var shellContentVM = Locator.Current.GetService<IShellContentViewModel>();
                    shellContentVM.QueueIsBusy(qVar, null, 0.5);
                    UIAnimationHelper.OpacityToAnimator(this, 1, 250, () =>
                    {
                        shellContentVM.DeQueueIsBusy(qVar);
                    });
                }
            }).DisposeWith(waDisposables);

            // Deactivation cleanup: detaches the scroll handler, stops the autosave timer and
            // detaches its tick, and drops the inactivity timer so the next activation builds a
            // new one.
            Disposable.Create(() =>
            {
                ScrollViewer.ScrollChanged -= ScrollViewer_ScrollChanged;
                if (autoSaveTimer != null)
                {
                    autoSaveTimer.Stop();
                    autoSaveTimer.Tick -= AutoSaveTimer_Tick;
                }
                if (mouseInactivityTimer != null)
                {
                    mouseInactivityTimer.Tick -= new EventHandler(MouseInactivityTimerElapsed);
                    mouseInactivityTimer = null;
                }
            }).DisposeWith(waDisposables);
        });
    }

    private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
    }

    /// <summary>
    /// Detaches the window-level handlers attached in Loaded. Touch tracking is also reset, because
    /// touch-ups that happen while unloaded would otherwise leave stale ids. parentWindow itself is
    /// kept for reuse on the next Loaded.
    /// </summary>
    private void ScribbleSheet_Unloaded(object sender, RoutedEventArgs e)
    {
        if (parentWindow != null)
        {
            parentWindow.PreviewKeyDown -= Window_PreviewKeyDown;
            parentWindow.PreviewKeyUp -= Window_PreviewKeyUp;
            parentWindow.PreviewTouchDown -= ParentWindow_TouchDown;
            parentWindow.PreviewTouchUp -= ParentWindow_TouchUp;
            parentWindow.LostKeyboardFocus -= OnLostFocus;
            scribbleTouchIds.Clear();
            touchCounter = 0;
        }
    }

    /// <summary>
    /// Ends keyboard faux drawing when Shift or Ctrl is released. It acts only when no dialog is
    /// open, the Library app is current and faux mode is on.
    /// </summary>
    private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (Locator.Current.GetService<IDialogHostService>().DialogOpen)
        {
            return;
        }

        if (AppInfo.Instance.CurrentApp != AppID.Library)
        {
            return;
        }

        if (!ScribbleCanvas.IsShiftOrCtrlKeyPressed)
            return;

        // When Alt is released while Shift is the only modifier, the key-up is marked handled so
        // it stops at this preview handler.
        if (e.Key == Key.System)
        {
            if (
                (e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt) && Keyboard.Modifiers == ModifierKeys.Shift
                )
            {
                e.Handled = true;
            }
        }

        // A Shift release, or any system key released while Alt is the only modifier, leaves the
        // Shift faux mode. The flags are cleared, mouse forwarding is detached and the faux stroke
        // is ended.
        if (e.Key == Key.LeftShift || e.Key == Key.RightShift ||
            ((e.Key == Key.System) && Keyboard.Modifiers == ModifierKeys.Alt)
            )
        {
            ScribbleCanvas.IsShiftOrCtrlKeyPressed = false;
            ViewModel.ShftKeyHeld = false;
            CheckStickyNoteKeyUp();
            MouseMove -= ScribbleSheet_MouseMove;
            ScribbleCanvas.EndFauxDrawingOnKeyUp();
        }
        // The same exit for Ctrl. Alt with the Alt modifier matches both branches, so in that case
        // the clean-up steps run twice.
        if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl ||
            ((e.Key == Key.System) && Keyboard.Modifiers == ModifierKeys.Alt)
            )
        {
            ScribbleCanvas.IsShiftOrCtrlKeyPressed = false;
            ViewModel.CtrlKeyHeld = false;
            CheckStickyNoteKeyUp();
            MouseMove -= ScribbleSheet_MouseMove;
            ScribbleCanvas.EndFauxDrawingOnKeyUp();
        }
    }

    /// <summary>
    /// Starts keyboard faux drawing: holding Shift or Ctrl lets the mouse draw. It returns early
    /// when a dialog is open, the app is not Library, the floating keyboard was clicked, touches
    /// are captured, or the key is an auto-repeat.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Locator.Current.GetService<IDialogHostService>().DialogOpen)
        {
            return;
        }

        if (AppInfo.Instance.CurrentApp != AppID.Library)
        {
            return;
        }

        if (WpfKb.Controls.OnScreenWebKeyboard.FloatingKeyboardClick)
        {
            return;
        }

        if (AreAnyTouchesCaptured)
        {
            return;
        }

        if (dialogHostService.DialogOpen)
        {
            return;
        }

        if (e.IsRepeat)
            return;

        // A bare Ctrl press counts only when Util.IsOnlyKeyDown reports it as the only key down,
        // so Ctrl pressed during another chord does not start faux mode.
        if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
        {
            if (!Util.IsOnlyKeyDown(e.Key))
            {
                return;
            }
        }

        // Another key pressed while Ctrl is held (a shortcut such as Ctrl plus a letter) ends any
        // faux drawing in progress without clearing the stroke. It then returns, so the shortcut
        // is never taken as a faux start.
        if (e.Key != Key.LeftCtrl && e.Key != Key.RightCtrl && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (ScribbleCanvas.IsShiftOrCtrlKeyPressed)
            {
                EndFauxKeyboardMode();
                CheckStickyNoteKeyUp();
            }
            return;
        }

        // Already in faux mode: a second modifier press must not restart the stroke or attach
        // MouseMove again.
        if (ScribbleCanvas.IsShiftOrCtrlKeyPressed)
            return;

        if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
        {
            ScribbleCanvas.IsShiftOrCtrlKeyPressed = true;
            ViewModel.ShftKeyHeld = true;

            // CheckStickyNoteKeyDown returns false, so execution always goes on to start faux
            // drawing.
            if (CheckStickyNoteKeyDown(sender, e))
            {
                return;
            }

            ScribbleCanvas.StartFauxDrawingOnKeyDown();
            // Attached only while the modifier is held; every exit path detaches it again.
            MouseMove += ScribbleSheet_MouseMove;
        }

        if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
        {
            ScribbleCanvas.IsShiftOrCtrlKeyPressed = true;
            ViewModel.CtrlKeyHeld = true;

            if (CheckStickyNoteKeyDown(sender, e))
            {
                return;
            }

            ScribbleCanvas.StartFauxDrawingOnKeyDown();
            MouseMove += ScribbleSheet_MouseMove;
        }
    }

    /// <summary>
    /// Handles Ctrl plus or minus zoom and the Alt+1/2/3 tool shortcuts once the keys reach the
    /// sheet itself.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Auto-repeats are ignored except for Ctrl with plus or minus, so holding those keys keeps
        // zooming step by step.
        if (e.IsRepeat &&
            !(Keyboard.Modifiers == ModifierKeys.Control &&
            (e.Key == Key.Add || e.Key == Key.OemPlus || e.Key == Key.Subtract || e.Key == Key.OemMinus)))
            return;

        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            // When focus is inside a scatter item, Ctrl shortcuts are left to the item and the
            // canvas does not zoom.
            if (e.OriginalSource is UIElement uie)
            {
                var child = Util.FindParent<Controls.ScatterViewItem>(uie);
                if (child != null)
                {
                    return;
                }
            }

            switch (e.Key)
            {
                case Key.Add:
                case Key.OemPlus:
                    ZoomIn();
                    e.Handled = true;
                    break;
                case Key.Subtract:
                case Key.OemMinus:
                    ZoomOut();
                    e.Handled = true;
                    break;
            }
        }
        else if (Keyboard.Modifiers == ModifierKeys.Alt)
        {
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so the
            // digit keys are read from SystemKey.
            switch (e.SystemKey)
            {
                case Key.D1:
                    Tools.CurrentSelectedMode = ToolsViewModel.InputMode.Pan;
                    e.Handled = true;
                    break;
                case Key.D2:
                    Tools.CurrentSelectedMode = ToolsViewModel.InputMode.Select;
                    e.Handled = true;
                    break;
                case Key.D3:
                    Tools.CurrentSelectedMode = ToolsViewModel.InputMode.Lasso;
                    e.Handled = true;
                    break;
            }
        }
    }

    /// <summary>
    /// Leaves Ctrl-driven faux drawing. Ctrl chords pass false and Ctrl+wheel zoom passes true;
    /// clearStroke goes on to EndFauxDrawingOnKeyUp.
    /// </summary>
    private void EndFauxKeyboardMode(bool clearStroke = false)
    {
        ScribbleCanvas.IsShiftOrCtrlKeyPressed = false;
        ViewModel.CtrlKeyHeld = false;
        ScribbleCanvas.EndFauxDrawingOnKeyUp(clearStroke);
        MouseMove -= ScribbleSheet_MouseMove;
    }

    /// <summary>
    /// Forwards only real mouse moves (StylusDevice null). Mouse events promoted from a stylus
    /// therefore do not feed the faux stroke a second time.
    /// </summary>
    private void ScribbleSheet_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.StylusDevice == null)
        {
            ScribbleCanvas.OnMouseMove(sender, e);
        }
    }

    private bool CheckStickyNoteKeyDown(object sender, KeyEventArgs e)
    {
        return false;
    }

    /// <summary>
    /// Ends the faux draw of the sticky note that holds one, and clears the reference so the next
    /// key-up does nothing.
    /// </summary>
    private void CheckStickyNoteKeyUp()
    {
        if (StickyNodeInFauxMode != null)
        {
            StickyNodeInFauxMode.EndStickyNoteFauxDraw(null, null);
            StickyNodeInFauxMode = null;
        }
    }

    /// <summary>
    /// Tilt-wheel scrolling: one line per event in the wheel's direction, and the event is always
    /// marked handled, even when the delta is zero.
    /// </summary>
    private void ScrollViewer_HorizontalMouseWheel(object sender, MouseHorizontalWheelEventArgs e)
    {
        if (e.HorizontalDelta > 0)
        {
            ScrollViewer.LineRight();
        }
        else if (e.HorizontalDelta < 0)
        {
            ScrollViewer.LineLeft();
        }
        e.Handled = true;
    }

    /// <summary>
    /// Called on every Loaded so a reloaded sheet starts with no active throw, pens, smart insert
    /// or blocking flags. Each flag setter re-runs UpdateCanvasState, and BypassManip is then
    /// forced false last.
    /// </summary>
    private void ResetAllStates()
    {
        if (throwToCast != null)
        {
            throwToCast.Active = false;
            throwToCast.CastPageId = -1;
        }

        currentPens?.Clear();

        if (Tools != null)
        {
            Tools.SmartInsertActivated = false;
        }

        AddingPage = false;
        PensDown = false;
        ScatterItemsTouched = false;
        SmartInsertActive = false;
        ThrowBgItemActive = false;
        BypassManip = false;
    }

    #endregion Public Constructors

    #region Public Events

    /// <summary>
    /// Read-only view of canvasContentDirtied for subscribers; emissions come only from this class.
    /// </summary>
    public IObservable<System.Reactive.Unit> CanvasContentDirtied => canvasContentDirtied;

    #endregion Public Events

    #region Public Properties

    /// <summary>
    /// Storage for the double-tap helper. IsDoubleTap in OnPreviewPointerUp compares each tap with
    /// the last one kept here.
    /// </summary>
    DoubleTapHelper.TouchInfo IDoubleTapHandler.lastTap { get; set; }

    // Returns a "mirror" of the _scatterViewItemList
    public List<Controls.ScatterViewItem> ScatterItemsTouchedList { get; private set; } = new List<Controls.ScatterViewItem>();

    public TextBlock DebugTextbox { get; private set; }

    /// <summary>
    /// The same ScaleTransform instance is used for the whole lifetime of the control. Code that
    /// animates or reads zoom goes through it, and ScaleX and ScaleY are kept equal.
    /// </summary>
    public ScaleTransform Scale { get => scale; }

    public Size ScreenSpaceDimensions => this.RenderSize;

    /// <summary>
    /// When true, the manipulation handlers return before panning or zooming. Plain assignments
    /// here do not re-check the flags; only UpdateCanvasState and the manipulation handlers derive
    /// it.
    /// </summary>
    public bool BypassManip
    {
        set
        {
            bypassManip = value;
        }
        get
        {
            return bypassManip;
        }
    }

    /// <summary>
    /// Like the other flag setters below, assigning this re-runs UpdateCanvasState, so BypassManip
    /// follows the flag at once.
    /// </summary>
    public bool ThrowBgItemActive
    {
        set
        {
            throwBgItemActive = value;
            UpdateCanvasState();
        }
        get { return throwBgItemActive; }
    }

    public bool ScatterItemsTouched
    {
        set
        {
            scatterItemsTouched = value;
            UpdateCanvasState();
        }
        get { return scatterItemsTouched; }
    }

    public bool AddingPage
    {
        set
        {
            addingPage = value;
            UpdateCanvasState();
        }
        get { return addingPage; }
    }

    public bool SmartInsertActive
    {
        set
        {
            smartInsertActive = value;
            UpdateCanvasState();
        }
        get { return smartInsertActive; }
    }

    /// <summary>
    /// Set when a pan or zoom grows BackgroundBorder. OnManipulationCompleted refreshes the cast
    /// page visual once and then clears it.
    /// </summary>
    public bool ScribbleCanvasSizeDirty
    {
        private set;
        get;
    }

    public bool PensDown
    {
        set
        {
            pensDown = value;
            UpdateCanvasState();
        }
        get { return pensDown; }
    }

    /// <summary>
    /// Its setter re-runs UpdateCanvasState, but its own value is not among the flags that method
    /// checks.
    /// </summary>
    public bool ScatterItemsMultiTouched
    {
        set
        {
            scatterViewMultiTouched = value;
            UpdateCanvasState();
        }
        get { return scatterViewMultiTouched; }
    }

    public Vector VectorAnim
    {
        get => (Vector)GetValue(VectorAnimProperty);
        set => SetValue(VectorAnimProperty, value);
    }

    public ScribbleSheetViewModel ViewModel
    {
        get { return (ScribbleSheetViewModel)GetValue(ViewModelProperty); }
        set { SetValue(ViewModelProperty, value); }
    }

    /// <summary>
    /// IViewFor's untyped ViewModel. Setting it casts to ScribbleSheetViewModel, so any other type
    /// throws InvalidCastException.
    /// </summary>
    object IViewFor.ViewModel
    {
        get { return ViewModel; }
        set { ViewModel = (ScribbleSheetViewModel)value; }
    }

    #endregion Public Properties

    #region Public Properties

    public ToolsViewModel Tools { get; private set; }

    #endregion Public Properties

    #region Public Methods

    /// <summary>
    /// Gives keyboard focus to one item taken from both the scribble and webcam scatter views. Only
    /// visible items with a view model that pass the predicate qualify; those that are not webcams,
    /// or are capture-device webcams, rank first, then the highest ZIndex. With no match, the
    /// ScrollViewer gets focus.
    /// </summary>
    public void FocusTopmostItem(Func<Controls.ScatterViewItem, bool> predicate)
    {
        var shellContentView = Locator.Current.GetService<Controls.Interfaces.IShellContentView>();
        var scribbleItems = Scribble_ScatterView.CurrentItemsList();
        var webcamItems = shellContentView?.WebcamScatterView.CurrentItemsList() ?? new List<Controls.ScatterViewItem>();
        var items = scribbleItems.Concat(webcamItems);

        var itemToFocus = items
                            .Where(x => x.IsVisible && x.MIVM != null && predicate(x))
                            .OrderByDescending(x => ((x.MIVM as WebcamConnectionViewModel)?.IsCaptureDevice ?? true) ? 1 : 0) // Cast webcam on top
                            .ThenByDescending(x => x.MIVM.ZIndex)
                            .FirstOrDefault();

        if (itemToFocus != null)
        {
            itemToFocus.Focus();
        }
        else
        {
            ScrollViewer.Focus();
        }
    }

    /// <summary>
    /// Animates the view so bounds fills the viewport. It applies the target scale for a moment to
    /// measure the offsets and grow BackgroundBorder, restores the old scale and offsets, then
    /// animates from the old view to the new one. Example: viewport 1000x800, library buffer 100,
    /// bounds 500x200: widthRatio 2 and heightRatio 3.5, so width decides and the scale is 2/1.1,
    /// about 1.82.
    /// </summary>
    public async Task ZoomCanvasToBounds(Rect bounds, double edgeBufferPercentage = 1.1)
    {
        var widthBefore = BackgroundBorder.Width;
        var heightBefore = BackgroundBorder.Height;

        var offsetX = ScrollViewer.ContentHorizontalOffset;
        var offsetY = ScrollViewer.ContentVerticalOffset;
        var scaleBefore = Scale.ScaleX;

        var tBounds = Scale.TransformBounds(new Rect(0, 0, ScalingContainer.ActualWidth, ScalingContainer.ActualHeight));

        double scaleToZoom = 0;
        var widthRatio = ScrollViewer.ActualWidth / bounds.Width;
        double extraHeightBuffer = 0.0;

        // Height reserved for the library panel when it is present: 100 when collapsed, otherwise
        // its height plus 80. The usable viewport height shrinks by this amount.
        if (Util.GetVisualAncestor<Grid>(this, "ShellLayoutRoot").FindChild("Part_Library") is ViewModelViewHost lib)
        {
            if (lib.ViewModel is LibraryViewModel libVM)
            {
                extraHeightBuffer = libVM.Collapsed ? 100 : lib.ActualHeight + 80;
            }
        }

        double newVertOffset = 0;

        var adjustedScrollHeight = (ScrollViewer.ActualHeight - extraHeightBuffer);

        var heightRatio = adjustedScrollHeight / bounds.Height;

        // The smaller ratio wins so the whole bounds fits. edgeBufferPercentage is applied only
        // when width is the limit, and height-limited fits get no margin.
        if (heightRatio < widthRatio)
        {
            scaleToZoom = heightRatio;
        }
        else
        {
            scaleToZoom = widthRatio;
            scaleToZoom /= edgeBufferPercentage;
        }

        // A third of the reserved height is added to the vertical offset, which pushes the target
        // down a little.
        newVertOffset += extraHeightBuffer / 3;

        var maxAutoZoomScale = 3;
        // Automatic zoom never exceeds 3, the same ceiling as manual zoom.
        scaleToZoom = Math.Min(scaleToZoom, maxAutoZoomScale);

        Scale.ScaleX = Scale.ScaleY = scaleToZoom;

        MessageBus.Current.SendMessage(new ScribbleContainerScaleChangedEvent(Scale.ScaleX, null));

        // Layout must run at the new scale before ScrollableWidth and ScrollableHeight are read
        // below; otherwise they still reflect the old zoom.
        UpdateLayout();
        // Centres the bounds horizontally. Example: Left 100, scale 2, ActualWidth 1000, bounds
        // width 500 gives 200 - 500 + 500 = 200.
        var newHorOffset = bounds.Left * scaleToZoom - this.ActualWidth / 2 + bounds.Width * scaleToZoom / 2;

        newVertOffset += bounds.Top * scaleToZoom - this.ActualHeight / 2 + bounds.Height * scaleToZoom / 2;
        // If the target offset runs past the scroll range, the border grows by the overrun,
        // converted back to canvas units through the scale and kept at the viewport aspect ratio.
        if (newHorOffset > ScrollViewer.ScrollableWidth)
        {
            var newRatio = this.RenderSize.Width / this.RenderSize.Height;
            var overRun = (newHorOffset - ScrollViewer.ScrollableWidth) / Scale.ScaleX * newRatio;
            BackgroundBorder.Width += overRun;
            BackgroundBorder.Height += overRun / newRatio;
            ScribbleCanvasSizeDirty = true;
        }

        // Same growth for a vertical overrun, keeping the viewport aspect ratio.
        if (newVertOffset > ScrollViewer.ScrollableHeight)
        {
            var newRatio = this.RenderSize.Width / this.RenderSize.Height;
            var overRun = (newVertOffset - ScrollViewer.ScrollableHeight) / Scale.ScaleX * newRatio;
            BackgroundBorder.Height += overRun;
            BackgroundBorder.Width += overRun * newRatio;
        }

        // Scrolling to the target and then straight back, with the old scale restored, leaves the
        // visible view unchanged, so the animation below starts from what the user sees now.
        ScrollViewer.ScrollToHorizontalOffset(newHorOffset);
        ScrollViewer.ScrollToVerticalOffset(newVertOffset);

        Scale.ScaleX = Scale.ScaleY = scaleBefore;

        ScrollViewer.ScrollToHorizontalOffset(offsetX);
        ScrollViewer.ScrollToVerticalOffset(offsetY);

        // The view model gets the final offsets now, before the animation reaches them.
        ViewModel.SheetOffset = new Point(newHorOffset, newVertOffset);

        this.UpdateLayout();

        // Awaited, so the closing scale event is sent only after the 250 ms animation.
        await AnimateCanvasBack(offsetX, offsetY, newHorOffset, newVertOffset, scaleToZoom);


        // Sent again after the animation so listeners get the final scale together with
        // startingZoomCenter.
        MessageBus.Current.SendMessage(new ScribbleContainerScaleChangedEvent(Scale.ScaleX, startingZoomCenter));
    }

    #endregion Public Methods

    #region Private Methods

    /// <summary>
    /// Builds the two mask storyboards. Precondition: zoomBorder's OpacityMask is a
    /// LinearGradientBrush with at least two stops; ElementAt throws otherwise. The stop storyboard
    /// targets the ScribbleCanvas name scope, the start storyboard the zoomCanvas one.
    /// </summary>
    private void CreateAdornerAnimations()
    {
        NameScope.SetNameScope(ScribbleCanvas, new NameScope());

        var castedCollection = (zoomBorder.OpacityMask as LinearGradientBrush).GradientStops;

        adornerGradientStop1 = castedCollection.AsEnumerable().ElementAt<GradientStop>(0);
        adornerGradientStop2 = castedCollection.AsEnumerable().ElementAt<GradientStop>(1);

        // Fade-out pair, 1 to 0 over 400 ms. OnTwoFingerZoomChanged overwrites From with the live
        // offset before each run.
        var CompletedAnimation1 = UIAnimationHelper.AnimatableDependencyPropertyAnimator(adornerGradientStop1, GradientStop.OffsetProperty, 1, 0, 400, "GradientStop1", NameScope.GetNameScope(ScribbleCanvas));
        var CompletedAnimation2 = UIAnimationHelper.AnimatableDependencyPropertyAnimator(adornerGradientStop2, GradientStop.OffsetProperty, 1, 0, 400, "GradientStop2", NameScope.GetNameScope(ScribbleCanvas));

        adornerStopAnimationStoryboard.Children.Add(CompletedAnimation1);
        adornerStopAnimationStoryboard.Children.Add(CompletedAnimation2);

        // Reveal pair, 0 to 1 over UNPINTIME, so the reveal ends together with activityTimer.
        var PinTime1 = UIAnimationHelper.AnimatableDependencyPropertyAnimator(adornerGradientStop1, GradientStop.OffsetProperty, 0, 1, (int)UNPINTIME, "GradientStop1", NameScope.GetNameScope(zoomCanvas));
        var PinTime2 = UIAnimationHelper.AnimatableDependencyPropertyAnimator(adornerGradientStop2, GradientStop.OffsetProperty, 0, 1, (int)UNPINTIME, "GradientStop2", NameScope.GetNameScope(zoomCanvas));
        adornerStartAnimationStoryboard.Children.Add(PinTime1);
        adornerStartAnimationStoryboard.Children.Add(PinTime2);


    }

    /// <summary>
    /// One-shot tick: the hold counts as complete, the hint text becomes visible, and the timer
    /// stops so it fires once per start.
    /// </summary>
    private void ActivityTimerElapsed(object sender, EventArgs e)
    {
        IsZoomDone = true;
        zoomText.Visibility = System.Windows.Visibility.Visible;
        activityTimer.Stop();
    }

    /// <summary>
    /// Runs the scroll animation, through VectorAnim, and the scale animation together for 250 ms
    /// with an exponential ease. It returns after the same delay, once the scale animation has been
    /// handed to UIAnimationHelper.ReleaseAnimationFromTransform.
    /// </summary>
    private async Task AnimateCanvasBack(double origOffsetX, double origOffsetY, double hOffset, double vOffset, double scaleToZoom)
    {
        var animTime = 250;
        Duration dur = new Duration(TimeSpan.FromMilliseconds(animTime));
        if (animEase == null)
        {
            animEase = new ExponentialEase();
        }

        var lastVector = new Vector(origOffsetX, origOffsetY);

        var scrollAnim = new VectorAnimation(
                                    lastVector,
                                    new Vector(hOffset, vOffset),
                                    dur,
                                    FillBehavior.HoldEnd);

        scrollAnim.EasingFunction = animEase;

        EventHandler completedHandler = null;
        IDisposable animDispose = null;

        // Once the animation completes, the handler unhooks itself and disposes the VectorAnim
        // subscription, so later changes to VectorAnim no longer move the scroll view.
        scrollAnim.Completed += completedHandler = (e, o) =>
        {
            scrollAnim.Completed -= completedHandler;
            animDispose?.Dispose();
        };
        // Skip(1) drops the value WhenAnyValue emits on subscribe, which is the old VectorAnim and
        // not the animation start, so the view does not jump to it.
        animDispose = this.WhenAnyValue(x => x.VectorAnim).Skip(1).Subscribe(currentVector =>
        {

            ScrollViewer.ScrollToHorizontalOffset(currentVector.X);
            ScrollViewer.ScrollToVerticalOffset(currentVector.Y);
            lastVector = currentVector; //offsets could have changed, dont want to reset to the previous value
        });

        BeginAnimation(VectorAnimProperty, scrollAnim);

        UIAnimationHelper.ScaleTransformToAnimator(Scale, scaleToZoom, scaleToZoom, animTime, animEase);
        // The delay matches animTime, so callers resume after both animations have run their
        // length.
        await Task.Delay(animTime);
        UIAnimationHelper.ReleaseAnimationFromTransform(null, Scale, null);
    }

    /// <summary>
    /// Recolours existing strokes when the theme changes. On a light theme, strokes in the app's
    /// default pen colour become black; on a dark theme, pure black strokes (#FF000000) take the
    /// default pen colour. Strokes in any other colour stay as they are.
    /// </summary>
    private void SetDefaultStrokeColor(bool isDark)
    {

        if (ViewModel != null)
        {
            foreach(var item in ViewModel.Strokes)
            {
                var blackColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF000000");
                var stroke = item as Stroke;
                var attributes = stroke.DrawingAttributes;
                var color = attributes.Color;
                if (isDark == false)
                {
                    if (color.Equals(AppInfo.Instance.DefaultScribblePenColor))
                    {
                        stroke.DrawingAttributes.Color = blackColor;
                    }
                }
                else
                {
                    if (color.Equals(blackColor))
                    {
                        stroke.DrawingAttributes.Color = AppInfo.Instance.DefaultScribblePenColor;
                    }
                }
            }
        }

    }

    /// <summary>
    /// Bounds on all three layers are refreshed first, because SetCanvasSize reads them through
    /// GetTotalBounds.
    /// </summary>
    private void SetCanvasSizeBasedOnBounds(bool trimbounds = true)
    {
        UpdateAllBoundsObjects();
        SetCanvasSize(trimbounds);
    }

    /// <summary>
    /// Union of the ink, scatter and pagination bounds; Rect.Union with an empty rect returns the
    /// other rect, so empty layers add nothing.
    /// </summary>
    public Rect GetRawBounds()
    {
        return Rect.Union(Rect.Union(this.ScribbleCanvas.CurrentBounds, Scribble_ScatterView.CurrentBounds), this.PaginationCanvas.CurrentBounds);
    }

    /// <summary>
    /// Gets the total bounds.
    /// </summary>
    /// <param name="addSizeInX">Add the size in x screen space pixels. This is removed once transformed by the Scale of the canvas</param>
    /// <param name="addSizeInY">Add the size in y screen space pixels. This is removed once transformed by the Scale of the canvas</param>
    /// <returns>The total bounds of all objects on the canvas</returns>
    public Rect GetTotalBounds(int addSizeInX = 0, int addSizeInY = 0)
    {
        // Forces layout so the child bounds include any changes made during this pass.
        this.UpdateLayout();
        var rawBounds = GetRawBounds();
        // Adding the viewport rectangle at the origin means the result always covers at least the
        // visible area from (0,0).
        Rect sheetBounds = new Rect(0, 0, ScrollViewer.RenderSize.Width, ScrollViewer.RenderSize.Height);

        sheetBounds = Rect.Union(rawBounds, sheetBounds);

        // The padding is given in screen pixels and divided by ScaleX for both axes. Example: 50
        // pixels at scale 2 adds 25 canvas units.
        sheetBounds.Width += addSizeInX / Scale.ScaleX;
        sheetBounds.Height += addSizeInY / Scale.ScaleX;

        return sheetBounds;
    }

    /// <summary>
    /// Sizes BackgroundBorder to the content at the viewport aspect ratio, never narrower than the
    /// viewport, and publishes the result as ContainerPixelSize. Example: viewport 1600x900 with
    /// content 1000x2000 gives width 1000, height 562.5, which is too short, so height 2000 and
    /// width about 3556.
    /// </summary>
    private void SetCanvasSize(bool trimbounds, int addSizeInX = 0, int addSizeInY = 0)
    {
        static double resolveValidValue(double value)
        {
            // Maps infinity, NaN and anything below 1 to 1, for example the aspect ratio while
            // RenderSize height is still 0.
            if (double.IsInfinity(value) || double.IsNaN(value) || value < 1)
            {
                return 1.0;
            }
            return value;
        };

        if (ViewModel == null) return;

        if (ScribbleCanvas.ScribbleInkCanvas.Strokes.Count > 0 ||
            Scribble_ScatterView.MainCanvas.Children.Count > 0 ||
            PaginationCanvas.Pages.Count > 0)
        {
            Rect totalBounds = GetTotalBounds(addSizeInX, addSizeInY);
            Size currentSheetSize = new Size(1.0, 1.0);
            // With trimbounds false, the current size is remembered so the sheet may grow but
            // never shrinks below it.
            if (!trimbounds)
            {
                currentSheetSize = new Size(
                    resolveValidValue(BackgroundBorder.Width),
                    resolveValidValue(BackgroundBorder.Height));
            }
            double aspectRatio = resolveValidValue(this.RenderSize.Width / this.RenderSize.Height);
            double newCurrentWidth = resolveValidValue(totalBounds.Width);
            double newCurrentHeight = resolveValidValue(totalBounds.Height);

            BackgroundBorder.Width = resolveValidValue(newCurrentWidth);
            BackgroundBorder.Height = resolveValidValue(newCurrentWidth / aspectRatio);

            if (BackgroundBorder.Height < newCurrentHeight)
            {
                BackgroundBorder.Height = newCurrentHeight;
                BackgroundBorder.Width = resolveValidValue(newCurrentHeight * aspectRatio);
            }

            // Content narrower than the viewport falls back to the exact viewport size.
            if (BackgroundBorder.Width < ScrollViewer.ActualWidth)
            {
                BackgroundBorder.Width = resolveValidValue(ScrollViewer.ActualWidth);
                BackgroundBorder.Height = resolveValidValue(ScrollViewer.ActualHeight);
            }

            if (!trimbounds)
            {
                // Without trimming, a result smaller in either dimension is replaced by the
                // previous size in both dimensions.
                if (BackgroundBorder.Width < currentSheetSize.Width
                    || BackgroundBorder.Height < currentSheetSize.Height)
                {
                    BackgroundBorder.Width = currentSheetSize.Width;
                    BackgroundBorder.Height = currentSheetSize.Height;
                }
            }
        }
        else
        {
            // An empty canvas with trimming resets the zoom to 1 and the sheet to the viewport
            // size. Without trimming, an empty canvas keeps its size.
            if (trimbounds)
            {
                Scale.ScaleX = Scale.ScaleY = 1;
                BackgroundBorder.Width = resolveValidValue(ScrollViewer.ActualWidth);
                BackgroundBorder.Height = resolveValidValue(ScrollViewer.ActualHeight);
            }
        }
        ViewModel.ContainerPixelSize = new Size(
                resolveValidValue(BackgroundBorder.Width),
                resolveValidValue(BackgroundBorder.Height));
        this.UpdateLayout();
    }

    /// <summary>
    /// Clears the pen and touched-item state after the last touch lifts. Each setter re-runs
    /// UpdateCanvasState.
    /// </summary>
    private void ResetCanvasState()
    {
        PensDown = false;
        ScatterItemsTouchedList.Clear();
        ScatterItemsTouched = false;
    }

    /// <summary>
    /// BypassManip ends up true exactly when at least one of the five blocking flags is set.
    /// </summary>
    private void UpdateCanvasState()
    {
        BypassManip = false;
        if (AddingPage || PensDown || ScatterItemsTouched || SmartInsertActive || ThrowBgItemActive)
        {
            BypassManip = true;
        }
    }

    /// <summary>
    /// Stops first, so each timer start produces at most one save. The save runs only while the
    /// shell is in the workspace, no save is in progress and no undo or redo is running.
    /// </summary>
    private async void AutoSaveTimer_Tick(object sender, EventArgs e)
    {
        autoSaveTimer?.Stop();

        var shellContentVM = Locator.Current.GetService<IShellContentViewModel>();
        if (shellContentVM != null
            && ViewModel != null
            && ViewModel.ScribbleViewModel != null
            && shellContentVM.InWorkspace)
        {
            if (!ViewModel.ScribbleViewModel.SaveInProgress
                && !ViewModel.UndoRedo)
            {
                await ViewModel.ScribbleViewModel.SaveScribbleWorkspaceAsync(true);
            }
        }
    }

    /// <summary>
    /// Each layer recomputes its own bounds; GetRawBounds reads the results.
    /// </summary>
    public void UpdateAllBoundsObjects()
    {
        ScribbleCanvas.UpdateStrokesBounds();
        PaginationCanvas.UpdateBounds();
        Scribble_ScatterView.UpdateBounds();
    }

    /// <summary>
    /// Multiplies the scale by viewport width over scaled content width, so the content width
    /// exactly fills the viewport. Example: container 4000 wide at scale 0.5 is 2000 on screen; a
    /// 1000-wide viewport gives ratio 0.5 and a new scale of 0.25.
    /// </summary>
    private void ZoomCanvasToExtents()
    {
        var tBounds = Scale.TransformBounds(new Rect(0, 0, ScalingContainer.ActualWidth, ScalingContainer.ActualHeight));

        double scaleToZoom = 0;
        double widthRatio = ScrollViewer.ActualWidth / tBounds.Width;

        scaleToZoom = widthRatio;

        Scale.ScaleX = Scale.ScaleY = Scale.ScaleX * scaleToZoom;


        MessageBus.Current.SendMessage(new ScribbleContainerScaleChangedEvent(Scale.ScaleX, null));
    }

    private Point FindCenterOfTouches(IEnumerable<IManipulator> manipulators)
    {
        // Calculate the center of the touch points
        Point touchCenter = new Point(ActualWidth / 2, ActualHeight / 2);

        // Averages the manipulator positions in ScalingContainer coordinates. With no manipulators
        // it returns the centre of this control in the control's own coordinates instead.
        List<IManipulator> currentTouches = new List<IManipulator>(manipulators);

        if (currentTouches.Count > 0)
        {
            var x = 0.0;
            var y = 0.0;
            foreach (IManipulator manipulator in currentTouches)
            {
                var pos = manipulator.GetPosition(ScalingContainer);
                x += pos.X;
                y += pos.Y;
            }
            touchCenter.X = x / currentTouches.Count;
            touchCenter.Y = y / currentTouches.Count;
        }

        return touchCenter;
    }

    private void ManipulateInkCanvas(ManipulationDeltaEventArgs e)
    {
        // Transform the touch center to the ink canvas coordinate space
        Point touchCenter = FindCenterOfTouches(e.Manipulators);

        // Anchor taken before the pan and scale change, for comparison after layout.
        lastPositionOnTarget = touchCenter;

        // Pans first, so the translation applies at the old scale.
        CanvasDeltaOffset(e.DeltaManipulation.Translation.X, e.DeltaManipulation.Translation.Y);

        int maxAutoZoomScale = 3;
        double minAutoZoomScale = minScale;

        Scale.CenterX = touchCenter.X;
        Scale.CenterY = touchCenter.Y;
        // Each axis is clamped to between minScale and 3. Example: 2.9 times a 1.1 pinch step
        // gives 3.19, which becomes 3.
        Scale.ScaleX = Math.Min(Scale.ScaleX * e.DeltaManipulation.Scale.X, maxAutoZoomScale);
        Scale.ScaleY = Math.Min(Scale.ScaleY * e.DeltaManipulation.Scale.Y, maxAutoZoomScale);
        Scale.ScaleX = Math.Max(Scale.ScaleX, minAutoZoomScale);
        Scale.ScaleY = Math.Max(Scale.ScaleY, minAutoZoomScale);

        // The first real scale change of a gesture fixes startingZoomCenter; later deltas reuse it
        // until it is cleared.
        if (Scale.ScaleX != lastScale)
        {
            if (!startingZoomCenter.HasValue)
            {
                startingZoomCenter = ScalingContainer.TranslatePoint(FindCenterOfTouches(e.Manipulators), this);
            }
            MessageBus.Current.SendMessage(new ScribbleContainerScaleChangedEvent(Scale.ScaleX, startingZoomCenter));
        }

        // Layout must update so ScrollViewer.ExtentWidth reflects the new scale before the anchor
        // correction reads it.
        ScalingContainer.UpdateLayout();

        // Measured again after layout, because points in ScalingContainer coordinates map to
        // different screen positions at the new scale.
        touchCenter = FindCenterOfTouches(e.Manipulators);

        ScrollViewerUpdateAroundCenterAfterScale(touchCenter);
    }

    /// <summary>
    /// Moves the scroll offsets opposite to the finger delta. Dragging toward the far edge stops
    /// once less than a quarter of the viewport of content would remain, and scrolling past the end
    /// grows the sheet by a quarter of its size at the viewport aspect ratio.
    /// </summary>
    private void CanvasDeltaOffset(double deltaX, double deltaY)
    {
        if (ViewModel == null) return;

        // A zero delta (pure scale) skips the clamping, the border growth and the view-model
        // update.
        if (Math.Abs(deltaX) == 0 && Math.Abs(deltaY) == 0)
            return;

        double panGrabRatio = 0.25;
        var panGrabSizeX = ScrollViewer.RenderSize.Width * panGrabRatio;
        var panGrabSizeY = ScrollViewer.RenderSize.Height * panGrabRatio;

        // Pan limit: scaled content size minus a quarter of the viewport. Example: content 4000
        // wide at scale 1 with a 1200 viewport gives 4000 - 300 = 3700.
        var VisCheckHorBound = currentContentBounds.Width * Scale.ScaleX - panGrabSizeX;
        var VisCheckVertBound = currentContentBounds.Height * Scale.ScaleX - panGrabSizeY;

        //Once we get back to the left boundary prevent the panning from pulling the
        //pieces of paper off the canvas
        if (deltaX < 0 && ScrollViewer.HorizontalOffset - deltaX >= VisCheckHorBound)
        {
            deltaX = 0;
        }
        if (deltaY < 0 && ScrollViewer.VerticalOffset - deltaY >= VisCheckVertBound)
        {
            deltaY = 0;
        }

        var horOffsetNext = ScrollViewer.HorizontalOffset - deltaX;
        var vertOffsetNext = ScrollViewer.VerticalOffset - deltaY;
        ScrollViewer.ScrollToHorizontalOffset(horOffsetNext);
        ScrollViewer.ScrollToVerticalOffset(vertOffsetNext);

        var newRatio = this.RenderSize.Width / this.RenderSize.Height;
        // The target offset is past the scroll range: the border width grows by a quarter of its
        // current width and the height follows the viewport aspect ratio, so the next layout makes
        // room for the scroll.
        if (horOffsetNext > ScrollViewer.ScrollableWidth)
        {
            var origWidth = BackgroundBorder.ActualWidth * panGrabRatio;
            BackgroundBorder.Width += origWidth;
            BackgroundBorder.Height = BackgroundBorder.Width / newRatio;
            ScribbleCanvasSizeDirty = true;
        }

        if (vertOffsetNext > ScrollViewer.ScrollableHeight)
        {
            var origHeight = BackgroundBorder.ActualHeight * panGrabRatio;
            BackgroundBorder.Height += origHeight;
            BackgroundBorder.Width = BackgroundBorder.Height * newRatio;
            ScribbleCanvasSizeDirty = true;
        }

        // The view model gets the requested offsets, which may differ from the clamped ones the
        // ScrollViewer applies.
        ViewModel.SheetOffset = new Point(horOffsetNext, vertOffsetNext);
        ViewModel.ContainerPixelSize = new Size(BackgroundBorder.Width, BackgroundBorder.Height);
    }

    private void ScrollViewerUpdateAroundCenterAfterScale(Point currentCenter)
    {
        // Used to reposition the sheet so the point under the touches (or the zoom center)
        // stays in place while the scale changes.
        var extentWidth = ScrollViewer.ExtentWidth - lastScrollbarExtentWidth;
        // Works only when the extent changed since the last correction; an unchanged extent means
        // no scale change and no shift is needed.
        var extentHeight = ScrollViewer.ExtentHeight - lastScrollbarExtentHeight;

        if (extentHeight != 0 || extentWidth != 0)
        {
            Point? last = null, current = null;
            last = lastPositionOnTarget;
            current = currentCenter;

            if (last != null && current != null)
            {
                var xChange = current.Value.X - last.Value.X;
                var yChange = current.Value.Y - last.Value.Y;
                // Ratio of scroll extent to unscaled container size, which turns a move in
                // container units into scroll pixels. Example: extent 2000 over width 1000 gives
                // 2, so a 10-unit move shifts the offset by 20.
                var fullScaleWidth = ScrollViewer.ExtentWidth / ScalingContainer.RenderSize.Width;
                var fullScaleHeight = ScrollViewer.ExtentHeight / ScalingContainer.RenderSize.Height;

                var newHOffset = ScrollViewer.HorizontalOffset - (xChange * fullScaleWidth);
                var newVOffset = ScrollViewer.VerticalOffset - (yChange * fullScaleHeight);

                // A NaN offset, for example when the container has zero size, aborts without
                // storing the extents, so the next call tries again.
                if (Double.IsNaN(newHOffset) || Double.IsNaN(newVOffset))
                {
                    return;
                }

                ScrollViewer.ScrollToHorizontalOffset(newHOffset);
                ScrollViewer.ScrollToVerticalOffset(newVOffset);

            }
            lastScrollbarExtentWidth = ScrollViewer.ExtentWidth;
            lastScrollbarExtentHeight = ScrollViewer.ExtentHeight;
        }
    }

    /// <summary>
    /// Window-level preview sees each touch before children can handle it. Only touches whose
    /// source lies inside this sheet are tracked, and pointCount grows only for ids not yet in the
    /// set.
    /// </summary>
    private void ParentWindow_TouchDown(object sender, TouchEventArgs e)
    {
        var id = e.TouchDevice?.Id ?? -1;
        var isInside = IsSourceInsideScribble(e.OriginalSource);

        if (id != -1 && isInside)
        {
            if (scribbleTouchIds.Add(id))
            {
                pointCount++;
            }
            touchCounter = scribbleTouchIds.Count;
        }
    }

    /// <summary>
    /// A touchDown is considered "inside" this ScribbleSheet if the original source shares an ancestor with the sheet.
    /// Uses two separate checks because FrameworkContentElement (e.g, Paragraph and Run - a possible reporter of 
    /// OriginalSource for TextBlock) doesn't use the Visual tree so it has to use the Logical tree instead.
    /// </summary>
    /// <param name="source">The OriginalSource reported by a TouchDown event.</param>
    /// <returns><c>true</c> if the OriginalSource is connected to the instance calling the function.</returns>
    private bool IsSourceInsideScribble(object source)
    {
        // Only DependencyObjects and FrameworkContentElements have parents.
        if (source is not DependencyObject sourceObject) return false;

        // Walks up until it finds this sheet or reaches a null parent; reaching null returns
        // false.
        while (sourceObject is not null)
        {
            // If any of the ancestors of the source is this ScribbleSheet, return true.
            if (sourceObject == this) return true;

            // Use VisualTreeHelper function for FrameworkElements.
            if (sourceObject is Visual || sourceObject is Visual3D)
            {
                sourceObject = VisualTreeHelper.GetParent(sourceObject);
            }
            else
            {
                // Content elements such as Run are not Visuals, so their parent comes from
                // FrameworkContentElement.Parent or, failing that, from the logical tree.
                var frameworkContentElement = sourceObject as FrameworkContentElement;

                // If the FrameworkContentElement has a Parent, get it, otherwise get the LogicalTreeHelper parent.
                sourceObject = frameworkContentElement != null ?
                    frameworkContentElement.Parent : LogicalTreeHelper.GetParent(sourceObject);
            }
        }

        // The source was not in the ScribbleSheet.
        return false;
    }

    /// <summary>
    /// When the window loses keyboard focus, a modifier key-up may never arrive, so faux state is
    /// cleared here. The one exception is a touch down on the canvas, when the stroke in progress
    /// is kept.
    /// </summary>
    private void OnLostFocus(object sender, RoutedEventArgs e)
    {
        if (!ScribbleCanvas.IsTouchDown)
        {
            ViewModel.ShftKeyHeld = false;
            ViewModel.CtrlKeyHeld = false;
            MouseMove -= ScribbleSheet_MouseMove;
            ScribbleCanvas.EndFauxDrawingOnKeyUp();
        }
    }

    /// <summary>
    /// Window-level touch-up. It drops the touch id, ends a throw whose touch this was, resets the
    /// canvas state when the last tracked touch lifts, and 900 ms after a throw turns throw-to-cast
    /// off if it is nearly at rest.
    /// </summary>
    private async void ParentWindow_TouchUp(object sender, TouchEventArgs e)
    {
        var id = e.TouchDevice?.Id ?? -1;
        bool removedFromSet = id != -1 && scribbleTouchIds.Remove(id);
        touchCounter = scribbleTouchIds.Count;
        var throwItem = false;

        if (throwToCast != null
            && throwToCast.Active
            && throwToCast.TouchId == e.TouchDevice.Id
            )
        {
            throwToCast.End();
            throwItem = true;
        }

        // The reset runs only when this call removed a tracked id, so touches that began outside
        // the sheet cannot reset it.
        if (removedFromSet && touchCounter <= 0)
        {
            ResetCanvasState();
            touchCounter = 0;
            startingZoomCenter = null;
            Tools.FadeAndCloseZoom(1);
        }

        if (throwItem)
        {
            // After 900 ms, a throw still active with no touch and moving under 0.5 on both axes
            // counts as at rest and is turned off.
            await Task.Delay(900);
            if (throwToCast != null && throwToCast.Active && throwToCast.TouchId == -1)
            {
                var velocity = throwToCast.Velocity;
                if (Math.Abs(velocity.X) < 0.5 && Math.Abs(velocity.Y) < 0.5)
                {
                    throwToCast.Active = false;
                }
            }
        }
    }

    /// <summary>
    /// Stores the scroll offsets, sheet size and scale on the UI thread so the next load can
    /// restore the same view.
    /// </summary>
    private async Task ProcessSaveCanvasPosition()
    {
        await UIThreadHelper.RunAsync(() =>
        {
            if (ViewModel != null
                && ViewModel.ScribbleViewModel != null
                && ViewModel.ScribbleViewModel.ScribbleDataModel != null)
            {
                ViewModel.ScribbleViewModel.ScribbleDataModel.XPos = ScrollViewer.HorizontalOffset;
                ViewModel.ScribbleViewModel.ScribbleDataModel.YPos = ScrollViewer.VerticalOffset;
                ViewModel.ScribbleViewModel.ScribbleDataModel.CanvasWidth = BackgroundBorder.Width;
                ViewModel.ScribbleViewModel.ScribbleDataModel.CanvasHeight = BackgroundBorder.Height;
                ViewModel.ScribbleViewModel.ScribbleDataModel.Scale = Scale.ScaleX;
            }
        });
    }
    /// <summary>
    /// Restores a saved view. The sheet is sized to content and fitted first so layout is valid,
    /// then the saved scale is applied and broadcast around the viewport centre and the saved
    /// offsets restored. A saved size of zero falls back to content size plus padding; otherwise
    /// the saved size is set and only ever grown.
    /// </summary>
    private async Task ProcessLoadCanvasPosition()
    {
        await UIThreadHelper.RunAsync(() =>
        {
            if (ViewModel != null
                && ViewModel.ScribbleViewModel != null
                && ViewModel.ScribbleViewModel.ScribbleDataModel != null)
            {
                ScribbleDataModel dm = ViewModel.ScribbleViewModel.ScribbleDataModel;
                SetCanvasSizeBasedOnBounds();
                ZoomCanvasToExtents();
                Scale.ScaleX = Scale.ScaleY = dm.Scale;

                var c = new Point(ScrollViewer.ActualWidth * 0.5, ScrollViewer.ActualHeight * 0.5);
                MessageBus.Current.SendMessage(new ScribbleContainerScaleChangedEvent(dm.Scale, c));

                ScrollViewer.ScrollToHorizontalOffset(dm.XPos);
                ScrollViewer.ScrollToVerticalOffset(dm.YPos);
                if (dm.CanvasHeight == 0 || dm.CanvasWidth == 0)
                {
                    // Padding in screen pixels scaled by 1/scale. Example: saved scale 0.5 gives
                    // 100 and 400, which GetTotalBounds divides by 0.5 again.
                    SetCanvasSize(false, (int)(BASE_GRID_SIZE / dm.Scale), (int)(200 / dm.Scale));
                }
                else
                {
                    BackgroundBorder.Width = dm.CanvasWidth;
                    BackgroundBorder.Height = dm.CanvasHeight;
                    ViewModel.ContainerPixelSize = new Size(dm.CanvasWidth, dm.CanvasHeight);
                    UpdateLayout();
                    // Without trimming, so the saved size stays unless content now extends beyond
                    // it.
                    SetCanvasSizeBasedOnBounds(false);
                }

                Tools.FadeAndCloseZoom(3);

                if (currenCastedPage != null)
                {
                    RefreshCastedPageVisual(this.ActualHeight);
                }
            }
        });
    }

    /// <summary>
    /// Returns the first item in the scatter view's ordered list, or null when there are none.
    /// </summary>
    private ScatterViewItem GetFirstItem()
    {
        var items = Scribble_ScatterView.CurrentItemsListOrdered();

        if (items.Count() > 0)
        {
            return items.First();
        }
        return null;
    }

    /// <summary>
    /// Realigns the cast thumbnail with its page at the given size. It does nothing unless a page,
    /// the pagination canvas and the thumbnail view model all exist.
    /// </summary>
    private void RefreshCastedPageVisual(double baseThumbSize)
    {
        if (currenCastedPage == null || PaginationCanvas == null)
        {
            return;
        }

        if (castPageThumbViewModel == null)
        {
            return;
        }

        PaginationCanvas.SetupPageVisual(this, currenCastedPage, baseThumbSize, castPageThumbViewModel);
    }

    #endregion Private Methods

    #region Protected Methods

    /// <summary>
    /// Inertia is suppressed while a blocking flag is set or there is no view model.
    /// </summary>
    protected override void OnManipulationInertiaStarting(ManipulationInertiaStartingEventArgs e)
    {
        if (BypassManip || ViewModel == null) return;

        base.OnManipulationInertiaStarting(e);
    }

    /// <summary>
    /// Prepares a canvas pan or zoom. Stale pen and touch state is cleared first, a blocked gesture
    /// returns, a gesture over a scatter item is cancelled, and otherwise minScale and the
    /// manipulation container are set.
    /// </summary>
    protected override void OnManipulationStarting(ManipulationStartingEventArgs e)
    {
        if (ViewModel == null) return;

        // fix issue where pens/touches are left in weird state outside of canvas
        try
        {
            bool isMouseDown =
                Mouse.LeftButton == MouseButtonState.Pressed ||
                Mouse.RightButton == MouseButtonState.Pressed ||
                Mouse.MiddleButton == MouseButtonState.Pressed ||
                Mouse.XButton1 == MouseButtonState.Pressed ||
                Mouse.XButton2 == MouseButtonState.Pressed;

            var stylus = Stylus.CurrentStylusDevice;
            bool isStylusDown = stylus is not null && !stylus.InAir;

            int touchOverHere =
                (this.TouchesOver?.Count()         ?? 0) +
                (Scribble_ScatterView?.MainCanvas?.TouchesOver?.Count()   ?? 0) +
                (ScrollViewer?.TouchesOver?.Count()                      ?? 0);

            int touchCapturedHere =
                (this.TouchesCaptured?.Count()    ?? 0) +
                (Scribble_ScatterView?.MainCanvas?.TouchesCaptured?.Count()   ?? 0) +
                (ScrollViewer?.TouchesCaptured?.Count()                      ?? 0);

            bool anyTouchHere = (touchOverHere + touchCapturedHere) > 0;

            // Nothing is pressed anywhere, so any pens or touched items still recorded are
            // leftovers of a missed up event. Their strokes are cancelled and the flags cleared so
            // they cannot block manipulation.
            if (!isMouseDown && !isStylusDown && !anyTouchHere)
            {
                if ((currentPens?.Count ?? 0) > 0)
                {
                    if (ScribbleCanvas != null)
                    {
                        foreach (var id in currentPens.ToArray())
                            ScribbleCanvas.CancelStroke(id);
                    }
                    currentPens.Clear();
                }
                if (PensDown) PensDown = false;
                if (ScatterItemsTouched)
                {
                    ScatterItemsTouchedList?.Clear();
                    ScatterItemsTouched = false;
                }
            }
        }
        catch { /* swallow stale-touch / PDF-input race */ }

        // While blocked, a pen flag without a stylus in contact is dropped. Blocking ends if no
        // flag remains; otherwise the method returns before manipState becomes ManipCanvas.
        if (BypassManip)
        {
            if (PensDown)
            {
                var stylus = Stylus.CurrentStylusDevice;
                if (stylus is null || stylus.InAir)   // even-safer fallback
                {
                    currentPens?.Clear();
                    PensDown = false;
                }
            }

            if (!AddingPage && !PensDown && !ScatterItemsTouched && !SmartInsertActive && !ThrowBgItemActive)
            {
                BypassManip = false;
            }
            else
            {
                return;
            }
        }

        // An item under the mouse position cancels the manipulation, so the item handles the
        // gesture itself.
        var hitTestItem = ReactivHitTestHelper.GetCanvasChildHit<ScatterViewItem>(Mouse.GetPosition(Scribble_ScatterView), Scribble_ScatterView.MainCanvas);

        if (hitTestItem != null)
        {
            e.Cancel();
            return;
        }
        var paginationVM = PaginationCanvas?.ViewModel;
        bool paginationIsBusy()
        {
            return paginationVM != null &&
                                (paginationVM.IsAnyAdornerTouched ||
                                paginationVM.IsResizing);
        }

        MessageBus.Current.SendMessage(new ScribbleCanvasMovingEvent(true));
        lastScrollableSize = new Size(ScrollViewer.ScrollableWidth, ScrollViewer.ScrollableHeight);

        // Open tool pop-ups close when panning starts, unless a page adorner or a resize is in
        // progress.
        if (!paginationIsBusy())
        {
            Tools.CancelPopUps();
        }

        // Any running selfScale or fade animation is released and opacity forced to 1, so a
        // gesture during the load fade-in shows the sheet at once.
        UIAnimationHelper.ReleaseAnimationFromTransform(null, selfScale);

        UIAnimationHelper.ReleaseOpacityAnimator(this);
        Opacity = 1;

        manipState = ScribbleSheet.ManipState.ManipCanvas;

        var tBounds = Scale.TransformBounds(new Rect(0, 0, ScalingContainer.ActualWidth, ScalingContainer.ActualHeight));

        // Minimum zoom for this gesture: the scale at which the container width equals the
        // viewport width. Example: 4000 wide at scale 0.5 is 2000 on screen; a 1000 viewport gives
        // a minScale of 0.25.
        double widthRatio = ScrollViewer.ActualWidth / tBounds.Width;

        minScale = Scale.ScaleX * widthRatio;

        // Only the first manipulation after init takes the content-bounds snapshot; later updates
        // come through CanvasContentDirtied.
        if (!hasBeenTouched)
        {
            hasBeenTouched = true;
            currentContentBounds = GetTotalBounds(0, 0);
        }

        // Deltas are measured relative to this sheet, and OnManipulationDelta ignores deltas from
        // any other container.
        e.ManipulationContainer = this;
    }

    /// <summary>
    /// Pans and zooms for each delta, after the same stale-state checks as manipulation start. It
    /// ignores deltas while a page adorner or resize is active, while blocked, or when the
    /// container is not this sheet.
    /// </summary>
    protected override void OnManipulationDelta(ManipulationDeltaEventArgs e)
    {
        if (ViewModel == null) return;

        var paginationVM = ViewModel.PaginationViewModel;

        if (paginationVM != null)
        {
            if (paginationVM.IsAnyAdornerTouched || paginationVM.IsResizing)
            {
                return;
            }
        }

        // fix issue where pens/touches are left in weird state outside of canvas
        try
        {
            bool isMouseDown =
                Mouse.LeftButton == MouseButtonState.Pressed ||
                Mouse.RightButton == MouseButtonState.Pressed ||
                Mouse.MiddleButton == MouseButtonState.Pressed ||
                Mouse.XButton1 == MouseButtonState.Pressed ||
                Mouse.XButton2 == MouseButtonState.Pressed;

            var stylus = Stylus.CurrentStylusDevice;
            bool isStylusDown = stylus is not null && !stylus.InAir;

            int touchOverHere =
                (this.TouchesOver?.Count()         ?? 0) +
                (Scribble_ScatterView?.MainCanvas?.TouchesOver?.Count()   ?? 0) +
                (ScrollViewer?.TouchesOver?.Count()                      ?? 0);

            int touchCapturedHere =
                (this.TouchesCaptured?.Count()    ?? 0) +
                (Scribble_ScatterView?.MainCanvas?.TouchesCaptured?.Count()   ?? 0) +
                (ScrollViewer?.TouchesCaptured?.Count()                      ?? 0);

            bool anyTouchHere = (touchOverHere + touchCapturedHere) > 0;

            if (!isMouseDown && !isStylusDown && !anyTouchHere)
            {
                if ((currentPens?.Count ?? 0) > 0)
                {
                    if (ScribbleCanvas != null)
                    {
                        foreach (var id in currentPens.ToArray())
                            ScribbleCanvas.CancelStroke(id);
                    }
                    currentPens.Clear();
                }
                if (PensDown) PensDown = false;
                if (ScatterItemsTouched)
                {
                    ScatterItemsTouchedList?.Clear();
                    ScatterItemsTouched = false;
                }
            }
        }
        catch { /* swallow stale-touch / PDF-input race */ }

        if (BypassManip)
        {
            if (PensDown)
            {
                var stylus = Stylus.CurrentStylusDevice;
                if (stylus is null || stylus.InAir)   // even-safer fallback
                {
                    currentPens?.Clear();
                    PensDown = false;
                }
            }
            // Unlike the start handler, this branch does not return; the combined check below
            // decides whether the delta is ignored.
            if (!AddingPage && !PensDown && !ScatterItemsTouched && !SmartInsertActive && !ThrowBgItemActive)
            {
                BypassManip = false;
            }
        }

        if (BypassManip || e.ManipulationContainer != this) return;

        // A delta arriving before the zoom hold completed means the fingers moved, so the pending
        // two-finger zoom is cancelled.
        if (ViewModel.TwoFingerZoom && !IsZoomDone)
        {
            ViewModel.TwoFingerZoom = false;
        }

        if (manipState == ScribbleSheet.ManipState.ManipCanvas)
        {
            ManipulateInkCanvas(e);
        }
    }

    /// <summary>
    /// Ends a canvas gesture: stale-state recovery, the end-of-move message, the return to Idle,
    /// selfScale spring-back, cast page refresh after growth, pending pagination flag resets, and
    /// item completion.
    /// </summary>
    protected override void OnManipulationCompleted(ManipulationCompletedEventArgs e)
    {
        if (ViewModel == null) return;

        // fix issue where pens/touches are left in weird state outside of canvas
        try
        {
            bool isMouseDown =
                Mouse.LeftButton == MouseButtonState.Pressed ||
                Mouse.RightButton == MouseButtonState.Pressed ||
                Mouse.MiddleButton == MouseButtonState.Pressed ||
                Mouse.XButton1 == MouseButtonState.Pressed ||
                Mouse.XButton2 == MouseButtonState.Pressed;

            var stylus = Stylus.CurrentStylusDevice;
            bool isStylusDown = stylus is not null && !stylus.InAir;

            int touchOverHere =
                (this.TouchesOver?.Count()         ?? 0) +
                (Scribble_ScatterView?.MainCanvas?.TouchesOver?.Count()   ?? 0) +
                (ScrollViewer?.TouchesOver?.Count()                      ?? 0);

            int touchCapturedHere =
                (this.TouchesCaptured?.Count()    ?? 0) +
                (Scribble_ScatterView?.MainCanvas?.TouchesCaptured?.Count()   ?? 0) +
                (ScrollViewer?.TouchesCaptured?.Count()                      ?? 0);

            bool anyTouchHere = (touchOverHere + touchCapturedHere) > 0;

            if (!isMouseDown && !isStylusDown && !anyTouchHere)
            {
                if ((currentPens?.Count ?? 0) > 0)
                {
                    if (ScribbleCanvas != null)
                    {
                        foreach (var id in currentPens.ToArray())
                            ScribbleCanvas.CancelStroke(id);
                    }
                    currentPens.Clear();
                }
                if (PensDown) PensDown = false;
                if (ScatterItemsTouched)
                {
                    ScatterItemsTouchedList?.Clear();
                    ScatterItemsTouched = false;
                }
            }
        }
        catch { /* swallow stale-touch / PDF-input race */ }

        if (BypassManip)
        {
            if (PensDown)
            {
                var stylus = Stylus.CurrentStylusDevice;
                if (stylus is null || stylus.InAir)   // even-safer fallback
                {
                    currentPens?.Clear();
                    PensDown = false;
                }
            }

            if (!AddingPage && !PensDown && !ScatterItemsTouched && !SmartInsertActive && !ThrowBgItemActive)
            {
                BypassManip = false;
            }
            else
            {
                return;
            }
        }

        // Pairs with the moving-started message from OnManipulationStarting, except when the
        // method returned earlier.
        MessageBus.Current.SendMessage(new ScribbleCanvasMovingEvent(false));

        if (manipState == ScribbleSheet.ManipState.ManipCanvas)
        {
            var ct = FindCenterOfTouches(e.Manipulators);
            startingZoomCenter = null;
        }

        manipState = ScribbleSheet.ManipState.Idle;

        var scale_animate_time = 200;

        if (selfScale.ScaleX < 1 || selfScale.ScaleY < 1)
        {
            var scaleUp = new BackEase();
            scaleUp.EasingMode = EasingMode.EaseOut;

            UIAnimationHelper.ScaleTransformToAnimator(selfScale, 1, 1, scale_animate_time, scaleUp);
            UIAnimationHelper.OpacityToAnimator(this, 1, scale_animate_time);
        }

        if (ScribbleCanvasSizeDirty)
        {
            // all this does is update the page control if it is being shown so it
            // still stays in the right position
            if (currenCastedPage != null)
            {
                RefreshCastedPageVisual(this.ActualHeight);
            }
            ScribbleCanvasSizeDirty = false;
        }

        var paginationVM = ViewModel?.PaginationViewModel;

        if (paginationVM != null)
        {
            // Pagination marks its resize and adorner flags ready to cancel, and they are cleared
            // here at the end of the gesture. Releasing an adorner also starts the autosave timer.
            if (paginationVM.ReadyToCancelIsResizing)
            {
                paginationVM.IsResizing = false;
                paginationVM.ReadyToCancelIsResizing = false;
            }

            if (paginationVM.ReadyToCancelIsAnyAdornerTouched)
            {
                paginationVM.IsAnyAdornerTouched = false;
                paginationVM.ReadyToCancelIsAnyAdornerTouched = false;
                scribbleAutosaveObservable.OnNext(new AutoSaveData(true, false));
            }
        }

        // Every unpinned scatter item gets CompleteManip. Each item under the mouse also sends an
        // autosave start, and items that are neither ScatterViewItems nor backed by a
        // MediaItemViewModel are skipped.
        foreach (object child in Scribble_ScatterView.MainCanvas.Children)
        {
            var si = child as ScatterViewItem;
            if (si == null)
                continue;
            var vm = si.DataContext as MediaItemViewModel;
            if (vm == null)
                continue;
            if (!vm.IsPinned)
            {
                si?.CompleteManip();
            }

            if (si.IsMouseOver)
            {
                scribbleAutosaveObservable.OnNext(new ScribbleSheet.AutoSaveData(true, false));
                continue;
            }
        }
    }

    protected override void OnStylusDown(StylusDownEventArgs e)
    {
        base.OnStylusDown(e);
    }

    protected override void OnPreviewStylusDown(StylusDownEventArgs e)
    {
        // this should be done in OnPreviewStylusDown instead of on OnStylusDown so that the pen strokes will not be considered as
        // part of a manipulation gesture if water/smudge is on the screen.
        var tablet = e.StylusDevice?.TabletDevice;
        // Only true stylus tablets go through the shared pointer path and are marked handled;
        // touch-type tablet devices fall through to base and arrive as touch events.
        if (tablet?.Type == TabletDeviceType.Stylus)
        {
            OnPreviewPointerDown(new ReactivPointerArgs(e));
            e.Handled = true;
        }
        else
        {
            base.OnPreviewStylusDown(e);
        }
    }

    /// <summary>
    /// Every touch goes through the shared pointer-down path; the event is not marked handled here.
    /// </summary>
    protected override void OnPreviewTouchDown(TouchEventArgs e)
    {
        OnPreviewPointerDown(new ReactivPointerArgs(e));
    }

    /// <summary>
    /// Only the left button counts, and it is ignored while tracked touches exist, so mouse events
    /// promoted from touch do not act twice.
    /// </summary>
    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;
        if (touchCounter > 0)
            return;

        OnPreviewPointerDown(new ReactivPointerArgs(e));
    }

    /// <summary>
    /// Handles the common functionality for PreviewMouseDown, PreviewStylusDown, and PreviewTouchDown.
    /// For MouseDown, it must not be handling a TouchDown event.
    /// </summary>
    /// <param name="e">The event args from PreviewMouseDown, PreviewStylusDown, or PreviewTouchDown</param>
    private async void OnPreviewPointerDown(ReactivPointerArgs e)
    {
        // Shared pointer-down. Pens and faux-pen input start a stroke; touch on an item or during
        // smart insert blocks panning; lasso starts a smart insert; on paginated canvases a
        // single-touch hold shows help or starts throw-to-cast.
        if (ViewModel == null) return;

        // The id may already have been added by ParentWindow_TouchDown; the set keeps it counted
        // once.
        if (e.PointerType == ReactivPointerArgs.EventType.Touch && scribbleTouchIds.Add(e.Id))
        {
            touchCounter = scribbleTouchIds.Count;
        }

        var paginationVM = PaginationCanvas?.ViewModel;
        bool paginationIsBusy() => paginationVM != null && (paginationVM.IsAnyAdornerTouched || paginationVM.IsResizing);
        var p = e.GetPosition(parentWindow);
        // Hit tests below use this point in scatter-view canvas coordinates, found through the
        // parent window.
        var pt = parentWindow.TranslatePoint(p, Scribble_ScatterView.MainCanvas);

        if (e.PointerType == ReactivPointerArgs.EventType.Pen || Tools.FauxPenMode)
        {
            // Drawing clears any canvas manipulation state, so a concurrent pinch stops moving the
            // view.
            manipState = ManipState.Idle;

            if (e.PointerType == ReactivPointerArgs.EventType.Pen)
            {
                // Cursor priority for a real pen: hidden when settings hide the stylus cursor,
                // then eraser, highlighter, laser pointer, and pen.
                var playerSettings = AppInfo.Instance.PlayerSettings;
                if (playerSettings != null && playerSettings.HideStylusCursor)
                {
                    this.Cursor = Cursors.None;
                }
                else if (e.IsEraser || Tools.EraserSelected)
                {
                    this.Cursor = AppInfo.Instance.EraserCursor;
                }
                else if (Tools.HighlighterSelected)
                {
                    this.Cursor = AppInfo.Instance.MarkerCursor;
                }
                else if (Tools.LaserPointerSelected)
                {
                    this.Cursor = AppInfo.Instance.LaserPointerCursor;
                }
                else
                {
                    this.Cursor = AppInfo.Instance.PenCursor;
                }
            }

            int id = e.Id;

            MessageBus.Current.SendMessage(new PenDownEvent(id));
            // Setting PensDown blocks canvas manipulation until the last pen lifts.
            PensDown = true;
            currentPens.Add(e.Id);
            ScribbleCanvas.StartStroke(e);
            e.Handled = true;
        }
        else
        {
            //This checks to see if it is on top of something and if it is then
            //subsequent manip and scaling is bypassed.
            var hit = ReactivHitTestHelper.CheckCanvasChildHit<ScatterViewItem>(pt, Scribble_ScatterView.MainCanvas);

            // Touching an item, or any touch while smart insert is open, blocks panning; |= keeps
            // the flag true if an earlier touch already set it. The autosave timer is stopped
            // without restart.
            if (hit || SmartInsertActive)
            {
                ScatterItemsTouched |= hit;

                scribbleAutosaveObservable.OnNext(new AutoSaveData(false));
            }
            else if (Tools.LassoSelected)
            {
                // Lasso starts only for the first touch or a mouse press, and only on empty
                // canvas.
                if (touchCounter == 1 || e.PointerType == ReactivPointerArgs.EventType.Mouse)
                {
                    var _p = e.GetPosition(parentWindow);
                    var _pt = parentWindow.TranslatePoint(_p, Scribble_ScatterView?.MainCanvas);

                    if (!ReactivHitTestHelper.CheckCanvasChildHit<ScatterViewItem>(_pt, Scribble_ScatterView?.MainCanvas))
                    {
                        Tools.SmartInsertActivated = true;
                        SmartInsertCanvas.SetStart(_pt, e);
                    }
                }
            }
            else if (paginationVM?.Pages?.Count > 0)
            {
                // A single touch on a paginated canvas may become a hold. Any earlier pending
                // check is cancelled and a fresh token created first.
                if (touchCounter == 1)
                {
                    touchHoldCancelationToken?.Cancel();
                    touchHoldCancelationToken?.Dispose();
                    touchHoldCancelationToken = null;
                    touchHoldCancelationToken = new CancellationTokenSource();

                    bool touchHold = false;
                    try
                    {
                        // Awaits the hold decision; cancellation by a second touch or a pointer up
                        // counts as no hold.
                        touchHold = await touchHoldService.CheckSingleTouchHold(this, e, touchHoldCancelationToken.Token, Scale.ScaleX);
                    }
                    catch (TaskCanceledException)
                    {
                        touchHold = false;
                    }

                    if (touchHold && !paginationIsBusy())
                    {
                        pointCount = 0;
                        var p1 = e.GetPosition(this);
                        var p2 = new Point(p1.X, p1.Y);

                        var prServ = Locator.Current.GetService<Fennedor.Reactiv.ViewModels.DisplaySettingsViewModel>();
                        bool castingActive = prServ != null && prServ.DisplayCastingActive();

                        var help = Locator.Current.GetService<Fennedor.Reactiv.ViewModels.HelpOverlayViewModel>();

                        // Without display casting the hold shows a help message at the touch
                        // point; with casting active it may start throw-to-cast.
                        if (!castingActive)
                        {
                            if (help != null)
                                help.ShowMessage(HelpOverlayVisEnum.FullFennedor, false, p2.X, p2.Y, 1000, 20, 1);
                        }
                        else if (throwToCast != null)
                        {
                            // A previous throw still marked active with no touch and almost no
                            // velocity is turned off so a new one can begin.
                            if (throwToCast.Active && throwToCast.TouchId == -1)
                            {
                                var velocity = throwToCast.Velocity;
                                if (Math.Abs(velocity.X) < 0.5 && Math.Abs(velocity.Y) < 0.5)
                                {
                                    throwToCast.Active = false;
                                }
                            }

                            if (!throwToCast.Active)
                            {
                                currenCastedPage = null;
                                throwToCast.CastPageId = -1;

                                var canvas = PaginationCanvas?.PagingCanvas;
                                if (canvas != null)
                                {
                                    // The page under the touch becomes the cast source; with none,
                                    // the throw casts a mirror of the view instead.
                                    currenCastedPage = ReactivHitTestHelper.GetCanvasChildHit<PageView>(pt, canvas);
                                }

                                throwToCast.SetStart(e.Id, p2);
                                if (currenCastedPage != null)
                                {
                                    if (currenCastedPage.ViewModel != null)
                                    {
                                        throwToCast.CastPageId = currenCastedPage.ViewModel.PageId;
                                    }
                                    if (pageThumb != null && ScalingContainer.Children.Contains(pageThumb))
                                    {
                                        ScalingContainer.Children.Remove(pageThumb);
                                    }

                                    // A fresh thumbnail and view model are made for each throw and
                                    // placed on top with ZIndex 99. Layout runs before
                                    // RefreshCastedPageVisual so the thumbnail has a size, and
                                    // ThrowVisualSize is then read from the view model it filled.
                                    pageThumb = new PageThumb();
                                    castPageThumbViewModel = new PageViewModel();
                                    pageThumb.DataContext = castPageThumbViewModel;
                                    ScalingContainer.Children.Add(pageThumb);
                                    Panel.SetZIndex(pageThumb, 99);
                                    UpdateLayout();
                                    throwToCast.CastThrowVisual = pageThumb;
                                    throwToCast.CastThumb = pageThumb;
                                    RefreshCastedPageVisual(this.ActualHeight);
                                    throwToCast.ThrowVisualSize = new System.Windows.Size(castPageThumbViewModel.ThumbWidth, castPageThumbViewModel.ThumbHeight);
                                    throwToCast.IsMirror = false;
                                }
                                else
                                {
                                    throwToCast.CastPageId = -1;
                                    throwToCast.IsMirror = true;
                                }

                                if (help != null)
                                    help.ShowMessage(HelpOverlayVisEnum.ThrowToCast, false, p2.X, p2.Y, 1000, 20, 1);
                            }
                        }
                    }
                    else if (paginationIsBusy())
                    {
                        // A busy pagination adorner or resize stops the autosave timer until it is
                        // released.
                        scribbleAutosaveObservable.OnNext(new AutoSaveData(false));
                    }
                }
                else
                {
                    // A second finger turns the gesture into a pinch, so the pending hold check is
                    // cancelled and replaced.
                    if (touchCounter == 2)
                    {
                        touchHoldCancelationToken.Cancel();
                        touchHoldCancelationToken.Dispose();
                        touchHoldCancelationToken = new CancellationTokenSource();
                    }
                }
            }
        }
    }

    /// <summary>
    /// A tap near a page edge selects the page and shows its adorners. The edge band is 30 screen
    /// pixels converted to canvas units. Example: at zoom 0.5 the band is 60 units. Taps on a
    /// scatter item, off any page, or on a page whose adorners already show do nothing.
    /// </summary>
    private void CheckAndSelectPage(Point rawWindowPoint)
    {
        var p = parentWindow.TranslatePoint(rawWindowPoint, Scribble_ScatterView.MainCanvas);
        var canvas = PaginationCanvas?.PagingCanvas;

        if (canvas == null)
            return;

        var scatterViewItem = ReactivHitTestHelper.GetCanvasChildHit<ScatterViewItem>(p, Scribble_ScatterView.MainCanvas);

        if (scatterViewItem == null)
        {
            PageView pageViewHit = ReactivHitTestHelper.GetCanvasChildHit<PageView>(p, canvas);
            PageViewModel pageViewModelHit = pageViewHit?.ViewModel;

            // leave early if this page is small (adorners should be visible by now)
            if (pageViewHit == null || pageViewModelHit == null || pageViewModelHit.AdornerVis)
            {
                return;
            }

            var relOnPage = parentWindow.TranslatePoint(rawWindowPoint, pageViewHit);
            var touched = false;
            // Clamped so a zero scale cannot divide by zero below.
            var zoomLevel = Math.Max(Scale.ScaleX, 0.0001);

            var factor = 30 / zoomLevel;

            if (relOnPage.X < factor || relOnPage.Y < factor || relOnPage.X > pageViewHit.ActualWidth - factor || relOnPage.Y > pageViewHit.ActualHeight - factor)
            {
                touched = true;
            }

            if (touched)
            {
                Tools.PaginationSelected = true;
                pageViewModelHit.SelectPage();
                pageViewModelHit.AdornerVis = true;
                if (ViewModel != null && ViewModel.PaginationViewModel != null)
                {
                    ViewModel.PaginationViewModel.ChosenPage = pageViewModelHit.PageId;
                }
                // Both grid rows are set to equal star heights when the page is selected.
                pageViewHit.PageIGRow1.Height = new GridLength(1, GridUnitType.Star);
                pageViewHit.PageIGRow2.Height = new GridLength(1, GridUnitType.Star);
            }
        }
    }

    private void MouseInactivityTimerElapsed(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Real mouse movement restores a hidden cursor and restarts the inactivity countdown;
    /// stylus-generated moves are ignored.
    /// </summary>
    private void ScrollViewer_MouseMove(object sender, MouseEventArgs e)
    {
        // Don't let activity on the stylus affect the mouse hiding mechanism.
        if (e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Stylus)
            return;

        // Set the Ink window cursor back to the Arrow
        if (this.Cursor == System.Windows.Input.Cursors.None)
        {
            this.Cursor = AppInfo.Instance.DefaultCursor;
        }

        mouseInactivityTimer.Stop();

        mouseInactivityTimer.Start();
    }

    /// <summary>
    /// Picks the cursor when the pointer enters: hidden for a stylus when settings say so, a tool
    /// cursor in faux pen mode or while pens are down, otherwise lasso or default.
    /// </summary>
    private void ScrollViewer_MouseEnter(object sender, MouseEventArgs e)
    {
        var playerSettings = AppInfo.Instance.PlayerSettings;
        if (playerSettings != null && playerSettings.HideStylusCursor)
        {
            // Don't hide the cursor for mouse or touch activity
            if (e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Stylus)
            {
                // mouse entered the ScribbleSheet - hide the default cursor.
                this.Cursor = System.Windows.Input.Cursors.None;
                return;
            }
        }

        if (Tools.FauxPenMode || PensDown)
        {
            playerSettings = AppInfo.Instance.PlayerSettings;

            if (playerSettings != null && playerSettings.HideStylusCursor)
            {
                if (PensDown)
                {
                    this.Cursor = System.Windows.Input.Cursors.None;
                    return;
                }
            }

            if (Tools.PenSelected)
            {
                this.Cursor = AppInfo.Instance.PenCursor;
            }
            else if (Tools.HighlighterSelected)
            {
                this.Cursor = AppInfo.Instance.MarkerCursor;
            }
            else if (Tools.LaserPointerSelected)
            {
                this.Cursor = AppInfo.Instance.LaserPointerCursor;
            }
            else if (Tools.EraserSelected)
            {
                this.Cursor = AppInfo.Instance.EraserCursor;
            }
        }
        else
        {
            if (Tools.LassoSelected)
            {
                this.Cursor = AppInfo.Instance.LassoCursor;
            }
            else
            {
                this.Cursor = AppInfo.Instance.DefaultCursor;
            }

        }
    }

    /// <summary>
    /// Only true stylus moves are routed here; touch moves arrive through OnPreviewTouchMove.
    /// </summary>
    protected override void OnPreviewStylusMove(StylusEventArgs e)
    {
        if (e.StylusDevice.TabletDevice.Type == TabletDeviceType.Stylus)
        {
            OnPreviewPointerMove(new ReactivPointerArgs(e));
        }
    }


    protected override void OnPreviewTouchMove(TouchEventArgs e)
    {
        OnPreviewPointerMove(new ReactivPointerArgs(e));
    }

    /// <summary>
    /// A move from a drawing pointer extends its stroke and is handled; any other move goes to the
    /// touch-hold service.
    /// </summary>
    private void OnPreviewPointerMove(ReactivPointerArgs e)
    {
        if (ViewModel == null || currentPens == null || ScribbleCanvas == null)
            return;

        if (currentPens.Contains(e.Id))
        {
            ScribbleCanvas.ContinueStroke(e);
            e.Handled = true;
        }
        else
        {
            touchHoldService?.HoldOnMove(this, e);
        }
    }

    /// <summary>
    /// Only true stylus lifts are routed here; touch lifts come through OnPreviewTouchUp.
    /// </summary>
    protected override void OnPreviewStylusUp(StylusEventArgs e)
    {
        var tablet = e.StylusDevice.TabletDevice;
        if (tablet.Type == TabletDeviceType.Stylus)
        {
            OnPreviewPointerUp(new ReactivPointerArgs(e));
        }
    }

    protected override void OnPreviewTouchUp(TouchEventArgs e)
    {
        OnPreviewPointerUp(new ReactivPointerArgs(e));
    }

    // Safety-first method to catch any stylus / pen strokes that might not end to prevent whole app from losing functionality
    protected override void OnLostStylusCapture(StylusEventArgs e)
    {
        base.OnLostStylusCapture(e);

        if (ViewModel == null || currentPens == null || ScribbleCanvas == null)
            return;

        try
        {
            // Safely extract StylusDevice.Id (null-safe)
            int id = e?.StylusDevice?.Id ?? -1;

            // The lost pointer's stroke is cancelled rather than finished, and PensDown clears
            // once no pens remain.
            if (id != -1 && currentPens.Contains(id))
            {
                currentPens.Remove(id);

                // Use a non-finishing cancel/abort method to avoid throwing here
                ScribbleCanvas.CancelStroke(id);
            }

            if (currentPens.Count == 0)
            {
                PensDown = false;
            }

            // Release any manipulation block tied to pen state
            if (BypassManip && !AddingPage && !PensDown && !ScatterItemsTouched && !SmartInsertActive && !ThrowBgItemActive)
            {
                BypassManip = false;
            }
        }
        catch
        {
            /* swallow – must never crash on OS stylus transition */
        }
    }

    /// <summary>
    /// Shared pointer-up. It finishes a completed zoom hold, restores the cursor, ends strokes and
    /// throws, and on non-pen lifts either opens smart insert after a double tap or selects a page
    /// edge, then cancels any pending hold check.
    /// </summary>
    protected async void OnPreviewPointerUp(ReactivPointerArgs e)
    {
        if (ViewModel == null) return;

        if (e.PointerType == ReactivPointerArgs.EventType.Touch)
        {
            scribbleTouchIds.Remove(e.Id);
            touchCounter = scribbleTouchIds.Count;
        }
        var paginationVM = PaginationCanvas?.ViewModel;
        bool paginationIsBusy() => paginationVM != null && (paginationVM.IsAnyAdornerTouched || paginationVM.IsResizing);

        this.pointCount = 0;

        // A finished zoom hold hides its overlay and zooms to touchRect; the await keeps the steps
        // below until the zoom animation has run.
        if (IsZoomDone)
        {
            IsZoomDone = false;
            zoomText.Visibility = System.Windows.Visibility.Hidden;
            zoomCanvas.Visibility = System.Windows.Visibility.Hidden;
            await ZoomCanvasToBounds(touchRect);
        }

        if (!Tools.FauxPenMode && e.PointerType == ReactivPointerArgs.EventType.Pen)
        {
            var playerSettings = AppInfo.Instance.PlayerSettings;
            if (playerSettings != null && playerSettings.HideStylusCursor)
            {
                this.Cursor = System.Windows.Input.Cursors.None;
            }
            else
            {
                this.Cursor = AppInfo.Instance.DefaultCursor;
            }
        }

        touchHoldService?.HoldOnUp(this, e);

        // True when this touch is the one the hold service marked as a long hold; page selection
        // is skipped for it.
        bool isMouseAndLongHeld = e.PointerType == ReactivPointerArgs.EventType.Touch &&
            touchHoldService != null &&
            touchHoldService.WasHoldIndex == e.Id;

        bool throwItem = false;

        if (throwToCast != null
            && throwToCast.Active
            && throwToCast.TouchId == e.Id
            )
        {
            throwToCast.End();
            throwItem = true;
        }

        var windowPointUp = e.GetPosition(parentWindow);
        if (currentPens.Contains(e.Id))
        {
            currentPens.Remove(e.Id);
            ScribbleCanvas.FinishStroke(e);
            e.Handled = true;

            // Once the last pen lifts, panning is unblocked, stroke bounds refresh and content is
            // marked dirty, which also updates the pan limits.
            if (currentPens.Count == 0)
            {
                PensDown = false;
                ScribbleCanvas.UpdateStrokesBounds();
                canvasContentDirtied?.OnNext(System.Reactive.Unit.Default);
            }
        }
        else
        {
            // A double tap on empty canvas starts smart insert at the tap point, unless smart
            // insert is already active or pagination is busy.
            if (this.IsDoubleTap(e) && !Tools.SmartInsertActivated && !paginationIsBusy())
            {
                var itemPoint = parentWindow.TranslatePoint(point: windowPointUp, relativeTo: Scribble_ScatterView?.MainCanvas);
                if (!ReactivHitTestHelper.CheckCanvasChildHit<ScatterViewItem>(itemPoint, Scribble_ScatterView?.MainCanvas))
                {
                    SmartInsertCanvas.SetStart(itemPoint, null);
                    Tools.SmartInsertActivated = true;
                }
            }
            else if (!Tools.LassoSelected && !isMouseAndLongHeld)
            {
                CheckAndSelectPage(windowPointUp);
            }
        }

        // Every pointer up cancels a pending hold check, so a short tap never turns into a hold.
        touchHoldCancelationToken?.Cancel();

        if (throwItem)
        {
            await Task.Delay(900);
            if (throwToCast != null && throwToCast.Active && throwToCast.TouchId == -1)
            {
                var velocity = throwToCast.Velocity;
                if (Math.Abs(velocity.X) < 0.5 && Math.Abs(velocity.Y) < 0.5)
                {
                    throwToCast.Active = false;
                }
            }
        }
    }


    /// <summary>
    /// Ctrl+wheel zooms in steps of 0.075 around the mouse, clamped between fit-to-width and 3.
    /// Without Ctrl the event passes on so the ScrollViewer scrolls normally. Example: scale 1.0
    /// and wheel up gives 1.075.
    /// </summary>
    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control)
            return;

        if (ViewModel == null) return;

        // A Ctrl press had started faux drawing; wheel zoom ends it and clears the partial stroke.
        if (ScribbleCanvas.IsShiftOrCtrlKeyPressed)
        {
            EndFauxKeyboardMode(true);
        }

        var hitTestItem = ReactivHitTestHelper.GetCanvasChildHit<ScatterViewItem>(Mouse.GetPosition(Scribble_ScatterView), Scribble_ScatterView.MainCanvas);

        // Over a scatter item the wheel is left to the item.
        if (hitTestItem != null) return;

        var tBounds = Scale.TransformBounds(new Rect(0, 0, ScalingContainer.ActualWidth, ScalingContainer.ActualHeight));

        // Anchor in container coordinates before the scale change.
        lastPositionOnTarget = Mouse.GetPosition(ScalingContainer);

        var deltaZoom = 0.075;
        double cptZ = (Scale.ScaleX + (e.Delta > 0 ? deltaZoom : -deltaZoom));
        double widthRatio = ScrollViewer.ActualWidth / tBounds.Width;
        // Fit-to-width floor. Example: container 4000 wide at scale 1 in a 1000 viewport gives a
        // floor of 0.25.
        double minAutoZoomScale = Scale.ScaleX * widthRatio;


        if (cptZ > minAutoZoomScale)
        {
            Scale.ScaleX += e.Delta > 0 ? deltaZoom : -deltaZoom;
            Scale.ScaleY += e.Delta > 0 ? deltaZoom : -deltaZoom;
        }
        else
        {
            Scale.ScaleX = Scale.ScaleY = minAutoZoomScale;
        }

        if (Scale.ScaleX >= 3)
        {
            Scale.ScaleX = Scale.ScaleY = 3;
        }

        if (Scale.ScaleX <= minAutoZoomScale && minAutoZoomScale > 0)
        {
            Scale.ScaleX = Scale.ScaleY = minAutoZoomScale;
        }

        var zoomOriginRelativeToCanvas = Mouse.GetPosition(ScalingContainer);
        if (Scale.ScaleX != lastScale)
        {
            // Only the first scale change of a gesture fixes the zoom centre.
            if (startingZoomCenter == null)
            {
                startingZoomCenter = ScalingContainer.TranslatePoint(zoomOriginRelativeToCanvas, this);
            }

        }
        MessageBus.Current.SendMessage(new ScribbleContainerScaleChangedEvent(Scale.ScaleX, startingZoomCenter));


        ScalingContainer.UpdateLayout();

        // The mouse is read again after layout; the difference from the stored anchor tells how
        // far to scroll so the point under the cursor stays put.
        zoomOriginRelativeToCanvas = Mouse.GetPosition(ScalingContainer);
        ScrollViewerUpdateAroundCenterAfterScale(zoomOriginRelativeToCanvas);

        e.Handled = true;
    }

    /// <summary>
    /// Keyboard zoom
    /// </summary>
    private void ZoomIn()
    {
        // Zooms in one ZoomFactor step around the middle of the sheet.
        Zoom(ZoomFactor, new Point(0.5, 0.5));
    }

    /// <summary>
    /// Keyboard zoom
    /// </summary>
    private void ZoomOut()
    {
        // -0.055 equals the negative ZoomFactor, so zooming out mirrors ZoomIn around the middle.
        Zoom(-0.055, new Point(0.5, 0.5));
    }

    /// <summary>
    /// zoomCenter is a fraction of this control's size; (0.5, 0.5) is its middle. The anchor point
    /// is converted into container coordinates before and after the scale change so the scroll
    /// correction can keep it in place.
    /// </summary>
    private void Zoom(double factor, Point zoomCenter)
    {
        var tBounds = Scale.TransformBounds(new Rect(0, 0, ScalingContainer.ActualWidth, ScalingContainer.ActualHeight));

        var lastMouse = new Point(ActualWidth * zoomCenter.X, ActualHeight * zoomCenter.Y);
        var newMousePoint = this.TranslatePoint(lastMouse, ScalingContainer);
        lastPositionOnTarget = newMousePoint;

        Scale.CenterX = zoomCenter.X;
        Scale.CenterY = zoomCenter.Y;

        double widthRatio = ScrollViewer.ActualWidth / tBounds.Width;

        var maxAutoZoomScale = 3;
        var minAutoZoomScale = Scale.ScaleX * widthRatio;

        // Clamped between fit-to-width and 3. Example: 2.97 + 0.055 = 3.025 becomes 3.
        var tempScale = Math.Max(Math.Min(Scale.ScaleX + factor, maxAutoZoomScale), minAutoZoomScale);

        Scale.ScaleX = Scale.ScaleY = tempScale;

        if (Scale.ScaleX != lastScale)
        {
            if (startingZoomCenter == null)
            {
                startingZoomCenter = ScalingContainer.TranslatePoint(newMousePoint, this);

            }
        }

        MessageBus.Current.SendMessage(new ScribbleContainerScaleChangedEvent(Scale.ScaleX, startingZoomCenter));
        ScalingContainer.UpdateLayout();

        var zoomTestCenter = new Point(ActualWidth * zoomCenter.X, ActualHeight * zoomCenter.Y);
        var zoomOriginRelativeToCanvas = this.TranslatePoint(zoomTestCenter, ScalingContainer);

        ScrollViewerUpdateAroundCenterAfterScale(zoomOriginRelativeToCanvas);
    }

    #endregion Protected Methods

    #region IDisposable

    /// <summary>
    /// Detaches the window handlers, disposes the child canvases and bindings, stops and drops the
    /// timers, detaches the scatter view's items, and disposes both subscription groups. A
    /// finalizer call (disposing false) only marks the sheet disposed.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                if (parentWindow != null)
                {
                    parentWindow.PreviewKeyDown -= Window_PreviewKeyDown;
                    parentWindow.PreviewKeyUp -= Window_PreviewKeyUp;
                    parentWindow.PreviewTouchDown -= ParentWindow_TouchDown;
                    parentWindow.PreviewTouchUp -= ParentWindow_TouchUp;
                    parentWindow.LostKeyboardFocus -= OnLostFocus;
                    parentWindow = null;
                }

                PaginationCanvas?.Dispose();

                // The cast thumbnail is removed from the container before the reference is
                // dropped.
                if (ScalingContainer != null && ScalingContainer.Children.Contains(pageThumb))
                {
                    ScalingContainer.Children.Remove(pageThumb);
                }
                pageThumb = null;

                strokesBinding?.Dispose();
                this.ScribbleCanvas?.Dispose();

                if (autoSaveTimer != null)
                {
                    autoSaveTimer?.Stop();
                    autoSaveTimer.Tick -= AutoSaveTimer_Tick;
                    autoSaveTimer = null;
                }

                if (activityTimer != null)
                {
                    activityTimer.Stop();
                    activityTimer.Tick -= ActivityTimerElapsed;
                    activityTimer = null;
                }


                if (Scribble_ScatterView != null)
                {
                    Scribble_ScatterView.ItemsSource = null;
                    Scribble_ScatterView = null;
                }

                if (touchHoldCancelationToken != null)
                {
                    touchHoldCancelationToken.Dispose();
                }
                touchHoldService = null;

                disposables?.Dispose();
                lifetimeDisposables?.Dispose();

                // Reset so a later Loaded would subscribe again.
                initComplete = false;
            }

            disposedValue = true;
        }
    }

    ~ScribbleSheet()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: false);
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    #endregion IDisposable

    private void ScrollViewer_PreviewKeyDown(object sender, KeyEventArgs e)
    {
    }

    /// <summary>
    /// A left click that starts inside a scatter item is marked handled here, so it goes no further
    /// up the tree.
    /// </summary>
    private void Scribble_ScatterView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is System.Windows.DependencyObject child)
        {
            var vivi = Util.FindParent<Controls.ScatterViewItem>(child);
            if (vivi != null)
            {
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Arrow and page keys pressed inside a scatter item are marked handled, so the key goes no
    /// further up the tree.
    /// </summary>
    private void ScalingContainer_KeyDown(object sender, KeyEventArgs e)
    {
        if ((e.Key == Key.Left) || (e.Key == Key.Right) || (e.Key == Key.Up) || (e.Key == Key.Down) || (e.Key == Key.Prior) || (e.Key == Key.Next))
        {
            if (e.OriginalSource is System.Windows.UIElement uie)
            {
                var vivi = Util.FindParent<Controls.ScatterViewItem>(uie);
                if (vivi != null)
                {
                    e.Handled = true;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Leaving the workspace saves the view, then clears the init flag and every init subscription
    /// (this one included), so returning resubscribes on the next Loaded.
    /// </summary>
    private async void OnInWorkspaceChanged(bool inWorkspace)
    {
        if (!inWorkspace)
        {
            await ProcessSaveCanvasPosition();
            initComplete = false;
            disposables?.Clear();
        }
    }

    async private void OnSaveCanvasState(bool x)
    {
        await ProcessSaveCanvasPosition();
    }

    /// <summary>
    /// Holding Shift switches to faux pen in Annotate mode; releasing it returns to the last
    /// drawing tool. Nothing happens once the scatter view reference is gone after Dispose.
    /// </summary>
    private void OnShiftKeyHeldChanged(bool shftKeyDown)
    {
        if (Scribble_ScatterView != null)
        {
            if (shftKeyDown)
            {
                Tools.FauxPenMode = shftKeyDown;
                Tools.CurrentSelectedMode = ToolsViewModel.InputMode.Annotate;
            }
            else
            {
                Tools.FauxPenMode = shftKeyDown;
                Tools.CurrentSelectedMode = Tools.LastSelectedDrawingTool;
            }
        }
    }

    /// <summary>
    /// Holding Ctrl turns on faux pen but keeps the current tool, except that Annotate is swapped
    /// for the last drawing tool; release does the same swap.
    /// </summary>
    private void OnCtrlKeyHeldChanged(bool ctrlKeyDown)
    {
        if (Scribble_ScatterView != null)
        {
            if (ctrlKeyDown)
            {
                Tools.FauxPenMode = ctrlKeyDown;
                if (Tools.CurrentSelectedMode == ToolsViewModel.InputMode.Annotate)
                {
                    Tools.CurrentSelectedMode = Tools.LastSelectedDrawingTool;
                }
            }
            else
            {
                Tools.FauxPenMode = ctrlKeyDown;
                if (Tools.CurrentSelectedMode == ToolsViewModel.InputMode.Annotate)
                {
                    Tools.CurrentSelectedMode = Tools.LastSelectedDrawingTool;
                }
            }
        }
    }

    /// <summary>
    /// The autosave interval setting is read as seconds.
    /// </summary>
    private void OnAutoSaveIntervalChanged(double interval)
    {
        if (autoSaveTimer != null)
        {
            autoSaveTimer.Interval = TimeSpan.FromSeconds(interval);
        }
    }

    /// <summary>
    /// Throw-to-cast blocks panning while active. When it ends, the thumbnail is removed from the
    /// container; when it starts, an ongoing pinch is stopped.
    /// </summary>
    private void OnThrowToCastActiveChanged(bool x)
    {
        ThrowBgItemActive = x;
        if (x == false)
        {
            var thumb = ScalingContainer.FindChild<PageThumb>();
            ScalingContainer.Children.Remove(thumb);
        }
        else
        {
            manipState = ManipState.Idle;
        }
    }

    /// <summary>
    /// Fits content, adds padding of 50 and 200 screen pixels and fits again so the padding is
    /// included, then closes the zoom display 2 seconds after notifying the view model.
    /// </summary>
    async private void OnZoomOutToExtent(Unit x)
    {
        SetCanvasSizeBasedOnBounds();
        ZoomCanvasToExtents();
        SetCanvasSize(false, 50, 200);
        ZoomCanvasToExtents();
        ViewModel.FiredZoomedToExtent();
        await Task.Delay(2000);
        Tools.FadeAndCloseZoom(3);

        if (currenCastedPage != null)
        {
            RefreshCastedPageVisual(this.ActualHeight);
        }
    }

    private void OnZoomIn(Unit x)
    {
        ZoomIn();
    }

    private void OnZoomOut(Unit x)
    {
        ZoomOut();
    }

    /// <summary>
    /// A changed item count means new bounds, so the scatter bounds refresh and content is marked
    /// dirty.
    /// </summary>
    private void OnItemsCountChanged(int x)
    {
        Scribble_ScatterView?.UpdateBounds();
        canvasContentDirtied?.OnNext(System.Reactive.Unit.Default);
    }

    /// <summary>
    /// Mirrors smart insert into the blocking flag; when it closes, all bounds refresh because
    /// inserted content may have changed them.
    /// </summary>
    private void OnSmartInsertActivatedChanged(bool active)
    {
        SmartInsertActive = active;
        if (active == false)
        {
            UpdateAllBoundsObjects();
            canvasContentDirtied.OnNext(Unit.Default);
        }
    }

    /// <summary>
    /// Mirrors page adding into the blocking flag; when adding ends, page bounds refresh and
    /// content is marked dirty.
    /// </summary>
    private void OnAddingPaginationPageChanged(bool paginating)
    {
        AddingPage = paginating;
        if (paginating == false)
        {
            PaginationCanvas?.UpdateBounds();
            canvasContentDirtied?.OnNext(Unit.Default);
        }
    }

    /// <summary>
    /// In pagination mode pages are raised to ZIndex 99 and fully opaque; otherwise they drop
    /// behind at -1.
    /// </summary>
    private void OnPaginationSelectedChanged(bool paginationModeSelected)
    {
        if (PaginationCanvas != null)
        {
            if (paginationModeSelected)
            {
                Panel.SetZIndex(PaginationCanvas, 99);
                PaginationCanvas.Opacity = 1;
            }
            else
            {
                Panel.SetZIndex(PaginationCanvas, -1);
            }
        }
    }

    /// <summary>
    /// Only in pagination mode: pages go behind while the pages preview is open and return on top
    /// when it closes.
    /// </summary>
    private void OnPaginationPagesPreviewSelectedChanged(bool paginationPagesPreviewSelected)
    {
        if (!Tools.PaginationSelected)
        {
            return;
        }

        if (paginationPagesPreviewSelected == false)
        {
            Panel.SetZIndex(PaginationCanvas, 99);
        }
        else
        {
            Panel.SetZIndex(PaginationCanvas, -1);
        }
    }

    /// <summary>
    /// Stop runs before Start, so a message with both flags restarts the countdown from a full
    /// interval.
    /// </summary>
    private void OnAutoSaveRequested(AutoSaveData x)
    {
        if (x.StopTimer) // Data was changed - stop the autosave timer
        {
            autoSaveTimer.Stop();
        }

        if (x.StartTimer) // Data was saved - start the autosave timer
        {
            autoSaveTimer.Start();
        }
    }

    /// <summary>
    /// CombineLatest emits once all three counts have a value and then on any change, so each
    /// content count change restarts the autosave countdown.
    /// </summary>
    private void OnContentCountsChanged(IList<int> x)
    {
        scribbleAutosaveObservable.OnNext(new AutoSaveData(true, true));
    }

    /// <summary>
    /// The item is added once even if it reports several touches, and panning stays blocked while
    /// any are listed.
    /// </summary>
    private void OnScatterItemSingleTouch(ScatterItemSingleTouchEvent ev)
    {
        if (!ScatterItemsTouchedList.Contains(ev.scatterViewItem))
        {
            ScatterItemsTouchedList.Add(ev.scatterViewItem);
        }
        ScatterItemsTouched = true;
    }

    private void OnScatterItemPinned(ScatterItemPinnedEvent ev)
    {
        ScatterItemsTouched = true;
    }

    /// <summary>
    /// When the last touched item is released, panning is unblocked, the sheet grows if the item
    /// moved outside it (never shrinks), and content is marked dirty.
    /// </summary>
    private void OnScatterItemNoTouches(ScatterItemNoTouchesEvent ev)
    {
        ScatterItemsTouchedList.Remove(ev.scatterViewItem);
        // if we are not longer tracking any objects, return bypasscapture back to normal
        if (ScatterItemsTouchedList.Count <= 0)
        {
            ScatterItemsTouched = false;
            SetCanvasSizeBasedOnBounds(false);
            Scribble_ScatterView.UpdateBounds();
            canvasContentDirtied.OnNext(Unit.Default);
        }
    }

    private void OnCanvasBoundsUpdateRequested(RequestScribbleCanvasBoundsUpdateEvent x)
    {
        SetCanvasSizeBasedOnBounds(false);
    }

    /// <summary>
    /// Updates the zoom display, keeps grid lines about one screen pixel thick by dividing by the
    /// scale, and resizes grid cells to the nearest power-of-two scale. Example: scale 0.7 is
    /// nearest to 0.5, so cells are 100 units, drawn 70 pixels wide. Ties go to the smaller entry,
    /// so 0.75 also picks 0.5.
    /// </summary>
    private void OnContainerScaleChanged(ScribbleContainerScaleChangedEvent s)
    {
        if (ViewModel == null) return;

        Tools.SetZoomDisplay(s.Scale);

        double thickness = 1.0 / s.Scale;
        GridLines.Thickness = Math.Max(thickness, 0.001);

        //This takes the current scale and picks the nearest value in the scale table.
        var foundScale = scaleTable.Aggregate((x, y) => Math.Abs(x - s.Scale) < Math.Abs(y - s.Scale) ? x : y);
        var foundScaleIndex = scaleLookup.IndexOf(foundScale);

        var baseGridSize = BASE_GRID_SIZE * (1 / foundScale);

        var db = BgGrid_DrawingBrush;
        var gr = BgGrid_Rect;
        var re = new Rect(0, 0, baseGridSize, baseGridSize);
        db.Viewport = gr.Rect = re;

        // lastScale is updated here only, after the scale event arrives on the main thread; the
        // zoom handlers use it to detect further changes.
        lastScale = scale.ScaleX;
        ViewModel.RenderSize = ScrollViewer.RenderSize;
        ViewModel.SheetOffset = new Point(ScrollViewer.HorizontalOffset, ScrollViewer.VerticalOffset);
    }

    /// <summary>
    /// Only the item with the highest ZIndex is focused; every other item gets IsFocused false.
    /// </summary>
    private void OnAllScatterItemsLoaded(AllScatterItemsLoadedEvent x)
    {
        var items = ViewModel.Items.OrderByDescending(d => d.ZIndex);
        // Only the top most item gets the focus.
        var first = true;
        foreach (var item in items)
        {
            if (first)
            {
                item.IsFocused = true;
                first = false;
            }
            else
            {
                item.IsFocused = false;
            }
        }
    }

    /// <summary>
    /// Recomputes the pan limit from current content plus the viewport.
    /// </summary>
    private void OnCanvasContentDirtied(Unit x)
    {
        currentContentBounds = GetTotalBounds(0, 0);
    }

    /// <summary>
    /// Ending a two-finger zoom stops the hold timer and fades the mask from its current offset
    /// back to 0; starting one runs the reveal storyboard.
    /// </summary>
    private void OnTwoFingerZoomChanged(bool x)
    {
        if (x == false)
        {
            activityTimer.Stop();
            var start = adornerGradientStop1.Offset;

            (adornerStopAnimationStoryboard.Children.ElementAt<Timeline>(0) as DoubleAnimation).From = start;
            (adornerStopAnimationStoryboard.Children.ElementAt<Timeline>(1) as DoubleAnimation).From = start;

            adornerStopAnimationStoryboard.Begin(ScribbleCanvas);
        }
        else
        {
            adornerStartAnimationStoryboard.Begin(ScribbleCanvas);
            UIAnimationHelper.DependencyPropertyAnimator(zoomBorder, GradientStop.OffsetProperty, 0, 1, (int)UNPINTIME);
        }
    }

    private void OnDarkThemeChanged(bool isDark)
    {
        SetDefaultStrokeColor(isDark);
    }

    private void OnLassoStateChanged((bool lassoSelected, bool smartInsertActivated) lasso)
    {
        if (lasso.lassoSelected || lasso.smartInsertActivated)
        {
            Cursor = AppInfo.Instance.LassoCursor;
        }
        else
        {
            Cursor = AppInfo.Instance.DefaultCursor;
        }
    }

    /// <summary>
    /// Later checks overwrite earlier ones, so with several tools true the last match wins. Outside
    /// faux pen mode, or with no tool selected, the cursor reverts to default.
    /// </summary>
    private void OnPenToolStateChanged((bool fauxPen, bool penSelected, bool highlightSelected, bool eraserSelected, bool laserPointerSelected) x)
    {
        if (x.fauxPen && x.penSelected)
        {
            Cursor = AppInfo.Instance.PenCursor;
        }
        if (x.fauxPen && x.highlightSelected)
        {
            Cursor = AppInfo.Instance.MarkerCursor;
        }
        if (x.fauxPen && x.eraserSelected)
        {
            Cursor = AppInfo.Instance.EraserCursor;
        }
        if (x.fauxPen && x.laserPointerSelected)
        {
            Cursor = AppInfo.Instance.LaserPointerCursor;
        }

        if (!x.fauxPen || (x.penSelected == false && x.highlightSelected == false && x.eraserSelected == false && x.laserPointerSelected == false))
        {
            Cursor = AppInfo.Instance.DefaultCursor;
        }
    }

    /// <summary>
    /// Shows the busy indicator, hides the sheet for a later fade-in, resets input state and hooks
    /// window handlers on every load. The first load after init also makes all subscriptions, waits
    /// for data, and restores the saved view or zooms to extents.
    /// </summary>
    private async void ScribbleSheet_Loaded(object sender, RoutedEventArgs e)
    {
        var shellContentVM = Locator.Current.GetService<IShellContentViewModel>();
        shellContentVM.QueueIsBusy(this, null, 0.5);
        Opacity = 0;
        ResetAllStates();
        scribbleTouchIds.Clear();
        touchCounter = 0;
        ScrollViewer.Focus();

        if (parentWindow == null)
        {
            // The window is resolved once and reused; handlers are attached on every Loaded
            // because Unloaded detaches them.
            parentWindow = Window.GetWindow(this);
        }
        parentWindow.PreviewKeyDown += Window_PreviewKeyDown;
        parentWindow.PreviewKeyUp += Window_PreviewKeyUp;
        parentWindow.PreviewTouchDown += ParentWindow_TouchDown;
        parentWindow.PreviewTouchUp += ParentWindow_TouchUp;
        parentWindow.LostKeyboardFocus += OnLostFocus;

        if (!initComplete)
        {
            initComplete = true;

            shellContentVM.WhenAnyValue(x => x.InWorkspace).Subscribe(OnInWorkspaceChanged).DisposeWith(disposables);

            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            // Two-way: strokes drawn on the ink canvas flow back into ViewModel.Strokes, and a
            // replaced view-model collection shows up on the canvas.
            strokesBinding = this.Bind(ViewModel, scribble => scribble.Strokes, sheet => sheet.ScribbleCanvas.ScribbleInkCanvas.Strokes).DisposeWith(disposables);

            this.WhenAnyValue(x => x.ViewModel.Items).BindTo(Scribble_ScatterView, x => x.ItemsSource)
                .DisposeWith(disposables);

            shellContentVM.ScribbleViewModel.SaveCanvasState.Subscribe(OnSaveCanvasState).DisposeWith(disposables);

            ViewModel.WhenAnyValue(z => z.ShftKeyHeld).Subscribe(OnShiftKeyHeldChanged).DisposeWith(disposables);
            ViewModel.WhenAnyValue(z => z.CtrlKeyHeld).Subscribe(OnCtrlKeyHeldChanged).DisposeWith(disposables);

            playerSettings.WhenAnyValue(x => x.AutoSaveInterval).Subscribe(OnAutoSaveIntervalChanged).DisposeWith(disposables);

            lastScrollableSize = new Size(ScrollViewer.ScrollableWidth, ScrollViewer.ScrollableHeight);

            hasBeenTouched = false;

            ScribbleCanvas.Init(this);
            throwToCast.WhenAnyValue(x => x.Active).Subscribe(OnThrowToCastActiveChanged).DisposeWith(disposables);

            Tools.ZoomOutToExtent.Subscribe(OnZoomOutToExtent).DisposeWith(disposables);
            Tools.ZoomInCommand.Subscribe(OnZoomIn).DisposeWith(disposables);
            Tools.ZoomOutCommand.Subscribe(OnZoomOut).DisposeWith(disposables);
            // Each added item increments the presentation statistics counter when statistics
            // exist.
            ViewModel?.Items?.ItemsAdded?.Subscribe(x =>
            {
                if (AppInfo.Instance.PresentationStats != null)
                {
                    AppInfo.Instance.PresentationStats.NoScribbleFIles++;
                }

                var q = AppInfo.Instance.CurrentPresentation;
            }).DisposeWith(disposables);

            ViewModel?.Items?.CountChanged.Subscribe(OnItemsCountChanged).DisposeWith(disposables);

            Tools.WhenAnyValue(p => p.SmartInsertActivated).Subscribe(OnSmartInsertActivatedChanged).DisposeWith(disposables);
            Tools.WhenAnyValue(x => x.AddingPaginationPageEnabled).Subscribe(OnAddingPaginationPageChanged).DisposeWith(disposables);
            Tools.WhenAnyValue(x => x.PaginationSelected).Subscribe(OnPaginationSelectedChanged).DisposeWith(disposables);
            Tools.WhenAnyValue(x => x.PaginationPagesPreviewSelected).Subscribe(OnPaginationPagesPreviewSelectedChanged).DisposeWith(disposables);

            scribbleAutosaveObservable.Subscribe(OnAutoSaveRequested).DisposeWith(disposables);

            Observable.CombineLatest(
                Tools.WhenAnyValue(x => x.ToolsPaginationViewModel.Pages.Count),
                ViewModel.WhenAnyValue(x => x.Strokes.Count),
                ViewModel.WhenAnyValue(x => x.Items.Count)
                ).Subscribe(OnContentCountsChanged).DisposeWith(disposables);

            // MessageBus events are moved to the main thread before handling, because the handlers
            // touch UI elements.
            MessageBus.Current.Listen<ScatterItemSingleTouchEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnScatterItemSingleTouch)
                .DisposeWith(disposables);

            MessageBus.Current.Listen<ScatterItemPinnedEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnScatterItemPinned)
                .DisposeWith(disposables);

            MessageBus.Current.Listen<ScatterItemNoTouchesEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnScatterItemNoTouches).
                DisposeWith(disposables);

            MessageBus.Current.Listen<RequestScribbleCanvasBoundsUpdateEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnCanvasBoundsUpdateRequested).
                DisposeWith(disposables);

            MessageBus.Current.Listen<ScribbleContainerScaleChangedEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnContainerScaleChanged)
                .DisposeWith(disposables);

            MessageBus.Current.Listen<AllScatterItemsLoadedEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnAllScatterItemsLoaded)
                .DisposeWith(disposables);

            CanvasContentDirtied.Subscribe(OnCanvasContentDirtied).DisposeWith(disposables);

            // Skip(1) ignores the collection present at subscribe time; every later replacement is
            // recoloured for the current theme.
            ViewModel.WhenAnyValue(x => x.Strokes).Skip(1).Subscribe(x =>
                                    {
                                        SetDefaultStrokeColor(playerSettings.IsDarkTheme);
                                    }).DisposeWith(disposables);

            ViewModel.WhenAnyValue(x => x.TwoFingerZoom).Subscribe(OnTwoFingerZoomChanged).DisposeWith(disposables);
            playerSettings.WhenAnyValue(x => x.IsDarkTheme).Subscribe(OnDarkThemeChanged).DisposeWith(disposables);

            // An initial emission computes currentContentBounds before any content change happens.
            canvasContentDirtied?.OnNext(System.Reactive.Unit.Default);

            Tools.WhenAnyValue(x => x.LassoSelected, y => y.SmartInsertActivated)
                 .Subscribe(OnLassoStateChanged).DisposeWith(disposables);

            Tools.WhenAnyValue(x => x.FauxPenMode,
                                   y => y.PenSelected,
                                   z => z.HighlighterSelected,
                                   a => a.EraserSelected,
                                   b => b.LaserPointerSelected)
                                 .Subscribe(OnPenToolStateChanged).DisposeWith(disposables);

            try
            {
                // Waits until the view model stops loading, up to 10.6 seconds; a timeout is
                // logged and the view is left as it is.
                await ViewModel
                    .WhenAnyValue(x => x.ScribbleViewModel.IsLoadingData)
                    .Where(x => x == false)
                    .Timeout(TimeSpan.FromMilliseconds(10600))
                    .FirstAsync();

                // True when the sheet holds no items, strokes or pages; an empty sheet zooms to
                // extents instead of restoring a saved view.
                var presentationLoaded = ViewModel.Items.Count == 0 && ViewModel.Strokes.Count == 0 && ViewModel.PaginationViewModel.Pages.Count == 0;
                UpdateLayout();

                // A saved scale above zero means a view was saved before, so it is restored.
                if (ViewModel.ScribbleViewModel.ScribbleDataModel.Scale > 0 && !presentationLoaded)
                {
                    await ProcessLoadCanvasPosition();
                }
                else
                {
                    await Tools.ZoomOutToExtent.Execute();
                }
            }
            catch (TimeoutException)
            {
                LogHost.Default.Error("Timeout waiting to load ScribbleSheet", nameof(ScribbleSheet_Loaded));
            }
        }

        // The busy indicator stays up for a further second before it is removed.
        await Task.Delay(1000);
        shellContentVM.DeQueueIsBusy(this);
    }
}
