/*
 * Pages through document pages by sliding a root element that holds three content slots: the
 * previous, current and next page. Every SelectedIndex change goes through OnSelectedIndexChanged.
 * The change can come from a touch swipe, a key, the mouse wheel, a routed command or a page
 * request from the document view model. A one-page move starts a slide animation, and its
 * completion calls RefreshViewPort; a larger jump calls RefreshViewPort directly. RefreshViewPort
 * resets the slide offset and refills the slots through GetItemAt, which starts GenPage for pages
 * that have no image yet. GenPage loads the bitmap and hyperlinks from SourcePath on a background
 * thread under the active user's impersonation, and gives each page index a pooled ink canvas.
 * OnApplyTemplate must run first to collect the template parts and hook the handlers; OnLoaded
 * then fills the pool and renders the starting pages; Dispose unhooks everything when the item
 * leaves the workspace.
 */
namespace Fennedor.Reactiv.Controls
{
    using CefSharp;
    using DevExpress.Spreadsheet;
    using DevExpress.Xpf.Spreadsheet;
    using ReactiveUI;
    using Splat;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using Fennedor;
    using Fennedor.Helpers;
    using Fennedor.Input.Utility;
    using Fennedor.Reactiv.Controls;
    using Fennedor.Reactiv.Controls.Helpers;
    using Fennedor.Reactiv.Controls.Services;
    using Fennedor.Reactiv.Controls.Viewer;
    using Fennedor.Reactiv.Events;
    using Fennedor.Reactiv.ViewModels;
    using Fennedor.Reactiv.Views;
    using Fennedor.Services;
    using Spre = DevExpress.Spreadsheet;

    /// <summary>
    /// Items are expected to be DocPage objects, and only three of them are placed in the
    /// template's content slots at any time.
    /// </summary>
    public class FlipView : Selector, IEnableLogger
    {
        #region Fields

        /// <summary>
        /// Taken from DataContext in OnApplyTemplate; its swipe, pin, zoom and annotation flags
        /// gate the touch handlers, and its CurrentPage is kept equal to SelectedIndex.
        /// </summary>
        private MediaItemViewModel mivm;

        /// <summary>
        /// Nearest DocumentControl ancestor, found in OnLoaded or GenPage; it supplies the view
        /// model whose page requests are hooked, the grid size for new page images and the
        /// SliderBarScroll flag.
        /// </summary>
        private DocumentControl documentControl;

        /// <summary>
        /// Bound in the constructor; Next can execute only while SelectedIndex is below the last
        /// item index.
        /// </summary>
        public static RoutedUICommand NextCommand = new RoutedUICommand("Next", "Next", typeof(FlipView));

        /// <summary>
        /// Can execute only while SelectedIndex is above zero, so stepping back never goes below
        /// the first page.
        /// </summary>
        public static RoutedUICommand PreviousCommand = new RoutedUICommand("Previous", "Previous", typeof(FlipView));

        /// <summary>
        /// Input timestamp in milliseconds of the last wheel notch that was accepted; notches
        /// within 400 ms of it are swallowed.
        /// </summary>
        private int lastMouseWheelTime;

        /// <summary>
        /// Percentage of scroll distance required to turn the page.
        /// </summary>
        private const double PAGEFLIP_PERCENTAGE = 0.1;

        /// <summary>
        /// Slot that shows the selected page; RefreshViewPort leaves it at the root's origin while
        /// the two neighbour slots sit one control width off either side.
        /// </summary>
        public ContentControl PART_CurrentItem = null;
        /// <summary>
        /// Placed one control width to the left, so sliding PART_Root by +ActualWidth brings it
        /// into view.
        /// </summary>
        private ContentControl PART_PreviousItem = null;
        /// <summary>
        /// Placed one control width to the right, so sliding PART_Root by -ActualWidth brings it
        /// into view.
        /// </summary>
        private ContentControl PART_NextItem = null;

        /// <summary>
        /// Element moved during drags and animations; its RenderTransform is a MatrixTransform
        /// while a finger drags and a TranslateTransform after RunSlideAnimation or
        /// RefreshViewPort.
        /// </summary>
        public FrameworkElement PART_Root = null;
        /// <summary>
        /// ScatterViewItem ancestor; its render transform is used to work out medScale, so the page
        /// follows the finger when the item is enlarged or shrunk.
        /// </summary>
        private FrameworkElement PART_ScatterItem = null;

        /// <summary>
        /// Used as the manipulation container, so touch translations are measured relative to it.
        /// </summary>
        public FrameworkElement PART_Container = null;

        /// <summary>
        /// Copied from mivm.CurrentPage in OnApplyTemplate; InitializePages renders this page and
        /// its neighbours first.
        /// </summary>
        private int startingPageNumber;
        /// <summary>
        /// Holds the leaving-workspace subscription; once it is disposed, RefreshViewPort and
        /// GenPage return at once, which is how late async work notices teardown.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Ink canvases keyed by page index, handed out by GetCanvas so that re-rendering a page
        /// reuses its canvas; set to null by Dispose and rebuilt lazily.
        /// </summary>
        private Dictionary<int, ReactivInkCanvas> canvasPool = new Dictionary<int, ReactivInkCanvas>();
        /// <summary>
        /// Time until which a hidden cursor stays hidden; FlipPage moves it one second ahead and
        /// OnMouseMove checks it.
        /// </summary>
        private DateTime lastFlipped = DateTime.Now;

