using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Splat;
using Fennedor.Controls;
using Fennedor.Events;
using Fennedor.Helpers;
using Fennedor.Input;
using Fennedor.Reactiv.Controls.Helpers;
using Fennedor.Reactiv.Controls.UserControls;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Infrastructure;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Views;

namespace Fennedor.Reactiv.Controls
{
    /// <summary>
    /// Represents an item which can be manipulated - moved, resized, and reoriented (as though it were resting on a horizontal surface).
    /// 
    /// Encapsulates the notion of being 'part' of a page configuration, including being able to return to its configurated position
    /// after temporarily being moved or resized or rotated (is configurationcentric)
    /// </summary>
    [TemplatePart(Name = "partAdornerLayer", Type = typeof(UIElement))]
    [TemplatePart(Name = "PART_OuterRectangle", Type = typeof(UIElement))]
    [StyleTypedProperty(Property = "ItemContainerStyle", StyleTargetType = typeof(ScatterViewItem))]
    public partial class ScatterViewItem : ContentControl
    {
        // MOUSE CUSTOMIZATION: CONTROLS
        private const double DOUBLE_TAP_APPETURE = 90; // Radial distance of acceptable tap for double tap
        private const double DOUBLE_TAP_DELAY = 300; // Double tap duration (in ms)
        private const double INACTIVTY_OVER_ELAPSED = 10000;
        /// <summary>
        /// 1500 ms of no action before the zoombar closes. INACTIVTY_OVER_ELAPSED is the longer
        /// 10000 ms limit.
        /// </summary>
        private const double INACTIVTY_ELAPSED = 1500; // When to close the zoombar after last action (in ms)
        private const double SCALE_FACTOR = 1.5; // How much to scale item by on Zoom In
        /// <summary>
        /// Exact inverse of SCALE_FACTOR (1 / 1.5 ≈ 0.667), so one zoom in followed by one zoom out
        /// restores the original scale.
        /// </summary>
        private const double ZOOMOUT_SCALE_FACTOR = 1 / SCALE_FACTOR; // How much to scale item by on Zoom Out
        private const double SCROLLWHEEL_SCALE_FACTOR = 1.075; // How much to scale item by for each mouse wheel "click"
        /// <summary>
        /// Inverse of the wheel step (1 / 1.075 ≈ 0.930), so equal numbers of wheel clicks in each
        /// direction cancel out. For example, three clicks in give 1.075³ ≈ 1.242.
        /// </summary>
        private const double SCROLLWHEEL_ZOOMOUT_SCALE_FACTOR = 1 / SCROLLWHEEL_SCALE_FACTOR; // How much to scale item by for each mouse wheel "click"
        /// <summary>
        /// Upper limit of zoom scale. With SCALE_FACTOR 1.5, about six zoom-in steps from 1.0 reach
        /// it (1.5⁶ ≈ 11.4).
        /// </summary>
        private const double ZOOMIN_MAX_Scale_Value = 10.0;
        private int timeOutCounter = 0; // How much time has elapsed since we last performed an action on the resize zoombar
        private const double CONTENT_SNAP_ANGLE = 90.0;
        private const double CONTENT_ACTION_MARGIN = 40.0;
        private const double CONTENT_SNAP_ANGLE_THRESHOLD = 45.0;
        private const double SWIPE_SPEED = 20;
        private const double AUTOSCROLL_EDGE_THRESHOLD = 0.05;

        private const int ITEM_REMOVE_THRESHOLD = 50;
        private const int SNAP_ROTATION_TOGGLE_DELAY = 1000;
        private const int SNAP_ROTATION_TOGGLE_ANGLE_THRESHOLD = 3;
        private const int SNAP_ROTATION_TOGGLE_TRANS_THRESHOLD = 10;
        private const bool IS_MOUSECONTROL_ENABLED = true;

        /// <summary>
        /// Lower and upper bounds, as fractions of item height, used for radius calculations. For
        /// example, at 600 px high they give about 98.6 px and 180 px.
        /// </summary>
        private const double LOWER_RADIUS_HEIGHT_SCALE_FACTOR = 0.164257556;
        private const double UPPER_RADIUS_HEIGHT_SCALE_FACTOR = 0.3;
        public int MIN_PIXEL_THRESHOLD = 50;
        private double MIN_MOUSE_SCALE_FACTOR = 0.8;
        private AdornerScalerState AdornerScalerState = AdornerScalerState.Idle;

