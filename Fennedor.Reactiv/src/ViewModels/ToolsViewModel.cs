/*
 * Holds the state of a drawing toolbar (the active ink tool, its colours and sizes, page-ratio
 * choices, pop-up flags and debug switches) and turns that state into one shared WPF
 * DrawingAttributes object. The constructor builds the swatch, size and ratio lists from
 * PlayerSettings, creates the commands, and wires WhenAnyValue subscriptions so that setting one
 * property cascades into others. For example, a mode command sets CurrentSelectedMode, which sets
 * the four tool flags, which reapply colour and size to DrawingAttributes. Clear confirmations go
 * out through ReactiveUI Interactions that a view answers. A confirmed canvas clear is signalled
 * on ConfirmClearCanvasObservable. Subscriptions and commands are gathered in one
 * CompositeDisposable that Dispose releases.
 */
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using Fennedor.Helpers;
using Fennedor.Input.Utility;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Exposes toolbar state as ReactiveObject properties for binding. Each settable property
    /// raises a change notification only when the value really changes, so assigning the same value
    /// again triggers none of the constructor's subscriptions.
    /// </summary>
    public class ToolsViewModel : ReactiveObject, IEnableLogger, IDisposable
    {
        private const double DEFAULT_PEN_SIZE = 20d;
        /// <summary>
        /// Passed to WebHelpLaunchService.ShowHelp each time HelpCommand runs.
        /// </summary>
        private const string HelpUrl = "https://help.example/docs/tutorials/scribble/canvas-toolbar/";

        /// <summary>
        /// Collects the subscriptions, commands and property helpers the constructor creates, so
        /// Dispose can release them in one call.
        /// </summary>
        private readonly CompositeDisposable disposables;
        /// <summary>
        /// The single attribute set shared by pen, highlighter and laser pointer. Each tool
        /// rewrites its colour and size on this object rather than owning a copy.
        /// </summary>
        private DrawingAttributes drawingAttributes;
        private ObservableCollection<ColorSwatches> colors;
        private ObservableCollection<double> penSizes;
        private ObservableCollection<double> _HighlighterSizes;
        private ObservableCollection<PenMode> penModes;
        private ColorSwatches selectedPenColor;
        private double selectedPenSize;
        private ColorSwatches selectedHighlighterColor;
        private double selectedHighlighterSize;
        private ColorSwatches selectedLaserPointerColor;
        private double selectedLaserPointerSize;
        private int pageSelectedIndex;
        private PaginationRatio selectedRatio;
        private bool smartInsertActivated;
        private bool canSavePaginationPages;
        private bool isPenSettingsEnabled;
        /// <summary>
        /// Backing helpers for the read-only IsFauxInkMode and IsFauxEraseMode, computed from
        /// FauxPenMode and CurrentSelectedMode.
        /// </summary>
        private ObservableAsPropertyHelper<bool> isFauxInkMode;
        private ObservableAsPropertyHelper<bool> isFauxEraseMode;
        private bool undoEnabled;
        private bool redoEnabled;
        private PaginationViewModel toolsPaginationViewModel;
        private bool penSizeCounterScaling;
        private bool fauxPenMode;
        private bool paginationPreviewsEnabled;
        private bool paginationPagesPreviewSelected;
        private bool paginationRatioEnabled;
        private bool penSelected;
        private bool highlighterSelected;
        private bool eraserSelected;
        private bool laserPointerSelected;
        private InputMode currentSelectedMode;
        /// <summary>
        /// Updated for Pencil, Highlighter and LaserPointer but not for Eraser, so it remembers the
        /// tool to return to after erasing.
        /// </summary>
        private InputMode lastSelectedDrawingTool;
        private bool noteSelected;
        private bool noteSelectedLock;
        private bool textSelected;
        private bool paginationEnabled;
        private bool addingPaginationPageEnabled;
        public bool lassoSelected;
        private bool bareBonesMode;
        private bool showWebRTCDebug;
        private bool showDebugTools;
        private bool showOriginalInputPoints;
        private bool showBezierPoints;
        private bool useStrokeCurveFitting;
        private double timeBetweenStrokeInputPoints;
        private ToolsDockPos toolBarDockPos;
        private bool zoomSelected;

        /// <summary>
        /// Filled from the pen swatches in the constructor, so the highlighter picker offers the
        /// same six colours.
        /// </summary>
        private ObservableCollection<ColorSwatches> highlightColors = new ObservableCollection<ColorSwatches>();
        /// <summary>
        /// The constructor replaces this initial value with the laser pointer delay from
        /// PlayerSettings.
        /// </summary>
        private int unfurlDelayTime = 2000;
        private ObservableCollection<PaginationRatio> pageRatiosList = new ObservableCollection<PaginationRatio>();
        private ObservableCollection<PageRatioStrings> pageRatioStringsList = new ObservableCollection<PageRatioStrings>();
        /// <summary>
        /// Emits a delay in milliseconds to subscribers of CloseZoom; FadeAndCloseZoom is the only
        /// code here that emits on it.
        /// </summary>
        private Subject<int> closeZoom = new Subject<int>();
        /// <summary>
        /// Asked by ClearAllAsync; a view registers the handler that returns whether the user
        /// confirmed.
        /// </summary>
        private Interaction<Unit, bool> confirmClearCanvas = new Interaction<Unit, bool>();
        /// <summary>
        /// Emits once per confirmed canvas clear; subscribers to ConfirmClearCanvasObservable do
        /// the clearing.
        /// </summary>
        private Subject<Unit> confirmClearCanvasSubject = new Subject<Unit>();
        private Interaction<Unit, bool> confirmClearPagination = new Interaction<Unit, bool>();
        private bool enableExtendedDebugControls = true;
        private bool useBezier = true;
        private int bezierSteps = 2;
        private int bezierPointInterval = 4;
        /// <summary>
        /// Starts at 1, so the division in CreateStickyNoteAsync changes nothing until
        /// SetZoomDisplay is called. It must stay nonzero because drop coordinates are divided by
        /// it.
        /// </summary>
        private double currentZoomValue = 1d;

        public PaginationViewModel ToolsPaginationViewModel
        {
            get { return toolsPaginationViewModel; }
            set { this.RaiseAndSetIfChanged(ref toolsPaginationViewModel, value); }
        }

        public bool UndoEnabled
        {
            get { return undoEnabled; }
            set { this.RaiseAndSetIfChanged(ref undoEnabled, value); }
        }

        public bool RedoEnabled
        {
            get { return redoEnabled; }
            set { this.RaiseAndSetIfChanged(ref redoEnabled, value); }
        }

        public AppInfo AppInfo { get; } = Fennedor.Reactiv.AppInfo.Instance;

        /// <summary>
        /// Renames the ratio rows in place for the current culture. It pairs row i of
        /// PageRatioStringsList with the i-th value of the PaginationRatio enum and falls back to
        /// the enum name when no localised text exists. The names are set on the existing
        /// PageRatioStrings objects, so bound views update through their change notification and
        /// the list is not rebuilt.
        /// </summary>
        public void UpdatePaginationToolbarText()
        {
            PaginationRatio[] ratios = (PaginationRatio[])Enum.GetValues(typeof(PaginationRatio));
            for (int i = 0; i < PageRatioStringsList.Count; i++)
            {
                string localizedName = LocalizationProviderHelper.GetLocalizedValue<string>(ratios[i].ToString());
                if (!string.IsNullOrEmpty(localizedName))
                {
                    PageRatioStringsList[i].Name = localizedName;
                }
                else
                {
                    PageRatioStringsList[i].Name = ratios[i].ToString();
                }
            }
        }

        public ToolsViewModel()
        {
            disposables = new CompositeDisposable();
            penModes = new ObservableCollection<PenMode>();
            // PlayerSettings must be registered with the Splat locator before construction,
            // because its members are read right away. Order in this constructor matters:
            // WhenAnyValue emits the current value the moment it is subscribed, so each
            // subscription below acts once during construction.
            PlayerSettings playerSettings = Locator.Current.GetService<PlayerSettings>();
            ToolBarDockPos = playerSettings.ToolBarPos;

            // Builds PageRatiosList and PageRatioStringsList side by side, so index i in one
            // describes the same ratio as index i in the other. PageRatioSelectedIndex relies on
            // this pairing to pick from PageRatiosList.
            foreach (PaginationRatio ratio in (PaginationRatio[])Enum.GetValues(typeof(PaginationRatio)))
            {
                // None and Full (negative, so last in Enum.GetValues order) mark pages, not sizes to pick: they have no lookup entry.
                if (!PaginationViewModel.PaginationRatioLookUp.ContainsKey(ratio)) continue;
                PageRatiosList.Add(ratio);
                string localizedName = LocalizationProviderHelper.GetLocalizedValue<string>(ratio.ToString());
                string regionIcon = "";
                int ratioValue = (int)ratio;
                // A ratio whose numeric value is 0 gets no icon. Any other value gets one of three
                // images by range: 1 to 7, 8 to 11, or everything else.
                if (ratioValue != 0)
                {
                    if (ratioValue >= 1 && ratioValue <= 7)
                    {
                        regionIcon = "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/USFlag.png";
                    }
                    else if (ratioValue >= 8 && ratioValue <= 11)
                    {
                        regionIcon = "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/EUFlag.png";
                    }
                    else
                    {
                        regionIcon = "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/monitor.png";
                    }
                }
                // Falls back to the enum name when localisation returns null or empty. Item2 of
                // the lookup entry supplies the size text shown beside the name.
                if (!string.IsNullOrEmpty(localizedName))
                {
                    PageRatioStringsList.Add(new PageRatioStrings(localizedName, PaginationViewModel.PaginationRatioLookUp[ratio].Item2, regionIcon));
                }
                else
                {
                    PageRatioStringsList.Add(new PageRatioStrings(ratio.ToString(), PaginationViewModel.PaginationRatioLookUp[ratio].Item2, regionIcon));
                }
            }

            // Re-runs the renaming on each culture emission, for the life of this view model.
            LocalizationProviderHelper.Instance.CurrentCultureObservable
                .SubscribeOn(RxApp.MainThreadScheduler)
                .Subscribe(culture => UpdatePaginationToolbarText())
                .DisposeWith(disposables);

            PageRatioSelectedIndex = 0;
            // This value holds only until the PageRatioSelectedIndex subscription is attached
            // further down. That subscription emits index 0 at once and assigns PageRatiosList[0].
            SelectedRatio = PaginationRatio.Custom;

            AddVisualElementCommand = ReactiveCommand.Create(() => { }).DisposeWith(disposables);
            ZoomInCommand = ReactiveCommand.Create(() => { }).DisposeWith(disposables);
            ZoomOutCommand = ReactiveCommand.Create(() => { }).DisposeWith(disposables);
            ZoomOutToExtent = ReactiveCommand.Create(() => { }).DisposeWith(disposables);
            AddPagininationPageCommand = ReactiveCommand.Create(() => { }).DisposeWith(disposables);
            BeginPaginationCommand = ReactiveCommand.Create(() => { }).DisposeWith(disposables);
            Undo = ReactiveCommand.Create(() => { }).DisposeWith(disposables);
            Redo = ReactiveCommand.Create(() => { }).DisposeWith(disposables);
            SaveCommand = ReactiveCommand.Create(() => { }).DisposeWith(disposables);
            // These two run async methods. While the task runs, ReactiveCommand reports CanExecute
            // as false, so a bound button cannot start a second run.
            ClearAll = ReactiveCommand.CreateFromTask(ClearAllAsync).DisposeWith(disposables);
            CreateStickyNote = ReactiveCommand.CreateFromTask(CreateStickyNoteAsync).DisposeWith(disposables);

            // Runs before the later subscription on the same property, which calls SetHilighter
            // and replaces these values. On attachment it sees false and does nothing, which
            // matters because DrawingAttributes is still null at this point.
            this.WhenAnyValue(x => x.HighlighterSelected)
                .Subscribe(highlight =>
                {
                    if (highlight)
                    {
                        Color current = DrawingAttributes.Color;
                        DrawingAttributes.Color = Color.FromArgb(84, current.R, current.G, current.B);
                        // Scales the current width, so each change to true cuts it to a third: 9
                        // becomes 2.997.
                        DrawingAttributes.Width *= 0.333;
                    }
                })
                .DisposeWith(disposables);

            // Same pattern for the pen: alpha goes back to fully opaque and width to 1. SetPen in
            // the later PenSelected subscription then overwrites both.
            this.WhenAnyValue(x => x.PenSelected)
                .Subscribe(usePen =>
                {
                    if (usePen)
                    {
                        Color current = DrawingAttributes.Color;
                        DrawingAttributes.Color = Color.FromArgb(255, current.R, current.G, current.B);
                        DrawingAttributes.Width = 1d;
                    }
                })
                .DisposeWith(disposables);

            // Resolves WebHelpLaunchService at execution time, so the service only needs to be
            // registered before the first use.
            HelpCommand = ReactiveCommand.Create(() =>
                {
                    Locator.Current.GetService<WebHelpLaunchService>().ShowHelp(HelpUrl, null, false);
                })
                .DisposeWith(disposables);

            // A negative index, such as -1 from a cleared selector, leaves SelectedRatio
            // unchanged. Any other index must lie within PageRatiosList.
            this.WhenAnyValue(x => x.PageRatioSelectedIndex)
                .Subscribe(index =>
                {
                    if (index > -1)
                    {
                        SelectedRatio = PageRatiosList[index];
                    }
                })
                .DisposeWith(disposables);

            // Swatch positions matter. Both colour-name lookups return swatches by fixed index 0
            // to 5, and the dark-theme handler recolours index 0. Only the first swatch is marked
            // as the automatic colour.
            colors = new ObservableCollection<ColorSwatches>();
            colors.Add(new ColorSwatches(Fennedor.Reactiv.AppInfo.Instance.DefaultScribblePenColor, true));
            colors.Add(new ColorSwatches(Color.FromRgb(230, 27, 27), false));
            colors.Add(new ColorSwatches(Color.FromRgb(255, 85, 0), false));
            colors.Add(new ColorSwatches(Color.FromRgb(255, 170, 0), false));
            colors.Add(new ColorSwatches(Color.FromRgb(38, 200, 0), false));
            colors.Add(new ColorSwatches(Color.FromRgb(0, 170, 255), false));
            ObservableCollectionHelper.AddRange(HighlightColors, colors);

            // Copies the configured sizes into new collections that views can bind to.
            penSizes = new ObservableCollection<double>();
            foreach (double size in playerSettings.StandardPenSizes)
            {
                penSizes.Add(size);
            }

            _HighlighterSizes = new ObservableCollection<double>();
            foreach (double size in playerSettings.StandardHighlighterSizes)
            {
                _HighlighterSizes.Add(size);
            }

            // Unknown or missing names fall back to the first, automatic swatch. The laser pointer
            // reuses the highlighter lookup.
            SelectedPenColor = GetDefaultPenColorFromString(playerSettings.DefaultPenColorScribble);
            SelectedHighlighterColor = GetDefaultHighlighterColorFromString(playerSettings.DefaultHighlighterColorScribble, false);
            SelectedLaserPointerColor = GetDefaultHighlighterColorFromString(playerSettings.DefaultLaserPointerColorScribble, false);
            // These assignments raise change notifications, but the colour and size subscriptions
            // are not attached yet, so nothing reaches DrawingAttributes here.
            SelectedPenSize = playerSettings.DefaultPenSizeScribble;
            SelectedHighlighterSize = playerSettings.DefaultHighlighterSizeScribble;
            SelectedLaserPointerSize = playerSettings.DefaultLaserPointerSizeScribble;
            UnfurlDelayTime = playerSettings.DefaultLaserPointerDelayTimerScribble;

            // Must be created before the subscriptions below, because several of them write to
            // DrawingAttributes the moment they are attached.
            drawingAttributes = new DrawingAttributes();

            // Recolours the automatic swatch in place: the default scribble pen colour on a dark
            // theme, black on a light one. SelectedPenColor can keep the same swatch object, in
            // which case its own subscription does not fire, so the active tool is reapplied here.
            // Flags are checked in the order pen, highlighter, laser pointer, and only the first
            // one set is handled.
            playerSettings.WhenAnyValue(x => x.IsDarkTheme)
                .Subscribe(isDark =>
                {
                    if (isDark)
                    {
                        PenColors[0].Color = Fennedor.Reactiv.AppInfo.Instance.DefaultScribblePenColor;
                    }
                    else
                    {
                        PenColors[0].Color = Color.FromRgb(0, 0, 0);
                    }

                    if (PenSelected)
                    {
                        SetPen();
                        return;
                    }
                    if (HighlighterSelected)
                    {
                        SetHilighter();
                        return;
                    }
                    if (LaserPointerSelected)
                    {
                        SetLaserPointer();
                    }
                })
                .DisposeWith(disposables);

            // Each of the three colour subscriptions writes to the one shared DrawingAttributes,
            // whichever tool flag is set, and ignores null swatches. Each fires with its current
            // swatch on attachment, so after this block the colour is the laser pointer's.
            this.WhenAnyValue(x => x.SelectedPenColor)
                .Subscribe(swatch =>
                {
                    if (swatch != null)
                    {
                        DrawingAttributes.Color = swatch.Color;
                    }
                })
                .DisposeWith(disposables);

            this.WhenAnyValue(x => x.SelectedHighlighterColor)
                .Subscribe(swatch =>
                {
                    if (swatch != null)
                    {
                        DrawingAttributes.Color = swatch.Color;
                    }
                })
                .DisposeWith(disposables);

            this.WhenAnyValue(x => x.SelectedLaserPointerColor)
                .Subscribe(swatch =>
                {
                    if (swatch != null)
                    {
                        DrawingAttributes.Color = swatch.Color;
                    }
                })
                .DisposeWith(disposables);

            // Like the colour subscriptions, these set a square width and height. They attach in
            // highlighter, pen, laser pointer order, so the laser pointer size is in effect until
            // the mode subscription selects the pen.
            this.WhenAnyValue(x => x.SelectedHighlighterSize)
                .Subscribe(size =>
                {
                    DrawingAttributes.Width = size;
                    DrawingAttributes.Height = size;
                })
                .DisposeWith(disposables);

            this.WhenAnyValue(x => x.SelectedPenSize)
                .Subscribe(size =>
                {
                    DrawingAttributes.Width = size;
                    DrawingAttributes.Height = size;
                })
                .DisposeWith(disposables);

            this.WhenAnyValue(x => x.SelectedLaserPointerSize)
                .Subscribe(size =>
                {
                    DrawingAttributes.Width = size;
                    DrawingAttributes.Height = size;
                })
                .DisposeWith(disposables);

            // The mode commands only set CurrentSelectedMode; the CurrentSelectedMode subscription
            // turns that into tool flags. The highlighter and laser pointer commands also close
            // pagination.
            PenModeCommand = ReactiveCommand.Create(() =>
                {
                    CurrentSelectedMode = InputMode.Pencil;
                })
                .DisposeWith(disposables);

            EraserModeCommand = ReactiveCommand.Create(() =>
                {
                    CurrentSelectedMode = InputMode.Eraser;
                })
                .DisposeWith(disposables);

            HighlighterModeCommand = ReactiveCommand.Create(() =>
                {
                    CurrentSelectedMode = InputMode.Highlighter;
                    PaginationSelected = false;
                })
                .DisposeWith(disposables);

            LaserPointerModeCommand = ReactiveCommand.Create(() =>
                {
                    CurrentSelectedMode = InputMode.LaserPointer;
                    PaginationSelected = false;
                })
                .DisposeWith(disposables);

            // Accepts any InputMode. Values without a case in the mode switch (Annotate, Pan,
            // Select, Lasso) change CurrentSelectedMode but leave the tool flags as they were.
            InkModeCommand = ReactiveCommand.Create<InputMode>(pen =>
                {
                    CurrentSelectedMode = pen;
                })
                .DisposeWith(disposables);

            // If faux ink is on, this switches FauxPenMode off and keeps the current tool.
            // Otherwise it first returns to the last drawing tool, so IsFauxInkMode becomes true
            // even when the eraser was active. Example: highlighter, then eraser, then this
            // command gives mode Highlighter with FauxPenMode true.
            ToggleFauxInkMode = ReactiveCommand.Create(() =>
                {
                    if (IsFauxInkMode)
                    {
                        FauxPenMode = false;
                    }
                    else
                    {
                        CurrentSelectedMode = LastSelectedDrawingTool;
                        FauxPenMode = true;
                    }
                    LassoSelected = false;
                    CancelPopUps();
                })
                .DisposeWith(disposables);

            // Mirror of the ink toggle. Turning faux erase off restores the last drawing tool.
            // Turning it on selects the eraser, which leaves LastSelectedDrawingTool unchanged for
            // the way back.
            ToggleFauxEraseMode = ReactiveCommand.Create(() =>
                {
                    if (IsFauxEraseMode)
                    {
                        FauxPenMode = false;
                        CurrentSelectedMode = LastSelectedDrawingTool;
                    }
                    else
                    {
                        CurrentSelectedMode = InputMode.Eraser;
                        FauxPenMode = true;
                    }
                    LassoSelected = false;
                    CancelPopUps();
                })
                .DisposeWith(disposables);

            // Applies the full tool settings when a flag becomes true. These subscriptions are
            // attached after the earlier ones on the same properties, so they run last and their
            // values win.
            this.WhenAnyValue(x => x.HighlighterSelected)
                .Subscribe(selected =>
                {
                    if (selected)
                    {
                        SetHilighter();
                    }
                })
                .DisposeWith(disposables);

            this.WhenAnyValue(x => x.PenSelected)
                .Subscribe(selected =>
                {
                    if (selected)
                    {
                        SetPen();
                    }
                })
                .DisposeWith(disposables);

            this.WhenAnyValue(x => x.LaserPointerSelected)
                .Subscribe(selected =>
                {
                    if (selected)
                    {
                        SetLaserPointer();
                    }
                })
                .DisposeWith(disposables);

            // Opening pagination switches FauxPenMode off through the PaginationSelected
            // subscription.
            PaginationModeCommand = ReactiveCommand.Create(() =>
                {
                    PaginationSelected = true;
                })
                .DisposeWith(disposables);

            ClearPagesCommand = ReactiveCommand.CreateFromTask(ClearPagesAsync).DisposeWith(disposables);

            // Turns a mode into one true tool flag. The new flag is set first and the others are
            // cleared, and each change fires the flag subscriptions above. On attachment the field
            // holds its default, Pencil, so the pen is selected here and SetPen applies the pen
            // colour and size.
            this.WhenAnyValue(x => x.CurrentSelectedMode)
                .Subscribe(mode =>
                {
                    switch (mode)
                    {
                        case InputMode.Pencil:
                            LastSelectedDrawingTool = InputMode.Pencil;
                            PenSelected = true;
                            HighlighterSelected = false;
                            EraserSelected = false;
                            LaserPointerSelected = false;
                            break;
                        case InputMode.Highlighter:
                            LastSelectedDrawingTool = InputMode.Highlighter;
                            PenSelected = false;
                            HighlighterSelected = true;
                            EraserSelected = false;
                            LaserPointerSelected = false;
                            break;
                        // Eraser keeps LastSelectedDrawingTool as it was, so faux erase and pen
                        // settings can return to the previous drawing tool.
                        case InputMode.Eraser:
                            PenSelected = false;
                            HighlighterSelected = false;
                            EraserSelected = true;
                            LaserPointerSelected = false;
                            break;
                        case InputMode.LaserPointer:
                            LastSelectedDrawingTool = InputMode.LaserPointer;
                            PenSelected = false;
                            HighlighterSelected = false;
                            EraserSelected = false;
                            LaserPointerSelected = true;
                            break;
                    }
                })
                .DisposeWith(disposables);

            // Entering faux pen mode closes every pop-up. CancelPopUps clears LassoSelected and
            // PaginationSelected, whose subscriptions clear FauxPenMode only when those flags
            // become true, so no loop arises.
            this.WhenAnyValue(x => x.FauxPenMode)
                .Subscribe(enabled =>
                {
                    if (enabled)
                    {
                        CancelPopUps();
                    }
                })
                .DisposeWith(disposables);

            // Opening pen settings while the eraser is active switches back to
            // LastSelectedDrawingTool. Other modes are left alone.
            this.WhenAnyValue(x => x.IsPenSettingsEnabled)
                .Subscribe(enabled =>
                {
                    if (enabled && CurrentSelectedMode == InputMode.Eraser)
                    {
                        CurrentSelectedMode = LastSelectedDrawingTool;
                    }
                })
                .DisposeWith(disposables);

            // Lasso and smart insert are coupled: smart insert turns the lasso on, and turning the
            // lasso off turns smart insert off. Turning the lasso on also ends faux pen mode.
            this.WhenAnyValue(x => x.LassoSelected)
                .Subscribe(selected =>
                {
                    if (selected)
                    {
                        FauxPenMode = false;
                        return;
                    }
                    SmartInsertActivated = false;
                })
                .DisposeWith(disposables);

            // Opening pagination ends faux pen mode. Closing it also clears the page preview and
            // add-page flags.
            this.WhenAnyValue(x => x.PaginationSelected)
                .Subscribe(selected =>
                {
                    if (selected)
                    {
                        FauxPenMode = false;
                        return;
                    }
                    PaginationPagesPreviewSelected = false;
                    AddingPaginationPageEnabled = false;
                })
                .DisposeWith(disposables);

            this.WhenAnyValue(x => x.SmartInsertActivated)
                .Subscribe(activated =>
                {
                    if (activated)
                    {
                        LassoSelected = true;
                    }
                })
                .DisposeWith(disposables);

            // Both derived flags recompute whenever FauxPenMode or CurrentSelectedMode changes. At
            // most one of them is true, since they differ only in whether the mode is Eraser.
            this.WhenAnyValue(x => x.FauxPenMode, x => x.CurrentSelectedMode,
                    (edit, penMode) => edit && penMode != InputMode.Eraser)
                .ToProperty(this, x => x.IsFauxInkMode, out isFauxInkMode)
                .DisposeWith(disposables);

            this.WhenAnyValue(x => x.FauxPenMode, x => x.CurrentSelectedMode,
                    (edit, penMode) => edit && penMode == InputMode.Eraser)
                .ToProperty(this, x => x.IsFauxEraseMode, out isFauxEraseMode)
                .DisposeWith(disposables);

            // Writes each dock position change back to PlayerSettings. The first emission writes
            // back the value read at the top of the constructor.
            this.WhenAnyValue(x => x.ToolBarDockPos)
                .Subscribe(position => playerSettings.ToolBarPos = position)
                .DisposeWith(disposables);

            // The mode subscription has already applied the pen through SetPen. These lines set
            // the pen colour and square size again and fix curve fitting off and pressure
            // sensitivity on.
            DrawingAttributes.FitToCurve = false;
            DrawingAttributes.IgnorePressure = false;
            DrawingAttributes.Color = SelectedPenColor.Color;
            DrawingAttributes.Width = DrawingAttributes.Height = SelectedPenSize;
            // PenSelected is normally already true from the mode subscription, in which case this
            // raises no notification.
            PenSelected = true;
        }

        /// <summary>
        /// Records the canvas scale that CreateStickyNoteAsync uses to size and position notes.
        /// </summary>
        public void SetZoomDisplay(double scale)
        {
            CurrentZoomValue = scale;
        }

        /// <summary>
        /// Maps a colour name to one of the six fixed swatches by index. Any other string,
        /// including null, yields the automatic first swatch. Must run after colors is filled.
        /// </summary>
        public ColorSwatches GetDefaultPenColorFromString(string color)
        {
            switch (color)
            {
                case "Red":
                    return colors[1];
                case "Orange":
                    return colors[2];
                case "Yellow":
                    return colors[3];
                case "Green":
                    return colors[4];
                case "Blue":
                    return colors[5];
                default:
                    return colors[0];
            }
        }

        /// <summary>
        /// Uses the same name-to-index mapping over the same swatch list as the pen lookup.
        /// </summary>
        public ColorSwatches GetDefaultHighlighterColorFromString(string color, bool isScribble = false)
        {
            switch (color)
            {
                case "Red":
                    return colors[1];
                case "Orange":
                    return colors[2];
                case "Yellow":
                    return colors[3];
                case "Green":
                    return colors[4];
                case "Blue":
                    return colors[5];
                default:
                    return colors[0];
            }
        }

        /// <summary>
        /// Applies the pen swatch colour unchanged and a square tip of SelectedPenSize.
        /// SelectedPenColor must not be null.
        /// </summary>
        private void SetPen()
        {
            DrawingAttributes.Color = SelectedPenColor.Color;
            DrawingAttributes.Width = SelectedPenSize;
            DrawingAttributes.Height = SelectedPenSize;
        }

        /// <summary>
        /// Highlighter ink is the swatch colour at alpha 84 of 255, about a third opaque, with a
        /// tip a third as wide as it is tall. Example: size 30 gives width 9.99 and height 30.
        /// </summary>
        private void SetHilighter()
        {
            Color highlighterColor = SelectedHighlighterColor.Color;
            DrawingAttributes.Color = Color.FromArgb(84, highlighterColor.R, highlighterColor.G, highlighterColor.B);
            DrawingAttributes.Width = SelectedHighlighterSize * 0.333;
            DrawingAttributes.Height = SelectedHighlighterSize;
        }

        /// <summary>
        /// Same as SetPen, but with the laser pointer's own colour and size.
        /// </summary>
        private void SetLaserPointer()
        {
            DrawingAttributes.Color = SelectedLaserPointerColor.Color;
            DrawingAttributes.Width = SelectedLaserPointerSize;
            DrawingAttributes.Height = SelectedLaserPointerSize;
        }

        /// <summary>
        /// Waits 100 ms and drops the lasso, then asks for confirmation on the UI thread. The
        /// Interaction needs a handler registered by a view, since ReactiveUI throws when none
        /// handles it. Only a true answer emits on ConfirmClearCanvasObservable; this method clears
        /// nothing itself.
        /// </summary>
        private async Task ClearAllAsync()
        {
            await Task.Delay(100);
            LassoSelected = false;
            bool confirmed = await UIThreadHelper.Run(() => ConfirmClearCanvas.Handle(Unit.Default));
            if (confirmed)
            {
                confirmClearCanvasSubject.OnNext(Unit.Default);
            }
        }

        /// <summary>
        /// Builds a new sticky note at default size and publishes it on the MessageBus as an
        /// AddMediaItemEvent; the receiver places it at DropLocation. The shell's current view
        /// model must be a ScribbleViewModel with a current sheet, because the sheet's size and
        /// offset set the default drop point at the sheet centre.
        /// </summary>
        private async Task CreateStickyNoteAsync()
        {
            await Task.Delay(100);
            this.Log().Info("Trying to create a sticky note....");

            var stickyNote = new StickyNoteViewModel(false, false, false, null);
            stickyNote.NeedsPlacementIntoScatterView = true;
            stickyNote.LoadedFromFile = false;
            stickyNote.Scale = 1d;

            var scribbleViewModel = Locator.Current.GetService<IShellContentViewModel>().CurrentViewModel as ScribbleViewModel;
            ScribbleSheetViewModel sheet = scribbleViewModel.CurrentScribbleSheetViewModel;
            double sheetWidth = sheet.RenderSize.Width;
            double sheetHeight = sheet.RenderSize.Height;

            stickyNote.Width = StickyNoteViewModel.DEFAULTWIDTH;
            stickyNote.Height = StickyNoteViewModel.DEFAULTHEIGHT;

            double dropX = sheetWidth / 2d + sheet.SheetOffset.X;
            double dropY = sheetHeight / 2d + sheet.SheetOffset.Y;

            // On wall builds, the note is placed just above the control that triggered it, if one
            // was recorded within the last 30 seconds.
            if (Fennedor.Reactiv.AppInfo.Instance != null && Fennedor.Reactiv.AppInfo.Instance.IsWallSku)
            {
                try
                {
                    // UiPlacement is hooked before the lookup, and the age limit passed to it
                    // drops triggers older than 30 seconds.
                    UiPlacement.EnsureHooked();
                    TimeSpan maxAge = TimeSpan.FromSeconds(30d);
                    FrameworkElement trigger = null;
                    Rect triggerRect = Rect.Empty;
                    Window triggerWindow = null;

                    // Prefers the trigger element itself. Its size comes from ActualWidth and
                    // ActualHeight, else from RenderSize, with at least 1, and both corners are
                    // converted to screen coordinates. Otherwise a stored screen rectangle is
                    // used.
                    if (UiPlacement.TryGetLastTrigger(maxAge, out trigger) && trigger != null)
                    {
                        double triggerWidth = trigger.ActualWidth > 0d ? trigger.ActualWidth : trigger.RenderSize.Width;
                        double triggerHeight = trigger.ActualHeight > 0d ? trigger.ActualHeight : trigger.RenderSize.Height;
                        if (triggerWidth <= 0d)
                        {
                            triggerWidth = 1d;
                        }
                        if (triggerHeight <= 0d)
                        {
                            triggerHeight = 1d;
                        }
                        Point topLeft = trigger.PointToScreen(new Point(0d, 0d));
                        Point bottomRight = trigger.PointToScreen(new Point(triggerWidth, triggerHeight));
                        triggerRect = new Rect(topLeft, bottomRight);
                    }
                    else
                    {
                        UiPlacement.TryGetLastTriggerRectScreen(maxAge, out triggerWindow, out triggerRect);
                    }

                    if (triggerRect != Rect.Empty)
                    {
                        // The anchor is the top centre of the trigger rectangle.
                        var anchor = new Point(triggerRect.Left + triggerRect.Width * 0.5, triggerRect.Top);
                        Window mainWindow = Application.Current?.MainWindow;
                        if (mainWindow != null)
                        {
                            // Positions are computed in the scatter view's coordinates. A missing
                            // or unmeasured view keeps the centred default.
                            var scatterView = VisualUtility.FindChild(mainWindow, "Scribble_ScatterView") as FrameworkElement;
                            if (scatterView != null && scatterView.ActualWidth > 0d && scatterView.ActualHeight > 0d)
                            {
                                Point localAnchor = scatterView.PointFromScreen(anchor);
                                // Half the note's on-screen size, scaled by zoom, plus an 8-unit
                                // margin bounds the note's centre so it stays on the sheet.
                                // Example: zoom 1, note width 200, sheet width 1000 hold x between
                                // 108 and 892, so an anchor at x 50 becomes 108.
                                double halfWidth = stickyNote.Width * CurrentZoomValue * 0.5;
                                double halfHeight = stickyNote.Height * CurrentZoomValue * 0.5;
                                double minX = halfWidth + 8d;
                                double maxX = sheetWidth - halfWidth - 8d;
                                double minY = halfHeight + 8d;
                                double maxY = sheetHeight - halfHeight - 8d;

                                double x = localAnchor.X;
                                if (x < minX)
                                {
                                    x = minX;
                                }
                                else if (x > maxX)
                                {
                                    x = maxX;
                                }

                                // Puts the note's centre halfHeight plus 8 above the anchor, so
                                // its bottom edge sits 8 units above the trigger. The result is
                                // then clamped like x.
                                double y = localAnchor.Y - halfHeight - 8d;
                                if (y < minY)
                                {
                                    y = minY;
                                }
                                else if (y > maxY)
                                {
                                    y = maxY;
                                }

                                // Adds the sheet offset back, matching the centred default.
                                dropX = x + sheet.SheetOffset.X;
                                dropY = y + sheet.SheetOffset.Y;
                            }
                        }
                    }
                }
                catch
                {
                    // Placement near the trigger is best effort; the centred position is used instead.
                }
            }

            // Divides by zoom to get unscaled canvas coordinates. Example: a drop point of 600 at
            // zoom 2 becomes 300.
            dropX /= CurrentZoomValue;
            dropY /= CurrentZoomValue;
            stickyNote.DropLocation = new Point(dropX, dropY);
            MessageBus.Current.SendMessage(new AddMediaItemEvent(stickyNote));
            this.Log().Info("Sticky note successfully added to canvas.");
        }

        /// <summary>
        /// Closes pop-ups first, then asks through ConfirmClearPagination. On a yes it runs
        /// ClearAll of the PaginationViewModel registered with the locator.
        /// </summary>
        private async Task ClearPagesAsync()
        {
            CancelPopUps();
            if (await ConfirmClearPagination.Handle(Unit.Default))
            {
                await Locator.Current.GetService<PaginationViewModel>().ClearAll.Execute();
            }
        }

        /// <summary>
        /// Views register handlers here to answer the canvas-clear question with true or false.
        /// </summary>
        public Interaction<Unit, bool> ConfirmClearCanvas
        {
            get { return confirmClearCanvas; }
        }

        /// <summary>
        /// Exposed only as IObservable, so subscribers can listen but cannot emit.
        /// </summary>
        public IObservable<Unit> ConfirmClearCanvasObservable
        {
            get { return confirmClearCanvasSubject; }
        }

        public Interaction<Unit, bool> ConfirmClearPagination
        {
            get { return confirmClearPagination; }
        }

        public ReactiveCommand<Unit, Unit> AddVisualElementCommand { get; protected set; }

        public ReactiveCommand<Unit, Unit> ZoomInCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> ZoomOutCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> ZoomOutToExtent { get; private set; }

        public ReactiveCommand<Unit, Unit> AddPagininationPageCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> BeginPaginationCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> Undo { get; protected set; }

        public ReactiveCommand<Unit, Unit> Redo { get; protected set; }

        public ReactiveCommand<Unit, Unit> SaveCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> ClearAll { get; protected set; }

        public ReactiveCommand<Unit, Unit> CreateStickyNote { get; protected set; }

        public ReactiveCommand<Unit, Unit> PenModeCommand { get; protected set; }

        public ReactiveCommand<Unit, Unit> EraserModeCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> HighlighterModeCommand { get; protected set; }

        public ReactiveCommand<Unit, Unit> LaserPointerModeCommand { get; protected set; }

        public ReactiveCommand<InputMode, Unit> InkModeCommand { get; protected set; }

        public ReactiveCommand<Unit, Unit> ToggleFauxInkMode { get; private set; }

        public ReactiveCommand<Unit, Unit> ToggleFauxEraseMode { get; private set; }

        public ReactiveCommand<Unit, Unit> PaginationModeCommand { get; protected set; }

        public ReactiveCommand<Unit, Unit> ClearPagesCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> RunStrokeTestCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> HelpCommand { get; private set; }

        /// <summary>
        /// Closes pen settings, pagination, lasso and zoom. Each assignment fires the related
        /// subscriptions; for example, clearing the lasso also clears SmartInsertActivated.
        /// </summary>
        public void CancelPopUps()
        {
            IsPenSettingsEnabled = false;
            PaginationSelected = false;
            LassoSelected = false;
            ZoomSelected = false;
        }

        /// <summary>
        /// Emits milliseconds, as produced by FadeAndCloseZoom.
        /// </summary>
        public IObservable<int> CloseZoom
        {
            get { return closeZoom; }
        }

        public double CurrentZoomValue
        {
            get { return currentZoomValue; }
            set { this.RaiseAndSetIfChanged(ref currentZoomValue, value); }
        }

        public double SelectedHighlighterSize
        {
            get { return selectedHighlighterSize; }
            set { this.RaiseAndSetIfChanged(ref selectedHighlighterSize, value); }
        }

        public double SelectedPenSize
        {
            get { return selectedPenSize; }
            set { this.RaiseAndSetIfChanged(ref selectedPenSize, value); }
        }

        public double SelectedLaserPointerSize
        {
            get { return selectedLaserPointerSize; }
            set { this.RaiseAndSetIfChanged(ref selectedLaserPointerSize, value); }
        }

        /// <summary>
        /// Set from the laser pointer delay setting in the constructor.
        /// </summary>
        public int UnfurlDelayTime
        {
            get { return unfurlDelayTime; }
            set { this.RaiseAndSetIfChanged(ref unfurlDelayTime, value); }
        }

        /// <summary>
        /// Replacing this object raises a change notification. The subscriptions read the property
        /// each time, so they write to whichever instance it holds at that moment.
        /// </summary>
        public DrawingAttributes DrawingAttributes
        {
            get { return drawingAttributes; }
            set { this.RaiseAndSetIfChanged(ref drawingAttributes, value); }
        }

        public ColorSwatches SelectedHighlighterColor
        {
            get { return selectedHighlighterColor; }
            set { this.RaiseAndSetIfChanged(ref selectedHighlighterColor, value); }
        }

        public ColorSwatches SelectedPenColor
        {
            get { return selectedPenColor; }
            set { this.RaiseAndSetIfChanged(ref selectedPenColor, value); }
        }

        public ColorSwatches SelectedLaserPointerColor
        {
            get { return selectedLaserPointerColor; }
            set { this.RaiseAndSetIfChanged(ref selectedLaserPointerColor, value); }
        }

        /// <summary>
        /// Returns the live swatch list whose fixed order the colour lookups and the dark-theme
        /// handler rely on.
        /// </summary>
        public ObservableCollection<ColorSwatches> PenColors
        {
            get { return colors; }
        }

        public ObservableCollection<ColorSwatches> HighlightColors
        {
            get { return highlightColors; }
        }

        public ObservableCollection<PenMode> PenModes
        {
            get { return penModes; }
        }

        public ObservableCollection<double> PenSizes
        {
            get { return penSizes; }
        }

        public ObservableCollection<double> HighlighterSizes
        {
            get { return _HighlighterSizes; }
        }

        /// <summary>
        /// Index into PageRatiosList. A value of -1 means no selection and leaves SelectedRatio
        /// alone.
        /// </summary>
        public int PageRatioSelectedIndex
        {
            get { return pageSelectedIndex; }
            set { this.RaiseAndSetIfChanged(ref pageSelectedIndex, value); }
        }

        public PaginationRatio SelectedRatio
        {
            get { return selectedRatio; }
            set { this.RaiseAndSetIfChanged(ref selectedRatio, value); }
        }

        public ObservableCollection<PaginationRatio> PageRatiosList
        {
            get { return pageRatiosList; }
            set { this.RaiseAndSetIfChanged(ref pageRatiosList, value); }
        }

        public bool CanSavePaginationPages
        {
            get { return canSavePaginationPages; }
            set { this.RaiseAndSetIfChanged(ref canSavePaginationPages, value); }
        }

        public bool IsPenSettingsEnabled
        {
            get { return isPenSettingsEnabled; }
            set { this.RaiseAndSetIfChanged(ref isPenSettingsEnabled, value); }
        }

        public ObservableCollection<PageRatioStrings> PageRatioStringsList
        {
            get { return pageRatioStringsList; }
            set { this.RaiseAndSetIfChanged(ref pageRatioStringsList, value); }
        }

        public bool PenSizeCounterScaling
        {
            get { return penSizeCounterScaling; }
            set { this.RaiseAndSetIfChanged(ref penSizeCounterScaling, value); }
        }

        public bool SmartInsertActivated
        {
            get { return smartInsertActivated; }
            set { this.RaiseAndSetIfChanged(ref smartInsertActivated, value); }
        }

        /// <summary>
        /// Drives IsFauxInkMode and IsFauxEraseMode; setting it true closes pop-ups.
        /// </summary>
        public bool FauxPenMode
        {
            get { return fauxPenMode; }
            set { this.RaiseAndSetIfChanged(ref fauxPenMode, value); }
        }

        /// <summary>
        /// Read-only; its value comes from the property helper, never from a setter.
        /// </summary>
        public bool IsFauxInkMode
        {
            get { return isFauxInkMode.Value; }
        }

        public bool IsFauxEraseMode
        {
            get { return isFauxEraseMode.Value; }
        }

        public bool PaginationPreviewsBtnEnabled
        {
            get { return paginationPreviewsEnabled; }
            set { this.RaiseAndSetIfChanged(ref paginationPreviewsEnabled, value); }
        }

        public bool PaginationPagesPreviewSelected
        {
            get { return paginationPagesPreviewSelected; }
            set { this.RaiseAndSetIfChanged(ref paginationPagesPreviewSelected, value); }
        }

        public bool PaginationRatioEnabled
        {
            get { return paginationRatioEnabled; }
            set { this.RaiseAndSetIfChanged(ref paginationRatioEnabled, value); }
        }

        /// <summary>
        /// The CurrentSelectedMode subscription keeps the four tool flags mutually exclusive.
        /// Setting one flag directly applies that tool but does not clear the others.
        /// </summary>
        public bool PenSelected
        {
            get { return penSelected; }
            set { this.RaiseAndSetIfChanged(ref penSelected, value); }
        }

        public bool HighlighterSelected
        {
            get { return highlighterSelected; }
            set { this.RaiseAndSetIfChanged(ref highlighterSelected, value); }
        }

        public bool EraserSelected
        {
            get { return eraserSelected; }
            set { this.RaiseAndSetIfChanged(ref eraserSelected, value); }
        }

        public bool LaserPointerSelected
        {
            get { return laserPointerSelected; }
            set { this.RaiseAndSetIfChanged(ref laserPointerSelected, value); }
        }

        /// <summary>
        /// Setting this is the usual way to change tool; the switch in the constructor derives the
        /// flags from it.
        /// </summary>
        public InputMode CurrentSelectedMode
        {
            get { return currentSelectedMode; }
            set { this.RaiseAndSetIfChanged(ref currentSelectedMode, value); }
        }

        /// <summary>
        /// This class's own logic never sets it to Eraser, so it serves as the return target when
        /// leaving the eraser.
        /// </summary>
        public InputMode LastSelectedDrawingTool
        {
            get { return lastSelectedDrawingTool; }
            set { this.RaiseAndSetIfChanged(ref lastSelectedDrawingTool, value); }
        }

        public bool NoteSelected
        {
            get { return noteSelected; }
            set { this.RaiseAndSetIfChanged(ref noteSelected, value); }
        }

        public bool NoteSelectedLock
        {
            get { return noteSelectedLock; }
            set { this.RaiseAndSetIfChanged(ref noteSelectedLock, value); }
        }

        public bool TextSelected
        {
            get { return textSelected; }
            set { this.RaiseAndSetIfChanged(ref textSelected, value); }
        }

        /// <summary>
        /// Opening clears FauxPenMode. Closing clears PaginationPagesPreviewSelected and
        /// AddingPaginationPageEnabled.
        /// </summary>
        public bool PaginationSelected
        {
            get { return paginationEnabled; }
            set { this.RaiseAndSetIfChanged(ref paginationEnabled, value); }
        }

        public bool AddingPaginationPageEnabled
        {
            get { return addingPaginationPageEnabled; }
            set { this.RaiseAndSetIfChanged(ref addingPaginationPageEnabled, value); }
        }

        /// <summary>
        /// Coupled with SmartInsertActivated: turning this off turns smart insert off, and smart
        /// insert turning on sets this.
        /// </summary>
        public bool LassoSelected
        {
            get { return lassoSelected; }
            set { this.RaiseAndSetIfChanged(ref lassoSelected, value); }
        }

        public bool BareBonesMode
        {
            get { return bareBonesMode; }
            set { this.RaiseAndSetIfChanged(ref bareBonesMode, value); }
        }

        public bool EnableExtendedDebugControls
        {
            get { return enableExtendedDebugControls; }
            set { this.RaiseAndSetIfChanged(ref enableExtendedDebugControls, value); }
        }

        public bool ShowWebRTCDebug
        {
            get { return showWebRTCDebug; }
            set { this.RaiseAndSetIfChanged(ref showWebRTCDebug, value); }
        }

        public bool ShowDebugStrokes
        {
            get { return showDebugTools; }
            set { this.RaiseAndSetIfChanged(ref showDebugTools, value); }
        }

        public bool ShowOriginalInputPoints
        {
            get { return showOriginalInputPoints; }
            set { this.RaiseAndSetIfChanged(ref showOriginalInputPoints, value); }
        }

        public bool ShowBezierPoints
        {
            get { return showBezierPoints; }
            set { this.RaiseAndSetIfChanged(ref showBezierPoints, value); }
        }

        public bool UseBezier
        {
            get { return useBezier; }
            set { this.RaiseAndSetIfChanged(ref useBezier, value); }
        }

        public bool UseStrokeCurveFitting
        {
            get { return useStrokeCurveFitting; }
            set { this.RaiseAndSetIfChanged(ref useStrokeCurveFitting, value); }
        }

        public int BezierSteps
        {
            get { return bezierSteps; }
            set { this.RaiseAndSetIfChanged(ref bezierSteps, value); }
        }

        public int BezierPointInterval
        {
            get { return bezierPointInterval; }
            set { this.RaiseAndSetIfChanged(ref bezierPointInterval, value); }
        }

        public double TimeBetweenStrokeInputPoints
        {
            get { return timeBetweenStrokeInputPoints; }
            set { this.RaiseAndSetIfChanged(ref timeBetweenStrokeInputPoints, value); }
        }

        /// <summary>
        /// Each change is written to PlayerSettings.ToolBarPos.
        /// </summary>
        public ToolsDockPos ToolBarDockPos
        {
            get { return toolBarDockPos; }
            set { this.RaiseAndSetIfChanged(ref toolBarDockPos, value); }
        }

        public bool ZoomSelected
        {
            get { return zoomSelected; }
            set { this.RaiseAndSetIfChanged(ref zoomSelected, value); }
        }

        public Point PaginationExportButtonPoint { get; set; }

        /// <summary>
        /// Disposes the subscriptions, commands and property helpers collected during construction.
        /// </summary>
        public void Dispose()
        {
            disposables.Dispose();
        }

        /// <summary>
        /// Converts seconds to milliseconds before emitting: the default 3 sends 3000.
        /// </summary>
        public void FadeAndCloseZoom(int delayInSeconds = 3)
        {
            closeZoom.OnNext(delayInSeconds * 1000);
        }

        /// <summary>
        /// A colour choice whose Color can change after creation with notification, as the
        /// dark-theme handler does to the automatic swatch. IsAutoColor is fixed at construction.
        /// </summary>
        public class ColorSwatches : ReactiveObject
        {
            private Color color;

            public ColorSwatches(Color color, bool isAutoColor = false)
            {
                IsAutoColor = isAutoColor;
                Color = color;
            }

            public bool IsAutoColor { get; }

            public Color Color
            {
                get { return color; }
                set { this.RaiseAndSetIfChanged(ref color, value); }
            }
        }

        /// <summary>
        /// One row of the page-ratio selector: a localisable name, a fixed size text taken from the
        /// ratio lookup, and an icon pack URI or an empty string.
        /// </summary>
        public class PageRatioStrings : ReactiveObject
        {
            private string name;
            private string regionIcon;

            public PageRatioStrings(string name, string size, string regionIcon1)
            {
                Name = name;
                Size = size;
                RegionIcon = regionIcon1;
            }

            public string Name
            {
                get { return name; }
                set { this.RaiseAndSetIfChanged(ref name, value); }
            }

            public string RegionIcon
            {
                get { return regionIcon; }
                set { this.RaiseAndSetIfChanged(ref regionIcon, value); }
            }

            public string Size { get; private set; }
        }

        /// <summary>
        /// Only Pencil through LaserPointer are handled by the mode switch; the remaining values
        /// set no tool flag.
        /// </summary>
        public enum InputMode
        {
            Pencil = 0,
            Highlighter = 1,
            Eraser = 2,
            LaserPointer = 3,
            Annotate = 4,
            Pan = 5,
            Select = 6,
            Lasso = 7,
        }

        /// <summary>
        /// Stored in PlayerSettings.ToolBarPos whenever ToolBarDockPos changes.
        /// </summary>
        public enum ToolsDockPos
        {
            Left = 0,
            Right = 1,
            Free = 2,
        }
    }
}
