/*
 * Hosts a DevExpress spreadsheet inside a ScatterViewItem and lays an ink canvas over its cell
 * grid so strokes stay on cells through scrolling, zooming and sheet changes. The constructor ties
 * the view to its SpreadsheetViewModel and sizes it from the screen. WhenActivated attaches the
 * spreadsheet, pointer and manipulation handlers and removes them again on deactivation. Each
 * scroll path (keys, wheel, touch pan, the control's own scroll events) ends by realigning the ink
 * canvas and saving the top-left cell to the view model. Header and scroll-bar sizes set the ink
 * canvas margins, and zoom sets its scale. Dispose releases the subscriptions that live for the
 * whole view.
 */
using DevExpress.Spreadsheet;
using DevExpress.XtraSpreadsheet;
using ReactiveUI;
using Splat;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Fennedor.Helpers;
using Fennedor.Input;
using Fennedor.Reactiv.Controls.Interfaces;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Ink.Excel;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services;
using Application = System.Windows.Application;
using ViewModelViewHost = Fennedor.Controls.ViewModelViewHost;

namespace Fennedor.Reactiv.Controls.Spreadsheet
{
    public sealed partial class SpreadsheetView : UserControl, IViewFor<SpreadsheetViewModel>, ISpreadsheetView, IContentZoomView, IEnableLogger, IDisposable
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(SpreadsheetViewModel), typeof(SpreadsheetView), new PropertyMetadata(null));

        /// <summary>
        /// Base size in DIPs for a 2160-pixel-high screen at one pixel per DIP;
        /// GetInitialSizeAndZoom scales both values by the screen's height relative to that.
        /// </summary>
        private const double DEFAULTWIDTH = 1800.0;
        private const double DEFAULTHEIGHT = 1000.0;

        /// <summary>
        /// Zero-based indexes of the last row and column of an Excel worksheet (1,048,576 rows,
        /// 16,384 columns), used to clamp keyboard scrolling.
        /// </summary>
        private const int MaxRowIndex = 1048575;
        private const int MaxColumnIndex = 16383;

        /// <summary>
        /// Set once Dispose has run, so a second call does nothing.
        /// </summary>
        private bool disposedValue;
        /// <summary>
        /// Holds subscriptions that outlive one activation: the view-model subscription, the
        /// LeavingWorkspaceEvent listener, the WhenActivated registration and header tracking.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        private HelpOverlayViewModel helpOverlay;
        /// <summary>
        /// Makes the "ink not supported" hint show at most once per sheet activation;
        /// ActiveSheetChanged clears it.
        /// </summary>
        private bool wasInkNotAvailableHelpShown;

        private const string TopLeftCornerPartName = "PART_TopLeftCorner";

        private Border topLeftCorner;
        /// <summary>
        /// Touch pans begin only once the cumulative translation exceeds this many pixels on either
        /// axis.
        /// </summary>
        private const int TOUCH_HOLD_PIXEL_RADIUS = 8;

        /// <summary>
        /// Top-left visible cell captured when a manipulation starts; pan deltas are applied to
        /// this cell, not to the current scroll position.
        /// </summary>
        private CellAddress manipTopLeftCell;
        private bool manipIsPanning;
        /// <summary>
        /// True only when ManipulationStarting accepted the gesture; ManipulationDelta ignores
        /// gestures without an anchor.
        /// </summary>
        private bool manipHasAnchor;

        /// <summary>
        /// Needed for its ScaleX so touch pans convert screen distance into sheet distance at the
        /// item's current scale.
        /// </summary>
        private ScatterViewItem ScatterParent;
        /// <summary>
        /// One entry per sheet, created on DocumentLoaded; marks sheets whose saved zoom and scroll
        /// position have already been applied.
        /// </summary>
        private bool[] sheetWasVisited;
        private Window mainWindow;
        /// <summary>
        /// When true, the next VisibleRangeChanged updates the ink canvas scale and position once
        /// and clears the flag, deferring the update until the spreadsheet has laid out its new
        /// range.
        /// </summary>
        private bool useVisibleRangeChanged;

        public SpreadsheetView()
        {
            InitializeComponent();

            InitializeSpreadsheet();

            // Each assigned view model gets this view as its View and starting size and zoom;
            // DataContext follows it, including null.
            this.WhenAnyValue(x => x.ViewModel)
                .Subscribe(vm =>
                {
                    DataContext = vm;
                    if (vm != null)
                    {
                        vm.View = this;

                        var (size, zoom) = GetInitialSizeAndZoom();

                        vm.Width = size.Width;
                        vm.Height = size.Height;
                        vm.OriginalSize = size;

                        vm.DefaultZoom = zoom;
                        vm.ZoomFlyoutResetValue = zoom;
                    }
                }).DisposeWith(disposables);

            helpOverlay = Locator.Current.GetService<HelpOverlayViewModel>();

            // Leaving the workspace disposes the whole view on the UI thread, ending the
            // activation and all other subscriptions.
            MessageBus.Current.Listen<LeavingWorkspaceEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x => { Dispose(); })
                .DisposeWith(disposables);

            // Throws InvalidOperationException when the view is not hosted inside a
            // ScatterViewItem.
            this.WhenActivated(d =>
            {
                VerifyAccess();

                var app = AppInfo.Instance.CurrentApp;
                var vm = ViewModel;

                // Set default sizes again after ReactiveUI has time to apply properties from State (this is for light boxes)
                var (size, zoom) = GetInitialSizeAndZoom();

                vm.Width = size.Width;
                vm.Height = size.Height;
                vm.OriginalSize = size;

                vm.DefaultZoom = zoom;
                vm.ZoomFlyoutResetValue = zoom;

                // The scatter item supplies the scale used to convert touch pan distances.
                ScatterParent = this.GetVisualAncestor<ScatterViewItem>();

                if (ScatterParent == null)
                {
                    throw new InvalidOperationException("Expected non-null ScatterViewItem parent");
                }

                // These handlers are attached before DocumentSource is assigned, so a load started
                // by that assignment raises DocumentLoaded with the handler in place.
                PART_Spreadsheet.DocumentLoaded += PART_Spreadsheet_DocumentLoaded;
                PART_Spreadsheet.ActiveSheetChanged += PART_Spreadsheet_ActiveSheetChanged;
                PART_Spreadsheet.ScrollPositionChanged += PART_Spreadsheet_ScrollPositionChanged;
                PART_Spreadsheet.VisibleRangeChanged += PART_Spreadsheet_VisibleRangeChanged;

                vm.DocumentSource = vm.AbsolutePath;

                // Scroll-bar thickness feeds the right and bottom margins of the ink area and the
                // blocking canvas, and keeps them off the scroll bars.
                PART_Spreadsheet.WhenAnyValue(x => x.VerticalScrollBar.ActualWidth, x => x.HorizontalScrollBar.ActualHeight)
                      .Subscribe(x => { HandleScrollBarSizeChange(x.Item1, x.Item2); })
                      .DisposeWith(d);

                mainWindow = Window.GetWindow(this);
                // Without a window, the input, manipulation, focus and cleanup registrations below
                // are skipped for this activation.
                if (mainWindow == null) { return; }

                PreviewStylusDown += SpreadsheetView_PreviewStylusDown;
                PreviewTouchDown += SpreadsheetView_PreviewTouchDown;

                // Move and up handlers are attached only for these two app IDs; down handlers are
                // attached for every app.
                if (app == AppID.Platform || app == AppID.Staging)
                {
                    PreviewStylusMove += SpreadsheetView_PreviewStylusMove;
                    PreviewStylusUp += SpreadsheetView_PreviewStylusUp;
                    PreviewTouchMove += SpreadsheetView_PreviewTouchMove;
                    PreviewTouchUp += SpreadsheetView_PreviewTouchUp;
                }

                // The sheet's ink is drawn with the item's pen (colour, eraser, laser).
                PART_InkCanvas.AnnotationViewModel = vm.AnnotationViewModel;

                // WPF manipulation runs only while the pen is not in edit mode and no
                // faux-keyboard edit mode is active, so ink strokes don't also pan the sheet.
                vm.WhenAnyValue(x => x.AnnotationViewModel.EditMode, x => x.AnnotationViewModel.FauxKeyboardEditMode,
                    (edit, kbedit) => { return !edit && kbedit == FauxKeyboardEditMode.None; })
                    .Subscribe(x => { IsManipulationEnabled = x; })
                    .DisposeWith(d);

                ManipulationStarting += SpreadsheetView_ManipulationStarting;
                ManipulationDelta += SpreadsheetView_ManipulationDelta;
                ManipulationCompleted += SpreadsheetView_ManipulationCompleted;

                // This prevents problems with subsequent key handling within scatterview, like ctrl-shift-a pressed
                // right after this document opens. With this code in place, which focuses keyboard input on this
                // document, spreadsheet resizing handlers on PreviewKeyDown in ScatterViewItem will abort
                // unintended resizing.
                InitializeFocus().DisposeWith(d);

                // Runs on deactivation and detaches exactly what was attached above; app was
                // captured at activation, so the same conditional set of move and up handlers is
                // removed.
                Disposable.Create(() =>
                {
                    PreviewStylusDown -= SpreadsheetView_PreviewStylusDown;
                    PreviewTouchDown -= SpreadsheetView_PreviewTouchDown;

                    if (app == AppID.Platform || app == AppID.Staging)
                    {
                        PreviewStylusMove -= SpreadsheetView_PreviewStylusMove;
                        PreviewStylusUp -= SpreadsheetView_PreviewStylusUp;
                        PreviewTouchMove -= SpreadsheetView_PreviewTouchMove;
                        PreviewTouchUp -= SpreadsheetView_PreviewTouchUp;
                    }

                    ManipulationStarting -= SpreadsheetView_ManipulationStarting;
                    ManipulationDelta -= SpreadsheetView_ManipulationDelta;
                    ManipulationCompleted -= SpreadsheetView_ManipulationCompleted;

                    PART_Spreadsheet.DocumentLoaded -= PART_Spreadsheet_DocumentLoaded;
                    PART_Spreadsheet.ActiveSheetChanged -= PART_Spreadsheet_ActiveSheetChanged;
                    PART_Spreadsheet.ScrollPositionChanged -= PART_Spreadsheet_ScrollPositionChanged;
                    PART_Spreadsheet.VisibleRangeChanged -= PART_Spreadsheet_VisibleRangeChanged;

                    var activeIndex = Locator.Current.GetService<IShellContentViewModel>();

                    //Dispose activated disposables because MediaItem isn't removed from the workspace
                    if (vm.WasRemoved || !activeIndex.InWorkspace)
                    {
                        Dispose();
                    }

                }).DisposeWith(d);
            })
            .DisposeWith(disposables);
        }

        /// <summary>
        /// Returns a subscription that moves focus to this view each time the hosting
        /// ViewModelViewHost gains keyboard focus, or an empty disposable when the logical parent
        /// is some other element.
        /// </summary>
        private IDisposable InitializeFocus()
        {
            if (!(LogicalTreeHelper.GetParent(this) is ViewModelViewHost viewModelViewHost))
            {
                return Disposable.Empty;
            }

            return viewModelViewHost
                .WhenAnyValue(x => x.IsKeyboardFocused)
                .Where(x => x)
                .Subscribe(x => { Focus(); });
        }

        /// <summary>
        /// One-shot: it acts only after RestoreSheetState or a sheet change set the flag, and it
        /// clears the flag so ordinary range changes don't rescale the ink canvas.
        /// </summary>
        private void PART_Spreadsheet_VisibleRangeChanged(object sender, DevExpress.XtraSpreadsheet.VisibleRangeChangedEventArgs e)
        {
            if (useVisibleRangeChanged)
            {
                UpdateInkCanvasScaleAndPosition();
                useVisibleRangeChanged = false;
            }
        }

        /// <summary>
        /// The Spreadsheet's BaseTheme is dark (default). 
        /// Instead of setting it a priori in SpreadsheetControl.xaml, we reset it on DocumentLoaded so the control is appropriately sized prior to applying the theme.
        /// This prevents PART_View from resizing itself.
        /// </summary>
        private void ResetTheme()
        {
            PART_Spreadsheet.VerticalScrollBar.Style = null;
            PART_Spreadsheet.HorizontalScrollBar.Style = null;
            PART_Spreadsheet.VerticalScrollBar.Cursor = AppInfo.Instance.DefaultCursor;
            PART_Spreadsheet.HorizontalScrollBar.Cursor = AppInfo.Instance.DefaultCursor;

            // PART_View and PART_ResizeScrollBarThumb are looked up by name in the control's
            // visual tree; missing parts are skipped and not reported.
            var spreadsheetView = PART_Spreadsheet.VisualTreeDescendants()
                .OfType<FrameworkElement>().FirstOrDefault(x => x.Name == "PART_View");

            if (spreadsheetView != null)
                spreadsheetView.Cursor = AppInfo.Instance.DefaultCursor;

            var barThumb = PART_Spreadsheet.VisualTreeDescendants()
                .OfType<Thumb>().FirstOrDefault(x => x.Name == "PART_ResizeScrollBarThumb");

            if (barThumb != null)
                barThumb.Cursor = AppInfo.Instance.ResizeRotatedCursors[3];
        }
        #region Handle commanding

        /// <summary>
        /// Any keyboard focus that would land on a child, such as the inner spreadsheet, is
        /// cancelled and taken by this view, so key presses reach OnPreviewKeyDown here.
        /// </summary>
        protected override void OnPreviewGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnPreviewGotKeyboardFocus(e);

            if (e.NewFocus != this)
            {
                e.Handled = true;
                Focus();
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            // Keys are left alone while a dialog is open, and also when there is no active
            // worksheet or visible range.
            if (Locator.Current.GetService<IDialogHostService>().DialogOpen) return;

            var worksheet = PART_Spreadsheet.ActiveWorksheet;

            if (worksheet == null)
            {
                return;
            }

            var visibleRange = PART_Spreadsheet.VisibleRange;
            if (visibleRange == null)
            {
                return;
            }

            // Only unmodified keys are handled here; combinations pass through to other handlers.
            if (Keyboard.Modifiers == ModifierKeys.None)
            {
                var handled = true;

                switch (e.Key)
                {
                    // Up and Left step back past hidden rows or columns. Example: TopRowIndex 10
                    // with rows 9 and 8 hidden tries 9, then 8, then stops at visible row 7. From
                    // TopRowIndex 0 the index is -1, the loop is skipped, and Math.Max clamps it
                    // to 0.
                    case Key.Up:
                        var index = visibleRange.TopRowIndex - 1;
                        while (index > 0 && !worksheet.Rows[index].Visible)
                        {
                            index--;
                        }
                        index = Math.Max(index, 0);
                        worksheet.ScrollToRow(index);
                        break;
                    // Steps forward past hidden rows; the loop stops at MaxRowIndex even if that
                    // row is hidden, and the clamp keeps the index in range.
                    case Key.Down:
                        index = visibleRange.TopRowIndex + 1;
                        while (index < MaxRowIndex && !worksheet.Rows[index].Visible)
                        {
                            index++;
                        }
                        index = Math.Min(index, MaxRowIndex);
                        worksheet.ScrollToRow(index);
                        break;
                    case Key.Left:
                        index = visibleRange.LeftColumnIndex - 1;
                        while (index > 0 && !worksheet.Columns[index].Visible)
                        {
                            index--;
                        }
                        index = Math.Max(index, 0);
                        worksheet.ScrollToColumn(index);
                        break;
                    case Key.Right:
                        index = visibleRange.LeftColumnIndex + 1;
                        while (index < MaxColumnIndex && !worksheet.Columns[index].Visible)
                        {
                            index++;
                        }
                        index = Math.Min(index, MaxColumnIndex);
                        worksheet.ScrollToColumn(index);
                        break;
                    // PageDown scrolls so that the current bottom visible row becomes the top row.
                    case Key.PageDown:
                        index = Math.Min(visibleRange.BottomRowIndex, MaxRowIndex);
                        worksheet.ScrollToRow(index);
                        break;
                    // PageUp converts the visible ink height into an offset upward from the top
                    // row. The factor is 100 / zoom * 0.75: at zoom 200 it is 0.375, so 800 DIPs
                    // of height gives an offset of -300 for GetRowIndexAtOffset.
                    case Key.PageUp:
                        var zoomFactor = 100.0 / PART_Spreadsheet.ActiveViewZoom * 0.75;
                        var height = (ActualHeight - PART_InkCanvas.Margin.Top - PART_InkCanvas.Margin.Bottom) * zoomFactor;
                        index = DXSpreadsheetInkHelper.GetRowIndexAtOffset(worksheet.Rows, visibleRange.TopRowIndex, -height);
                        worksheet.ScrollToRow(index);
                        break;
                    // Home resets only the column; the top row stays where it is.
                    case Key.Home:
                        worksheet.ScrollToColumn(0);
                        break;
                    default:
                        handled = false;
                        break;
                }

                // Marking the key handled keeps the spreadsheet from also acting on it. The range
                // is read again after the scroll so the saved position reflects the new top-left
                // cell.
                if (handled)
                {
                    e.Handled = true;
                    var newRange = PART_Spreadsheet.VisibleRange;
                    var vm = ViewModel;

                    if (newRange != null && vm != null)
                    {
                        UpdateInkCanvasPosition();
                        vm.SaveScollPosition(newRange.TopRowIndex, newRange.LeftColumnIndex);
                    }
                }
            }
        }

        #endregion

        #region Handle Scrolling

        /// <summary>
        /// Scrolls made by the control itself (scroll bars, its own navigation) realign the ink
        /// canvas and save the cell from the event arguments.
        /// </summary>
        private void PART_Spreadsheet_ScrollPositionChanged(object sender, ScrollPositionChangedEventArgs e)
        {
            UpdateInkCanvasPosition();

            var vm = ViewModel;
            if (vm != null)
            {
                vm.SaveScollPosition(e.RowIndex, e.ColumnIndex);
            }
        }

        /// <summary>
        /// Set scroll bar positions to show the currently visible part of the spreadsheet.
        /// </summary>
        private void UpdateInkCanvasPosition()
        {
            try
            {
                // Scrolls the ink canvas's ScrollViewer by the sheet's distance from A1 in DIPs,
                // so strokes drawn on a cell move with it. Any exception is logged and swallowed,
                // so a failed alignment leaves the canvas where it was.
                var distanceInPoints = DXSpreadsheetHelper.GetDistanceToA1InDips(PART_Spreadsheet);

                ScrollViewer.ScrollToHorizontalOffset(distanceInPoints.X);
                ScrollViewer.ScrollToVerticalOffset(distanceInPoints.Y);
            }
            catch (System.Exception)
            {
                LogHost.Default.Error("SpreadsheetControl failing to set InkCanvas position", nameof(UpdateInkCanvasPosition));
            }
        }

        /// <summary>
        /// Update the ink canvas to match the current spreadsheet layout.
        /// </summary>
        private void UpdateInkCanvasScaleAndPosition()
        {
            // ActiveViewZoom is a percentage: at 150 the canvas scales by 1.5 on both axes before
            // it is repositioned.
            var zoom = PART_Spreadsheet.ActiveViewZoom / 100.0;
            PART_InkCanvas.RenderTransform = new ScaleTransform(zoom, zoom);
            UpdateInkCanvasPosition();
        }

        /// <summary>
        /// Frozen panes can cause problems with auto-fit on scrolling, so unfreeze any frozen panes
        /// </summary>
        private void RemoveFrozenPanes()
        {
            // Unfreezes panes in every worksheet of the loaded workbook; without a workbook
            // nothing happens.
            var workbook = PART_Spreadsheet.Document;
            if (workbook == null)
            {
                return;
            }
            foreach (var worksheet in workbook.Worksheets)
            {
                worksheet.UnfreezePanes();
            }
        }
        #endregion

        #region Event Handlers

        private void PART_Spreadsheet_DocumentLoaded(object sender, EventArgs e)
        {
            // Sized to the sheet count before RestoreSheetState indexes it with the active sheet.
            sheetWasVisited = new bool[PART_Spreadsheet.SheetCount];

            ResetTheme();

            RemoveFrozenPanes();
            // Throws when the top-left header corner can't be found. The tracking belongs to the
            // view-wide disposables, so it lasts until Dispose rather than until deactivation.
            TrackHeaderSize().DisposeWith(disposables);

            // The initial restore selects the view model's starting sheet before applying that
            // sheet's saved zoom and position.
            RestoreSheetState(true);

            ViewModel.SpreadsheetVisibility = Visibility.Visible;
            ViewModel.IsFullyLoaded = true;
        }

        #endregion

        private void InitializeSpreadsheet()
        {
            // Sizes are in points and undo history is turned off. The control's own zooming and
            // printing are disabled, so zoom changes go through the view model, and worksheet
            // delete, insert and unhide are hidden.
            PART_Spreadsheet.Unit = DevExpress.Office.DocumentUnit.Point;
            PART_Spreadsheet.Document.History.IsEnabled = false;

            PART_Spreadsheet.Options.Behavior.Selection.HideSelection = true;
            PART_Spreadsheet.Options.Behavior.Zoom = DocumentCapability.Disabled;
            PART_Spreadsheet.Options.Behavior.Print = DocumentCapability.Disabled;

            PART_Spreadsheet.Options.Behavior.Worksheet.Delete = DocumentCapability.Hidden;
            PART_Spreadsheet.Options.Behavior.Worksheet.Insert = DocumentCapability.Hidden;
            PART_Spreadsheet.Options.Behavior.Worksheet.Unhide = DocumentCapability.Hidden;
        }

        /// <summary>
        /// Scales the base size by screenHeight / 2160 / PixelsPerDip. Example: a 2160-pixel screen
        /// at PixelsPerDip 2 gives 0.5, so 900 x 500 at zoom 50; a 4320-pixel screen at
        /// PixelsPerDip 1 gives 2, so 3600 x 2000 at zoom 100. Ratios above 0.5 up to 0.75 give
        /// zoom 75.
        /// </summary>
        private (Size size, int zoom) GetInitialSizeAndZoom()
        {
            // Set display size of document based on the size of the display.
            var screen = Fennedor.Helpers.Screen.FromVisual(this) ?? Fennedor.Helpers.Screen.FromWindow(Application.Current.MainWindow);
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(Window.GetWindow(this) ?? Application.Current.MainWindow);
            var height2k = screen.Bounds.Height / 2160 / dpi.PixelsPerDip;
            var spreadSheetWidth = DEFAULTWIDTH * height2k;
            var spreadSheetHeight = DEFAULTHEIGHT * height2k;
            var zoom = 100;

            if (height2k <= 0.5)
            {
                zoom = 50;
            }
            else if (height2k <= 0.75)
            {
                zoom = 75;
            }

            return (new Size(spreadSheetWidth, spreadSheetHeight), zoom);
        }

        // In touch configurations, SpreadsheetView can lose touch manipulation events to the Scatterview.
        // Scatterview uses a thin border around the edges to detect scale/rotate gestures. The border can overlap the grid area for the spreadsheet.
        // This workaround lets SpreadsheetView subscribe to touch events _before_ Scatterview gets them.
        private void SpreadsheetView_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            // The anchor is cleared first, so any early return below leaves ManipulationDelta
            // ignoring this gesture.
            manipHasAnchor = false;
            if (ViewModel.AnnotationViewModel.EditMode)
            {
                return;
            }

            var manip = e.Manipulators.FirstOrDefault();
            if (manip == null)
            {
                return;
            }

            // Ignore manipulations outside of the grid, column headers, and row headers. Avoids conflicting interactions with DX's resize grip, etc.
            var position = manip.GetPosition(PART_BlockingCanvas);

            // Gestures that start outside the blocking canvas, such as on the scroll bars, get no
            // anchor.
            if (VisualTreeHelper.HitTest(PART_BlockingCanvas, position) == null)
            {
                return;
            }

            var visibleRange = PART_Spreadsheet.VisibleRange;
            if (visibleRange == null)
            {
                return;
            }

            manipTopLeftCell = new CellAddress(visibleRange.TopRowIndex, visibleRange.LeftColumnIndex);
            manipIsPanning = false;
            manipHasAnchor = true;
        }

        private void SpreadsheetView_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            // Panning needs a pinned item and an anchor from ManipulationStarting.
            if (!ViewModel.IsPinned || !manipHasAnchor)
            {
                return;
            }

            var cum = e.CumulativeManipulation.Translation;

            // Avoid sensitivity to small touches. If we are already panning, keep panning.
            if (!manipIsPanning)
            {
                // Example: a cumulative move of (5, -7) stays within the 8-pixel radius and is
                // ignored; (5, -9) starts panning, and later small moves keep panning.
                if (Math.Abs(cum.X) <= TOUCH_HOLD_PIXEL_RADIUS && Math.Abs(cum.Y) <= TOUCH_HOLD_PIXEL_RADIUS)
                {
                    return;
                }
                else
                {
                    manipIsPanning = true;
                }
            }

            // Marking the delta handled keeps the ScatterView from moving or scaling the item
            // while the sheet pans.
            ViewModel.IsBeingPinned = false;
            ViewModel.IsPinned = true;
            e.Handled = true;

            var delta = e.DeltaManipulation.Translation;
            if (delta.X == 0 && delta.Y == 0)
            {
                return;
            }

            var zoom = PART_Spreadsheet.ActiveViewZoom;
            // At zoom 100 and ScaleX 1 the factor is 0.75, so a cumulative drag of (40, -80)
            // becomes (30, -60), and the negated (-30, 60) is the offset from the anchor cell. The
            // cumulative translation is measured from the anchor each time, so error does not
            // build up across deltas.
            var zoomFactor = 100.0 / zoom * 0.75 / ScatterParent.ScaleX;   // a la DXSpreadsheetInkHelper.UpdateDrawingAttributes

            var distance = cum * zoomFactor;
            var worksheet = PART_Spreadsheet.ActiveWorksheet;
            if (worksheet == null)
            {
                return;
            }

            var endCell = DXSpreadsheetInkHelper.GetCellAtOffset(worksheet, manipTopLeftCell, -distance);
            worksheet.ScrollTo(endCell.RowIndex, endCell.ColumnIndex);

            UpdateInkCanvasPosition();

            ViewModel?.SaveScollPosition(endCell.RowIndex, endCell.ColumnIndex);
        }

        private void SpreadsheetView_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            return;
        }

        private void SpreadsheetView_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            SpreadsheetView_PreviewPointerDown(sender, new ReactivPointerArgs(e));
        }

        /// <summary>
        /// A press outside the blocking canvas lands on the scroll bars or other parts of the
        /// control, so it is flagged as over additional controls and pinning is cancelled.
        /// </summary>
        private void SpreadsheetView_PreviewPointerDown(object sender, ReactivPointerArgs e)
        {
            var vm = ViewModel;
            if (vm == null)
            {
                return;
            }

            var inputUIPos = e.GetPosition(this);   // This control completely covers the spreadsheet.
            if (VisualTreeHelper.HitTest(PART_BlockingCanvas, inputUIPos) == null)
            {
                ViewModel.AnnotationViewModel.OverAdditionalControls = true;
                ViewModel.IsBeingPinned = false;
            }
        }

        private void SpreadsheetView_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            SpreadsheetView_PreviewPointerMove(sender, new ReactivPointerArgs(e));
        }

        private void SpreadsheetView_PreviewPointerMove(object sender, ReactivPointerArgs e)
        {
            return;
        }

        private void SpreadsheetView_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            SpreadsheetView_PreviewPointerUp(sender, new ReactivPointerArgs(e));
        }

        private void SpreadsheetView_PreviewPointerUp(object sender, ReactivPointerArgs e)
        {
            return;
        }

        private void SpreadsheetView_PreviewStylusDown(object sender, StylusDownEventArgs e)
        {
            // Stylus events that InputHelpers.IsStylus rejects are ignored here; touch reaches the
            // shared pointer handlers through the touch events instead.
            if (!InputHelpers.IsStylus(e.StylusDevice))
            {
                return;
            }

            SpreadsheetView_PreviewPointerDown(sender, new ReactivPointerArgs(e));
        }

        private void SpreadsheetView_PreviewStylusMove(object sender, StylusEventArgs e)
        {
            if (!InputHelpers.IsStylus(e.StylusDevice))
            {
                return;
            }

            SpreadsheetView_PreviewPointerMove(sender, new ReactivPointerArgs(e));
        }

        private void SpreadsheetView_PreviewStylusUp(object sender, StylusEventArgs e)
        {
            if (!InputHelpers.IsStylus(e.StylusDevice))
            {
                return;
            }

            SpreadsheetView_PreviewPointerUp(sender, new ReactivPointerArgs(e));
        }

        private void SpreadsheetView_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void SpreadsheetView_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Each wheel notch moves three rows, by sign only: a delta of 120 or 240 both go up three
        /// rows. From top row 2, scrolling up clamps to row 0, and the ink canvas is realigned only
        /// when the row actually changes.
        /// </summary>
        private void HandleScrollWheel(int delta)
        {
            var worksheet = PART_Spreadsheet.ActiveWorksheet;
            if (worksheet != null)
            {
                var index = PART_Spreadsheet.VisibleRange.TopRowIndex;
                var maxIndex = 1048576;
                var newIndex = index;
                if (delta > 0)
                {
                    newIndex = Math.Max(index - 3, 0);
                }
                else if (delta < 0)
                {
                    newIndex = Math.Min(index + 3, maxIndex);
                }
                if (newIndex != index)
                {
                    worksheet.ScrollToRow(newIndex);
                    UpdateInkCanvasPosition();
                }
            }
            else
            {
                // The worksheet is null. It's still convenient to be able to scroll.

                var scroll = PART_Spreadsheet.VerticalScrollBar;
                // With no active worksheet the vertical scroll bar is nudged by one unit, clamped
                // to its range.
                if (delta > 0)
                {
                    scroll.Value = Math.Max(scroll.Value - 1, scroll.Minimum);
                }
                else if (delta < 0)
                {
                    scroll.Value = Math.Min(scroll.Value + 1, scroll.Maximum);
                }
            }
        }

        #region Properties

        // Definition for IView/ISpreadsheet View
        public SpreadsheetViewModel ViewModel
        {
            get => (SpreadsheetViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Setting this to an object that is not a SpreadsheetViewModel throws InvalidCastException
        /// from the cast.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (SpreadsheetViewModel)value;
        }

        #endregion

        private void ShowInkUnsupportedMessage()
        {
            if (!wasInkNotAvailableHelpShown)
            {
                var window = Window.GetWindow(this);
                // The hint is centred on this view: the centre is translated into window
                // coordinates and divided by the app's global scale factor.
                var pos = new Point(ActualWidth / 2, ActualHeight / 2);
                var posInWindow = TranslatePoint(pos, window);
                posInWindow.X /= AppInfo.Instance.GlobalScaleFactor;
                posInWindow.Y /= AppInfo.Instance.GlobalScaleFactor;

                helpOverlay.ShowMessage(HelpOverlayVisEnum.Spreadsheet_NoTouch, false, posInWindow.X, posInWindow.Y, 1000);
                wasInkNotAvailableHelpShown = true;
            }
        }

        /// <summary>
        /// A new sheet can show the ink hint again and gets its saved state on its first visit.
        /// </summary>
        private void PART_Spreadsheet_ActiveSheetChanged(object sender, ActiveSheetChangedEventArgs e)
        {
            wasInkNotAvailableHelpShown = false;
            RestoreSheetState();
        }

        private void RestoreSheetState(bool isInitialRestore = false)
        {
            // Deferring the ink update to the next VisibleRangeChanged lets the spreadsheet settle
            // on the new sheet's zoom and scroll before the canvas is rescaled.
            useVisibleRangeChanged = true;

            if (isInitialRestore)
            {
                PART_Spreadsheet.ActiveSheetIndex = ViewModel.WorkspaceStartingSheetIndex;
            }

            var sheetIndex = PART_Spreadsheet.ActiveSheetIndex;

            // Saved zoom and top-left cell are applied only on a sheet's first visit in this
            // document, so later switches keep whatever the user did since.
            if (!sheetWasVisited[sheetIndex])
            {
                useVisibleRangeChanged = true;
                InitializeSheetFromViewModel(sheetIndex);
                sheetWasVisited[sheetIndex] = true;
            }

            if (!useVisibleRangeChanged)
            {
                UpdateInkCanvasScaleAndPosition();
            }
        }

        private void InitializeSheetFromViewModel(int sheetIndex)
        {
            // Changes are batched between BeginUpdate and EndUpdate, and the finally block makes
            // sure EndUpdate runs even when restoring throws.
            PART_Spreadsheet.BeginUpdate();

            try
            {
                var zoom = ViewModel.DefaultZoom;
                string topLeft = null;
                // With no workspace state, or no entry for this sheet, the sheet gets DefaultZoom
                // and keeps its current scroll position.
                var workspaceState = ViewModel.WorkspaceState?[sheetIndex];

                if (workspaceState != null)
                {
                    zoom = workspaceState.Zoom;
                    topLeft = workspaceState.TopLeft;
                }
                PART_Spreadsheet.ActiveViewZoom = zoom;

                // Restore position to the top-left of the worksheet, so it looks the same as it did
                // when it was saved.
                if (topLeft != null)
                {
                    // A top-left string that CellAddress.TryParse can't read leaves the scroll
                    // position unchanged.
                    var cell = CellAddress.TryParse(workspaceState.TopLeft);
                    if (cell.HasValue)
                    {
                        PART_Spreadsheet.ActiveWorksheet.ScrollTo(cell.Value.RowIndex, cell.Value.ColumnIndex);
                    }
                }
            }
            finally
            {
                PART_Spreadsheet.EndUpdate();
            }
        }

        /// <summary>
        /// The top-left corner border of the control template has the row-header width and the
        /// column-header height. Its size changes, zoom changes and sheet changes all recompute the
        /// ink area's offset. The returned disposable removes these three handlers.
        /// </summary>
        private IDisposable TrackHeaderSize()
        {
            topLeftCorner = PART_Spreadsheet.VisualTreeDescendants()
                .OfType<Border>().FirstOrDefault(x => x.Name == TopLeftCornerPartName);

            if (topLeftCorner == null)
            {
                throw new InvalidOperationException("Could not find spreadsheet top corner");
            }

            topLeftCorner.SizeChanged += TopLeftCorner_SizeChanged;
            PART_Spreadsheet.ZoomChanged += PART_Spreadsheet_ZoomChanged;
            PART_Spreadsheet.ActiveSheetChanged += PART_Spreadsheet_ActiveSheetChanged1;

            UpdateHeaderSize();

            return Disposable.Create(() =>
            {
                topLeftCorner.SizeChanged -= TopLeftCorner_SizeChanged;
                PART_Spreadsheet.ZoomChanged -= PART_Spreadsheet_ZoomChanged;
                PART_Spreadsheet.ActiveSheetChanged -= PART_Spreadsheet_ActiveSheetChanged1;
            });
        }

        /// <summary>
        /// Calculate height and width of the area at the top left of the spreadsheet.
        /// Relative from (0, 0), negative values are not allowed.
        /// </summary>
        private Size CalcWorksheetHeaderSize()
        {
            // Returns a zero size when there is no worksheet or corner border, or when the values
            // are NaN or infinite (for example, a DPI of 0).
            if (PART_Spreadsheet.ActiveWorksheet == null)
            {
                return new Size(0, 0);
            }

            var border = topLeftCorner;
            if (border == null)
            {
                return new Size(0, 0);
            }

            var zoomLevel = PART_Spreadsheet.ActiveViewZoom / 100.0;

            // The corner's size is brought to 96 DPI and scaled by zoom. Example: a 40 x 20 corner
            // at 96 DPI and zoom 150 gives an offset of 60 x 30.
            var shiftX = border.ActualWidth * 96 / PART_Spreadsheet.DpiX * zoomLevel;
            var shiftY = border.ActualHeight * 96 / PART_Spreadsheet.DpiY * zoomLevel;

            if (double.IsNaN(shiftX) || double.IsInfinity(shiftX) ||
                double.IsNaN(shiftY) || double.IsInfinity(shiftY))
            {
                return new Size(0, 0);
            }

            return new Size(shiftX, shiftY);
        }

        /// <summary>
        /// Sets the one-shot flag so the new sheet's ink alignment waits for its
        /// VisibleRangeChanged, then recomputes the header offset.
        /// </summary>
        private void PART_Spreadsheet_ActiveSheetChanged1(object sender, ActiveSheetChangedEventArgs e)
        {
            useVisibleRangeChanged = true;
            UpdateHeaderSize();
        }

        private void PART_Spreadsheet_ZoomChanged(object sender, EventArgs e)
        {
            UpdateHeaderSize();
        }

        private void TopLeftCorner_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateHeaderSize();
        }

        /// <summary>
        /// The header offset depends on the control's DPI, so a DPI change recomputes it.
        /// </summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            UpdateHeaderSize();
        }


        private void UpdateHeaderSize()
        {
            var headerSize = CalcWorksheetHeaderSize();
            HandleHeaderSizeChange(headerSize.Width, headerSize.Height);

            // While an update is deferred to VisibleRangeChanged, only the margin changes here.
            if (!useVisibleRangeChanged)
            {
                UpdateInkCanvasScaleAndPosition();
            }
        }

        /// <summary>
        /// Sets only the left and top margins, while HandleScrollBarSizeChange sets only the right
        /// and bottom ones, so neither overwrites the other and the ink area covers just the cells.
        /// </summary>
        private void HandleHeaderSizeChange(double width, double height)
        {
            var currentMargin = ScrollViewer.Margin;
            ScrollViewer.Margin = new Thickness(width, height, currentMargin.Right, currentMargin.Bottom);
        }

        private void HandleScrollBarSizeChange(double vertBarWidth, double horzBarHeight)
        {
            var currentMargin = ScrollViewer.Margin;
            ScrollViewer.Margin = new Thickness(currentMargin.Left, currentMargin.Top,
                vertBarWidth, horzBarHeight);
            // The blocking canvas keeps the header area but leaves out the scroll bars, so hit
            // tests against it tell grid and header presses apart from scroll-bar presses.
            PART_BlockingCanvas.Margin = new Thickness(0, 0, vertBarWidth, horzBarHeight);
        }

        private void Canvas_StrokeCompleted(object sender, ReactivInkCanvasStrokeCompletedArgs e)
        {
            // Without an active worksheet, ink can't be tied to cells, so the stroke is removed
            // and the hint shown.
            if (PART_Spreadsheet.ActiveWorksheet == null)
            {
                ShowInkUnsupportedMessage();
                PART_InkCanvas.Strokes.Clear();
            }
        }

        private void SpreadsheetView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Ctrl+wheel zooms through the view model, an unmodified wheel scrolls, and any other
            // modifier combination does nothing.
            var isModifierCtrl = Keyboard.Modifiers == ModifierKeys.Control;
            var isModifierNone = Keyboard.Modifiers == ModifierKeys.None;

            if (isModifierCtrl)
            {
                var vm = ViewModel;

                if (e.Delta > 0)
                {
                    vm.ZoomIn();
                }
                else if (e.Delta < 0)
                {
                    vm.ZoomOut();
                }
            }
            else if (isModifierNone)
            {
                HandleScrollWheel(e.Delta);
            }
        }

        private void PART_InkCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control || Keyboard.Modifiers == ModifierKeys.None)
            {
                // Block InkCanvas behavior of eraser and shift stroke
                e.Handled = true;
            }
        }

        /// <summary>
        /// The point is tested in the blocking canvas's coordinates; returning false tells the
        /// caller that the point is outside the grid and headers and nothing was zoomed.
        /// </summary>
        public bool ZoomIn(Point point)
        {
            var hit = VisualTreeHelper.HitTest(PART_BlockingCanvas, point);
            if (hit == null)
            {
                return false;
            }

            ViewModel.ZoomIn();
            return true;
        }

        private void SpreadsheetView_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void SpreadsheetView_RightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A right-button release resets zoom through the view model and is marked handled so
            // it goes no further.
            ViewModel.ZoomReset();
            e.Handled = true;
        }

        private void Spreadsheet_HyperlinkClick(object sender, HyperlinkClickEventArgs e)
        {
            // Every hyperlink click is marked handled, so the control doesn't act on it.
            e.Handled = true;
        }

        #region IViewDisposable

        public IWorkbook Document => PART_Spreadsheet.Document;

        private void Dispose(bool disposing)
        {
            // Disposing twice is harmless: the first call disposes the view-wide subscriptions and
            // sets disposedValue, and later calls skip everything.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Dispose managed state (managed objects)
                    disposables.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