        private double initialScreenPercentSize = 0.4;
        private ResizeButtonDownState resizeBtnDownState = ResizeButtonDownState.none;
        private PlayerSettings settings = null; // holds current settings parameters (eventually read from global prefs file)
        private Window window = null; // pointer to parent window
        /// <summary>
        /// For devices supporting extended information about touches, this tracks the previous position of the last active
        /// touch point supplied in an event so that we can make incremental manipulation adjustments to handle pinning.
        /// </summary>
        private Point? lastPointerPosInWindow = null;

        #region "Discard ink (inner close-button long-hold)"
        private bool discardInkCloseButtonArmed;
        private int discardInkCloseButtonDownTick;
        #endregion

        /// <summary>
        /// Disposed together when the item is disposed; anything added here lives until then.
        /// </summary>
        private CompositeDisposable disposables = new();

        private Storyboard adornerStartAnimationStoryboard = new();
        private Storyboard adornerStopAnimationStoryboard = new();

        private double UNPINTIME = 400; // How long before we unpin when the item is dragged near the Unpin Border. 
        private TimeSpan RIGHTCLICKTOOLBARDELAY = TimeSpan.FromMilliseconds(450);
        private int PanningThreshold = 20;

        public ScatterView scatterView;

        private MediaItemViewModel mivm;
        private LibraryViewModel lvm;
        private Viewbox overlays;
        private Border unpinBorder;
        private Slider zoomSlider;
        private Border bottomRightAdorner;
        private Border topLeftAdorner;
        private Border bottomLeftAdorner;
        private Border topRightAdorner;
        private Border centerLeftAdorner;
        private Border centerRightAdorner;
        private Border centerBottomAdorner;
        private Viewbox bottomRightViewbox;
        private Viewbox topLeftViewbox;
        private Viewbox bottomLeftViewbox;
        private Viewbox topRightViewbox;
        private Viewbox centerLeftViewbox;
        private Viewbox centerRightViewbox;
        private Viewbox centerBottomViewbox;
        private Rectangle _FocusBar;
        private int[] pointTimeArray = new int[2];
        private int pointIndex = 0;

        private Point[] pointArray = new Point[3];

        private Point[] toolbarArray = new Point[2];

        private Grid zoomGrid;
        private Grid rotationIcon;

        private int rotationCursorIndex;

        private Point currentScaleOrigin = new Point(0, 0);
        private Vector currentDeltaScale = new Vector(0, 0);

        private ScreenCast sView;
        private ScreenCast sTopView;
        private ScreenCast sTopLeftView;
        private ScreenCast sTopRightView;
        private ScreenCast sRightView;
        private DispatcherTimer unpinTimer;
        private Subject<MatrixTransform> contentTransformChanged;

        private MatrixTransform startTransform;
        private Matrix preFullScreenMatrix;
        private Matrix initialMatrix;
        private bool isSnapRotateDisabledBeforeFullScreen;
        private bool snapAdjustAfterFullScreen;
        private Size sizeBeforeFullScreen;

        private double positionX;
        private double positionY;
        private double currentRotation;

        private int startTouchTime = 0;
        private int numTouches = 0;
        private bool manipThresholdExceeded;

        private int maxtouchcount = 0;
        private int numSwipes = 0;
        private int pinTime;
        private int fullScreenCount = 0;
        private string lastScreenCastContract = null;
        private bool isLoaded = false;
        private bool sentToFS = false;
        private bool bounceOffEdge;
        private bool isAutoPanning;
        private bool pastRight, pastBottom, pastLeft, pastTop;
        private bool tooBig;
        private bool penIsDownStage = false;
        private bool disableSnapRotation = false;
        private bool isPenDown = false;

        private Ellipse centerEllipse = new();
        private Ellipse posEllipse = new();
        private Brush midBrush = new SolidColorBrush();
        private SolidColorBrush redBrush = new SolidColorBrush();
        private bool firstInstance = true;

        // Controlling Mouse manipulations
        private const double MOUSEINACTIVTYELAPSED = 3000; // time until mouse manip becomes inactive

