/*
 * Lets the user pick pages for export and reorder them. A tap or click on a page, in either the
 * horizontal preview list or the full pagination list, sets ExportPageSelected on the view model's
 * PaginationViewModel. In the preview list, a horizontal touch swipe scrolls the ScrollViewer by
 * hand. Holding a page still arms a DispatcherTimer whose tick starts a reorder drag; move events
 * then call UpdateReorderDrag to pick an insertion gap and draw a floating copy, and release calls
 * EndReorderDrag to move the page within Pages. Mouse and touch share the hold and drag fields,
 * each list keeps its own press state, and the scroll position is mirrored both ways through
 * PagePreviewScrollPosition.
 */
namespace Fennedor.Reactiv.Controls.Views.Presentation.Scribble.Pagination
{
    using System;
    using System.ComponentModel;
    using System.Numerics;
    using System.Reactive.Disposables;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Reactive.Linq;
    using ReactiveUI;
    using Splat;
    using Fennedor.Core;
    using Fennedor.Reactiv.ViewModels;

    /// <summary>
    /// Interaction logic for <see cref="PaginationExportDialog"/>.
    ///
    /// Purpose: Popup UserControl for selecting and reordering the pages to export
    /// </summary>
    public partial class PaginationExportDialog : UserControl, IViewFor<PaginationExportPopupViewModel>
    {
        /// <summary>
        /// Holds the ViewModel-to-DataContext binding and the WhenActivated registration, so
        /// disposing it in Dispose ends both.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Default is null, so ViewModel stays null until a caller or a XAML binding sets it.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(
                "ViewModel",
                typeof(PaginationExportPopupViewModel),
                typeof(PaginationExportDialog),
                new PropertyMetadata(default(PaginationExportPopupViewModel)));

        public PaginationExportDialog()
        {
            this.InitializeComponent();

            // Enable touch drag-reorder (mobile/tablet) without using mouse events.
            // We hook into preview-touch events because a scrolling ListView snapshots touch points.
            try
            {
                if (PopUpListView != null)
                {
                    // Passing true for handledEventsToo makes these handlers run even after
                    // another element has marked the touch event handled, so the press, move and
                    // release of one finger all reach this class.
                    PopUpListView.AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>(PopUpListView_PreviewTouchDown), true);
                    PopUpListView.AddHandler(UIElement.PreviewTouchMoveEvent, new EventHandler<TouchEventArgs>(PopUpListView_PreviewTouchMove), true);
                    PopUpListView.AddHandler(UIElement.PreviewTouchUpEvent, new EventHandler<TouchEventArgs>(PopUpListView_PreviewTouchUp), true);
                }
            }
            catch
            {
                // Ignore if handlers can't be attached.
            }

