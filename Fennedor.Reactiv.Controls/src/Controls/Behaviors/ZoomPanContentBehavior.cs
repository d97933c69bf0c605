/*
 * Zooms and pans the attached element by writing a matrix into its RenderTransform, with the
 * offset clamped by BoundsCheck. Ctrl+wheel zooms at the cursor, Ctrl+plus/minus zoom about the
 * middle, and Ctrl+arrows or touch and mouse manipulation pan. User input goes through BoundsCheck
 * and, when the matrix changes, UpdateProperties, which writes ZoomFactor and NormalizedCenter
 * back under a guard flag. The reverse path, HookProperties, rebuilds the matrix when those bound
 * properties change from outside. Hooks are made on Loaded, driven by Enabled and EventSource, and
 * torn down on Unloaded; annotation ink or erase modes and throw-to-cast block panning.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using Microsoft.Xaml.Behaviors;

using ReactiveUI;

using Splat;

using Fennedor.Core;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Views;

using Size = System.Windows.Size;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

#nullable enable

namespace Fennedor.Reactiv.Controls.Behaviors
{
    /// <summary>
    /// The behavior keeps its zoom and pan state only in AssociatedObject.RenderTransform; its
    /// fields track subscriptions and mode flags.
    /// </summary>
    public class ZoomPanContentBehavior : Behavior<FrameworkElement>
    {
        /// <summary>
        /// Defaults to true; each change re-runs both subscriptions made in Loaded, so disabling
        /// unhooks properties and input events together, and ZoomIn/ZoomOut become no-ops.
        /// </summary>
        public static readonly DependencyProperty EnabledProperty
            = DependencyProperty.Register(nameof(Enabled), typeof(bool), typeof(ZoomPanContentBehavior), new PropertyMetadata(true));

        /// <summary>
        /// Binds two-way by default: UpdateProperties writes the current M11 here, and outside
        /// writes rebuild the transform through HookProperties without passing through ZoomBy's 1
        /// to 5 clamp.
        /// </summary>
        public static readonly DependencyProperty ZoomFactorProperty = DependencyProperty.Register(
            "ZoomFactor",
            typeof(double),
            typeof(ZoomPanContentBehavior),
            new FrameworkPropertyMetadata(1.0)
            {
                AffectsRender = true,
                BindsTwoWayByDefault = true,
            });

        /// <summary>
        /// One zoom step: zooming in multiplies by 1.075 and zooming out divides by it, so one step
        /// in and one out return to the same scale unless a limit was hit.
        /// </summary>
        private const double SCROLLWHEEL_ZOOM_FACTOR = 1.075;
        /// <summary>
        /// Upper zoom limit, enforced per axis only by ZoomBy.
        /// </summary>
        private const double ZOOMIN_MAX_VALUE = 5.0;
        /// <summary>
        /// A lower limit of 1 keeps ZoomBy from shrinking content below the element's own size.
        /// </summary>
        private const double ZOOMIN_MIN_VALUE = 1.0;
        /// <summary>
        /// Pixels moved per Ctrl+arrow press, before BoundsCheck trims the move.
        /// </summary>
        private const double PAN_ARROW_MOVEMENT = 24.0;

        /// <summary>
        /// Owns the Loaded subscriptions plus the cleanup action; Clear on Unloaded keeps it usable
        /// for the next Loaded, and Dispose on detach ends it.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Undoes HookEvents for the current event source; Empty while nothing is hooked.
        /// </summary>
        private IDisposable eventDisposable = Disposable.Empty;
        /// <summary>
        /// Undoes HookProperties; Empty while Enabled is false.
        /// </summary>
        private IDisposable propDisposable = Disposable.Empty;

        // Properties on behavior can't change during manipulation in WPF,
        // use this flag to temporarily disable their evaluation while we update there values.
        // This prevents infinite loops, and unwanted value changes, etc.
        private bool isUpdatingProperties = false;

        /// <summary>
        /// Copy of the annotation view model's IsFauxInkMode; while true, touch and mouse panning
        /// is refused.
        /// </summary>
        private bool isFauxInkMode = false;
        private IDisposable fauxInkSubscription = Disposable.Empty;

        /// <summary>
        /// Copy of IsFauxEraseMode, used the same way as the ink flag.
        /// </summary>
        private bool isFauxEraseMode = false;
        private IDisposable fauxEraseSubscription = Disposable.Empty;

        /// <summary>
        /// Copy of ThrowToCastController.Active, tracked only when the locator returns a
        /// controller.
        /// </summary>
        private bool isThrowToCastActive = false;
        private IDisposable throwToCastSubscription = Disposable.Empty;

        /// <summary>
        /// Hooking waits for Loaded and is undone on Unloaded, so an element that leaves and
        /// re-enters the tree is re-hooked each time.
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();

            AssociatedObject.Loaded += AssociatedObject_Loaded;
            AssociatedObject.Unloaded += AssociatedObject_Unloaded;
        }

        /// <summary>
        /// Disposing the composite runs the cleanup action added in Loaded, unhooking input and
        /// restoring IsManipulationEnabled if the element is still loaded.
        /// </summary>
        protected override void OnDetaching()
        {
            AssociatedObject.Loaded -= AssociatedObject_Loaded;
            AssociatedObject.Unloaded -= AssociatedObject_Unloaded;

            this.disposables.Dispose();

            base.OnDetaching();
        }

        private void AssociatedObject_Loaded(object? sender, RoutedEventArgs e)
        {
            // Subscribe targeted events when the enable state is changed
            this.WhenAnyValue(x => x.Enabled)
                .Subscribe(x =>
                {
                    // Release the old hook before making a new one, so repeated true values never
                    // stack two property subscriptions.
                    this.propDisposable.Dispose();
                    this.propDisposable = x ? this.HookProperties() : Disposable.Empty;
                })
                .DisposeWith(this.disposables);

            // Resolves the element to hook: EventSource when set, otherwise the associated
            // element, and null while disabled, which leaves everything below unhooked.
            this.WhenAnyValue(x => x.Enabled, x => x.EventSource, (enable, sourceOverride) => enable? sourceOverride ?? AssociatedObject : default)
                .Subscribe(source =>
                {
                    // Each new source first drops the event hooks and the three mode
                    // subscriptions; the mode flags keep their last values until a new
                    // subscription emits.
                    this.eventDisposable.Dispose();
                    this.eventDisposable = source is not null ? this.HookEvents(source) : Disposable.Empty;
                    this.fauxInkSubscription.Dispose();
                    this.fauxInkSubscription = Disposable.Empty;
                    this.fauxEraseSubscription.Dispose();
                    this.fauxEraseSubscription = Disposable.Empty;
                    this.throwToCastSubscription.Dispose();
                    this.throwToCastSubscription = Disposable.Empty;

                    if (source is not null)
                    {
                        // The search runs only when the source changes, so an AnnotationView added
                        // to the tree later is not found; without a matching AnnotationViewModel
                        // the ink and erase flags are not tracked.
                        var annotationView = FindDescendant<AnnotationView>(source);
                        if (annotationView?.DataContext is AnnotationViewModel vm)
                        {
                            this.fauxInkSubscription = vm.WhenAnyValue(x => x.IsFauxInkMode)
                                .Subscribe(x => this.isFauxInkMode = x);
                            this.fauxEraseSubscription = vm.WhenAnyValue(x => x.IsFauxEraseMode)
                                .Subscribe(x => this.isFauxEraseMode = x);
                        }
                        // Resolved from Splat's service locator; when nothing is registered, the
                        // throw-to-cast flag is not tracked.
                        var throwToCastController = Splat.Locator.Current.GetService<ThrowToCastController>();
                        if (throwToCastController is not null)
                        {
                            this.throwToCastSubscription = throwToCastController.WhenAnyValue(x => x.Active)
                                .Subscribe(x => this.isThrowToCastActive = x);
                        }
                    }
                }).DisposeWith(this.disposables);

            // Cleanup event handlers only bound to this view when it's unloaded
            //  - make sure we properly ditch any contained functionality
            this.disposables.Add(
                Disposable.Create(() =>
                {
                    // Disposing the two subscriptions above only stops future emissions; this
                    // action undoes the hooks they made and resets the fields to Empty, so the
                    // next Loaded starts clean.
                    this.eventDisposable.Dispose();
                    this.eventDisposable = Disposable.Empty;
                    this.propDisposable.Dispose();
                    this.propDisposable = Disposable.Empty;
                    this.fauxInkSubscription.Dispose();
                    this.fauxInkSubscription = Disposable.Empty;
                    this.fauxEraseSubscription.Dispose();
                    this.fauxEraseSubscription = Disposable.Empty;
                    this.throwToCastSubscription.Dispose();
                    this.throwToCastSubscription = Disposable.Empty;
                }));
        }

        private void AssociatedObject_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clear disposes every item, running the cleanup action, yet leaves the composite open
            // for another Loaded.
            this.disposables.Clear();
        }

        /// <summary>
        /// Defines whether the content behind the view can be
        /// zoomed/panned. Default: True
        /// </summary>
        public bool Enabled
        {
            get => (bool)this.GetValue(EnabledProperty);
            set => this.SetValue(EnabledProperty, value);
        }

        public double ZoomFactor
        {
            get
            {
                return (double)GetValue(ZoomFactorProperty);
            }
            set
            {
                SetValue(ZoomFactorProperty, value);
            }
        }

        /// <summary>
        /// The center x of the zoom
        /// </summary>
        public double CenterX
        {
            get
            {
                return (double)GetValue(CenterXProperty);
            }
            set
            {
                SetValue(CenterXProperty, value);
            }
        }

        public static readonly DependencyProperty CenterXProperty =
                DependencyProperty.Register("CenterX", typeof(double), typeof(ZoomPanContentBehavior), new FrameworkPropertyMetadata(0.0));

        /// <summary>
        /// The center y of the zoom
        /// </summary>
        public double CenterY
        {
            get
            {
                return (double)GetValue(CenterYProperty);
            }
            set
            {
                SetValue(CenterYProperty, value);
            }
        }

        public static readonly DependencyProperty CenterYProperty =
                DependencyProperty.Register("CenterY", typeof(double), typeof(ZoomPanContentBehavior), new FrameworkPropertyMetadata(0.0));

        public Point NormalizedCenter
        {
            get
            {
                return (Point)GetValue(NormalizedCenterProperty);
            }
            set
            {
                SetValue(NormalizedCenterProperty, value);
            }
        }

        /// <summary>
        /// Clamps each coordinate into 0..1, e.g. (1.4, -0.2) becomes (1, 0), so the zoom center
        /// never lies outside the element.
        /// </summary>
        static Object? CoerceNormalizedCenterProperty(DependencyObject d, Object? value)
        {
            Point p = (Point)value!;
            p.X = Math.Min(Math.Max(0, p.X), 1);
            p.Y = Math.Min(Math.Max(0, p.Y), 1);
            return p;
        }

        /// <summary>
        /// Zoom center as a fraction of the element's size; written back by UpdateProperties only
        /// when the element has a positive actual size.
        /// </summary>
        public static readonly DependencyProperty NormalizedCenterProperty =
            DependencyProperty.Register("NormalizedCenter", typeof(Point), typeof(ZoomPanContentBehavior), new FrameworkPropertyMetadata(new Point(0, 0))
            {
                AffectsRender = true,
                BindsTwoWayByDefault = true,
                CoerceValueCallback = CoerceNormalizedCenterProperty
            });
        /// <summary>
        /// Use this property to change which element we hook events against.
        /// Highly useful for FilmStrip zoom.
        /// </summary>
        public FrameworkElement EventSource
        {
            get => (FrameworkElement)GetValue(EventSourceProperty);
            set => SetValue(EventSourceProperty, value);
        }

        /// <summary>
        /// Null by default, in which case the associated element receives the input hooks.
        /// </summary>
        public static readonly DependencyProperty EventSourceProperty
            = DependencyProperty.Register("EventSource", typeof(FrameworkElement), typeof(ZoomPanContentBehavior), new PropertyMetadata(null));

        /// <summary>
        /// Attaches wheel, manipulation and key handlers and forces manipulation on; the returned
        /// disposable detaches them and restores the IsManipulationEnabled value found here.
        /// </summary>
        private IDisposable HookEvents(UIElement uiElement)
        {
            if (uiElement is null) return Disposable.Empty;

            // Setup event handlers
            uiElement.MouseWheel += AssociatedObject_MouseWheel;
            uiElement.ManipulationStarting += AssociatedObject_ManipulationStarting;
            uiElement.ManipulationStarted += AssociatedObject_ManipulationStarted;
            uiElement.ManipulationDelta += AssociatedObject_ManipulationDelta;
            var manipEnabled = uiElement.IsManipulationEnabled;
            uiElement.IsManipulationEnabled = true;

            uiElement.PreviewKeyDown += UiElement_PreviewKeyDown;

            return Disposable.Create(() =>
            {
                uiElement.PreviewKeyDown -= UiElement_PreviewKeyDown;

                uiElement.MouseWheel -= AssociatedObject_MouseWheel;
                uiElement.IsManipulationEnabled = manipEnabled;
                uiElement.ManipulationStarting -= AssociatedObject_ManipulationStarting;
                uiElement.ManipulationStarted -= AssociatedObject_ManipulationStarted;
                uiElement.ManipulationDelta -= AssociatedObject_ManipulationDelta;
            });
        }

        /// <summary>
        /// Rebuilds the transform from ZoomFactor and NormalizedCenter on subscribe and on each
        /// change of either, so bound sources can drive the zoom.
        /// </summary>
        private IDisposable HookProperties()
        {
            var disposable = new CompositeDisposable();
            this.WhenAnyValue(x => x.ZoomFactor, x => x.NormalizedCenter, (zoom, normCenter) => (zoom, normCenter))
                .Subscribe(x =>
                {
                    // Set while UpdateProperties writes; without it, assigning ZoomFactor there
                    // would rebuild the matrix from the new zoom and the not-yet-updated center.
                    if (this.isUpdatingProperties) return;

                    // RenderSize is zero before the first layout, so the declared Width and Height
                    // are tried instead; when those are zero or negative too, the transform is
                    // left as is.
                    var size = AssociatedObject.RenderSize;
                    if (size.Width <= 0 || size.Height <= 0)
                    {
                        size = new Size(AssociatedObject.Width, AssociatedObject.Height);
                        if (size.Width <= 0 || size.Height <= 0) return;
                    }
                    var m = Matrix.Identity;
                    // Center fraction times size gives pixels: zoom 2 at (0.5, 0.5) on 800x600
                    // scales about (400, 300), giving offset (-400, -300), which BoundsCheck
                    // leaves unchanged.
                    m.ScaleAt(x.zoom, x.zoom, x.normCenter.X * size.Width, x.normCenter.Y * size.Height);
                    m = BoundsCheck(m, size.Width, size.Height);
                    this.Transform = new MatrixTransform(m);
                })
                .DisposeWith(disposable);

            return disposable;
        }

        /// <summary>
        /// Ignored unless attached, loaded and enabled; zooms one step about the element's middle,
        /// as ZoomOut does in the other direction.
        /// </summary>
        public void ZoomIn()
        {
            if (AssociatedObject is null || !AssociatedObject.IsLoaded || !this.Enabled) return;

            ZoomBy(SCROLLWHEEL_ZOOM_FACTOR, new Point(AssociatedObject.ActualWidth / 2, AssociatedObject.ActualHeight / 2));
        }

        public void ZoomOut()
        {
            if (AssociatedObject is null || !AssociatedObject.IsLoaded || !this.Enabled) return;

            ZoomBy(1.0 / SCROLLWHEEL_ZOOM_FACTOR, new Point(AssociatedObject.ActualWidth / 2, AssociatedObject.ActualHeight / 2));
        }

        /// <summary>
        /// ZoomBy and PanBy start from this transform's current Value, so the element's
        /// RenderTransform is the single source of the current zoom and pan.
        /// </summary>
        private Transform Transform
        {
            get => AssociatedObject.RenderTransform;
            set => AssociatedObject.RenderTransform = value;
        }

        /// <summary>
        /// Shifts offsets so no gap shows at an edge, without changing scale: a gap at the left or
        /// top is closed first, otherwise one at the right or bottom. E.g. width 800, scale 2,
        /// OffsetX 100 maps 0 to 100, so OffsetX drops to 0.
        /// </summary>
        private Matrix BoundsCheck(Matrix m, double width, double height)
        {
            var origin = m.Transform(new Point(0, 0));
            var farPoint = m.Transform(new Point(width, height));
            if (origin.X > 0)
            {
                m.OffsetX -= origin.X;
            }
            else if (farPoint.X < width)
            {
                m.OffsetX += width - farPoint.X;
            }

            if (origin.Y > 0)
            {
                m.OffsetY -= origin.Y;
            }
            else if (farPoint.Y < height)
            {
                m.OffsetY += height - farPoint.Y;
            }

            return m;
        }

        /// <summary>
        /// Applies the matrix, then derives the bound properties from it with the guard set;
        /// finally clears the guard even if a setter throws.
        /// </summary>
        private void UpdateProperties(Matrix m)
        {
            try
            {
                this.isUpdatingProperties = true;
                this.Transform = new MatrixTransform(m);
                this.ZoomFactor = m.M11;
                // A uniform scale s about point c has offset c(1 - s), so c = offset / (1 - s);
                // e.g. s 2 and OffsetX -400 give CenterX 400. At s 1 the center is undefined and
                // reported as 0.
                this.CenterX = m.M11 == 1 ? 0 : m.OffsetX / (1 - m.M11);
                this.CenterY = m.M22 == 1 ? 0 : m.OffsetY / (1 - m.M22);
                // Before layout, ActualWidth or ActualHeight can be 0 and the division would give
                // an infinite or NaN ratio, so NormalizedCenter keeps its old value.
                if (AssociatedObject.ActualWidth > 0 && AssociatedObject.ActualHeight > 0)
                {
                    this.NormalizedCenter = new Point(this.CenterX / AssociatedObject.ActualWidth, this.CenterY / AssociatedObject.ActualHeight);
                }
            }
            finally
            {
                this.isUpdatingProperties = false;
            }
        }

        /// <summary>
        /// Multiplies the current zoom by the step, clamps to 1..5, and applies only the ratio
        /// needed to reach the clamped value: at 4.8 a 1.075 step targets 5.16, clamped to 5, so
        /// about 1.042 is applied.
        /// </summary>
        private void ZoomBy(double zoomMultiplier, Point center)
        {
            var m = Transform?.Value ?? Matrix.Identity;
            var targetZoomX = m.M11;
            var targetZoomY = m.M22;

            // Maps the local point into the transformed space where ScaleAt operates, so the
            // content under that point stays put unless BoundsCheck then shifts it.
            var centerPoint = m.Transform(center);

            targetZoomX *= zoomMultiplier;
            targetZoomY *= zoomMultiplier;
            targetZoomX = Math.Min(Math.Max(ZOOMIN_MIN_VALUE, targetZoomX), ZOOMIN_MAX_VALUE);
            targetZoomY = Math.Min(Math.Max(ZOOMIN_MIN_VALUE, targetZoomY), ZOOMIN_MAX_VALUE);

            // Dividing by the current scale turns the clamped target into the factor still to
            // apply; at a limit it is 1.
            var zoomToApplyX = targetZoomX / m.M11;
            var zoomToApplyY = targetZoomY / m.M22;

            var mNew = m;
            mNew.ScaleAt(zoomToApplyX, zoomToApplyY, centerPoint.X, centerPoint.Y);
            mNew = BoundsCheck(mNew, AssociatedObject.ActualWidth, AssociatedObject.ActualHeight);

            // Nothing is written when clamping left no change, e.g. wheel-in at zoom 5 or
            // wheel-out at zoom 1.
            if (m != mNew)
            {
                UpdateProperties(mNew);
            }
        }

        /// <summary>
        /// Translates in transformed space, clamps, and writes back only when the clamp left a real
        /// change; at zoom 1 BoundsCheck undoes every pan, so nothing happens.
        /// </summary>
        private void PanBy(Vector delta)
        {
            var m = Transform?.Value ?? Matrix.Identity;
            m.Translate(delta.X, delta.Y);
            m = BoundsCheck(m, AssociatedObject.ActualWidth, AssociatedObject.ActualHeight);// Check bounds of matrix before executing
            if (m != (Transform?.Value ?? Matrix.Identity))
            {
                UpdateProperties(m);
            }
        }

        /// <summary>
        /// Zooms one step per wheel event, only with exactly Ctrl held and no mouse button down;
        /// the sign of Delta picks the direction and its size is ignored, so a zero Delta does
        /// nothing. The event is not marked handled.
        /// </summary>
        private void AssociatedObject_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Keyboard.Modifiers != ModifierKeys.Control) return;

            // Disable control's zoom on mouse wheel zoom when any buttons on mouse are pressed
            if (e!.LeftButton == MouseButtonState.Pressed
                 || e.RightButton == MouseButtonState.Pressed
                 || e.MiddleButton == MouseButtonState.Pressed)
            {
                return;
            }

            var center = e.GetPosition(this.AssociatedObject);
            if (e.Delta > 0)
                ZoomBy(SCROLLWHEEL_ZOOM_FACTOR, center);
            else if (e.Delta < 0)
                ZoomBy(1.0 / SCROLLWHEEL_ZOOM_FACTOR, center);
        }

        /// <summary>
        /// Any modifier, ink or erase mode, or active throw-to-cast cancels the manipulation before
        /// it starts.
        /// </summary>
        private void AssociatedObject_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            // Setup manipulation mode (cancel them when two fingers are used, for rotation and scaling)
            if (Keyboard.Modifiers != ModifierKeys.None)
            {
                e.Cancel();
                return;
            }

            // Cancel manipulation when ink mode is enabled.
            if (this.isFauxInkMode)
            {
                e.Cancel();
                return;
            }

            if (this.isFauxEraseMode)
            {
                e.Cancel();
                return;
            }

            // Cancel manipulation when Throw to Cast is active.
            if (this.isThrowToCastActive)
            {
                e.Cancel();
                return;
            }

            // Only translation is reported, so multi-finger gestures pan and never scale or
            // rotate; Handled stops the starting event from bubbling further.
            e.Mode = ManipulationModes.Translate;
            e.Handled = true;
        }

        /// <summary>
        /// Set at each manipulation start; true when every manipulator is a MouseTouchDevice, and
        /// also for an empty manipulator list, since All returns true then.
        /// </summary>
        private Boolean _IsMouseTouchDevice;

        private void AssociatedObject_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            this._IsMouseTouchDevice = e.Manipulators.All(x => x is MouseTouchDevice);
        }

        private void AssociatedObject_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            // Inertia or a modifier ends the manipulation, but without a return the current delta
            // is still panned unless a check below returns first.
            if (e.IsInertial || Keyboard.Modifiers != ModifierKeys.None) e.Complete();

            // Complete when ink mode is enabled.
            if (this.isFauxInkMode)
            {
                e.Complete();
                return;
            }

            if (this.isFauxEraseMode)
            {
                e.Complete();
                return;
            }

            // Disable manipulation when Throw to Cast is active.
            if (this.isThrowToCastActive)
            {
                e.Complete();
                return;
            }

            // Disable manipulation if a mouse driven touch device is moved without left button pressed
            if (this._IsMouseTouchDevice && Mouse.LeftButton == MouseButtonState.Released)
            {
                e.Complete();
                return;
            }

            // DeltaManipulation is per event, not cumulative, so each translation is added on top
            // of the current transform.
            var translation = e.DeltaManipulation.Translation;

            PanBy(translation);
        }
        /// <summary>
        /// Ctrl with no other modifier only. An arrow moves the content the opposite way, e.g. Left
        /// pans +24 px so content to the left comes into view; Handled is set even when the zoom or
        /// pan had no effect.
        /// </summary>
        private void UiElement_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers != ModifierKeys.Control) return;

            switch (e.Key)
            {
                case Key.OemPlus:
                case Key.Add:
                    this.ZoomIn();
                    e.Handled = true;
                    break;
                case Key.OemMinus:
                case Key.Subtract:
                    this.ZoomOut();
                    e.Handled = true;
                    break;
                case Key.Left:
                    this.PanBy(new Vector(PAN_ARROW_MOVEMENT, 0));
                    e.Handled = true;
                    break;
                case Key.Right:
                    this.PanBy(new Vector(-PAN_ARROW_MOVEMENT, 0));
                    e.Handled = true;
                    break;
                case Key.Up:
                    this.PanBy(new Vector(0, PAN_ARROW_MOVEMENT));
                    e.Handled = true;
                    break;
                case Key.Down:
                    this.PanBy(new Vector(0, -PAN_ARROW_MOVEMENT));
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Depth-first pre-order search: each child is tested before its own subtree, and the first
        /// T found is returned. The root itself is never tested; a null root or no match gives
        /// null.
        /// </summary>
        private static T? FindDescendant<T>(DependencyObject? root)
            where T : DependencyObject
        {
            if (root == null)
                return null;

            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T t)
                    return t;

                var match = FindDescendant<T>(child);
                if (match is not null)
                    return match;
            }
            return null;
        }
    }
}
