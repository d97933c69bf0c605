/*
 * Prepares a scatter item once its template is applied, and moves, scales, rotates and animates it
 * afterwards. OnApplyTemplate finds the work area and the named template parts, reads the player
 * settings, and hooks manipulation, touch and mouse handlers. It also subscribes to app services,
 * the message bus and the media item view model, and collects every subscription in the shared
 * disposables. Once the content host loads, it starts streaming the hosted media or mirror image
 * into the scribble sheet. The transform methods change the RenderTransform matrix and the
 * separate Transform while keeping PositionX/Y, ScaleX/Y and Rotation in step, then push placement
 * to the view model and counter-scale the UI. Animate plays a matrix-to-matrix animation that runs
 * the same sync on every frame.
 */
using Newtonsoft.Json;
using Splat;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Numerics;
using Vector = System.Windows.Vector;
using System.Reactive.Linq;
using Fennedor.Reactiv.Controls.Events;
using ReactiveUI;
using Fennedor.Helpers;
using System.Windows.Threading;
using System.Reactive.Disposables;
using Fennedor.Reactiv.Services;
using System.Reactive.Subjects;
using System.Reactive;
using Fennedor.Reactiv.Views;
using Fennedor.Reactiv.ViewModels;
using System.Windows.Shapes;
using ViewModelViewHost = Fennedor.Controls.ViewModelViewHost;
using ScreenMirrorManager = Fennedor.Reactiv.Services.IScreenMirrorService;

namespace Fennedor.Reactiv.Controls
{
    public partial class ScatterViewItem : ContentControl
    {

        /// <summary>
        /// Runs each time the template is applied, so the guid, template parts, timers and
        /// subscriptions are set up again on every run; subscriptions added here are added to the
        /// shared disposables.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            guid = Guid.NewGuid();
            // Looks for an ancestor IWorkArea named "WorkArea" and falls back to one named
            // "ShellCV"; CheckMinimumScale later reads WorkArea.Scale without a null check.
            WorkArea = this.GetVisualAncestor<IWorkArea>("WorkArea");
            if (WorkArea == null)
            {
                WorkArea = this.GetVisualAncestor<IWorkArea>("ShellCV");
            }

            // An item whose OriginalSize has a zero width or height starts hidden.
            if (OriginalSize.Width == 0 || OriginalSize.Height == 0)
            {
                this.Visibility = Visibility.Hidden;
            }

            // The "as" casts give null for a part that is missing or of another type. Later code
            // uses the seven adorners, and overlays when overlays are disabled, without null
            // checks, so the template must supply them; only rotationIcon is checked.
            PART_Content = this.GetTemplateChild("PART_Content") as ViewModelViewHost;
            PART_Grid = this.GetTemplateChild("PART_Grid") as Grid;
            overlays = this.GetTemplateChild("Overlays") as Viewbox;
            unpinBorder = this.GetTemplateChild("UnpinBorder") as Border;
            _FocusBar = this.GetTemplateChild("FocusBar") as Rectangle;
            zoomSlider = this.GetTemplateChild("ZoomSlider") as Slider;
            bottomRightAdorner = this.GetTemplateChild("BottomRightAdorner") as Border;
            topLeftAdorner = this.GetTemplateChild("TopLeftAdorner") as Border;
            bottomLeftAdorner = this.GetTemplateChild("BottomLeftAdorner") as Border;
            topRightAdorner = this.GetTemplateChild("TopRightAdorner") as Border;
            centerLeftAdorner = this.GetTemplateChild("CenterLeftAdorner") as Border;
            centerRightAdorner = this.GetTemplateChild("CenterRightAdorner") as Border;
            centerBottomAdorner = this.GetTemplateChild("CenterBottomAdorner") as Border;

            bottomRightViewbox = this.GetTemplateChild("BottomRightViewbox") as Viewbox;
            topLeftViewbox = this.GetTemplateChild("TopLeftViewbox") as Viewbox;
            bottomLeftViewbox = this.GetTemplateChild("BottomLeftViewbox") as Viewbox;
            topRightViewbox = this.GetTemplateChild("TopRightViewbox") as Viewbox;
            centerLeftViewbox = this.GetTemplateChild("CenterLeftViewbox") as Viewbox;
            centerRightViewbox = this.GetTemplateChild("CenterRightViewbox") as Viewbox;
            centerBottomViewbox = this.GetTemplateChild("CenterBottomViewbox") as Viewbox;
            zoomGrid = this.GetTemplateChild("ZoomControl") as Grid;
            rotationIcon = this.GetTemplateChild("RotationIconContainer") as Grid;