        private DispatcherTimer mouseInactivityTimer; // timer to track mouse-activity
        private MouseState mState; // what is mouse currently doing (resizing? zooming? nothing?)
        private Matrix scaleMatrix = Matrix.Identity; // to hold temporary result of scale
        private double minMouseControlScale = 1;
        private Point previousMMPos;
        private Point _itemCenter;
        private Point itemCenter;
        private bool rotateScaleDisabled = false;
        private double RightMouseDownRotation;
        private double scaleX = 1;
        private double scaleY = 1;
        private double innerscale = 1;
        private double originalScale;
        private double startDist = 0;
        private int mousControlManipCounter = 0;
        /// <summary>
        /// Separate from disposables so subscriptions made on Loaded can be released on Unloaded
        /// without ending item-lifetime ones.
        /// </summary>
        private CompositeDisposable loadedDisposables = new();

        // Focus toolbar actions
        private CompositeDisposable focusDisposables = new();

        /// <summary>
        /// Render-at-scale 1 cache, so cached content is rasterized at its layout size, not the
        /// zoomed size.
        /// </summary>
        private BitmapCache bmpCache = new(1);

        private double startCountdown = 500; // ms to be in momentary hold from start gesture to start manipulation.
        /// <summary>
        /// -1 means no manipulation start time has been recorded yet.
        /// </summary>
        private int startManipTime = -1;

        private bool isBeingCast = false;
        private double rotation;
        private double castedItemFullScreenReturnValue;
        private int lastTimeTouched;
        private bool isUpdatingZoomProps;
        private double lastBoundsMagnitude;
        private Subject<ReactivPointerArgs> updateTouchUp = new();
        private bool lastInputWasTouch = false;
        private bool rotationIconMouseDown;
        private IDisposable waitDisp;
        private bool bypassManipulationScaling;
        private bool bypassManipulationsRotation;
        private IDisposable inactivityDisposable;
        private Guid guid;

        static ScatterViewItem()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ScatterViewItem), new FrameworkPropertyMetadata(typeof(ScatterViewItem)));
        }

        public ScatterViewItem(ScatterView parent)
        {
            // The left cast target is always looked up, but the top, right and corner targets stay
            // null unless multi-monitor is on (and wall SKU for the corners), so code using them
            // must check for null. The "as" cast also yields null if the registered service is not
            // a ScreenCast.
            sView = Locator.Current.GetService<IScreenCast>("CastLeft") as ScreenCast;

            if (AppInfo.Instance.UseMultiMon)
            {
                sTopView = Locator.Current.GetService<IScreenCast>("CastTop") as ScreenCast;
                sRightView = Locator.Current.GetService<IScreenCast>("CastRight") as ScreenCast;
                if (AppInfo.Instance.IsWallSku)
                {
                    sTopLeftView = Locator.Current.GetService<IScreenCast>("CastTopLeft") as ScreenCast;
                    sTopRightView = Locator.Current.GetService<IScreenCast>("CastTopRight") as ScreenCast;
                }
            }

            // Falls back to the visual ancestor only when the caller passes null. Whatever results
            // is stored as scatterView even if it is still null.
            parent ??= this.GetVisualAncestor<ScatterView>();
            scatterView = parent;
            // Created here rather than at the field because the field is readonly and assigned
            // once per instance.
            contentTransformChanged = new();
            numTouches = 0;
            IsZoomable = true;
            numSwipes = 0;
        }

        /// <summary>
        /// The workspace subscription is made here so it exists as soon as the item is initialized,
        /// independent of Loaded/Unloaded, which can fire repeatedly.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            this.Unloaded += OnUnloaded;
            this.Loaded += ScatterViewItem_Loaded;
            IDisposable disp = null;
            // The subscription disposes itself before calling Dispose, so one
            // LeavingWorkspaceEvent tears the item down once and later events are not handled.
            // disp is assigned only after Subscribe returns; the null check covers a notification
            // arriving before that.
            disp = ReactiveUI.MessageBus.Current.Listen<LeavingWorkspaceEvent>()
                .ObserveOn(RxApp.MainThreadScheduler).Subscribe((x) =>
                {
                    disp?.Dispose();
                    Dispose();
                });
        }

        /// <summary>
        /// Only the top-left and bottom-right descendant-bounds corners are mapped to screen
        /// coordinates. new Rect(Point, Point) normalizes them, so the result is the axis-aligned
        /// box spanning those two points. PointToScreen throws if the visual is not connected to a
        /// presentation source.
        /// </summary>
        public static Rect GetBoundingBoxInScreenSpace(Visual visual)
        {
            Rect bounds = VisualTreeHelper.GetDescendantBounds(visual);
            Point topLeft = visual.PointToScreen(bounds.TopLeft);
            Point bottomRight = visual.PointToScreen(bounds.BottomRight);
            return new Rect(topLeft, bottomRight);
        }
    }
}
