/*
 * Runs a slide-notes viewer: a horizontal strip of slide thumbnails in a ListBox above a notes
 * FlowDocument, kept in step with two page indexes on the view model. Every change of slide,
 * whether from a thumbnail click, the prev/next arrows, touch or the view model, goes through
 * ApplySlideIndex. That method clamps the index, writes it to the list and to both view-model
 * properties under a reentrancy flag, refreshes the arrow buttons and queues a deferred centering
 * of the selected thumbnail. Mouse presses on the strip are taken over for drag-scrolling, and a
 * short click becomes a selection on release. Static fields keep the splitter ratios and the last
 * window size and screen across instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ReactiveUI;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services.Tools;
using Fennedor.Services.WindowsServices;

namespace Fennedor.Reactiv.Controls.Viewer
{
    public partial class PowerPointNotesView : UserControl, IViewFor<PptNotesViewerViewModel>
    {
        #region Viewmodel

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(PptNotesViewerViewModel), typeof(PowerPointNotesView),
            new PropertyMetadata(null));

        /// <summary>
        /// Star weights for grid rows 0 and 2. They are static, so a splitter position set in one
        /// instance is used by the next instance on load. With 3 and 1, the upper row gets three
        /// quarters of the shared height.
        /// </summary>
        static double RowAboveRatio = 3.0;
        static double RowBelowRatio = 1.0;
        /// <summary>
        /// Lower bounds UpdateThumb keeps each weight at, so neither row can be dragged shut.
        /// </summary>
        static double MinRowAboveRatio = 0.5;
        static double MinRowBelowRatio = 0.5;

        /// <summary>
        /// Snapshot of the host window taken in Window_Closing and applied in UserControl_Loaded:
        /// screen id, size in whole units, and whether it was maximized.
        /// </summary>
        struct LastWindowProps
        {
            public int ID;
            public int Width;
            public int Height;
            public bool IsMaximized;

            public LastWindowProps(int id, int width, int height, bool isMaximized)
            {
                ID = id;
                Width = width;
                Height = height;
                IsMaximized = isMaximized;
            }
        }

        static int SCREEN_ID;
        /// <summary>
        /// Time after a touch navigation during which a mouse-up on the arrows is ignored. WPF
        /// promotes touch to mouse events, and without this window a single tap would move two
        /// slides.
        /// </summary>
        static readonly TimeSpan MouseAfterTouchIgnoreWindow = TimeSpan.FromMilliseconds(450);
        /// <summary>
        /// Null until a window hosting this view has closed once, so the first load keeps the
        /// window's own placement.
        /// </summary>
        static LastWindowProps? LAST_WINDOW_PROPS = null;

        public PptNotesViewerViewModel ViewModel
        {
            get => (PptNotesViewerViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Explicit IViewFor member used by ReactiveUI. Setting an object of another type throws
        /// InvalidCastException from the cast.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (PptNotesViewerViewModel)value;
        } 
        #endregion

        readonly CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Set only while ApplySlideIndex writes the index to the list and the view model. It lets
        /// handlers fired by those writes tell themselves apart from user input.
        /// </summary>
        bool isSyncingSlideIndex;
        /// <summary>
        /// Coalescing flag for QueueCenterSlide: true while one dispatcher callback is queued and
        /// not yet run.
        /// </summary>
        bool centerRequestPending;
        /// <summary>
        /// Latest index asked to be centered. It is read when the queued callback runs, so the last
        /// request wins.
        /// </summary>
        int pendingCenterIndex = -1;
        DateTime lastTouchNavigationUtc = DateTime.MinValue;

        /// <summary>
        /// Drag state: isDragStarted means the left button went down inside the strip. didDrag
        /// means the pointer then moved more than DragThreshold pixels sideways, which turns the
        /// press into a scroll instead of a click.
        /// </summary>
        bool isDragStarted = false;
        bool didDrag = false;
        Point dragStartPoint;
        double dragStartOffset;
        const double DragThreshold = 8;

        IntPtr hostWindowHandle;

        public PowerPointNotesView()
        {
            InitializeComponent();

            SlidesScrollViewer.PreviewMouseLeftButtonDown += SlidesScrollViewer_PreviewMouseLeftButtonDown;
            SlidesScrollViewer.PreviewMouseMove += SlidesScrollViewer_PreviewMouseMove;
            SlidesScrollViewer.PreviewMouseLeftButtonUp += SlidesScrollViewer_PreviewMouseLeftButtonUp;
            SlidesScrollViewer.MouseLeave += SlidesScrollViewer_MouseLeave;
            SlidesScrollViewer.LostMouseCapture += SlidesScrollViewer_LostMouseCapture;

            Slides.SelectionChanged += Slides_SelectionChanged;
            Slides.ItemContainerGenerator.StatusChanged += SlidesItemContainerGenerator_StatusChanged;

            // Pushes each new view model into DataContext so the XAML bindings, such as
            // PageNotes.Notes, resolve against it.
            this.WhenAnyValue(x => x.ViewModel)
                .Subscribe(x => DataContext = x)
                .DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                // ViewModel and its PageNotes are dereferenced here without a null check, so both
                // must be set before the view activates. The captured document is replaced
                // whenever a doc-changed event carries a view model.
                var docVm = ViewModel.PageNotes.GetDoc();

                MessageBus.Current.Listen<PptNotesDocChangedEvent>()
                .Subscribe(x => { if (x.CurrentViewModel != null) { docVm = x.CurrentViewModel.GetDoc(); } })
                .DisposeWith(d);

                // Refreshes the arrows only for visual changes of the document currently shown;
                // events about other documents are dropped.
                MessageBus.Current.Listen<PPTNotesPageVisualsChangedEvent>()
                    .Subscribe(x => { if (x.DocumentViewModel == docVm) { UpdateBtnState(docVm, x.TotalPages); } })
                    .DisposeWith(d);

                // Both page-index properties feed ApplySlideIndex. While ApplySlideIndex is itself
                // writing them, these calls land in its reentrancy branch and only queue
                // centering.
                this.WhenAnyValue(x => x.ViewModel.PageNotes.DocVM.CurrentPageNumber)
                    .Subscribe(x =>
                    {
                        if (ViewModel == null || ViewModel.PageNotes == null)
                        {
                            return;
                        }

                        ApplySlideIndex(x, true);
                    })
                    .DisposeWith(d);

                this.WhenAnyValue(x => x.ViewModel.PageNotes.CurrentPageIndex)
                    .Subscribe(x =>
                    {
                        if (ViewModel == null || ViewModel.PageNotes == null)
                        {
                            return;
                        }

                        ApplySlideIndex(x, true);
                    })
                    .DisposeWith(d);

                Disposable.Create(() => { })
                    .DisposeWith(d);
            })
            .DisposeWith(disposables);
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Resizing changes the row heights and the viewport width, so each resize rescales the
            // thumbnails and re-centers the selection.
            SizeChanged += SizeChangedHandler;

            var mainWindow = Window.GetWindow(this);
            if (mainWindow != null)
            {
                mainWindow.Closing += Window_Closing;
            }

            // Restores the size and screen saved when an earlier host window closed, then its
            // maximized state.
            if (mainWindow != null && LAST_WINDOW_PROPS.HasValue)
            {
                WindowHelper.CenterWindowOnScreenWithSize(mainWindow, LAST_WINDOW_PROPS.Value.ID,
                    LAST_WINDOW_PROPS.Value.Width, LAST_WINDOW_PROPS.Value.Height);
                mainWindow.WindowState = LAST_WINDOW_PROPS.Value.IsMaximized ? WindowState.Maximized : WindowState.Normal;
            }

            var row1 = grid.RowDefinitions[0];
            var row2 = grid.RowDefinitions[2];

            // Applies the static ratios, so a splitter position chosen earlier survives reopening
            // the view.
            row1.Height = new GridLength(RowAboveRatio, GridUnitType.Star);
            row2.Height = new GridLength(RowBelowRatio, GridUnitType.Star);

            // A zero change leaves the ratios as they are and only republishes the thumbnail size
            // resources.
            UpdateThumb(0);
            // Selects and centers whichever index GetCurrentSlideIndex finds first. Nothing
            // happens if there are no thumbnails yet; the container-generator handler tries again
            // once items exist.
            ApplySlideIndex(GetCurrentSlideIndex(), true);
        }

        private void SizeChangedHandler(object sender, SizeChangedEventArgs e)
        {
            UpdateThumb(0);

            if (Slides.SelectedIndex >= 0)
            {
                QueueCenterSlide(Slides.SelectedIndex);
            }
        }

        /// <summary>
        /// Saves the window's screen id, size and maximized flag into the statics read on the next
        /// load. It also detaches itself and the resize handler.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SizeChanged -= SizeChangedHandler;

            var mainWindow = sender as Window;
            var screen = Screen.FromWindow(mainWindow);
            if (screen != null)
            {
                SCREEN_ID = screen.Id;
                LAST_WINDOW_PROPS = new LastWindowProps(SCREEN_ID, (int)mainWindow.Width, (int)mainWindow.Height,
                    mainWindow.WindowState == WindowState.Maximized);
            }

            mainWindow.Closing -= Window_Closing;
        }

        /// <summary>
        /// Releases a capture still held from a drag, unhooks every handler added in the
        /// constructor, and disposes the subscriptions, including the WhenActivated scope.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (SlidesScrollViewer.IsMouseCaptured)
            {
                SlidesScrollViewer.ReleaseMouseCapture();
            }

            SlidesScrollViewer.PreviewMouseLeftButtonDown -= SlidesScrollViewer_PreviewMouseLeftButtonDown;
            SlidesScrollViewer.PreviewMouseMove -= SlidesScrollViewer_PreviewMouseMove;
            SlidesScrollViewer.PreviewMouseLeftButtonUp -= SlidesScrollViewer_PreviewMouseLeftButtonUp;
            SlidesScrollViewer.MouseLeave -= SlidesScrollViewer_MouseLeave;
            SlidesScrollViewer.LostMouseCapture -= SlidesScrollViewer_LostMouseCapture;

            Slides.SelectionChanged -= Slides_SelectionChanged;
            Slides.ItemContainerGenerator.StatusChanged -= SlidesItemContainerGenerator_StatusChanged;

            disposables?.Dispose();
        }

        /// <summary>
        /// Binds Document to PageNotes.Notes relative to the DataContext each time the viewer
        /// loads.
        /// </summary>
        private void FlowDocumentScrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            (sender as FlowDocumentScrollViewer).SetBinding(FlowDocumentScrollViewer.DocumentProperty, new Binding("PageNotes.Notes"));
        }

        /// <summary>
        /// Setting a local value replaces the binding and detaches the FlowDocument. WPF lets a
        /// FlowDocument have only one host at a time, and the binding is recreated on the next
        /// load.
        /// </summary>
        private void FlowDocumentScrollViewer_Unloaded(object sender, RoutedEventArgs e)
        {
            (sender as FlowDocumentScrollViewer).Document = null;
        }


        /// <summary>
        /// Shows or hides the arrow icons and sets hand or arrow cursors from the document's
        /// current page. With 0 pages both are hidden. With 5 pages and page 0, only next shows;
        /// with page 4, only prev shows. If the page is 5 or more, the next arrow keeps its
        /// previous state.
        /// </summary>
        private void UpdateBtnState(DocumentViewModel doc, int totalPages)
        {
            if (totalPages == 0)
            {
                PrevPagePreview.Cursor = Cursors.Arrow;
                NextPagePreview.Cursor = Cursors.Arrow;

                PrevPagePreviewIcon.Visibility = Visibility.Collapsed;
                NextPagePreviewIcon.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (doc.CurrentPage > 0)
                {
                    PrevPagePreview.Cursor = Cursors.Hand;
                    PrevPagePreviewIcon.Visibility = Visibility.Visible;
                }
                else
                {
                    PrevPagePreview.Cursor = Cursors.Arrow;
                    PrevPagePreviewIcon.Visibility = Visibility.Collapsed;
                }

                if (doc.CurrentPage == (totalPages - 1))
                {
                    NextPagePreview.Cursor = Cursors.Arrow;
                    NextPagePreviewIcon.Visibility = Visibility.Collapsed;
                }
                else if (doc.CurrentPage < totalPages)
                {
                    NextPagePreview.Cursor = Cursors.Hand;
                    NextPagePreviewIcon.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Mouse path for the arrows. It is skipped right after a touch tap so the promoted
        /// mouse-up does not advance a second time.
        /// </summary>
        private void NextPage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (ShouldIgnoreMouseNavigationFromTouchPromotion())
            {
                return;
            }

            ChangeSlideByOne(1);
        }

        private void PrevPage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (ShouldIgnoreMouseNavigationFromTouchPromotion())
            {
                return;
            }

            ChangeSlideByOne(-1);
        }

        /// <summary>
        /// Records the tap time used by ShouldIgnoreMouseNavigationFromTouchPromotion. Marking the
        /// event handled stops it bubbling further.
        /// </summary>
        private void NextPage_TouchUp(object sender, TouchEventArgs e)
        {
            lastTouchNavigationUtc = DateTime.UtcNow;
            ChangeSlideByOne(1);
            e.Handled = true;
        }

        private void PrevPage_TouchUp(object sender, TouchEventArgs e)
        {
            lastTouchNavigationUtc = DateTime.UtcNow;
            ChangeSlideByOne(-1);
            e.Handled = true;
        }

        /// <summary>
        /// True when the last touch navigation was no more than 450 ms ago. MinValue means no touch
        /// has happened yet.
        /// </summary>
        bool ShouldIgnoreMouseNavigationFromTouchPromotion()
        {
            if (lastTouchNavigationUtc == DateTime.MinValue)
            {
                return false;
            }

            return (DateTime.UtcNow - lastTouchNavigationUtc) <= MouseAfterTouchIgnoreWindow;
        }

        /// <summary>
        /// Only the sign of delta counts, so a delta of 5 still moves one slide. Stepping past
        /// either end does nothing instead of wrapping; with 10 slides and index 9, +1 is dropped.
        /// </summary>
        void ChangeSlideByOne(int delta)
        {
            if (delta == 0)
            {
                return;
            }

            // Clamps a stale current index into range first. It fails, and nothing moves, when
            // there are no thumbnails.
            if (!TryNormalizeSlideIndex(GetCurrentSlideIndex(), out int currentSlide))
            {
                return;
            }

            int slideCount = GetSlideCount();
            int nextSlide = currentSlide + (delta > 0 ? 1 : -1);

            if (nextSlide < 0 || nextSlide >= slideCount)
            {
                return;
            }

            ApplySlideIndex(nextSlide, true);
        }

        /// <summary>
        /// Order of sources: the list's selection, then the document's CurrentPageNumber, then
        /// PageNotes.CurrentPageIndex, then 0. The result may be out of range; callers normalize
        /// it.
        /// </summary>
        int GetCurrentSlideIndex()
        {
            if (Slides.SelectedIndex >= 0)
            {
                return Slides.SelectedIndex;
            }

            if (ViewModel?.PageNotes?.DocVM != null)
            {
                return ViewModel.PageNotes.DocVM.CurrentPageNumber;
            }

            if (ViewModel?.PageNotes != null)
            {
                return ViewModel.PageNotes.CurrentPageIndex;
            }

            return 0;
        }

        /// <summary>
        /// The thumbnail collection is the single source for the slide count used by every range
        /// check here.
        /// </summary>
        int GetSlideCount()
        {
            if (ViewModel?.PageNotes?.PageThumbImages == null)
            {
                return 0;
            }

            return ViewModel.PageNotes.PageThumbImages.Count;
        }

        /// <summary>
        /// Clamps into 0..count-1. With 10 slides, 12 becomes 9 and -3 becomes 0. With no slides it
        /// returns false and -1.
        /// </summary>
        bool TryNormalizeSlideIndex(int requestedIndex, out int normalizedIndex)
        {
            int slideCount = GetSlideCount();
            if (slideCount <= 0)
            {
                normalizedIndex = -1;
                return false;
            }

            if (requestedIndex < 0)
            {
                requestedIndex = 0;
            }

            int maxIndex = slideCount - 1;
            if (requestedIndex > maxIndex)
            {
                requestedIndex = maxIndex;
            }

            normalizedIndex = requestedIndex;
            return true;
        }

        void ApplySlideIndex(int requestedIndex, bool centerSelectedSlide)
        {
            // Ignore reentrant/nested sync calls (common when several bindings fire together).
            if (isSyncingSlideIndex)
            {
                // Even an ignored nested call keeps its centering request, so the last index asked
                // for is still scrolled into view.
                if (centerSelectedSlide)
                {
                    QueueCenterSlide(requestedIndex);
                }

                return;
            }

            if (!TryNormalizeSlideIndex(requestedIndex, out int slideIndex))
            {
                return;
            }

            // The flag must be set before the three writes. Setting SelectedIndex raises
            // SelectionChanged, and the view-model writes raise the WhenAnyValue subscriptions;
            // both would otherwise call back in here. Each write is skipped when the value already
            // matches, which avoids needless change notifications.
            isSyncingSlideIndex = true;
            try
            {
                if (Slides.SelectedIndex != slideIndex)
                {
                    Slides.SelectedIndex = slideIndex;
                }

                if (ViewModel?.PageNotes != null && ViewModel.PageNotes.CurrentPageIndex != slideIndex)
                {
                    ViewModel.PageNotes.CurrentPageIndex = slideIndex;
                }

                if (ViewModel?.PageNotes?.DocVM != null && ViewModel.PageNotes.DocVM.CurrentPageNumber != slideIndex)
                {
                    ViewModel.PageNotes.DocVM.CurrentPageNumber = slideIndex;
                }
            }
            finally
            {
                // Reset in finally so an exception from a property setter cannot leave later syncs
                // permanently ignored.
                isSyncingSlideIndex = false;
            }

            if (ViewModel?.PageNotes?.DocVM != null)
            {
                UpdateBtnState(ViewModel.PageNotes.DocVM, GetSlideCount());
            }

            if (centerSelectedSlide)
            {
                QueueCenterSlide(slideIndex);
            }
        }

        /// <summary>
        /// Several calls made before the dispatcher runs collapse into one callback that uses the
        /// latest index. Loaded priority runs it after pending layout and render work, so
        /// containers and viewport sizes are up to date.
        /// </summary>
        void QueueCenterSlide(int requestedIndex)
        {
            pendingCenterIndex = requestedIndex;
            if (centerRequestPending)
            {
                return;
            }

            centerRequestPending = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                centerRequestPending = false;
                // The index is clamped again when the callback runs, because the slide count may
                // have changed since it was queued.
                if (!TryNormalizeSlideIndex(pendingCenterIndex, out int normalized))
                {
                    return;
                }

                CenterSlideImmediately(normalized);
            }));
        }

        void CenterSlideImmediately(int slideIndex)
        {
            if (slideIndex < 0 || slideIndex >= Slides.Items.Count)
            {
                return;
            }

            var item = Slides.Items[slideIndex];
            if (item == null)
            {
                return;
            }

            // Bring item into view first, then compute its viewport-relative center precisely.
            Slides.ScrollIntoView(item);
            // Forces layout right after ScrollIntoView so the container exists and its position is
            // current before it is measured.
            Slides.UpdateLayout();

            var container = Slides.ItemContainerGenerator.ContainerFromIndex(slideIndex) as FrameworkElement;
            if (container == null)
            {
                return;
            }

            Point topLeft = container.TranslatePoint(new Point(0, 0), Slides);
            // Offset that puts the container's midpoint at the viewport's midpoint. A container at
            // X 500 with width 200 in a 400-wide viewport gives 500 + 100 - 200 = 400. The result
            // is then clamped to 0..ScrollableWidth, so the first and last slides stop at the
            // ends.
            double targetOffset = topLeft.X + (container.ActualWidth * 0.5) - (SlidesScrollViewer.ViewportWidth * 0.5);

            if (targetOffset < 0)
            {
                targetOffset = 0;
            }

            if (targetOffset > SlidesScrollViewer.ScrollableWidth)
            {
                targetOffset = SlidesScrollViewer.ScrollableWidth;
            }

            SlidesScrollViewer.ScrollToHorizontalOffset(targetOffset);
        }

        private bool IsPointInScrollViewer(Point pt)
        {
            return pt.X >= 0 && pt.Y >= 0 && pt.X <= SlidesScrollViewer.ActualWidth && pt.Y <= SlidesScrollViewer.ActualHeight;
        }

        /// <summary>
        /// Stylus and touch presses are left to their own handling. A mouse press inside the strip
        /// records the start point and offset, captures the mouse so moves outside still arrive,
        /// and is marked handled so the ListBox does not select on press. Selection happens on
        /// release instead.
        /// </summary>
        private void SlidesScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice != null) return;

            var pos = e.GetPosition(SlidesScrollViewer);
            if (!IsPointInScrollViewer(pos))
                return;

            dragStartPoint = pos;
            dragStartOffset = SlidesScrollViewer.HorizontalOffset;
            isDragStarted = true;
            didDrag = false;

            if (!SlidesScrollViewer.IsMouseCaptured)
                SlidesScrollViewer.CaptureMouse();

            e.Handled = true;
        }

        private void SlidesScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.StylusDevice != null) return;
            if (!isDragStarted)
                return;

            var pos = e.GetPosition(SlidesScrollViewer);
            // Only horizontal travel of more than 8 pixels counts as a drag. Hit testing on the
            // list is turned off for the rest of the drag so items do not react under the moving
            // pointer.
            if (Math.Abs(pos.X - dragStartPoint.X) > DragThreshold && !didDrag)
            {
                didDrag = true;
                Slides.IsHitTestVisible = false;
            }

            if (didDrag)
            {
                // Content follows the pointer: moving 50 pixels left from the start raises the
                // offset by 50. The offset is kept within 0..ScrollableWidth.
                double delta = dragStartPoint.X - pos.X;
                double newOffset = dragStartOffset + delta;
                newOffset = Math.Max(0, Math.Min(newOffset, SlidesScrollViewer.ScrollableWidth));
                SlidesScrollViewer.ScrollToHorizontalOffset(newOffset);
            }

            e.Handled = true;
        }

        private void SlidesScrollViewer_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice != null) return;
            // Copies the flags before resetting them. Releasing capture raises LostMouseCapture,
            // which also clears them.
            bool wasDrag = isDragStarted;
            bool draggedDistance = didDrag;
            isDragStarted = false;
            didDrag = false;

            if (SlidesScrollViewer.IsMouseCaptured)
                SlidesScrollViewer.ReleaseMouseCapture();

            // Hit testing is restored before any selection attempt; SelectItemAtPoint needs it,
            // and UpdateLayout applies it first.
            Slides.IsHitTestVisible = true;

            if (!wasDrag) return;

            // A press that never passed the threshold is treated as a click on the thumbnail under
            // the pointer.
            if (!draggedDistance)
            {
                Slides.UpdateLayout();
                SelectItemAtPoint(e.GetPosition(SlidesScrollViewer));
            }

            e.Handled = true;
        }

        private void SlidesScrollViewer_MouseLeave(object sender, MouseEventArgs e)
        {
            if (e.StylusDevice != null)return;
            // While the mouse is captured, leaving the strip does not end a drag; capture keeps
            // the moves coming.
            if (!SlidesScrollViewer.IsMouseCaptured)
            {
                isDragStarted = false;
                didDrag = false;
            }
        }
        /// <summary>
        /// Runs on the explicit release in mouse-up and on any other loss of capture. In both cases
        /// it clears the drag and re-enables the list.
        /// </summary>
        private void SlidesScrollViewer_LostMouseCapture(object sender, MouseEventArgs e)
        {
            isDragStarted = false;
            didDrag = false;
            Slides.IsHitTestVisible = true;
        }

        /// <summary>
        /// Maps a point in the scroll viewer into the list, hit-tests it, and walks up to the
        /// owning ListBoxItem. Setting SelectedItem raises SelectionChanged, which takes the index
        /// through ApplySlideIndex. Points outside either control, or on no item, leave the
        /// selection unchanged.
        /// </summary>
        private void SelectItemAtPoint(Point pointInScrollViewer)
        {
            if (pointInScrollViewer.X < 0 || pointInScrollViewer.Y < 0 || pointInScrollViewer.X > SlidesScrollViewer.ActualWidth || pointInScrollViewer.Y > SlidesScrollViewer.ActualHeight)
                return;

            Point rel = SlidesScrollViewer.TranslatePoint(pointInScrollViewer, Slides);
            if (rel.X < 0 || rel.Y < 0 || rel.X > Slides.ActualWidth || rel.Y > Slides.ActualHeight) return;

            var hit = VisualTreeHelper.HitTest(Slides, rel);
            if (hit?.VisualHit == null) return;
            var container = ItemsControl.ContainerFromElement(Slides, hit.VisualHit) as ListBoxItem;
            if (container != null)
                Slides.SelectedItem = Slides.ItemContainerGenerator.ItemFromContainer(container);
        }

        private void Slides_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes made by ApplySlideIndex itself are ignored here. A deselection, index -1, is
            // also ignored so the view model keeps its page.
            if (isSyncingSlideIndex)
            {
                return;
            }

            if (Slides.SelectedIndex < 0)
            {
                return;
            }

            ApplySlideIndex(Slides.SelectedIndex, true);
        }

        /// <summary>
        /// Containers exist only after generation completes, and centering needs them. This
        /// reapplies the current index once items are realized, for example after the thumbnail
        /// list fills.
        /// </summary>
        private void SlidesItemContainerGenerator_StatusChanged(object sender, EventArgs e)
        {
            if (Slides.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
            {
                return;
            }

            ApplySlideIndex(GetCurrentSlideIndex(), true);
        }

        private void OnThumbDragDelta(object sender, DragDeltaEventArgs e)
        {
            UpdateThumb(e.VerticalChange);
        }

        /// <summary>
        /// Turns a vertical splitter drag in pixels into a change of the star weights, in
        /// proportion to the two rows' combined height. With weights 3 and 1 and 400 px in total, a
        /// 100 px drag gives 100 / 400 * 4 = 1. That would leave the lower row at 0, so the change
        /// is capped at 0.5, giving weights 3.5 and 0.5.
        /// </summary>
        private void UpdateThumb(double verticalChange)
        {
            var row1 = grid.RowDefinitions[0];
            var row2 = grid.RowDefinitions[2];

            double totalRatio = RowAboveRatio + RowBelowRatio;
            double totalHeight = row1.ActualHeight + row2.ActualHeight;
            // If both rows have zero height, for example before layout, no delta is applied.
            double deltaRatio = totalHeight > 0 ? verticalChange / totalHeight * totalRatio : 0;

            double newAbove = RowAboveRatio + deltaRatio;
            double newBelow = RowBelowRatio - deltaRatio;

            if (newAbove < MinRowAboveRatio)
            {
                deltaRatio = MinRowAboveRatio - RowAboveRatio;
            }
            else if (newBelow < MinRowBelowRatio)
            {
                deltaRatio = RowBelowRatio - MinRowBelowRatio;
            }

            RowAboveRatio += deltaRatio;
            RowBelowRatio -= deltaRatio;

            // Apply to UI
            row1.Height = new GridLength(RowAboveRatio, GridUnitType.Star);
            row2.Height = new GridLength(RowBelowRatio, GridUnitType.Star);

            // Publishes the lower row's actual height as both thumbnail dimensions, so the
            // thumbnails stay square and fill the row. The value comes from the last completed
            // layout, not from the weights just set.
            this.Resources["ItemsWidth"] = row2.ActualHeight;
            this.Resources["ItemsHeight"] = row2.ActualHeight;
        }

        #region font size

        /// <summary>
        /// Changes the notes font by steps of 5 in either direction; nothing happens without a view
        /// model or PageNotes.
        /// </summary>
        private void FontSizePlus_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.PageNotes?.IncrementFontSize(5);
        }

        private void FontSizeMinus_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.PageNotes?.IncrementFontSize(-5);
        }

        #endregion

        async Task<List<BitmapSource>> GetPages()
        {
            // For each PageNotes value, opens the document's cached PDF as the active user and
            // scans every page size. It finds the largest width and the largest height separately,
            // so they may come from different pages.
            this.WhenAnyValue(x => x.ViewModel.PageNotes)
                .Subscribe(x =>
                {
                    double largestWidth = 0;
                    double largestHeight = 0;

                    var docVM = x.GetDoc();
                    if (docVM != null)
                    {
                        AppInfo.Instance.ActiveUser.Impersonate(() =>
                        {
                            using (FileStream fileStream = new FileStream(docVM.AbsolutePath.GetCacheFilePath(".pdf"), FileMode.Open, FileAccess.Read))
                            {
                                using (var file = PdfiumViewer.PdfDocument.Load(fileStream))
                                {
                                    for (int i = 0; i < file.PageCount; i++)
                                    {
                                        var size = file.PageSizes[i];
                                        if (size.Width > largestWidth)
                                        {
                                            largestWidth = size.Width;
                                        }

                                        if (size.Height > largestHeight)
                                        {
                                            largestHeight = size.Height;
                                        }
                                    }
                                }
                            }
                        });
                    }
                });

            return null;
        }
    }
}