            adornerStartAnimationStoryboard = AdornerAnimationHelper.CreateStartAdornerAnimations(this, unpinBorder, UNPINTIME);
            adornerStopAnimationStoryboard = AdornerAnimationHelper.CreateStopAdornerAnimations(this, unpinBorder, UNPINTIME);
            // Keeps a settings object that is already set and only asks the Splat locator when it
            // is null.
            settings = settings ?? Locator.Current.GetService<PlayerSettings>();
            // Milliseconds since DateTime's epoch, truncated to int, with the mask clearing the
            // sign bit so the stored time is never negative.
            LastTimeTouched = (int)(DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) & int.MaxValue;
            unpinTimer = new DispatcherTimer();


            // The resize cursor from AppInfo is applied to the whole item and follows every later
            // change to it.
            AppInfo.Instance.WhenAnyValue(x => x.ResizeTopRightCursor)
                .Subscribe(x => Cursor = x)
                .DisposeWith(disposables);

            // WhenAnyValue emits the current UnpinTime at once, so UNPINTIME holds the setting
            // before the timer interval is read below.
            settings
                .WhenAnyValue(x => x.UnpinTime)
                .Subscribe(unpinTime => UNPINTIME = (int)unpinTime)
                .DisposeWith(disposables);

            // On each full-screen change the media UI is counter-scaled first, then
            // OnFullScreenChanged runs with the new flag.
            Locator.Current.GetService<Fennedor.Reactiv.Services.FullScreenService>()
                .IsScatterItemFullScreenObservable
                .Subscribe(x =>
                {
                    CounterScaleMediaItemUI();
                    OnFullScreenChanged(x);
                })
                .DisposeWith(disposables);

            unpinBorder = this.GetTemplateChild("UnpinBorder") as Border; ;

            var lib = Locator.Current.GetService<LibraryViewModel>();

            // An item still at z-index 0 goes on top by taking the next value of the scatter
            // view's running maximum. An item that already has one is also raised when the library
            // locks the z order.
            if (Panel.GetZIndex(this) == 0)
            {
                Panel.SetZIndex(this, ++scatterView.CurrentMaximumZIndex);
            }
            else if (lib != null && lib.LockZOrder)
            {
                Panel.SetZIndex(this, ++scatterView.CurrentMaximumZIndex);
            }

            // Pinned items stop here, so no manipulation, touch or mouse handlers are wired and
            // none of the later view-model subscriptions or content streaming is set up.
            if (IsPinned)
            {
                return;
            }

            this.ManipulationStarting += OnRootManipulationStarting;
            this.ManipulationDelta += OnRootManipulationDelta;
            this.ManipulationCompleted += OnManipulationCompleted;
            this.ManipulationInertiaStarting += OnManipulationInertiaStarting;
            // Each adorner has its own starting handler, which sets up the resize it controls,
            // while all adorners share the same delta and completed handlers.
            topLeftAdorner.ManipulationStarting += AdornerTopLeftManipulationStarting;
            topLeftAdorner.ManipulationCompleted += AdornerManipulationCompleted;
            topLeftAdorner.ManipulationDelta += AdornerManipulationDelta;

            bottomLeftAdorner.ManipulationStarting += AdornerBottomLeftManipulationStarting;
            bottomLeftAdorner.ManipulationDelta += AdornerManipulationDelta;
            bottomLeftAdorner.ManipulationCompleted += AdornerManipulationCompleted;

            bottomRightAdorner.ManipulationStarting += AdornerBottomRightManipulationStarting;
            bottomRightAdorner.ManipulationCompleted += AdornerManipulationCompleted;
            bottomRightAdorner.ManipulationDelta += AdornerManipulationDelta;

            topRightAdorner.ManipulationStarting += AdornerTopRightManipulationStarting;
            topRightAdorner.ManipulationCompleted += AdornerManipulationCompleted;
            topRightAdorner.ManipulationDelta += AdornerManipulationDelta;

            centerLeftAdorner.ManipulationStarting += AdornerCenterLeftManipulationStarting;
            centerLeftAdorner.ManipulationCompleted += AdornerManipulationCompleted;
            centerLeftAdorner.ManipulationDelta += AdornerManipulationDelta;