        /// <summary>
        /// AnnotationViewModel of the DocumentViewModel, resolved on the first GenPage; it is given
        /// to every pooled canvas, and PageUp and PageDown do nothing while it is null.
        /// </summary>
        private AnnotationViewModel acvm;

        /// <summary>
        /// Set by the first Loaded; it turns later Loaded events and template reapplications into
        /// no-ops, so handlers are not hooked twice.
        /// </summary>
        private bool initComplete;

        #endregion

        #region Events

        /// <summary>
        /// IndexChanged is raised only from the one-page branch of OnSelectedIndexChanged, right
        /// after the slide starts; jumps and slider-bar scrolls do not raise it.
        /// </summary>
        public delegate void IndexChangedEventHandler(FlipView sender, int selectedIndex);

        /// <summary>
        /// This occurs when a new page is visible.
        /// </summary>
        public event IndexChangedEventHandler IndexChanged;

        #endregion

        #region Constructors and Destructors

        static FlipView()
        {
            // Points the control at its default template, which must supply the PART_ elements
            // read in OnApplyTemplate.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(FlipView), new FrameworkPropertyMetadata(typeof(FlipView)));

            // Starts SelectedIndex at -1 (no selection) and routes every change to the instance
            // OnSelectedIndexChanged.
            Selector.SelectedIndexProperty.OverrideMetadata(typeof(FlipView), new FrameworkPropertyMetadata(-1,
                OnSelectedIndexChanged));
        }

        public FlipView()
        {
            // The command handlers only step SelectedIndex by one; the slide and refresh follow
            // from the property-change callback.
            this.CommandBindings.Add(new CommandBinding(NextCommand, OnNextExecuted, OnNextCanExecute));
            this.CommandBindings.Add(new CommandBinding(PreviousCommand, OnPreviousExecuted, OnPreviousCanExecute));

            // Template parts, Loaded and manipulation handlers are hooked later, in
            // OnApplyTemplate, because they need the applied template.
            this.Unloaded += this.OnUnloaded;
            // ScreenDPIX keeps its default of zero unless EDID settings are available.
            if (EdidHelper.HasSettings)
            {
                ScreenDPIX = EdidHelper.HorizontalDPI;
            }
        }

        #endregion
        #region Properties

        public string SourcePath { get; set; }

        public ScatterViewItem ScatterParent { get; private set; }
        public Canvas PART_CropZoomedDebug { get; private set; }
        public Image PART_CropZoomed { get; private set; }
        public TranslateTransform PART_CropZoomed_OffsetTrans { get; private set; }
        public ScaleTransform PART_CropZoomed_ScaleTrans { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Number of ManipulationDelta events that moved the page in the current gesture; zero
        /// makes ManipulationCompleted skip the flip check.
        /// </summary>
        private double count = 0;
        /// <summary>
        /// Sum of linear velocity lengths over the gesture; when it passes the page image width,
        /// the drag is completed early.
        /// </summary>
        private double sum = 0d;
        private const double AVG_POINTS = 4;
        private double ScreenDPIX;
        /// <summary>
        /// Total horizontal translation of the last completed drag; OnSelectedIndexChanged
        /// multiplies it by medScale to get the slide animation's starting offset.
        /// </summary>
        private double XTranslation = 0d;

        /// <summary>
        /// Handles the manipulation of the pages by translating the content.  Also checks the velocity and distance traveled and then determines
        /// if we should flip the pages.
        /// </summary>
        private void OnRootManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            if (mivm != null)
            {
                if (mivm.AnnotationViewModel?.EditMode ?? false)
                    return;

                // Returns only when swiping is turned off in both directions and no delta moved
                // the page.
                if (!mivm.SwipeRight && !mivm.SwipeLeft && count == 0d)
                {
                    return;
                }

                double scale = 1;
                // Drag distances are divided by the ScribbleSheet's horizontal scale when one is
                // present.
                if (scribbleSheet != null)
                {
                    scale = scribbleSheet.Scale.ScaleX;
                }

                XTranslation = e.TotalManipulation.Translation.X;

                // Bounds that the control's size would occupy after the scatter item's transform;
                // medScale is the control width over that width, e.g. an 800-wide control in an
                // item shown 1600 wide gives 0.5.
                Rect posRect = ((MatrixTransform)PART_ScatterItem.RenderTransform).TransformBounds(new Rect(RenderSize));

                double medScale = RenderSize.Width / posRect.Width;

                // The flip is only considered after delta events moved the page; the gesture
                // helper judges the direction from the total translation, and the index stays
                // within 0..Count-1.
                if (count != 0)
                {
                    if (SimpleGestureHelper.SwipeRight(XTranslation))
                    {
                        if (SelectedIndex > 0)
                        {
                            SelectedIndex--;
                        }
                    }
                    else if (SimpleGestureHelper.SwipeLeft(XTranslation))
                    {
                        if (SelectedIndex < Items.Count - 1)
                        {
                            SelectedIndex++;
                        }
                    }
                }

                // If a page was turned above, its slide has already replaced the MatrixTransform
                // with a TranslateTransform, so this snap-back runs only when no flip happened,
                // animating from the drag offset back to zero.
                if (!(PART_Root.RenderTransform is TranslateTransform translateTransform))
                {
                    RunSlideAnimation(0,
                                      +((MatrixTransform)PART_Root.RenderTransform).Matrix.OffsetX);
                }

                // Resets the rubber-band damping for the next drag.
                elasticFactor = 1;
            }
        }

