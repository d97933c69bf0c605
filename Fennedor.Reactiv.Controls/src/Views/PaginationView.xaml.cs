/*
 * Lets the user draw, resize, select, delete and export rectangular pages laid over a scribble
 * sheet; each page is a PageView on PagingCanvas paired with a PageViewModel. OnLoaded resolves
 * the sheet and tools, wires subscriptions once, and arms a one-shot loader that rebuilds pages
 * from the sheet model's saved PaginationPages; SaveCanvasState writes them back. Touch down, move
 * and up draw a new page, and PageResize attaches adorner handlers to PreviewTouchMove until the
 * touch lifts. Pages, PagingCanvas.Children and ViewModel.Pages share indices after sorting by
 * PageId. The export command shows a placed dialog, then Paginate hands the checked page
 * rectangles to PaginationService.
 */
using ReactiveUI;
using ReactiveUI.Events;
using Splat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fennedor.Helpers;
using Fennedor.Input;
using Fennedor.Input.Utility;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Controls.Events;
using Fennedor.Reactiv.Controls.Helpers;
using Fennedor.Reactiv.Controls.Interfaces;
using Fennedor.Reactiv.Controls.Services.Pagination;
using Fennedor.Reactiv.Controls.Views;
using Fennedor.Reactiv.Controls.Views.Presentation.Scribble;
using Fennedor.Reactiv.Controls.Views.Presentation.Scribble.Pagination;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for PaginationView.xaml
    /// </summary>
    public partial class PaginationView : UserControl
    {
        /// <summary>
        /// Shift added to both the left and top of a page's bounds in SetupPageVisual for ordinary
        /// previews; selector previews, which pass a base thumb size, skip it. For bounds at (100,
        /// 50) the thumbnail origin becomes (125, 75).
        /// </summary>
        private static readonly double PAGEPREVIEWOFFSET = 25.0;

        /// <summary>
        /// Holds every long-lived subscription made by the constructor and OnLoaded, plus the
        /// PaginationService. Dispose releases them all in one call before the pages are torn down.
        /// </summary>
        private CompositeDisposable lifetimeDisposable = new CompositeDisposable();

        /// <summary>
        /// Subscription that loads the saved frames once SheetContentsLoaded turns true. It is
        /// disposed and set to null when SaveCanvasState reports an exit, so the next OnLoaded can
        /// arm a fresh loader for whatever sheet is current then.
        /// </summary>
        public IDisposable PageLoadedDisp { get; private set; }

        /// <summary>The sheet whose saved frames were last put on the canvas.</summary>
        private ScribbleSheetModel framesSheet;

        /// <summary>
        /// Views of the pages in the order they were added, or in PageId order after any of the
        /// sorts. The newest page is always read as the last element, and RemovePage and
        /// SetupScribbleSheetVisual rely on its indices matching PagingCanvas.Children and
        /// ViewModel.Pages.
        /// </summary>
        public List<PageView> Pages = new List<PageView>();

        /// <summary>
        /// Origin of the drag that creates a new page, taken in this control's coordinates in
        /// OnPointerDown; OnPointerMove measures the page rectangle between it and the current
        /// touch point.
        /// </summary>
        private Point startPoint;

        /// <summary>
        /// Touch id of the pointer currently drawing a new page, or -1 when no page is being drawn.
        /// Only one page can be drawn at a time: a second touch that arrives while this is set is
        /// handled and ignored.
        /// </summary>
        private int drawingPageId = -1;

        /// <summary>
        /// Latest sheet scale received from ScribbleContainerScaleChangedEvent; it starts at 1 and
        /// is passed to every new PageView constructor.
        /// </summary>
        private double containerScale = 1;

        /// <summary>
        /// Default background colour, replaced in OnLoaded by the sheet view model's BgColor
        /// whenever that view model is available.
        /// </summary>
        private Color currentBgColor = Color.FromRgb(20, 20, 20);

        /// <summary>
        /// Maps each page view model to its delete-request subscription from
        /// SetupPagePreviewDeleteSubscription. RemovePage disposes the entry and removes it from
        /// the map.
        /// </summary>
        Dictionary<PageViewModel, IDisposable> pageDisposables = new Dictionary<PageViewModel, IDisposable>();

        public PaginationViewModel ViewModel
        {
            get; private set;
        }


        /// <summary>
        /// Created once in OnLoaded from the scatter view and scribble canvas found in the parent
        /// grid; Paginate uses it to write the export.
        /// </summary>
        private PaginationService pdfService;


        private ToolsViewModel tools;
        private ScribbleSheetViewModel scribbleSheetViewModel;
        private ScribbleSheet scribbleSheet;
        /// <summary>
        /// Grid that contains this control, found in OnLoaded; GetBounds measures its descendants.
        /// </summary>
        private Grid parentGrid;
        /// <summary>
        /// Page whose adorner was pressed, set by PageVM_PageResize and read by all eight adorner
        /// touch-move handlers.
        /// </summary>
        private PageView pageToResize;
        /// <summary>
        /// Fixed anchor of the current resize: the corner or edge midpoint opposite the dragged
        /// adorner. Each handler recomputes it from the page's current position and size before
        /// using it.
        /// </summary>
        private Point edgePoint;
        /// <summary>
        /// Guards the one-time part of OnLoaded so that repeated Loaded events do not subscribe to
        /// the tools and view model streams again.
        /// </summary>
        private bool initComplete = false;

        /// <summary>
        /// Subscribes to the shell's SaveCanvasState at construction, so saving works even before
        /// the first Loaded event. Every emission saves the pages; an emission of true also drops
        /// the one-shot loader.
        /// </summary>
        public PaginationView()
        {
            InitializeComponent();

            this.Loaded += OnLoaded;
            this.Unloaded += PaginationView_Unloaded;

            Locator.Current.GetService<IShellContentViewModel>().ScribbleViewModel.SaveCanvasState
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(exiting =>
                {
                    if (exiting)
                    {
                        // Dropping the loader here lets OnLoaded arm a new one, so a sheet opened
                        // after an exit gets its saved frames put on the canvas.
                        PageLoadedDisp?.Dispose();
                        PageLoadedDisp = null;
                    }

                    // Runs for every emission, exiting or not; SavePagesToModel itself skips the
                    // work when the current sheet is not the one whose frames were loaded.
                    SavePagesToModel();
                })
                .DisposeWith(lifetimeDisposable);

        }

        /// <summary>
        /// Only the DeletingPage handler is detached on unload; the other subscriptions stay in
        /// lifetimeDisposable until Dispose, and OnLoaded attaches the handler again.
        /// </summary>
        private void PaginationView_Unloaded(object sender, RoutedEventArgs e)
        {
            ViewModel.DeletingPage -= DeletingPageHandler;
        }

        /// <summary>
        /// Smallest page side, in canvas units, that the adorner handlers allow. It is 0 until the
        /// first scale-change event, then MINIMUMPAGINATIONPAGESIZE divided by ScaleX, so the limit
        /// stays the same on screen: a constant of 40 at ScaleX 2 gives 20.
        /// </summary>
        private double minimumPageSize;

        /// <summary>
        /// Runs on every Loaded event. The first part (view model, sheet, scale listener, loader,
        /// DeletingPage handler) repeats each time; everything after the initComplete check runs
        /// once for the life of the control.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The view model comes from DataContext, and only the first non-null value is kept.
            if (ViewModel == null)
                ViewModel = DataContext as PaginationViewModel;

            if (scribbleSheet == null)
                scribbleSheet = this.FindParent<ScribbleSheet>();

            // Background colour and sheet view model are taken only when the sheet and its view
            // model already exist; otherwise an error is logged and later steps that need them
            // return early or are skipped.
            if (scribbleSheet != null && scribbleSheet.ViewModel != null)
            {
                scribbleSheetViewModel = scribbleSheet.ViewModel;
                currentBgColor = scribbleSheetViewModel.BgColor.Color;
            }

            if (scribbleSheet == null)
                LogHost.Default.Error("scribbleSheet was null in PaginationView.OnLoaded", nameof(OnLoaded));
            if (scribbleSheetViewModel == null)
                LogHost.Default.Error("scribbleSheetViewModel was null in PaginationView.OnLoaded", nameof(OnLoaded));

            // Recomputes minimumPageSize from the sheet's ScaleX whenever the container scale
            // changes, observed on the UI thread.
            MessageBus.Current.Listen<ScribbleContainerScaleChangedEvent>().ObserveOn(RxApp.MainThreadScheduler).Subscribe(c =>
            {
                if (scribbleSheet != null && scribbleSheet.Scale != null)
                    minimumPageSize = ResizeButtonHelper.MINIMUMPAGINATIONPAGESIZE / scribbleSheet.Scale.ScaleX;

            }).DisposeWith(lifetimeDisposable);

            // Arm the loader only once; it ends after the first load, so saved frames are added to
            // the canvas a single time.
            if (PageLoadedDisp == null)
            {
                // Waits for SheetContentsLoaded to become true and takes only that first true
                // value, so the saved frames are added once per armed loader. When the sheet view
                // model is null the property stays null, and the next Loaded tries again.
                PageLoadedDisp = scribbleSheetViewModel?.WhenAnyValue(x => x.SheetContentsLoaded).Where(loaded => loaded == true).Take(1).Subscribe(_ => LoadPaginationPagesCache());
            }

            // Removing before adding keeps exactly one DeletingPage handler attached however many
            // times Loaded fires.
            ViewModel.DeletingPage -= DeletingPageHandler;
            ViewModel.DeletingPage += DeletingPageHandler;

            if (initComplete)
                return;

            initComplete = true;

            // The tools view model is resolved only here, so the touch handlers that read tools
            // must not run before the first OnLoaded completes.
            tools = Locator.Current.GetService<ToolsViewModel>();

            parentGrid = this.FindParent<Grid>();

            // The scribble canvas and scatter view are looked up among the parent grid's children
            // and passed to PaginationService for the export.
            var childScribbleCanvas = parentGrid.FindChild<ScribbleCanvas>();
            var scatterView = parentGrid.FindChild<ScatterView>();

            // Turning the pages preview on refreshes every page's thumbnail mapping; turning it
            // off changes nothing here.
            tools.WhenAnyValue(x => x.PaginationPagesPreviewSelected).Subscribe((show) =>
            {
                if (scribbleSheet == null)
                    return;

                if (show)
                    SetupScribbleSheetVisual(scribbleSheet);

            })
            .DisposeWith(lifetimeDisposable);

            // After a drag-and-drop reorder the views are sorted by PageId so that each index
            // matches ViewModel.Pages again before the thumbnails are refreshed.
            ViewModel.DragAndDropComplete
                .Subscribe(previewPage =>
                {

                    if (this.scribbleSheet == null)
                        return;

                    if (Pages == null)
                        return;

                    Pages.Sort((page1, page2) => page1.ViewModel.PageId.CompareTo(page2.ViewModel.PageId));

                    SetupScribbleSheetVisual(scribbleSheet);
                })
                .DisposeWith(lifetimeDisposable);

            // When a page preview is picked, the views are sorted and the page is looked up by
            // using its PageId as an index, which relies on PageIds running 0..n-1 as DeletePage
            // keeps them. The selection is reset to null afterwards so picking the same page again
            // raises a change.
            this.WhenAnyValue(x => x.ViewModel.PagePreviewSelected)
                .Subscribe(previewPage =>
                {

                    if (ViewModel != null && previewPage != null && Pages != null && scribbleSheet != null)
                    {
                        Pages.Sort((page1, page2) => page1.ViewModel.PageId.CompareTo(page2.ViewModel.PageId));
                        var selectedPage = Pages[previewPage.PageId];

                        ZoomPage(selectedPage, scribbleSheet);
                        ViewModel.PagePreviewSelected = null;
                    }
                })
                .DisposeWith(lifetimeDisposable);

            var containerVizCanvas = scribbleSheet.ViewModel;

            pdfService = new PaginationService(scatterView, childScribbleCanvas);

            pdfService.DisposeWith(lifetimeDisposable);

            // Entering or leaving pagination mode is ignored while a page is being resized.
            // Otherwise it sets PaginateActive, makes the overlay hit-testable only while active,
            // and attaches or detaches PageResize for every page already on the canvas; pages
            // drawn later attach PageResize themselves in OnPointerDown.
            tools.WhenAnyValue(p => p.PaginationSelected)
              .Subscribe(active =>
              {
                  if (ViewModel == null && PagingCanvas == null)
                      return;

                  if (!ViewModel.IsResizing)
                  {
                      ViewModel.PaginateActive = active;
                      this.IsHitTestVisible = active;
                      if (ViewModel.PaginateActive)
                      {
                          // Every child of PagingCanvas is cast to PageView here, so the canvas is
                          // expected to hold only page views.
                          foreach (var c in PagingCanvas.Children)
                              ((c as PageView).ViewModel).PageResize += PageVM_PageResize;
                      }

                      else
                      {
                          foreach (var c in PagingCanvas.Children)
                              ((c as PageView).ViewModel).PageResize -= PageVM_PageResize;
                      }
                  }
              })
              .DisposeWith(lifetimeDisposable);

            // ClearAll from the view model removes every page, its subscriptions and the saved
            // PaginationPages list through ClearAllPages.
            ViewModel.ClearAll
                .Subscribe(x => ClearAllPages())
                .DisposeWith(lifetimeDisposable);

            // Export flow: work out where the export popup should sit beside the toolbar's export
            // button, stop with a freemium popup when the licence does not allow the suite,
            // refresh thumbnails, show the export dialog with every page pre-checked, and, if the
            // user continues and the library folder exists, run Paginate behind a busy indicator.
            tools.BeginPaginationCommand
                .Subscribe(async x =>
                {

                    // The sheet and view model are copied to locals before the first await so
                    // later steps use the same instances even if the fields change meanwhile.
                    var scribbleSheetView = scribbleSheet;
                    var paginationViewModel = ViewModel;

                    if (scribbleSheetView == null || paginationViewModel == null)
                    {
                        return;
                    }

                    var shellContentView = Locator.Current.GetService<IShellContentView>();

                    var layoutRoot = shellContentView.LayoutRoot;
                    var exportPopupPlacementMode = PlacementMode.Custom;

                    // Anchor popup to paginate export button (fallback to tools point if unavailable)
                    var exportButtonPoint = shellContentView.ToolbarView.TranslatePoint(tools.PaginationExportButtonPoint,
                            layoutRoot);
                    FrameworkElement exportPopupPlacementTarget = layoutRoot;
                    // A 1x1 size is the default so that centring on the fallback point still
                    // yields a small box rather than a zero-sized one.
                    var exportButtonSize = new Size(1, 1);
                    var exportButtonTopLeft = exportButtonPoint;
                    var exportButton = shellContentView.ToolbarView?.PaginationExport;
                    if (exportButton != null)
                    {
                        // Width falls back from ActualWidth to RenderSize.Width and then to 1, so
                        // the placement arithmetic never works with a zero or negative width; the
                        // height below follows the same steps.
                        var buttonWidth = exportButton.ActualWidth;
                        if (buttonWidth <= 0)
                        {
                            buttonWidth = exportButton.RenderSize.Width;
                        }
                        if (buttonWidth <= 0)
                        {
                            buttonWidth = 1;
                        }

                        var buttonHeight = exportButton.ActualHeight;
                        if (buttonHeight <= 0)
                        {
                            buttonHeight = exportButton.RenderSize.Height;
                        }
                        if (buttonHeight <= 0)
                        {
                            buttonHeight = 1;
                        }

                        exportButtonSize = new Size(buttonWidth, buttonHeight);

                        // First choice: measure the button on screen and express its top-left
                        // relative to its window, which then becomes the popup's placement target.
                        var exportButtonWindow = Window.GetWindow(exportButton) ?? Window.GetWindow(layoutRoot);
                        var positionApplied = false;

                        if (exportButtonWindow != null)
                        {
                            try
                            {
                                var buttonTopLeftScreen = exportButton.PointToScreen(new Point(0, 0));
                                var buttonBottomRightScreen = exportButton.PointToScreen(new Point(buttonWidth, buttonHeight));
                                var buttonScreenRect = new Rect(buttonTopLeftScreen, buttonBottomRightScreen);
                                var windowTopLeftScreen = exportButtonWindow.PointToScreen(new Point(0, 0));

                                // Subtracting the window's screen origin turns screen coordinates
                                // into window coordinates; a button at screen (500, 300) in a
                                // window at (100, 50) gives (400, 250).
                                exportButtonTopLeft = new Point(
                                    buttonScreenRect.Left - windowTopLeftScreen.X,
                                    buttonScreenRect.Top - windowTopLeftScreen.Y);

                                exportPopupPlacementTarget = exportButtonWindow;
                                positionApplied = true;
                            }
                            catch
                            {
                                // fallback below
                            }
                        }

                        // Second choice, used when no window was found or a screen conversion
                        // threw: translate the button's origin into layoutRoot, keeping layoutRoot
                        // as the target.
                        if (!positionApplied)
                        {
                            try
                            {
                                exportButtonTopLeft = exportButton.TranslatePoint(new Point(0, 0), layoutRoot);
                                positionApplied = true;
                            }
                            catch
                            {
                                // fallback below
                            }
                        }

                        // Last choice: centre a box of the button's size on the fallback point;
                        // with the default 1x1 size a point at (200, 40) gives a top-left of
                        // (199.5, 39.5).
                        if (!positionApplied)
                        {
                            exportButtonTopLeft = new Point(
                                exportButtonPoint.X - (exportButtonSize.Width * 0.5),
                                exportButtonPoint.Y - (exportButtonSize.Height * 0.5));
                        }
                    }
                    else
                    {
                        // With no export button available the box is centred on the fallback point
                        // in the same way, using the 1x1 default size.
                        exportButtonTopLeft = new Point(
                            exportButtonPoint.X - (exportButtonSize.Width * 0.5),
                            exportButtonPoint.Y - (exportButtonSize.Height * 0.5));
                    }

                    var licensingService = Locator.Current.GetService<LicensingService>();
                    // Without the suite licence a freemium popup is shown at the fallback point on
                    // layoutRoot and the export stops here.
                    if (!licensingService.CanRunSuite)
                    {

                        await new FreemiumPopupDialog()
                        {
                            Text = LocalizationProviderHelper.GetLocalizedValue<string>("ToolTip_SavePage"),
                            PlacementTarget = layoutRoot,
                            HorizontalOffset = exportButtonPoint.X,
                            VerticalOffset = exportButtonPoint.Y,
                            Placement = exportPopupPlacementMode
                        }.ShowAsync();

                        return;
                    }

                    // Thumbnails are refreshed before the dialog opens so the previews it shows
                    // match the current page positions.
                    SetupScribbleSheetVisual(scribbleSheetView);
                    // The first entry of FullPaginationList stands for the whole sheet; its
                    // thumbnail uses the sheet's scaling container as the visual.
                    var activePage = Enumerable.First(paginationViewModel.FullPaginationList);
                    if (activePage != null)
                    {
                        activePage.ThumbVisual = scribbleSheetView.ScalingContainer;
                    }
                    scribbleSheetView.UpdateAllBoundsObjects();
                    // The whole-sheet thumbnail spans from the origin to the far edge of the
                    // content plus a margin of 50 across and 200 down. Raw bounds at X 100 with
                    // width 800 give 950; a container 1900 pixels wide then gives a thumb scale of
                    // 2.
                    var bounds = scribbleSheetView.GetRawBounds();
                    bounds.Width += bounds.X + 50;
                    bounds.Height += bounds.Y + 200;

                    var sheetThumbScaleX = scribbleSheetView.ViewModel.ContainerPixelSize.Width / bounds.Width;
                    var sheetThumbScaleY = scribbleSheetView.ViewModel.ContainerPixelSize.Height / bounds.Height;

                    activePage.ThumbScaleX = sheetThumbScaleX;
                    activePage.ThumbScaleY = sheetThumbScaleY;

                    var exportViewModel = new PaginationExportPopupViewModel(paginationViewModel);

                    // Every page starts checked for export, so the dialog opens with all pages
                    // selected.
                    for (int i = 0; i < exportViewModel.PaginationViewModel.Pages.Count; i++)
                    {
                        exportViewModel.PaginationViewModel.Pages[i].IsChecked = true;
                    }

                    // The callback places the popup 10 units to the right of the button when it
                    // fits, otherwise to the left, centres it vertically on the button, and keeps
                    // it at least 10 units inside the target.
                    var exportDialog = new PaginationExportDialog
                    {

                        Placement = exportPopupPlacementMode,
                        PlacementTarget = exportPopupPlacementTarget,
                        ViewModel = exportViewModel,
                        HorizontalOffset = 0,
                        VerticalOffset = 0,
                        CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
                        {
                            // Example: button at x 400, width 40, popup width 300, target width
                            // 1000: right placement x is 450 and right space is 1000 - 750 = 250,
                            // so the right side is chosen and the clamp to [10, 690] leaves 450.
                            var rightPlacementX = exportButtonTopLeft.X + exportButtonSize.Width + 10;
                            var leftPlacementX = exportButtonTopLeft.X - popupSize.Width - 10;
                            // Vertical centring example: button top 250, height 40, popup height
                            // 200 gives 250 + (40 - 200) / 2 = 170.
                            var verticalCenteredY = exportButtonTopLeft.Y + ((exportButtonSize.Height - popupSize.Height) * 0.5);

                            var rightSpace = targetSize.Width - (exportButtonTopLeft.X + exportButtonSize.Width + 10 + popupSize.Width);
                            var leftSpace = exportButtonTopLeft.X - 10 - popupSize.Width;

                            // The right side wins when the popup fits there or when there is at
                            // least as much room on the right as on the left; the left side is
                            // used only when both tests fail.
                            var chosenX = rightSpace >= 0 || rightSpace >= leftSpace
                                ? rightPlacementX
                                : leftPlacementX;

                            // Clamping comes after the side is chosen, so a popup too large for
                            // either side is still pushed back 10 units inside the target's edges.
                            chosenX = Math.Max(10, Math.Min(chosenX, targetSize.Width - popupSize.Width - 10));
                            verticalCenteredY = Math.Max(10, Math.Min(verticalCenteredY, targetSize.Height - popupSize.Height - 10));

                            return new[]
                            {
                                new CustomPopupPlacement(
                                    new Point(chosenX, verticalCenteredY),
                                    PopupPrimaryAxis.None)
                            };
                        }
                    };
                    // A false result means the dialog was dismissed without exporting.
                    var continueWithExport = await exportDialog.ShowAsync();

                    if (!continueWithExport)
                    {
                        // The user has cancelled the export
                        return;
                    }

                    var library = Locator.Current.GetService<LibraryViewModel>();
                    // Output goes to the library's current folder or its default; the export runs
                    // only when that folder exists, inside Workspace.Impersonate.
                    string folderPath = LibraryViewModel.GetCurrentFolderOrDefault(library);

                    await Fennedor.Helpers.IO.Workspace.Impersonate(async () =>
                    {
                        if (Fennedor.Helpers.IO.Directory.Exists(folderPath))
                        {
                            var shellContentVM = Locator.Current.GetService<IShellContentViewModel>();
                            
                            // The busy state is queued on the sheet's scribble view model before
                            // the export and removed afterwards, unless that view model is still
                            // loading data.
                            shellContentVM.QueueIsBusy(scribbleSheetViewModel.ScribbleViewModel, null, 0.5);

                            await Task.Delay(500);

                            await Paginate(this, null);

                            if (!scribbleSheetViewModel.ScribbleViewModel.IsLoadingData)
                                shellContentVM.DeQueueIsBusy(scribbleSheetViewModel.ScribbleViewModel);
                        }

                    });

                })
                .DisposeWith(lifetimeDisposable);

            // Gives the tools view model a reference to this pagination view model.
            tools.ToolsPaginationViewModel = ViewModel;

            // Keeps the latest sheet scale both here, for new PageView instances, and on the view
            // model as SheetScale.
            MessageBus.Current.Listen<ScribbleContainerScaleChangedEvent>().ObserveOn(RxApp.MainThreadScheduler).Subscribe(x =>
            {
                if (ViewModel != null)
                {
                    containerScale = x.Scale;
                    ViewModel.SheetScale = x.Scale;
                }
            }).DisposeWith(lifetimeDisposable);

            // A pen touching down finishes any page still being drawn, through OnPenDown on the UI
            // thread.
            MessageBus.Current.Listen<PenDownEvent>().ObserveOn(RxApp.MainThreadScheduler).Subscribe(OnPenDown).DisposeWith(lifetimeDisposable);
        }

        /// <summary>
        /// Finishes a page drawing the same way OnPointerUp does, then resets every drawing and
        /// resize flag to its idle value, including ChosenPage back to -5, the value used for no
        /// chosen page.
        /// </summary>
        private void OnPenDown(PenDownEvent x)
        {
            var vm = ViewModel; // Use a local variable to avoid race conditions
            var vmPages = vm?.Pages; // Use a local variable to avoid race conditions
            var vmChildPages = Pages; // Use a local variable to avoid race conditions

            if (vm == null || vmChildPages == null || vmPages == null)
            {
                return;
            }

            // Finishing applies only while a page is being drawn and no adorner or resize is in
            // progress.
            if (drawingPageId != -1 && !ViewModel.IsAnyAdornerTouched && !ViewModel.IsResizing)
            {
                if (vmChildPages.Count > 0)
                {
                    // The newest page is discarded when either side is under 40 or not yet set
                    // (NaN); it is removed with ignoreViewModelDeletion true because it was never
                    // added to ViewModel.Pages.
                    if (vmChildPages[vmChildPages.Count - 1].Width < 40 || double.IsNaN(vmChildPages[vmChildPages.Count - 1].Width) ||
                            vmChildPages[vmChildPages.Count - 1].Height < 40 || double.IsNaN(vmChildPages[vmChildPages.Count - 1].Height))
                    {
                        RemovePage(vmChildPages.Count - 1, true);
                        drawingPageId = -1;
                        tools.AddingPaginationPageEnabled = false;
                        return;
                    }
                    else
                    {
                        // The Contains check keeps a page from being added to ViewModel.Pages
                        // twice when both this and OnPointerUp finish the same drawing.
                        if (!vmPages.Contains(vmChildPages[vmChildPages.Count - 1].ViewModel))
                        {
                            vmPages.Add(vmChildPages[vmChildPages.Count - 1].ViewModel);
                        }
                    }
                    // The page records the ratio that was active in the tools while it was drawn.
                    vmChildPages[vmChildPages.Count - 1].ViewModel.SelectedRatio = tools.SelectedRatio;
                }
            }
            drawingPageId = -1;
            tools.AddingPaginationPageEnabled = false;
            vm.IsAnyAdornerTouched = false;
            vm.IsResizing = false;
            vm.ChosenPage = -5;
            vm.ResizePageId = -1;
        }

        /// <summary>
        /// The event argument is the PageId of the page to delete, which DeletePage also uses as an
        /// index.
        /// </summary>
        private void DeletingPageHandler(object sender, int e)
        {
            DeletePage(e);
        }

        /// <summary>
        /// Rebuilds the saved layout from the frames sorted by PageId; the old list is cleared
        /// first so deleted frames are not saved. A sheet whose frames are not on the canvas keeps
        /// its list.
        /// </summary>
        private void SavePagesToModel()
        {
            // Fields are copied to locals before the checks so the rest of the method works on one
            // consistent set of references.
            var vm = scribbleSheetViewModel;
            var sheetModel = vm?.SheetModel;
            var paginationPages = sheetModel?.PaginationPages;
            var children = Pages;

            if (vm == null || sheetModel == null || children == null || sheetModel != framesSheet)
            {
                return;
            }

            // A sheet model without a list gets a new one attached, so the loop below always has
            // somewhere to write.
            if (paginationPages == null)
            {
                paginationPages = new List<PaginationPageModel>();
                sheetModel.PaginationPages = paginationPages;
            }
            paginationPages.Clear();
            // Sorting first makes the saved list ordered by PageId, which is the order
            // LoadPaginationPagesCache recreates the pages in.
            children.Sort((page1, page2) => page1.ViewModel.PageId.CompareTo(page2.ViewModel.PageId));
            for (int i = 0; i < children.Count; i++)
            {
                var child = children[i];
                // Position comes from the Canvas attached Left and Top values, and size from the
                // view's Width and Height, not from its rendered size.
                var pageModel = new PaginationPageModel()
                {
                    Width = child.Width,
                    Height = child.Height,
                    TopLeftCorner = new Point(Canvas.GetLeft(child), Canvas.GetTop(child)),
                    AspectRatioDisplay = child.ViewModel.AspectRatioDisplay,
                    PageId = child.ViewModel.PageId,
                    PageRatio = child.ViewModel.SelectedRatio,
                    PageOrientation = child.ViewModel.PageOrientation
                };
                paginationPages.Add(pageModel);
            }
        }

        /// <summary>
        /// Zooms the sheet so the chosen page fills the view with a 1.1 margin factor, then
        /// refreshes the thumbnails once the zoom task has finished. Being async void, callers
        /// cannot await it.
        /// </summary>
        private async void ZoomPage(PageView selectedPage, ScribbleSheet sv)
        {
            if (sv == null || selectedPage == null)
                return;

            if (sv.ScalingContainer == null)
                return;

            // Page bounds are taken relative to the sheet's ScalingContainer, the same frame
            // ZoomCanvasToBounds and the thumbnails use.
            Rect relativeBounds = selectedPage.BoundsRelativeTo(sv.ScalingContainer);
            await scribbleSheet.ZoomCanvasToBounds(relativeBounds, 1.1);
            SetupScribbleSheetVisual(sv);
        }

        /// <summary>
        /// Points every page view model's thumbnail at the sheet's scaling container and recomputes
        /// each mapping, pairing ViewModel.Pages[i] with Pages[i] by index. With a null sheet it
        /// clears every ThumbVisual instead.
        /// </summary>
        private void SetupScribbleSheetVisual(ScribbleSheet sheetView)
        {
            var vm = ViewModel; // Use a local variable to avoid race conditions
            var vmPages = vm?.Pages; // Use a local variable to avoid race conditions
            var vmChildPages = Pages; // Use a local variable to avoid race conditions

            if (vm == null || vmPages == null || vmChildPages == null)
            {
                return;
            }

            int index = 0;
            foreach (var p in vmPages)
            {
                if (sheetView == null)
                {
                    p.ThumbVisual = null;
                }
                else
                {
                    p.ThumbVisual = sheetView.ScalingContainer;
                    // The canvas child count bounds the pairing, so view models beyond the number
                    // of page views get a ThumbVisual but no mapping.
                    if (PagingCanvas.Children.Count > index)
                    {
                        var pageView = vmChildPages[index];
                        SetupPageVisual(sheetView, pageView);
                    }
                }
                index++;
            }
        }

        /// <summary>
        /// Computes how a thumbnail shows one page: scale factors that stretch the page's bounds to
        /// the whole container, offsets that move the page's corner to the origin, and a thumbnail
        /// size whose longer side equals the base size. Example without a base size: bounds (100,
        /// 50, 200x100), container 1000x500 give origin (125, 75), scale 5 on both axes, width
        /// equal to the base and height half of it, and offsets -0.625 and -0.75.
        /// </summary>
        public void SetupPageVisual(ScribbleSheet sheetView, PageView page, double? baseThumbSize = null, PageViewModel targetViewModel = null)
        {
            if (page == null || sheetView == null || sheetView.ScalingContainer == null)
            {
                return;
            }

            var pageViewModel = page.DataContext as PageViewModel;
            if (pageViewModel == null)
            {
                return;
            }

            // A separate target view model, when given, receives the results while the page's own
            // view model still supplies BaseThumbSize.
            PageViewModel thumbViewModel = targetViewModel ?? pageViewModel;
            thumbViewModel.ThumbVisual = sheetView.ScalingContainer;

            Rect? bounds = null;
            // A page that is not inside the scaling container has no meaningful bounds relative to
            // it, so the method stops here with only ThumbVisual set.
            if (sheetView.ScalingContainer.FindIfChild(page) == null)
            {
                return;
            }

            bounds = page.BoundsRelativeTo(sheetView.ScalingContainer);

            var thumbBounds = bounds.Value;

            // Compensate for the fact that the bottom right control point
            // is added to the geometry, instead of being left outside of it.
            bool isSelectorPreview = baseThumbSize.HasValue;
            // A base thumb size marks a selector preview, whose bounds are shrunk on every side by
            // the control point size so the control point drawn inside the geometry is excluded.
            if (isSelectorPreview)
            {
                // Control point size matches the border stroke
                var controlPointSize = page.OutlineStroke + 1;
                // The inset is capped at 0.495 of the shorter side, so at least about 1% of it
                // remains. Example: OutlineStroke 3 gives an inset of 4; a 200x100 page caps it at
                // 49.5, so 4 stays and the bounds become 192x92, with each side floored at 1.
                if (controlPointSize > 0)
                {
                    // Don't exceed half the minimum dimension
                    var maxControlPointSize = Math.Min(thumbBounds.Width, thumbBounds.Height) * 0.495;
                    controlPointSize = Math.Min(controlPointSize, maxControlPointSize);
                    thumbBounds = new Rect(
                        thumbBounds.Left + controlPointSize,
                        thumbBounds.Top + controlPointSize,
                        Math.Max(1, thumbBounds.Width - (2.0 * controlPointSize)),
                        Math.Max(1, thumbBounds.Height - (2.0 * controlPointSize)));
                }
            }

            // Bounds of 1 or less on either side, and an empty container below, return before the
            // ratios and scales so nothing is divided by zero.
            if (thumbBounds.Width <= 1 || thumbBounds.Height <= 1)
            {
                return;
            }

            if (sheetView.ViewModel.ContainerPixelSize.Width <= 0 || sheetView.ViewModel.ContainerPixelSize.Height <= 0)
            {
                return;
            }

            var thumbRatio = thumbBounds.Width / thumbBounds.Height;
            var inverseThumbRatio = thumbBounds.Height / thumbBounds.Width;

            var thumbX = thumbBounds.Left;
            var thumbY = thumbBounds.Top;
            if (!isSelectorPreview)
            {
                thumbX += PAGEPREVIEWOFFSET;
                thumbY += PAGEPREVIEWOFFSET;
            }

            // Offsets are the thumbnail origin as fractions of the container's pixel size;
            // multiplied by the scale they become the negative shift that brings the page's corner
            // to the thumbnail's origin.
            var thumbOffsetX = thumbX / sheetView.ViewModel.ContainerPixelSize.Width;
            var thumbOffsetY = thumbY / sheetView.ViewModel.ContainerPixelSize.Height;

            // Preview-container scale.
            var sheetThumbScaleX = sheetView.ViewModel.ContainerPixelSize.Width / thumbBounds.Width;
            var sheetThumbScaleY = sheetView.ViewModel.ContainerPixelSize.Height / thumbBounds.Height;

            thumbViewModel.ThumbScaleX = sheetThumbScaleX;
            thumbViewModel.ThumbScaleY = sheetThumbScaleY;

            if (!baseThumbSize.HasValue)
            {
                baseThumbSize = pageViewModel.BaseThumbSize;
            }

            // The longer side takes the base size: a portrait page of 100x200 with base 80 gets
            // 40x80, a landscape page of 200x100 gets 80x40, and a square page takes the landscape
            // branch.
            if (thumbBounds.Width < thumbBounds.Height)
            {
                thumbViewModel.ThumbWidth = baseThumbSize.Value * thumbRatio;
                thumbViewModel.ThumbHeight = baseThumbSize.Value;
            }
            else
            {
                thumbViewModel.ThumbWidth = baseThumbSize.Value;
                thumbViewModel.ThumbHeight = baseThumbSize.Value * inverseThumbRatio;
            }

            double xOffset = 0.0;
            double yOffset = 0.0;

            thumbViewModel.ThumbXOffset = -(thumbOffsetX + xOffset) * sheetThumbScaleX;
            thumbViewModel.ThumbYOffset = -(thumbOffsetY + yOffset) * sheetThumbScaleY;

        }

        /// <summary>
        /// Rebuilds the page views from the sheet model's saved PaginationPages and records that
        /// sheet in framesSheet, so SavePagesToModel writes only back to it. Each saved page raises
        /// PageCounter by one, so pages drawn later get ids after the loaded ones.
        /// </summary>
        private void LoadPaginationPagesCache()
        {
            // The sheet view model is used without a null check; the loader is only armed when it
            // was non-null in OnLoaded.
            var sheetModel = scribbleSheetViewModel.SheetModel;
            framesSheet = sheetModel;

            if (sheetModel.PaginationPages == null)
            {
                sheetModel.PaginationPages = new List<PaginationPageModel>();
            }

            foreach (var page in sheetModel.PaginationPages)
            {
                ViewModel.PageCounter++;
                var vm = new PageViewModel() { PageId = page.PageId };
                vm.ShowDetails = false;
                vm.SelectedRatio = page.PageRatio;
                vm.PageOrientation = page.PageOrientation;

                // The label is the ratio text from the lookup plus a newline and the localized
                // orientation name; Full pages show the ratio text alone.
                string tempString = PaginationViewModel.PaginationRatioLookUp[vm.SelectedRatio].Item2;
                if (vm.SelectedRatio != PaginationRatio.Full)
                {
                    if (vm.PageOrientation == PageOrientation.Landscape)
                    {
                        vm.AspectRatioDisplay = tempString + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Landscape");
                    }
                    if (vm.PageOrientation == PageOrientation.Portrait)
                    {
                        vm.AspectRatioDisplay = tempString + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Portrait");
                    }
                }
                else
                {
                    vm.AspectRatioDisplay = tempString;
                }
                // Restored pages get the delete subscription and PageSelected here, but not
                // PageResize, which they receive when pagination mode is next switched on.
                var pageView = new PageView(vm, containerScale);

                SetupPagePreviewDeleteSubscription(vm);

                ViewModel.Pages.Add(vm);
                vm.PageSelected += PageVM_PageSelected;

                // The view is added to Pages before the canvas so the last element of Pages is the
                // page just created, and both collections grow in the same order.
                AddPageToCanvas(pageView);

                PagingCanvas.Children.Add(Pages[Pages.Count - 1]);

                // The saved top-left and size are applied through the Canvas attached properties
                // and Width and Height, mirroring how SavePagesToModel reads them back.
                Canvas.SetLeft(Pages[Pages.Count - 1], page.TopLeftCorner.X);
                Canvas.SetTop(Pages[Pages.Count - 1], page.TopLeftCorner.Y);
                Pages[Pages.Count - 1].PageSelectorButton.Visibility = Visibility.Hidden;
                Pages[Pages.Count - 1].Width = page.Width;
                Pages[Pages.Count - 1].Height = page.Height;
            }
        }

        private void AddPageToCanvas(PageView page)
        {
            Pages.Add(page);
        }

        /// <summary>
        /// Touch down, move and up are wrapped in ReactivPointerArgs and handled by the pointer
        /// methods below.
        /// </summary>
        protected override void OnTouchDown(TouchEventArgs e)
        {
            OnPointerDown(new ReactivPointerArgs(e));
        }

        /// <summary>
        /// In pagination mode with adding enabled, the first touch starts a new page at its
        /// position and captures the pointer so the drag keeps reaching this control. A touch on
        /// empty space without adding, adorner or resize leaves pagination mode.
        /// </summary>
        protected void OnPointerDown(ReactivPointerArgs e)
        {
            if (ViewModel == null)
            {
                return;
            }

            if (ViewModel.PaginateActive)
            {
                if (tools.AddingPaginationPageEnabled)
                {
                    // The event is marked handled before the id check, so a second finger during a
                    // drawing is consumed as well as ignored.
                    e.Handled = true;
                    if (drawingPageId < 0)
                    {
                        drawingPageId = e.Id;
                    }
                    else
                    {
                        return;
                    }

                    // The id is taken before the counter increments: with PageCounter at 3 the new
                    // page gets id 3 and the counter becomes 4.
                    var pageViewModel = new PageViewModel() { PageId = ViewModel.PageCounter++ };
                    var pageView = new PageView(pageViewModel, containerScale);

                    SetupPagePreviewDeleteSubscription(pageViewModel);

                    pageViewModel.PageSelected += PageVM_PageSelected;
                    // Unlike restored pages, a newly drawn page gets PageResize right away, since
                    // it is created while pagination mode is on.
                    pageViewModel.PageResize += PageVM_PageResize;

                    AddPageToCanvas(pageView);

                    PagingCanvas.Children.Add(Pages[Pages.Count - 1]);

                    // The page starts with no size at the touch point; OnPointerMove gives it its
                    // size.
                    startPoint = e.GetPosition(this);

                    Canvas.SetLeft(Pages[Pages.Count - 1], startPoint.X);
                    Canvas.SetTop(Pages[Pages.Count - 1], startPoint.Y);
                    Pages[Pages.Count - 1].PageSelectorButton.Visibility = Visibility.Hidden;

                    e.CapturePointer(this);
                }
                else
                {
                    if (!ViewModel.IsAnyAdornerTouched && !ViewModel.IsResizing)
                        tools.PaginationSelected = false;
                }

            }
        }

        /// <summary>
        /// Forwards a page preview's delete request to the view model with the id it carries. The
        /// subscription is stored per view model, and Dictionary.Add throws if the same view model
        /// is registered twice.
        /// </summary>
        private void SetupPagePreviewDeleteSubscription(PageViewModel pageVM)
        {
            // dispose when user deletes page or this is disposed
            IDisposable disposable = null;
            disposable = pageVM.PagePreviewDeletePageObservable.Subscribe(async deleteID => {
                ViewModel.RequestPageDelete(deleteID);
            });
            pageDisposables.Add(pageVM, disposable);
        }

        /// <summary>
        /// Removes the page whose PageId equals the given id and then closes the gap in the
        /// numbering. Sorting first makes the id usable as an index into Pages; for ids 0, 1, 2, 3,
        /// deleting 1 leaves 0, 2, 3, which become 0, 1, 2.
        /// </summary>
        public void DeletePage(int id)
        {
            Pages.Sort((page1, page2) => page1.ViewModel.PageId.CompareTo(page2.ViewModel.PageId));


            RemovePage(id);

            // update all the indices of the vm after the removed one
            for (int i = 0; i < ViewModel.Pages.Count; i++)
            {
                if (ViewModel.Pages[i].PageId > id)
                    ViewModel.Pages[i].PageId -= 1;
            }
        }

        /// <summary>
        /// Asks for confirmation with the standard message box and deletes only when the user picks
        /// Delete, returning whether the page was removed.
        /// </summary>
        public async Task<bool> DeletePageWithPrompt(int id)
        {
            if (await Locator.Current.GetService<Fennedor.Services.IStandardMessageBoxService>()
                        .ShowMessageBoxAsync(string.Empty, LocalizationProviderHelper.GetLocalizedValue<string>("Delete"), Fennedor.Services.StandardMessageBoxButton.Delete, true)
                    == Fennedor.Services.StandardMessageBoxResult.Delete)
            {
                DeletePage(id);
                return true;


            }

            return false;
        }

        protected override void OnTouchMove(TouchEventArgs e)
        {
            OnPointerMove(new ReactivPointerArgs(e));
        }

        /// <summary>
        /// Resizes the page being drawn as the drawing touch moves. A fixed ratio sets the
        /// orientation from the dominant drag axis and derives the other side from it, keeping the
        /// rectangle inside the top and left edges. Full ratio follows the drag freely. Other
        /// touches, or any move during an adorner drag or resize, change nothing.
        /// </summary>
        protected void OnPointerMove(ReactivPointerArgs e)
        {
            if (ViewModel == null)
            {
                return;
            }

            if (ViewModel.IsAnyAdornerTouched || ViewModel.IsResizing)
            {
                return;
            }

            if (ViewModel.PaginateActive)
            {
                e.Handled = true;
                // Moves are marked handled in pagination mode even when they come from another
                // finger and are ignored.
                if (drawingPageId != e.Id)
                {
                    return;
                }

                if (!tools.AddingPaginationPageEnabled)
                {
                    return;
                }

                if (Pages.Count == 0)
                {
                    return;
                }

                // Set the other instances of the page back to its previous sizes.
                // decolour the page
                if (ViewModel.ChosenPage != -5)
                {
                    var pageToColour = Pages.Find(z => z.ViewModel.PageId == ViewModel.ChosenPage);
                    if (pageToColour != null)
                    {
                        pageToColour.ViewModel.AdornerVis = false;
                        pageToColour.PageIGRow1.Height = new GridLength(0, GridUnitType.Star);
                        pageToColour.PageIGRow2.Height = new GridLength(2, GridUnitType.Star);
                        ViewModel.ChosenPage = -5;
                    }
                }

                var currentPixelSizeSheet = scribbleSheetViewModel.ContainerPixelSize;

                var newPoint = e.GetPosition(this);
                ViewModel.IsDrawingPage = true;

                // The rectangle spans from the smaller to the larger of start and current on each
                // axis, with its corner clamped at 0; this clamp does not shrink width or height.
                double x = Math.Min(newPoint.X, startPoint.X);
                double y = Math.Min(newPoint.Y, startPoint.Y);

                if (x < 0)
                    x = 0;
                if (y < 0)
                    y = 0;

                double width = Math.Max(newPoint.X, startPoint.X) - x;
                double height = Math.Max(newPoint.Y, startPoint.Y) - y;

                if (tools.SelectedRatio != PaginationRatio.Full)
                {
                    // Item1 of the lookup multiplies the width for a landscape page and the height
                    // for a portrait page to give the other side.
                    double widthByHeight = PaginationViewModel.PaginationRatioLookUp[tools.SelectedRatio].Item1;
                    string originalRatio = PaginationViewModel.PaginationRatioLookUp[tools.SelectedRatio].Item2;

                    var deltaX = Math.Abs(startPoint.X - newPoint.X);
                    var deltaY = Math.Abs(startPoint.Y - newPoint.Y);

                    // A mostly horizontal drag makes a landscape page. Example with Item1 0.5:
                    // dragging 200 right and 50 down gives width 200 and height 100, placed at the
                    // start point.
                    if (deltaX > deltaY)
                    {
                        Pages[Pages.Count - 1].ViewModel.PageOrientation = PageOrientation.Landscape;
                        height = width * widthByHeight;
                        Pages[Pages.Count - 1].ViewModel.AspectRatioDisplay = originalRatio + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Landscape");

                        bool heightChanged = false;
                        if (startPoint.Y < newPoint.Y)
                        {
                            Canvas.SetTop(Pages[Pages.Count - 1], y);
                        }
                        else
                        {
                            // Dragging upwards puts the top at start.Y - height; if that would
                            // pass 0, the height shrinks to start.Y and the width follows. Example
                            // with Item1 0.5: start (300, 60), drag to (100, 0) gives width 200,
                            // height 100, then 60 and 120, left 180, top 0.
                            if (startPoint.Y - height < 0)
                            {
                                height = startPoint.Y;
                                width = height / widthByHeight;
                                heightChanged = true;
                                if (startPoint.X > newPoint.X)
                                {
                                    Canvas.SetLeft(Pages[Pages.Count - 1], startPoint.X - width);
                                }
                            }
                            Canvas.SetTop(Pages[Pages.Count - 1], (startPoint.Y - height));
                        }


                        if (!heightChanged)
                        {
                            // Left is set from the clamped corner only when the height was not
                            // cut; after a cut, the left was already placed from the start point
                            // when dragging left.
                            Canvas.SetLeft(Pages[Pages.Count - 1], x);
                        }

                    }
                    else
                    {
                        // A mostly vertical drag, or equal deltas, makes a portrait page, with the
                        // same edge handling mirrored onto the left side.
                        Pages[Pages.Count - 1].ViewModel.PageOrientation = PageOrientation.Portrait;
                        width = height * widthByHeight;
                        Pages[Pages.Count - 1].ViewModel.AspectRatioDisplay = originalRatio + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Portrait");

                        bool widthChanged = false;
                        if (startPoint.X < newPoint.X)
                        {
                            Canvas.SetLeft(Pages[Pages.Count - 1], x);
                        }
                        else
                        {
                            if (startPoint.X - width < 0)
                            {
                                width = startPoint.X;
                                height = width / widthByHeight;
                                widthChanged = true;

                                if (startPoint.Y > newPoint.Y)
                                {
                                    Canvas.SetTop(Pages[Pages.Count - 1], startPoint.Y - height);
                                }
                            }

                            Canvas.SetLeft(Pages[Pages.Count - 1], (startPoint.X - width));

                        }

                        if (!widthChanged)
                        {
                            Canvas.SetTop(Pages[Pages.Count - 1], y);
                        }

                    }
                }
                else
                {
                    // Full ratio marks the page Full, uses the lookup text alone as its label and
                    // places it at the clamped corner with the free width and height.
                    Pages[Pages.Count - 1].ViewModel.PageOrientation = PageOrientation.Full;
                    Pages[Pages.Count - 1].ViewModel.AspectRatioDisplay = PaginationViewModel.PaginationRatioLookUp[tools.SelectedRatio].Item2;
                    Canvas.SetLeft(Pages[Pages.Count - 1], x);
                    Canvas.SetTop(Pages[Pages.Count - 1], y);
                }

                // Width and height are written last, after the position, on every path that gets
                // this far.
                Pages[Pages.Count - 1].Width = width;
                Pages[Pages.Count - 1].Height = height;
            }

        }

        /// <summary>
        /// Rectangle covering everything drawn on PagingCanvas, or Rect.Empty when there are no
        /// pages; refreshed only when UpdateBounds is called.
        /// </summary>
        public Rect CurrentBounds { get; private set; } = Rect.Empty;

        public void UpdateBounds()
        {
            if (Pages.Count == 0)
            {
                CurrentBounds = Rect.Empty;
                return;
            }

            CurrentBounds = VisualTreeHelper.GetDescendantBounds(PagingCanvas);
        }

        protected override void OnTouchUp(TouchEventArgs e)
        {
            OnPointerUp(new ReactivPointerArgs(e));
        }

        /// <summary>
        /// Ends any adorner drag and finishes a page drawing. The resize and adorner flags are not
        /// cleared here; ReadyToCancelIsResizing and ReadyToCancelIsAnyAdornerTouched are set and
        /// handled by the view model. Every adorner handler is then detached from PreviewTouchMove,
        /// which is harmless for handlers that were never attached.
        /// </summary>
        protected void OnPointerUp(ReactivPointerArgs e)
        {
            if (ViewModel == null)
            {
                return;
            }

            if (ViewModel.IsResizing)
            {
                ViewModel.ReadyToCancelIsResizing = true;
            }

            if (pageToResize != null && pageToResize.ViewModel != null)
            {

                pageToResize.ViewModel.IsBottomRightTouched = false;
                pageToResize.ViewModel.IsBottomLeftTouched = false;
                pageToResize.ViewModel.IsTopRightTouched = false;
                pageToResize.ViewModel.IsTopLeftTouched = false;
                pageToResize.ViewModel.IsCenterLeftTouched = false;
                pageToResize.ViewModel.IsCenterRightTouched = false;
                pageToResize.ViewModel.IsCenterTopTouched = false;
                pageToResize.ViewModel.IsCenterBottomTouched = false;

                ViewModel.ReadyToCancelIsAnyAdornerTouched = true;

            }

            PreviewTouchMove -= BottomRightAdorner_TouchMove;
            PreviewTouchMove -= BottomLeftAdorner_TouchMove;
            PreviewTouchMove -= TopRightAdorner_TouchMove;
            PreviewTouchMove -= TopLeftAdorner_TouchMove;
            PreviewTouchMove -= CenterLeftAdorner_TouchMove;
            PreviewTouchMove -= CenterRightAdorner_TouchMove;
            PreviewTouchMove -= CenterTopAdorner_TouchMove;
            PreviewTouchMove -= CenterBottomAdorner_TouchMove;

            // In pagination mode the newest page is checked on every touch up: under 40 or unset
            // on either side removes it, otherwise it is added to ViewModel.Pages if missing and
            // given the current ratio.
            if (ViewModel.PaginateActive)
            {

                if (Pages.Count > 0)
                {
                    if (Pages[Pages.Count - 1].Width < 40 || double.IsNaN(Pages[Pages.Count - 1].Width) ||
                        Pages[Pages.Count - 1].Height < 40 || double.IsNaN(Pages[Pages.Count - 1].Height))
                    {
                        RemovePage(Pages.Count - 1, true);
                        drawingPageId = -1;
                        tools.AddingPaginationPageEnabled = false;
                        return;
                    }
                    else
                    {
                        if (!ViewModel.Pages.Contains(Pages[Pages.Count - 1].ViewModel))
                        {
                            ViewModel.Pages.Add(Pages[Pages.Count - 1].ViewModel);
                        }
                    }
                    Pages[Pages.Count - 1].ViewModel.SelectedRatio = tools.SelectedRatio;
                }

                if (!tools.AddingPaginationPageEnabled)
                {
                    return;
                }

                // Only lifting the finger that started the drawing ends adding mode; other fingers
                // leave it on.
                if (drawingPageId == e.Id)
                {
                    drawingPageId = -1;
                    tools.AddingPaginationPageEnabled = false;
                }
            }
        }

        /// <summary>
        /// Builds one PagePDFClass per exported area in PageId order and hands them to
        /// PaginationService.CreatePDF with a white background and a file name made of a prefix and
        /// a timestamp. A checked whole-sheet entry comes first, then, when IsFullPagination is
        /// set, one full-sheet rectangle ahead of the first checked page, then each checked page.
        /// </summary>
        public async Task Paginate(object sender, RoutedEventArgs e)
        {
            var pagesInfo = new List<PagePDFClass>();
            var fullSheetAdded = false;

            Pages.Sort((page1, page2) => page1.ViewModel.PageId.CompareTo(page2.ViewModel.PageId));
            var pageBounds = scribbleSheet.GetTotalBounds(0, 0);
            var fullPage = ViewModel.FullPaginationList?.First();
            // The whole-sheet rectangle starts at the origin and reaches the far edge of the raw
            // content bounds; raw bounds at (100, 50) of size 800x600 give 0, 0, 900x650.
            if (fullPage.IsChecked)
            {
                var rawBounds = scribbleSheet.GetRawBounds();
                Rect fullDefaultSizeSheetRect =
                    new Rect(0, 0, rawBounds.Width + rawBounds.X, rawBounds.Height + rawBounds.Y);
                pagesInfo.Add(new PagePDFClass(fullDefaultSizeSheetRect, true));
            }

            foreach (var child in Pages)
            {
                // if this page is checked for export
                if ((child.DataContext as PageViewModel).IsChecked)
                {
                    var parent = VisualTreeHelper.GetParent(child) as UIElement;
                    // Each page's top-left comes from translating its origin into its visual
                    // parent, the paging canvas.
                    var topLeft = child.TranslatePoint(new Point(0, 0), parent);

                    if (ViewModel.IsFullPagination && !fullSheetAdded)
                    {
                        fullSheetAdded = true;
                        Rect fullSheetRect = new Rect(0, 0, pageBounds.Width, pageBounds.Height);
                        pagesInfo.Add(new PagePDFClass(fullSheetRect, true));
                    }

                    // The rectangle is inset by 2 on every side; a page at (100, 50) of size
                    // 204x104 exports (102, 52, 200x100). Only the width is compared with 4; a
                    // narrower page exports a 1x1 area at the inset corner.
                    if (child.Width > 4)
                    {
                        // Accounting for the white stroke inset into the Path.Data, but Clipped by the PageView
                        Rect pageRect = new Rect(topLeft.X + 2, topLeft.Y + 2, child.Width - 4, child.Height - 4);
                        var pageInfo = new PagePDFClass(child.ViewModel.SelectedRatio, child.ViewModel.PageOrientation,
                            pageRect, false);
                        pagesInfo.Add(pageInfo);
                    }
                    else
                    {
                        Rect pageRect = new Rect(topLeft.X + 2, topLeft.Y + 2, 1, 1);
                        var pageInfo = new PagePDFClass(child.ViewModel.SelectedRatio, child.ViewModel.PageOrientation,
                            pageRect, false);
                        pagesInfo.Add(pageInfo);
                    }
                }
            }

            string pdfOutputFile = "SCRIBBLE_output_" + Fennedor.Helpers.IO.Util.GetReactivDateTime();

            await pdfService.CreatePDF(pagesInfo, pdfOutputFile, Brushes.White.Color);
        }

        /// <summary>
        /// Finds the page view whose DataContext is the selected view model and calls
        /// GetRelativeRect for it.
        /// </summary>
        private void PageVM_PageSelected(object sender, EventArgs e)
        {
            PageViewModel vm = (PageViewModel)sender;

            foreach (var child in PagingCanvas.Children)
            {
                if ((child as PageView).DataContext == vm)
                {
                    var selectedPage = child as PageView;
                    GetRelativeRect(selectedPage);
                    break;
                }
            }

        }

        /// <summary>
        /// Records which page is being resized and attaches the touch-move handler for each adorner
        /// flag set on its view model; if several flags are set, several handlers run on each move.
        /// OnPointerUp detaches them all.
        /// </summary>
        private void PageVM_PageResize(object sender, EventArgs e)
        {
            PageViewModel vm = (PageViewModel)sender;
            foreach (var child in PagingCanvas.Children)
            {
                if ((child as PageView).DataContext == vm)
                {
                    pageToResize = child as PageView;
                    break;
                }
            }

            if (vm.IsBottomRightTouched)
            {
                PreviewTouchMove += BottomRightAdorner_TouchMove;
            }
            if (vm.IsBottomLeftTouched)
            {
                PreviewTouchMove += BottomLeftAdorner_TouchMove;
            }

            if (vm.IsTopRightTouched)
            {
                PreviewTouchMove += TopRightAdorner_TouchMove;
            }
            if (vm.IsTopLeftTouched)
            {
                PreviewTouchMove += TopLeftAdorner_TouchMove;
            }

            if (vm.IsCenterLeftTouched)
            {
                PreviewTouchMove += CenterLeftAdorner_TouchMove;
            }

            if (vm.IsCenterRightTouched)
            {
                PreviewTouchMove += CenterRightAdorner_TouchMove;
            }
            if (vm.IsCenterTopTouched)
            {
                PreviewTouchMove += CenterTopAdorner_TouchMove;
            }
            if (vm.IsCenterBottomTouched)
            {
                PreviewTouchMove += CenterBottomAdorner_TouchMove;
            }

        }

        /// <summary>
        /// Top-left adorner: the bottom-right corner stays fixed while the top-left follows the
        /// touch whose id matches ResizePageId. Example with Item1 0.5 and anchor (500, 400): a
        /// touch at (300, 250) gives 200x150, landscape because 200 &gt; 150, then height 100, left
        /// 300 and top 300.
        /// </summary>
        private void TopLeftAdorner_TouchMove(object sender, TouchEventArgs e)
        {
            if (ViewModel.ResizePageId != e.TouchDevice.Id)
            { 
                return;
            }

            var edgeLeft = Canvas.GetLeft(pageToResize) + pageToResize.Width;
            var edgeTop = Canvas.GetTop(pageToResize) + pageToResize.Height;

            edgePoint = new Point(edgeLeft, edgeTop);

            if (ViewModel.IsAnyAdornerTouched == false)
            {
                return;
            }

            if (Pages.Count == 0)
            {
                return;
            }

            var currentPixelSizeSheet = scribbleSheetViewModel.ContainerPixelSize;

            var mousePosition = e.TouchDevice.GetTouchPoint(this).Position;
            var sheet = this.FindParent<UserControl>() as ScribbleSheet;
            var sheetPoint = this.TranslatePoint(mousePosition, sheet.ScrollViewer);

            // A touch left of or above the sheet's scroll viewer is snapped to the page's current
            // left or top, so the page does not follow the finger off the sheet.
            if (sheetPoint.X < 0)
                mousePosition.X = Canvas.GetLeft(pageToResize);
            if (sheetPoint.Y < 0)
                mousePosition.Y = Canvas.GetTop(pageToResize);

            double x = Math.Min(mousePosition.X, edgePoint.X);
            double y = Math.Min(mousePosition.Y, edgePoint.Y);

            // A touch at or beyond the anchor on either axis ends the update, so the fixed corner
            // cannot be crossed.
            if (x == edgePoint.X || y == edgePoint.Y)
                return;

            if (x < 0)
                x = 0;
            if (y < 0)
                y = 0;

            double width = Math.Max(mousePosition.X, edgePoint.X) - x;
            double height = Math.Max(mousePosition.Y, edgePoint.Y) - y;

            if (pageToResize.ViewModel.SelectedRatio != PaginationRatio.Full)
            {
                double widthByHeight = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item1;
                string originalRatio = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item2;

                var deltaX = Math.Abs(edgePoint.X - mousePosition.X);
                var deltaY = Math.Abs(edgePoint.Y - mousePosition.Y);

                if (deltaX > deltaY)
                {
                    pageToResize.ViewModel.PageOrientation = PageOrientation.Landscape;
                    height = width * widthByHeight;

                    // A landscape result at or below the minimum, or one whose top would pass 0,
                    // is dropped and the page keeps its previous size.
                    if (height <= minimumPageSize)
                        return;

                    if (edgePoint.Y - height < 0)
                        return;

                    Canvas.SetLeft(pageToResize, x);
                    Canvas.SetTop(pageToResize, (edgePoint.Y - height));

                    pageToResize.ViewModel.AspectRatioDisplay = originalRatio + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Landscape");
                }
                else
                {
                    pageToResize.ViewModel.PageOrientation = PageOrientation.Portrait;
                    width = height * widthByHeight;

                    // Portrait derives the width from the height, puts the top at the touch and
                    // the left so the right edge stays on the anchor.
                    if (width <= minimumPageSize)
                        return;

                    Canvas.SetTop(pageToResize, y);
                    Canvas.SetLeft(pageToResize, (edgePoint.X - width));

                    pageToResize.ViewModel.AspectRatioDisplay = originalRatio + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Portrait");
                }
            }
            else
            {
                pageToResize.ViewModel.PageOrientation = PageOrientation.Full;

                // Full ratio floors each side at the minimum instead of rejecting the move, and
                // places the page from the anchor whenever a side was floored.
                if (width <= minimumPageSize)
                {
                    width = minimumPageSize;
                    Canvas.SetLeft(pageToResize, edgePoint.X - width);
                }
                else
                {
                    Canvas.SetLeft(pageToResize, x);
                }

                if (height <= minimumPageSize)
                {
                    height = minimumPageSize;
                    Canvas.SetTop(pageToResize, (edgePoint.Y - height));
                }
                else
                {
                    Canvas.SetTop(pageToResize, y);
                }

                pageToResize.ViewModel.AspectRatioDisplay = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item2;
            }
            pageToResize.Width = width;
            pageToResize.Height = height;
        }

        /// <summary>
        /// Top-right adorner: the bottom-left corner is the anchor. A touch beyond the sheet's
        /// right edge snaps to the page's current right side, one above the sheet snaps to its top,
        /// and a touch left of or below the anchor ends the update.
        /// </summary>
        private void TopRightAdorner_TouchMove(object sender, TouchEventArgs e)
        {
            if (ViewModel.ResizePageId != e.TouchDevice.Id)
                return;

            var edgeLeft = Canvas.GetLeft(pageToResize);
            var edgeTop = Canvas.GetTop(pageToResize) + pageToResize.Height;

            edgePoint = new Point(edgeLeft, edgeTop);

            if (ViewModel.IsAnyAdornerTouched == false)
            {
                return;
            }

            if (Pages.Count == 0)
            {
                return;
            }

            var currentPixelSizeSheet = scribbleSheetViewModel.ContainerPixelSize;

            var mousePosition = e.TouchDevice.GetTouchPoint(this).Position;

            var sheet = (this.FindParent<UserControl>() as ScribbleSheet);
            var sheetPoint = this.TranslatePoint(mousePosition, sheet.ScrollViewer);
            if (sheetPoint.X > sheet.ActualWidth)
            {
                mousePosition.X = Canvas.GetLeft(pageToResize) + pageToResize.Width;
            }
            if (sheetPoint.Y < 0)
            {
                mousePosition.Y = Canvas.GetTop(pageToResize);
            }

            double x = Math.Min(mousePosition.X, edgePoint.X);
            double y = Math.Min(mousePosition.Y, edgePoint.Y);

            if (x == mousePosition.X || y == edgePoint.Y)
                return;

            if (x < 0)
                x = 0;
            if (y < 0)
                y = 0;

            double width = Math.Max(mousePosition.X, edgePoint.X) - x;
            double height = Math.Max(mousePosition.Y, edgePoint.Y) - y;

            if (pageToResize.ViewModel.SelectedRatio != PaginationRatio.Full)
            {
                double widthByHeight = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item1;
                string originalRatio = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item2;

                var deltaX = Math.Abs(edgePoint.X - mousePosition.X);
                var deltaY = Math.Abs(edgePoint.Y - mousePosition.Y);

                if (deltaX > deltaY)
                {
                    pageToResize.ViewModel.PageOrientation = PageOrientation.Landscape;
                    height = width * widthByHeight;

                    // Landscape keeps the left edge and moves only the top, rejecting heights at
                    // or below the minimum or tops that would pass 0.
                    if (height <= minimumPageSize)
                        return;

                    if (edgePoint.Y - height < 0)
                        return;

                    Canvas.SetTop(pageToResize, (edgePoint.Y - height));
                    pageToResize.ViewModel.AspectRatioDisplay = originalRatio + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Landscape");

                }
                else
                {
                    pageToResize.ViewModel.PageOrientation = PageOrientation.Portrait;
                    width = height * widthByHeight;

                    // Portrait keeps the left edge, puts the top at the touch and rejects widths
                    // at or below the minimum.
                    if (width <= minimumPageSize)
                        return;

                    Canvas.SetTop(pageToResize, y);
                    pageToResize.ViewModel.AspectRatioDisplay = originalRatio + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Portrait");

                }
            }
            else
            {
                // Full ratio pins the left to the anchor, floors both sides at the minimum and
                // keeps the bottom on the anchor when the height is floored.
                pageToResize.ViewModel.PageOrientation = PageOrientation.Full;
                Canvas.SetLeft(pageToResize, x);

                if (width <= minimumPageSize)
                {
                    width = minimumPageSize;
                }

                if (height <= minimumPageSize)
                {
                    height = minimumPageSize;
                    Canvas.SetTop(pageToResize, edgePoint.Y - height);
                }
                else
                {
                    Canvas.SetTop(pageToResize, y);
                }
                pageToResize.ViewModel.AspectRatioDisplay = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item2;

            }
            pageToResize.Width = width;
            pageToResize.Height = height;

        }

        /// <summary>
        /// Bottom-left adorner: the top-right corner is the anchor. A touch left of the sheet snaps
        /// to the page's left, one below the sheet snaps to its bottom, and a touch right of or
        /// above the anchor ends the update.
        /// </summary>
        private void BottomLeftAdorner_TouchMove(object sender, TouchEventArgs e)
        {
            if (ViewModel.ResizePageId != e.TouchDevice.Id)
                return;

            var edgeLeft = Canvas.GetLeft(pageToResize) + pageToResize.Width;
            var edgeTop = Canvas.GetTop(pageToResize);

            edgePoint = new Point(edgeLeft, edgeTop);

            if (ViewModel.IsAnyAdornerTouched == false)
            {
                return;
            }

            if (Pages.Count == 0)
            {
                return;
            }

            var currentPixelSizeSheet = scribbleSheetViewModel.ContainerPixelSize;

            var mousePosition = e.TouchDevice.GetTouchPoint(this).Position;

            var sheet = (this.FindParent<UserControl>() as ScribbleSheet);
            var sheetPoint = this.TranslatePoint(mousePosition, sheet.ScrollViewer);
            if (sheetPoint.X < 0)
            {
                mousePosition.X = Canvas.GetLeft(pageToResize);
            }
            if (sheetPoint.Y > sheet.ActualHeight)
            {
                mousePosition.Y = Canvas.GetTop(pageToResize) + pageToResize.Height;
            }

            double x = Math.Min(mousePosition.X, edgePoint.X);
            double y = Math.Min(mousePosition.Y, edgePoint.Y);

            if (x == edgePoint.X || y == mousePosition.Y)
                return;

            if (x < 0)
                x = 0;
            if (y < 0)
                y = 0;

            double width = Math.Max(mousePosition.X, edgePoint.X) - x;
            double height = Math.Max(mousePosition.Y, edgePoint.Y) - y;

            if (pageToResize.ViewModel.SelectedRatio != PaginationRatio.Full)
            {
                double widthByHeight = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item1;
                string originalRatio = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item2;

                var deltaX = Math.Abs(edgePoint.X - mousePosition.X);
                var deltaY = Math.Abs(edgePoint.Y - mousePosition.Y);

                if (deltaX > deltaY)
                {
                    pageToResize.ViewModel.PageOrientation = PageOrientation.Landscape;
                    // Landscape derives the height from the width and then the width from that
                    // height again, so the pair stays in the ratio; it is rejected at or below the
                    // minimum height.
                    height = width * widthByHeight;
                    width = height / widthByHeight;

                    if (height <= minimumPageSize)
                        return;

                    Canvas.SetRight(pageToResize, edgePoint.X);
                    Canvas.SetLeft(pageToResize, x);

                    pageToResize.ViewModel.AspectRatioDisplay = originalRatio + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Landscape");
                }
                else
                {
                    pageToResize.ViewModel.PageOrientation = PageOrientation.Portrait;
                    // Portrait derives the width from the height and moves the left edge so the
                    // right side stays on the anchor; the top is not changed.
                    width = height * widthByHeight;

                    if (width <= minimumPageSize)
                        return;

                    Canvas.SetLeft(pageToResize, (edgePoint.X - width));

                    pageToResize.ViewModel.AspectRatioDisplay = originalRatio + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Portrait");
                }

            }
            else
            {
                // Full ratio floors both sides at the minimum and moves the left edge when the
                // width is floored; the top stays on the anchor.
                pageToResize.ViewModel.PageOrientation = PageOrientation.Full;

                if (width <= minimumPageSize)
                {
                    width = minimumPageSize;
                    Canvas.SetLeft(pageToResize, edgePoint.X - width);
                }
                else
                {
                    Canvas.SetLeft(pageToResize, x);
                }

                if (height <= minimumPageSize)
                {
                    height = minimumPageSize;
                }

                pageToResize.ViewModel.AspectRatioDisplay = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item2;

            }
            pageToResize.Width = width;
            pageToResize.Height = height;
        }

        /// <summary>
        /// Bottom-right adorner: the top-left corner is the anchor. Touches beyond the sheet's
        /// right or bottom snap to the page's current far edges, and a touch left of or above the
        /// anchor ends the update.
        /// </summary>
        private void BottomRightAdorner_TouchMove(object sender, TouchEventArgs e)
        {
            if (ViewModel.ResizePageId != e.TouchDevice.Id)
                return;

            var edgeLeft = Canvas.GetLeft(pageToResize);
            var edgeTop = Canvas.GetTop(pageToResize);

            edgePoint = new Point(edgeLeft, edgeTop);

            if (ViewModel.IsAnyAdornerTouched == false)
            {
                return;
            }

            if (Pages.Count == 0)
            {
                return;
            }

            var currentPixelSizeSheet = scribbleSheetViewModel.ContainerPixelSize;

            var mousePosition = e.TouchDevice.GetTouchPoint(this).Position;
            var sheet = (this.FindParent<UserControl>() as ScribbleSheet);
            var sheetPoint = this.TranslatePoint(mousePosition, sheet.ScrollViewer);
            if (sheetPoint.X > sheet.ActualWidth)
            {
                mousePosition.X = edgeLeft + pageToResize.Width;
            }
            if (sheetPoint.Y > sheet.ActualHeight)
            {
                mousePosition.Y = edgeTop + pageToResize.Height;
            }
            double x = Math.Min(mousePosition.X, edgePoint.X);
            double y = Math.Min(mousePosition.Y, edgePoint.Y);

            if (x == mousePosition.X || y == mousePosition.Y)
                return;

            if (x < 0)
                x = 0;
            if (y < 0)
                y = 0;

            double width = Math.Max(mousePosition.X, edgePoint.X) - x;
            double height = Math.Max(mousePosition.Y, edgePoint.Y) - y;

            if (pageToResize.ViewModel.SelectedRatio != PaginationRatio.Full)
            {
                double widthByHeight = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item1;
                string originalRatio = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item2;

                var deltaX = Math.Abs(edgePoint.X - mousePosition.X);
                var deltaY = Math.Abs(edgePoint.Y - mousePosition.Y);

                if (deltaX > deltaY)
                {
                    pageToResize.ViewModel.PageOrientation = PageOrientation.Landscape;
                    // Both ratio branches derive one side from the other and then back again,
                    // keeping the pair in ratio; results at or below the minimum on the derived
                    // side are dropped.
                    height = width * widthByHeight;
                    width = height / widthByHeight;

                    if (height <= minimumPageSize)
                        return;

                    pageToResize.ViewModel.AspectRatioDisplay = originalRatio + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Landscape");

                }
                else
                {
                    pageToResize.ViewModel.PageOrientation = PageOrientation.Portrait;
                    width = height * widthByHeight;
                    height = width / widthByHeight;

                    if (width <= minimumPageSize)
                        return;

                    pageToResize.ViewModel.AspectRatioDisplay = originalRatio + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Portrait");

                }

            }
            else
            {
                // Full ratio only floors each side at the minimum; no edge has to move because the
                // top-left corner is the anchor.
                pageToResize.ViewModel.PageOrientation = PageOrientation.Full;

                if (width <= minimumPageSize)
                {
                    width = minimumPageSize;
                }

                if (height <= minimumPageSize)
                {
                    height = minimumPageSize;
                }

                pageToResize.ViewModel.AspectRatioDisplay = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item2;

            }
            // Canvas Left and Top are not changed here, so the top-left stays on the anchor; Right
            // and Bottom are set to the anchor's coordinates.
            Canvas.SetRight(pageToResize, x);
            Canvas.SetBottom(pageToResize, y);

            pageToResize.Width = width;
            pageToResize.Height = height;

        }

        /// <summary>
        /// Left-edge adorner: the middle of the right edge is the anchor, and only the horizontal
        /// drag sets the width. A fixed ratio keeps the page's current orientation and recentres it
        /// vertically on the anchor; a touch at or right of the anchor ends the update.
        /// </summary>
        private void CenterLeftAdorner_TouchMove(object sender, TouchEventArgs e)
        {
            if (ViewModel.ResizePageId != e.TouchDevice.Id)
                return;

            var edgeLeft = Canvas.GetLeft(pageToResize) + pageToResize.Width;
            var edgeTop = Canvas.GetTop(pageToResize) + (pageToResize.Height * .5);

            edgePoint = new Point(edgeLeft, edgeTop);

            if (ViewModel.IsAnyAdornerTouched == false)
            {
                return;
            }

            if (Pages.Count == 0)
            {
                return;
            }

            var currentPixelSizeSheet = scribbleSheetViewModel.ContainerPixelSize;

            var mousePosition = e.TouchDevice.GetTouchPoint(this).Position;
            var sheet = (this.FindParent<UserControl>() as ScribbleSheet);
            var sheetPoint = this.TranslatePoint(mousePosition, sheet.ScrollViewer);
            if (sheetPoint.X < 0)
            {
                mousePosition.X = Canvas.GetLeft(pageToResize);
            }
            if (sheetPoint.Y < 0)
            {
                mousePosition.Y = Canvas.GetTop(pageToResize);
            }
            double x = Math.Min(mousePosition.X, edgePoint.X);
            double y = Math.Min(mousePosition.Y, edgePoint.Y);

            if (x == edgePoint.X)
                return;

            if (x < 0)
                x = 0;
            if (y < 0)
                y = 0;

            double width = Math.Max(mousePosition.X, edgePoint.X) - x;
            double height = Math.Max(mousePosition.Y, edgePoint.Y) - y;

            if (pageToResize.ViewModel.SelectedRatio != PaginationRatio.Full)
            {
                double widthByHeight = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item1;
                string originalRatio = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item2;

                // Landscape gives height = width × Item1 and portrait height = width ÷ Item1; with
                // Item1 0.5 a width of 100 gives 50 or 200.
                if (pageToResize.ViewModel.PageOrientation == PageOrientation.Landscape)
                {
                    pageToResize.ViewModel.PageOrientation = PageOrientation.Landscape;
                    height = width * widthByHeight;
                    pageToResize.ViewModel.AspectRatioDisplay = originalRatio + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Landscape");

                }
                else
                {
                    pageToResize.ViewModel.PageOrientation = PageOrientation.Portrait;
                    height = width / widthByHeight;
                    pageToResize.ViewModel.AspectRatioDisplay = originalRatio + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Portrait");

                }

                // The new top is the anchor's y minus half the height; a height at or below the
                // minimum, or a top above 0, drops the move.
                if (height <= minimumPageSize)
                    return;

                var y1 = edgePoint.Y - (height * .5);
                if (y1 < 0)
                    return;

                Canvas.SetLeft(pageToResize, x);
                Canvas.SetTop(pageToResize, y1);

                pageToResize.Height = height;
            }
            else
            {
                // Full ratio changes only the width, floored at the minimum, and keeps the right
                // edge on the anchor; the height is left as it was.
                pageToResize.ViewModel.PageOrientation = PageOrientation.Full;

                if (width <= minimumPageSize)
                {
                    width = minimumPageSize;
                    Canvas.SetLeft(pageToResize, edgePoint.X - width);
                }
                else
                {
                    Canvas.SetLeft(pageToResize, x);
                }

                pageToResize.ViewModel.AspectRatioDisplay = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item2;

            }

            pageToResize.Width = width;
        }

        /// <summary>
        /// Right-edge adorner: the middle of the left edge is the anchor and the left edge never
        /// moves. A touch at or left of the anchor ends the update; a fixed ratio recentres the
        /// page vertically as the left-edge adorner does.
        /// </summary>
        private void CenterRightAdorner_TouchMove(object sender, TouchEventArgs e)
        {
            if (ViewModel.ResizePageId != e.TouchDevice.Id)
                return;

            var edgeLeft = Canvas.GetLeft(pageToResize);
            var edgeTop = Canvas.GetTop(pageToResize) + (pageToResize.Height * .5);

            edgePoint = new Point(edgeLeft, edgeTop);

            if (ViewModel.IsAnyAdornerTouched == false)
            {
                return;
            }

            if (Pages.Count == 0)
            {
                return;
            }

            var currentPixelSizeSheet = scribbleSheetViewModel.ContainerPixelSize;

            var mousePosition = e.TouchDevice.GetTouchPoint(this).Position;
            var sheet = (this.FindParent<UserControl>() as ScribbleSheet);
            var sheetPoint = this.TranslatePoint(mousePosition, sheet.ScrollViewer);
            if (sheetPoint.X > sheet.ActualWidth)
            {
                mousePosition.X = Canvas.GetLeft(pageToResize) + pageToResize.Width;
            }
            if (sheetPoint.Y < 0)
            {
                mousePosition.Y = Canvas.GetTop(pageToResize);
            }
            double x = Math.Min(mousePosition.X, edgePoint.X);
            double y = Math.Min(mousePosition.Y, edgePoint.Y);

            if (x == mousePosition.X)
                return;

            if (x < 0)
                x = 0;
            if (y < 0)
                y = 0;

            double width = Math.Max(mousePosition.X, edgePoint.X) - x;
            double height = Math.Max(mousePosition.Y, edgePoint.Y) - y;

            if (pageToResize.ViewModel.SelectedRatio != PaginationRatio.Full)
            {
                double widthByHeight = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item1;
                string originalRatio = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item2;

                if (pageToResize.ViewModel.PageOrientation == PageOrientation.Landscape)
                {
                    pageToResize.ViewModel.PageOrientation = PageOrientation.Landscape;
                    height = width * widthByHeight;
                    pageToResize.ViewModel.AspectRatioDisplay = originalRatio + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Landscape");

                }
                else
                {
                    pageToResize.ViewModel.PageOrientation = PageOrientation.Portrait;
                    height = width / widthByHeight;
                    pageToResize.ViewModel.AspectRatioDisplay = originalRatio + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Portrait");

                }

                if (height <= minimumPageSize)
                    return;

                var y1 = edgePoint.Y - (height * .5);
                if (y1 < 0)
                    return;

                Canvas.SetTop(pageToResize, y1);
                pageToResize.Height = height;
            }
            else
            {
                pageToResize.ViewModel.PageOrientation = PageOrientation.Full;
                // Full ratio puts the left back on the anchor and only changes the width, floored
                // at the minimum.
                Canvas.SetLeft(pageToResize, x);

                if (width <= minimumPageSize)
                {
                    width = minimumPageSize;
                }

                pageToResize.ViewModel.AspectRatioDisplay = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item2;
            }

            pageToResize.Width = width;
        }

        /// <summary>
        /// Top-edge adorner: the middle of the bottom edge is the anchor, and only the vertical
        /// drag sets the height. A fixed ratio keeps the orientation, derives the width and
        /// recentres the page horizontally; example with Item1 0.5 and anchor (300, 400): a touch
        /// at y 200 gives height 200, a landscape width of 400 and a left of 100.
        /// </summary>
        private void CenterTopAdorner_TouchMove(object sender, TouchEventArgs e)
        {
            if (ViewModel.ResizePageId != e.TouchDevice.Id)
                return;

            var edgeLeft = Canvas.GetLeft(pageToResize) + (pageToResize.Width * .5);
            var edgeTop = Canvas.GetTop(pageToResize) + pageToResize.Height;

            edgePoint = new Point(edgeLeft, edgeTop);

            if (ViewModel.IsAnyAdornerTouched == false)
            {
                return;
            }

            if (Pages.Count == 0)
            {
                return;
            }

            var currentPixelSizeSheet = scribbleSheetViewModel.ContainerPixelSize;

            var mousePosition = e.TouchDevice.GetTouchPoint(this).Position;
            var sheet = (this.FindParent<UserControl>() as ScribbleSheet);
            var sheetPoint = this.TranslatePoint(mousePosition, sheet.ScrollViewer);
            if (sheetPoint.X > sheet.ActualWidth)
            {
                mousePosition.X = Canvas.GetLeft(pageToResize) + pageToResize.Width;
            }
            if (sheetPoint.Y < 0)
            {
                mousePosition.Y = Canvas.GetTop(pageToResize);
            }
            double x = Math.Min(mousePosition.X, edgePoint.X);
            double y = Math.Min(mousePosition.Y, edgePoint.Y);

            if (x < 0)
                x = 0;
            if (y < 0)
                y = 0;

            double width = Math.Max(mousePosition.X, edgePoint.X) - x;
            double height = Math.Max(mousePosition.Y, edgePoint.Y) - y;

            if (pageToResize.ViewModel.SelectedRatio != PaginationRatio.Full)
            {
                double widthByHeight = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item1;
                string originalRatio = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item2;

                if (pageToResize.ViewModel.PageOrientation == PageOrientation.Landscape)
                {
                    pageToResize.ViewModel.PageOrientation = PageOrientation.Landscape;
                    width = height / widthByHeight;
                    pageToResize.ViewModel.AspectRatioDisplay = originalRatio + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Landscape");

                }
                else
                {
                    pageToResize.ViewModel.PageOrientation = PageOrientation.Portrait;
                    width = height * widthByHeight;
                    pageToResize.ViewModel.AspectRatioDisplay = originalRatio + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Portrait");

                }

                // The move is dropped when the derived width is at or below the minimum, when the
                // centred left would pass 0, or when the touch is at or below the anchor.
                if (width <= minimumPageSize)
                    return;

                var x1 = edgePoint.X - (width * .5);
                if (x1 < 0)
                    return;

                if (y >= edgePoint.Y)
                    return;

                Canvas.SetLeft(pageToResize, x1);
                Canvas.SetTop(pageToResize, y);

                pageToResize.Width = width;
            }
            else
            {
                // Full ratio changes only the height; a height at or below the minimum, or a touch
                // at or below the anchor, gives the minimum height with the bottom kept on the
                // anchor.
                pageToResize.ViewModel.PageOrientation = PageOrientation.Full;

                if (height <= minimumPageSize || y >= edgePoint.Y)
                {
                    height = minimumPageSize;
                    Canvas.SetTop(pageToResize, edgePoint.Y - height);
                }
                else
                {
                    Canvas.SetTop(pageToResize, y);
                }

                pageToResize.ViewModel.AspectRatioDisplay = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item2;

            }

            pageToResize.Height = height;
        }

        /// <summary>
        /// Bottom-edge adorner: the middle of the top edge is the anchor and the top never moves. A
        /// fixed ratio keeps the orientation, derives the width from the dragged height and
        /// recentres the page horizontally, dropping moves at or below the minimum width or with a
        /// left above 0.
        /// </summary>
        private void CenterBottomAdorner_TouchMove(object sender, TouchEventArgs e)
        {
            if (ViewModel.ResizePageId != e.TouchDevice.Id)
                return;

            var edgeLeft = Canvas.GetLeft(pageToResize) + (pageToResize.Width * .5);
            var edgeTop = Canvas.GetTop(pageToResize);

            edgePoint = new Point(edgeLeft, edgeTop);

            if (ViewModel.IsAnyAdornerTouched == false)
            {
                return;
            }

            if (Pages.Count == 0)
            {
                return;
            }

            var currentPixelSizeSheet = scribbleSheetViewModel.ContainerPixelSize;

            var mousePosition = e.TouchDevice.GetTouchPoint(this).Position;
            var sheet = (this.FindParent<UserControl>() as ScribbleSheet);
            var sheetPoint = this.TranslatePoint(mousePosition, sheet.ScrollViewer);
            if (sheetPoint.X > sheet.ActualWidth)
            {
                mousePosition.X = Canvas.GetLeft(pageToResize) + pageToResize.Width;
            }
            if (sheetPoint.Y < 0)
            {
                mousePosition.Y = Canvas.GetTop(pageToResize);
            }
            double x = Math.Min(mousePosition.X, edgePoint.X);
            double y = Math.Min(mousePosition.Y, edgePoint.Y);

            if (x < 0)
                x = 0;
            if (y < 0)
                y = 0;

            double width = Math.Max(mousePosition.X, edgePoint.X) - x;
            double height = Math.Max(mousePosition.Y, edgePoint.Y) - y;

            if (pageToResize.ViewModel.SelectedRatio != PaginationRatio.Full)
            {
                double widthByHeight = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item1;
                string originalRatio = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item2;

                if (pageToResize.ViewModel.PageOrientation == PageOrientation.Landscape)
                {
                    pageToResize.ViewModel.PageOrientation = PageOrientation.Landscape;
                    width = height / widthByHeight;
                    pageToResize.ViewModel.AspectRatioDisplay = originalRatio + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Landscape");

                }
                else
                {
                    pageToResize.ViewModel.PageOrientation = PageOrientation.Portrait;
                    width = height * widthByHeight;
                    pageToResize.ViewModel.AspectRatioDisplay = originalRatio + "\n" + LocalizationProviderHelper.GetLocalizedValue<string>("Portrait");

                }

                if (width <= minimumPageSize)
                    return;

                var x1 = edgePoint.X - (width * .5);
                if (x1 < 0)
                    return;

                Canvas.SetLeft(pageToResize, x1);

                pageToResize.Width = width;
            }
            else
            {
                // Full ratio only changes the height, floored at the minimum.
                pageToResize.ViewModel.PageOrientation = PageOrientation.Full;

                if (height <= minimumPageSize)
                {
                    height = minimumPageSize;
                }

                pageToResize.ViewModel.AspectRatioDisplay = PaginationViewModel.PaginationRatioLookUp[pageToResize.ViewModel.SelectedRatio].Item2;
            }

            pageToResize.Height = height;
        }

        /// <summary>
        /// The size is the element's RenderSize, so the result reflects the laid-out size rather
        /// than the Width and Height set on the page.
        /// </summary>
        public Rect GetRelativeRect(UIElement element)
        {
            //find the parentCanvas for the selected element relative to the selected element
            var parentCanvas = VisualTreeHelper.GetParent(element) as UIElement;

            //find position relative to the parent canvas
            var shapePosition = element.TranslatePoint(new Point(0, 0), parentCanvas);

            //create a new rectangle with the selected shape's coordinates and
            // its rendering size
            return new Rect(shapePosition, element.RenderSize);
        }

        /// <summary>
        /// Bounds of everything drawn under the parent grid; a zero rectangle comes back when the
        /// grid is not known yet or has no children.
        /// </summary>
        public Rect GetBounds()
        {
            Rect rectBounds = new Rect(0, 0, 0, 0);
            if (parentGrid == null)
                return rectBounds;

            if (parentGrid.Children.Count > 0)
            {
                rectBounds = VisualTreeHelper.GetDescendantBounds(parentGrid);
            }
            return rectBounds;
        }

        /// <summary>
        /// Renders the ScalingContainer ancestor into one 96-dpi bitmap of its actual size, cut to
        /// whole pixels, and gives each page a thumbnail cropped from it at the page's rect
        /// relative to its parent. A zero-height container is drawn with white and the rectangle is
        /// drawn only when both sides are positive.
        /// </summary>
        private void GenerateThumbnails()
        {
            Grid imageBounds = this.GetVisualAncestor<Grid>("ScalingContainer");

            var w = imageBounds.ActualWidth;
            var h = imageBounds.ActualHeight;

            RenderTargetBitmap entireImageBitmap = new RenderTargetBitmap((int)w, (int)h, 96, 96, PixelFormats.Pbgra32);

            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                Brush brush = new SolidColorBrush(Colors.White);

                if (imageBounds.ActualHeight > 0)
                    brush = new VisualBrush(imageBounds);

                Rect rect = new Rect(new Point(), new Size((int)(w), (int)(h)));

                if (rect.Width > 0 && rect.Height > 0)
                    drawingContext.DrawRectangle(brush, null, rect);
            }
            entireImageBitmap.Render(drawingVisual);
            // Freezing the rendered bitmap makes it read-only, so the cropped bitmaps can share
            // it.
            entireImageBitmap.Freeze();

            foreach (var child in Pages)
            {
                var relativeRect = GetRelativeRect(child);

                Int32Rect cropSize = new Int32Rect((int)relativeRect.X, (int)relativeRect.Y, (int)relativeRect.Width, (int)relativeRect.Height);
                CroppedBitmap croppedBitmap = new CroppedBitmap(entireImageBitmap, cropSize);

                child.ViewModel.PageThumbnail = croppedBitmap;
            }
        }

        /// <summary>
        /// Renders the ScalingContainer the same way, crops the newest page into its thumbnail, and
        /// adds that crop to the container's top-right as an Image a quarter of the container's
        /// width and height.
        /// </summary>
        private void DrawPageToBitmap()
        {
            Grid imageBounds = this.GetVisualAncestor<Grid>("ScalingContainer");

            var w = imageBounds.ActualWidth;
            var h = imageBounds.ActualHeight;

            RenderTargetBitmap entireImageBitmap = new RenderTargetBitmap((int)w, (int)h, 96, 96, PixelFormats.Pbgra32);

            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                Brush brush = new SolidColorBrush(Colors.White);

                if (imageBounds.ActualHeight > 0)
                    brush = new VisualBrush(imageBounds);

                Rect rect = new Rect(new Point(), new Size((int)(w), (int)(h)));

                if (rect.Width > 0 && rect.Height > 0)
                    drawingContext.DrawRectangle(brush, null, rect);
            }
            entireImageBitmap.Render(drawingVisual);
            entireImageBitmap.Freeze();


            var img = new Image();
            img.Source = entireImageBitmap;
            img.HorizontalAlignment = HorizontalAlignment.Left;
            img.VerticalAlignment = VerticalAlignment.Top;
            imageBounds.UpdateLayout();

            var img2 = new Image();

            var relativeRect = GetRelativeRect(Pages[Pages.Count - 1]);

            Int32Rect cropSize = new Int32Rect((int)relativeRect.X, (int)relativeRect.Y, (int)relativeRect.Width, (int)relativeRect.Height);

            CroppedBitmap croppedBitmap = new CroppedBitmap(entireImageBitmap, cropSize);

            img2.Source = croppedBitmap;

            Pages[Pages.Count - 1].ViewModel.PageThumbnail = croppedBitmap;

            imageBounds.Children.Add(img2);
            img2.HorizontalAlignment = HorizontalAlignment.Right;
            img2.VerticalAlignment = VerticalAlignment.Top;
            img2.Width = w * .25;
            img2.Height = h * .25;

            imageBounds.UpdateLayout();
        }

        protected override void OnManipulationStarting(ManipulationStartingEventArgs e)
        {
            //Touch input is not manipulation, but having IsManipulationEnabled is a prerequisite
        }

        protected override void OnManipulationDelta(ManipulationDeltaEventArgs e)
        {
            //Touch input is not manipulation, but having IsManipulationEnabled is a prerequisite
        }

        protected override void OnManipulationCompleted(ManipulationCompletedEventArgs e)
        {
            //Touch input is not manipulation, but having IsManipulationEnabled is a prerequisite
        }

        /// <summary>
        /// Hit-tests every canvas child at the touch position and returns the last page view in
        /// canvas order that was hit, or null when none was.
        /// </summary>
        private PageView CheckForCanvasElements(TouchEventArgs e)
        {
            PageView foundElement = null;
            foreach (var child in PagingCanvas.Children)
            {
                var element = (UIElement)child;

                var touchPoint = e.GetTouchPoint(element);

                if (touchPoint != null)
                {
                    var hitResult = VisualTreeHelper.HitTest(element, touchPoint.Position);

                    if (hitResult != null)
                    {
                        if (child is PageView)
                        {
                            foundElement = child as PageView;

                        }
                    }
                }
            }

            return foundElement;
        }

        /// <summary>
        /// Removes the page at the given index from Pages, the canvas and, unless told otherwise,
        /// ViewModel.Pages, disposing its subscriptions and views. PageCounter is decremented
        /// before anything else, and reset to 0 when no pages are left.
        /// </summary>
        private void RemovePage(int indexToDelete, bool ignoreViewModelDeletion = false)
        {
            ViewModel.PageCounter--;
            if (Pages.Count == 0)
            {
                ViewModel.PageCounter = 0;
                return;
            }

            Pages[indexToDelete].ViewModel.PageSelected -= PageVM_PageSelected;

            // The delete subscription is disposed and its entry removed only when the map holds
            // any entries; the indexer then needs this page's view model to be a key.
            if(pageDisposables.Count > 0)
            {
                pageDisposables[Pages[indexToDelete].ViewModel].Dispose();
                pageDisposables.Remove(Pages[indexToDelete].ViewModel);
            }

            // When the page view model was never added to the view model's page list,
            // only the view side is cleaned up.
            if (!ignoreViewModelDeletion)
            {
                 Pages[indexToDelete].ViewModel.Dispose();
                 ViewModel.Pages.RemoveAt(indexToDelete);
            }
                

            // The view is taken off the canvas before it is removed from Pages, so both steps
            // refer to the same page through the same index.
            Pages[indexToDelete].Dispose();
            PagingCanvas.Children.Remove(Pages[indexToDelete]);

            Pages.RemoveAt(indexToDelete);

        }

        /// <summary>
        /// Removes every page, clears the sheet model's saved PaginationPages list and ends any
        /// drawing. Thumbnails are detached first, and the loop runs from the last canvas child
        /// down so each RemovePage call leaves the lower indices valid. An exception in any step
        /// ends the clearing without being reported.
        /// </summary>
        private void ClearAllPages()
        {
            if (ViewModel == null)
            {
                return;
            }

            foreach (var p in ViewModel.Pages)
            {
                p.ThumbVisual = null;
            }

            try
            {
                for (int i = PagingCanvas.Children.Count - 1; i >= 0; i--)
                {
                    // this is different to the other RemovePage calls since we need to call this from any condition e.g. the user completes pagination or just closes the app
                    RemovePage(i);
                }

                scribbleSheetViewModel.SheetModel.PaginationPages.Clear();

                drawingPageId = -1;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Releases every subscription first so no stream handler runs while the pages are being
        /// removed, then clears the pages and drops the references; the handlers that check for
        /// null fields return early afterwards.
        /// </summary>
        public void Dispose()
        {
            lifetimeDisposable.Dispose();

            ClearAllPages();
            Pages?.Clear();

            Pages = null;
            pageToResize = null;
            pageDisposables = null;
            pdfService = null;
            ViewModel = null;
            scribbleSheetViewModel = null;
            scribbleSheet = null;
            parentGrid = null;
            tools = null;
        }
    }
}
