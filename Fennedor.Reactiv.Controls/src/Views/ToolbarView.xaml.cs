/*
 * Lets a tools bar be dragged by touch or stylus across a canvas laid over a scatter view, snap to
 * a left dock, and open its flyouts beside it on the side facing the middle of the canvas. The
 * Loaded handler finds the scatter view, scales the popups and hooks the pointer handlers. It also
 * subscribes to view model properties that show or hide each flyout. A pointer down starts a drag,
 * each move goes through SetPosition, which debounces, snaps and re-places the submenus, and a
 * pointer up commits the dock state and fires the button under the pointer. PlaceTools computes
 * the dock points from the scatter view bounds, and BoundaryCheck clamps the result inside an
 * inset. The handlers share VirtualToolBarPos, toolsDockPos, DraggingTouchId and totalDeltaMoved,
 * so a drag must start with a pointer down before moves or an up have any effect.
 */
using ReactiveUI;
using Splat;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Input;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Controls.Events;
using Fennedor.Reactiv.Controls.Interfaces;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services;
using Fennedor.Views;

namespace Fennedor.Reactiv.Views;

public partial class ToolbarView : UserControl
{
    public enum PaginationBtnMode
    {
        Unselected,
        Selected1,
        Selected2
    }

    /// <summary>
    /// Hosting window, cached by HookWindowEvents; while it is null PlaceTools skips computing the
    /// dock points and leaves DockLeftPos and DockRightPos as they were.
    /// </summary>
    private Window? window;
    /// <summary>
    /// Collects the Rx subscriptions and interaction handler registrations made during the one-time
    /// initialization in ToolbarView_Loaded.
    /// </summary>
    private readonly CompositeDisposable disposables = new();
    /// <summary>
    /// Id of the pointer that owns the current drag, or -1 when no drag is running; only the first
    /// pointer down while it is -1 starts a drag, and later pointers are ignored until
    /// EndToolbarDrag resets it.
    /// </summary>
    private int DraggingTouchId = -1;
    /// <summary>
    /// Dock state decided by the latest SetPosition call (Left when within snap distance of
    /// DockLeftPos, otherwise Free); it reaches viewModel.ToolBarDockPos only in EndToolbarDrag.
    /// </summary>
    private ToolsViewModel.ToolsDockPos toolsDockPos;
    private ToolsViewModel viewModel;

    /// <summary>
    /// Previous pointer position in this control's coordinates, used to turn each move into a
    /// delta.
    /// </summary>
    private Point lastPos;
    private Point startDragPos;
    /// <summary>
    /// Unsnapped position that follows the pointer; while the toolbar is shown snapped at
    /// DockLeftPos this keeps moving, so dragging out of the snap zone resumes at the finger
    /// position rather than the dock point.
    /// </summary>
    private Point VirtualToolBarPos;
    /// <summary>
    /// True when the zoom indicator should follow the toolbar's top-left corner, which happens
    /// after a scale change that carries no zoom center.
    /// </summary>
    private bool moveZoomWithToolBar;

    public bool IsDragging { get; private set; }
    public Point DockLeftPos { get; private set; }
    public Point DockRightPos { get; private set; }

    /// <summary>
    /// Snap radius around DockLeftPos, set once at load from "1.5cm", which LengthConverter turns
    /// into about 56.7 device-independent units (96 per inch).
    /// </summary>
    private double ThresholdToolsSnapDist { get; set; }

    /// <summary>
    /// Guards the one-time setup in ToolbarView_Loaded so the popup sizes are not scaled again and
    /// handlers are not added twice when Loaded fires again.
    /// </summary>
    private bool initComplete = false;
    private ScatterView? scatterView;
    /// <summary>
    /// Set when the page previews popup content may have changed size, so its next opening forces a
    /// fresh measure and arrange.
    /// </summary>
    private bool updatePagePreviewLayout;
    /// <summary>
    /// Total distance the pointer has moved in the current drag; SetPosition ignores movement until
    /// this reaches 10.
    /// </summary>
    private double totalDeltaMoved = 0;

    public ToolbarView()
    {
        // InitializeComponent must run first so the named elements exist before the Loaded handler
        // uses them.
        InitializeComponent();
        Loaded += ToolbarView_Loaded;
        Unloaded += ToolbarView_Unloaded;
    }

    /// <summary>
    /// Returns the scatter view's area in ToolBarCanvas coordinates, shrunk by the margin. For
    /// example, a 1000x800 scatter view at canvas origin with a 50 margin gives (50, 50, 900, 700).
    /// Without a scatter view it returns an empty rect at the origin.
    /// </summary>
    private Rect GetBoundingRectangle(Thickness margin)
    {
        if (scatterView == null)
        {
            return new(0, 0, 0, 0);
        }

        Rect rectSView = new Rect(0, 0, scatterView.ActualWidth, scatterView.ActualHeight);

        // --- Apply margins relative to the Shell ---
        Rect finalBounds;
        if (ToolBarCanvas != null)
        {
            // Ensure elements are in the same visual tree before transforming
            PresentationSource? sourceShell = PresentationSource.FromVisual(scatterView);
            PresentationSource? sourceToolBar =
                PresentationSource.FromVisual(ToolBarCanvas);

            // Both visuals must share a presentation source, meaning they are in the same visual
            // tree, for TransformToVisual to relate their coordinates.
            if (sourceShell != null && sourceToolBar != null && sourceShell == sourceToolBar)
            {
                // Transform the *entire* proposed rectangle (from 0,0 to actual size) to ToolBarCanvas coordinates
                try
                {
                    finalBounds = scatterView.TransformToVisual(ToolBarCanvas).TransformBounds(rectSView);
                }
                catch (InvalidOperationException) // Handle cases where elements aren't connected/ready
                {
                    // Fallback: Use the size relative to the ToolBarCanvas itself
                    finalBounds = new(0, 0, ToolBarCanvas.ActualWidth, ToolBarCanvas.ActualHeight);
                }
            }
            else
            {
                // Fallback if elements are not connected: Use size-only, relative to ToolBarCanvas
                finalBounds = new(0, 0, ToolBarCanvas.ActualWidth, ToolBarCanvas.ActualHeight);
            }
        }
        else
        {
            // If no destination canvas is provided, just use the size-only rect.
            // The position relative to itself is (0,0).
            finalBounds = rectSView;
        }

        // Ensure margins don't make the rect invalid (width/height <= 0)
        double horizontalMargin = margin.Left + margin.Right;
        double verticalMargin = margin.Top + margin.Bottom;
        // A margin larger than the area would produce a negative width or height, so the unshrunk
        // bounds are returned instead; e.g. margins of 50+50 on a 90-wide area return the full 90.
        if (horizontalMargin > finalBounds.Width || verticalMargin > finalBounds.Height)
        {
            // Margins are too large for the calculated bounds, return bounds without margin
            return finalBounds;
        }

        return new(finalBounds.Left + margin.Left,
            finalBounds.Top + margin.Top,
            finalBounds.Width - horizontalMargin,
            finalBounds.Height - verticalMargin);
    }

