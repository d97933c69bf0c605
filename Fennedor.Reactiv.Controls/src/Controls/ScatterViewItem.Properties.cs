/*
 * Holds the dependency properties, state accessors, zoom and pan boundary checks, and screen-cast
 * routing for ScatterViewItem. The pan checks take the current inner matrix and a proposed pan
 * matrix, clamp the proposed offsets against bounds worked out from PART_Content's size and the
 * current scale, and pass the result to AnimateDoubleTapZoom. CastToScreen passes a non-empty
 * contract string to ApplyThrowToCast. That method picks the matching ScreenCast view and hands
 * PART_Grid to it. It then syncs or restores audio and writes the resulting cast state back to
 * IsBeingCast and to the MediaItemViewModel.
 */
using System;
using System.Collections.Immutable;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using System.Windows.Media.Effects;
using MediaCaptureWPF;
using System.Windows.Media.Animation;

using NLog;

using Fennedor.Controls;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Services;
using static ReactiveUI.RxApp;
using Fennedor.Reactiv.Views;
using System.Runtime.ExceptionServices;
using Fennedor.Services.Tools;
using System.Windows.Controls.Primitives;
using Fennedor.Reactiv.Controls.Events;
using Splat;
using System.Windows.Media.Imaging;
using CefSharp.Wpf;
using ReactiveUI;
using DevExpress.Mvvm;
using System.Reactive.Disposables;
using Fennedor.Input;

namespace Fennedor.Reactiv.Controls
{
    public partial class ScatterViewItem : ContentControl
    {

        #region Public Static Props

        /// <summary>
        /// Mutable statics shared by every ScatterViewItem instance, so assigning either one
        /// changes behaviour for all items at once; the defaults are 0 and false.
        /// </summary>
        public static Int32 MANIP_DISTANCE_THRESHOLD = 0;
        public static Boolean SKIP_BITMAPCACHE = false;

        #endregion

        #region DependencyProperties

        /// <summary>
        /// Changes to Transform run OnTransformChanged; the default metadata value is null.
        /// </summary>
        public static readonly DependencyProperty TransformProperty = DependencyProperty.Register("Transform", typeof(Transform), typeof(ScatterViewItem),
                                            new UIPropertyMetadata(OnTransformChanged)
                                        );

        /// <summary>
        /// OnOriginalSizeChanged runs whenever OriginalSize is set to a different Size; the default
        /// is an empty Size of 0 by 0.
        /// </summary>
        public static readonly DependencyProperty OriginalSizeProperty =
            DependencyProperty.Register("OriginalSize", typeof(Size), typeof(ScatterViewItem),
                                        new UIPropertyMetadata(OnOriginalSizeChanged));

        /// <summary>
        /// Has no metadata, so it never raises a change callback, and it defaults to the point
        /// (0,0).
        /// </summary>
        public static readonly DependencyProperty DropLocationProperty =
            DependencyProperty.Register("DropLocation", typeof(Point), typeof(ScatterViewItem));

        public static readonly DependencyProperty StretchProperty = DependencyProperty.Register("Stretch", typeof(Stretch), typeof(ScatterViewItem), new UIPropertyMetadata(Stretch.Fill));

        /// <summary>
        /// Pinning and the four swipe flags below all register the same OnPinnedChanged callback,
        /// so setting any of them runs the same handler. Every one defaults to false because the
        /// metadata only supplies a callback.
        /// </summary>
        public static readonly DependencyProperty IsPinnedProperty = DependencyProperty.Register("IsPinned", typeof(bool), typeof(ScatterViewItem), new UIPropertyMetadata(new PropertyChangedCallback(OnPinnedChanged)));

        public static readonly DependencyProperty IsBeingPinnedProperty = DependencyProperty.Register("IsBeingPinned", typeof(bool), typeof(ScatterViewItem), new UIPropertyMetadata(new PropertyChangedCallback(OnPinnedChanged)));

