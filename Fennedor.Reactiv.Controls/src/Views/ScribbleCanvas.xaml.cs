/*
 * Turns pointer, touch and mouse input into ink strokes on the ScribbleInkCanvas, including a
 * stroke-by-stroke eraser. External callers go through StartStroke, ContinueStroke and
 * FinishStroke, which pick the full handlers (OnPointerDown/Move/Up) or the plain handlers
 * (OnTouchDown2/Move2/Up2) depending on BareBonesMode. Mouse drawing is driven by a key:
 * StartFauxDrawingOnKeyDown, then OnMouseMove, then EndFauxDrawingOnKeyUp. All paths share
 * per-pointer state keyed by pointer id in activeStrokes, lastPt and lastPressure, and they keep
 * CurrentBounds up to date as strokes finish or are erased. Init must run before any input
 * arrives, because every erase and size calculation divides by the sheet's scale.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Collections.Concurrent;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using Fennedor.Reactiv.ViewModels;

using Fennedor.Input;
using Fennedor.Helpers;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Controls.Helpers;
using Splat;
using System.Windows.Shapes;
using ReactiveUI;
using Fennedor.Reactiv.Events;
using System.Windows.Interop;

namespace Fennedor.Reactiv.Views
{
    public partial class ScribbleCanvas : UserControl, IEnableLogger, IDisposable
    {
        #region Constants

        /// <summary>
        /// Upper limit on the erase hit-test diameter. It applies when a very small sheet ScaleX
        /// would make EraseDiameter / ScaleX grow very large.
        /// </summary>
        private readonly static double StrokeHittestLimit = 162300;

        #endregion

        #region Private...

        /// <summary>
        /// Backing field for IsShiftOrCtrlKeyPressed, which is set from outside. When true, a new
        /// pointer-down cancels the mouse stroke in progress.
        /// </summary>
        private bool isKeyPressed = false;
        private bool isTouchDown = false;
        /// <summary>
        /// The stroke being drawn for each pointer id. The mouse uses MouseID as its key. Entries
        /// are added by AddDrawingStartPoint or OnTouchDown2 and removed on finish or cancel.
        /// </summary>
        private Dictionary<int, Stroke> activeStrokes;
        ToolsViewModel tools;

        const int EraseDiameter = 50;

        /// <summary>
        /// Set when a pointer goes down while the modifier key is held. OnMouseMove ignores mouse
        /// input while it is set, and EndFauxDrawingOnKeyUp clears it and returns early.
        /// </summary>
        private bool atLeastOneTouchDown;
        readonly CompositeDisposable disposables;

        private int defaultEraserStrokeThickness;

        /// <summary>
        /// Key used for the mouse in the per-pointer dictionaries. It is shared with real pointer
        /// ids, so it must not collide with one of them.
        /// </summary>
        private int mouseID = 1;
        /// <summary>
        /// Distance in control coordinates that the mouse must travel from DrawingStartPoint before
        /// a faux-drawn stroke is created.
        /// </summary>
        public double MinimumDrawingThreshold { get; set; } = 3;
        public bool DrawingThresholdReached { get; set; } = false;
        public System.Windows.Point DrawingStartPoint { get; set; }

        /// <summary>
        /// Last position seen per pointer. In faux pen mode it can hold window coordinates rather
        /// than control coordinates, so a value is compared only against positions taken in the
        /// same space.
        /// </summary>
        Dictionary<int, System.Windows.Point> lastPt = new Dictionary<int, System.Windows.Point>();
        /// <summary>
        /// Last pressure per pointer. It is the starting value when pressures are spread across the
        /// Bezier curve points of the next move.
        /// </summary>
        Dictionary<int, float> lastPressure = new Dictionary<int, float>();
        Dictionary<int, List<float>> lastFilteredPressure = new Dictionary<int, List<float>>();
        Dictionary<int, double> lastLerpRemainder = new Dictionary<int, double>();

        PhantomStrokeTracker phantomStrokes = new PhantomStrokeTracker(60, 400);

        /// <summary>
        /// Holds Translate. As a RenderTransform it moves the drawing without affecting layout.
        /// </summary>
        readonly TransformGroup renderTransformGroup;
        /// <summary>
        /// Holds Scale. As a LayoutTransform it changes the size the control takes in layout.
        /// </summary>
        readonly TransformGroup layoutTransformGroup;

        private TranslateTransform translate;
        private ScaleTransform scale;

        class StrokeSegmentInfo
        {
            public StrokeSegmentInfo(int Id)
            {
                ID = Id;
            }

            public int ID { get; set; }
        }
        #endregion

        #region Public...

        /// <summary>
        /// Union of stroke bounds, maintained by UpdateStrokesBounds and
        /// ResetAndUpdateStrokeBounds. Rect.Empty means there are no strokes or no usable bounds.
        /// </summary>
        public Rect CurrentBounds { get; private set; } = Rect.Empty;
        public TranslateTransform Translate { get => translate; set => translate = value; }
        public ScaleTransform Scale { get => scale; set => scale = value; }

        public DrawingAttributes DrawingAttributes { get; private set; }

        public ScribbleSheet ScribbleParentScaleContainer { get; private set; }

        public ScribbleSheetViewModel ViewModel { get; private set; }

        public Canvas EraserVisualContainer { get; private set; }

        public Ellipse EraserCircle { get; private set; }

        /// <summary>
        /// Only read in this code. While false, every Bezier branch below is skipped and raw points
        /// go straight into the stroke.
        /// </summary>
        public bool UseBezier { get; private set; } = false;
        public bool ShowBezierControlPoints { get; private set; } = false;
        public bool ShowOriginalInputPoints { get; private set; } = false;

        public bool UseStrokeCurveFitting { get; private set; } = false;

        public bool BareBonesMode { get; private set; } = false;
        /// <summary>
        /// Set when a stroke is erased, so the next UpdateStrokesBounds recomputes bounds from all
        /// strokes instead of growing the old rectangle.
        /// </summary>
        public bool EraseFlagDirty { get; private set; } = false;

        public bool IsShiftOrCtrlKeyPressed
        {
            get
            {
                return isKeyPressed;
            }
            set
            {
                isKeyPressed = value;
            }
        }

        public int MouseID { get => mouseID; set => mouseID = value; }
        public bool IsTouchDown { get => isTouchDown; set => isTouchDown = value; }

        #endregion

        public ScribbleCanvas()
        {
            InitializeComponent();
            // Collects the subscriptions made in OnLoaded so Dispose can end them together.
            this.disposables = new CompositeDisposable();

            Translate = new TranslateTransform(0, 0);
            Scale = new ScaleTransform(1, 1);

            this.renderTransformGroup = new TransformGroup();
            this.layoutTransformGroup = new TransformGroup();

            activeStrokes = new Dictionary<int, Stroke>();

            this.Loaded += OnLoaded;
            this.Unloaded += ScribbleCanvas_Unloaded;

            // Tools is resolved once from the Splat service locator. Most handlers use it without
            // a null check, so input arriving after Dispose sets it to null would throw.
            tools = Locator.Current.GetService<ToolsViewModel>();
        }

        private void ScribbleCanvas_Unloaded(object sender, RoutedEventArgs e)
        {
            // Only the view model reference is cleared here. Subscriptions stay alive until
            // Dispose.
            ViewModel = null;
        }

        void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // The view model is refreshed on every load, but the guard below stops the eraser
            // visuals and subscriptions from being built twice when the control is unloaded and
            // loaded again.
            ViewModel = this.DataContext as ScribbleSheetViewModel;

            if (initComplete)
            {
                return;
            }

            initComplete = true;

            PlayerSettings playerSettings = Locator.Current.GetService<PlayerSettings>();

            // A transparent overlay inside the ink canvas that holds the eraser circle and any
            // debug dots drawn by DebugDraw.
            this.EraserVisualContainer = new Canvas()
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Background = Brushes.Transparent
            };

            this.EraserCircle = new Ellipse()
            {
                IsHitTestVisible = false,
                Stroke = Brushes.LightGray,
                StrokeDashArray = new DoubleCollection() { 3.0 },
                StrokeThickness = 2,
                Visibility = Visibility.Collapsed
            };

            EraserVisualContainer.Children.Add(EraserCircle);

            this.ScribbleInkCanvas.Children.Add(EraserVisualContainer);

            // Clear-all removes every debug dot from the overlay, then puts back the hidden eraser
            // circle, so the overlay always keeps that one child.
            tools.ClearAll.Subscribe(x =>
            {
                this.EraserVisualContainer.Children.Clear();
                this.EraserCircle.Visibility = Visibility.Collapsed;
                this.EraserVisualContainer.Children.Add(EraserCircle);
            }).DisposeWith(disposables);

            tools.WhenAnyValue(x => x.BareBonesMode).Subscribe(x => BareBonesMode = x).DisposeWith(disposables);
            tools.WhenAnyValue(x => x.UseStrokeCurveFitting).Subscribe(x => tools.DrawingAttributes.FitToCurve = x).DisposeWith(disposables);
            // Turning either debug flag off wipes the overlay in the same way, leaving only the
            // collapsed eraser circle.
            tools.WhenAnyValue(x => x.ShowBezierPoints).Subscribe(x => { ShowBezierControlPoints = x; if (!x) { EraserVisualContainer.Children.Clear(); EraserCircle.Visibility = Visibility.Collapsed; EraserVisualContainer.Children.Add(EraserCircle); } }).DisposeWith(disposables);
            tools.WhenAnyValue(x => x.ShowOriginalInputPoints).Subscribe(x => { ShowOriginalInputPoints = x; if (!x) { EraserVisualContainer.Children.Clear(); EraserCircle.Visibility = Visibility.Collapsed; EraserVisualContainer.Children.Add(EraserCircle); } }).DisposeWith(disposables);
            // These two settings are written to static members of BezierHelper.ContinuousBezier,
            // so they apply to every canvas and not just this one.
            playerSettings.WhenAnyValue(x => x.BezierSteps).Subscribe(x => Fennedor.BezierHelper.ContinuousBezier.Steps = x).DisposeWith(disposables);
            tools.WhenAnyValue(x => x.BezierPointInterval).Subscribe(x => Fennedor.BezierHelper.ContinuousBezier.Smoothing = x).DisposeWith(disposables);

            // The reset request may arrive on any thread. Observing on the main scheduler keeps
            // the ink stroke collection access on the UI thread.
            MessageBus.Current.Listen<RequestStrokesResetBoundsEvent>().
                ObserveOn(RxApp.MainThreadScheduler).
                Subscribe(x =>
                {
                    ResetAndUpdateStrokeBounds();
                })
                .DisposeWith(disposables);

            defaultEraserStrokeThickness = 2;
        }

        private bool initComplete;

        /// <summary>
        /// Erases at most one stroke per call, the first one in collection order that the circle
        /// hits. A drag removes further strokes only on later move events.
        /// </summary>
        private void ProcessStrokeErase(Point pt)
        {
            double scaledDiameter;
            try
            {
                // Worked example: at ScaleX 2 the hit diameter is 50 / 2 = 25; at ScaleX 0.5 it is
                // 100. A null ScribbleParentScaleContainer (Init not called yet) throws here, and
                // the catch below turns that into no erase.
                scaledDiameter = EraseDiameter / ScribbleParentScaleContainer.Scale.ScaleX;

                if (scaledDiameter > StrokeHittestLimit)
                { scaledDiameter = StrokeHittestLimit; }

                var strokeWithin = ScribbleInkCanvas.Strokes.FirstOrDefault(s => s.HitTest(pt, scaledDiameter));
                if (strokeWithin != null)
                {
                    this.RemoveStroke(strokeWithin);
                }
            }
            catch (Exception hitTestEx)
            {
                return;
            }
        }

        /// <summary>
        /// Removing a stroke marks the bounds dirty, so the next UpdateStrokesBounds rebuilds them
        /// from scratch, since a union cannot shrink.
        /// </summary>
        public void RemoveStroke(Stroke stroke)
        {
            ScribbleInkCanvas.Strokes.Remove(stroke);
            EraseFlagDirty = true;
        }

        /// <summary>
        /// Draws a filled dot of the given diameter centred on (xPos, yPos) in the overlay.
        /// Example: width 6 at (100, 40) puts the top-left at (97, 37).
        /// </summary>
        private void DebugDraw(double ellipseWidth, Brush color, double xPos, double yPos)
        {
            double halfWidth = ellipseWidth * 0.5;
            double diameter = ellipseWidth;

            var el = new Ellipse()
            {
                Width = diameter,
                Height = diameter,
                Fill = color
            };

            EraserVisualContainer.Children.Add(el);

            Canvas.SetLeft(el, xPos - halfWidth);
            Canvas.SetTop(el, yPos - halfWidth);
        }

        /// <summary>
        /// Touch-down does nothing here. New strokes start through StartStroke, while touch move
        /// and touch up are forwarded to the pointer handlers below.
        /// </summary>
        protected override void OnTouchDown(System.Windows.Input.TouchEventArgs e)
        {
        }

        /// <summary>
        /// Begins a stroke or an erase for one pointer. A held Shift or Ctrl first discards the
        /// mouse stroke in progress, then either the eraser is set up and hit-tested at the point,
        /// or AddDrawingStartPoint creates a new stroke. Only touch pointers, or any pointer in
        /// FauxPenMode, get past the type check.
        /// </summary>
        protected void OnPointerDown(ReactivPointerArgs e)
        {
            if (IsShiftOrCtrlKeyPressed)
            {
                atLeastOneTouchDown = true;
                // The half-drawn mouse stroke is removed from the canvas, not kept, and its mouse
                // tracking state is dropped so the pointer takes over cleanly.
                if (activeStrokes.ContainsKey(MouseID))
                {
                    var stroke = activeStrokes[MouseID];
                    if (stroke != null)
                    {
                        this.ScribbleInkCanvas.Strokes.Remove(stroke);
                    }

                    activeStrokes.Remove(MouseID);
                }

                if (lastPt.ContainsKey(MouseID))
                { lastPt.Remove(MouseID); }

                if (lastPressure.ContainsKey(MouseID))
                { lastPressure.Remove(MouseID); }
            }

            var numTouches = TouchesOver.Count();
            IsTouchDown = true;

            Point pt;
            try
            {
                pt = e.GetPosition(this);
            }
            catch (Exception hitTestEx)
            {
                return;
            }

            var mainwindow = tools.FauxPenMode;

            // Capture current touch;
            e.CapturePointer(null);
            this.ReleaseMouseCapture();

            e.ReleaseCapture(this);
            e.CapturePointer(this);

            // The overlay is reset to just the hidden eraser circle, which also clears any debug
            // dots left from the previous stroke.
            EraserVisualContainer.Children.Clear();
            EraserCircle.Visibility = Visibility.Collapsed;
            EraserVisualContainer.Children.Add(EraserCircle);

            // A NaN position would poison stroke geometry and bounds, so the event is dropped
            // before any stroke is created.
            if (double.IsNaN(pt.X) || double.IsNaN(pt.Y))
            {
                return;
            }

            // This must happen before AddDrawingStartPoint, because that method uses
            // Dictionary.Add, which throws if the id already has an entry.
            activeStrokes.Remove(e.Id);

            if (e.PointerType == ReactivPointerArgs.EventType.Touch || tools.FauxPenMode)
            {
                e.Handled = true;

                tools.CancelPopUps();

                // The pen's eraser end and the eraser tool both switch to erase-by-stroke.
                // Otherwise the ink canvas goes back to ink mode.
                if ((e.IsEraser || (tools.CurrentSelectedMode == ToolsViewModel.InputMode.Eraser)))
                {
                    ScribbleInkCanvas.EditingMode = InkCanvasEditingMode.EraseByStroke;

                    EraserCircle.Visibility = Visibility.Visible;
                }
                else
                {
                    ScribbleInkCanvas.EditingMode = InkCanvasEditingMode.Ink;
                }

                if (ScribbleInkCanvas.EditingMode == InkCanvasEditingMode.EraseByStroke)
                {
                    var pos = e.GetPosition(this);
                    // On press the circle is sized with 20 units / ScaleX, and its top-left corner
                    // is placed at the point. Moves resize it to EraseDiameter and centre it.
                    Canvas.SetTop(EraserCircle, pos.Y);
                    Canvas.SetLeft(EraserCircle, pos.X);

                    double d = 20;
                    EraserCircle.Width = EraserCircle.Height = d / ScribbleParentScaleContainer.Scale.ScaleX;
                    EraserCircle.StrokeThickness = defaultEraserStrokeThickness / ScribbleParentScaleContainer.Scale.ScaleX;
                    ProcessStrokeErase(new Point(pos.X, pos.Y));
                }
                else
                {
                    float pressure = e.Pressure;
                    AddDrawingStartPoint(pt, e.Id, pressure, e);
                }
            }
        }

        protected override void OnTouchMove(System.Windows.Input.TouchEventArgs e)
        {
            OnPointerMove(new ReactivPointerArgs(e));
        }

        /// <summary>
        /// Extends the active stroke for e.Id. In erase mode it moves the circle and erases under
        /// it instead. Pressure is fixed at 1 for the highlighter, or derived from movement speed
        /// in FauxPenMode.
        /// </summary>
        protected void OnPointerMove(ReactivPointerArgs e)
        {
            if (e.PointerType == ReactivPointerArgs.EventType.Touch || tools.FauxPenMode)
            {
                Point pt;
                try
                {
                    pt = e.GetPosition(this);
                }
                catch (Exception hitTestEx)
                {
                    return;
                }

                if ((e.IsEraser || (tools.CurrentSelectedMode == ToolsViewModel.InputMode.Eraser)))
                {
                    ScribbleInkCanvas.EditingMode = InkCanvasEditingMode.EraseByStroke;
                }
                else
                {
                    ScribbleInkCanvas.EditingMode = InkCanvasEditingMode.Ink;
                }

                if (ScribbleInkCanvas.EditingMode == InkCanvasEditingMode.EraseByStroke)
                {
                    EraserCircle.Width = EraserCircle.Height = EraseDiameter / ScribbleParentScaleContainer.Scale.ScaleX;
                    // ActualWidth and ActualHeight reflect the last layout pass, so right after a
                    // resize the centring uses the previous size.
                    Canvas.SetTop(EraserCircle, pt.Y - EraserCircle.ActualWidth * 0.5);
                    Canvas.SetLeft(EraserCircle, pt.X - EraserCircle.ActualHeight * 0.5);
                    ProcessStrokeErase(new Point(pt.X, pt.Y));

                    return;
                }

                if (activeStrokes.TryGetValue(e.Id, out Stroke activeStroke))
                {
                    var mainwindow = Window.GetWindow(this);
                    if (mainwindow == null)
                    { return; }

                    // The position is taken relative to the window because lastPt holds window
                    // coordinates in FauxPenMode, and the distance below must compare points in
                    // the same space.
                    var mzvcursorpos = e.GetPosition(mainwindow);

                    Point anchor = pt;
                    float planePressure = e.Pressure;

                    if (tools.HighlighterSelected)
                    {
                        planePressure = 1.0f;
                    }
                    else if (tools.FauxPenMode)
                    {
                        // Speed-based pressure: distance divided by 150, clamped to [0.01, 1],
                        // then subtracted from 1. Moving 30 units gives 0.2, so pressure 0.8; 200
                        // units gives 0.0; no movement gives 0.99. Faster strokes draw thinner.
                        double mouseLength = Point.Subtract(lastPt[e.Id], mzvcursorpos).Length;

                        float distance = 150f;
                        planePressure = (float)(1 - (Math.Min(Math.Max(mouseLength / distance, 0.01), 1.0)));
                    }

                    if (UseBezier)
                    {
                        // The raw point appended at the end of the previous move is taken off so
                        // that curve points go in its place. The first point is kept so the start
                        // of the stroke stays fixed.
                        if (activeStroke.StylusPoints.Count > 1)
                        { activeStroke.StylusPoints.RemoveAt(activeStroke.StylusPoints.Count - 1); }

                        var resultList = BezierHelper.ContinuousBezier.ContinuePath(e.Id, anchor, 0.75f);

                        if (resultList != null)
                        {
                            if (resultList.Count > 1)
                            {
                                if (ShowBezierControlPoints)
                                {
                                    double d = 6d / ScribbleParentScaleContainer.Scale.ScaleX;
                                    DebugDraw(d, Brushes.Blue, anchor.X, anchor.Y);
                                }

                                // Takes one pressure per curve point from Util.LerpArray, given
                                // the previous and the current pressure, then stores the current
                                // pressure as the start for the next move.
                                var lerpPressure = Util.LerpArray(lastPressure[e.Id], planePressure, resultList.Count);
                                lastPressure[e.Id] = planePressure;

                                StylusPointCollection newStylusPoints = new StylusPointCollection(activeStroke.StylusPoints.Description, resultList.Count);

                                int loops = 0;
                                foreach (var res in resultList)
                                {
                                    newStylusPoints.Add(new StylusPoint(res.X, res.Y, (float)lerpPressure[loops++]));
                                }

                                activeStroke.StylusPoints.Add(newStylusPoints);
                            }
                        }
                    }

                    // The raw input point is always appended last. With Bezier on, the next move
                    // removes it again before adding curve points.
                    activeStroke.StylusPoints.Add(new StylusPoint(anchor.X, anchor.Y, planePressure));

                    if (ShowOriginalInputPoints)
                    {
                        double d = 4d / ScribbleParentScaleContainer.Scale.ScaleX;
                        DebugDraw(d, Brushes.Gray, anchor.X, anchor.Y);
                    }

                    // Stored in the same space the next move compares against: window coordinates
                    // in FauxPenMode, control coordinates otherwise.
                    if (tools.FauxPenMode)
                    {
                        lastPt[e.Id] = mzvcursorpos;
                    }
                    else
                    {
                        lastPt[e.Id] = pt;
                    }
                }
            }
        }

        protected override void OnTouchUp(System.Windows.Input.TouchEventArgs e)
        {
            OnPointerUp(new ReactivPointerArgs(e));
        }

        /// <summary>
        /// Ends the stroke for e.Id. It adds a final point, switches on curve fitting, optionally
        /// hands the stroke to UnfurlStroke, and clears all per-pointer state. Bounds are updated
        /// and capture is released even when no stroke was active for the id.
        /// </summary>
        protected void OnPointerUp(ReactivPointerArgs e)
        {
            EraserCircle.Visibility = Visibility.Collapsed;

            Point pt;
            try
            {
                pt = e.GetPosition(this);
            }
            catch (Exception hitTestEx)
            {
                return;
            }

            if (activeStrokes.TryGetValue(e.Id, out Stroke activeStroke))
            {
                if (e.PointerType == ReactivPointerArgs.EventType.Touch || tools.FauxPenMode)
                {
                    if (UseBezier)
                    {
                        BezierHelper.ContinuousBezier.FinishPath(e.Id);
                    }

                    // The end point is appended only when both X and Y differ from the last point.
                    // For example, with a last point of (5,5), a release at (5,9) adds nothing,
                    // while one at (6,9) adds a point.
                    if (activeStroke.StylusPoints[activeStroke.StylusPoints.Count - 1].X != pt.X)
                        if (activeStroke.StylusPoints[activeStroke.StylusPoints.Count - 1].Y != pt.Y)
                            activeStroke.StylusPoints.Add(new StylusPoint(pt.X, pt.Y, e.Pressure));

                    activeStroke.DrawingAttributes.FitToCurve = true;
                    e.Handled = true;
                }

                if (tools.LaserPointerSelected)
                {
                    // The laser pointer stroke, the delay and RemoveCallback are handed to
                    // UnfurlStroke. RemoveCallback takes the stroke off the canvas without setting
                    // EraseFlagDirty.
                    new UnfurlStroke(activeStroke, tools.UnfurlDelayTime, RemoveCallback);
                }

                // The indexer set followed by Remove leaves the id absent either way. All four
                // per-pointer dictionaries are cleared so a reused id starts fresh.
                activeStrokes[e.Id] = null;
                activeStrokes.Remove(e.Id);
                lastPt.Remove(e.Id);
                lastLerpRemainder.Remove(e.Id);
                lastPressure.Remove(e.Id);
                lastFilteredPressure.Remove(e.Id);
            }

            UpdateStrokesBounds();

            e.CapturePointer(null);
            e.ReleaseCapture(this);

            IsTouchDown = false;
        }

        /// <summary>
        /// Mouse counterpart of OnPointerMove, used while the drawing key is held. Nothing happens
        /// before Init sets the sheet, or while a touch owns the drawing. No stroke exists until
        /// CheckFauxDrawThreshold sees enough movement.
        /// </summary>
        public void OnMouseMove(object sender, MouseEventArgs e)
        {
            var sheet = ScribbleParentScaleContainer;
            if (sheet == null)
            {
                return;
            }

            if (atLeastOneTouchDown)
            {
                return;
            }

            Point pt;
            try
            {
                pt = e.GetPosition(this);

                if (!this.DrawingThresholdReached)
                {
                    // Example: with a start at (10,10), a move to (12,12) is 2.83 units away,
                    // below the threshold of 3, so nothing is drawn. A move to (13,13) is 4.24
                    // units away, so the stroke is created there.
                    CheckFauxDrawThreshold(pt, MouseID);
                }
            }
            catch (Exception hitTestEx)
            {
                return;
            }

            // Unlike the pointer path, there is no eraser-end check, because the mouse has none.
            // Only the tool mode chooses erase.
            if (tools.CurrentSelectedMode == ToolsViewModel.InputMode.Eraser)
            {
                ScribbleInkCanvas.EditingMode = InkCanvasEditingMode.EraseByStroke;
            }
            else
            {
                ScribbleInkCanvas.EditingMode = InkCanvasEditingMode.Ink;
            }

            if (ScribbleInkCanvas.EditingMode == InkCanvasEditingMode.EraseByStroke)
            {
                EraserCircle.Width = EraserCircle.Height = EraseDiameter / sheet.Scale.ScaleX;
                Canvas.SetTop(EraserCircle, pt.Y - EraserCircle.ActualWidth * 0.5);
                Canvas.SetLeft(EraserCircle, pt.X - EraserCircle.ActualHeight * 0.5);

                ProcessStrokeErase(new Point(pt.X, pt.Y));

                return; //We don't want to add points to strokes when in erase mode
            }

            if (activeStrokes.TryGetValue(MouseID, out Stroke activeStroke))
            {
                var mzvcursorpos = e.GetPosition(this);

                Point anchor = pt;
                // Mouse input has no pressure, so the default is full pressure unless FauxPenMode
                // computes it from speed below.
                float planePressure = 1;

                if (tools.HighlighterSelected)
                {
                    planePressure = 1.0f;
                }
                else if (tools.FauxPenMode)
                {
                    // Here lastPt and the current position are both in control coordinates,
                    // because mzvcursorpos comes from e.GetPosition(this). The same 150-unit scale
                    // as the pointer path applies.
                    double mouseLength = Point.Subtract(lastPt[MouseID], mzvcursorpos).Length;

                    float distance = 150f;
                    planePressure = (float)(1 - (Math.Min(Math.Max(mouseLength / distance, 0.01), 1.0)));
                }

                if (UseBezier)
                {
                    if (activeStroke.StylusPoints.Count > 1)
                    { activeStroke.StylusPoints.RemoveAt(activeStroke.StylusPoints.Count - 1); }

                    var resultList = BezierHelper.ContinuousBezier.ContinuePath(MouseID, anchor, 0.75f);

                    if (resultList != null)
                    {
                        if (resultList.Count > 1)
                        {
                            if (ShowBezierControlPoints)
                            {
                                double d = 6d / sheet.Scale.ScaleX;
                                DebugDraw(d, Brushes.Blue, anchor.X, anchor.Y);
                            }

                            var lerpPressure = Util.LerpArray(lastPressure[MouseID], planePressure, resultList.Count);
                            lastPressure[MouseID] = planePressure;

                            StylusPointCollection newStylusPoints = new StylusPointCollection(activeStroke.StylusPoints.Description, resultList.Count);

                            int loops = 0;
                            foreach (var res in resultList)
                            {
                                newStylusPoints.Add(new StylusPoint(res.X, res.Y, (float)lerpPressure[loops++]));
                            }

                            activeStroke.StylusPoints.Add(newStylusPoints);
                        }
                    }
                }

                activeStroke.StylusPoints.Add(new StylusPoint(anchor.X, anchor.Y, planePressure));

                if (ShowOriginalInputPoints)
                {
                    double d = 4d / ScribbleParentScaleContainer.Scale.ScaleX;
                    DebugDraw(d, Brushes.Gray, anchor.X, anchor.Y);
                }

                if (tools.FauxPenMode)
                {
                    lastPt[MouseID] = mzvcursorpos;
                }
                else
                {
                    lastPt[MouseID] = pt;
                }
            }
        }

        /// <summary>
        /// Returns true and creates the stroke once the distance from DrawingStartPoint exceeds
        /// MinimumDrawingThreshold. OnMouseMove calls it only while DrawingThresholdReached is
        /// false, so AddDrawingStartPoint runs once per key press; a second call for an id that is
        /// still active would make Dictionary.Add throw.
        /// </summary>
        public bool CheckFauxDrawThreshold(Point pt, int pointID, float pressure = 1.0f, ReactivPointerArgs e = null)
        {
            var lengthFromStart = Point.Subtract(pt, DrawingStartPoint).Length;
            if (lengthFromStart > MinimumDrawingThreshold)
            {
                this.DrawingThresholdReached = true;
                AddDrawingStartPoint(pt, pointID, pressure, e);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Records the mouse position as DrawingStartPoint and lastPt and resets the overlay. In
        /// eraser mode it also erases once at the cursor. The stroke itself is created later by
        /// CheckFauxDrawThreshold.
        /// </summary>
        public void StartFauxDrawingOnKeyDown()
        {
            Point mousePos;
            try
            {
                mousePos = Mouse.GetPosition(this);
                this.DrawingStartPoint = mousePos;
            }
            catch (Exception hitTestEx)
            {
                return;
            }

            EraserVisualContainer.Children.Clear();
            EraserCircle.Visibility = Visibility.Collapsed;
            EraserVisualContainer.Children.Add(EraserCircle);

            lastPt[MouseID] = mousePos;

            var pt2 = mousePos;
            if (double.IsNaN(pt2.X) || double.IsNaN(pt2.Y))
            {
                return;
            }

            // Clears any mouse stroke left over, so the later Dictionary.Add in
            // AddDrawingStartPoint cannot collide.
            activeStrokes.Remove(MouseID);

            tools.CancelPopUps();

            if ((tools.CurrentSelectedMode == ToolsViewModel.InputMode.Eraser))
            {
                ScribbleInkCanvas.EditingMode = InkCanvasEditingMode.EraseByStroke;

                EraserCircle.Visibility = Visibility.Visible;
            }
            else
            {
                ScribbleInkCanvas.EditingMode = InkCanvasEditingMode.Ink;
            }

            if (ScribbleInkCanvas.EditingMode == InkCanvasEditingMode.EraseByStroke)
            {
                Point mouseMovePt = Mouse.GetPosition(this);
                Canvas.SetTop(EraserCircle, mouseMovePt.Y);
                Canvas.SetLeft(EraserCircle, mouseMovePt.X);
                int d = 20;
                EraserCircle.Width = EraserCircle.Height = d / ScribbleParentScaleContainer.Scale.ScaleX;
                EraserCircle.StrokeThickness = defaultEraserStrokeThickness / ScribbleParentScaleContainer.Scale.ScaleX;
                ProcessStrokeErase(new Point(mouseMovePt.X, mouseMovePt.Y));
            }
        }

        /// <summary>
        /// Passed to UnfurlStroke. It removes the stroke without marking the bounds dirty.
        /// </summary>
        private void RemoveCallback(Stroke stroke)
        {
            ScribbleInkCanvas.Strokes.Remove(stroke);
        }

        /// <summary>
        /// Creates a one-point stroke with its own copy of the tool's drawing attributes, adjusted
        /// for zoom and highlighter. It then registers the stroke under pointID, adds it to the
        /// canvas, and seeds lastPt and lastPressure for the move handlers. Callers must remove any
        /// existing entry for pointID first.
        /// </summary>
        public void AddDrawingStartPoint(Point pt, int pointID, float pressure = 1.0f, ReactivPointerArgs e = null)
        {
            if (tools.HighlighterSelected)
            {
                pressure = 1.0f;
            }

            var initPt = new StylusPoint(pt.X, pt.Y, pressure);
            var stylusPoints = new StylusPointCollection();
            stylusPoints.Add(initPt);
            Stroke stroke = new Stroke(stylusPoints);
            if (tools != null)
            {
                // Cloned so that the size and colour changes below affect only this stroke, not
                // the shared tool settings.
                var drawingAttrs = tools.DrawingAttributes.Clone();
                if (tools.PenSizeCounterScaling)
                {
                    // Example: a width of 6 at ScaleX 2 becomes 3, keeping the line the same size
                    // on screen. The result is capped at the ink library's
                    // DrawingAttributes.MaxHeight constant, and both width and height are set to
                    // it.
                    double d = drawingAttrs.Width / ScribbleParentScaleContainer.Scale.ScaleX;
                    if (d > DrawingAttributes.MaxHeight)
                    {
                        d = DrawingAttributes.MaxHeight;
                    }
                    drawingAttrs.Width = drawingAttrs.Height = d;
                }
                if (tools.HighlighterSelected)
                {
                    // Example: a 6×6 tip becomes about 2.0 wide and 8.0 tall. Each colour channel
                    // is multiplied by 1.5 and capped at 255, so R 100 becomes 150 and R 200
                    // becomes 255. Alpha is fixed at 84, after the cast drops the fraction.
                    drawingAttrs.Width = drawingAttrs.Width * 0.3333;
                    drawingAttrs.Height = drawingAttrs.Height * 1.3333;
                    double brightnessFactor = 1.5;
                    drawingAttrs.Color = Color.FromArgb((byte)Math.Min(255, 84.15), (byte)Math.Min(255, drawingAttrs.Color.R * brightnessFactor), (byte)Math.Min(255, drawingAttrs.Color.G * brightnessFactor), (byte)Math.Min(255, drawingAttrs.Color.B * brightnessFactor));
                }
                stroke.DrawingAttributes = drawingAttrs;
            }

            activeStrokes.Add(pointID, stroke);

            this.ScribbleInkCanvas.Strokes.Add(stroke);

            if (UseBezier)
            {
                BezierHelper.ContinuousBezier.StartPath(pointID, pt, 0.75f);
            }

            // lastPt is seeded in the space the first move will compare against. That is window
            // coordinates when a pointer event is given, or control coordinates from the mouse
            // when it is not.
            if (tools.FauxPenMode)
            {
                if (e != null)
                {
                    var MainWindow = Window.GetWindow(this);
                    var pos2 = e.GetPosition(MainWindow);
                    lastPt[pointID] = pos2;
                }
                else
                {
                    var pos2 = Mouse.GetPosition(this);
                    lastPt[pointID] = pos2;
                }
            }
            else
            {
                lastPt[pointID] = pt;
            }

            // An existing pressure for this id is kept rather than overwritten. It is the starting
            // value for the first Bezier interpolation.
            if (!lastPressure.ContainsKey(pointID))
            { lastPressure.Add(pointID, pressure); }
        }

        /// <summary>
        /// Finishes or discards the mouse stroke when the drawing key is released. If a touch took
        /// over, it only clears atLeastOneTouchDown. In every other case DrawingThresholdReached is
        /// reset, so the next key press starts a new threshold check.
        /// </summary>
        public void EndFauxDrawingOnKeyUp(bool clearStroke = false)
        {
            if (atLeastOneTouchDown)
            {
                atLeastOneTouchDown = false;
                return;
            }

            EraserCircle.Visibility = Visibility.Collapsed;

            Point mousePos;
            try
            {
                mousePos = Mouse.GetPosition(this);
            }
            catch (Exception hitTestEx)
            {
                DrawingThresholdReached = false;
                return;
            }

            var pt2 = mousePos;

            if (activeStrokes.TryGetValue(MouseID, out Stroke activeStroke))
            {
                activeStrokes.Remove(MouseID);

                if (clearStroke)
                {
                    // With clearStroke the unfinished stroke is removed from the canvas entirely.
                    // The bounds update below then covers only the remaining strokes.
                    ScribbleInkCanvas.Strokes.Remove(activeStroke);
                }
                else
                {
                    if (tools.FauxPenMode)
                    {
                        if (UseBezier)
                        {
                            BezierHelper.ContinuousBezier.FinishPath(MouseID);
                        }

                        // The release point is added at full pressure, whatever pressure the last
                        // move produced.
                        activeStroke.StylusPoints.Add(new StylusPoint(pt2.X, pt2.Y, 1));
                    }

                    if (tools.LaserPointerSelected)
                    {
                        new UnfurlStroke(activeStroke, tools.UnfurlDelayTime, RemoveCallback);
                    }

                    activeStroke.DrawingAttributes.FitToCurve = true;
                }
            }

            UpdateStrokesBounds();
            DrawingThresholdReached = false;
        }

        /// <summary>
        /// Plain down handler used in BareBonesMode. There is no Bezier, no pressure shaping, no
        /// zoom scaling and no highlighter adjustment, and the modifier-key cancel is skipped.
        /// </summary>
        protected void OnTouchDown2(ReactivPointerArgs e)
        {
            if (e.PointerType == ReactivPointerArgs.EventType.Touch || tools.FauxPenMode)
            {
                var pt = e.GetPosition(this);

                e.CapturePointer(this);

                if ((e.IsEraser || (tools.CurrentSelectedMode == ToolsViewModel.InputMode.Eraser)))
                {
                    ScribbleInkCanvas.EditingMode = InkCanvasEditingMode.EraseByStroke;

                    EraserCircle.Visibility = Visibility.Visible;
                }
                else
                {
                    ScribbleInkCanvas.EditingMode = InkCanvasEditingMode.Ink;
                }

                if (ScribbleInkCanvas.EditingMode == InkCanvasEditingMode.EraseByStroke)
                {
                    EraserCircle.Width = EraserCircle.Height = EraseDiameter / ScribbleParentScaleContainer.Scale.ScaleX;
                    Canvas.SetTop(EraserCircle, pt.Y - EraserCircle.ActualWidth * 0.5);
                    Canvas.SetLeft(EraserCircle, pt.X - EraserCircle.ActualHeight * 0.5);

                    ProcessStrokeErase(new Point(pt.X, pt.Y));
                }
                else
                {
                    activeStrokes.Remove(e.Id);

                    var initPt = new StylusPoint(pt.X, pt.Y, e.Pressure);
                    var stylusPoints = new StylusPointCollection();
                    stylusPoints.Add(initPt);
                    Stroke stroke = new Stroke(stylusPoints);
                    if (tools != null)
                    {
                        // The tool's attributes object itself is assigned, not a clone as in
                        // AddDrawingStartPoint. Later changes to tools.DrawingAttributes therefore
                        // show on these strokes.
                        stroke.DrawingAttributes = tools.DrawingAttributes;
                    }

                    this.ScribbleInkCanvas.Strokes.Add(stroke);
                    activeStrokes.Add(e.Id, stroke);

                    if (tools != null && tools.FauxPenMode)
                    {
                        var MainWindow = Window.GetWindow(this);
                        var pos2 = e.GetPosition(MainWindow);
                        lastPt[e.Id] = pos2;
                    }
                    else
                    {
                        lastPt[e.Id] = pt;
                    }
                }
            }
        }

        /// <summary>
        /// Plain move handler. It appends raw points at the event pressure, and skips an event
        /// whose position equals the last stored one so repeated positions add no points.
        /// </summary>
        protected void OnTouchMove2(ReactivPointerArgs e)
        {
            if (e.PointerType == ReactivPointerArgs.EventType.Touch || tools.FauxPenMode)
            {
                var pt = e.GetPosition(this);

                Point MZvPos = pt;

                if (tools.FauxPenMode)
                {
                    var MainWindow = Window.GetWindow(this);
                    var pos2 = e.GetPosition(MainWindow);
                    MZvPos = pos2;
                }

                if (ScribbleInkCanvas.EditingMode == InkCanvasEditingMode.EraseByStroke)
                {
                    EraserCircle.Width = EraserCircle.Height = EraseDiameter / ScribbleParentScaleContainer.Scale.ScaleX;
                    Canvas.SetTop(EraserCircle, pt.Y - EraserCircle.ActualWidth * 0.5);
                    Canvas.SetLeft(EraserCircle, pt.X - EraserCircle.ActualHeight * 0.5);

                    ProcessStrokeErase(new Point(pt.X, pt.Y));
                }
                else
                {
                    // Indexing lastPt requires an entry for e.Id, which OnTouchDown2 creates in
                    // ink mode.
                    if (MZvPos.Equals(lastPt[e.Id]))
                        return;

                    if (activeStrokes.TryGetValue(e.Id, out Stroke activeStroke))
                    {
                        var planePressure = e.Pressure;
                        activeStroke.StylusPoints.Add(new StylusPoint(pt.X, pt.Y, e.Pressure));
                    }

                    lastPt[e.Id] = MZvPos;
                }
            }
        }

        /// <summary>
        /// Drops the active stroke and the capture only. Unlike OnPointerUp, it leaves lastPt,
        /// curve fitting and CurrentBounds as they are.
        /// </summary>
        protected void OnTouchUp2(ReactivPointerArgs e)
        {
            EraserCircle.Visibility = Visibility.Collapsed;
            activeStrokes[e.Id] = null;
            activeStrokes.Remove(e.Id);

            e.CapturePointer(null);
            e.ReleaseCapture(this);
        }
        /// <summary>
        /// Returns the canvas's live stroke collection, so later adds and removals show through it.
        /// </summary>
        public IEnumerable<Stroke> GetStrokes()
        {
            return ScribbleInkCanvas.Strokes;
        }

        public void StartStroke(ReactivPointerArgs e)
        {
            if (BareBonesMode)
            {
                OnTouchDown2(e);
                return;
            }

            OnPointerDown(e);
        }

        /// <summary>
        /// Stops tracking the pointer's stroke but leaves the stroke itself on the canvas.
        /// </summary>
        public void RemoveStroke(int strokeID)
        {
            activeStrokes.Remove(strokeID);
        }

        /// <summary>
        /// Forgets every per-pointer record for the id, while the stroke stays on the canvas as
        /// drawn so far. Errors from finishing the Bezier path are ignored so the cleanup still
        /// runs.
        /// </summary>
        public void CancelStroke(int pointerId)
        {
            try
            {
                if (UseBezier)
                {
                    BezierHelper.ContinuousBezier.FinishPath(pointerId);
                }
            }
            catch { }

            activeStrokes.Remove(pointerId);
            lastPt.Remove(pointerId);
            lastLerpRemainder.Remove(pointerId);
            lastPressure.Remove(pointerId);
            lastFilteredPressure.Remove(pointerId);
        }

        public void ContinueStroke(ReactivPointerArgs e)
        {
            if (BareBonesMode)
            {
                OnTouchMove2(e);
                return;
            }

            OnPointerMove(e);
        }

        public void FinishStroke(ReactivPointerArgs e)
        {
            if (BareBonesMode)
            {
                OnTouchUp2(e);
                return;
            }

            OnPointerUp(e);
        }

        /// <summary>
        /// Must run before input arrives, because erase and size calculations divide by the sheet's
        /// Scale. The InkCanvas is disabled so it collects no ink of its own, and strokes come only
        /// from the handlers here.
        /// </summary>
        public void Init(ScribbleSheet sheet)
        {
            this.ScribbleParentScaleContainer = sheet;
            this.ScribbleInkCanvas.IsEnabled = false;

            this.renderTransformGroup.Children.Add(this.Translate);
            this.layoutTransformGroup.Children.Add(this.Scale);

            this.RenderTransform = this.renderTransformGroup;
            this.LayoutTransform = this.layoutTransformGroup;
        }

        /// <summary>
        /// Rebuilds CurrentBounds from all strokes, anchored at the origin. Example: strokes
        /// spanning (40,30) to (300,200) give Rect(0,0,300,200). Bounds that are empty, or lie
        /// entirely left of or above the origin, give Rect.Empty.
        /// </summary>
        public void ResetAndUpdateStrokeBounds()
        {
            if (ScribbleInkCanvas.Strokes.Count() == 0)
            {
                CurrentBounds = Rect.Empty;          
                return;
            }
            
            var strokesBounds = ScribbleInkCanvas.Strokes.GetBounds();

            if (strokesBounds.IsEmpty || strokesBounds.Right < 0 || strokesBounds.Bottom < 0)
            {
                CurrentBounds = Rect.Empty;
                return;
            }

            CurrentBounds = new Rect(0, 0, strokesBounds.Right, strokesBounds.Bottom);
        }

        /// <summary>
        /// Keeps CurrentBounds up to date cheaply. After an erase, or when nothing is recorded yet,
        /// it measures all strokes. Otherwise it only unions in the last stroke in the collection,
        /// which is the newest one because strokes are appended as they start.
        /// </summary>
        public void UpdateStrokesBounds()
        {
            if (ScribbleInkCanvas.Strokes.Count == 0)
            {
                CurrentBounds = Rect.Empty;
                return;
            }

            Rect strokesBounds = Rect.Empty;

            if (CurrentBounds.IsEmpty || EraseFlagDirty)
            {
                strokesBounds = ScribbleInkCanvas.Strokes.GetBounds();

                CurrentBounds = strokesBounds;

                EraseFlagDirty = false;
            }
            else
            {
                var lastStroke = ScribbleInkCanvas.Strokes[ScribbleInkCanvas.Strokes.Count - 1];
                strokesBounds = lastStroke.GetBounds();

                CurrentBounds = Rect.Union(strokesBounds, CurrentBounds);
            }
        }

        /// <summary>
        /// Removes the load handlers, ends all subscriptions made in OnLoaded, and drops
        /// references. Any input handled after this would reach the null tools field.
        /// </summary>
        public virtual void Dispose()
        {
            this.Loaded -= OnLoaded;
            this.Unloaded -= ScribbleCanvas_Unloaded;

            disposables.Dispose();

            activeStrokes = null;
            phantomStrokes = null;

            ScribbleParentScaleContainer = null;
            ViewModel = null;

            tools = null;
        }
    }
}
