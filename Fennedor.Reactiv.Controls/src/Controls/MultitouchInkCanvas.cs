/*
 * Turns touch, pen and keyboard-driven mouse drawing into WPF ink on a Canvas that hosts an
 * InkPresenter, keeping one live Stroke per pointer id in activeStrokes. The preview touch
 * overrides send each event to one of three handler families. The laser set runs when the
 * annotation view model's pen mode is LaserPointer. The set ending in "2" runs after
 * IsSelfEraseInk and uses the private editMode flag, FauxPenMode and EraserMode. The plain set
 * follows the view model's EditMode. Every family runs down, move, up: the down handler registers
 * a stroke through ProcessInkStart, moves append points (optionally a ContinuousBezier segment
 * with interpolated pressure), and the up handler adds a last point and drops the stroke from
 * activeStrokes. Erasing goes through ProcessStrokeErase, which StrokeErasing subscribers can
 * cancel, and laser and self-erasing strokes are given to UnfurlStroke or EraseStroke objects that
 * call RemoveCallback to take them off the presenter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Fennedor.BezierHelper;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Input;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Controls.Helpers;
using Fennedor.Reactiv.Controls.Interfaces;
using System.Numerics;
using ReactiveUI;
using Splat;
using NativeMethods = Fennedor.Input.NativeMethods;

namespace Fennedor.Reactiv.Controls
{
    /// <summary>
    /// Implements IFauxDraw so keyboard-driven mouse drawing can use the same stroke bookkeeping as
    /// touch, keyed by MouseID. Dispose only detaches handlers and drops references. The null
    /// checks at the top of the touch, mouse and key handlers turn later events into no-ops.
    /// </summary>
    public class MultitouchInkCanvas : Canvas, Splat.IEnableLogger, IFauxDraw, IDisposable
    {
        #region Public Delegates

        /// <summary>
        /// Raised with the finished stroke by DoTouchUp, DoTouchUp3LaserPointer and
        /// EndFauxDrawOnKeyUp, and only when a stroke was registered under that pointer id.
        /// DoTouchUp2 does not raise it.
        /// </summary>
        public event EventHandler<StrokeCollectedEventArgs> StrokeCollected;

        /// <summary>
        /// Raised by ProcessStrokeErase before a hit stroke is removed; a subscriber that sets
        /// Cancel keeps the stroke in the presenter.
        /// </summary>
        public event EventHandler<StrokeErasingEventArgs> StrokeErasing;

        #endregion Public Delegates

        #region Public Properties

        public double MinimumDrawingThreshold { get; set; } = 3;

        /// <summary>
        /// When true, the move handlers replace the last raw point with a smoothed ContinuousBezier
        /// segment. The private setter means only this class can change it.
        /// </summary>
        public bool UseBezier { get; private set; } = false;

        /// <summary>
        /// While false, OnMouseMove passes every mouse position to
        /// FauxDrawHelper.CheckFauxDrawThreshold. EndFauxDrawOnKeyUp resets it, so each keyboard
        /// drawing checks again from the start.
        /// </summary>
        public bool DrawingThresholdReached { get; set; }

        /// <summary>
        /// Set by StartFauxDrawOnKeyDown to the mouse position in this canvas's coordinates when
        /// keyboard drawing begins in edit mode.
        /// </summary>
        public Point DrawingStartPoint { get; set; }

        #endregion Public Properties

        #region Public Fields

        /// <summary>
        /// Set on Loaded to the inverse of the parent ScatterViewItem's transform, or to Identity
        /// when that item has no transform.
        /// </summary>
        public static readonly DependencyProperty ParentTransformProperty =
                            DependencyProperty.Register("ParentTransform", typeof(Transform), typeof(MultitouchInkCanvas), new PropertyMetadata(null));

        /// <summary>
        /// This default DrawingAttributes instance belongs to the property metadata, so every
        /// canvas that never sets the property shares it. ProcessInkStart clones it before giving
        /// it to a stroke, so per-stroke changes never reach the shared instance.
        /// </summary>
        public static readonly DependencyProperty DefaultDrawingAttributesProperty =
                            DependencyProperty.Register("DefaultDrawingAttributes", typeof(DrawingAttributes), typeof(MultitouchInkCanvas), new PropertyMetadata(new DrawingAttributes() { Color = Colors.Black, StylusTip = StylusTip.Ellipse, IgnorePressure = false, FitToCurve = false, Width = 2, Height = 2 }));

        /// <summary>
        /// In the self-erasing handlers, lets plain touch draw as if it were a pen. It also makes
        /// DoTouchMove2 derive pressure from pointer speed, which is why lastPt then holds window
        /// coordinates.
        /// </summary>
        public static readonly DependencyProperty FauxPenModeProperty =
            DependencyProperty.Register("FauxPenMode", typeof(bool), typeof(MultitouchInkCanvas), new PropertyMetadata(false));

        /// <summary>
        /// Makes DoTouchMove2 and DoTouchMove3LaserPoint erase at the pointer instead of extending
        /// the stroke.
        /// </summary>
        public static readonly DependencyProperty EraserModeProperty =
            DependencyProperty.Register("EraserMode", typeof(bool), typeof(MultitouchInkCanvas), new PropertyMetadata(false));

        /// <summary>
        /// Passed to each EraseStroke that ProcessInkStart creates for self-erasing ink.
        /// </summary>
        public static readonly DependencyProperty UnfurlTimeProperty =

                    DependencyProperty.Register("UnfurlTime", typeof(int), typeof(MultitouchInkCanvas), new PropertyMetadata(200));

        public static readonly DependencyProperty UnfurlDelayTimeProperty =

                    DependencyProperty.Register("UnfurlDelayTime", typeof(int), typeof(MultitouchInkCanvas), new PropertyMetadata(2000));

        #endregion Public Fields

        #region Private Fields

        /// <summary>
        /// Last recorded position per pointer id. When pressure comes from speed (FauxPenMode or
        /// the laser path) it holds window coordinates, because the next move measures its distance
        /// against a window-relative point.
        /// </summary>
        private Dictionary<int, Point> lastPt = new Dictionary<int, Point>();
        /// <summary>
        /// Pressure at the end of the previous segment per pointer id, used as the start value for
        /// Util.LerpArray in the next Bezier segment. Down handlers add it only when the id is
        /// missing, so a reused id keeps its old value until the next smoothed move overwrites it.
        /// </summary>
        private Dictionary<int, float> lastPressure = new Dictionary<int, float>();

        /// <summary>
        /// Pointer id to the stroke being drawn. An id is present from ProcessInkStart until an up
        /// handler, EndFauxDrawOnKeyUp or a Shift/Ctrl touch down removes it. Moves for ids not in
        /// the map add nothing.
        /// </summary>
        private Dictionary<int, Stroke> activeStrokes = new Dictionary<int, Stroke>();

        private InkPresenter inkPresenter;
        /// <summary>
        /// Ids of pointers currently down, including MouseID during keyboard drawing. DoTouchUp
        /// checks it to decide whether a pen lift with no stroke (the end of an erase) still
        /// deactivates the stylus.
        /// </summary>
        private List<int> pointerIds = new List<int>();
        protected System.Drawing.Pen defaultPen = new System.Drawing.Pen(System.Drawing.Color.White, 2.0f);

        private AnnotationViewModel annotationVm;
        /// <summary>
        /// Subscription to the view model's ClearStrokesObservable. A non-null value also stops
        /// SetAnnotationVM from subscribing a second time.
        /// </summary>
        private IDisposable clearStrokesDisp;
        private MediaItemViewModel mediaItemVM;
        /// <summary>
        /// Remembers the end point and time of finished pen strokes, measured against the main
        /// window. A pen down within the tracker's distance and time limits of one of them lets
        /// TryGetStroke return that stroke so the down handler can delete it.
        /// </summary>
        private PhantomStrokeTracker phantomStrokes = new PhantomStrokeTracker(maxDistance: 60, maxTimespan: 400);
        List<long> debugTime = new List<long>();
        /// <summary>
        /// Pointer id used in activeStrokes, pointerIds, lastPt and lastPressure for
        /// keyboard-driven mouse drawing.
        /// </summary>
        private int mouseID = 1;
        /// <summary>
        /// Self-erasing strokes mapped to their EraseStroke. ProcessInkStart adds an entry when
        /// ignoreAnnoVM is true, RemoveCallback removes one entry, and Clear disposes and removes
        /// all of them.
        /// </summary>
        private Dictionary<Stroke, EraseStroke> strokeEraseDelays = new Dictionary<Stroke, EraseStroke>();
        private Dictionary<Stroke, UnfurlStroke> unfurlingStrokes = new Dictionary<Stroke, UnfurlStroke>();
        /// <summary>
        /// Holds the BezierSteps settings subscription made on Loaded.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Set once by IsSelfEraseInk. It switches plain touch handling to the "2" handlers and
        /// turns on EraseStroke point counting during smoothed moves.
        /// </summary>
        private bool useForHuddleOverlay;
        /// <summary>
        /// Private drawing flag for the "2" handlers, separate from the view model's EditMode.
        /// Every assignment in this class sets it to true, so after the first qualifying down
        /// DoTouchMove2 processes all later moves.
        /// </summary>
        private bool editMode;

        /// <summary>
        ///  When key is pressed down by default StartFauxDrawOnKeyDown will call edit mode. We want to be able to temporarily disable edit mode for one mouse move.
        /// </summary>
        private bool isKeyPressed;

        /// <summary>
        /// OnMouseMode when shift or ctrl key are down we want to remove any existing strokes we have.
        /// </summary>
        private bool atLeastOneTouchDown;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// The presenter is created here but only added as a child in the Initialized handler. A
        /// transparent background, unlike a null one, makes the whole canvas hit-testable for
        /// touch. ClipToBounds hides ink that runs past the canvas edges.
        /// </summary>
        public MultitouchInkCanvas()
        {
            inkPresenter = new System.Windows.Controls.InkPresenter();
            this.Background = Brushes.Transparent;
            Initialized += MultiTouchInkCanvasInitialized;
            Loaded += MultitouchInkCanvasLoaded;
            ClipToBounds = true;
            SizeChanged += MultitouchInkCanvasSizeChanged;
        }

        /// <summary>
        /// Keeps the presenter the same size as the canvas, so stroke coordinates taken relative to
        /// the canvas land where they were drawn.
        /// </summary>
        private void MultitouchInkCanvasSizeChanged(object sender, SizeChangedEventArgs e)
        {
            //Make sure we resize th ink presenter to our heigh & width. Meaning when we set strokes from the bottom left corner they are drawn as we expect.
            if(inkPresenter != null)
            {
                inkPresenter.Width = e.NewSize.Width;
                inkPresenter.Height = e.NewSize.Height;
            }
        }

        #endregion Public Constructors

        #region Factory Methods

        public Transform ParentTransform
        {
            get => (Transform)GetValue(ParentTransformProperty);
            set => SetValue(ParentTransformProperty, value);
        }

        public DrawingAttributes DefaultDrawingAttributes
        {
            get => (DrawingAttributes)GetValue(DefaultDrawingAttributesProperty);
            set => SetValue(DefaultDrawingAttributesProperty, value);
        }

        public bool FauxPenMode
        {
            get => (bool)GetValue(FauxPenModeProperty);
            set => SetValue(FauxPenModeProperty, value);
        }

        public bool EraserMode
        {
            get => (bool)GetValue(EraserModeProperty);
            set => SetValue(EraserModeProperty, value);
        }

        /// <summary>
        /// Gets or sets the unfurl time in ms.
        /// </summary>
        public int UnfurlTime
        {
            get => (int)GetValue(UnfurlTimeProperty);
            set => SetValue(UnfurlTimeProperty, value);
        }

        public int UnfurlDelayTime
        {
            get => (int)GetValue(UnfurlDelayTimeProperty);
            set => SetValue(UnfurlDelayTimeProperty, value);
        }


        #endregion Factory Methods

        /// <summary>
        /// Reads and writes go straight to the presenter's collection. Replacing it does not touch
        /// activeStrokes or strokeEraseDelays, which keep their references to strokes of the old
        /// collection.
        /// </summary>
        public StrokeCollection Strokes
        {
            get => inkPresenter.Strokes;

            set => inkPresenter.Strokes = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether Shift or Ctrl key has been pressed.
        /// </summary>
        /// <value>
        /// <c>true</c> Shift or Ctrl key is pressed; otherwise, <c>false</c>.
        /// </value>
        public bool IsShiftOrCtrlKeyPressed
        {
            get => isKeyPressed;
            set => isKeyPressed = value;
        }

        public int MouseID { get => mouseID; set => mouseID = value; }

        /// <summary>
        /// Returns a clone, so callers can change the result without touching the rendered ink. It
        /// returns null after Dispose has cleared the presenter reference.
        /// </summary>
        public StrokeCollection GetStrokeCollection()
        {
            if (inkPresenter != null)
            {
                return inkPresenter.Strokes.Clone();
            }
            return null;
        }

        /// <summary>
        /// The cast throws if the argument is not an AnnotationViewModel, while null is accepted.
        /// Because of the clearStrokesDisp check, a later call with another view model keeps
        /// listening to the first one's ClearStrokesObservable.
        /// </summary>
        public void SetAnnotationVM(object avm)
        {
            annotationVm = (AnnotationViewModel)avm;
            if (annotationVm != null && clearStrokesDisp == null)
            {
                InitClearStrokesSubscription();
            }
        }

        /// <summary>
        /// One-way switch: nothing in this class sets useForHuddleOverlay back to false.
        /// </summary>
        public void IsSelfEraseInk()
        {
            useForHuddleOverlay = true;
        }

        /// <summary>
        /// The visual-ancestor lookup comes first. If no view model was set and DataContext is
        /// non-null, the DataContext cast overwrites mediaItemVM, with null when DataContext is
        /// some other type. The ScatterViewItem lookup and ParentTransform only run on that
        /// DataContext path.
        /// </summary>
        private void MultitouchInkCanvasLoaded(object sender, RoutedEventArgs e)
        {
            mediaItemVM = Util.GetViewModelFromVisualAncestor<MediaItemViewModel>(this);
            if (annotationVm == null)
            {
                if(DataContext != null)
                {
                    mediaItemVM = DataContext as MediaItemViewModel;
                    if(mediaItemVM != null)
                    {
                        annotationVm = mediaItemVM.AnnotationViewModel;
                        if (annotationVm != null)
                        {
                            InitClearStrokesSubscription();
                        }

                        var par = Util.FindParent<ScatterViewItem>(this);
                        if (par != null)
                            ParentTransform = par.Transform != null ? (Transform)par.Transform.Inverse : Transform.Identity;
                    }
                    
                }
            }

            // Copies each BezierSteps value into ContinuousBezier.Steps. Loaded can fire more than
            // once in WPF, and each time adds another subscription to disposables.
            Locator.Current.GetService<PlayerSettings>().WhenAnyValue(x => x.BezierSteps).Subscribe(x => ContinuousBezier.Steps = x).DisposeWith(disposables);
            
        }

        private void InitClearStrokesSubscription()
        {
            // ObserveOn moves the clear onto the UI thread, where the presenter's strokes are
            // rendered. It clears only the strokes and leaves strokeEraseDelays as it is, unlike
            // Clear.
            clearStrokesDisp = annotationVm.ClearStrokesObservable.ObserveOn(ReactiveUI.RxApp.MainThreadScheduler).Subscribe(x =>
            {
                if (annotationVm != null && annotationVm.Parent != null)
                    annotationVm.Parent.IsInked = false;
                this.Strokes.Clear();
            });
        }

        /// <summary>
        /// The presenter joins the visual tree here, after construction, so it is drawn over any
        /// children added before initialization.
        /// </summary>
        private void MultiTouchInkCanvasInitialized(object sender, EventArgs e)
        {
            if (inkPresenter != null)
                Children.Add(inkPresenter);
        }

        #region faux mousedraw

        /// <summary>
        /// Keyboard drawing move step, keyed by MouseID. It ignores moves after a Shift/Ctrl touch
        /// down until EndFauxDrawOnKeyUp clears the flag, and it leaves the event unhandled outside
        /// edit mode so other elements get it. In eraser mode each move removes at most one stroke
        /// under the cursor.
        /// </summary>
        public void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (atLeastOneTouchDown)
                return;

            var vm = annotationVm;
            var activeStrokes = this.activeStrokes;

            if (vm == null || activeStrokes == null)
                return;

            if (vm.EditMode == false)
            {
                e.Handled = false;
                return;
            }

            if (vm.SelectedPenMode == PenMode.Eraser)
            {
                var pt = Mouse.GetPosition(this);
                ProcessStrokeErase(new Point(pt.X, pt.Y));
                return;
            }

            var pt2 = Mouse.GetPosition(this);

            if (DrawingThresholdReached == false)
            {
                FauxDrawHelper.CheckFauxDrawThreshold(this, pt2, MouseID);
            }

            Stroke stroke = null;
            // A stroke exists only after ProcessInkStart ran for MouseID, so moves before the
            // drawing starts are ignored apart from the threshold check.
            if (activeStrokes.TryGetValue(MouseID, out stroke))
            {
                float pressure = 1;

                // The last raw point, added by the previous move, is removed and replaced with a
                // curve from the previous point to the new one; the Count > 1 test keeps the start
                // point. Pressure along the curve goes from lastPressure to the fixed mouse
                // pressure of 1.
                if (UseBezier)
                {
                    if (stroke.StylusPoints.Count > 1)
                        stroke.StylusPoints.RemoveAt(stroke.StylusPoints.Count - 1);

                    var path = ContinuousBezier.ContinuePath(MouseID, pt2, 0.75);

                    if (path != null && path.Count > 1)
                    {
                        // The lastPressure indexer throws if MouseID was never added, which
                        // AddDrawingStartPoint does when drawing starts.
                        var lerp = Util.LerpArray(lastPressure[MouseID], pressure, path.Count);
                        lastPressure[MouseID] = pressure;

                        StylusPointCollection points = new StylusPointCollection(stroke.StylusPoints.Description, path.Count);

                        int i = 0;
                        foreach (var point in path)
                        {
                            points.Add(new StylusPoint(point.X, point.Y, (float)lerp[i++]));
                        }

                        stroke.StylusPoints.Add(points);
                    }
                }

                // The raw point is always appended, after any smoothed segment. With smoothing on,
                // the next move removes it again.
                stroke.StylusPoints.Add(new StylusPoint(pt2.X, pt2.Y, pressure));
                lastPt[MouseID] = pt2;
            }

            if (vm.EditMode)
            {
                base.OnMouseMove(e); 
            }

            // The event counts as handled only in edit mode, so outside it the mouse move keeps
            // routing.
            e.Handled = vm.EditMode;
        }

        /// <summary>
        /// Key-down step of keyboard drawing. It does nothing in eraser mode and always registers
        /// MouseID in pointerIds. Only if the view model is already in edit mode does it stop
        /// pinning, record DrawingStartPoint and capture the mouse. Execute on a ReactiveUI command
        /// returns an observable that only runs once subscribed, hence the empty Subscribe.
        /// </summary>
        public void StartFauxDrawOnKeyDown(object sender, KeyEventArgs e)
        {
            var vm = annotationVm;
            var pointerIds = this.pointerIds;

            if (vm == null || pointerIds == null)
            {
                return;
            }

            if (vm.SelectedPenMode == PenMode.Eraser)
            {
                return;
            }

            if (pointerIds.Contains(MouseID) == false)
            {
                pointerIds.Add(MouseID);
            }

            if (vm.EditMode)
            {
                if (mediaItemVM != null)
                {
                    mediaItemVM.IsBeingPinned = false;
                }

                //Update our edit stamp.
                vm.StylusActivated.Execute().Subscribe();

                vm.EditMode = true;

                var currentPoint = Mouse.GetPosition(this);
                DrawingStartPoint = currentPoint;

                // Capture keeps mouse moves coming to this canvas even when the cursor leaves it,
                // until EndFauxDrawOnKeyUp calls Mouse.Capture(null).
                Mouse.Capture(this);
            }

            if (vm.EditMode)
            {
                base.OnKeyDown(e);
            }
            e.Handled = vm.EditMode;
        }

        /// <summary>
        /// Starts a stroke from a single point. With pointer args, only a pen whose native event is
        /// not flagged inverted (the eraser end) starts ink, keyed by the native event's Id with
        /// the view model's attributes; if the native args are null no stroke starts. Without args
        /// (keyboard drawing) the stroke is keyed by pointID. The Bezier path, lastPt and
        /// lastPressure are set under pointID in both cases.
        /// </summary>
        public void AddDrawingStartPoint(Point pt, int pointID, float pressure, ReactivPointerArgs e)
        {
            StylusPointCollection points = new StylusPointCollection();
            points.Add(new StylusPoint(pt.X, pt.Y, pressure));
            var p = points;

            if (e != null)
            {
                NativeMethods.InteropTouchEventArgs ie = e.Device.GetEventArgs();

                if (ie != null && ie.PenFlags.HasFlag(NativeMethods.User32.PEN_FLAGS.PEN_FLAG_INVERTED) == false)
                {
                    ProcessInkStart(ie.Id, p, false);
                }
            }
            else
            {
                ProcessInkStart(pointID, p);
            }


            if (UseBezier)
            {
                ContinuousBezier.StartPath(pointID, pt, 0.75);
            }

            lastPt[pointID] = pt;
            // An existing pressure entry is kept rather than overwritten, so the first smoothed
            // segment of a reused id interpolates from that old value.
            if (!lastPressure.ContainsKey(pointID))
            {
                lastPressure.Add(pointID, pressure);
            }
        }

        /// <summary>
        /// Finishes keyboard drawing. DoTouchDown also calls it on every pen down to close any
        /// keyboard stroke first. If a touch went down while Shift/Ctrl was held, that touch
        /// already deleted the keyboard stroke, so only the flag is reset here.
        /// </summary>
        public void EndFauxDrawOnKeyUp()
        {
            if (atLeastOneTouchDown) //Stop error when we hit ctrl or shift with no pointers down
            {
                atLeastOneTouchDown = false;
                return;
            }

            var activeStrokes = this.activeStrokes;
            var vm = annotationVm;
            var inkPresenter = this.inkPresenter;

            if (activeStrokes == null || vm == null || inkPresenter == null)
                return;

            if (UseBezier)
            {
                ContinuousBezier.FinishPath(MouseID);
            }

            Stroke stroke;
            if (activeStrokes.TryGetValue(MouseID, out stroke))
            {
                activeStrokes.Remove(MouseID);

                // Laser strokes get an UnfurlStroke that holds RemoveCallback for taking the
                // stroke off later. The object is not stored here.
                if (vm.LaserPointerSelected == true)
                {
                    UnfurlStroke unfurlingStroke = new UnfurlStroke(stroke, vm.UnfurlDelayTime, RemoveCallback);
                }
            }

            // Clears the parent's IsInked flag once no strokes are left on the presenter.
            if (inkPresenter.Strokes.Count < 1)
            {
                if (vm.Parent != null)
                    vm.Parent.IsInked = false;
            }

            vm.EndKeyboardBasedEditMode();

            Mouse.Capture(null);

            // TryGetValue leaves stroke null when MouseID had no stroke, so StrokeCollected is
            // raised only for a real stroke.
            if(stroke != null)
            {
                OnRaiseStrokeCollected(new StrokeCollectedEventArgs(stroke));
            }

            DrawingThresholdReached = false;
        }
        #endregion

        #region Touchdown Processing

        /// <summary>
        /// Touch or pen down for the plain handler set. Touch starts ink only while the view model
        /// is already in edit mode. A pen always does: it ends any keyboard drawing, signals
        /// StylusActivated, forces EditMode on, then either erases or starts a stroke depending on
        /// the pen mode.
        /// </summary>
        public void DoTouchDown(ReactivPointerArgs e)
        {
            var vm = annotationVm;
            var activeStrokes = this.activeStrokes;
            var inkPresenter = this.inkPresenter;
            var pointerIds = this.pointerIds;

            if (vm == null || activeStrokes == null || inkPresenter == null || pointerIds == null)
            {
                return;
            }

            // Remove Current stroke if shift or ctrl key is down.
            if (IsShiftOrCtrlKeyPressed)
            {
                atLeastOneTouchDown = true;// So we know that the key was pressed and a touchdown occured to start updating actual pointer ids
                if (activeStrokes.ContainsKey(MouseID))
                {
                    var stroke = activeStrokes[MouseID];
                    if (stroke != null)
                        inkPresenter.Strokes.Remove(stroke);

                    activeStrokes.Remove(MouseID);
                }

                if (pointerIds.Contains(MouseID))
                {
                    pointerIds.Remove(MouseID);
                }

                if (lastPressure.ContainsKey(MouseID))
                {
                    lastPressure.Remove(MouseID);
                }
            }



            var pressure = e.Pressure;
            // Capturing the pointer makes its later move and up events reach this canvas even
            // outside its bounds.
            e.CapturePointer(this);

            if (pointerIds.Contains(e.Id) == false)
            {
                pointerIds.Add(e.Id);
            }

            if (e.PointerType == ReactivPointerArgs.EventType.Pen)
            {

                // Positions are measured against the main window, as in the up handlers, so the
                // tracker compares points in one coordinate space. A matching recent stroke is
                // deleted before the new stroke starts.
                if (AppInfo.Instance.UsePhantomStrokeRemoval)
                {
                    var picPt = e.GetPosition(System.Windows.Application.Current.MainWindow);

                    var pt = new StylusPoint(picPt.X, picPt.Y, pressure);
                    if (phantomStrokes.TryGetStroke(pt, e.Timestamp, out Stroke stroke))
                    {
                        inkPresenter.Strokes.Remove(stroke);
                    };
                }
            }

            if (e.PointerType == ReactivPointerArgs.EventType.Pen || vm.EditMode)
            {

                if (mediaItemVM != null)
                {
                    mediaItemVM.IsBeingPinned = false;
                }

                if (e.PointerType == ReactivPointerArgs.EventType.Pen)
                {
                    EndFauxDrawOnKeyUp();

                    //Update our edit stamp.
                    vm.StylusActivated.Execute(e).Subscribe();

                    vm.EditMode = true;
                }

                var p = e.GetPosition(this);

                if (annotationVm.SelectedPenMode == PenMode.Eraser)
                {
                    ProcessStrokeErase(new Point(p.X, p.Y));
                }
                else
                {
                    AddDrawingStartPoint(p, e.Id, pressure, e);
                }

            }

            e.Handled = vm.EditMode;
        }

        /// <summary>
        /// Move step for the plain set. Outside edit mode the event is passed on unhandled. The
        /// pen's eraser end or the view model's eraser mode erases at the point; otherwise the
        /// pointer's stroke gets the device pressure, optionally smoothed first.
        /// </summary>
        public void DoTouchMove(ReactivPointerArgs e)
        {
            var vm = annotationVm;
            var activeStrokes = this.activeStrokes;

            if (vm == null || activeStrokes == null)
                return;

            if (vm.EditMode == false)
            {
                e.Handled = false;
                return;
            }

            var pt = e.GetPosition(this);

            if (e.IsEraser || vm.SelectedPenMode == PenMode.Eraser)
            {
                ProcessStrokeErase(new Point(pt.X, pt.Y));
                e.Handled = true;
                return;
            }
            else
            {
                Stroke stroke = null;


                if (activeStrokes.TryGetValue(e.Id, out stroke))
                {
                    float pressure = e.Pressure;

                    if (UseBezier)
                    {
                        if (stroke.StylusPoints.Count > 1)
                            stroke.StylusPoints.RemoveAt(stroke.StylusPoints.Count - 1);

                        // Same splice as in OnMouseMove, but the interpolation ends at the device
                        // pressure, e.g. from lastPressure 0.4 to a current 0.8.
                        var path = ContinuousBezier.ContinuePath(e.Id, pt, 0.75);

                        if (path != null && path.Count > 1)
                        {
                            var lerp = Util.LerpArray(lastPressure[e.Id], pressure, path.Count);
                            lastPressure[e.Id] = pressure;

                            StylusPointCollection points = new StylusPointCollection(stroke.StylusPoints.Description, path.Count);

                            int i = 0;
                            foreach (var point in path)
                            {
                                points.Add(new StylusPoint(point.X, point.Y, (float)lerp[i++]));
                            }

                            stroke.StylusPoints.Add(points);
                        }
                    }

                    stroke.StylusPoints.Add(new StylusPoint(pt.X, pt.Y, pressure));

                    lastPt[e.Id] = pt;
                }
            }

            e.Handled = vm.EditMode;
        }

        /// <summary>
        /// Up step for the plain set. Only pen strokes get a phantom-tracker entry, a finished
        /// Bezier path and a closing point; a touch stroke is just dropped from activeStrokes. A
        /// pen lift with no stroke but a known id still signals StylusDeActivated, which ends an
        /// erase gesture.
        /// </summary>
        public void DoTouchUp(ReactivPointerArgs e)
        {
            var activeStrokes = this.activeStrokes;
            var vm = annotationVm;
            var inkPresenter = this.inkPresenter;
            if (activeStrokes == null || vm == null || inkPresenter == null)
                return;

            if (e.Captured == this)
            {
                e.ReleaseCapture(this);
            }

            Stroke stroke = null;

            if (activeStrokes.TryGetValue(e.Id, out stroke))
            {
                if (e.PointerType == ReactivPointerArgs.EventType.Pen)
                {
                    if (vm == null)
                    {
                        return;
                    }

                    if (vm.EditMode)
                    {
                        if (activeStrokes.ContainsKey(e.Id) && AppInfo.Instance.UsePhantomStrokeRemoval)
                        {
                            var picPt = e.GetPosition(System.Windows.Application.Current.MainWindow);

                            StylusPoint pt = new StylusPoint(picPt.X, picPt.Y, e.Pressure);
                            phantomStrokes.AddStroke(point: pt,
                                                     timestamp: e.Timestamp,
                                                     activeStrokes[e.Id]);
                        }

                        vm.StylusDeActivated.Execute(e).Subscribe();
                    }

                    if (UseBezier)
                    {
                        ContinuousBezier.FinishPath(e.Id);
                    }

                    var p = e.GetPosition(this);

                    stroke.StylusPoints.Add(new StylusPoint(p.X, p.Y, e.Pressure));
                }

                activeStrokes[e.Id] = null;
                activeStrokes.Remove(e.Id);
            }
            else //stop erasing
            {
                if (e.PointerType == ReactivPointerArgs.EventType.Pen && pointerIds.Contains(e.Id))
                {
                    vm.StylusDeActivated.Execute(e).Subscribe();
                }
            }

            // The id is removed whether or not a stroke existed, so the next down with this id
            // starts clean.
            pointerIds.Remove(e.Id);

            e.Handled = vm.EditMode;

            if (inkPresenter.Strokes.Count < 1)
            {
                if (vm.Parent != null)
                    vm.Parent.IsInked = false;
            }

            // Resetting the flag lets OnMouseMove handle keyboard drawing again after a touch that
            // came down with Shift/Ctrl held.
            atLeastOneTouchDown = false;

            if(stroke != null)
            {
                OnRaiseStrokeCollected(new StrokeCollectedEventArgs(stroke));
            }
        }

        /// <summary>
        /// Down step for self-erasing ink. It starts ink for a pen or, with FauxPenMode, any touch,
        /// using DefaultDrawingAttributes, and registers an EraseStroke through ProcessInkStart's
        /// ignoreAnnoVM path. ProcessInkStart still returns without a stroke when no annotation
        /// view model is set.
        /// </summary>
        public void DoTouchDown2(ReactivPointerArgs e)
        {
            var pointerIds = this.pointerIds;
            var inkPresenter = this.inkPresenter;

            if (pointerIds == null || inkPresenter == null)
            {
                return;
            }

            var pressure = e.Pressure;
            e.CapturePointer(this);

            if (pointerIds.Contains(e.Id) == false)
            {
                pointerIds.Add(e.Id);
            }

            if (e.PointerType == ReactivPointerArgs.EventType.Pen)
            {


                if (AppInfo.Instance.UsePhantomStrokeRemoval)
                {
                    var picPt = e.GetPosition(System.Windows.Application.Current.MainWindow);

                    var pt = new StylusPoint(picPt.X, picPt.Y, pressure);
                    if (phantomStrokes.TryGetStroke(pt, e.Timestamp, out Stroke stroke))
                    {
                        inkPresenter.Strokes.Remove(stroke);
                    };
                }
            }

            if (e.PointerType == ReactivPointerArgs.EventType.Pen || FauxPenMode)
            {
                if (mediaItemVM != null)
                {
                    mediaItemVM.IsBeingPinned = false;
                }

                editMode = true;

                var p = e.GetPosition(this);

                StylusPointCollection points = new StylusPointCollection();
                points.Add(new StylusPoint(p.X, p.Y, pressure));
                var pc = points;

                ProcessInkStart(e.Id, pc, true);

                if (UseBezier)
                {
                    ContinuousBezier.StartPath(e.Id, p, 0.75);
                }


                var par = Window.GetWindow(this);
                var parPoint = e.GetPosition(par);

                // With FauxPenMode, the start point is stored in window coordinates to match the
                // window-relative points DoTouchMove2 uses for its speed-based pressure.
                if (FauxPenMode)
                {
                    lastPt[e.Id] = parPoint;
                }
                else
                {
                    lastPt[e.Id] = p;
                }



                if (!lastPressure.ContainsKey(e.Id))
                {
                    lastPressure.Add(e.Id, pressure);
                }
            }

            e.Handled = editMode;
        }

        /// <summary>
        /// Move step for self-erasing ink, gated by the private editMode flag. Strokes are looked
        /// up by the native event's Id, and the method returns without setting Handled when the
        /// native args are null. The inverted pen flag or EraserMode erases instead of drawing.
        /// </summary>
        public void DoTouchMove2(ReactivPointerArgs e)
        {
            if (editMode == false)
            {
                e.Handled = false;
                return;
            }

            var iea = e.Device.GetEventArgs();
            var activeStrokes = this.activeStrokes;

            if (iea == null || activeStrokes == null)
                return;


            var p = e.GetPosition(this);

            if ((iea.PenFlags & NativeMethods.User32.PEN_FLAGS.PEN_FLAG_INVERTED) > 0 || EraserMode)
            {
                ProcessStrokeErase(new Point(p.X, p.Y));
                return;
            }
            else
            {
                Stroke stroke = null;
                if (activeStrokes.TryGetValue(iea.Id, out stroke))
                {
                    var par = Window.GetWindow(this);
                    var parPoint = e.GetPosition(par);

                    // Highlighters always get pressure 1. FauxPenMode turns speed into pressure:
                    // with 30 units moved since the last point, 30 / 150 = 0.2 gives 0.8. A still
                    // pointer is clamped to 0.01, giving 0.99, and 150 or more gives 0. Otherwise
                    // the device pressure is used.
                    float pressure = (float)iea.Pressure;

                    if (DefaultDrawingAttributes.IsHighlighter == true)
                    {
                        pressure = 1;
                    }
                    else if (FauxPenMode == true)
                    {
                        double distFromLastPointLength = System.Windows.Point.Subtract(lastPt[iea.Id], parPoint).Length;
                        var pressureFactor = 150f; //dependent on stroke thickness
                        pressure = (float)(1.0 - Math.Min(Math.Max(distFromLastPointLength / pressureFactor, 0.01), 1));
                    }

                    if (UseBezier)
                    {
                        if (stroke.StylusPoints.Count > 1)
                            stroke.StylusPoints.RemoveAt(stroke.StylusPoints.Count - 1);

                        var path = ContinuousBezier.ContinuePath(iea.Id, p, 0.75);

                        if (path != null && path.Count > 1)
                        {
                            // Only the smoothed segment's points are reported to the stroke's
                            // EraseStroke, not the raw point appended after them.
                            if(useForHuddleOverlay && strokeEraseDelays.ContainsKey(stroke))
                            {
                                strokeEraseDelays[stroke].AddPointCount(path.Count);
                            }

                            var lerp = Util.LerpArray(lastPressure[iea.Id], pressure, path.Count);
                            lastPressure[iea.Id] = pressure;

                            StylusPointCollection points = new StylusPointCollection(stroke.StylusPoints.Description, path.Count);

                            int i = 0;
                            foreach (var point in path)
                            {
                                points.Add(new StylusPoint(point.X, point.Y, (float)lerp[i++]));
                            }

                            stroke.StylusPoints.Add(points);
                        }
                    }

                    stroke.StylusPoints.Add(new StylusPoint(p.X, p.Y, pressure));

                    if (FauxPenMode)
                    {
                        lastPt[iea.Id] = parPoint;
                    }
                    else
                    {
                        lastPt[iea.Id] = p;
                    }
                }
            }


            e.Handled = editMode;
        }

        /// <summary>
        /// Up step for self-erasing ink. It records phantom data, signals StylusDeActivated, adds
        /// the closing point and tells the EraseStroke that the stroke ended. It does not raise
        /// StrokeCollected or touch pointerIds. The stroke stays in the presenter until its
        /// EraseStroke calls RemoveCallback or Clear runs.
        /// </summary>
        public void DoTouchUp2(ReactivPointerArgs e)
        {
            var activeStrokes = this.activeStrokes;
            var vm = annotationVm;

            if (activeStrokes == null || vm == null)
                return;

            if (e.Captured == this)
            {
                e.ReleaseCapture(this);
            }

            Stroke stroke = null;

            if (activeStrokes.TryGetValue(e.Id, out stroke))
            {
                if (e.PointerType == ReactivPointerArgs.EventType.Pen || FauxPenMode)
                {
                    editMode = true;

                    if (editMode)
                    {
                        if (activeStrokes.ContainsKey(e.Id) && AppInfo.Instance.UsePhantomStrokeRemoval)
                        {
                            var picPt = e.GetPosition(System.Windows.Application.Current.MainWindow);

                            StylusPoint pt = new StylusPoint(picPt.X, picPt.Y, e.Pressure);
                            phantomStrokes.AddStroke(point: pt,
                                                     timestamp: e.Timestamp,
                                                     activeStrokes[e.Id]);
                        }

                        vm.StylusDeActivated.Execute(e).Subscribe();
                    }

                    if (UseBezier)
                    {
                        ContinuousBezier.FinishPath(e.Id);
                    }

                    var p = e.GetPosition(this);

                    stroke.StylusPoints.Add(new StylusPoint(p.X, p.Y, e.Pressure));

                    if (useForHuddleOverlay && strokeEraseDelays.ContainsKey(stroke))
                    {
                        // The null-conditional call covers a null value stored under the stroke in
                        // the dictionary.
                        strokeEraseDelays[stroke]?.StrokeEnded();
                    }

                }

                activeStrokes[e.Id] = null;
                activeStrokes.Remove(e.Id);
            }

            e.Handled = editMode;
        }

        /// <summary>
        /// Down step for the laser pointer, run whenever the pen mode is LaserPointer. It drops the
        /// keyboard stroke on Shift/Ctrl as DoTouchDown does, removes phantom strokes for a pen,
        /// then starts a stroke with the view model's attributes for a pen or for touch in edit
        /// mode. Unlike DoTouchDown it does not end keyboard drawing or signal StylusActivated.
        /// </summary>
        public void DoTouchDown3LaserPointer(ReactivPointerArgs e)
        {
            var pointerIds = this.pointerIds;
            var inkPresenter = this.inkPresenter;
            var vm = annotationVm;
            var activeStrokes = this.activeStrokes;

            if (activeStrokes == null || pointerIds == null || inkPresenter == null || vm == null)
            {
                return;
            }

            var pressure = e.Pressure;


            // Remove Current stroke if shift or ctrl key is down.
            if (IsShiftOrCtrlKeyPressed)
            {
                atLeastOneTouchDown = true;
                if (activeStrokes.ContainsKey(MouseID))
                {
                    var stroke = activeStrokes[MouseID];
                    if (stroke != null)
                        inkPresenter.Strokes.Remove(stroke);

                    activeStrokes.Remove(MouseID);
                }

                if (pointerIds.Contains(MouseID))
                {
                    pointerIds.Remove(MouseID);
                }

                if (lastPressure.ContainsKey(MouseID))
                {
                    lastPressure.Remove(MouseID);
                }
            }

            e.CapturePointer(this);

            if (pointerIds.Contains(e.Id) == false)
            {
                pointerIds.Add(e.Id);
            }

            if (e.PointerType == ReactivPointerArgs.EventType.Pen)
            {

                if (AppInfo.Instance.UsePhantomStrokeRemoval)
                {
                    var picPt = e.GetPosition(System.Windows.Application.Current.MainWindow);

                    var pt = new StylusPoint(picPt.X, picPt.Y, pressure);
                    if (phantomStrokes.TryGetStroke(pt, e.Timestamp, out Stroke stroke))
                    {
                        inkPresenter.Strokes.Remove(stroke);
                    };
                }
            }

            if (e.PointerType == ReactivPointerArgs.EventType.Pen || vm.EditMode)
            {
                if (mediaItemVM != null)
                {
                    mediaItemVM.IsBeingPinned = false;
                }

                vm.EditMode = true;

                var p = e.GetPosition(this);

                StylusPointCollection points = new StylusPointCollection();
                points.Add(new StylusPoint(p.X, p.Y, pressure));
                var pc = points;

                ProcessInkStart(e.Id, pc);

                if (UseBezier)
                {
                    ContinuousBezier.StartPath(e.Id, p, 0.75);
                }

                // EditMode was set true just above, so lastPt holds window coordinates, matching
                // the speed-based pressure in DoTouchMove3LaserPoint.
                if (vm.EditMode)
                {
                    var par = Window.GetWindow(this);
                    var parPoint = e.GetPosition(par);
                    lastPt[e.Id] = parPoint;
                }
                else
                {
                    lastPt[e.Id] = p;
                }


                if (!lastPressure.ContainsKey(e.Id))
                {
                    lastPressure.Add(e.Id, pressure);
                }
            }

            e.Handled = vm.EditMode;
        }

        /// <summary>
        /// Move step for the laser pointer. Erasing follows the pen's eraser flag or EraserMode
        /// rather than the pen mode, which is LaserPointer here. Since edit mode has been checked,
        /// a non-highlighter stroke always gets speed-based pressure: 75 units moved gives 1 - 0.5
        /// = 0.5.
        /// </summary>
        public void DoTouchMove3LaserPoint(ReactivPointerArgs e)
        {
            var activeStrokes = this.activeStrokes;
            var vm = annotationVm;

            if (activeStrokes == null || vm == null)
                return;

            if (vm.EditMode == false)
            {
                e.Handled = false;
                return;
            }

            var p = e.GetPosition(this);

            if (e.IsEraser || EraserMode)
            {
                ProcessStrokeErase(new Point(p.X, p.Y));
                return;
            }

            Stroke stroke = null;
            if (activeStrokes.TryGetValue(e.Id, out stroke))
            {
                var par = Window.GetWindow(this);
                var parPoint = e.GetPosition(par);

                float pressure = e.Pressure;

                if (DefaultDrawingAttributes.IsHighlighter == true)
                {
                    pressure = 1;
                }
                else if (vm.EditMode == true)
                {
                    double distFromLastPointLength = System.Windows.Point.Subtract(lastPt[e.Id], parPoint).Length;
                    var pressureFactor = 150f; //dependent on stroke thickness
                    pressure = (float)(1.0 - Math.Min(Math.Max(distFromLastPointLength / pressureFactor, 0.01), 1));
                }

                if (UseBezier)
                {
                    if (stroke.StylusPoints.Count > 1)
                        stroke.StylusPoints.RemoveAt(stroke.StylusPoints.Count - 1);

                    var path = ContinuousBezier.ContinuePath(e.Id, p, 0.75);

                    if (path != null && path.Count > 1)
                    {
                        if(useForHuddleOverlay && strokeEraseDelays.ContainsKey(stroke))
                        {
                            strokeEraseDelays[stroke].AddPointCount(path.Count);
                        }

                        var lerp = Util.LerpArray(lastPressure[e.Id], pressure, path.Count);
                        lastPressure[e.Id] = pressure;

                        StylusPointCollection points = new StylusPointCollection(stroke.StylusPoints.Description, path.Count);

                        int i = 0;
                        foreach (var point in path)
                        {
                            points.Add(new StylusPoint(point.X, point.Y, (float)lerp[i++]));
                        }

                        stroke.StylusPoints.Add(points);
                    }
                }

                stroke.StylusPoints.Add(new StylusPoint(p.X, p.Y, pressure));
                if (vm.EditMode)
                {
                    lastPt[e.Id] = parPoint;
                }
                else
                {
                    lastPt[e.Id] = p;
                }
            }

            e.Handled = vm.EditMode;
        }

        /// <summary>
        /// Up step for the laser pointer, like DoTouchUp, except that every finished stroke from a
        /// pen, or from touch in edit mode, gets an UnfurlStroke using the view model's
        /// UnfurlDelayTime. It has no erase-ending branch for lifts without a stroke.
        /// </summary>
        public void DoTouchUp3LaserPointer(ReactivPointerArgs e)
        {
            var activeStrokes = this.activeStrokes;
            var vm = annotationVm;

            if (activeStrokes == null || vm == null)
                return;

            if (e.Captured == this)
            {
                e.ReleaseCapture(this);
            }

            Stroke stroke = null;

            if (activeStrokes.TryGetValue(e.Id, out stroke))
            {
                if (e.PointerType == ReactivPointerArgs.EventType.Pen || vm.EditMode)
                {
                    editMode = true;
                    if (editMode)
                    {
                        if (activeStrokes.ContainsKey(e.Id) && AppInfo.Instance.UsePhantomStrokeRemoval)
                        {
                            var picPt = e.GetPosition(System.Windows.Application.Current.MainWindow);

                            StylusPoint pt = new StylusPoint(picPt.X, picPt.Y, e.Pressure);
                            phantomStrokes.AddStroke(point: pt,
                                                     timestamp: e.Timestamp,
                                                     activeStrokes[e.Id]);
                        }

                        vm.StylusDeActivated.Execute(e).Subscribe();
                    }

                    if (UseBezier)
                    {
                        ContinuousBezier.FinishPath(e.Id);
                    }

                    var p = e.GetPosition(this);

                    stroke.StylusPoints.Add(new StylusPoint(p.X, p.Y, e.Pressure));

                    //Unfurl laser lines even if scatterview item is not in editmode.
                    UnfurlStroke unfurlingStroke = new UnfurlStroke(stroke, vm.UnfurlDelayTime, RemoveCallback);
                }

                activeStrokes[e.Id] = null;
                activeStrokes.Remove(e.Id);
            }

            pointerIds.Remove(e.Id);

            e.Handled = vm.EditMode;

            if (inkPresenter.Strokes.Count < 1)
            {
                if (vm.Parent != null)
                    vm.Parent.IsInked = false;
            }

            atLeastOneTouchDown = false;

            if(stroke != null)
            {
                OnRaiseStrokeCollected(new StrokeCollectedEventArgs(stroke));
            }
        }

        /// <summary>
        /// The pen mode is read on every event, so switching to or from LaserPointer mid-stroke
        /// sends the following moves and up to another handler family. A family only extends
        /// strokes that are in activeStrokes, which all families share.
        /// </summary>
        protected override void OnPreviewTouchDown(TouchEventArgs e)
        {
            if (annotationVm?.SelectedPenMode == PenMode.LaserPointer)
            {
                DoTouchDown3LaserPointer(new ReactivPointerArgs(e));
                return;
            }

            if (useForHuddleOverlay == false)
            {
                DoTouchDown(new ReactivPointerArgs(e));
            }
            else
            {
                DoTouchDown2(new ReactivPointerArgs(e));
            }
        }

        protected override void OnPreviewTouchMove(TouchEventArgs e)
        {
            // Touch moves are wrapped in ReactivPointerArgs and go through the same protected
            // entry point as other pointer sources, so routing rules live in one place.
            OnPreviewPointerMove(new ReactivPointerArgs(e));
        }

        protected void OnPreviewPointerMove(ReactivPointerArgs e)
        {
            if (annotationVm?.SelectedPenMode == PenMode.LaserPointer)
            {
                DoTouchMove3LaserPoint(e);
                return;
            }

            if (useForHuddleOverlay == false)
            {
                DoTouchMove(e);
            }
            else
            {
                DoTouchMove2(e);
            }
        }

        protected override void OnPreviewTouchUp(TouchEventArgs e)
        {
            OnPreviewPointerUp(new ReactivPointerArgs(e));
        }

        protected void OnPreviewPointerUp(ReactivPointerArgs e)
        {
            if (annotationVm?.SelectedPenMode == PenMode.LaserPointer)
            {
                DoTouchUp3LaserPointer(e);
                return;
            }

            if (useForHuddleOverlay == false)
            {
                DoTouchUp(e);
            }
            else
            {
                DoTouchUp2(e);
            }
        }

        /// <summary>
        /// Finds the first stroke that crosses a 50-unit-diameter circle around the point, using
        /// the WPF Stroke.HitTest overload. Each call removes at most one stroke, so an erase
        /// gesture clears overlapping strokes over several moves. Exceptions from removal are
        /// swallowed so the move handler goes on.
        /// </summary>
        private void ProcessStrokeErase(Point pt)
        {
            var inkPresenter = this.inkPresenter;

            if (inkPresenter != null)
            {
                var strokeFound = inkPresenter.Strokes.FirstOrDefault(s => s.HitTest(pt, 50));
                if (strokeFound != null)
                {
                    StrokeErasingEventArgs args = new StrokeErasingEventArgs(strokeFound);
                    OnRaiseStrokeErasing(args);
                    if (args.Cancel == false)
                    {
                        try
                        {
                            inkPresenter.Strokes.Remove(strokeFound);
                        }catch(Exception)
                        {

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates and registers the stroke for a pointer. An existing stroke under the same id is
        /// replaced in activeStrokes but stays in the presenter. The stroke is built from the given
        /// points with cloned attributes, from the view model or, for self-erasing ink,
        /// DefaultDrawingAttributes. Failures are logged and leave no entry for the id.
        /// </summary>
        private void ProcessInkStart(int deviceId, StylusPointCollection points, bool ignoreAnnoVM = false)
        {
            var activeStrokes = this.activeStrokes;
            var inkPresenter = this.inkPresenter;
            var vm = annotationVm;

            if (activeStrokes == null || inkPresenter == null || vm == null)
            {
                return;
            }

            Transform matrix1 = Transform.Identity;

            try
            {
                var myScatt = Util.FindParent<ScatterViewItem>(this);
                if (myScatt != null && myScatt.Transform != null)
                {
                    // The inverse of the parent ScatterViewItem transform becomes the tip
                    // transform, so the pen tip cancels the item's scale and rotation. With the
                    // item scaled 2x, the inverse scales the tip by 0.5 and the ink looks its
                    // nominal width on screen.
                    matrix1 = (Transform)myScatt.Transform.Inverse;
                }

                Stroke stroke = null;
                if (activeStrokes.TryGetValue(deviceId, out stroke))
                {
                    activeStrokes.Remove(deviceId);
                }

                var mnew = matrix1.Value;

                // Offsets are zeroed because only the shape of the tip is transformed, not its
                // position.
                mnew.OffsetY = 0;
                mnew.OffsetX = 0;

                stroke = new Stroke(points);

                if (ignoreAnnoVM == true)
                {
                    var da = DefaultDrawingAttributes.Clone();
                    stroke.DrawingAttributes = da;
                }
                else
                {
                    stroke.DrawingAttributes = vm.DrawingAttributes.Clone();
                }
                stroke.DrawingAttributes.StylusTipTransform = mnew;
                // FitToCurve is forced off so WPF does not add its own smoothing on top of the
                // optional Bezier splice.
                stroke.DrawingAttributes.FitToCurve = false;

                activeStrokes.Add(deviceId, stroke);

                inkPresenter.Strokes.Add(stroke);

                if(ignoreAnnoVM == true)
                {
                    // The stroke object was just created, so the dictionary Add cannot hit a
                    // duplicate key.
                    strokeEraseDelays.Add(stroke, new EraseStroke(stroke, UnfurlTime, RemoveCallback));
                }


                if (vm.Parent != null)
                    vm.Parent.IsInked = true;
            }
            catch (Exception ex)
            {
                this.Log().Error(ex, "ProcessInkStart threw an exception");
            }
        }

        protected virtual void OnRaiseStrokeCollected(StrokeCollectedEventArgs args)
        {
            StrokeCollected?.Invoke(this, args);
        }

        protected virtual void OnRaiseStrokeErasing(StrokeErasingEventArgs args)
        {
            StrokeErasing?.Invoke(this, args);
        }

        /// <summary>
        /// Called by EraseStroke and UnfurlStroke to retire a stroke. Removing from
        /// strokeEraseDelays does nothing for laser strokes, which are not in it. After Dispose,
        /// inkPresenter is null, the lifted comparison null &lt;= 0 is false, and IsInked is left
        /// alone.
        /// </summary>
        private void RemoveCallback(Stroke stroke)
        {
            inkPresenter?.Strokes.Remove(stroke);
            strokeEraseDelays.Remove(stroke);

            if(inkPresenter?.Strokes.Count <= 0)
            {
                if(annotationVm?.Parent != null)
                {
                    annotationVm.Parent.IsInked = false;
                }
            }
        }

        /// <summary>
        /// Appends one point to the pointer's stroke with pressure capped at 1, and ignores ids
        /// without a stroke.
        /// </summary>
        private void ProcessInkMove(int deviceId, StylusPoint point)
        {
            var activeStrokes = this.activeStrokes;

            if (activeStrokes == null)
                return;

            Stroke stroke = null;
            if (activeStrokes.TryGetValue(deviceId, out stroke))
            {
                stroke.StylusPoints.Add(new StylusPoint(point.X, point.Y, Math.Min(1, point.PressureFactor)));
            }
        }

        #endregion

        /// <summary>
        /// Removes all ink and disposes every EraseStroke so none of them later calls
        /// RemoveCallback. activeStrokes is left alone, so strokes still in progress keep getting
        /// points but are no longer in the presenter.
        /// </summary>
        public void Clear()
        {
            if (inkPresenter != null)
            {
                inkPresenter.Strokes.Clear();
            }

            if(strokeEraseDelays != null)
            {
                foreach(var erase in strokeEraseDelays.Values)
                {
                    erase.Dispose();
                }

                strokeEraseDelays.Clear();
            }
        }

        /// <summary>
        /// Detaches the Initialized and Loaded handlers, ends the clear subscription and nulls the
        /// shared state. After this, the handlers' null checks make input events return without
        /// drawing.
        /// </summary>
        public virtual void Dispose()
        {
            Initialized -= MultiTouchInkCanvasInitialized;
            Loaded -= MultitouchInkCanvasLoaded;

            clearStrokesDisp?.Dispose();
            clearStrokesDisp = null;

            activeStrokes = null;
            inkPresenter = null;
            pointerIds = null;

            defaultPen = null;
            annotationVm = null;
            mediaItemVM = null;
        }
    }
}