            try
            {
                if (FullPagination != null)
                {
                    // The full pagination list gets its own touch handlers backed by the fullTouch
                    // fields, so a finger there is tracked apart from activeTouchId.
                    FullPagination.AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>(FullPagination_PreviewTouchDown), true);
                    FullPagination.AddHandler(UIElement.PreviewTouchMoveEvent, new EventHandler<TouchEventArgs>(FullPagination_PreviewTouchMove), true);
                    FullPagination.AddHandler(UIElement.PreviewTouchUpEvent, new EventHandler<TouchEventArgs>(FullPagination_PreviewTouchUp), true);
                }
            }
            catch
            {
                // Ignore if handlers can't be attached.
            }

            // Whatever view model is assigned becomes the DataContext, so the XAML bindings
            // resolve against it; this subscription lives in disposables and lasts until Dispose
            // runs.
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(this.disposables);
            this.WhenActivated(waDisposables =>
            {
                this.PagePreviewScroller.IsEnabled = true;

                // Each new PagePreviewScrollPosition scrolls the preview, and ScrollChangedHandler
                // writes the scroller's offset back to the same property, keeping the two in step
                // in both directions. For example, the view model sets 300, the scroller moves to
                // 300, and the resulting scroll event writes 300 back.
                this.ViewModel.WhenAnyValue(s => s.PagePreviewScrollPosition).Subscribe(position => {
                    this.PagePreviewScroller.ScrollToHorizontalOffset(position);
                }).DisposeWith(waDisposables);

                // handle control unloading
                Disposable.Create(() =>
                {
                    // Runs when the activation scope is torn down: Dispose stops the timer,
                    // abandons any drag without committing it and disposes disposables, which also
                    // ends this WhenActivated registration.
                    this.Dispose();
                })
                .DisposeWith(waDisposables);
            }).DisposeWith(disposables);
        }

        /// <summary>
        /// Typed wrapper over ViewModelProperty that the IViewFor.ViewModel member below forwards
        /// to.
        /// </summary>
        public PaginationExportPopupViewModel ViewModel
        {
            get { return (PaginationExportPopupViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get => this.ViewModel;
            // A direct cast, so null is accepted and any object that is not a
            // PaginationExportPopupViewModel throws InvalidCastException.
            set => this.ViewModel = (PaginationExportPopupViewModel)value;
        }

        /// <summary>
        /// Placement, PlacementTarget, PlacementRectangle, HorizontalOffset, VerticalOffset and
        /// CustomPopupPlacementCallback have the same names and types as the WPF Popup positioning
        /// properties. Each is a plain dependency property with the default shown: Center
        /// placement, no target, Rect.Empty and zero offsets.
        /// </summary>
        public static readonly DependencyProperty PlacementProperty =
            DependencyProperty.Register("Placement", typeof(PlacementMode), typeof(PaginationExportDialog),
                                        new FrameworkPropertyMetadata(PlacementMode.Center));

        public PlacementMode Placement
        {
            get { return (PlacementMode)GetValue(PlacementProperty); }
            set { SetValue(PlacementProperty, value); }
        }

        public static readonly DependencyProperty PlacementTargetProperty =
            DependencyProperty.Register("PlacementTarget", typeof(UIElement), typeof(PaginationExportDialog),
                                        new FrameworkPropertyMetadata((UIElement)null));

        public UIElement PlacementTarget
        {
            get { return (UIElement)GetValue(PlacementTargetProperty); }
            set { SetValue(PlacementTargetProperty, value); }
        }

        public static readonly DependencyProperty PlacementRectangleProperty =
            DependencyProperty.Register("PlacementRectangle", typeof(Rect), typeof(PaginationExportDialog),
                                        new FrameworkPropertyMetadata(Rect.Empty));

        public Rect PlacementRectangle
        {
            get { return (Rect)GetValue(PlacementRectangleProperty); }
            set { SetValue(PlacementRectangleProperty, value); }
        }

        public static readonly DependencyProperty HorizontalOffsetProperty =
            DependencyProperty.Register("HorizontalOffset", typeof(double), typeof(PaginationExportDialog),
                                        new FrameworkPropertyMetadata((double)0.0));

        public double HorizontalOffset
        {
            get { return (double)GetValue(HorizontalOffsetProperty); }
            set { SetValue(HorizontalOffsetProperty, value); }
        }

        public static readonly DependencyProperty VerticalOffsetProperty =
            DependencyProperty.Register("VerticalOffset", typeof(double), typeof(PaginationExportDialog),
                                        new FrameworkPropertyMetadata((double)0.0));

        public double VerticalOffset
        {
            get { return (double)GetValue(VerticalOffsetProperty); }
            set { SetValue(VerticalOffsetProperty, value); }
        }

        /// <summary>
        /// Bindable(false) and Category only affect designers and property browsers; the value is
        /// stored through CustomPopupPlacementCallbackProperty, declared just below.
        /// </summary>
        [Bindable(false), Category("Layout")]
        public CustomPopupPlacementCallback CustomPopupPlacementCallback
        {
            get { return (CustomPopupPlacementCallback)GetValue(CustomPopupPlacementCallbackProperty); }
            set { SetValue(CustomPopupPlacementCallbackProperty, value); }
        }

        public static readonly DependencyProperty CustomPopupPlacementCallbackProperty =
            DependencyProperty.Register("CustomPopupPlacementCallback", typeof(CustomPopupPlacementCallback), typeof(PaginationExportDialog), new FrameworkPropertyMetadata(null));

        private void Custom_MouseUp(object sender, MouseButtonEventArgs e)
        {

        }

        private void PagePreviewTouchUp(object sender, TouchEventArgs e)
        {

        }

        /// <summary>
        /// Press state for the preview list's mouse path, set on left-button down and read by the
        /// move and release handlers, ScrollChangedHandler and the hold timer.
        /// </summary>
        private bool isMouseDown;
        private bool mouseMoved;
        private Point mouseDownPoint;
        /// <summary>
        /// Page under the cursor at press time; release prefers it over hit-testing the release
        /// point again.
        /// </summary>
        private PageViewModel mouseDownPage;

        // Horizontal preview drag-to-scroll (for paged horizontal ListView)
        private int activeTouchId = -1;
        /// <summary>
        /// touchMoved becomes true once the finger passes TAP_MOVE_THRESHOLD horizontally or the
        /// list scrolls, and release then selects nothing; activeTouchId of -1 means no finger is
        /// tracked.
        /// </summary>
        private bool touchMoved;
        private Point touchDownPoint;
        /// <summary>
        /// Scroller offset at touch-down; swipe scrolling is computed from it rather than added up
        /// per move, so a missed move event does not shift the final position.
        /// </summary>
        private double touchDownScrollOffset;
        // Page under the finger at touch-down (we're attached to the ListView with
        // handledEventsToo so this fires before the ListViewItem marks the event handled).
        private PageViewModel touchDownPage;

        // Hold-to-drag reorder state (mobile + desktop)
        private const double TAP_MOVE_THRESHOLD = 10.0;
        /// <summary>
        /// Delay a press must stay still before it turns into a reorder drag.
        /// </summary>
        private const int HOLD_TO_DRAG_MS = 350;
        /// <summary>
        /// Squared distance, compared against dx*dx + dy*dy so no square root is needed; 100 lets
        /// the pointer wander 10 units in any direction. A move of (6, 8) gives 36 + 64 = 100,
        /// which is not greater, so the press still counts as a hold.
        /// </summary>
        private const double HOLD_TO_DRAG_DEADBAND_SQ = 100.0;

        /// <summary>
        /// Created on the first arm and reused for later presses; Dispose stops it and removes the
        /// Tick handler.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer holdToDragTimer;

        /// <summary>
        /// Describes a press that may become a drag; ArmHoldToDrag fills these fields and
        /// CancelHoldToDrag clears them, including right after the tick copies them into the drag
        /// fields.
        /// </summary>
        private bool holdToDragArmed;
        private bool holdToDragIsTouch;
        private int holdToDragTouchId = -1;
        private Point holdToDragDownPosInScroller;
        /// <summary>
        /// Latest pointer position in scroller coordinates, written by both the mouse and touch
        /// move handlers; the tick compares it with holdToDragDownPosInScroller.
        /// </summary>
        private Point lastPointerPosInScroller;
        private PageViewModel holdToDragPage;
        private ListViewItem holdToDragContainer;
        /// <summary>
        /// Index of the page in Pages when the hold was armed, or -1 when it could not be found.
        /// </summary>
        private int holdToDragSourceIndex = -1;

        /// <summary>
        /// The overlay-space start points let UpdateReorderDrag move the floating copy by the
        /// pointer's displacement instead of snapping its corner to the pointer.
        /// </summary>
        private bool isReorderDragActive;
        private Point dragStartPointerPosInOverlay;
        private Point dragStartPreviewTopLeftInOverlay;
        private PageViewModel dragPage;
        private ListViewItem dragContainer;
        /// <summary>
        /// A gap index, not a page index: 0 means before the first item, Count means after the
        /// last, and -1 means no drag is running.
        /// </summary>
        private int dragInsertIndex = -1; // 0..Count
        /// <summary>
        /// A value of -1 or one out of range makes EndReorderDrag look the page up again with
        /// IndexOf.
        /// </summary>
        private int dragSourceIndex = -1;

        // Full-screen Pagination (Pages tab) touch/click selection support
        private bool isFullMouseDown;
        /// <summary>
        /// State for the full pagination list works like the preview list's, but without scrolling
        /// or dragging; moving past the deadband only cancels the tap selection.
        /// </summary>
        private bool fullMouseMoved;
        private Point fullMouseDownPoint;
        private PageViewModel fullMouseDownPage;

        private bool fullTouchMoved;
        /// <summary>
        /// -1 means no finger is tracked on the full list.
        /// </summary>
        private int fullTouchId = -1;
        private Point fullTouchDownPoint;
        private PageViewModel fullTouchDownPage;

        private void ScrollChangedHandler(object sender, ScrollChangedEventArgs e)
        {
            if (this.ViewModel == null)
            {
                return;
            }


            // Any horizontal scroll, whether from a swipe, the wheel or the view model, marks an
            // ongoing press as moved and disarms hold-to-drag, so that press ends with no
            // selection and no drag. A change that is only vertical leaves these flags alone.
            if (Math.Abs(e.HorizontalChange) > 0)
            {
                if (activeTouchId != -1)
                    touchMoved = true;

                if (isMouseDown)
                    mouseMoved = true;

                if (holdToDragArmed)
                    CancelHoldToDrag();
            }

            // Written on every scroll event, including those caused by the view model's own value
            // through the WhenActivated subscription.
            this.ViewModel.PagePreviewScrollPosition = e.HorizontalOffset;
        }

        private void PagePreviewScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var sv = this.PagePreviewScroller;
            if (sv == null)
                return;

            // While dragging (reorder), don't allow wheel scroll to fight the drag
            if (isReorderDragActive)
            {
                e.Handled = true;
                return;
            }

            // Vertical wheel motion becomes horizontal scrolling: a positive Delta, from turning
            // the wheel away from the user, moves left by Delta units. Marking the event handled
            // keeps the ScrollViewer's own wheel handling out.
            sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta);
            e.Handled = true;
        }

        private void PopUpListView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse events promoted from touch or pen are left alone; touch is handled by the
            // touch-down/move/up handlers (and would otherwise trigger a duplicate selection).
            if (e != null && e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Touch)
                return;

            if (e != null && e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Stylus)
                return;

            var sv = this.PagePreviewScroller;
            if (sv == null)
                return;

            // Presses on a ButtonBase inside an item are left to that button, so its click still
            // works and no selection or drag starts.
            var originalSource = e.OriginalSource as DependencyObject;
            if (HasInteractiveAncestor(originalSource))
                return;

            // Tracking starts only on a ListViewItem whose DataContext is a PageViewModel; presses
            // in the gaps between items fall through.
            var item = GetListViewItemAncestor(originalSource);
            var page = item?.DataContext as PageViewModel;
            if (page == null || this.ViewModel?.PaginationViewModel == null)
                return;

            isMouseDown = true;
            mouseMoved = false;
            // Scroller coordinates, so the press point compares directly with later move positions
            // and with the hold origin.
            mouseDownPoint = e.GetPosition(sv);
            lastPointerPosInScroller = mouseDownPoint;
            mouseDownPage = page;

            // Arm hold-to-drag (desktop)
            ArmHoldToDrag(isTouch: false, touchId: -1, page: page, container: item, downPosInScroller: mouseDownPoint);

            try
            {
                // Capture keeps move and release events coming to the list when the cursor leaves
                // it during a hold or drag, so the press can be ended.
                this.PopUpListView?.CaptureMouse();
            }
            catch
            {
                // ignore
            }

            // Marking the preview event handled keeps handlers that skip handled events from also
            // reacting to this press.
            e.Handled = true;
        }

        private void FullPagination_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse events promoted from touch or pen are left alone; touch is handled by the
            // touch-down/move/up handlers.
            if (e != null && e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Touch)
                return;

            if (e != null && e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Stylus)
                return;

            var originalSource = e.OriginalSource as DependencyObject;
            if (HasInteractiveAncestor(originalSource))
                return;

            var item = GetListViewItemAncestor(originalSource);
            var page = item?.DataContext as PageViewModel;
            if (page == null || this.ViewModel?.PaginationViewModel == null)
                return;

            // No hold-to-drag is armed here; this list only supports tap selection.
            isFullMouseDown = true;
            fullMouseMoved = false;
            fullMouseDownPoint = e.GetPosition(this.FullPagination);
            fullMouseDownPage = page;

            try
            {
                this.FullPagination?.CaptureMouse();
            }
            catch
            {
                // ignore
            }

            e.Handled = true;
        }

        private void FullPagination_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Ignore mouse moves promoted from touch.
            if (e != null && e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Touch)
                return;

            // Ignore mouse moves promoted from a pen.
            if (e != null && e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Stylus)
                return;

            if (!isFullMouseDown)
                return;

            // Once the press has moved it is spoiled for good, so the distance check is skipped.
            if (fullMouseMoved)
                return;

            var pos = e.GetPosition(this.FullPagination);
            double dx = pos.X - fullMouseDownPoint.X;
            double dy = pos.Y - fullMouseDownPoint.Y;

            // Uses the same squared deadband as hold-to-drag: moving more than 10 units from the
            // press point turns the click into a press that selects nothing.
            if ((dx * dx) + (dy * dy) > HOLD_TO_DRAG_DEADBAND_SQ)
                fullMouseMoved = true;
        }

        private void FullPagination_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ignore mouse up promoted from touch.
            if (e != null && e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Touch)
                return;

            // Ignore mouse up promoted from a pen.
            if (e != null && e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Stylus)
                return;

            if (!isFullMouseDown)
                return;

            // Cleared before any early exit, so later moves cannot act on this finished press.
            isFullMouseDown = false;

            try
            {
                this.FullPagination?.ReleaseMouseCapture();
            }
            catch
            {
                // ignore
            }

            if (fullMouseMoved)
            {
                fullMouseDownPage = null;
                return;
            }

            var originalSource = e.OriginalSource as DependencyObject;
            if (HasInteractiveAncestor(originalSource))
            {
                fullMouseDownPage = null;
                return;
            }

            // The page seen at press time wins, and the release point's item is used only if none
            // was stored; releasing over another item still selects the pressed one.
            var page = fullMouseDownPage ?? GetPageFromListItemAncestor(originalSource);
            fullMouseDownPage = null;

            if (page == null || this.ViewModel?.PaginationViewModel == null)
                return;

            // Setting ExportPageSelected is the only result of a completed tap.
            this.ViewModel.PaginationViewModel.ExportPageSelected = page;
            e.Handled = true;
        }

        private void FullPagination_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            if (e?.TouchDevice == null)
                return;

            // On desktop, use mouse handlers instead.
            if (e.TouchDevice is MouseTouchDevice)
                return;

            // Don't interfere with clicks inside buttons.
            var originalSource = e.OriginalSource as DependencyObject;
            if (HasInteractiveAncestor(originalSource))
                return;

            // Track a single touch point only.
            if (fullTouchId != -1)
                return;

            // The id is claimed before the hit-test, so a second finger is ignored even when the
            // hit-test fails.
            fullTouchId = e.TouchDevice.Id;
            fullTouchMoved = false;
            fullTouchDownPage = null;
            fullTouchDownPoint = e.GetTouchPoint(this.FullPagination).Position;

            try
            {
                // The item is found by hit-testing the touch point; on failure fullTouchDownPage
                // stays null and release hit-tests again.
                var pos = e.GetTouchPoint(this.FullPagination).Position;
                var hit = this.FullPagination.InputHitTest(pos) as DependencyObject;
                fullTouchDownPage = GetPageFromListItemAncestor(hit);
            }
            catch
            {
                // Ignore hit-test failures.
            }

            try
            {
                // Touch capture sends this finger's move and up events to the list even after it
                // leaves the list.
                this.FullPagination?.CaptureTouch(e.TouchDevice);
            }
            catch
            {
                // Ignore capture failures.
            }

            e.Handled = true;
        }

        private void FullPagination_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            if (e?.TouchDevice == null)
                return;

            if (e.TouchDevice is MouseTouchDevice)
                return;

            // Moves of any other finger are ignored.
            if (fullTouchId != e.TouchDevice.Id)
                return;

            if (fullTouchMoved)
                return;

            var pos = e.GetTouchPoint(this.FullPagination).Position;
            double dx = pos.X - fullTouchDownPoint.X;
            double dy = pos.Y - fullTouchDownPoint.Y;

            if ((dx * dx) + (dy * dy) > HOLD_TO_DRAG_DEADBAND_SQ)
                fullTouchMoved = true;
        }

        private void FullPagination_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            if (e?.TouchDevice == null)
                return;

            if (e.TouchDevice is MouseTouchDevice)
                return;

            if (fullTouchId != e.TouchDevice.Id)
                return;

            try
            {
                this.FullPagination?.ReleaseTouchCapture(e.TouchDevice);
            }
            catch
            {
                // Ignore release failures.
            }

            // Cleared before the selection decision, so the next touch-down is accepted whatever
            // this release does.
            fullTouchId = -1;

            if (fullTouchMoved)
            {
                fullTouchDownPage = null;
                return;
            }

            var page = fullTouchDownPage;
            fullTouchDownPage = null;

            // Fallback hit-test at the release point when the press found no page.
            if (page == null)
            {
                try
                {
                    var pos = e.GetTouchPoint(this.FullPagination).Position;
                    var hit = this.FullPagination.InputHitTest(pos) as DependencyObject;
                    page = GetPageFromListItemAncestor(hit);
                }
                catch
                {
                    // Ignore hit-test failures.
                }
            }

            if (page == null || this.ViewModel?.PaginationViewModel == null)
                return;

            this.ViewModel.PaginationViewModel.ExportPageSelected = page;
            e.Handled = true;
        }

        private void PopUpListView_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Ignore mouse moves promoted from touch; PopUpListView_PreviewTouchMove
            // handles those.
            if (e != null && e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Touch)
                return;

            // Ignore mouse moves promoted from a pen.
            if (e != null && e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Stylus)
                return;

            if (!isMouseDown)
                return;

            var sv = this.PagePreviewScroller;
            if (sv == null)
                return;

            var pos = e.GetPosition(sv);
            // Recorded on each move while the button is held, so HoldToDragTimer_Tick can check
            // that the pointer stayed within the deadband.
            lastPointerPosInScroller = pos;

            // While dragging, moves only update the drag, and the tap deadband no longer applies.
            if (isReorderDragActive)
            {
                UpdateReorderDrag(pos);
                e.Handled = true;
                return;
            }

            if (mouseMoved)
                return;

            double dx = pos.X - mouseDownPoint.X;
            double dy = pos.Y - mouseDownPoint.Y;

            // Leaving the deadband both spoils the click and disarms the pending drag. A press at
            // (50, 40) moved to (58, 47) gives 64 + 49 = 113, more than 100.
            if ((dx * dx) + (dy * dy) > HOLD_TO_DRAG_DEADBAND_SQ)
            {
                mouseMoved = true;
                CancelHoldToDrag();
            }
        }

        private void PopUpListView_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ignore mouse up promoted from touch.
            if (e != null && e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Touch)
                return;

            // Ignore mouse up promoted from a pen.
            if (e != null && e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Stylus)
                return;

            if (!isMouseDown)
                return;

            isMouseDown = false;
            // Disarming first stops a pending tick from starting a drag after the button is
            // already up.
            CancelHoldToDrag();

            try
            {
                this.PopUpListView?.ReleaseMouseCapture();
            }
            catch
            {
                // ignore
            }

            // A running drag is committed on release, and the reorder is the press's only effect,
            // with no selection.
            if (isReorderDragActive)
            {
                EndReorderDrag(commit: true);
                mouseDownPage = null;
                e.Handled = true;
                return;
            }

            if (mouseMoved)
            {
                mouseDownPage = null;
                return;
            }

            var originalSource = e.OriginalSource as DependencyObject;
            if (HasInteractiveAncestor(originalSource))
            {
                mouseDownPage = null;
                return;
            }

            // Prefer the page captured on mouse down.
            PageViewModel page = mouseDownPage ?? GetPageFromListItemAncestor(originalSource);
            mouseDownPage = null;
            if (page == null || this.ViewModel?.PaginationViewModel == null)
            {
                return;
            }

            this.ViewModel.PaginationViewModel.ExportPageSelected = page;
            e.Handled = true;
        }

        private void PopUpListView_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            if (e?.TouchDevice == null)
                return;

            // On desktop, use mouse handlers instead.
            if (e.TouchDevice is MouseTouchDevice)
                return;

            // Don't interfere with clicks inside buttons.
            var originalSource = e.OriginalSource as DependencyObject;
            if (HasInteractiveAncestor(originalSource))
                return;

            // Track a single touch point only.
            if (activeTouchId != -1)
                return;

            // From here on, only this finger's move and up events are processed until release
            // resets the id to -1.
            activeTouchId = e.TouchDevice.Id;
            touchMoved = false;
            touchDownPage = null;

            var sv = this.PagePreviewScroller;
            if (sv == null)
                return;

            touchDownPoint = e.GetTouchPoint(sv).Position;
            // This starting offset anchors swipe scrolling in PopUpListView_PreviewTouchMove.
            touchDownScrollOffset = sv.HorizontalOffset;
            lastPointerPosInScroller = touchDownPoint;

            // Find the item directly at the touch point while we are still tracking it.
            ListViewItem item = null;
            try
            {
                // One hit-test on the ListView at the touch point yields both the item container
                // and its page.
                var pos = e.GetTouchPoint(this.PopUpListView).Position;
                item = GetListViewItemAncestor(this.PopUpListView.InputHitTest(pos) as DependencyObject);
                touchDownPage = item?.DataContext as PageViewModel;
            }
            catch
            {
                // Ignore hit-test failures.
            }

            // Arm hold-to-drag (mobile)
            if (touchDownPage != null && item != null)
            {
                // Hold-to-drag is armed only when a page item was hit and a PaginationViewModel
                // exists, since the drag reorders its Pages.
                if (this.ViewModel?.PaginationViewModel != null)
                {
                    ArmHoldToDrag(isTouch: true, touchId: activeTouchId, page: touchDownPage, container: item, downPosInScroller: touchDownPoint);
                }
            }

            try
            {
                this.PopUpListView?.CaptureTouch(e.TouchDevice);
            }
            catch
            {
                // Ignore capture failures.
            }

            e.Handled = true;
        }

        private void PopUpListView_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            if (e?.TouchDevice == null)
                return;

            if (e.TouchDevice is MouseTouchDevice)
                return;

            if (activeTouchId != e.TouchDevice.Id)
                return;

            var sv = this.PagePreviewScroller;
            if (sv == null)
                return;

            var pos = e.GetTouchPoint(sv).Position;
            // Kept current for the hold timer's deadband check, whether or not this move scrolls.
            lastPointerPosInScroller = pos;

            if (isReorderDragActive)
            {
                UpdateReorderDrag(pos);
                e.Handled = true;
                return;
            }

            // Only horizontal travel from the touch-down point counts toward a swipe; vertical
            // travel only matters for the hold-to-drag deadband.
            double dx = pos.X - touchDownPoint.X;

            if (!touchMoved)
            {
                // If user moved beyond deadband, cancel armed hold-to-drag (it's a scroll/swipe)
                if (holdToDragArmed)
                {
                    // The deadband is measured in both axes from the hold origin, so a slow
                    // vertical drift disarms the drag even though it never becomes a swipe.
                    double hx = pos.X - holdToDragDownPosInScroller.X;
                    double hy = pos.Y - holdToDragDownPosInScroller.Y;
                    if ((hx * hx) + (hy * hy) > HOLD_TO_DRAG_DEADBAND_SQ)
                        CancelHoldToDrag();
                }

                // Require a real movement threshold before we claim this as a scroll.
                if (Math.Abs(dx) > TAP_MOVE_THRESHOLD)
                {
                    touchMoved = true;
                    CancelHoldToDrag();

                    try
                    {
                        // Capture is taken again once the gesture becomes a swipe, keeping the
                        // moving finger bound to the list.
                        this.PopUpListView?.CaptureTouch(e.TouchDevice);
                    }
                    catch
                    {
                        // Ignore capture failures.
                    }
                }
            }

            if (!touchMoved)
                return;

            // The content follows the finger: moving right by dx scrolls left by dx from the
            // touch-down offset, clamped to 0..ScrollableWidth. With an offset of 200 at
            // touch-down, a finger 50 units right gives 150, and 250 units right gives -50,
            // clamped to 0.
            double targetX = touchDownScrollOffset - dx;
            if (targetX < 0)
                targetX = 0;

            double maxX = sv.ScrollableWidth;
            if (targetX > maxX)
                targetX = maxX;

            sv.ScrollToHorizontalOffset(targetX);
            e.Handled = true;
        }

        private void PopUpListView_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            if (e?.TouchDevice == null)
                return;

            if (e.TouchDevice is MouseTouchDevice)
                return;

            if (activeTouchId != e.TouchDevice.Id)
                return;

            try
            {
                this.PopUpListView?.ReleaseTouchCapture(e.TouchDevice);
            }
            catch
            {
                // Ignore release failures.
            }

            // Disarmed first so the timer cannot start a drag for a finger that has lifted.
            CancelHoldToDrag();

            if (isReorderDragActive)
            {
                EndReorderDrag(commit: true);
                activeTouchId = -1;
                touchDownPage = null;
                e.Handled = true;
                return;
            }

            activeTouchId = -1;

            // A swipe ends without a selection; only a tap selects.
            if (touchMoved)
                return;

            // Use the page captured on PreviewTouchDown; if that was null, try one more
            // hit-test at the release point.
            var page = touchDownPage;
            touchDownPage = null;
            if (page == null)
            {
                try
                {
                    var pos = e.GetTouchPoint(this.PopUpListView).Position;
                    page = GetPageFromListItemAncestor(this.PopUpListView.InputHitTest(pos) as DependencyObject);
                }
                catch
                {
                    // Ignore hit-test failures.
                }
            }

            if (page == null || this.ViewModel?.PaginationViewModel == null)
            {
                return;
            }

            this.ViewModel.PaginationViewModel.ExportPageSelected = page;
            e.Handled = true;
        }

        // --- Hold-to-drag reorder (mobile/desktop) ---

        private void ArmHoldToDrag(bool isTouch, int touchId, PageViewModel page, ListViewItem container, Point downPosInScroller)
        {
            if (this.PagePreviewScroller == null)
                return;

            // Clears any earlier armed state and stops the timer before the new press's fields are
            // written.
            CancelHoldToDrag();

            holdToDragArmed = true;
            holdToDragIsTouch = isTouch;
            // The touch id is kept only for touch; the tick compares it with activeTouchId, so a
            // different finger cannot take over the hold.
            holdToDragTouchId = isTouch ? touchId : -1;
            holdToDragPage = page;
            holdToDragContainer = container;
            holdToDragDownPosInScroller = downPosInScroller;
            lastPointerPosInScroller = downPosInScroller;
            // IndexOf gives -1 when the page is not in Pages, and the null-conditional chain gives
            // -1 when the view model or Pages is missing.
            holdToDragSourceIndex = this.ViewModel?.PaginationViewModel?.Pages?.IndexOf(page) ?? -1;

            if (this.holdToDragTimer == null)
            {
                // The tick is queued at Input dispatcher priority, and the timer is built once
                // with the HOLD_TO_DRAG_MS interval.
                this.holdToDragTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Input);
                this.holdToDragTimer.Interval = TimeSpan.FromMilliseconds(HOLD_TO_DRAG_MS);
                this.holdToDragTimer.Tick += HoldToDragTimer_Tick;
            }

            try
            {
                // Stop then Start restarts the full interval, so each press waits its own 350 ms.
                this.holdToDragTimer.Stop();
                this.holdToDragTimer.Start();
            }
            catch
            {
                // Ignore timer failures.
            }
        }

        private void CancelHoldToDrag()
        {
            // Resets only the hold fields and leaves an active drag's fields alone, which lets the
            // tick call this right after copying them.
            holdToDragArmed = false;
            holdToDragIsTouch = false;
            holdToDragTouchId = -1;
            holdToDragSourceIndex = -1;
            holdToDragPage = null;
            holdToDragContainer = null;

            try
            {
                holdToDragTimer?.Stop();
            }
            catch
            {
                // Ignore timer failures.
            }
        }

        private void HoldToDragTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Stopped on its first tick, so the timer acts as one-shot until ArmHoldToDrag
                // restarts it.
                holdToDragTimer?.Stop();
            }
            catch
            {
                // Ignore.
            }

            if (!holdToDragArmed || isReorderDragActive)
                return;

            // Ensure the drag-start conditions are still true.
            if (holdToDragIsTouch)
            {
                // The finger that armed the hold must still be the tracked one; activeTouchId
                // returns to -1 on release.
                if (activeTouchId == -1 || activeTouchId != holdToDragTouchId)
                {
                    CancelHoldToDrag();
                    return;
                }
            }
            else
            {
                if (!isMouseDown)
                {
                    CancelHoldToDrag();
                    return;
                }
            }

            // Checks the deadband once more against the last recorded pointer position before
            // starting a drag.
            double dx = lastPointerPosInScroller.X - holdToDragDownPosInScroller.X;
            double dy = lastPointerPosInScroller.Y - holdToDragDownPosInScroller.Y;
            if ((dx * dx) + (dy * dy) > HOLD_TO_DRAG_DEADBAND_SQ)
            {
                CancelHoldToDrag();
                return;
            }

            var sv = this.PagePreviewScroller;
            if (sv == null || holdToDragPage == null || holdToDragContainer == null)
            {
                CancelHoldToDrag();
                return;
            }

            var paginationVm = this.ViewModel?.PaginationViewModel;
            if (paginationVm == null)
            {
                CancelHoldToDrag();
                return;
            }

            // From here the drag state takes over: the active flag is set, IsDraggingPreviewPage
            // is raised on the view model, and the hold fields are copied.
            isReorderDragActive = true;
            paginationVm.IsDraggingPreviewPage = true;
            dragPage = holdToDragPage;
            dragContainer = holdToDragContainer;
            dragSourceIndex = holdToDragSourceIndex;

            // Overlay geometry
            dragStartPreviewTopLeftInOverlay = dragContainer.TranslatePoint(new Point(0, 0), this.DragOverlay);
            // Both the item's top-left and the press point are converted into DragOverlay
            // coordinates, so later pointer offsets apply directly to the copy's Canvas position.
            dragStartPointerPosInOverlay = sv.TranslatePoint(holdToDragDownPosInScroller, this.DragOverlay);

            // Visual drag preview
            try
            {
                // Pointing the brush's Visual at the live container makes the floating copy look
                // like the item; its size matches the item, with a 1-unit minimum for an item that
                // has no size yet.
                PageDragPreviewBrush.Visual = dragContainer;
                PageDragPreview.Width = Math.Max(1, dragContainer.ActualWidth);
                PageDragPreview.Height = Math.Max(1, dragContainer.ActualHeight);
                Canvas.SetLeft(PageDragPreview, dragStartPreviewTopLeftInOverlay.X);
                Canvas.SetTop(PageDragPreview, dragStartPreviewTopLeftInOverlay.Y);
                PageDragPreview.Visibility = Visibility.Visible;
            }
            catch
            {
                // Ignore visual capture failures.
            }

            // Starting the gap at the source index and running one update at the press point
            // places the indicator and the copy before the pointer moves.
            dragInsertIndex = dragSourceIndex;
            UpdateReorderDrag(holdToDragDownPosInScroller);
            // The hold fields are cleared only now, after their values went into the drag fields.
            CancelHoldToDrag();
        }

        private void UpdateReorderDrag(Point pointerPosInScroller)
        {
            var sv = this.PagePreviewScroller;
            if (!isReorderDragActive || sv == null)
                return;

            // Auto-scroll horizontally when dragging near the edges.
            if (sv.ViewportWidth > 1)
            {
                // Within 80 units of either viewport edge, each call scrolls 10 units toward that
                // edge, clamped to the scroll range. This runs once per move event, so a pointer
                // held still near an edge does not keep scrolling, and a ViewportWidth of 1 or
                // less skips it.
                const double edgeThreshold = 80.0;
                const double step = 10.0;

                if (pointerPosInScroller.X < edgeThreshold)
                {
                    double target = sv.HorizontalOffset - step;
                    if (target < 0) target = 0;
                    sv.ScrollToHorizontalOffset(target);
                }
                else if (pointerPosInScroller.X > sv.ViewportWidth - edgeThreshold)
                {
                    double target = sv.HorizontalOffset + step;
                    double maxX = sv.ScrollableWidth;
                    if (target > maxX) target = maxX;
                    sv.ScrollToHorizontalOffset(target);
                }
            }

            // Move drag preview with pointer (accounts for scroller transform as well).
            try
            {
                // The copy moves by the pointer's displacement since the press, both measured in
                // overlay space, so the grab point stays under the pointer.
                var currentPosInOverlay = sv.TranslatePoint(pointerPosInScroller, this.DragOverlay);
                var delta = currentPosInOverlay - dragStartPointerPosInOverlay;
                Canvas.SetLeft(PageDragPreview, dragStartPreviewTopLeftInOverlay.X + delta.X);
                Canvas.SetTop(PageDragPreview, dragStartPreviewTopLeftInOverlay.Y + delta.Y);
            }
            catch
            {
                // ignore
            }

            var count = 0;
            try
            {
                count = PopUpListView?.Items?.Count ?? 0;
            }
            catch
            {
                // ignore
            }

            // With no items there is nowhere to point, so the indicator is hidden and the gap
            // reset to 0.
            if (count <= 0)
            {
                try
                {
                    PageInsertIndicator.Visibility = Visibility.Collapsed;
                }
                catch { }

                dragInsertIndex = 0;
                return;
            }

            // The gap defaults to after the last item, and the loop picks the first item with a
            // container whose horizontal midpoint lies right of the pointer; items without a
            // container are skipped. With items at left 0, 100 and 200, each 100 wide, a pointer
            // at x 130 fails item 0's midpoint 50 and passes item 1's midpoint 150, so the gap is
            // 1, drawn at x 100. A pointer at x 260 passes no midpoint, so the gap is 3, drawn at
            // the last item's right edge, 300.
            int insertIndex = count;
            Rect? firstRect = null;
            Rect? lastRect = null;
            Rect? targetRect = null;

            for (int i = 0; i < count; i++)
            {
                var item = PopUpListView.ItemContainerGenerator.ContainerFromIndex(i) as ListViewItem;
                if (item == null)
                    continue;

                var itemTopLeftInScroller = item.TranslatePoint(new Point(0, 0), sv);
                var rect = new Rect(itemTopLeftInScroller, new Size(Math.Max(1, item.ActualWidth), Math.Max(1, item.ActualHeight)));

                if (!firstRect.HasValue)
                    firstRect = rect;
                lastRect = rect;

                double midX = rect.Left + (rect.Width * 0.5);
                if (pointerPosInScroller.X < midX)
                {
                    insertIndex = i;
                    targetRect = rect;
                    break;
                }
            }

            // When no item matched, the indicator is drawn against the last item that has a
            // container.
            if (insertIndex >= count)
            {
                insertIndex = count;
                targetRect = lastRect;
            }

            // Gap 0 is drawn against the first item that has a container.
            if (insertIndex <= 0)
            {
                insertIndex = 0;
                targetRect = firstRect;
            }

            dragInsertIndex = insertIndex;

            // Update insertion indicator
            if (!targetRect.HasValue)
            {
                // With no rect to draw against, the indicator is hidden, but the gap index was
                // still updated above.
                try { PageInsertIndicator.Visibility = Visibility.Collapsed; } catch { }
                return;
            }

            // Trailing edge of the last item when appending, otherwise leading edge of the insert item.
            double x = insertIndex >= count ? targetRect.Value.Right : targetRect.Value.Left;
            double y = targetRect.Value.Top;
            double h = targetRect.Value.Height;

            try
            {
                var indOnOverlay = sv.TranslatePoint(new Point(x, y), this.DragOverlay);
                // The indicator is centred on the gap edge by subtracting half its width, and
                // stretched to the item's height with a 10-unit minimum.
                Canvas.SetLeft(PageInsertIndicator, indOnOverlay.X - PageInsertIndicator.Width * 0.5);
                Canvas.SetTop(PageInsertIndicator, indOnOverlay.Y);
                PageInsertIndicator.Height = Math.Max(10.0, h);
                PageInsertIndicator.Visibility = Visibility.Visible;
            }
            catch
            {
                // ignore
            }
        }

        private void EndReorderDrag(bool commit)
        {
            // Does nothing unless a drag is active or a hold is armed, so release handlers and
            // Dispose can call it at any time.
            if (!isReorderDragActive && !holdToDragArmed)
                return;

            CancelHoldToDrag();

            var vm = this.ViewModel?.PaginationViewModel;
            var pages = vm?.Pages;

            if (commit && vm != null && pages != null && pages.Count > 0 && dragPage != null)
            {
                // The stored source index is used while still in range; otherwise the page is
                // looked up again.
                int sourceIndex = dragSourceIndex;
                if (sourceIndex < 0 || sourceIndex >= pages.Count)
                    sourceIndex = pages.IndexOf(dragPage);

                // Clamped to the valid gap range 0..Count.
                int insertIndex = dragInsertIndex;
                if (insertIndex < 0) insertIndex = 0;
                if (insertIndex > pages.Count) insertIndex = pages.Count;

                if (sourceIndex >= 0 && sourceIndex < pages.Count)
                {
                    // Turns a gap into a Move target, since taking the source out first shifts
                    // later gaps left by one. For pages A, B, C, D with B at index 1, gap 3 gives
                    // target 2 and the order A, C, B, D, and gap 4 gives 3 and the order A, C, D,
                    // B. Gaps 1 and 2 both give 1, so nothing moves.
                    int toIndex = insertIndex;
                    if (toIndex > sourceIndex) toIndex -= 1;
                    if (toIndex < 0) toIndex = 0;
                    if (toIndex >= pages.Count) toIndex = pages.Count - 1;

                    bool changed = toIndex != sourceIndex;
                    if (changed)
                    {
                        pages.Move(sourceIndex, toIndex);
                    }

                    // Ensure stable PageIds.
                    for (int i = 0; i < pages.Count; i++)
                        pages[i].PageId = i;

                    // The renumbering above runs on every commit, so each PageId equals its index;
                    // DragAndDropComplete is then signalled only when a move happened.
                    if (changed)
                    {
                        vm.DragAndDropComplete.OnNext(null);
                    }
                }
            }

            if (vm != null)
            {
                // Cleared on both commit and cancel.
                vm.IsDraggingPreviewPage = false;
            }

            // Hide visuals
            try
            {
                PageInsertIndicator.Visibility = Visibility.Collapsed;
                PageDragPreview.Visibility = Visibility.Collapsed;
                // Clearing the brush's Visual drops the floating copy's link to the container.
                PageDragPreviewBrush.Visual = null;
            }
            catch
            {
                // Ignore visual cleanup errors.
            }

            // Resetting the drag fields last returns the control to idle, with -1 indexes and
            // default points.
            isReorderDragActive = false;
            dragInsertIndex = -1;
            dragSourceIndex = -1;
            dragPage = null;
            dragContainer = null;
            dragStartPointerPosInOverlay = default(Point);
            dragStartPreviewTopLeftInOverlay = default(Point);
        }

        /// <summary>
        /// Walks up the visual tree from the hit element, counting the element itself. Any
        /// ButtonBase, which covers buttons, toggle buttons, check boxes and radio buttons, returns
        /// true, and null input returns false.
        /// </summary>
        private static bool HasInteractiveAncestor(DependencyObject obj)
        {
            while (obj != null)
            {
                if (obj is ButtonBase)
                    return true;

                obj = System.Windows.Media.VisualTreeHelper.GetParent(obj);
            }
            return false;
        }

        /// <summary>
        /// Returns the nearest ListViewItem at or above the element in the visual tree, or null
        /// when there is none or obj is null.
        /// </summary>
        private static ListViewItem GetListViewItemAncestor(DependencyObject obj)
        {
            while (obj != null)
            {
                if (obj is ListViewItem)
                    return obj as ListViewItem;
                obj = System.Windows.Media.VisualTreeHelper.GetParent(obj);
            }
            return null;
        }

        // Convenience for the Pages tab (Full Screen) which also uses a ListView
        // whose items are bound to PageViewModel.
        private static PageViewModel GetPageFromListItemAncestor(DependencyObject obj)
        {
            // Null when there is no item or its DataContext is not a PageViewModel.
            return GetListViewItemAncestor(obj)?.DataContext as PageViewModel;
        }

        /// <summary>
        /// Awaits the inner PopupDialog and returns true only for an OK result; any other result
        /// gives false.
        /// </summary>
        public async Task<bool> ShowAsync()
        {
            var msgBtn = await this.PopupDialog.ShowAsync();
            return msgBtn == Fennedor.Services.StandardMessageBoxResult.OK;
        }

        /// <summary>
        /// Stops and unhooks the hold timer, abandons any drag without reordering, then disposes
        /// disposables. A second call finds the timer null, no drag running and disposables already
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (holdToDragTimer != null)
                {
                    holdToDragTimer.Stop();
                    holdToDragTimer.Tick -= HoldToDragTimer_Tick;
                    holdToDragTimer = null;
                }
            }
            catch
            {
                // Ignore.
            }

            try
            {
                // commit: false hides the overlay and clears IsDraggingPreviewPage without moving
                // any page.
                EndReorderDrag(commit: false);
            }
            catch
            {
                // Ignore.
            }

            // The IsDisposed check makes a repeat call skip disposing again.
            if (this.disposables != null && !disposables.IsDisposed)
            {
                disposables.Dispose();
            }
        }
    }
}
