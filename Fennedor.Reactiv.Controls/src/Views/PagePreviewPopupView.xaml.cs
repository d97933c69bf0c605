/*
 * Shows a horizontal strip of page previews and tells taps, slides and press-and-hold reorder
 * drags apart, for both mouse and real touch input. A pointer-down handler records the start point
 * and page, captures the pointer and arms a one-shot hold timer. Moving past a small threshold
 * turns the gesture into a slide and disarms the timer. If the timer fires while the pointer is
 * still down near its start, a reorder drag begins: a brush copy of the item follows the pointer
 * on an overlay, an insert marker shows the target slot, and release moves the page in the
 * pagination view model's list and renumbers the pages. A release without movement selects the
 * page, the scroll offset is mirrored both ways with the view model, and delete requests open a
 * confirmation box guarded by a gate shared across instances.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ReactiveUI;
using Fennedor.Helpers;
using Fennedor.Views;
using Fennedor.Core;
using Fennedor.Services;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    public partial class PagePreviewPopupView : UserControl, IViewFor<PagePreviewPopupViewModel>, IDisposable
    {
        /// <summary>
        /// Horizontal travel, in device-independent pixels, beyond which a touch counts as a slide
        /// and not a tap; only the X distance is compared with it.
        /// </summary>
        private const double TAP_MOVE_THRESHOLD = 10.0;
        /// <summary>
        /// Dwell time before the hold timer fires; at that moment the pointer must still be down
        /// and inside the deadband for a drag to start.
        /// </summary>
        private const int HOLD_TO_DRAG_MS = 350;
        /// <summary>
        /// Squared radius, compared with squared distances so no square root is needed; a move of
        /// (6, 8) gives 36 + 64 = 100, which is not greater than 100 and so still counts as holding
        /// still.
        /// </summary>
        private const double HOLD_TO_DRAG_DEADBAND_SQ = 100.0; // 10px radius - forgiving but prevents accidental reorder on tiny movements

        /// <summary>
        /// Static, so it is shared by every instance: it is 1 while a delete confirmation is open,
        /// and a request that arrives meanwhile from any instance is dropped instead of opening a
        /// second box.
        /// </summary>
        private static int _deletePopupGate = 0;
        /// <summary>
        /// Counts the confirmation boxes opened, across all instances.
        /// </summary>
        private static int _deletePopupSeq = 0;

        // Mouse tap vs drag
        private bool isMouseDown;
        /// <summary>
        /// Set once the mouse leaves the deadband or the scroller scrolls during the press; a
        /// release with this set is neither a tap nor a drag.
        /// </summary>
        private bool mouseMoved;
        /// <summary>
        /// Press position in scroller coordinates, the origin for the mouse deadband test.
        /// </summary>
        private Point mouseDownPoint;
        /// <summary>
        /// Page under the press, preferred on release over a fresh hit test at the release point.
        /// </summary>
        private PageViewModel mouseDownPage;

        // Touch tap vs drag
        private int activeTouchId = -1;
        /// <summary>
        /// Becomes true once the finger travels past TAP_MOVE_THRESHOLD horizontally or the
        /// scroller moves; from then on every move scrolls the strip.
        /// </summary>
        private bool touchMoved;
        private Point touchDownPoint;
        /// <summary>
        /// Slide scrolling is computed from this starting offset plus the total finger travel, not
        /// from per-event deltas, so small errors do not add up.
        /// </summary>
        private double touchDownScrollOffset;
        private PageViewModel touchDownPage;

        // Hold-to-drag (mouse OR touch). Cancelled as soon as the pointer starts sliding.
        private DispatcherTimer holdToDragTimer;
        /// <summary>
        /// True from ArmHoldToDrag until the timer tick or CancelHoldToDrag.
        /// </summary>
        private bool holdToDragArmed;
        private bool holdToDragIsTouch;
        /// <summary>
        /// -1 when the hold was armed by the mouse or nothing is armed.
        /// </summary>
        private int holdToDragTouchId = -1;
        /// <summary>
        /// Start point for the deadband tests in the touch move handler and in the timer tick.
        /// </summary>
        private Point holdToDragDownPosInScroller;
        /// <summary>
        /// Written by every mouse or touch move; the tick reads it because the timer carries no
        /// pointer position of its own.
        /// </summary>
        private Point lastPointerPosInScroller;
        private PageViewModel holdToDragPage;
        /// <summary>
        /// Index of the held page in Pages, taken when the hold is armed; -1 when the page is not
        /// found or there is no view model.
        /// </summary>
        private int holdToDragSourceIndex = -1;
        /// <summary>
        /// Container whose rendering becomes the drag preview once the hold turns into a drag.
        /// </summary>
        private ListViewItem holdToDragContainer;

        // Reorder drag
        private bool isReorderDragActive;
        /// <summary>
        /// Slot between items, from 0 to the item count, where the count means after the last item;
        /// -1 when no drag is running.
        /// </summary>
        private int dragInsertIndex = -1;
        private int dragSourceIndex = -1;
        /// <summary>
        /// Together with the next field this anchors the preview: its position is the start
        /// top-left plus the pointer's travel since the drag began.
        /// </summary>
        private Point dragStartPointerPosInOverlay;
        private Point dragStartPreviewTopLeftInOverlay;
        private PageViewModel dragPage;
        private ListViewItem dragContainer;

        /// <summary>
        /// Holds the ViewModel-to-DataContext binding and the activation subscription; it is
        /// disposed in Dispose.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        public PagePreviewPopupView()
        {
            InitializeComponent();

            try
            {
                // Registered with handledEventsToo so these touch handlers still run when an
                // element inside the list has already marked the event handled.
                PopUpListView.AddHandler(
                    UIElement.PreviewTouchDownEvent,
                    new EventHandler<TouchEventArgs>(PopUpListView_PreviewTouchDown),
                    handledEventsToo: true);
                PopUpListView.AddHandler(
                    UIElement.PreviewTouchMoveEvent,
                    new EventHandler<TouchEventArgs>(PopUpListView_PreviewTouchMove),
                    handledEventsToo: true);
                PopUpListView.AddHandler(
                    UIElement.PreviewTouchUpEvent,
                    new EventHandler<TouchEventArgs>(PopUpListView_PreviewTouchUp),
                    handledEventsToo: true);
            }
            catch
            {
            }

            // Sync ViewModel to DataContext
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            // These subscriptions live only while the view is active; deactivation disposes
            // waDisposables, which also calls Dispose on this view.
            this.WhenActivated(waDisposables =>
            {
                // Handle delete page request
                ViewModel.PaginationViewModel.PageDeleteRequested
                    .Subscribe(async (pageIndex) =>
                    {
                        // CompareExchange sets the gate to 1 only if it was 0, so only one
                        // confirmation can be open at a time; the gate is reset after the box
                        // closes.
                        if (System.Threading.Interlocked.CompareExchange(ref _deletePopupGate, 1, 0) != 0) { return; }
                        System.Threading.Interlocked.Increment(ref _deletePopupSeq);
                        var popUpMessageBoxResultTask = new PopupMessageBox
                        {
                            Title = LocalizationProviderHelper.GetLocalizedValue<string>("Delete"),
                            MessageBoxButtons = StandardMessageBoxButton.OKCancel,
                        };

                        // On non-wall builds the box opens to the right of the list; otherwise
                        // PopupMessageBox keeps its own placement.
                        if (!AppInfo.Instance.IsWallSku)
                        {
                            popUpMessageBoxResultTask.Placement = PlacementMode.Right;
                            popUpMessageBoxResultTask.PlacementTarget = PopUpListView;
                        }

                        var popUpMessageBoxResult = await popUpMessageBoxResultTask.ShowAsync();

                        if (popUpMessageBoxResult == StandardMessageBoxResult.OK)
                        {
                            // Only OK deletes the page; Cancel or any other result just reopens
                            // the gate.
                            ViewModel.PaginationViewModel.DeletePage(pageIndex);
                        }
                        System.Threading.Interlocked.Exchange(ref _deletePopupGate, 0);
                    })
                    .DisposeWith(waDisposables);

                // The 0.5 px tolerance skips the scroll when the value came from
                // ScrollChangedHandler writing the current offset back, so the two directions do
                // not keep triggering each other.
                PagePreviewScroller.IsEnabled = true;
                ViewModel.WhenAnyValue(s => s.PagePreviewScrollPosition)
                    .Subscribe((double position) =>
                    {
                        if (PagePreviewScroller == null) return;
                        if (Math.Abs(PagePreviewScroller.HorizontalOffset - position) > 0.5)
                        {
                            PagePreviewScroller.ScrollToHorizontalOffset(position);
                        }
                    })
                    .DisposeWith(waDisposables);

                // Wire up disposal
                Disposable.Create(() => this.Dispose())
                    .DisposeWith(waDisposables);
            })
            .DisposeWith(disposables);
        }

        //To support CompositeView Binding
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(PagePreviewPopupViewModel), typeof(PagePreviewPopupView));
        /// <summary>
        /// Backed by a dependency property so the view model can be set through binding as well as
        /// in code.
        /// </summary>
        public PagePreviewPopupViewModel ViewModel
        {
            get => (PagePreviewPopupViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Non-generic IViewFor access; the setter casts, so a value of another type throws
        /// InvalidCastException.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (PagePreviewPopupViewModel)value;
        }

        /// <summary>
        /// Stops and unhooks the hold timer, aborts any drag without changing the page list, then
        /// disposes the subscriptions; the IsDisposed check lets the method be called again,
        /// including from activation teardown.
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
            }

            try
            {
                // commit false leaves Pages untouched and only clears the drag flags, the preview
                // and the marker.
                EndReorderDrag(commit: false);
            }
            catch
            {
            }

            if (disposables != null && !disposables.IsDisposed)
            {
                disposables.Dispose();
            }
        }

        /// <summary>
        /// Any horizontal scroll during a press, whether from the wheel, code or a slide, marks the
        /// press as moved so its release is not taken as a tap, and it disarms any pending hold.
        /// </summary>
        private void ScrollChangedHandler(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
        {
            if (ViewModel == null)
                return;
            // Suppress TAP on any horizontal scroller movement (programmatic, user wheel scroll,
            // or anything else).
            if (Math.Abs(e.HorizontalChange) > 0)
            {
                if (activeTouchId != -1) touchMoved = true;
                if (isMouseDown) mouseMoved = true;
                if (holdToDragArmed) CancelHoldToDrag();
            }
            // Writes the offset to the view model, which feeds the subscription set up on
            // activation.
            ViewModel.PagePreviewScrollPosition = e.HorizontalOffset;
        }

        /// <summary>
        /// Turns the vertical wheel into horizontal scrolling: a delta of +120 moves the offset 120
        /// px to the left. During a reorder drag the wheel is swallowed so the offset does not
        /// shift under the drag.
        /// </summary>
        private void PagePreviewScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (PagePreviewScroller == null) return;

            if (isReorderDragActive)
            {
                e.Handled = true;
                return;
            }

            PagePreviewScroller.ScrollToHorizontalOffset(PagePreviewScroller.HorizontalOffset - e.Delta);
            e.Handled = true;
        }

        #region --- MOUSE: TAP vs DRAG --- //

        /// <summary>
        /// Stylus and touch input that arrives promoted to mouse is ignored here, because the touch
        /// handlers already own it.
        /// </summary>
        private void PopUpListView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Stylus/pen goes through PreviewTouchDown; skip mouse path.
            if (e?.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Touch
                || e?.StylusDevice?.TabletDevice?.Type == System.Windows.Input.TabletDeviceType.Stylus)
            {
                return;
            }

            var scroller = PagePreviewScroller;
            if (scroller == null)
                return;

            var src = e.OriginalSource as DependencyObject;
            // Presses on a button inside an item, such as the delete button, are left to that
            // button.
            if (HasButtonAncestor(src))
                return; // let delete button work

            var container = GetListViewItemAncestor(src) as ListViewItem;
            var page = container?.DataContext as PageViewModel;
            if (page == null || ViewModel?.PaginationViewModel == null)
                return;

            isMouseDown = true;
            mouseMoved = false;
            mouseDownPoint = e.GetPosition(scroller);
            lastPointerPosInScroller = mouseDownPoint;
            mouseDownPage = page;
            // Every mouse press on a page arms a hold, so holding still for HOLD_TO_DRAG_MS starts
            // a drag.
            ArmHoldToDrag(isTouch: false, touchId: -1, page, container, mouseDownPoint);

            try
            {
                // Capture keeps move and up events coming to the list even when the pointer leaves
                // it.
                PopUpListView?.CaptureMouse();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Feeds an active drag, or else checks the deadband so sliding away cancels the pending
        /// hold.
        /// </summary>
        private void PopUpListView_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e?.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Touch
                || e?.StylusDevice?.TabletDevice?.Type == System.Windows.Input.TabletDeviceType.Stylus)
            {
                return;
            }

            if (!isMouseDown)
                return;

            var scroller = PagePreviewScroller;
            if (scroller == null)
                return;

            var p = e.GetPosition(scroller);
            lastPointerPosInScroller = p;

            if (isReorderDragActive)
            {
                UpdateReorderDrag(p);
                e.Handled = true;
                return;
            }

            // Hold-to-drag deadband - only cancel if moved more than deadband
            if (!mouseMoved)
            {
                double dxHold = p.X - mouseDownPoint.X;
                double dyHold = p.Y - mouseDownPoint.Y;
                double distSqHold = (dxHold * dxHold) + (dyHold * dyHold);
                if (distSqHold > HOLD_TO_DRAG_DEADBAND_SQ)
                {
                    mouseMoved = true;
                    CancelHoldToDrag();
                }
            }
        }

        /// <summary>
        /// Ends the press in this order: drag commit first, then a moved press, which does nothing,
        /// and only then a tap, which selects the page.
        /// </summary>
        private void PopUpListView_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e?.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Touch
                || e?.StylusDevice?.TabletDevice?.Type == System.Windows.Input.TabletDeviceType.Stylus)
            {
                return;
            }

            if (!isMouseDown)
                return;

            isMouseDown = false;
            // Stopping the hold first keeps a late timer tick from starting a drag after the
            // button is up.
            CancelHoldToDrag();

            try
            {
                PopUpListView?.ReleaseMouseCapture();
            }
            catch
            {
            }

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

            // Falls back to the item under the release point when no page was recorded at the
            // press.
            var page = mouseDownPage ?? GetPageFromListItemAncestor(e.OriginalSource as DependencyObject);
            mouseDownPage = null;
            if (page == null || ViewModel?.PaginationViewModel == null)
                return;

            PopUpListView.SelectedItem = page;
            ViewModel.PaginationViewModel.PagePreviewSelected = page;
        }

        #endregion

        #region --- TOUCH: TAP vs SLIDE --- //

        /// <summary>
        /// Tracks only the first real touch: it records the start point, the scroll offset and the
        /// page under the finger, arms a hold and captures the touch.
        /// </summary>
        private void PopUpListView_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            if (e?.TouchDevice == null)
                return;

            // Real host touch only (not mouse-synth).
            if (e.TouchDevice is MouseTouchDevice)
                return;

            if (HasButtonAncestor(e.OriginalSource as DependencyObject))
                return;

            // A second finger is ignored until the tracked one lifts.
            if (activeTouchId != -1)
                return;

            activeTouchId = e.TouchDevice.Id;
            touchMoved = false;
            touchDownPage = null;

            var scroller = PagePreviewScroller;
            if (scroller == null)
                return;

            touchDownPoint = e.GetTouchPoint(scroller).Position;
            touchDownScrollOffset = scroller.HorizontalOffset;

            // Resolve page under touch + the ListViewItem container (for visual preview
            // and surviving virtualization during drag).
            ListViewItem touchItem = null;
            try
            {
                // Hit-testing in list coordinates finds the element under the finger, and its
                // ListViewItem ancestor gives the page.
                var hit = e.GetTouchPoint(PopUpListView).Position;
                var hitObj = PopUpListView.InputHitTest(hit) as DependencyObject;
                touchItem = GetListViewItemAncestor(hitObj);
                touchDownPage = touchItem?.DataContext as PageViewModel;
            }
            catch
            {
            }

            lastPointerPosInScroller = touchDownPoint;
            if (touchDownPage != null)
            {
                if (ViewModel?.PaginationViewModel != null)
                {
                    // A hold is armed only when the finger landed on a page and a pagination view
                    // model exists.
                    ArmHoldToDrag(isTouch: true, touchId: activeTouchId, touchDownPage, touchItem, touchDownPoint);
                }
            }

            try
            {
                PopUpListView?.CaptureTouch(e.TouchDevice);
            }
            catch
            {
            }

            // Marking the touch handled keeps WPF from promoting it to mouse events, so the mouse
            // path does not handle the same press again.
            e.Handled = true;
        }

        private void PopUpListView_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            if (e?.TouchDevice == null)
                return;
            if (e.TouchDevice is MouseTouchDevice)
                return;

            // Moves from any finger other than the tracked one are ignored.
            if (activeTouchId != e.TouchDevice.Id)
                return;

            var scroller = PagePreviewScroller;
            if (scroller == null)
                return;

            Point p = e.GetTouchPoint(scroller).Position;
            lastPointerPosInScroller = p;

            if (isReorderDragActive)
            {
                UpdateReorderDrag(p);
                e.Handled = true;
                return;
            }

            // Total horizontal travel since touch-down, used both for the slide threshold and for
            // the scroll target.
            double dxOverall = p.X - touchDownPoint.X;

            if (!touchMoved)
            {
                // Leaving the deadband on either axis only disarms the hold; touchMoved stays
                // false, so a small vertical wiggle can still end as a tap.
                if (holdToDragArmed)
                {
                    double dxHold = p.X - holdToDragDownPosInScroller.X;
                    double dyHold = p.Y - holdToDragDownPosInScroller.Y;
                    double distSq = (dxHold * dxHold) + (dyHold * dyHold);
                    if (distSq > HOLD_TO_DRAG_DEADBAND_SQ)
                    {
                        CancelHoldToDrag();
                    }
                }

                // Only horizontal travel turns the touch into a slide.
                if (Math.Abs(dxOverall) > TAP_MOVE_THRESHOLD)
                {
                    touchMoved = true;
                    // IMPORTANT: Cancel hold-to-drag the moment we cross into slide territory,
                    // regardless of dwell or anything else. Slides are slides, not drags.
                    CancelHoldToDrag();
                    try
                    {
                        PopUpListView?.CaptureTouch(e.TouchDevice);
                    }
                    catch
                    {
                    }
                }
            }

            if (!touchMoved)
                return;

            // Example: down at offset 200, finger 50 px to the right gives a target of 150, which
            // is then clamped to the range from 0 to ScrollableWidth.
            double target = touchDownScrollOffset - dxOverall;
            if (target < 0) target = 0;
            double max = scroller.ScrollableWidth;
            if (target > max) target = max;
            scroller.ScrollToHorizontalOffset(target);
            e.Handled = true;
        }

        /// <summary>
        /// Ends the tracked touch by committing a drag, finishing a slide with no selection, or
        /// selecting the page on a tap.
        /// </summary>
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
                PopUpListView?.ReleaseTouchCapture(e.TouchDevice);
            }
            catch
            {
            }

            // Stopping the hold before anything else keeps a pending tick from starting a drag
            // after the finger has lifted.
            CancelHoldToDrag();

            if (isReorderDragActive)
            {
                EndReorderDrag(commit: true);
                activeTouchId = -1;
                touchDownPage = null;
                e.Handled = true;
                return;
            }

            // Clearing the id lets the next finger start a new gesture.
            activeTouchId = -1;

            if (touchMoved)
                return;

            // TAP -> select
            var page = touchDownPage;
            touchDownPage = null;
            if (page == null)
            {
                // With no page recorded at touch-down, the item under the lift point is tried
                // instead.
                try
                {
                    var hit = e.GetTouchPoint(PopUpListView).Position;
                    page = GetPageFromListItemAncestor(PopUpListView.InputHitTest(hit) as DependencyObject);
                }
                catch
                {
                }
            }

            if (page == null || ViewModel?.PaginationViewModel == null)
                return;

            PopUpListView.SelectedItem = page;
            // Clearing the selection first makes the following assignment a real change, so
            // tapping the page that is already selected still raises the selection notification.
            if (ViewModel.PaginationViewModel.PagePreviewSelected == page)
            {
                // match desktop "switch page" behavior on a tap by re-applying the selection
                ViewModel.PaginationViewModel.PagePreviewSelected = null;
            }
            ViewModel.PaginationViewModel.PagePreviewSelected = page;
            e.Handled = true;
        }

        #endregion

        #region --- HOLD-TO-DRAG --- //

        /// <summary>
        /// Clears any earlier hold, records the pointer, page, container and source index, creates
        /// the timer on first use and restarts it so the full interval counts from this press.
        /// </summary>
        private void ArmHoldToDrag(bool isTouch, int touchId, PageViewModel page, ListViewItem container, Point downPosInScroller)
        {
            if (PagePreviewScroller == null)
                return;

            CancelHoldToDrag();

            holdToDragArmed = true;
            holdToDragIsTouch = isTouch;
            holdToDragTouchId = isTouch ? touchId : -1;
            holdToDragPage = page;
            holdToDragContainer = container;
            holdToDragDownPosInScroller = downPosInScroller;
            lastPointerPosInScroller = downPosInScroller;
            holdToDragSourceIndex = ViewModel?.PaginationViewModel?.Pages?.IndexOf(page) ?? -1;

            if (holdToDragTimer == null)
            {
                // The timer is created once and reused; Input priority lets its tick run alongside
                // input processing.
                holdToDragTimer = new DispatcherTimer(DispatcherPriority.Input);
                holdToDragTimer.Interval = TimeSpan.FromMilliseconds(HOLD_TO_DRAG_MS);
                holdToDragTimer.Tick += HoldToDragTimer_Tick;
            }

            try
            {
                // Stop followed by Start restarts the interval even if the timer was already
                // running.
                holdToDragTimer.Stop();
                holdToDragTimer.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears only the hold fields and stops the timer; the drag fields are untouched, so a
        /// running drag goes on when this is called.
        /// </summary>
        private void CancelHoldToDrag()
        {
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
            }
        }

        /// <summary>
        /// Runs once per hold. It disarms unless the same pointer is still down within the deadband
        /// and a page, container, scroller and view model are all present; otherwise it starts the
        /// reorder drag.
        /// </summary>
        private void HoldToDragTimer_Tick(object sender, EventArgs e)
        {
            // One-shot timer
            try
            {
                holdToDragTimer?.Stop();
            }
            catch
            {
            }

            // If drag already active, do nothing
            if (!holdToDragArmed || isReorderDragActive)
                return;

            // Pointer must still be alive
            if (holdToDragIsTouch)
            {
                // For touch, the tracked finger must still be down and be the one that armed the
                // hold.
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

            // Reject the hold if the pointer has moved beyond the deadband.
            double dx = lastPointerPosInScroller.X - holdToDragDownPosInScroller.X;
            // Uses the last move position because the tick has none of its own; a drift of (8, 7)
            // gives 64 + 49 = 113, past the 100 limit, so the hold is rejected.
            double dy = lastPointerPosInScroller.Y - holdToDragDownPosInScroller.Y;
            double distSq = (dx * dx) + (dy * dy);
            if (distSq > HOLD_TO_DRAG_DEADBAND_SQ)
            {
                CancelHoldToDrag();
                return;
            }

            var scroller = PagePreviewScroller;
            if (scroller == null || holdToDragPage == null || holdToDragContainer == null)
            {
                CancelHoldToDrag();
                return;
            }

            var vm = ViewModel?.PaginationViewModel;
            if (vm == null)
            {
                CancelHoldToDrag();
                return;
            }

            // The view model is told a preview drag is running until EndReorderDrag clears the
            // flag.
            isReorderDragActive = true;
            vm.IsDraggingPreviewPage = true;
            dragPage = holdToDragPage;
            dragContainer = holdToDragContainer;
            dragSourceIndex = holdToDragSourceIndex;

            // Compute drag overlay reference points BEFORE we mutate scroll offset so the
            // translate math is stable when the user starts dragging from mid-screen.
            dragStartPreviewTopLeftInOverlay =
                dragContainer.TranslatePoint(new Point(0, 0), DragOverlay);
            // The start pointer comes from the hold's down point and not the current one, so the
            // preview starts exactly over the item and then follows the pointer's travel.
            dragStartPointerPosInOverlay =
                scroller.TranslatePoint(holdToDragDownPosInScroller, DragOverlay);

            // Show the drag preview
            try
            {
                // The brush paints the live container, so the preview looks like the item being
                // dragged.
                PageDragPreviewBrush.Visual = dragContainer;
                // Max(1, ...) keeps the preview from getting a zero size when the container has
                // not been measured.
                PageDragPreview.Width = Math.Max(1, dragContainer.ActualWidth);
                PageDragPreview.Height = Math.Max(1, dragContainer.ActualHeight);
                Canvas.SetLeft(PageDragPreview, dragStartPreviewTopLeftInOverlay.X);
                Canvas.SetTop(PageDragPreview, dragStartPreviewTopLeftInOverlay.Y);
                PageDragPreview.Visibility = Visibility.Visible;
            }
            catch
            {
            }

            // Starting at the source slot, the update below at once recomputes the slot from the
            // down point and shows the marker.
            dragInsertIndex = dragSourceIndex;
            UpdateReorderDrag(holdToDragDownPosInScroller);

            // Once drag has started, captured pointer state no longer belongs to "hold" phase
            CancelHoldToDrag();
        }

        #endregion

        #region --- REORDER DRAG --- //

        /// <summary>
        /// Auto-scrolls near the edges, moves the preview with the pointer, picks the insertion
        /// slot and places the marker; every position here is in scroller coordinates until it is
        /// moved to the overlay.
        /// </summary>
        private void UpdateReorderDrag(Point pointerPosInScroller)
        {
            var scroller = PagePreviewScroller;
            if (!isReorderDragActive || scroller == null)
                return;

            // Auto-scroll when the pointer nears the scroller edges, so a drag from an item past
            // the visible right edge can still reach the far end of the strip.
            if (scroller.ViewportWidth > 1)
            {
                // Each call with the pointer within 80 px of an edge scrolls 10 px, and calls come
                // from pointer moves, so the strip keeps scrolling only while the pointer keeps
                // moving.
                const double edge = 80;
                const double step = 10;
                if (pointerPosInScroller.X < edge)
                {
                    double target = scroller.HorizontalOffset - step;
                    if (target < 0) target = 0;
                    scroller.ScrollToHorizontalOffset(target);
                }
                else if (pointerPosInScroller.X > scroller.ViewportWidth - edge)
                {
                    double target = scroller.HorizontalOffset + step;
                    double max = scroller.ScrollableWidth;
                    if (target > max) target = max;
                    scroller.ScrollToHorizontalOffset(target);
                }
            }

            // Move the drag preview with the pointer (in overlay coordinates)
            try
            {
                // Example: start pointer (100, 40), preview start (60, 10), pointer now (130, 45)
                // gives a delta of (30, 5) and places the preview at (90, 15).
                Point pointerInOverlay = scroller.TranslatePoint(pointerPosInScroller, DragOverlay);
                var delta = pointerInOverlay - dragStartPointerPosInOverlay;
                Canvas.SetLeft(PageDragPreview, dragStartPreviewTopLeftInOverlay.X + delta.X);
                Canvas.SetTop(PageDragPreview, dragStartPreviewTopLeftInOverlay.Y + delta.Y);
            }
            catch
            {
            }

            int count = 0;
            try
            {
                count = PopUpListView?.Items?.Count ?? 0;
            }
            catch
            {
            }

            // With no items there is no slot to show, so the marker is hidden and the slot is 0.
            if (count <= 0)
            {
                try
                {
                    PageInsertIndicator.Visibility = Visibility.Collapsed;
                }
                catch
                {
                }
                dragInsertIndex = 0;
                return;
            }

            // Choose insertion point based on item midpoints, like a horizontal ListView.
            Rect? firstItemRectOrNull = null;
            Rect? lastItemRect = null;
            Rect? insertionAnchorRect = null;

            int insertionIndex = count;
            // The first item whose midpoint lies right of the pointer gives the slot. With items
            // spanning 0 to 100 and 100 to 200, x = 120 is left of the midpoint 150, so the slot
            // is 1, while x = 170 passes both midpoints and gives the end slot 2. Items with no
            // container are skipped.
            for (int i = 0; i < count; i++)
            {
                var item = PopUpListView.ItemContainerGenerator.ContainerFromIndex(i) as ListViewItem;
                if (item == null)
                    continue;

                var rectTopLeft = item.TranslatePoint(new Point(0, 0), scroller);
                var rect = new Rect(
                    rectTopLeft,
                    new Size(Math.Max(1, item.ActualWidth), Math.Max(1, item.ActualHeight)));

                if (firstItemRectOrNull == null)
                    firstItemRectOrNull = rect;

                lastItemRect = rect;

                var mid = rect.Left + (rect.Width / 2.0);
                if (pointerPosInScroller.X < mid)
                {
                    insertionIndex = i;
                    insertionAnchorRect = rect;
                    break;
                }
            }

            // Ensure "end insert" shows when pointer is beyond last visible item
            if (insertionIndex >= count)
            {
                insertionIndex = count;
                insertionAnchorRect = lastItemRect;
            }
            // Slot 0 anchors the marker on the first item that has a container.
            if (insertionIndex <= 0)
            {
                insertionIndex = 0;
                insertionAnchorRect = firstItemRectOrNull;
            }

            dragInsertIndex = insertionIndex;

            // When no item has a container, the slot is kept but there is nowhere to draw the
            // marker.
            if (!insertionAnchorRect.HasValue)
            {
                try
                {
                    PageInsertIndicator.Visibility = Visibility.Collapsed;
                }
                catch
                {
                }
                return;
            }

            // The end slot puts the marker at the anchor's right edge, and any other slot puts it
            // at the anchor's left edge.
            double x = insertionIndex >= count
                ? insertionAnchorRect.Value.Right
                : insertionAnchorRect.Value.Left;
            double y = insertionAnchorRect.Value.Top;
            double itemHeight = insertionAnchorRect.Value.Height;

            // Convert to overlay coordinates using TranslatePoint for safety under transforms/padding
            try
            {
                Point anchorPoint = new Point(x, y);
                var screen = scroller.TranslatePoint(anchorPoint, DragOverlay);

                // The marker is centered on the slot's x and is at least 10 px tall.
                Canvas.SetLeft(PageInsertIndicator, screen.X - (PageInsertIndicator.Width / 2.0));
                Canvas.SetTop(PageInsertIndicator, screen.Y);
                PageInsertIndicator.Height = Math.Max(10, itemHeight);
                PageInsertIndicator.Visibility = Visibility.Visible;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Leaves state alone when neither a drag nor a hold is active. Otherwise it applies the
        /// move when commit is true and then always clears the view model flag, the preview, the
        /// marker and the drag fields.
        /// </summary>
        private void EndReorderDrag(bool commit)
        {
            // Even if drag never activated but hold arm exists, normalize state
            if (!isReorderDragActive && !holdToDragArmed)
                return;

            CancelHoldToDrag();

            var vm = ViewModel?.PaginationViewModel;
            var pages = vm?.Pages;

            if (commit && vm != null && pages != null && pages.Count > 0 && dragPage != null)
            {
                // When the stored source index is out of range, the page's current position is
                // looked up instead.
                int oldIndex = dragSourceIndex;
                if (oldIndex < 0 || oldIndex >= pages.Count)
                    oldIndex = pages.IndexOf(dragPage);

                // The slot is clamped to the range from 0 to the page count.
                int insert = dragInsertIndex;
                if (insert < 0) insert = 0;
                if (insert > pages.Count) insert = pages.Count;

                if (oldIndex >= 0 && oldIndex < pages.Count)
                {
                    int newIndex = insert;
                    // The slot counts positions before the page is removed. Moving index 1 to slot
                    // 4 gives 3, because later pages shift left, while moving index 3 to slot 1
                    // stays 1.
                    if (newIndex > oldIndex) newIndex--;
                    if (newIndex < 0) newIndex = 0;
                    if (newIndex >= pages.Count) newIndex = pages.Count - 1;

                    // Dropping on the source slot or the one just after it gives no move; for
                    // example, old index 2 at slot 3 gives new index 2.
                    bool moved = newIndex != oldIndex;
                    if (moved)
                    {
                        pages.Move(oldIndex, newIndex);
                    }

                    // Every commit renumbers PageId to match list position, even when nothing
                    // moved.
                    for (int i = 0; i < pages.Count; i++)
                    {
                        pages[i].PageId = i;
                    }

                    if (moved)
                    {
                        // Listeners hear about the drop only when the order actually changed.
                        vm.DragAndDropComplete.OnNext(null);
                    }
                }
            }

            if (vm != null)
            {
                vm.IsDraggingPreviewPage = false;
            }

            try
            {
                PageInsertIndicator.Visibility = Visibility.Collapsed;
                PageDragPreview.Visibility = Visibility.Collapsed;
                // Release the brush's reference to the dragged container.
                PageDragPreviewBrush.Visual = null;
            }
            catch
            {
            }

            isReorderDragActive = false;
            dragInsertIndex = -1;
            dragSourceIndex = -1;
            dragPage = null;
            dragContainer = null;

            dragStartPointerPosInOverlay = default;
            dragStartPreviewTopLeftInOverlay = default;
        }

        #endregion

        #region --- HELPERS --- //

        /// <summary>
        /// Item-level bring-into-view requests are swallowed so they cannot move the horizontal
        /// scroller on their own.
        /// </summary>
        private void ListViewItem_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Prevent any per-item "bring into view" from driving the horizontal scroller.
            e.Handled = true;
        }

        /// <summary>
        /// Walks visual parents from the hit element up to the root and returns on the first Button
        /// found.
        /// </summary>
        private static bool HasButtonAncestor(DependencyObject obj)
        {
            while (obj != null)
            {
                if (obj is System.Windows.Controls.Button)
                    return true;
                obj = System.Windows.Media.VisualTreeHelper.GetParent(obj);
            }
            return false;
        }

        /// <summary>
        /// Returns the nearest ListViewItem ancestor, or the element itself if it is one, or null
        /// if there is none.
        /// </summary>
        private static ListViewItem GetListViewItemAncestor(DependencyObject obj)
        {
            while (obj != null && !(obj is ListViewItem))
            {
                obj = System.Windows.Media.VisualTreeHelper.GetParent(obj);
            }
            return obj as ListViewItem;
        }

        /// <summary>
        /// Same walk as GetListViewItemAncestor, then returns that item's PageViewModel, or null
        /// when there is no item or its data is of another type.
        /// </summary>
        private static PageViewModel GetPageFromListItemAncestor(DependencyObject obj)
        {
            while (obj != null && !(obj is ListViewItem))
            {
                obj = System.Windows.Media.VisualTreeHelper.GetParent(obj);
            }

            var lvi = obj as ListViewItem;
            return lvi?.DataContext as PageViewModel;
        }

        #endregion

        /// <summary>
        /// Marks the touch-up handled so it stops routing further.
        /// </summary>
        private void PagePreviewTouchUp(object sender, TouchEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Capturing the touch on the button keeps its release coming to this button even when the
        /// finger slides off it.
        /// </summary>
        private void PagePreviewDeleteButton_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            // Keep normal press visuals and command flow, but prevent the outer preview
            // host from treating this touch as canvas activity.
            try
            {
                var deleteButton = sender as System.Windows.Controls.Button;
                if (deleteButton != null)
                {
                    if (e?.TouchDevice != null)
                    {
                        deleteButton.CaptureTouch(e.TouchDevice);
                    }
                }
            }
            catch
            {
            }

            e.Handled = true;
        }

        /// <summary>
        /// Releases the capture and runs the button's command when CanExecute allows it with the
        /// same parameter, so a touch on the delete button still triggers its command.
        /// </summary>
        private void PagePreviewDeleteButton_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            var deleteButton = sender as System.Windows.Controls.Button;
            if (deleteButton == null)
            {
                return;
            }

            try
            {
                if (e?.TouchDevice != null)
                {
                    deleteButton.ReleaseTouchCapture(e.TouchDevice);
                }
            }
            catch
            {
            }

            var command = deleteButton.Command;
            var commandParameter = deleteButton.CommandParameter;
            try
            {
                if (command != null && command.CanExecute(commandParameter))
                {
                    command.Execute(commandParameter);
                }
            }
            catch
            {
            }

            // Marked handled so the list's touch handlers do not treat the release as a tap on the
            // page.
            e.Handled = true;
        }
    }
}