            centerRightAdorner.ManipulationStarting += AdornerCenterRightManipulationStarting;
            centerRightAdorner.ManipulationCompleted += AdornerManipulationCompleted;
            centerRightAdorner.ManipulationDelta += AdornerManipulationDelta;

            centerBottomAdorner.ManipulationStarting += AdornerCenterBottomManipulationStarting;
            centerBottomAdorner.ManipulationCompleted += AdornerManipulationCompleted;
            centerBottomAdorner.ManipulationDelta += AdornerManipulationDelta;

            PreviewTouchUp += OnPreviewTouchUp;
            PreviewTouchDown += OnPreviewTouchDown;
            PreviewTouchMove += OnTouchMove;

            MouseWheel += ScatterViewItem_MouseWheel;

            // The rotation icon is optional in the template, so its touch, mouse and capture
            // handlers are wired only when it exists.
            if (rotationIcon is not null)
            {

                rotationIcon.PreviewTouchDown += RotationIcon_PreviewTouchDown; ;
                rotationIcon.PreviewTouchUp += RotationIcon_PreviewTouchUp;
                rotationIcon.PreviewTouchMove += RotationIcon_PreviewTouchMove;
                rotationIcon.PreviewMouseLeftButtonDown += RotationIcon_PreviewMouseLeftButtonDown;
                rotationIcon.PreviewMouseLeftButtonUp += RotationIcon_PreviewMouseLeftButtonUp;
                rotationIcon.PreviewMouseMove += RotationIcon_PreviewMouseMove;
                rotationIcon.LostMouseCapture += RotationIcon_LostMouseCapture;
                rotationIcon.LostTouchCapture += RotationIcon_LostTouchCapture;
                rotationIcon.MouseEnter += RotationIcon_MouseEnter;
                rotationIcon.MouseLeave += RotationIcon_MouseLeave;
            }


            PreviewMouseRightButtonDown += ScatterViewItem_PreviewMouseRightButtonDown;
            PreviewMouseRightButtonUp += ScatterViewItem_MouseRightButtonUp;
            PreviewMouseMove += ScatterViewItem_PreviewMouseMove;
            PreviewMouseLeftButtonUp += ScatterViewItem_PreviewMouseLeftButtonUp;
            MouseEnter += ScatterViewItem_MouseEnter;

            // Null when the DataContext is not a MediaItemViewModel; the later "?." calls then
            // skip their subscriptions.
            mivm = DataContext as MediaItemViewModel;

            // Picks the starting share of the screen: capture devices, webcams and sticky notes
            // each have their own setting, and every other item uses the default.
            initialScreenPercentSize = settings.ScatterItemDefaultScreenPercentage;

            if (mivm is WebcamConnectionViewModel dcWebCam)
            {
                if (dcWebCam.IsCaptureDevice)
                {
                    initialScreenPercentSize = settings.ScatterItem_Devices_StartScreenPercentage;
                }
                else
                {
                    initialScreenPercentSize = settings.ScatterItem_WebCam_StartScreenPercentage;
                }

            }
            else if (mivm is StickyNoteViewModel)
            {
                initialScreenPercentSize = settings.ScatterItem_StickyNote_StartScreenPercentage;
            }

            var minInitScreenSize = 0.10;
            var maxInitScreenSize = 1.00;
            // Clamps the share into [0.10, 1.00]: for example 0.05 becomes 0.10, 1.4 becomes 1.00,
            // and 0.5 is kept.
            initialScreenPercentSize = Math.Min(Math.Max(initialScreenPercentSize, minInitScreenSize), maxInitScreenSize);

            window = Window.GetWindow(this);

            // catch MessageBus triggers on mirror
            MessageBus.Current.Listen<ScribbleContainerScaleChangedEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async x =>
                {
                    ScaleScreenMirros(x);
                })
                .DisposeWith(disposables);
            // RemoveMediaItem runs on whatever thread the observable emits on, while the zoom-out
            // below is moved to the main thread first.
            mivm?.RemoveScatterItemObservable
                    .Subscribe(n => RemoveMediaItem())
                    .DisposeWith(disposables);

            mivm?.ZoomOutScatterItemObservable
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(n => ZoomOutScatteritem())
                .DisposeWith(disposables);