        /// <summary>
        /// Damping multiplier for drag distance: it starts at 1 and drops by 0.05 per delta while
        /// pulling past the first or last page, and stops decreasing once it is no longer above
        /// zero.
        /// </summary>
        private double elasticFactor = 1;

        /// <summary>
        /// Async void, so the transform is applied before the awaited page lookup completes;
        /// returns early while the annotation toolbar moves or edit mode is on.
        /// </summary>
        private async void OnRootManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (mivm != null)
            {
                if (mivm.AnnotationViewModel != null && (mivm.AnnotationViewModel.IsToolBarMoving
                    || mivm.AnnotationViewModel.EditMode))
                {
                    return;
                }

                // An unpinned item does not follow the finger: any partial drag is animated back
                // to zero and count is reset, so ManipulationCompleted cannot flip.
                if (!mivm.IsPinned)
                {
                    if (count > 0)
                    {
                        if (!(PART_Root.RenderTransform is TranslateTransform translateTransform2))
                        {
                            RunSlideAnimation(0,
                                              +((MatrixTransform)PART_Root.RenderTransform).Matrix.OffsetX);
                        }

                        count = 0;
                    }

                    return;
                }

                // A zoomed item keeps the page still so the touch can pan the zoomed view instead.
                if(mivm.Zoomed || (mivm.AnnotationViewModel != null && mivm.AnnotationViewModel.IsToolBarMoving))
                {
                    return;
                }

                Rect posRect = ((MatrixTransform)PART_ScatterItem.RenderTransform).TransformBounds(new Rect(RenderSize));

                double medScale = RenderSize.Width / posRect.Width;

                double scale = 1;
                if (scribbleSheet != null)
                {
                    scale = scribbleSheet.Scale.ScaleX;
                }

                double deltaX = e.DeltaManipulation.Translation.X;

                // The velocity sum and the delta count are both used by ManipulationCompleted and
                // the early-completion check below.
                sum += e.Velocities.LinearVelocity.Length;
                count++;

                // Where the rubber band calculation happens :
                // When we are near the first or last page, and the user
                // pulls in the appropriated direction, we make the move less
                // responsive. When the finger is not on the screen anymore, the
                // view flips back.
                if (SelectedIndex == 0 && deltaX > 0 && elasticFactor > 0
                    || SelectedIndex == (Items.Count - 1) && deltaX < 0 && elasticFactor > 0)
                {
                    elasticFactor -= 0.05;
                }

                MatrixTransform currentTransform = PART_Root.RenderTransform as MatrixTransform;
                // The first delta after a refresh finds a TranslateTransform rather than a
                // MatrixTransform and starts from the identity matrix.
                Matrix newTransform = currentTransform == null ? Matrix.Identity : currentTransform.Matrix;
                // Offset = deltaX x elasticFactor x medScale / scale; e.g. deltaX 10, damping 1,
                // medScale 0.5 and sheet scale 2 move the root by 2.5.
                newTransform.Translate(deltaX * elasticFactor * medScale * (1 / scale), 0);

                PART_Root.RenderTransform = new MatrixTransform(newTransform);

                // GetItemAt runs on a pool thread and may start rendering a page that has no
                // image; the velocity check only applies once the page has an image.
                if ((await GetItemAt(SelectedIndex) is DocPage page) && page.xPage != null)
                {
                    // Note: this is the post-RenderTransform calculation.
                    if (sum > page.xPage.RenderSize.Width)
                    {
                        sum = 0;
                        // Ending the manipulation here raises ManipulationCompleted, which decides
                        // whether to flip.
                        e.Complete();
                    }
                }
            }
        }

        /// <summary>
        /// Null when SelectedIndex is out of range or the item is not a DocPage; the lookup may
        /// start rendering the page if its image is missing.
        /// </summary>
        public async Task<DocPage> GetCurrentPage()
        {
            return (await GetItemAt(SelectedIndex)) as DocPage;
        }

        /// <summary>
        /// Makes PART_Container the reference frame and clears the per-gesture velocity sum and
        /// delta count, unless the annotation toolbar is moving or in edit mode.
        /// </summary>
        private void OnRootManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            if (mivm.AnnotationViewModel != null && (mivm.AnnotationViewModel.IsToolBarMoving || mivm.AnnotationViewModel.EditMode))
            {
                return;
            }