        /// <summary>
        /// Defaults to false and has no change callback, so toggling it only matters to code that
        /// reads it.
        /// </summary>
        public static readonly DependencyProperty IsZoomableProperty = DependencyProperty.Register("IsZoomable", typeof(bool), typeof(ScatterViewItem), new UIPropertyMetadata(false));

        #region Swipe Props

        public static readonly DependencyProperty SwipeLeftProperty = DependencyProperty.Register("SwipeLeft", typeof(bool), typeof(ScatterViewItem), new UIPropertyMetadata(new PropertyChangedCallback(OnPinnedChanged)));
        public static readonly DependencyProperty SwipeRightProperty = DependencyProperty.Register("SwipeRight", typeof(bool), typeof(ScatterViewItem), new UIPropertyMetadata(new PropertyChangedCallback(OnPinnedChanged)));
        public static readonly DependencyProperty SwipeUpProperty = DependencyProperty.Register("SwipeUp", typeof(bool), typeof(ScatterViewItem), new UIPropertyMetadata(new PropertyChangedCallback(OnPinnedChanged)));
        public static readonly DependencyProperty SwipeDownProperty = DependencyProperty.Register("SwipeDown", typeof(bool), typeof(ScatterViewItem), new UIPropertyMetadata(new PropertyChangedCallback(OnPinnedChanged)));

        #endregion

        public System.Windows.Media.Transform Transform
        {
            get { return (System.Windows.Media.Transform)GetValue(TransformProperty); }
            set { SetValue(TransformProperty, value); }
        }

        public Size OriginalSize
        {
            get { return (Size)GetValue(OriginalSizeProperty); }
            set { SetValue(OriginalSizeProperty, value); }
        }

        public Point DropLocation
        {
            get { return (Point)GetValue(DropLocationProperty); }
            set { SetValue(DropLocationProperty, value); }
        }

        public Stretch Stretch
        {
            get { return (Stretch)GetValue(StretchProperty); }
            set { SetValue(StretchProperty, value); }
        }

        public bool IsPinned
        {
            get { return (bool)GetValue(IsPinnedProperty); }
            set { SetValue(IsPinnedProperty, value); }
        }

        public bool IsBeingPinned
        {
            get { return (bool)GetValue(IsBeingPinnedProperty); }
            set { SetValue(IsBeingPinnedProperty, value); }
        }

        public bool SwipeLeft
        {
            get { return (bool)GetValue(SwipeLeftProperty); }
            set { SetValue(SwipeLeftProperty, value); }
        }

        public bool SwipeRight
        {
            get { return (bool)GetValue(SwipeRightProperty); }
            set { SetValue(SwipeRightProperty, value); }
        }

        public bool SwipeUp
        {
            get { return (bool)GetValue(SwipeUpProperty); }
            set { SetValue(SwipeUpProperty, value); }
        }

        public bool SwipeDown
        {
            get { return (bool)GetValue(SwipeDownProperty); }
            set { SetValue(SwipeDownProperty, value); }
        }

        public bool IsZoomable
        {
            get { return (bool)GetValue(IsZoomableProperty); }
            set { SetValue(IsZoomableProperty, value); }
        }

        #endregion DependencyProperties

        #region Public Properties

        /// <summary>
        /// Assigned only from inside the class, because the setter is private.
        /// </summary>
        public IWorkArea WorkArea { get; private set; }

        /// <summary>
        /// The getter reads the live horizontal offset from RenderTransform, which must be a
        /// MatrixTransform. The setter only stores the backing field, so assigning PositionX does
        /// not move the element, and the getter can return a different value than the one just set.
        /// </summary>
        public double PositionX
        {
            get
            {
                return ((RenderTransform as MatrixTransform).Matrix.OffsetX);
            }
            set
            {
                positionX = value;
            }
        }
        /// <summary>
        /// Same split as PositionX: reads come from the RenderTransform matrix's vertical offset,
        /// writes only update the backing field.
        /// </summary>
        public double PositionY
        {
            get
            {
                return ((RenderTransform as MatrixTransform).Matrix.OffsetY);
               
            }
            set
            {
                positionY = value;
            }
        }