            // The interval is read from UNPINTIME only here, so a later UnpinTime change updates
            // the field but not this timer's interval.
            unpinTimer = new DispatcherTimer();
            unpinTimer.Interval = TimeSpan.FromMilliseconds(UNPINTIME);
            unpinTimer.Tick += new EventHandler(UnpinTimerHandler);

            if (mivm != null)
            {
                if (mivm.DisableOverlays)
                {
                    overlays.Visibility = Visibility.Hidden;
                }
                // Each chained assignment writes the same value to the view model and to the
                // control, leaving both pinned, not being pinned and with no swipe flags set.
                IsPinned = mivm.IsPinned = true;
                IsBeingPinned = mivm.IsBeingPinned = false;

                SwipeLeft = mivm.SwipeLeft = false;
                SwipeRight = mivm.SwipeRight = false;
                SwipeUp = mivm.SwipeUp = false;
                SwipeDown = mivm.SwipeDown = false;

                mivm.IsOnCanvas = true;

                if (mivm is StickyNoteViewModel)
                {
                    MIN_MOUSE_SCALE_FACTOR = 0.9;
                }

                // Scales the pixel floor used by CheckMinimumScale to the UI scale and truncates
                // it: for example 100 at a factor of 1.5 gives 150.
                MIN_PIXEL_THRESHOLD = (int)(MIN_PIXEL_THRESHOLD * settings.UIScaleFactor);

                // A view model with no z-index takes the scatter view's current maximum; otherwise
                // it is moved to the maximum only when the library locks the z order.
                if (mivm.ZIndex == 0 && scatterView != null)
                {
                    mivm.ZIndex = scatterView.CurrentMaximumZIndex;
                }
                else
                {
                    if (Locator.Current.GetService<LibraryViewModel>() is { } blib) 
                    {
                        if (blib.LockZOrder && scatterView is not null)
                        {
                            mivm.ZIndex = scatterView.CurrentMaximumZIndex;
                        }
                    }
                }

                // initialize mediaitem to see if zoom is requested on load
                SetZoomOnLoad();
            }

            // The subscriptions below are skipped when mivm is null.
            mivm?.WhenAnyValue(x => x.IsBeingPinned)
                .Subscribe(IsBeingPinnedChanged)
                .DisposeWith(disposables);

            // WhenAnyValue emits current values on subscribe, so ZoomScaleChanged, SetZoomScale
            // and IsPinnedChanged each run once right away with the state set above.
            mivm?.WhenAnyValue(x => x.ZoomScale)
                .Subscribe(ZoomScaleChanged)
                .DisposeWith(disposables);

            mivm?.WhenAnyValue(x => x.ZoomSliderValue)
                .Subscribe(SetZoomScale)
                .DisposeWith(disposables);

            mivm?.WhenAnyValue(x => x.IsPinned)
                .Subscribe(IsPinnedChanged)
                .DisposeWith(disposables);

            // For a screen-mirror item, every change of the phone rotation counter-scales the
            // media UI again.
            if(mivm is ScreenMirrorConnectionViewModel)
            {
                (mivm as ScreenMirrorConnectionViewModel).WhenAnyValue(x => x.PhoneRotation)
                    .Subscribe(x => CounterScaleMediaItemUI())
                    .DisposeWith(disposables);
            }

            ScribbleSheet = this.GetVisualAncestor<ScribbleSheet>();
            StageView = this.GetVisualAncestor<StageView>();
            ScribbleOverlayControl = this.GetTemplateChild("MediaItemScreenShotView") as MediaItemScibbleOverlayControls;