    /// <summary>
    /// Clamps the toolbar to the scatter view area inset by 50 on each side and re-places the
    /// submenus. Canvas positions are written only when clamping changed them, but
    /// VirtualToolBarPos is always reset to the clamped point so the next drag starts from where
    /// the toolbar really is.
    /// </summary>
    private void BoundaryCheck()
    {
        Thickness margin = new Thickness(50);
        Point pos = new Point(Canvas.GetLeft(ToolBar), Canvas.GetTop(ToolBar));
        Size tbSize = new Size(ToolBar.ActualWidth, ToolBar.ActualHeight);
        Rect bounds = GetBoundingRectangle(margin);

        Point keepPos = KeepInBounds(pos, tbSize, bounds);

        if (keepPos != pos)
        {
            Canvas.SetLeft(ToolBar, keepPos.X);
            Canvas.SetTop(ToolBar, keepPos.Y);
        }

        VirtualToolBarPos = keepPos;
        PlaceSubMenus();
    }

    /// <summary>
    /// Clamps the provided position to stay within the specified bounds, accounting for the size of
    /// the element being positioned. If the element is larger than the bounds, it is placed at the
    /// top-left corner of the bounds.
    /// </summary>
    /// <param name="tbPosition">The desired top-left position of the element.</param>
    /// <param name="tbSize">The size of the element being positioned.</param>
    /// <param name="bounds">The boundaries within which the element should be kept.</param>
    /// <returns>
    /// A <see cref="Point"/> representing the adjusted position that ensures the element stays
    /// within the specified boundaries.
    /// </returns>
    private static Point KeepInBounds(Point tbPosition, Size tbSize, Rect bounds)
    {
        // The allowed range for the top-left corner is the bounds minus the element size, never
        // below zero. Example: bounds (50,50,900,700) and a 60x400 toolbar give a range of
        // (50,50,840,300); a position of (950,10) clamps to (890,50). With empty bounds the range
        // is zero-sized, so the result is the bounds' top-left corner.
        var boundWidth = Math.Max(tbSize.Width, bounds.Width);
        var boundHeight = Math.Max(tbSize.Height, bounds.Height);
        Rect bounds2 = new Rect(bounds.TopLeft, new Size(boundWidth - tbSize.Width, boundHeight - tbSize.Height));

        double x = Math.Max(Math.Min(tbPosition.X, bounds2.Right), bounds2.Left);
        double y = Math.Max(Math.Min(tbPosition.Y, bounds2.Bottom), bounds2.Top);
        
        return new(x, y);
    }

    /// <summary>
    /// Searches only the direct visual children, in index order, and returns the first one of type
    /// T; grandchildren are not examined. It returns null for a null element or when no child
    /// matches.
    /// </summary>
    private static T? FindFirstChild<T>(DependencyObject? element) where T : DependencyObject
    {
        if (element is null)
            return null;

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
        {
            T? childType = VisualTreeHelper.GetChild(element, i) as T;
            if (childType != null)
            {
                return childType;
            }
        }
        return null;
    }

    private ScatterView? GetScatterView()
    {
        // Takes the Grid ancestor named "ShellLayoutRoot" and returns its first direct ScatterView
        // child, or null when either one is not found.
        var shellGrid = Util.GetVisualAncestor<Grid>(this, "ShellLayoutRoot");
        return FindFirstChild<ScatterView>(shellGrid);
    }

    /// <summary>
    /// Detaches from the scatter view so it no longer calls into this control; Loaded looks it up
    /// and attaches again, and the rest of the setup is not repeated.
    /// </summary>
    private void ToolbarView_Unloaded(object sender, RoutedEventArgs e)
    {
        if (scatterView != null)
        {
            scatterView.SizeChanged -= ScatterView_SizeChanged;
            scatterView = null;
        }
    }