        public double ScaleX
        {
            get { return scaleX; }
            set
            {
                // Zero, negative and infinite values are dropped and the previous scale is kept.
                // NaN is also dropped, because NaN > 0 is false.
                if (value > 0 && value != double.NaN && !Double.IsInfinity(value)) // To prevent bitmapcache errors due to invalid size
                {
                    scaleX = value;
                }
                
            }
        }

        /// <summary>
        /// Stores any value as given, without the range check that ScaleX applies.
        /// </summary>
        public double ScaleY
        {
            get { return scaleY; }
            set { scaleY = value; }
        }

        public bool IsBeingCast
        {
            get { return isBeingCast; }
            set { isBeingCast = value; }
        }

        public string LastScreenCastContract
        {
            get { return lastScreenCastContract; }
            set { lastScreenCastContract = value; }
        }

        public double CastedItemFullScreenReturnValue
        {
            get { return castedItemFullScreenReturnValue; }
            set { castedItemFullScreenReturnValue = value; }
        }

        public double Rotation
        {
            get { return rotation; }
            set { rotation = value; }
        }

        public int LastTimeTouched
        {
            get { return lastTimeTouched; }
            set { lastTimeTouched = value; }
        }

        public int NumTouches
        {
            get { return numTouches; }
            set { numTouches = value; }
        }

        public MediaItemViewModel MIVM
        {
            get { return mivm; }
            set { mivm = value; }
        }

        /// <summary>
        /// Written only from inside the class.
        /// </summary>
        public Point RotCenter { get; private set; }

        //Part properties for context grabing 
        public ViewModelViewHost PART_Content { get; private set; }
        /// <summary>
        /// The Grid that ApplyThrowToCast hands to ScreenCast.ChangeActiveVisual as the visual to
        /// mirror on another screen.
        /// </summary>
        public Grid PART_Grid { get; private set; }
        public ScribbleSheet ScribbleSheet { get; private set; }
        private StageView StageView { get; set; }
        public MediaItemScibbleOverlayControls ScribbleOverlayControl { get; private set; }
        public ICounterScalable CounterScalableContainer { get; private set; }