            RoutedEventHandler handler = null;
            // The handler runs on every Loaded of the content host and sets up behaviour for the
            // kind of view the host currently shows.
            PART_Content.Loaded += handler = async (sender, e) =>
            {
                if (this.PART_Content.VisualChild is FlowDocumentReader fl)
                {
                    var sv = this.GetVisualChild<ScrollViewer>(fl);
                    // Pressing the left mouse button in the reader's scroll viewer prepares
                    // flow-document scrolling.
                    sv.PreviewMouseLeftButtonDown += (s, e) =>
                    {
                        initScrollFlowDocument();
                    };

                    fl.MouseDoubleClick += async (send, ev) =>
                    {
                        // After a 500 ms wait, and only when the host's DataContext is a
                        // FlowDocumentViewModel, the document is sent to the scribble sheet and
                        // messageSent runs after the send completes.
                        await Task.Delay(500);
                        if (this.PART_Content.DataContext is FlowDocumentViewModel)
                        {
                            var vm = (FlowDocumentViewModel)this.PART_Content.DataContext;
                            var mediaURI = new Uri(Settings.LocalFilePath + "Assets/pdfjs/ZoomPdf.html" + "?zoomKeyValue=100");
                            // The message carries the URL, the file name, the zoom scale truncated
                            // to an int, the scroll position at the document start and the
                            // reader's current width.
                            var message = new FlowDocumentMessage(vm.URL, vm.FileName, (int)this.ZoomScale, FlowDocumentMessage.ScrollPosition.GetPosition(fl.Document.ContentStart), fl.ActualWidth);
                            await ScribbleSheet.SendMessage(message, mediaURI);
                            messageSent();
                        }
                    };
                }

                if (this.PART_Content.VisualChild is VisioThumbnailView vthumb)
                {
                    vthumb.PreviewMouseDown += async (s, e) =>
                    {
                        await Task.Delay(500);
                    };
                }

                if (this.PART_Content.VisualChild is PowerPointThumbnailView pthumb)
                {
                    pthumb.PreviewMouseDown += (s, e) =>
                    {
                    };
                }
                if (this.PART_Content.VisualChild is WordThumbnailView wthumb)
                {
                }
                if (this.PART_Content.VisualChild is MediaItemView mview)
                {
                    // A visible media view gets its scribble streamer created and starts streaming
                    // at once; a hidden one waits for the one-shot trigger below.
                    if (mview.Visibility == Visibility.Visible)
                    {
                        ScribbleSheetStreamerManager.Instance.GetOrCreateStreamer(ScribbleSheet.ViewModel.ScribbleID);
                        ScribbleSheetStreamerManager.Instance.StreamMediaItemInScribble(mview, StageView.ViewModel);
                    }
                    else
                    {
                        // CombineLatest only emits once both events have fired at least once.
                        // Take(1) makes this a one-shot trigger that creates the streamer and
                        // streams the media, as in the visible case.
                        var observable = Observable.CombineLatest(Observable.FromEventPattern<DependencyPropertyChangedEventHandler, DependencyPropertyChangedEventArgs>(
                            handler => mview.IsVisibleChanged += handler,
                            handler => mview.IsVisibleChanged -= handler),
                            Observable.FromEventPattern<DependencyPropertyChangedEventHandler, DependencyPropertyChangedEventArgs>(
                            handler => mview.IsEnabledChanged += handler,
                            handler => mview.IsEnabledChanged -= handler),
                            (e1, e2) => mview.Visibility == Visibility.Visible && mview.IsEnabled)
                            .DistinctUntilChanged().Where(x => x == true).Take(1);
                        // The subscription is disposed with the item, so if the item is torn down
                        // before the view turns visible and enabled, nothing is streamed.
                        observable.Subscribe(x =>
                        {
                            ScribbleSheetStreamerManager.Instance.GetOrCreateStreamer(ScribbleSheet.ViewModel.ScribbleID);
                            ScribbleSheetStreamerManager.Instance.StreamMediaItemInScribble(mview, StageView.ViewModel);
                        }).DisposeWith(disposables);
                    }

                }
                if (this.PART_Content.VisualChild is MirrorView miview)
                {
                    // Streams the mirror's current Image source into the scribble with the mirror
                    // service. The "as" cast gives a null bitmap when the source is not a
                    // BitmapSource.
                    if (miview.Visibility == Visibility.Visible)
                    {
                        var service = Locator.Current.GetService<ScreenMirrorManager>();
                        var img = miview.GetVisualChild<Image>();
                        var bitmapSource = img.Source as BitmapSource;
                        var sv = Util.GetVisualAncestor<StageView>(this);
                        ScribbleSheetStreamerManager.Instance.GetOrCreateStreamer(ScribbleSheet.ViewModel.ScribbleID);
                        ScribbleSheetStreamerManager.Instance.StreamBitmapSourceInScribble(service, bitmapSource, StageView.ViewModel);
                    }
                    else
                    {
                        // Same one-shot pattern as for the media view: it fires the first time the
                        // mirror view is both visible and enabled, then completes.
                        var observable = Observable.CombineLatest(Observable.FromEventPattern<DependencyPropertyChangedEventHandler, DependencyPropertyChangedEventArgs>(
                        handler => miview.IsVisibleChanged += handler,
                        handler => miview.IsVisibleChanged -= handler),
                        Observable.FromEventPattern<DependencyPropertyChangedEventHandler, DependencyPropertyChangedEventArgs>(
                        handler => miview.IsEnabledChanged += handler,
                        handler => miview.IsEnabledChanged -= handler),
                        (e1, e2) => miview.Visibility == Visibility.Visible && miview.IsEnabled)
                        .DistinctUntilChanged().Where(x => x == true).Take(1);
                        observable.Subscribe(x =>
                        {
                            var service = Locator.Current.GetService<ScreenMirrorManager>();
                            var img = miview.GetVisualChild<Image>();
                            var bitmapSource = img.Source as BitmapSource;
                            var sv = Util.GetVisualAncestor<StageView>(this);
                            ScribbleSheetStreamerManager.Instance.GetOrCreateStreamer(ScribbleSheet.ViewModel.ScribbleID);
                            ScribbleSheetStreamerManager.Instance.StreamBitmapSourceInScribble(service, bitmapSource, StageView.ViewModel);
                        }).DisposeWith(disposables);
                    }
                }

            };
            // Both 30-unit marker ellipses start hidden and filled with the theme's mid brush.
            centerEllipse.Visibility = Visibility.Hidden;
            posEllipse.Visibility = Visibility.Hidden;
            this.midBrush = this.FindResource("PrimaryHueMidBrush") as SolidColorBrush;
            this.redBrush = Brushes.Red;
            centerEllipse.Fill = midBrush;
            centerEllipse.Width = 30;
            centerEllipse.Height = 30;