            e.ManipulationContainer = PART_Container;
            sum = 0;
            count = 0;
        }

        /// <summary>
        /// Lays the slots out again for the new width whenever a page is selected.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (SelectedIndex > -1)
            {
                RefreshViewPort(this.SelectedIndex);
            }
        }

        /// <summary>
        /// Runs its body once: hooks the document view model's page requests and notes-viewer
        /// event, disposes on leaving the workspace, adopts existing page canvases and renders the
        /// starting pages.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (initComplete == true)
                return;

            initComplete = true;

            this.documentControl = FindAncestor(typeof(DocumentControl), this) as DocumentControl;

            this.documentControl.ViewModel.PPTNotesViewerOpenedEvent += this.ViewModel_PPTNotesViewerOpenedEvent;
            this.documentControl.ViewModel.NextPageRequested += this.ViewModel_NextPageRequested;
            this.documentControl.ViewModel.PrevPageRequested += this.ViewModel_PrevPageRequested;

            // The leaving-workspace message is observed on the UI thread, because Dispose touches
            // visual elements.
            disposables.Add(
                MessageBus.Current.Listen<LeavingWorkspaceEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    Dispose();
                })
                );

            if (this.SelectedIndex > -1)
            {
                // Canvases already attached to pages are adopted into the pool, keyed by position
                // among the DocPage items, so GenPage reuses them instead of creating new ones.
                var dPages = this.Items.OfType<DocPage>().ToList();

                for (int i = 0; i < dPages.Count; i++)
                {
                    var xCanvas = dPages[i].xCanvas;

                    if (xCanvas != null && !canvasPool.ContainsKey(i))
                    {
                        canvasPool.Add(i, xCanvas);
                    }
                }

                InitializePages();
            }
        }

        private void ViewModel_PrevPageRequested(object sender, EventArgs e)
        {
            // A previous-page request from the document view model goes through the same checks as
            // the keyboard.
            this.PageUp();
        }

        private void ViewModel_NextPageRequested(object sender, EventArgs e)
        {
            this.PageDown();
        }

        /// <summary>
        /// Unloading alone does not tear down: Dispose runs only when the hosting item was removed
        /// or the shell is no longer in a workspace, otherwise state is kept for a later load.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            var shellViewModel = Locator.Current.GetService<IShellContentViewModel>();
            if ((ScatterParent != null && (ScatterParent.MIVM.WasRemoved || !shellViewModel.InWorkspace)))
            {
                Dispose();
            }
        }

        /// <summary>
        /// Unhooks the view-model, command, Loaded, SizeChanged and manipulation handlers, releases
        /// the images of the selected page and its neighbours, and clears slots and cached
        /// references. The subscription bag is disposed last; its disposed state makes later
        /// refreshes and renders return early.
        /// </summary>
        private void Dispose()
        {
            if (this.disposables == null)
            {
                return;
            }

            if (this.documentControl != null && this.documentControl.ViewModel != null)
            {
                this.documentControl.ViewModel.PPTNotesViewerOpenedEvent -= this.ViewModel_PPTNotesViewerOpenedEvent;
                this.documentControl.ViewModel.NextPageRequested -= this.ViewModel_NextPageRequested;
                this.documentControl.ViewModel.PrevPageRequested -= this.ViewModel_PrevPageRequested;
            }

            // Copied before PART_Root is set to null further down, so the manipulation handlers
            // can still be removed from it.
            FrameworkElement root = PART_Root;

            this.Unloaded -= this.OnUnloaded;

            this.CommandBindings?.Clear();

            this.Loaded -= this.OnLoaded;
            this.SizeChanged -= this.OnSizeChanged;

            root.ManipulationStarting -= this.OnRootManipulationStarting;
            root.ManipulationDelta -= this.OnRootManipulationDelta;
            root.ManipulationCompleted -= this.OnRootManipulationCompleted;

            if (canvasPool != null)
            {
                canvasPool?.Clear();
                canvasPool = null;
            }

            // CleanItem ignores indices outside 0..Count-1, so on the first or last page the
            // missing neighbour is skipped.
            this.CleanItem(SelectedIndex);
            this.CleanItem(SelectedIndex - 1);
            this.CleanItem(SelectedIndex + 1);

            this.PART_PreviousItem.Content = null;
            this.PART_NextItem.Content = null;
            this.PART_CurrentItem.Content = null;

            this.PART_PreviousItem = null;
            this.PART_NextItem = null;
            this.PART_CurrentItem = null;

            this.PART_Root = null;

            this.PART_Container = null;

            this.scribbleSheet = null;
            this.documentControl = null;

            this.ScatterParent = null;
            this.mivm = null;
            this.acvm = null;

            this.scribbleSheet = null;
            this.scatterView = null;

            // The disposed bag is kept rather than set to null, and RefreshViewPort and GenPage
            // check IsDisposed on it.
            if (this.disposables != null && this.disposables.IsDisposed == false)
            {
                this.disposables.Dispose();
            }
        }

        /// <summary>
        /// Clears all slots, then renders the starting page and its neighbours directly with
        /// GenPage and broadcasts the neighbour slots to the notes viewer. Setting SelectedIndex
        /// also runs OnSelectedIndexChanged when the value differs.
        /// </summary>
        public void InitializePages()
        {
            this.PART_PreviousItem.Content = null;
            this.PART_CurrentItem.Content = null;
            this.PART_NextItem.Content = null;

            if (startingPageNumber >= 0)
            {
                this.SelectedIndex = startingPageNumber;

                // A single-item list shows item 0, whatever page number was stored.
                if (Items.Count == 1)
                {
                    startingPageNumber = 0;
                }

                DocPage curPage = this.Items[startingPageNumber] as DocPage;
                this.GenPage(curPage, startingPageNumber);
                this.PART_CurrentItem.Content = curPage;
                
                // The previous slot is filled only when a page exists before the starting one.
                if (startingPageNumber > 0)
                {
                    DocPage prevPage = this.Items[startingPageNumber - 1] as DocPage;
                    this.GenPage(prevPage, startingPageNumber - 1);
                    this.PART_PreviousItem.Content = prevPage;
                }
            }

            // The next slot is filled only when a page follows the starting one.
            if (startingPageNumber < Items.Count - 1)
            {
                DocPage nextPage = this.Items[startingPageNumber + 1] as DocPage;
                this.GenPage(nextPage, startingPageNumber + 1);
                this.PART_NextItem.Content = nextPage;
            }

            // Sends the item count and the neighbour slots, so the notes view can follow which
            // page visuals sit beside the current one.
            MessageBus.Current.SendMessage(new PPTNotesPageVisualsChangedEvent(documentControl.ViewModel, Items.Count,
                       PART_PreviousItem, PART_NextItem));
        }

        /// <summary>
        /// Sends the neighbour slots again 500 ms after the notes viewer opens.
        /// </summary>
        private async void ViewModel_PPTNotesViewerOpenedEvent(object sender, EventArgs e)
        {
            await Task.Delay(500);
            MessageBus.Current.SendMessage(new PPTNotesPageVisualsChangedEvent(documentControl.ViewModel, Items.Count,
                PART_PreviousItem, PART_NextItem));
        }

        private static void OnSelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback is registered for FlipView only, so d is this control.
            FlipView fv = d as FlipView;

            fv.OnSelectedIndexChanged(e);
        }

        /// <summary>
        /// Keeps mivm.CurrentPage in step with SelectedIndex and ignores indices out of range. A
        /// one-page move that is not a slider-bar scroll is animated, and so is any change when no
        /// DocumentControl is known. Other changes refresh the slots at once.
        /// </summary>
        private void OnSelectedIndexChanged(DependencyPropertyChangedEventArgs e)
        {
            if (!EnsureTemplateParts())
                return;

            this.mivm.CurrentPage = (int)e.NewValue;

            if ((int)e.NewValue >= 0 && (int)e.NewValue < Items.Count)
            {
                Rect posRect = ((MatrixTransform)PART_ScatterItem.RenderTransform).TransformBounds(new Rect(RenderSize));

                double medScale = RenderSize.Width / posRect.Width;

                if (documentControl == null || !documentControl.SliderBarScroll && Math.Abs((int)e.NewValue - (int)e.OldValue) <= 1)
                {
                    // Moving forward slides to -ActualWidth, which brings the next slot into view,
                    // e.g. from page 2 to page 3; moving back slides to +ActualWidth.
                    double toValue = (int)e.OldValue < (int)e.NewValue ? -this.ActualWidth : this.ActualWidth;

                    // Starts from where the finger left the page, so a swipe continues smoothly;
                    // the animation's completion then calls RefreshViewPort.
                    this.RunSlideAnimation(toValue, XTranslation * medScale);
                    
                    IndexChanged?.Invoke(this, (int)e.NewValue);

                }
                else
                {
                    RefreshViewPort((int)e.NewValue);

                    // Clears the slider flag, so the next one-page change animates again.
                    documentControl.SliderBarScroll = false;
                }
            }
        }

        /// <summary>
        /// Async void, so every failure is caught here; it returns early after teardown or while
        /// parts, view model or items are missing. Resets PART_Root's offset, places the neighbour
        /// slots by the current width and fills the three slots, with null for indices out of
        /// range.
        /// </summary>
        public async void RefreshViewPort(int selectedIndex)
        {
            try
            {
                if (disposables == null || disposables.IsDisposed == true)
                {
                    return;
                }

                if (!EnsureTemplateParts())
                {
                    return;
                }

                if(documentControl == null || documentControl.ViewModel == null || PART_Root.RenderTransform == null || Items == null)
                {
                    return;
                }

                // Neighbour slots sit exactly one control width off each side, matching the
                // ±ActualWidth slide target.
                Canvas.SetLeft(PART_PreviousItem, -this.ActualWidth);
                Canvas.SetLeft(PART_NextItem, this.ActualWidth);

                // A fresh untranslated transform drops whatever offset the finished slide or drag
                // left, so the newly filled current slot shows at zero.
                PART_Root.RenderTransform = new TranslateTransform();

                // Awaited one after another; a lookup can start GenPage for a page with no image,
                // but that render finishes later on the UI thread.
                var previous = await GetItemAt(selectedIndex - 1);

                var current = await GetItemAt(selectedIndex);

                var next = await GetItemAt(selectedIndex + 1);

                PART_CurrentItem.Content = current;
                PART_NextItem.Content = next;
                PART_PreviousItem.Content = previous;

                try
                {
                    ScatterParent?.ReCalcBitmapCaching();
                }
                catch (NullReferenceException) { }

                try
                {
                    if (documentControl?.ViewModel != null && Items != null
                         && PART_PreviousItem != null && PART_NextItem != null)
                    {
                        MessageBus.Current.SendMessage(new PPTNotesPageVisualsChangedEvent(documentControl.ViewModel, Items.Count,
                            PART_PreviousItem, PART_NextItem));
                    }
                }
                catch (NullReferenceException) { }
            }
            catch (Exception)
            {
                // Intentionally empty
            }
        }

        /// <summary>
        /// Releases a page's bitmap and detaches its image with SetDocPage(null); indices out of
        /// range, items that are not DocPage and pages without an image are ignored.
        /// </summary>
        private void CleanItem(int index)
        {
            if (this.Items != null)
            {
                if (index < 0 || index >= this.Items.Count)
                {
                    return;
                }

                var page = this.Items[index] as DocPage;
                if (page == null)
                {
                    return;
                }

                if (page.xPage == null)
                {
                    return;
                }

                var image = page.xPage;

                if (image != null)
                {
                    image.Source = null;
                    this.UpdateLayout();
                }

                page.SetDocPage(null);
            }
        }

        /// <summary>
        /// Turns PART_Root's transform into a TranslateTransform, gets a storyboard for the start
        /// and end offsets, and on completion calls RefreshViewPort for the SelectedIndex current
        /// at that moment.
        /// </summary>
        public void RunSlideAnimation(
                double toValue,
                double fromValue = 0.0d)
        {
            if (!(PART_Root.RenderTransform is TranslateTransform))
                PART_Root.RenderTransform = new TranslateTransform();

            Storyboard story = AnimationFactory.Instance.GetAnimation(PART_Root, toValue, fromValue);

            EventHandler handler = null;
            handler = (s, args) =>
            {
                // The handler detaches itself on the first completion, so it runs once per call.
                story.Completed -= handler;
                this.RefreshViewPort(SelectedIndex);
            };
            story.Completed += handler;
            story.Begin();
        }

        /// <summary>
        /// Recreates the pool if Dispose cleared it; it returns the stored canvas for an id or
        /// creates and stores a new one, so every render of a page shares one canvas.
        /// </summary>
        public ReactivInkCanvas GetCanvas(int id)
        {
            if (canvasPool == null)
            {
                canvasPool = new Dictionary<int, ReactivInkCanvas>();
            }

            ReactivInkCanvas toRet = null;
            if (canvasPool.TryGetValue(id, out toRet) == false)
            {
                toRet = new ReactivInkCanvas();
                canvasPool[id] = toRet;
            }

            return toRet;
        }

        /// <summary>
        /// Runs on a thread-pool task and returns null outside 0..Count-1, otherwise the item
        /// itself. When the page has no image and SourcePath is set, it first starts GenPage, which
        /// finishes on the UI thread after this returns.
        /// </summary>
        private Task<object> GetItemAt(int index)
        {

            return Task.Run(() =>
            {
                if (index < 0 || index >= this.Items.Count)
                {
                    return null;
                }

                DocPage page = this.Items[index] as DocPage;

                if (page.xPage == null && SourcePath != null)
                {
                    this.GenPage(page, index);
                }

                return this.Items[index];
            });
        }

        /// <summary>
        /// Async void, so callers cannot await the render. On the UI thread it gives the page a new
        /// Image sized to the document grid and the pooled canvas for index i. It then loads the
        /// page info on a background thread and finally sets the bitmap and hyperlinks.
        /// </summary>
        private async void GenPage(DocPage newPage, int i)
        {
            if (disposables.IsDisposed == true)
                return;

            await UIThreadHelper.RunAsync(async () =>
            {
                // The annotation model is resolved once from the DocumentControl's
                // DocumentViewModel; without a DocumentControl nothing is rendered.
                if (acvm == null)
                {
                    documentControl = FlipView.FindAncestor(typeof(DocumentControl), this) as DocumentControl;

                    if (documentControl == null)
                    {
                        return;
                    }
                    if (documentControl.DataContext is DocumentViewModel documentVM)
                    {
                        acvm = documentVM.AnnotationViewModel;
                    }

                }
                else if (acvm.Parent != null)
                {
                    // Once the source file has been flagged missing, no further page renders
                    // start.
                    if (acvm.Parent.SourceFileMissing == true)
                    {
                        return;
                    }
                }

                if (documentControl != null)
                {
                    var xCanvas = GetCanvas(i);

                    xCanvas.AnnotationViewModel = acvm;

                    // Each render replaces the page's image, so the page shows a blank image of
                    // grid size until the bitmap arrives.
                    newPage.SetDocPage(new Image()
                    {
                        Width = documentControl.DocumentGrid.Width,
                        Height = documentControl.DocumentGrid.Height
                    });

                    newPage.ScalingMode = BitmapScalingMode.LowQuality;

                    newPage.xCanvas = xCanvas;
                }

                PdfDocPageInfo pgInfo = await Task.Run(() =>
                {
                    PdfDocPageInfo toRet = null;

                    // NOTE: Changes to Impersonation Required (#11365) for SharedLink Warmup and for Tablet Load
                    AppInfo.Instance.ActiveUser.Impersonate(() =>
                    {
                        // Runs inside the active user's impersonation; when no page info comes
                        // back, a placeholder bitmap from the Content folder takes its place, and
                        // that bitmap is null if the file cannot be read.
                        toRet = PdfDocHelper.GetPdfDocPageInfo(this.SourcePath, i);

                        //Source doesnt exist, User has been informed
                        if (toRet == null)
                        {
                            var bitmapSource = InitializeMissingSourceFile();
                            toRet = new PdfDocPageInfo() { BitmapSource = bitmapSource };
                        }
                    });

                    return toRet;
                });

                // The bitmap goes to whatever image the page holds when loading ends; clearing the
                // source and updating layout first makes WPF drop the previous bitmap before the
                // new one is set.
                if (pgInfo != null && newPage.xPage != null)
                {
                    var image = newPage.xPage;
                    if (image != null)
                    {
                        image.Source = null;
                        this.UpdateLayout();
                        image.Source = pgInfo.BitmapSource;
                        newPage.Hyperlinks = GetPdfHyperlinks(pgInfo.Hyperlinks);
                    }
                }
            });
        }

        /// <summary>
        /// Null input gives null rather than an empty list; entries with an empty URL, or that the
        /// helper cannot convert, are dropped, e.g. three links with one empty URL give at most
        /// two.
        /// </summary>
        private static List<HyperlinkData> GetPdfHyperlinks(IList<PdfHyperlinkInfo> hlinks)
        {
            if (hlinks == null)
            {
                return null;
            }

            var toRet = new List<HyperlinkData>();
            foreach (var pdfHlink in hlinks)
            {
                if (!string.IsNullOrEmpty(pdfHlink.Url))
                {
                    var hlink = PdfDocHelper.ToHyperlinkData(pdfHlink);
                    if (hlink != null)
                    {
                        toRet.Add(hlink);
                    }
                }
            }
            return toRet;
        }

        private static BitmapSource InitializeMissingSourceFile()
        {
            // The placeholder image is looked up next to the executing assembly rather than in the
            // working directory.
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var fileName = Path.Combine(path, "Content/SourceMissing.png");
            return CreateMissingImageFile(fileName);
        }

        /// <summary>
        /// Reads the file into memory and decodes it with OnLoad caching, so the stream can be
        /// closed on return. Freeze lets the bitmap created on the background render thread be used
        /// by the UI. On failure it queues an error message box on the UI thread without awaiting
        /// it and returns null.
        /// </summary>
        private static BitmapSource CreateMissingImageFile(string imageFilePath)
        {
            try
            {
                using (var stream = new MemoryStream(Fennedor.Helpers.IO.File.ReadAllBytes(imageFilePath)))
                {
                    var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = stream;
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();
                    bitmapImage.Freeze();
                    return bitmapImage;
                }
            }
            catch (Exception ex)
            {
                UIThreadHelper.RunAsync(async () =>
                {
                    var messageBoxService = Locator.Current.GetService<IStandardMessageBoxService>();

                    if (messageBoxService != null)
                    {
                        await messageBoxService.ShowMessageBoxAsync($"{LocalizationProviderHelper.GetLocalizedValue<string>("FileLoadError")}: {ex.Message}",
                                                  $"{LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError")}",
                                                  StandardMessageBoxButton.OK,
                                                  StandardMessageBoxImage.Error,
                                                  true);
                    }
                });
                return null;
            }
        }

        /// <summary>
        /// False before OnApplyTemplate and after Dispose, which makes index changes and refreshes
        /// in those states do nothing.
        /// </summary>
        private bool EnsureTemplateParts()
        {
            return this.PART_CurrentItem != null
                    && this.PART_NextItem != null
                    && this.PART_PreviousItem != null
                    && this.PART_Root != null;
        }

        #region Commands

        private void OnPreviousCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (this.SelectedIndex > 0);
        }

        private void OnPreviousExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // CanExecute has already checked that a previous page exists, so the index stays at
            // zero or above.
            --this.SelectedIndex;
        }

        private void OnNextCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (this.SelectedIndex < (this.Items.Count - 1));
        }

        private void OnNextExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // CanExecute has already checked that a next page exists, so the index stays below
            // Count.
            ++this.SelectedIndex;
        }

        #endregion Commands

        /// <summary>
        /// A cursor hidden as Cursors.None comes back on mouse movement only after lastFlipped has
        /// passed, so movement within a second of a keyboard or view-model flip leaves it hidden.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (Mouse.OverrideCursor == Cursors.None && lastFlipped < DateTime.Now)
            {
                Mouse.OverrideCursor = null;
            }
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Moves lastFlipped one second ahead for OnMouseMove and returns true, so callers go on to
        /// change the page.
        /// </summary>
        private bool FlipPage()
        {
            lastFlipped = DateTime.Now.AddMilliseconds(1000);

            return true;
        }

        /// <summary>
        /// Starts the walk at visual itself, so an element that already matches is returned; it
        /// returns null when nothing up the visual tree matches.
        /// </summary>
        public static FrameworkElement FindAncestor(Type ancestorType, Visual visual)
        {
            while (visual != null && !ancestorType.IsInstanceOfType(visual))
            {
                visual = VisualTreeHelper.GetParent(visual) as Visual;
            }
            return visual as FrameworkElement;
        }

        /// <summary>
        /// Does nothing unless DataContext is a DocumentViewModel, a ScatterView was found and acvm
        /// is set; it marks the annotation controls inactive before stepping back one page.
        /// </summary>
        private void PageUp()
        {
            if ((DataContext is DocumentViewModel) && scatterView != null && acvm != null)
            {
                acvm.ControlsInactive = true;

                if (FlipPage())
                {
                    if (SelectedIndex > 0)
                    {
                        SelectedIndex--;
                    }
                }
            }
        }

        /// <summary>
        /// Same checks as PageUp; it steps forward one page unless the last item is already
        /// selected.
        /// </summary>
        private void PageDown()
        {
            if ((DataContext is DocumentViewModel) && scatterView != null && acvm != null)
            {
                acvm.ControlsInactive = true;

                if (FlipPage())
                {
                    if (SelectedIndex < Items.Count - 1)
                    {
                        SelectedIndex++;
                    }
                }
            }
        }

        /// <summary>
        /// ScribbleSheet ancestor found in OnApplyTemplate; its horizontal scale divides drag
        /// distances.
        /// </summary>
        private Fennedor.Reactiv.Views.ScribbleSheet scribbleSheet;
        /// <summary>
        /// Only checked for presence, by PageUp and PageDown.
        /// </summary>
        private ScatterView scatterView;

        #endregion

        #region Methods

        /// <summary>
        /// Runs its body once, before the first Loaded: it collects template parts, hooks the
        /// handlers and finds the scatter and scribble ancestors. DataContext must already be a
        /// MediaItemViewModel here, because its CurrentPage becomes the starting page.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (this.initComplete == true)
                return;

            if (ScatterParent == null)
            {
                ScatterParent = Util.GetVisualAncestor<ScatterViewItem>(this);
            }

            this.PART_PreviousItem = this.GetTemplateChild("PART_PreviousItem") as ContentControl;
            this.PART_NextItem = this.GetTemplateChild("PART_NextItem") as ContentControl;
            this.PART_CurrentItem = this.GetTemplateChild("PART_CurrentItem") as ContentControl;

            this.PART_Root = this.GetTemplateChild("PART_Root") as FrameworkElement;

            this.PART_Container = this.GetTemplateChild("PART_Container") as FrameworkElement;

            PART_CropZoomedDebug = this.GetTemplateChild("PART_CropZoomedDebug") as Canvas;
            PART_CropZoomed = this.GetTemplateChild("PART_CropZoomed") as Image;
            PART_CropZoomed_OffsetTrans = this.GetTemplateChild("PART_CropZoomed_OffsetTrans") as TranslateTransform;
            PART_CropZoomed_ScaleTrans = this.GetTemplateChild("PART_CropZoomed_ScaleTrans") as ScaleTransform;


            // Hooking Loaded here lets OnLoaded rely on the parts collected above.
            this.Loaded += this.OnLoaded;
            this.SizeChanged += this.OnSizeChanged;

            this.PART_Root.ManipulationStarting += this.OnRootManipulationStarting;
            this.PART_Root.ManipulationDelta += this.OnRootManipulationDelta;
            this.PART_Root.ManipulationCompleted += this.OnRootManipulationCompleted;

            // The nearest ScatterViewItem ancestor doubles as PART_ScatterItem; without one, no
            // ScatterView is looked up and PageUp and PageDown stay inactive.
            this.PART_ScatterItem = FindAncestor(typeof(ScatterViewItem), this);

            this.scribbleSheet = Util.GetVisualAncestor<ScribbleSheet>(this);

            if (this.PART_ScatterItem != null)
            {
                this.scatterView = VisualUtility.FindVisualParent<ScatterView>(PART_ScatterItem);
            }


            this.mivm = this.DataContext as MediaItemViewModel;
            startingPageNumber = mivm.CurrentPage;
        }

        #region Keyboard/Mouse Events

        /// <summary>
        /// Pulls keyboard focus back to the control whenever another element would get it, so page
        /// and arrow keys keep reaching OnKeyDown.
        /// </summary>
        protected override void OnPreviewGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnPreviewGotKeyboardFocus(e);

            if (e.NewFocus != this)
            {
                e.Handled = true;
                this.Focus();
            }
        }

        /// <summary>
        /// Ignored while a dialog is open; PageUp, Left and Up go back a page, and PageDown, Right
        /// and Down go forward. Both show the item's controls first and mark the key handled.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            var dialogHostService = Locator.Current.GetService<IDialogHostService>();

            if (dialogHostService != null && dialogHostService.DialogOpen == true)
            {
                return;
            }

            switch (e.Key)
            {
                case Key.Prior:
                case Key.Left:
                case Key.Up:

                    this.ScatterParent?.ShowControls(false, true, false, false, false);
                    this.PageUp();

                    e.Handled = true;

                    break;

                case Key.Next:
                case Key.Right:
                case Key.Down:

                    this.ScatterParent?.ShowControls(false, true, false, false, false);
                    this.PageDown();

                    e.Handled = true;

                    break;

                default:

                    break;
            }


        }

        /// <summary>
        /// Only an unmodified wheel turns pages, one per notch: up (positive delta) goes back and
        /// down goes forward, stopping at both ends. Notches within 400 ms of the last accepted one
        /// are swallowed, e.g. notches at 1000, 1250 and 1500 ms turn at 1000 and 1500 only.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);

            // Only execute when not holding modifier key
            if (Keyboard.Modifiers != ModifierKeys.None)
            {
                return;
            }

            if (Math.Abs(e.Timestamp - this.lastMouseWheelTime) < 400)
            {
                // Ignore Wheel Event "Gear Slips"
                e.Handled = true;
                return;
            }

            this.lastMouseWheelTime = e.Timestamp;
            if (e.Delta > 0)
            {
                if (this.SelectedIndex > 0)
                {
                    --this.SelectedIndex;
                }
            }
            else if (e.Delta < 0)
            {
                if (this.SelectedIndex < this.Items.Count - 1)
                {
                    ++this.SelectedIndex;
                }
            }

            // Handled even at the first or last page, so the wheel never scrolls a parent.
            e.Handled = true;
        }

        #endregion
        #endregion
    }
}