    /// <summary>
    /// The scatter view lookup runs on every load because the control may have been moved to
    /// another tree, while everything after the initComplete check runs only on the first load.
    /// </summary>
    private void ToolbarView_Loaded(object sender, RoutedEventArgs e)
    {
        scatterView = GetScatterView();
        if (scatterView != null)
        {
            scatterView.SizeChanged += ScatterView_SizeChanged;
        }

        if (initComplete)
        {
            // already init'd, no need to do it a second time.
            return;
        }
        initComplete = true;
        PlayerSettings? settings = Locator.Current.GetService<PlayerSettings>();
        // Multiplies the popup sizes by the UI scale factor; the initComplete guard above keeps
        // this from compounding on later loads.
        InkSizeColorPopup.Height *= settings.UIScaleFactor;
        PaginationPopup.Width *= settings.UIScaleFactor;
        PagePreviewsSubMenuPopup.Height *= settings.UIScaleFactor;

        Stopwatch? watch = Stopwatch.StartNew();

        // The view model is read from DataContext once, at first load; most of the setup below is
        // skipped when it is not a ToolsViewModel.
        viewModel = DataContext as ToolsViewModel;

        ThresholdToolsSnapDist = (double)new LengthConverter().ConvertFrom(null, System.Globalization.CultureInfo.GetCultureInfo("en"), "1.5cm");

        // Preview (tunnelling) events reach the toolbar before its child buttons. Because the
        // pointer-down handler marks the event handled, the buttons do not get the press, and
        // ToolBar_PreviewPointerUp fires them by hand instead.
        ToolBar.PreviewTouchDown += ToolBar_PreviewTouchDown;
        ToolBar.PreviewStylusDown += ToolBar_PreviewStylusDown;
        ToolBar.PreviewTouchMove += ToolBar_PreviewTouchMove;
        ToolBar.PreviewStylusMove += ToolBar_PreviewStylusMove;
        ToolBar.PreviewTouchUp += ToolBar_PreviewTouchUp;
        ToolBar.PreviewStylusUp += ToolBar_PreviewStylusUp;
        ToolBar.LostTouchCapture += ToolBar_LostTouchCapture;
        ToolBar.LostStylusCapture += ToolBar_LostStylusCapture;

        // The window must be hooked before PlaceTools, which computes the dock points only when
        // window is set.
        HookWindowEvents();
        PlaceTools(true);
        // Hooked after the initial placement so that placement does not trigger a second one
        // through this handler.
        ToolBar.SizeChanged += ToolBar_SizeChanged;

        if (viewModel is not null)
        {
            if (AppInfo.Instance is not null && !AppInfo.Instance.IsWallSku)
            {
                // When ProductSku changes to the value filtered here, a toolbar set to the left
                // dock is placed there again on the UI thread.
                AppInfo.Instance.WhenAnyValue(x => x.ProductSku)
                    .Where(x => x == ProductSku.Onehub)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(x =>
                    {
                        // Set the toolbar again based on it's position setting.
                        if (viewModel.ToolBarDockPos == ToolsViewModel.ToolsDockPos.Left)
                        {
                            PlaceTools(true);
                        }
                    })
                .DisposeWith(disposables);
            }

            // On entering the workspace, the default drawing tool comes from the settings, checked
            // in order: pen first, then highlighter, then laser pointer. When none is set,
            // LastSelectedDrawingTool keeps its value.
            Locator.Current.GetService<IShellContentViewModel>().WhenAnyValue(x => x.InWorkspace)
                .Subscribe((inWorkspace) =>
                {
                    if (inWorkspace)
                    {
                        if (settings.DefaultToPenScribble)
                        {
                            viewModel.LastSelectedDrawingTool = ToolsViewModel.InputMode.Pencil;
                        }
                        else if (settings.DefaultToHighlighterScribble)
                        {
                            viewModel.LastSelectedDrawingTool = ToolsViewModel.InputMode.Highlighter;
                        }
                        else if (settings.DefaultToLaserPointerScribble)
                        {
                            viewModel.LastSelectedDrawingTool = ToolsViewModel.InputMode.LaserPointer;
                        }
                    }
                }).DisposeWith(disposables);

            // Answers the clear-canvas confirmation with a message box placed at the center of
            // ClearBtn, translated into the shell layout root's coordinates. The output is true
            // only when OK is chosen.
            viewModel.ConfirmClearCanvas.RegisterHandler(async interaction =>
            {
                IShellContentView? shell = Locator.Current.GetService<IShellContentView>();
                var button = ClearBtn;
                var parentForLayout = shell.LayoutRoot;
                var localPoint = button.TranslatePoint(new Point(button.ActualWidth / 2, button.ActualHeight / 2), parentForLayout);
                var result = await new PopupMessageBox
                {
                    Title = LocalizationProviderHelper.GetLocalizedValue<string>("Delete"),
                    Text = LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure"),
                    UseButtonIcons = true,
                    MessageBoxButtons = StandardMessageBoxButton.OKCancel,
                    Placement = PlacementMode.Custom,
                    PlacementTarget = parentForLayout,
                    HorizontalOffset = localPoint.X,
                    VerticalOffset = localPoint.Y,
                }.ShowAsync();

                interaction.SetOutput(result == StandardMessageBoxResult.OK);
            }).DisposeWith(disposables);

            // Same pattern for removing page breaks, anchored at the center of
            // ClearPaginationButton and shown with a warning image.
            viewModel.ConfirmClearPagination.RegisterHandler(async interaction =>
            {
                IShellContentView? shell = Locator.Current.GetService<IShellContentView>();
                var button = ClearPaginationButton;
                var gridControl = shell.LayoutRoot;
                var localPoint = button.TranslatePoint(new Point(button.ActualWidth / 2, button.ActualHeight / 2), gridControl);
                var result = await new PopupMessageBox
                {
                    Title = LocalizationProviderHelper.GetLocalizedValue<string>("DeletePageBreaks"),
                    Text = LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure"),
                    MessageBoxButtons = StandardMessageBoxButton.OKCancel,
                    ImageKind = StandardMessageBoxImage.Warning,
                    Placement = PlacementMode.Custom,
                    PlacementTarget = gridControl,
                    HorizontalOffset = localPoint.X,
                    VerticalOffset = localPoint.Y,
                }.ShowAsync();

                interaction.SetOutput(result == StandardMessageBoxResult.OK);
            }).DisposeWith(disposables);

            // With no zoom center, the indicator becomes 1.5cm wide, sits at the toolbar's
            // top-left corner and follows it. With a center, it becomes 2.5cm (about 94.5 units)
            // and is centered horizontally on that point; e.g. a center x of 500 puts its left
            // edge near 452.8.
            MessageBus.Current.Listen<ScribbleContainerScaleChangedEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe((s) =>
                {
                    if (!s.ZoomCenter.HasValue)
                    {
                        ZoomIndicator.Width = (double)new LengthConverter().ConvertFrom(null, System.Globalization.CultureInfo.GetCultureInfo("en"), "1.5cm");
                        SetZoomIndicatorPos(Canvas.GetLeft(ToolBar), Canvas.GetTop(ToolBar));
                        moveZoomWithToolBar = true;
                    }
                    else
                    {
                        moveZoomWithToolBar = false;
                        ZoomIndicator.Width = (double)new LengthConverter().ConvertFrom(null, System.Globalization.CultureInfo.GetCultureInfo("en"), "2.5cm");
                        SetZoomIndicatorPos(s.ZoomCenter.Value.X - ZoomIndicator.Width * 0.5, s.ZoomCenter.Value.Y);
                    }
                }).DisposeWith(disposables);

            // Stores the center of the pagination export button, in this control's coordinates, in
            // the view model before closing any open popups.
            viewModel.BeginPaginationCommand.Subscribe((x) =>
            {
                var button = PaginationExport;
                var buttonCenter = button.TranslatePoint(new Point(button.ActualWidth / 2, button.ActualHeight / 2), this);
                viewModel.PaginationExportButtonPoint = buttonCenter;
                viewModel.CancelPopUps();
            }).DisposeWith(disposables);

            viewModel.Undo.Subscribe((x) => { viewModel.CancelPopUps(); }).DisposeWith(disposables);
            viewModel.Redo.Subscribe((x) => { viewModel.CancelPopUps(); }).DisposeWith(disposables);

            // Each flyout below follows the same pattern: make it visible and, if it has never
            // been laid out (zero actual size), force a measure, arrange and layout pass.
            // PlaceSubMenus needs real widths because left-side placement subtracts ActualWidth.
            // The arrange rect uses this control's DesiredSize, not the popup's.
            viewModel.WhenAnyValue(x => x.IsPenSettingsEnabled)
            .Subscribe((x) =>
            {
                if (x)
                {
                    InkSizeColorPopup.Visibility = Visibility.Visible;
                    if (InkSizeColorPopup.ActualWidth == 0 || InkSizeColorPopup.ActualHeight == 0)
                    {
                        InkSizeColorPopup.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
                        InkSizeColorPopup.Arrange(new(0, 0, DesiredSize.Width, DesiredSize.Height));
                        UpdateLayout();
                    }
                    PlaceSubMenus();
                }
                else
                {
                    InkSizeColorPopup.Visibility = Visibility.Collapsed;
                }
            }).DisposeWith(disposables);

            // The popup's width may only become known after layout, so the submenus are placed
            // again once it is non-zero.
            InkSizeColorPopup.WhenAnyValue(x => x.ActualWidth)
                .Subscribe((x) =>
                {
                    if (x > 0)
                    {
                        PlaceSubMenus();
                    }
                }).DisposeWith(disposables);

            viewModel.WhenAnyValue(x => x.PaginationSelected)
                .Subscribe((x) =>
                {
                    if (x)
                    {
                        PaginationPopup.Visibility = Visibility.Visible;
                        if (PaginationPopup.ActualWidth == 0 || PaginationPopup.ActualHeight == 0)
                        {
                            PaginationPopup.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
                            PaginationPopup.Arrange(new(0, 0, DesiredSize.Width, DesiredSize.Height));
                            UpdateLayout();
                        }
                        PlaceSubMenus();
                    }
                    else
                    {
                        PaginationPopup.Visibility = Visibility.Collapsed;
                    }
                }).DisposeWith(disposables);

            viewModel.WhenAnyValue(x => x.AddingPaginationPageEnabled)
            .Subscribe((x) =>
            {
                if (x)
                {
                    PageRatioSubMenuPopup.Visibility = Visibility.Visible;
                    if (PageRatioSubMenuPopup.ActualWidth == 0 || PageRatioSubMenuPopup.ActualHeight == 0)
                    {
                        PageRatioSubMenuPopup.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
                        PageRatioSubMenuPopup.Arrange(new(0, 0, DesiredSize.Width, DesiredSize.Height));
                        UpdateLayout();
                    }
                    PlaceSubMenus();
                }
                else
                {
                    PageRatioSubMenuPopup.Visibility = Visibility.Collapsed;
                }
            }).DisposeWith(disposables);

            viewModel.WhenAnyValue(x => x.PaginationPagesPreviewSelected)
            .Subscribe((x) =>
            {
                if (x)
                {
                    PagePreviewsSubMenuPopup.Visibility = Visibility.Visible;
                    // The page previews popup is also re-measured when updatePagePreviewLayout is
                    // set, because a change in page count or app can change its size while
                    // ActualWidth stays non-zero.
                    if (updatePagePreviewLayout || PagePreviewsSubMenuPopup.ActualWidth == 0 || PagePreviewsSubMenuPopup.ActualHeight == 0)
                    {
                        PagePreviewsSubMenuPopup.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
                        PagePreviewsSubMenuPopup.Arrange(new(0, 0, DesiredSize.Width, DesiredSize.Height));
                        UpdateLayout();
                        updatePagePreviewLayout = false;
                    }
                    PlaceSubMenus();
                }
                else
                {
                    PagePreviewsSubMenuPopup.Visibility = Visibility.Collapsed;
                }
            }).DisposeWith(disposables);

            // Toggling debug strokes recomputes the dock points and re-places the submenus, but
            // placeTools is false, so the toolbar is not moved to a dock.
            viewModel.WhenAnyValue(x => x.ShowDebugStrokes)
            .Subscribe((x) =>
            {
                PlaceTools();
            }).DisposeWith(disposables);

            viewModel.SaveCommand.Subscribe((x) =>
            {
                viewModel.CancelPopUps();
            }).DisposeWith(disposables);

            viewModel.ClearAll.Subscribe((x) =>
            {
                viewModel.CancelPopUps();
            }).DisposeWith(disposables);

            // Opening zoom also shows the page previews popup if previews were already selected.
            // Closing zoom deselects the previews and clears every popup flag through
            // CancelOpenPopups.
            viewModel.WhenAnyValue(x => x.ZoomSelected)
            .Subscribe((x) =>
            {
                if (x)
                {
                    if (viewModel.PaginationPagesPreviewSelected)
                    {
                        PagePreviewsSubMenuPopup.Visibility = Visibility.Visible;
                    }
                    ZoomFlyout.Visibility = Visibility.Visible;
                    if (ZoomFlyout.ActualWidth == 0 || ZoomFlyout.ActualHeight == 0)
                    {
                        ZoomFlyout.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
                        ZoomFlyout.Arrange(new(0, 0, DesiredSize.Width, DesiredSize.Height));
                        UpdateLayout();
                    }
                    PlaceSubMenus();
                }
                else
                {
                    ZoomFlyout.Visibility = Visibility.Collapsed;
                    viewModel.PaginationPagesPreviewSelected = false;
                    CancelOpenPopups();
                }
            }).DisposeWith(disposables);

            // Switching to the app filtered here marks the page previews for re-layout and closes
            // all popups.
            AppInfo.Instance.WhenAnyValue(x => x.CurrentApp).Where(x => x == AppID.Player).Subscribe((x) =>
            {
                updatePagePreviewLayout = true;
                CancelOpenPopups();
            }).DisposeWith(disposables);

            // A change in the pagination page count only marks the previews popup for re-measure
            // at its next opening.
            viewModel.WhenAnyValue(x => x.ToolsPaginationViewModel.Pages.Count).Subscribe((x) =>
            {
                updatePagePreviewLayout = true;
            }).DisposeWith(disposables);
        }
    }