            posEllipse.Fill = midBrush;
            posEllipse.Width = 30;
            posEllipse.Height = 30;

            // Emits the current accent brush at once, so the theme brush set just above is
            // replaced right away, and both ellipses are refilled on every later accent change.
            settings.WhenAnyValue(x => x.AccentColorBrush)
                .Subscribe(b =>
                {
                    midBrush = b;
                    if (centerEllipse != null)
                    {
                        centerEllipse.Fill = midBrush;
                    }
                    if (posEllipse != null)
                    {
                        posEllipse.Fill = midBrush;
                    }
                })
                .DisposeWith(disposables);

            // When the sheet zooms to its extent, the screenshot overlay starts watching for the
            // cursor and plays the zoom-out preview; with no ScribbleSheet nothing is subscribed.
            ScribbleSheet?.ViewModel.ZoomedToExtentWasFired.Subscribe(_ =>
            {
                if (this.GetVisualDescendent<MediaItemScibbleOverlayControls>("MediaItemScreenShotView") is MediaItemScibbleOverlayControls mssv)
                {
                    mssv.DetectMouseCursorApproach = true;
                    mssv.TriggerZoomOutAnimationPreview = true;
                }
            }).DisposeWith(disposables);

            // Skip(1) drops the value WhenAnyValue emits on subscribe, so the handler runs only
            // for real changes; the muted-volume subscription below does the same.
            MIVM.WhenAnyValue(x => x.DisableSnapRotation)
                .Skip(1)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(disableSnapRotationChanged)
                .DisposeWith(disposables);