        /// <summary>
        /// When there is no annotation view model, or full screen is off, this is the current
        /// render matrix, or Identity if there is no RenderTransform. In full screen it is the
        /// matrix from GetReturnFromFullScreenMatrix, so callers get a position to restore rather
        /// than the enlarged full-screen one.
        /// </summary>
        public System.Windows.Media.Matrix PreFullScreenPosition
        {
            get
            {
                var mediaAnn = MIVM?.AnnotationViewModel;
                // we are in not full screen return current position
                if (mediaAnn == null || !mediaAnn.FullScreenEnabled)
                {
                    return (RenderTransform?.Value) ?? System.Windows.Media.Matrix.Identity;
                }
                return GetReturnFromFullScreenMatrix();
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Exposes the Subject itself rather than an IObservable, so outside code can both
        /// subscribe and push transforms into it.
        /// </summary>
        public Subject<MatrixTransform> ContentTransformChanged => contentTransformChanged;

        /// <summary>
        /// Exposed only as IObservable, so subscribers can listen but cannot raise touch-up events.
        /// </summary>
        public IObservable<ReactivPointerArgs> UpdateTouchUp => updateTouchUp;

        #endregion

        public Boolean BlockHidingControlsOnceOnPointerUp { get; set; } = false;

        /// <summary>
        /// panMatrix is a struct passed by value, so its edits stay local until passed to the
        /// animation. M11 is used as the scale for both axes. Example with scale 2 and content and
        /// item both 400 wide: the lower X limit is -(2-1)*400 = -400, so a current offset of -450
        /// becomes -(2*400)+400 = -400. The animation runs even when no bound was crossed.
        /// </summary>
        void CheckZoomBoundaries(System.Windows.Media.Matrix currentInnerMAtrix, System.Windows.Media.Matrix panMatrix)
        {

            var scaleX = panMatrix.M11;

            if (currentInnerMAtrix.OffsetX > 0)
            {
                panMatrix.OffsetX = 0;
            }
            if (currentInnerMAtrix.OffsetX < -(scaleX - 1) * PART_Content.ActualWidth)
            {
                panMatrix.OffsetX = -(scaleX * PART_Content.ActualWidth) + this.ActualWidth;
            }
            if (currentInnerMAtrix.OffsetY > 0)
            {
                panMatrix.OffsetY = 0;
            }

            if (currentInnerMAtrix.OffsetY < -(scaleX - 1) * PART_Content.ActualHeight)
            {
                panMatrix.OffsetY = -(scaleX * PART_Content.ActualHeight) + this.ActualHeight;
            }

            AnimateDoubleTapZoom(currentInnerMAtrix, panMatrix, 200);
        }

        /// <summary>
        /// Returns whatever SetInnerScale last stored; it is not read from PART_Content's
        /// transform, so the two must be kept in step by callers.
        /// </summary>
        public double CurrentScale
        {
            get
            {
                return innerscale;
            }
        }

        /// <summary>
        /// A scale s about a centre c gives offset = c*(1-s), so c = offset/(1-s). Example: M11 = 2
        /// and OffsetX = -100 give a centre X of 100. At scale 1 there is no unique centre, and 0
        /// is returned instead of dividing by zero.
        /// </summary>
        public Point CurrentScaleCenter
        {
            get
            {
                if (PART_Content == null) return new Point();

                var currentInnerMatrix = PART_Content.RenderTransform.Value;

                var offsetX = currentInnerMatrix.M11 == 1 ? 0 : currentInnerMatrix.OffsetX / (1 - currentInnerMatrix.M11);
                var offsetY = currentInnerMatrix.M22 == 1 ? 0 : currentInnerMatrix.OffsetY / (1 - currentInnerMatrix.M22);
                return new Point(offsetX, offsetY);
            }
        }


        public void SetInnerScale(double scale)
        {
            innerscale = scale;
        }

        /// <summary>
        /// Returns a clamped copy and leaves the caller's matrix untouched. For a scale of 1 or
        /// more, each offset is kept within [(1-scale)*size, 0]. Example: M11 = 2 and width 300
        /// give rightBound -300, so OffsetX -350 becomes -300 and OffsetX 20 becomes 0.
        /// </summary>
        System.Windows.Media.Matrix ZoomBoundsCheck(System.Windows.Media.Matrix renderMatrix, double width, double height)
        {

            double rightBound = (1 - renderMatrix.M11) * width;
            double bottomBound = (1 - renderMatrix.M22) * height;


            if (renderMatrix.OffsetX > 0)
            {
                renderMatrix.OffsetX = 0;
            }
            else if (renderMatrix.OffsetX < rightBound)
            {
                renderMatrix.OffsetX = rightBound;
            }
            if (renderMatrix.OffsetY > 0)
            {
                renderMatrix.OffsetY = 0;
            }
            if (renderMatrix.OffsetY < bottomBound)
            {
                renderMatrix.OffsetY = bottomBound;
            }

            return renderMatrix;
        }

        /// <summary>
        /// Does nothing unless MIVM is a VideoItemViewModel. Each bound that is crossed updates
        /// panMatrix and starts its own 200 ms animation. Later checks build on the
        /// already-adjusted panMatrix, so several animations can start in one call.
        /// </summary>
        void CheckPortraitVideoPanBoundaries(System.Windows.Media.Matrix currentInnerMAtrix, System.Windows.Media.Matrix panMatrix)
        {
            if (MIVM is VideoItemViewModel vivm) // get for rotated videos
            {
                if (vivm.IsPortraitAndRotated)
                {
                    double rightBoundary = 0;
                    double leftBoundary = 0;
                    // For a rotated portrait video, the content's width times the scale is the
                    // height it occupies, so this is how far it overflows vertically.
                    double bottomBoundary = ((PART_Content.ActualWidth) * CurrentScale) - PART_Content.ActualHeight;
                    if (CurrentScale == SCALE_FACTOR) //standard scale factor incidates layout
                    {
                        rightBoundary = PART_Content.ActualWidth;
                        leftBoundary = (PART_Content.ActualHeight * vivm.PortaitAspectRatioY) * CurrentScale;
                        bottomBoundary -= vivm.PortaitTranslateX;
                    }
                    else
                    {
                        rightBoundary = PART_Content.ActualHeight * CurrentScale;
                        leftBoundary = PART_Content.ActualWidth;
                    }

                    // The decimal cast makes the remainder test exact. Example: a scale of 3 gives
                    // remainder 0 and keeps the bounds, while a scale of 2 gives 0.5 and swaps
                    // them.
                    if ((decimal)CurrentScale % 1.5m != 0) // scroll wheel is not multiple of 1.5 
                    {
                        //swap values
                        var temp = rightBoundary;
                        rightBoundary = leftBoundary;
                        leftBoundary = temp;
                    }

                    // This comparison sees the bounds after any swap above; at this scale the
                    // vertical limit becomes 0, so no downward pan is allowed.
                    if (CurrentScale == SCROLLWHEEL_SCALE_FACTOR)
                    {
                        leftBoundary *= vivm.PortaitAspectRatioX;
                        bottomBoundary = 0;
                    }

                    if (currentInnerMAtrix.OffsetY < -bottomBoundary)
                    {
                        panMatrix.OffsetY = -bottomBoundary;
                        AnimateDoubleTapZoom(currentInnerMAtrix, panMatrix, 200);
                    }
                    if (currentInnerMAtrix.OffsetY > 0)
                    {
                        panMatrix.OffsetY = 0;
                        AnimateDoubleTapZoom(currentInnerMAtrix, panMatrix, 200);
                    }
                    if (currentInnerMAtrix.OffsetX > rightBoundary)
                    {
                        panMatrix.OffsetX = rightBoundary;
                        AnimateDoubleTapZoom(currentInnerMAtrix, panMatrix, 200);
                    }
                    if (currentInnerMAtrix.OffsetX < leftBoundary)
                    {
                        panMatrix.OffsetX = leftBoundary;
                        AnimateDoubleTapZoom(currentInnerMAtrix, panMatrix, 200);
                    }
                }
                else
                {
                    // For an unrotated video, the letterboxed height is h*h/w, and diff is half
                    // the difference between width and that height. Example: w = 400 and h = 200
                    // give height 100 and diff 150, so min = -150 and, at scale 2, max = 400 - 150
                    // - 200 = 50.
                    var width = this.PART_Content.ActualWidth;
                    var ratio = this.PART_Content.ActualHeight / this.PART_Content.ActualWidth;

                    var height = this.PART_Content.ActualHeight * ratio;

                    var diff = width - height;

                    diff /= 2;

                    var max = width - diff - height * CurrentScale;
                    var min = -diff;

                    if (currentInnerMAtrix.OffsetX < min)
                    {
                        panMatrix.OffsetX = min;
                        AnimateDoubleTapZoom(currentInnerMAtrix, panMatrix, 200);
                    }

                    if (currentInnerMAtrix.OffsetX > max)
                    {
                        panMatrix.OffsetX = max;
                        AnimateDoubleTapZoom(currentInnerMAtrix, panMatrix, 200);
                    }
                    if (currentInnerMAtrix.OffsetY > 0)
                    {
                        panMatrix.OffsetY = 0;
                        AnimateDoubleTapZoom(currentInnerMAtrix, panMatrix, 200);
                    }
                    // Same vertical rule as CheckZoomBoundaries, but using CurrentScale instead of
                    // the matrix's M11.
                    if (currentInnerMAtrix.OffsetY < -(CurrentScale - 1) * PART_Content.ActualHeight)
                    {
                        panMatrix.OffsetY = -(CurrentScale * PART_Content.ActualHeight) + this.ActualHeight;
                        AnimateDoubleTapZoom(currentInnerMAtrix, panMatrix, 200);
                    }
                }


            }

        }

        #region Cast Management

        /// <summary>
        /// Casts the item to the screen identified by the given contract.
        /// </summary>
        /// <param name="castContract">The screen cast contract.</param>
        /// <returns>Whether the item is being cast.</returns>
        public bool CastToScreen(string castContract)
        {
            // Returns false for a null or empty contract without touching any cast state.
            if (string.IsNullOrEmpty(castContract))
            {
                return false;
            }

            return ApplyThrowToCast(castContract);
        }

        #endregion
        
        /// <summary>
        /// Applys the thrown screen cast for all casts.
        /// </summary>
        /// <param name="castContract">The screen cast contract.</param>
        bool ApplyThrowToCast(string castContract)
        {
            if (string.IsNullOrEmpty(castContract))
            {
                return false;
            }
            // Stored before the app check below, so even an unsupported app records the requested
            // contract.
            lastScreenCastContract = castContract;

            if (AppInfo.Instance.CurrentApp != AppID.Wall1x3 && AppInfo.Instance.CurrentApp != AppID.Studio)
                return false; // cast throws not implemented for classic and presenter yet. 

            bool castAttempted = false;

            // Does nothing when the view or PART_Content is null, leaving castAttempted false.
            // Volume is captured only for an item not yet cast: the video control's volume, or 0
            // if muted; 0 or 1 for mirror and web items. An item already cast onto a visible
            // screen instead takes that screen's last audio level, so its local mute state matches
            // the cast. ChangeActiveVisual's result becomes the new IsBeingCast.
            void changeScreenCastVisual(ScreenCast sc)
            {
                if (sc != null && PART_Content != null)
                {
                    castAttempted = true; // visible or not. 
                    Visual pvm = PART_Grid;
                    double? vol = null;
                    if (!IsBeingCast)
                    {
                        if (MIVM is VideoItemViewModel)
                        {
                            VideoItemControl vic = PART_Content.Content as VideoItemControl;
                            vol = vic.IsMuted ? 0 : vic.Volume;
                        }

                        else if (MIVM is ScreenMirrorConnectionViewModel)
                        {
                            ScreenMirrorConnectionViewModel smvm = MIVM as ScreenMirrorConnectionViewModel;
                            vol = smvm.IsMuted ? 0 : 1;
                        }
                        else if (MIVM is WebViewModel)
                        {
                            WebViewModel wvm = MIVM as WebViewModel;
                            vol = wvm.IsMuted ? 0 : 1;
                        }
                    }
                    
                    if (IsBeingCast && sc.Visibility == Visibility.Visible) // force sync with exisitng casts.
                    {
                        if (MIVM is VideoItemViewModel vivm)
                        {
                            VideoItemControl vic = PART_Content.Content as VideoItemControl;
                            vic.IsMuted = sc.LastCastedAudioLevel == 0;
                            vic.Volume = vivm.Volume = sc.LastCastedAudioLevel;
                        }
                        else if (MIVM is ScreenMirrorConnectionViewModel smvm)
                        {
                            smvm.IsMuted = sc.LastCastedAudioLevel == 0;
                        }
                        else if (MIVM is WebViewModel wvm)
                        {
                            wvm.IsMuted = sc.LastCastedAudioLevel == 0;
                        }
                    }
                    
                    IsBeingCast = sc.ChangeActiveVisual(pvm,false, vol);
                }
            }

            // Restores full volume and unmutes after a successful cast when the target screen's
            // auto-unmute setting is on.
            void setVolume()
            {
                if (MIVM is VideoItemViewModel vivm)
                {
                    VideoItemControl vic = PART_Content.Content as VideoItemControl;
                    vic.Volume = vivm.Volume = 1;
                    vic.IsMuted = false;
                }
                else if (MIVM is ScreenMirrorConnectionViewModel smvm)
                {
                    smvm.IsMuted = false;
                }
                else if (MIVM is WebViewModel wvm)
                {
                    wvm.IsMuted = false;
                }
            }

            // Resolved from Splat's locator once and then kept in the field for later calls.
            settings = settings ?? Locator.Current.GetService<PlayerSettings>();

            // Contracts are compared as exact, case-sensitive strings. An unmatched contract
            // reaches no view, so castAttempted stays false and the current IsBeingCast is
            // returned unchanged.
            if (lastScreenCastContract == "CastLeft")
            {
                changeScreenCastVisual(sView);
                if (IsBeingCast && (sView.Visibility == Visibility.Visible) && settings.CastScreenLeft_AutoUnMute)
                {
                    setVolume();
                }
            }

            // Top and right screens are considered only in multi-monitor mode; top-left and
            // top-right also require the wall SKU.
            if (AppInfo.Instance.UseMultiMon)
            {
                if (lastScreenCastContract == "CastTop")
                {
                    changeScreenCastVisual(sTopView);
                    if (IsBeingCast && (sTopView.Visibility == Visibility.Visible) && settings.CastScreenTop_AutoUnMute)
                    {
                        setVolume();
                    }
                }
                    
                if (AppInfo.Instance.IsWallSku && lastScreenCastContract == "CastTopLeft")
                {
                    changeScreenCastVisual(sTopLeftView);
                    if (IsBeingCast && (sTopLeftView.Visibility == Visibility.Visible) && settings.CastScreenTopLeft_AutoUnMute)
                    {
                        setVolume();
                    }
                }
                    
                if (AppInfo.Instance.IsWallSku && lastScreenCastContract == "CastTopRight")
                {
                    changeScreenCastVisual(sTopRightView);
                    if (IsBeingCast && (sTopRightView.Visibility == Visibility.Visible) && settings.CastScreenTopRight_AutoUnMute)
                    {
                        setVolume();
                    }
                }

                if (lastScreenCastContract == "CastRight")
                {
                    changeScreenCastVisual(sRightView);
                    if (IsBeingCast && (sRightView.Visibility == Visibility.Visible) && settings.CastScreenRight_AutoUnMute)
                    {
                        setVolume();
                    }
                }
            }

            // The view model is updated only when some view was actually given the visual. On a
            // failed cast it is cleared to no contract, so a later restore does not re-cast it.
            if (castAttempted && MIVM != null)
            {
                MIVM.WasBeingCast = IsBeingCast;
                MIVM.CastScreenContract = IsBeingCast ? this.lastScreenCastContract : null;
            }

            return IsBeingCast;
        }

        /// <summary>
        /// The method is async void, so callers cannot await it or observe exceptions from the
        /// action. After the delay the action resumes on the captured synchronization context,
        /// which is the UI thread when called from the UI thread.
        /// </summary>
        async void ExecuteWithDelay(Action action, Int32 timeoutInMilliseconds)
        {
            await Task.Delay(timeoutInMilliseconds);
            action.Invoke();
        }

        /// <summary>
        /// Euclidean length of a width and height pair, for example (3, 4) gives 5. The two helpers
        /// below compute the same value under different names. Very large inputs can overflow to
        /// infinity when squared.
        /// </summary>
        internal static double GetDiagonalLength(System.Double width, System.Double height) {
            return Math.Sqrt(width * width + height * height);
        }
        internal static double GetHypotenuse(System.Double width, System.Double height) {
            return Math.Sqrt(width * width + height * height);
        }
        internal static double GetVectorLength(System.Double width, System.Double height) {
            return Math.Sqrt(width * width + height * height);
        }

    }
}