    /// <summary>
    /// When the scatter view resizes, a docked toolbar is moved to its recomputed dock point, and a
    /// free one only gets clamped.
    /// </summary>
    private void ScatterView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (viewModel is not null)
        {
            if (viewModel.ToolBarDockPos != ToolsViewModel.ToolsDockPos.Free)
            {
                PlaceTools(true);
            }
        }
        BoundaryCheck();
    }

    /// <summary>
    /// Caches the hosting window and subscribes to its size changes once; Window.GetWindow returns
    /// null when the control is not yet in a window, and then nothing is hooked.
    /// </summary>
    private void HookWindowEvents()
    {
        if (window == null)
        {
            window = Window.GetWindow(this);
            if (window is not null)
            {
                window.SizeChanged += Window_SizeChanged;
            }
        }
    }

    /// <summary>
    /// Reverses HookWindowEvents and clears the cache so a later hook looks the window up again.
    /// </summary>
    private void UnhookWindowEvents()
    {
        if (window is not null)
        {
            window.SizeChanged -= Window_SizeChanged;
            window = null;
        }
    }

    /// <summary>
    /// Translates the point from this control's coordinates into each button's space and hit-tests
    /// it, returning the first button in the enumeration that contains the point, or null when none
    /// does.
    /// </summary>
    private ButtonBase? GetToolbarButtonAtPoint(Point point)
    {
        foreach (var button in ToolBar.VisualTreeDescendants().OfType<ButtonBase>())
        {
            var locationRelativeToButton = this.TranslatePoint(point, button);
            if (VisualTreeHelper.HitTest(button, locationRelativeToButton) != null)
                return button;
        }

        return null;
    }

    /// <summary>
    /// Reproduces a click for a button that never received the press. It returns true when
    /// something was done, and false for a plain Button without a command or for any other
    /// ButtonBase.
    /// </summary>
    private bool FireButton(ButtonBase buttonBase)
    {
        if (buttonBase is Button button)
        {
            if (button.Command != null)
            {
                button.Command.Execute(button.CommandParameter);
                return true;
            }
        }

        // RadioButton derives from ToggleButton, so it must be tested before the ToggleButton
        // branch. Here a checked radio button is unchecked (or set to null when three-state), and
        // its command runs after the state change.
        if (buttonBase is RadioButton radioButton)
        {
            if (radioButton.IsChecked == true)
            {
                radioButton.IsChecked = radioButton.IsThreeState ? null : false;
            }
            else
            {
                radioButton.IsChecked = true;
            }

            radioButton.Command?.Execute(radioButton.CommandParameter);
            return true;
        }

        // A ToggleButton with a command only runs the command and leaves IsChecked alone; without
        // a command it cycles checked to unchecked (or null when three-state), and anything else
        // to checked.
        if (buttonBase is ToggleButton toggleButton)
        {
            if (toggleButton.Command != null)
            {
                toggleButton.Command.Execute(toggleButton.CommandParameter);
            }
            else
            {
                if (toggleButton.IsChecked == true)
                {
                    toggleButton.IsChecked = toggleButton.IsThreeState ? null : false;
                }
                else
                {
                    toggleButton.IsChecked = true;
                }
            }

            return true;
        }

        return false;
    }

    private void ToolBar_PreviewTouchDown(object sender, TouchEventArgs e) => ToolBar_PreviewPointerDown(sender, new ReactivPointerArgs(e));

    private void ToolBar_PreviewStylusDown(object sender, StylusDownEventArgs e)
    {
        // Stylus events are forwarded only when InputHelpers.IsStylus accepts the device.
        if (InputHelpers.IsStylus(e.StylusDevice))
            ToolBar_PreviewPointerDown(sender, new ReactivPointerArgs(e));
    }

    /// <summary>
    /// Starts a drag for the first pointer only. It records the pointer and toolbar positions,
    /// resets the debounce total and captures the device so moves outside the toolbar still arrive.
    /// Marking the event handled stops the child buttons from acting on the press.
    /// </summary>
    private void ToolBar_PreviewPointerDown(object sender, ReactivPointerArgs e)
    {
        if (DraggingTouchId == -1)
        {
            DraggingTouchId = e.Id;
            IsDragging = true;
            lastPos = e.GetPosition(this);
            VirtualToolBarPos = new Point(Canvas.GetLeft(ToolBar), Canvas.GetTop(ToolBar));
            startDragPos = VirtualToolBarPos;
            viewModel.SmartInsertActivated = false;
            totalDeltaMoved = 0;

            if (e.Device is TouchDevice touchDevice)
                ToolBar.CaptureTouch(touchDevice);
            else if (e.Device is StylusDevice stylusDevice)
                ToolBar.CaptureStylus();

            e.Handled = true;
        }
    }

    private void ToolBar_PreviewTouchMove(object sender, TouchEventArgs e) => ToolBar_PreviewPointerMove(sender, new ReactivPointerArgs(e));

    private void ToolBar_PreviewStylusMove(object sender, StylusEventArgs e)
    {
        if (InputHelpers.IsStylus(e.StylusDevice))
            ToolBar_PreviewPointerMove(sender, new ReactivPointerArgs(e));
    }

    /// <summary>
    /// Moves from any pointer other than the one that started the drag are ignored. The delta is
    /// measured from the previous move, so SetPosition applies relative steps.
    /// </summary>
    private void ToolBar_PreviewPointerMove(object sender, ReactivPointerArgs e)
    {
        if (DraggingTouchId == e.Id)
        {
            Point currentPos = e.GetPosition(this);
            Vector delta = (currentPos - lastPos);
            lastPos = currentPos;
            SetPosition(delta);
        }
    }

    private void ToolBar_PreviewTouchUp(object sender, TouchEventArgs e) => ToolBar_PreviewPointerUp(sender, new ReactivPointerArgs(e));

    private void ToolBar_PreviewStylusUp(object sender, StylusEventArgs e)
    {
        if (InputHelpers.IsStylus(e.StylusDevice))
            ToolBar_PreviewPointerUp(sender, new ReactivPointerArgs(e));
    }

    /// <summary>
    /// The drag pointer's release ends the drag, releases capture and then fires the button under
    /// the release point, whether or not the toolbar moved.
    /// </summary>
    private void ToolBar_PreviewPointerUp(object sender, ReactivPointerArgs e)
    {
        if (DraggingTouchId == e.Id)
        {
            EndToolbarDrag();
            if (e.Device is StylusDevice || e.Device is TouchDevice)
            {
                if (e.Device is TouchDevice touchDevice)
                    ToolBar.ReleaseTouchCapture(touchDevice);
                ToolBar.ReleaseStylusCapture();

                Point currentPos = e.GetPosition(this);
                ButtonBase? buttonBase = GetToolbarButtonAtPoint(currentPos);
                if (buttonBase != null)
                {
                    FireButton(buttonBase);
                }
            }
        }
    }

    private void ToolBar_LostStylusCapture(object sender, StylusEventArgs e)
    {
        // A lost capture ends the drag without firing a button; the source check ignores events
        // raised by child elements.
        if (e.Source == ToolBar)
            EndToolbarDrag();
    }

    private void ToolBar_LostTouchCapture(object sender, TouchEventArgs e)
    {
        if (e.Source == ToolBar)
            EndToolbarDrag();
    }

    /// <summary>
    /// The dock position is written back when the drag ended on a dock, or when the toolbar was
    /// moved past the debounce and dropped Free. A tap leaves viewModel.ToolBarDockPos unchanged.
    /// </summary>
    private void EndToolbarDrag()
    {
        // Example: a drag that snapped to the left dock commits Left at any distance, while a Free
        // drop commits only if the total movement reached 10.
        if (toolsDockPos != ToolsViewModel.ToolsDockPos.Free || totalDeltaMoved >= 10)
        {
            viewModel.ToolBarDockPos = toolsDockPos;
        }
        DraggingTouchId = -1;
        IsDragging = false;
        // Re-enables hit testing on MainToolsButtons and clamps the dropped toolbar inside the
        // inset bounds.
        MainToolsButtons.IsHitTestVisible = true;
        BoundaryCheck();
    }

    /// <summary>
    /// With no delta, the current VirtualToolBarPos is checked again for snapping (PlaceTools calls
    /// it this way). With a delta, movement is added to totalDeltaMoved, and steps taken before it
    /// reaches 10 are discarded, not saved. Example: moves of 4, 4 and 4 give totals of 4, 8 and
    /// 12, and only the third step of 4 moves the toolbar.
    /// </summary>
    private void SetPosition(Vector? _delta = null)
    {
        Vector delta = new();
        if (_delta is null)
        {
            // Force position if delta is null.
        }
        else
        {
            delta = _delta.Value;
            totalDeltaMoved += delta.Length;
            if (totalDeltaMoved < 10) // Debounce noise. Less than 5 is too noisy and affects touch interaction.  
                return;
        }

        VirtualToolBarPos = new(VirtualToolBarPos.X + delta.X, VirtualToolBarPos.Y + delta.Y);

        // Only the left dock is tested for snapping: the toolbar is shown at DockLeftPos when
        // VirtualToolBarPos is within ThresholdToolsSnapDist of it, otherwise at
        // VirtualToolBarPos.
        double dlLeft = Point.Subtract(VirtualToolBarPos, DockLeftPos).Length;

        if (dlLeft < ThresholdToolsSnapDist)
        {
            Canvas.SetLeft(ToolBar, DockLeftPos.X);
            Canvas.SetTop(ToolBar, DockLeftPos.Y);
            toolsDockPos = ToolsViewModel.ToolsDockPos.Left;
        }
        else
        {
            Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
            Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);
            toolsDockPos = ToolsViewModel.ToolsDockPos.Free;
        }
        PlaceSubMenus();
    }

    /// <summary>
    /// Clearing these flags makes their subscriptions in ToolbarView_Loaded collapse the matching
    /// popups.
    /// </summary>
    private void CancelOpenPopups()
    {
        viewModel.IsPenSettingsEnabled = false;
        viewModel.PaginationSelected = false;
        viewModel.SmartInsertActivated = false;
        viewModel.ZoomSelected = false;
    }

    /// <summary>
    /// Same reaction as a scatter view resize: re-dock when docked, then clamp.
    /// </summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (viewModel is not null)
        {
            if (viewModel.ToolBarDockPos != ToolsViewModel.ToolsDockPos.Free)
            {
                PlaceTools(true);
            }
        }
        BoundaryCheck();
    }

    /// <summary>
    /// Re-docks after the toolbar's own size changes. It is skipped before initialization, without
    /// a view model or window, during a drag, and for a free toolbar, whose position is kept.
    /// </summary>
    private void ToolBar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!initComplete)
        {
            return;
        }

        if (viewModel is null || window is null)
        {
            return;
        }
        // Check if the toolbar is currently being moved.
        if (IsDragging)
        {
            return;
        }

        if (viewModel.ToolBarDockPos == ToolsViewModel.ToolsDockPos.Free)
        {
            return;
        }

        PlaceTools(true);
        BoundaryCheck();
    }

    /// <summary>
    /// Computes both dock points 1.5cm inside the scatter view bounds and, when placeTools is true,
    /// moves the toolbar to the view model's dock (any value other than Left goes to the right
    /// dock). Example: bounds (0,0,1200,800) and a 60x400 toolbar give DockLeftPos (56.7,200) and
    /// DockRightPos (1083.3,200). It then calls SetPosition with no delta, which updates
    /// toolsDockPos and snaps a position near DockLeftPos onto it.
    /// </summary>
    private void PlaceTools(bool placeTools = false)
    {
        var oneCmToPixelsToolsBarOffset = (double)new LengthConverter().ConvertFrom(null, System.Globalization.CultureInfo.GetCultureInfo("en"), "1.5cm");

        if (window is not null)
        {
            var settings = Locator.Current.GetService<PlayerSettings>();
            Rect boundingBox = GetBoundingRectangle(new Thickness(0, 0, 0, 0));
            var x1 = boundingBox.Left;
            var y1 = boundingBox.Top;
            var cheight = boundingBox.Height;
            var cwidth = boundingBox.Width;

            // Fallback to full visual bounds if scatterview bounds are not available (grid not filled at startup up).
            if ((cheight <= 0) || (cwidth <= 0))
            {
                x1 = 0;
                y1 = 0;
                cheight = ToolBarCanvas?.ActualHeight ?? 0;
                cwidth = ToolBarCanvas?.ActualWidth ?? 0;
                if ((cheight <= 0) || (cwidth <= 0))
                {
                    cheight = window.ActualHeight;
                    cwidth = window.ActualWidth;
                }
            }

            var tbHalfHeight = ToolBar.ActualHeight * 0.5;
            var canvasCenterY = (y1 + cheight * 0.5) - tbHalfHeight;
            var centerY = canvasCenterY;

            // In wall mode, default Scribble Toolbar vertical placement can be customized.
            if ((AppInfo.Instance is not null) && AppInfo.Instance.IsWallSku)
            {
                // In wall mode the dock height moves down by a share of the area height. Example:
                // height 800 with ratio 0.2 and a 400-tall toolbar gives 200 + 160 - 200 = 160. An
                // unset setting uses 0.20, and negative ratios are raised to 0.
                double wallRatio = settings is not null ? settings.WallScribbleToolbarDefaultOffsetRatio : 0.20; // 20% below vertical center when unset
                if (wallRatio < 0)
                {
                    wallRatio = 0;
                }

                centerY = canvasCenterY + (cheight * wallRatio);
                centerY -= ToolBar.ActualHeight * 0.5;
            }

            DockLeftPos = new(x1 + oneCmToPixelsToolsBarOffset, centerY);
            DockRightPos = new((x1 + cwidth) - (oneCmToPixelsToolsBarOffset + ToolBar.ActualWidth), centerY);

            if (placeTools)
            {
                if (viewModel.ToolBarDockPos == ToolsViewModel.ToolsDockPos.Left)
                {
                    VirtualToolBarPos = DockLeftPos;
                    startDragPos = VirtualToolBarPos;

                    Canvas.SetTop(ToolBar, DockLeftPos.Y);
                    Canvas.SetLeft(ToolBar, DockLeftPos.X);
                }
                else
                {
                    VirtualToolBarPos = DockRightPos;
                    startDragPos = VirtualToolBarPos;

                    Canvas.SetTop(ToolBar, DockRightPos.Y);
                    Canvas.SetLeft(ToolBar, DockRightPos.X);
                }
            }
            SetPosition();
        }
        PlaceSubMenus();
    }

    /// <summary>
    /// Opens the flyouts to the right when the toolbar's left edge is in the left half of the
    /// container, otherwise to the left. Example: in a 1200-wide canvas a toolbar at x 56.7 and 60
    /// wide puts them at x 116.7. Each flyout is aligned vertically with the top of its button,
    /// translated into canvas coordinates.
    /// </summary>
    private void PlaceSubMenus()
    {
        if (ToolBar is null)
        {
            return;
        }

        bool rightSide = true;
        var currentPosX = Canvas.GetLeft(ToolBar);
        // Determine the width: use ToolBarCanvas if available, otherwise fallback to window.
        double containerWidth = ((ToolBarCanvas.ActualWidth > 0)
            ? ToolBarCanvas.ActualWidth
            : window.ActualWidth);
        // The left edge decides the side, so a toolbar that straddles the middle counts as being
        // on the left half until its left edge passes it.
        if (currentPosX > (containerWidth * 0.5))
        {
            rightSide = false;
        }

        if (moveZoomWithToolBar)
        {
            SetZoomIndicatorPos(currentPosX, Canvas.GetTop(ToolBar));
        }
        // --- Set Pen submenu
        Point penLocation = PenSettingsBtn.TranslatePoint(new Point(0, 0), ToolBarCanvas);
        Point paginationLocation = ToggleButton_Pagination.TranslatePoint(new Point(0, 0), ToolBarCanvas);
        Point paginationFlyoutLocation = AddPaginationToggleButton.TranslatePoint(new Point(0, 0), ToolBarCanvas);
        Point paginationPagesPreviewFlyoutLocation = PaginationPagesPreviewToggleButton.TranslatePoint(new Point(0, 0), ToolBarCanvas);
        Point zoomPaginationPagesPreviewFlyoutLocation = ZoomPaginationPagesPreviewToggleButton.TranslatePoint(new Point(0, 0), ToolBarCanvas);
        Point zoomButtonLocation = ZoomButton.TranslatePoint(new Point(0, 0), ToolBarCanvas);

        if (rightSide)
        {
            //Place popups in the right side:
            Canvas.SetLeft(InkSizeColorPopup, currentPosX + ToolBar.ActualWidth);
            Canvas.SetTop(InkSizeColorPopup, penLocation.Y);

            Canvas.SetLeft(PaginationPopup, currentPosX + ToolBar.ActualWidth);
            Canvas.SetTop(PaginationPopup, paginationLocation.Y);

            Canvas.SetLeft(PageRatioSubMenuPopup, currentPosX + ToolBar.ActualWidth + PaginationPopup.ActualWidth);
            Canvas.SetTop(PageRatioSubMenuPopup, paginationFlyoutLocation.Y);

            // On the right side, the page previews popup sits beside the pagination popup when
            // that is visible, otherwise beside the zoom flyout if it is visible, and otherwise
            // keeps its last position. The left side always offsets it by the pagination popup's
            // width.
            if (PaginationPopup.Visibility == Visibility.Visible)
            {
                Canvas.SetLeft(PagePreviewsSubMenuPopup, currentPosX + ToolBar.ActualWidth + PaginationPopup.ActualWidth);
                Canvas.SetTop(PagePreviewsSubMenuPopup, paginationPagesPreviewFlyoutLocation.Y);
            }
            else if (ZoomFlyout.Visibility == Visibility.Visible)
            {
                Canvas.SetLeft(PagePreviewsSubMenuPopup, currentPosX + ToolBar.ActualWidth + ZoomFlyout.ActualWidth);
                Canvas.SetTop(PagePreviewsSubMenuPopup, zoomPaginationPagesPreviewFlyoutLocation.Y);
            }

            Canvas.SetLeft(ZoomFlyout, currentPosX + ToolBar.ActualWidth);
            Canvas.SetTop(ZoomFlyout, zoomButtonLocation.Y);
        }
        else
        {
            // Place popups in the left side:
            Canvas.SetLeft(InkSizeColorPopup, currentPosX - InkSizeColorPopup.ActualWidth);
            Canvas.SetTop(InkSizeColorPopup, penLocation.Y);

            Canvas.SetLeft(PaginationPopup, currentPosX - PaginationPopup.ActualWidth);
            Canvas.SetTop(PaginationPopup, paginationLocation.Y);

            Canvas.SetLeft(PageRatioSubMenuPopup, currentPosX - PaginationPopup.ActualWidth - PageRatioSubMenuPopup.ActualWidth);
            Canvas.SetTop(PageRatioSubMenuPopup, paginationFlyoutLocation.Y);

            Canvas.SetLeft(PagePreviewsSubMenuPopup, currentPosX - (PaginationPopup.ActualWidth + PagePreviewsSubMenuPopup.ActualWidth));
            Canvas.SetTop(PagePreviewsSubMenuPopup, paginationPagesPreviewFlyoutLocation.Y);

            Canvas.SetLeft(ZoomFlyout, currentPosX - ZoomFlyout.ActualWidth);
            Canvas.SetTop(ZoomFlyout, zoomButtonLocation.Y);
        }
        // Runs layout now so the new canvas positions are applied before the caller continues.
        UpdateLayout();
    }

    private void SetZoomIndicatorPos(double posX, double posY)
    {
        Canvas.SetLeft(ZoomIndicator, posX);
        Canvas.SetTop(ZoomIndicator, posY);
    }
}