            // observe video muting
            MIVM.WhenAnyValue(x => x.VolumeWasMutedShowUI)
               .Skip(1)
               .ObserveOn(RxApp.MainThreadScheduler)
               .Subscribe(volumeMutedChanged)
               .DisposeWith(disposables);

        }

        /// <summary>
        /// Applies one manipulation step to the current RenderTransform matrix, or to identity if
        /// it is not a MatrixTransform. Order: clamped scale about origin, then rotation about the
        /// element's centre, then translation; the tracking fields change with each step.
        /// </summary>
        public void DeltaTransformScatterItem(bool bypassScaling, bool bypassRotation, double deltaX, double deltaY, ManipulationDeltaEventArgs e, Vector? scale = null, double? rotation = null, Point? origin = null, bool useStaticRotation = false)
        {

            MatrixTransform mt = this.RenderTransform as MatrixTransform;

            var matrix = mt is null ? Matrix.Identity : mt.Matrix;

            if (scale is not null && origin is not null && bypassScaling == false)
            {
                // The scale is passed through CheckMinimumScale first, so ScaleX/ScaleY and both
                // matrices get the clamped factor, never the raw one.
                var scaleXY = CheckMinimumScale(scale.Value);
                ScaleX *= scaleXY.X;
                ScaleY *= scaleXY.Y;
                matrix.ScaleAt(scaleXY.X, scaleXY.Y, origin.Value.X, origin.Value.Y);

                // Transform gets the same scale about the same origin but no rotation or
                // translation, and is replaced by a new MatrixTransform.
                var mtTransform = Transform is null ? Matrix.Identity : Transform.Value;
                mtTransform.ScaleAt(scaleXY.X, scaleXY.Y, origin.Value.X, origin.Value.Y);
                Transform = new MatrixTransform(mtTransform);
            }
            if (rotation is not null && bypassRotation == false)
            {
                // RotateAt appends the rotation after the existing transform and stores the
                // negated angle as an absolute Rotation (30 gives -30). RotateAtPrepend rotates in
                // the item's local space and adds the angle (10 plus 30 gives 40).
                if (useStaticRotation == true)
                {
                    matrix.RotateAt(rotation.Value, this.ActualWidth / 2, this.ActualHeight / 2);
                    Rotation = -(rotation.Value);
                }
                else
                {
                    matrix.RotateAtPrepend(rotation.Value, this.ActualWidth / 2, this.ActualHeight / 2);
                    Rotation += (rotation.Value);
                }
            }

            // Translation is appended last, so deltaX/deltaY move the item in its parent's
            // coordinates whatever the scale or rotation.
            matrix.Translate(deltaX, deltaY);
            PositionX += deltaX;
            PositionY += deltaY;

            this.RenderTransform = new MatrixTransform(matrix);

            SetPlacementPropsOnViewModel();

            CounterScaleMediaItemUI();

            if (AppInfo.Instance.CurrentApp != AppID.Reactiv3 &&
                AppInfo.Instance.CurrentApp != AppID.Reactiv1)
            {
                return;
            }
        }

        private void PrintPositiongDebugStatements()
        {
        }

        /// <summary>
        /// Moves and optionally scales the item by editing the existing MatrixTransform in place,
        /// with no rotation step.
        /// </summary>
        public void TranslateScatterItem(double deltaX, double deltaY, Vector? scale = null, Point? origin = null)
        {
            PositionX += deltaX;
            PositionY += deltaY;

            var rt = this.RenderTransform as MatrixTransform;
            // A frozen Freezable cannot be changed, so a mutable copy is made. A missing
            // RenderTransform, or one that is not a MatrixTransform, is replaced by a new identity
            // transform.
            if (rt == null || rt.IsFrozen)
            {
                rt = (rt == null) ? new MatrixTransform() : rt.CloneCurrentValue();
                this.RenderTransform = rt;
            }
            var matrix = rt.Matrix;

            if (scale is not null && origin is not null)
            {
                var scaleXY = CheckMinimumScale(scale.Value);
                ScaleX *= scaleXY.X;
                ScaleY *= scaleXY.Y;
                matrix.ScaleAt(scaleXY.X, scaleXY.Y, origin.Value.X, origin.Value.Y);
            }

            matrix.Translate(deltaX, deltaY);

            rt.Matrix = matrix;

            // Transform is rebuilt as a pure scale taken from the updated render matrix, dropping
            // its translation and rotation.
            var (scaleOfChildX, scaleOfChildY) = GetMatrixScale(rt.Matrix);
            var st = Transform as MatrixTransform;
            // When Transform is the same object as the render transform, a new one is made so the
            // scale-only matrix written below does not overwrite the render matrix.
            if (st == null || st.IsFrozen || st == rt)
            {
                st = (st == null || st == rt) ? new MatrixTransform() : st.CloneCurrentValue();
                Transform = st;
            }


            var stMatrix = Matrix.Identity;
            stMatrix.Scale(scaleOfChildX, scaleOfChildY);

            st.Matrix = stMatrix;

            SetPlacementPropsOnViewModel();

            CounterScaleMediaItemUI();
        }

        /// <summary>
        /// Does the same as TranslateScatterItem but always assigns new MatrixTransform objects to
        /// both properties instead of editing the current ones.
        /// </summary>
        public void TranslateScatterItem0(double deltaX, double deltaY, Vector? scale = null, Point? origin = null)
        {
            PositionX += deltaX;
            PositionY += deltaY;

            MatrixTransform mt = this.RenderTransform as MatrixTransform;
            var matrix = mt is null ? Matrix.Identity : mt.Matrix;

            if (scale is not null && origin is not null)
            {
                var scaleXY = CheckMinimumScale(scale.Value);
                ScaleX *= scaleXY.X;
                ScaleY *= scaleXY.Y;

                matrix.ScaleAt(scaleXY.X, scaleXY.Y, origin.Value.X, origin.Value.Y);
            }

            matrix.Translate(deltaX, deltaY);

            this.RenderTransform = new MatrixTransform(matrix);

            var (scaleOfChildX, scaleOfChildY) = GetMatrixScale(this.RenderTransform.Value);

            var stMatrix = Matrix.Identity;
            stMatrix.Scale(scaleOfChildX, scaleOfChildY);

            Transform = new MatrixTransform(stMatrix);


            SetPlacementPropsOnViewModel();

            CounterScaleMediaItemUI();
        }


        /// <summary>
        /// Returns a scale factor that keeps the item's shorter side from shrinking below
        /// MIN_PIXEL_THRESHOLD screen pixels. Only the X component is checked, and a clamped result
        /// is uniform.
        /// </summary>
        public Vector CheckMinimumScale(Vector scale)
        {
            // Factors of 1 or more do not shrink the item and pass through unchanged.
            if (scale.X >= 1) return scale;

            CheckMinimumThreshold();

            // Turns the screen-pixel floor into item units by dividing by the work-area scale: for
            // example 100 at scale 2 gives 50.
            var minPixelThreshold = MIN_PIXEL_THRESHOLD / WorkArea.Scale.ScaleX;
            // This equals threshold divided by the shorter side: with a threshold of 50 and a
            // 400x200 item, min(8, 4) is 4, so minScale is 0.25.
            double minScale = 1 / Math.Min(ActualWidth / minPixelThreshold, ActualHeight / minPixelThreshold);
            if (ScaleX * scale.X < minScale)
            {
                // Picks the factor that lands ScaleX exactly on the floor: with ScaleX 0.5 and a
                // request of 0.4, the product 0.2 is below 0.25, so 0.25 / 0.5 gives 0.5 on both
                // axes.
                var newScale = minScale / ScaleX;
                return new Vector(newScale, newScale);
            }
            else
            {
                return scale;
            }
        }
        /// <summary>
        /// Animates from fromMatrix to toMatrix. Each frame writes the matrix to RenderTransform
        /// and, unless skipLayoutTransUpdate is set, to Transform, then syncs placement and
        /// counter-scales the UI.
        /// </summary>
        public void Animate(Matrix fromMatrix, Matrix toMatrix, IEasingFunction easing, int timeInMilliseconds = 250, Action completedCallback = null, bool skipLayoutTransUpdate = false)
        {
            // A null easing falls back to an ExponentialEase; the duration defaults to 250 ms.
            if (easing == null)
            {
                easing = new ExponentialEase();
            }

            RAnimator a = new RAnimator();

            // Both transforms are read once here, so frames keep writing to these objects even if
            // another method later assigns new ones. Both must be MatrixTransform instances
            // because the frame callback casts them.
            Transform trans = Transform;
            Transform rTrans = RenderTransform;
            // If either transform is null, nothing is animated and completedCallback is never
            // invoked.
            if (trans != null && rTrans != null)
            {
                RMatrixAnimation rArc = new RMatrixAnimation(fromMatrix, toMatrix, TimeSpan.FromMilliseconds(timeInMilliseconds), delegate (object o)
                {
                    Matrix matrix = (Matrix)o;
                    // Identity frames are not written to the transforms, but placement and
                    // counter-scaling still run for them.
                    if (matrix != Matrix.Identity)
                    {
                        ((MatrixTransform)rTrans).Matrix = matrix;
                        if (!skipLayoutTransUpdate && (MatrixTransform)trans != null)
                        {
                            ((MatrixTransform)trans).Matrix = matrix;
                        }
                    }
                    SetPlacementPropsOnViewModel();
                    CounterScaleMediaItemUI();
                }, easing);
                // When the animation ends, the caller's callback runs first and bitmap caching is
                // recalculated after it.
                a.Add(rArc, delegate
                {
                    completedCallback?.Invoke();
                    ReCalcBitmapCaching();
                });
                a.BeginAnimations();
            }
        }
    }
}
