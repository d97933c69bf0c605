/*
 * Hosts an annotation toolbar on a canvas over a media item, keeps it sized and clamped inside the
 * item (and the surrounding scatter view), docks its flyouts beside it, lets the user drag it with
 * touch or stylus, and maps modifier and Alt+number keys onto the view model. Loaded hooks window
 * and parent input on every load and runs Initialize once, which puts its Rx subscriptions into a
 * long-lived composite; Unloaded drops the per-load hooks and tears everything down unless the
 * item stays in the workspace. Position is held twice: VirtualToolBarPos mirrors the
 * Canvas.Left/Top of ToolBar, and a normalized 0–1 position lets a toolbar the user moved follow
 * the item through resizes. Most layout paths funnel into BoundaryChecking, which clamps the
 * toolbar, calls PlaceSubMenus, and then either resets or saves the user-moved state.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Reactive;
using System.Reactive.Disposables;
using Fennedor.Reactiv.Controls.Events;
using System.Windows.Controls.Primitives;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Controls.Views.Dialogs;
using Fennedor.Input.Utility;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Controls.Views;
using Fennedor.Services;
using Fennedor.Input;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Events;

namespace Fennedor.Reactiv.Views
{
    public partial class AnnotationView : UserControl, IDisposable
    {
        /// <summary>
        /// Subscriptions created by Initialize; they live across unload/load pairs until Dispose. A
        /// null value means the view is not initialized, and Dispose returns early in that case.
        /// </summary>
        CompositeDisposable disposables;
        /// <summary>
        /// Per-load subscriptions (the DataContext watcher and the parent input hooks). They are
        /// cleared on every Unloaded and disposed by Dispose, and Loaded creates a new instance
        /// when the old one was disposed.
        /// </summary>
        CompositeDisposable unloadedDisposables = new CompositeDisposable();
        /// <summary>
        /// Window that HookWindowEvents subscribed to, kept so UnhookWindowEvents removes the
        /// handlers from that same window.
        /// </summary>
        Window window;
        /// <summary>
        /// Null means the annotation sits directly on the stage rather than inside a scatter item;
        /// many placement rules switch on this.
        /// </summary>
        ScatterViewItem scatterViewItem;
        /// <summary>
        /// Filled from StageView.PART_ScatterView or by searching ancestors; the keyboard handler
        /// and the normalized-position code need it.
        /// </summary>
        ScatterView scatterView;
        /// <summary>
        /// The one flyout that is open, if any; a window-level press outside both it and the
        /// toolbar closes all flyouts.
        /// </summary>
        UIElement currentFlyout;
        /// <summary>
        /// Ensures Initialize runs once per lifetime; Dispose clears it so a later Loaded builds
        /// the subscriptions again.
        /// </summary>
        bool initialized;
        /// <summary>
        /// Set by SetPosition once a drag has travelled more than 24 units; while true, positioning
        /// code keeps the user's spot instead of the default placement.
        /// </summary>
        bool toolbarIsMoved;
        /// <summary>
        /// Previous pointer position in ToolbarCanvas coordinates during a drag; each move takes
        /// its delta from here.
        /// </summary>
        Point lastPos;     // for dragging
        Point startDragPos;
        /// <summary>
        /// Intended Canvas.Left/Top of ToolBar; every placement path writes it and then copies it
        /// to the attached properties.
        /// </summary>
        Point VirtualToolBarPos;
        /// <summary>
        /// Sum of the lengths of all drag deltas, not the net displacement, so moving back and
        /// forth still counts toward the 24-unit threshold.
        /// </summary>
        double totalDeltaMoved;

        // Last known pointer position in AnnotationView coordinates
        Point lastPointerPos;
        /// <summary>
        /// False until the first touch or left mouse press on the parent; until then
        /// SetToolbarPosition falls back to the current mouse position.
        /// </summary>
        bool hasLastPointerPos = false;
        public bool IsDragging { get; private set; }
        /// <summary>
        /// Id of the pointer that owns the drag, or -1 when idle; presses and moves from any other
        /// pointer are ignored while a drag is running.
        /// </summary>
        private int DraggingTouchId = -1;

        /// <summary>
        /// With zero padding, the right-edge limit used by BoundaryChecking is simply the control
        /// width minus the toolbar width.
        /// </summary>
        const double LEFT_RIGHT_PADDING = 0;

        // Normalized position for toolbar (0,0 = top-left, 1,1 = bottom-right)
        Point normalizedToolbarPos = new Point(0, 0);
        /// <summary>
        /// True only after a successful SaveNormalizedToolbarPosition; reset and edge-snap paths
        /// clear it.
        /// </summary>
        bool hasValidNormalizedPos = false;
        /// <summary>
        /// True only while RestoreToolbarFromNormalizedPosition runs its boundary check, so the
        /// save inside BoundaryChecking does not overwrite the position being restored.
        /// </summary>
        bool isRestoringPosition = false;
        /// <summary>
        /// Stays true after a restore until the next manual drag, and stops BoundaryChecking from
        /// treating a restored edge position as the default placement.
        /// </summary>
        bool justRestoredPosition = false;

        StageView _StageView;
        /// <summary>
        /// Searched lazily. A null result is not stored, so the search repeats until a StageView
        /// ancestor exists; Loaded and Dispose clear the stored value.
        /// </summary>
        StageView StageView => _StageView ?? (_StageView = this.FindParent<StageView>());

        /// <summary>
        /// Only wires the lifecycle events; all toolbar setup waits for Loaded, when the visual
        /// tree and DataContext are available.
        /// </summary>
        public AnnotationView()
        {
            InitializeComponent();
            Loaded += AnnotationView_Loaded;
            Unloaded += AnnotationView_Unloaded;
        }

        IDisposable keyboardHandlerDisp;
        /// <summary>
        /// Handlers registered on the current view model's interactions; replaced on each
        /// DataContext change and disposed on unload.
        /// </summary>
        IDisposable interactionDisp;

        /// <summary>
        /// Per-load state is always torn down first. A full Dispose happens only when the view was
        /// initialized and the parent is missing, was removed, or the shell has left the workspace.
        /// Example: an item still in the workspace whose parent was not removed keeps its
        /// Initialize subscriptions, so the next Loaded only rehooks input.
        /// </summary>
        private void AnnotationView_Unloaded(object sender, RoutedEventArgs e)
        {
            UnhookWindowEvents();
            unloadedDisposables.Clear();
            interactionDisp?.Dispose();
            interactionDisp = null;
            var shellVm = Locator.Current.GetService<IShellContentViewModel>();
            var viewModel = DataContext as AnnotationViewModel;
            // An uninitialized view has nothing more to release beyond what was just cleared.
            if (!initialized) return;
            if (viewModel != null && viewModel.Parent != null && !viewModel.Parent.WasRemoved && shellVm.InWorkspace)
                return;
            Dispose();
        }
        /// <summary>
        /// Re-entrant: runs on every load. Setup stops early when no app is active, when the
        /// DataContext is not an annotation view model, or for a webcam that is not a capture
        /// device. In those cases Initialize and the input hooks are skipped.
        /// </summary>
        private void AnnotationView_Loaded(object sender, RoutedEventArgs e)
        {
            if (AppInfo.Instance.CurrentApp == AppID.None) return;

            // Dispose disposes this composite, so a load after a Dispose needs a fresh one before
            // anything is added to it.
            if (unloadedDisposables == null || unloadedDisposables.IsDisposed)
                unloadedDisposables = new CompositeDisposable();

            // reset cached view on load, in case the app was restored after minimizing
            _StageView = null;

            // Starts as an empty disposable so the first callback can dispose the previous value
            // unconditionally.
            interactionDisp = Disposable.Empty;
            // WhenAnyValue emits the current DataContext at once, so interaction handlers are
            // registered right away and re-registered on every later DataContext change.
            this.WhenAnyValue(x => x.DataContext)
                .Subscribe(_ =>
                {
                    interactionDisp.Dispose();
                    interactionDisp = RegisterInteractions();
                })
                .DisposeWith(unloadedDisposables);

            AnnotationViewModel aVM = this.DataContext as AnnotationViewModel;
            if (aVM == null) return;
            if (aVM.Parent is WebcamConnectionViewModel wCVM && !wCVM.IsCaptureDevice)
                return;
            // Each load drops the user-moved state, so a reloaded annotation goes back to default
            // placement until it is dragged again.
            toolbarIsMoved = false;
            hasValidNormalizedPos = false;

            if (!initialized)
            {
                initialized = true;
                Initialize();
            }

            // Drag move/up and flyout dismissal are handled at window level, so a drag keeps
            // working after the pointer leaves the toolbar.
            HookWindowEvents();
            // Runs after Initialize because Initialize stores scatterViewItem, which the hook
            // prefers over StageView as the element to listen on.
            HookAnnotationParentEvents().DisposeWith(unloadedDisposables);
        }
        /// <summary>
        /// Builds every long-lived subscription, each added to disposables. It reads vm.Parent once
        /// for the type checks, so a parent swap is not picked up by them.
        /// </summary>
        void Initialize()
        {
            var vm = DataContext as AnnotationViewModel;
            if (vm == null) return;
            // Dispose sets this to null, so a second initialization after Dispose starts with a
            // new composite.
            if (disposables == null)
                disposables = new CompositeDisposable();

            // Leaving the workspace hides the camera toggle and disposes the whole view, including
            // this subscription.
            MessageBus.Current.Listen<LeavingWorkspaceEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    CamBGToggleBtn.Visibility = Visibility.Collapsed;
                    Dispose();
                })
                .DisposeWith(disposables);

            // The toggle is only shown in the Stage app and only when the parent is the pitch
            // camera background; it follows the event's ShowingBGCam flag.
            MessageBus.Current.Listen<STAGECameraBgToggleEvent>()
                .Subscribe(x =>
                {
                    if (vm.Parent != null && AppInfo.Instance.CurrentApp == AppID.Stage && vm.Parent is ViewModels.Speech.PitchCameraBackgroundViewModel)
                        CamBGToggleBtn.Visibility = x.ShowingBGCam ? Visibility.Visible : Visibility.Collapsed;
                }).DisposeWith(disposables);

            // The pen flyout starts hidden; the PenSelectEnabled subscription below shows it.
            PenControlsViewbox.Visibility = Visibility.Collapsed;

            MediaItemViewModel mivm = vm.Parent;
            // A webcam that is not a capture device has no drawable surface, so the pen and erase
            // tools are hidden.
            if (mivm is WebcamConnectionViewModel wcvm && !wcvm.IsCaptureDevice)
            {
                PenSelectTB.Visibility = Visibility.Collapsed;
                EraseButton.Visibility = Visibility.Collapsed;
            }

            // Only drag start is listened to on the toolbar itself; moves and releases come from
            // the window handlers.
            ToolBar.PreviewTouchDown += ToolBar_PreviewTouchDown;
            ToolBar.PreviewStylusDown += ToolBar_PreviewStylusDown;
            ToolBar.TouchLeave += ToolBar_TouchLeave;

            if (mivm is WebViewModel)
            {
                // WhenAnyValue emits the current height immediately; Skip(2) drops that value and
                // the first change, so boundary checks start from the second height change onward.
                ToolBar.WhenAnyValue(x => x.ActualHeight)
                    .Skip(2) // Wait until the web browser loads (toolbar actualheight changes at least twice)
                    .Subscribe(x => BoundaryChecking()).DisposeWith(disposables);
            }

            // Background items cannot be saved or deleted from here. Zeroing the width as well as
            // collapsing keeps the delete button from taking space in the toolbar.
            if (mivm is IBackgroundViewModel)
            {
                InkSaveButton.Visibility = Visibility.Collapsed;
                DeleteBtn.Visibility = Visibility.Collapsed;
                DeleteBtn.IsEnabled = false;
                DeleteBtn.Width = 0;
            }

            if (scatterViewItem == null)
                scatterViewItem = this.FindParent<ScatterViewItem>();

            // In the Speech app without a scatter item, the toolbar position follows the alignment
            // events, and DistinctUntilChanged skips repeats of the same alignment. Otherwise the
            // toolbar is placed now if it is in a scatter item or already has a size, and the
            // SizeChanged handler covers the rest.
            if (AppInfo.Instance.CurrentApp == AppID.Speech && scatterViewItem == null)
            {
                MessageBus.Current.Listen<SpeechAlignEvent>()
                    .Select(x => x.AlignType)
                    .DistinctUntilChanged()
                    .Subscribe(x => PositionPitchBGToolbar(x))
                    .DisposeWith(disposables);
            }
            else
            {
                if (scatterViewItem != null || (ActualWidth > 0 && ActualHeight > 0))
                    InitToolPlacement();
                SizeChanged += AnnotationView_SizeChanged;
            }


            if (scatterViewItem != null)
            {
                // Reacts only to a reset aimed at this annotation's own parent: it re-enables
                // controls, moves the toolbar to the canvas origin (then clamps it) and fades the
                // tools back in.
                MessageBus.Current.Listen<ResetToolbarEvent>().Subscribe(x =>
                {
                    var mivm = x.MIVM;
                    if (mivm == null) return;
                    if (mivm.AnnotationViewModel == vm)
                    {
                        mivm.DisableControls = false;
                        ResetToolbarPosition(new Point(0, 0));
                        AnimateControlVis(false, mivm);
                    }
                }).DisposeWith(disposables);

                // For Miracast touchback mode, collapse the delete button
                // This prevents tap gestures from being interpreted as selection on the AnnotationView
                try
                {
                    // An exception while setting up this subscription is swallowed so the rest of
                    // Initialize still runs.
                    if (vm.Parent is ScreenMirrorConnectionViewModel screenMirrorVM && screenMirrorVM.IsMiracast)
                    {
                        screenMirrorVM.WhenAnyValue(x => x.IsMiracastTouchbackEnabled)
                            .ObserveOn(RxApp.MainThreadScheduler)
                            .Subscribe(enabled =>
                            {
                                if (DeleteBtn != null)
                                {
                                    DeleteBtn.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
                                }
                            })
                            .DisposeWith(disposables);
                    }
                }
                catch { }
            }

            // Hiding only fades out. Showing first runs BoundaryChecking so the toolbar appears at
            // a valid spot before it fades in.
            if (mivm != null)
            {
                mivm.WhenAnyValue(x => x.DisableControls)
                    .Subscribe(hideCTRLs =>
                    {
                        // The parent is read again on each change, so the visibility rules use the
                        // current parent rather than the one captured earlier.
                        if (vm == null) vm = DataContext as AnnotationViewModel;
                        MediaItemViewModel mivm = vm.Parent;
                        if (hideCTRLs)
                            AnimateControlVis(hideCTRLs, mivm);
                        else
                        {
                            BoundaryChecking();
                            AnimateControlVis(hideCTRLs, mivm);

                        }
                    }).DisposeWith(disposables);
            }

            // Stage-hosted annotations hide their parent's controls when another item asks for
            // exclusive controls, unless this annotation is in edit mode.
            if (scatterViewItem == null)
            {
                MessageBus.Current.Listen<HideAllOtherScatterItemControlsEvent>()
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(x =>
                    {
                        if (!(DataContext is AnnotationViewModel avm)) return;
                        var ivm = avm.Parent;
                        if (x.ScatterItemViewModel != ivm && !avm.EditMode)
                            ivm.DisableControls = true;
                    }).DisposeWith(disposables);
            }

            if (scatterViewItem == null)
            {
                // Without a scatter item, the bottom margin is the library view's height above the
                // canvas bottom (see GetTopAndBottomMargins). Its height changes therefore
                // re-clamp the toolbar and move the flyouts.
                var lv = StageView?.LibraryView;
                if (lv != null)
                {
                    _ = lv.WhenAnyValue(x => x.ActualHeight)
                       .Subscribe(_ =>
                       {
                           BoundaryChecking();
                           PlaceSubMenus();
                       }).DisposeWith(disposables);
                }
            }


            if (scatterView == null)
            {
                // Stored for the keyboard handler, which does nothing while this is null, and for
                // the normalized-position code.
                scatterView = StageView?.PART_ScatterView;
            }

            MediaItemViewModel mivm1 = vm.Parent;
            if (mivm1 != null)
            {
                // The flag says whether only a bounds check is wanted. With a wall SKU and a
                // scatter item: bounds check or full SetToolbarPosition. Otherwise a user-moved
                // toolbar with a saved normalized position is restored proportionally. Else the
                // flag again picks a bounds check or the default SetToolbarPosition.
                mivm1.CalcToolbarPos
                      .Subscribe(justBoundsCheck =>
                      {
                          // In wall SKU mode, always update position (deterministic, per-annotation)
                          if (AppInfo.Instance != null && AppInfo.Instance.IsWallSku && scatterViewItem != null)
                          {
                              if (justBoundsCheck)
                              {
                                  // Per-annotation mode: just boundary check, don't recalculate position
                                  BoundaryChecking();
                              }
                              else
                              {
                                  // Full reset: calculate position fresh
                                  SetToolbarPosition();
                              }
                          }
                          else if (toolbarIsMoved && hasValidNormalizedPos)
                          {
                              // Keeps a dragged toolbar at the same relative spot inside the
                              // resized item instead of snapping it back to the default.
                              RestoreToolbarFromNormalizedPosition();
                          }
                          else if (justBoundsCheck)
                          {
                              // Boundary check only - preserve position
                              BoundaryChecking();
                          }
                          else
                          {
                              // Full reset: set default position
                              SetToolbarPosition();
                          }
                      }).DisposeWith(disposables);
            }

            // Set before the subscription below, so the initial false is the value its Skip(1)
            // drops.
            vm.PenSelectEnabled = false;

            // Skip(1) ignores the value current at subscription; each later change recomputes the
            // toolbar position.
            vm.WhenAnyValue(x => x.ControlsInactiveUpdated)
                .Skip(1).Subscribe(x =>
                {
                    SetToolbarPosition();
                }).DisposeWith(disposables);

            // Disable if refreshing thumbnail
            mivm?.WhenAnyValue(x => x.RefreshingThumbnail)
                .Skip(1).Subscribe(x =>
                {

                    // Only annotatable parents hide the annotation layer while the thumbnail
                    // refreshes, and show it again afterwards.
                    if (!vm.Parent.IsAnnotatable) return;
                    if (x)
                        this.Visibility = Visibility.Collapsed;
                    else
                        this.Visibility = Visibility.Visible;
                }).DisposeWith(disposables);

            // Pen select stuff here
            vm.WhenAnyValue(x => x.PenSelectEnabled)
                .Skip(1).Subscribe(x =>
                {
                    // Shows the flyout and records it as current. A zero size is forced through
                    // Measure/Arrange/UpdateLayout first, because PlaceSubMenus subtracts the
                    // flyout width when docking on the left. The next three handlers follow the
                    // same pattern.
                    Viewbox vb = PenControlsViewbox;
                    if (x)
                    {
                        vb.Visibility = Visibility.Visible;
                        // Force layout so ActualWidth is not 0
                        if (vb.ActualWidth == 0 || vb.ActualHeight == 0)
                        {
                            // Measuring with infinite space gives the flyout its natural size
                            // regardless of the toolbar canvas.
                            vb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                            vb.Arrange(new Rect(0, 0, DesiredSize.Width, DesiredSize.Height));
                            UpdateLayout();
                        }
                        PlaceSubMenus();
                        // Recorded so a window press outside this flyout and outside the toolbar
                        // closes it through ClearFlyouts.
                        currentFlyout = vb;
                    }
                    else
                    {
                        if (currentFlyout == vb)
                            currentFlyout = null;
                        vb.Visibility = Visibility.Collapsed;
                    }
                }).DisposeWith(disposables);

            // Unlike the other flyout handlers, this one never changes the viewbox Visibility; it
            // only forces layout, places flyouts and tracks currentFlyout.
            vm.WhenAnyValue(x => x.DiscardPromptVisible)
                .Skip(1).Subscribe(x =>
                {
                    if (DiscardPromptViewbox == null) return;

                    if (x)
                    {
                        // Force layout so ActualWidth is not 0
                        if (DiscardPromptViewbox.ActualWidth == 0 || DiscardPromptViewbox.ActualHeight == 0)
                        {
                            DiscardPromptViewbox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                            DiscardPromptViewbox.Arrange(new Rect(0, 0, DesiredSize.Width, DesiredSize.Height));
                            UpdateLayout();
                        }
                        PlaceSubMenus();
                        currentFlyout = DiscardPromptViewbox;
                    }
                    else
                    {
                        // Clears the current flyout only if it is still this one, so closing it
                        // does not forget a different flyout opened since.
                        if (currentFlyout == DiscardPromptViewbox)
                            currentFlyout = null;
                    }
                }).DisposeWith(disposables);

            // Sticky-note background flyout: same show/measure/place/track pattern as the pen
            // flyout; it collapses and is untracked when disabled.
            vm.WhenAnyValue(x => x.StickyNotePopupEnabled)
                .Skip(1).Subscribe(x =>
                {
                    var v = StickyNoteBackgroundFlyout;
                    if (v == null) return;
                    if (x)
                    {
                        v.Visibility = Visibility.Visible;

                        if (v.ActualWidth == 0 || v.ActualHeight == 0)
                        {
                            v.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                            v.Arrange(new Rect(0, 0, DesiredSize.Width, DesiredSize.Height));
                            UpdateLayout();
                        }

                        PlaceSubMenus();
                        currentFlyout = v;
                    }
                    else
                    {
                        if (currentFlyout == v)
                            currentFlyout = null;
                        v.Visibility = Visibility.Collapsed;
                    }
                }).DisposeWith(disposables);

            // Zoom flyout: same pattern; null checks guard the case where the named element is
            // absent from the loaded template.
            vm.WhenAnyValue(x => x.IsZoomFlyoutVisible)
                .Skip(1).Subscribe(x =>
                {
                    if (ZoomFlyoutViewbox == null) return;

                    if (x)
                    {
                        ZoomFlyoutViewbox.Visibility = Visibility.Visible;

                        if (ZoomFlyoutViewbox.ActualWidth == 0 || ZoomFlyoutViewbox.ActualHeight == 0)
                        {
                            ZoomFlyoutViewbox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                            ZoomFlyoutViewbox.Arrange(new Rect(0, 0, DesiredSize.Width, DesiredSize.Height));
                            UpdateLayout();
                        }

                        PlaceSubMenus();
                        currentFlyout = ZoomFlyoutViewbox;
                    }
                    else
                    {
                        if (currentFlyout == ZoomFlyoutViewbox)
                            currentFlyout = null;
                        ZoomFlyoutViewbox.Visibility = Visibility.Collapsed;
                    }
                }).DisposeWith(disposables);

            // A flyout width becomes non-zero only after layout; re-placing then fixes left-docked
            // flyouts, whose X depends on that width.
            DiscardPromptViewbox.WhenAnyValue(x => x.ActualWidth)
                .Subscribe(x =>
                {
                    if (x > 0)
                        PlaceSubMenus();
                }).DisposeWith(disposables);

            PenControlsViewbox.WhenAnyValue(x => x.ActualWidth)
                .Subscribe(x =>
                {
                    if (x > 0)
                        PlaceSubMenus();
                }).DisposeWith(disposables);

            // Watch for minimize/restore events and layout changes to recalculate subtoolbar positions
            // When minimizing, the toolbar may get resized to fit minimize button, invalidating cached flyout positions
            ToolBar.Events().SizeChanged.Subscribe(_ =>
            {
                // Toolbar size changes, MainTools becoming visible, the global scale factor and
                // the four toolbar/MainTools dimensions all funnel into UpdateToolbarAndFlyouts.
                // Those WhenAnyValue streams also emit once when subscribed.
                UpdateToolbarAndFlyouts();
            }).DisposeWith(disposables);

            MainTools.WhenAnyValue(x => x.IsVisible)
                .Subscribe(x =>
                {
                    if (x)
                    {
                        UpdateToolbarAndFlyouts();
                    }
                }).DisposeWith(disposables);

            // Also watch for layout transform changes on annotation and toolbar
            // This includes scatter item transform changes during minimize
            AppInfo.Instance.WhenAnyValue(x => x.GlobalScaleFactor)
                .Subscribe(x => UpdateToolbarAndFlyouts()).DisposeWith(disposables);

            // Watch for changes in toolbar/annotation dimensions that might invalidate flyout positions
            this.WhenAnyValue(x => x.ToolBar.ActualWidth, x => x.ToolBar.ActualHeight,
                                x => x.MainTools.ActualWidth, x => x.MainTools.ActualHeight)
                .Subscribe(x => UpdateToolbarAndFlyouts()).DisposeWith(disposables);
        }
        /// <summary>
        /// Returns one disposable for all handler registrations; a DataContext that is not an
        /// annotation view model gets an empty composite.
        /// </summary>
        IDisposable RegisterInteractions()
        {
            var disp = new CompositeDisposable();

            if (!(DataContext is AnnotationViewModel vm))
                return disp;

            // The interaction input tells whether a button triggered the popup. If so, the popup
            // is centred on that button through Custom placement with offsets relative to this
            // view; otherwise it is centred on the view.
            vm.ShowBackupFreemiumPopup.RegisterHandler(async interaction =>
            {
                var isButton = interaction.Input;

                var popup = new FreemiumPopupDialog
                {
                    Text = LocalizationProviderHelper.GetLocalizedValue<string>("BackgroundMedia"),
                    Placement = PlacementMode.Center,
                    PlacementTarget = this
                };

                if (isButton)
                {
                    var btn = BackgroundSettingsButton;
                    var buttonCenter = btn.TranslatePoint(new Point(btn.ActualWidth / 2, btn.ActualHeight / 2), this);
                    popup.HorizontalOffset = buttonCenter.X;
                    popup.VerticalOffset = buttonCenter.Y;
                    popup.Placement = PlacementMode.Custom;
                }

                // Output is set only after the popup closes, so the view model's await resumes
                // once the user dismisses it.
                await popup.ShowAsync();
                interaction.SetOutput(Unit.Default);
            }).DisposeWith(disp);

            vm.ConfirmSaveInk.RegisterHandler(async interaction =>
            {
                // Output is true only when the user confirms the save dialog. Without a suite
                // licence, an upgrade popup is shown instead and the output is false, so the
                // caller saves nothing.
                var isButton = interaction.Input;

                // Freemium: show upgrade prompt instead of save dialog
                if (!Locator.Current.GetService<LicensingService>().CanRunSuite)
                {
                    // Anchoring matches the save dialog below: centred on the view, or on the ink
                    // save button when a button started the request.
                    var popup = new FreemiumPopupDialog { Text = LocalizationProviderHelper.GetLocalizedValue<string>("SaveInk"), Placement = PlacementMode.Center, PlacementTarget = this };
                    if (isButton)
                    {
                        var buttonCenter = InkSaveButton.TranslatePoint(new Point(InkSaveButton.Width / 2, InkSaveButton.Height / 2), this);
                        popup.HorizontalOffset = buttonCenter.X;
                        popup.VerticalOffset = buttonCenter.Y;
                        popup.Placement = PlacementMode.Custom;
                    }
                    await popup.ShowAsync();
                    interaction.SetOutput(false);
                    return;
                }

                // The same dialog element is reused on every request, so placement is reset to
                // Center before the optional button anchoring.
                var saveDialog = SaveDialog;
                saveDialog.Placement = PlacementMode.Center;
                saveDialog.PlacementTarget = this;

                if (isButton)
                {
                    var buttonCenter = InkSaveButton.TranslatePoint(new Point(InkSaveButton.Width / 2, InkSaveButton.Height / 2), this);
                    saveDialog.HorizontalOffset = buttonCenter.X;
                    saveDialog.VerticalOffset = buttonCenter.Y;
                    saveDialog.Placement = PlacementMode.Custom;
                }

                // Pre-fills the name from the parent. A cancel clears InkSaveFileName, a confirm
                // stores the edited name.
                saveDialog.SaveFileName = await vm.Parent.GetFileName();
                var saveResult = await saveDialog.ShowAsync();
                vm.Parent.InkSaveFileName = saveResult ? saveDialog.SaveFileName : null;
                interaction.SetOutput(saveResult);
            }).DisposeWith(disp);

            return disp;
        }

        /// <summary>
        /// Forgets any user move and saved normalized position and closes flyouts. It then sets the
        /// point and runs BoundaryChecking, so out-of-range points such as (0,0) above a top margin
        /// end up inside the limits.
        /// </summary>
        void ResetToolbarPosition(Point point)
        {
            toolbarIsMoved = false;
            hasValidNormalizedPos = false; // Clear normalized position on reset
            ClearFlyouts();
            VirtualToolBarPos = point;
            Canvas.SetLeft(ToolBar, point.X);
            Canvas.SetTop(ToolBar, point.Y);
            BoundaryChecking();
            PlaceSubMenus();
        }

        /// <summary>
        /// Updates toolbar and flyouts when layout changes (e.g., during minimize since minimize invalidates layouts)
        /// </summary>
        private void UpdateToolbarAndFlyouts()
        {
            // Order matters: the toolbar size is set first, the flyout scale is derived from the
            // toolbar height, and clamping and flyout placement then use the new sizes.
            UpdateToolbarSize();
            UpdateFlyoutSize();
            BoundaryChecking();
            PlaceSubMenus();
        }

        /// <summary>
        /// Updates toolbar size to expand to full available height when annotation is scaled
        /// </summary>
        private void UpdateToolbarSize()
        {
            // Example: ActualHeight 600 with margins top 40 and bottom 60 gives 500 available;
            // with MainTools 764 tall the threshold becomes min(500/764, 1) ≈ 0.654. With no room
            // left the sizes stay unchanged.
            var (topMargin, bottomMargin) = GetTopAndBottomMargins();

            // Calculate available height (annotation height minus margins)
            double availableHeight = ActualHeight - bottomMargin - topMargin;
            if (availableHeight <= 0) return;

            var vm = DataContext as AnnotationViewModel;
            if (vm?.Parent is not null)
            {
                // Capped at 1, so a tall item reports the full-size threshold rather than a value
                // above it.
                vm.Parent.ToolbarVertSizeThresholdValue = Math.Min(availableHeight / MainTools.ActualHeight, 1);
            }

            // Always expand to available height, starting fresh each time
            // This ensures proper sizing on restore (restore may set incorrect width based on canvas width)

            // Toolbar aspect ratio is 51.0236220472441/764 (width/height)
            // To expand to available height: keep aspect ratio by adjusting width too
            // When expanding, allow it to grow beyond intrinsic size (not just constrained by available height)
            double newHeight = Math.Min(
                    MainTools.ActualHeight * (51.0236220472441 / MainTools.ActualWidth),
                    availableHeight
                );

            // Example: MainTools 50 wide and 764 tall gives a first term of 764 × 51.02/50 ≈
            // 779.6. With 500 available, newHeight is 500 and the ratio is ≈ 0.654, which scales
            // the delete button below.
            double toolbarSizeRatio = newHeight / MainTools.ActualHeight;

            ToolBar.Height = newHeight;

            // Explicitly set DeleteBtnViewBox height to match toolbar expansion
            // Start from base size (CloserButtonSize) and scale by toolbarSizeRatio
            // This ensures we don't compound the scaling on repeated calls
            double baseButtonSize = (double)FindResource("CloserButtonSize");
            double buttonSize = toolbarSizeRatio * baseButtonSize;

            // The minimum of 1 keeps the delete button with a positive height even when the ratio
            // becomes tiny.
            DeleteBtnViewBox.Height = Math.Max(buttonSize, 1);
        }

        /// <summary>
        /// Updates flyout sizes to scale with toolbar and annotation when layout changes (e.g., during minimize)
        /// </summary>
        private void UpdateFlyoutSize()
        {
            // Calculate scalefactor to match toolbar, then apply to all flyouts
            double scaleFactor = 1.0;
            // Before layout either height can be 0; the scale then stays 1 instead of dividing by
            // zero.
            if (ToolBar.ActualHeight > 0 && MainTools.ActualHeight > 0)
            {
                // Flyouts shrink with the toolbar but never grow past full size. Example: toolbar
                // 500 tall over 764-tall tools gives ≈ 0.654.
                scaleFactor = Math.Min(ToolBar.ActualHeight / MainTools.ActualHeight, 1);
            }

            // Apply to all flyouts
            PenControlsViewbox.LayoutTransform = new ScaleTransform(scaleFactor, scaleFactor);
            ZoomFlyoutViewbox.LayoutTransform = new ScaleTransform(scaleFactor, scaleFactor);
            StickyNoteBackgroundFlyout.LayoutTransform = new ScaleTransform(scaleFactor, scaleFactor);
            DiscardPromptViewbox.LayoutTransform = new ScaleTransform(scaleFactor, scaleFactor);
        }

        /// <summary>
        /// Places the Speech background toolbar inside the view from an alignment value, then goes
        /// through ResetToolbarPosition so the point is clamped and flyouts follow.
        /// </summary>
        private void PositionPitchBGToolbar(SpeechAlignType speechAlign)
        {
            // Left sits one toolbar width from the left edge and right two widths from the right
            // edge, both centred vertically. Example: view 1000×800, toolbar 50×400 gives (50,200)
            // and (900,200).
            Point left = new Point(ToolBar.ActualWidth, (ActualHeight - ToolBar.ActualHeight) / 2);
            Point right = new Point(ActualWidth - 2 * ToolBar.ActualWidth, (ActualHeight - ToolBar.ActualHeight) / 2);

            // These two variants sit at one eighth of the free height instead of half: (50,50) and
            // (900,50) for the example above.
            Point left2 = new Point(ToolBar.ActualWidth, (ActualHeight - ToolBar.ActualHeight) / 8);
            Point right2 = new Point(ActualWidth - 2 * ToolBar.ActualWidth, (ActualHeight - ToolBar.ActualHeight) / 8);

            Point pos;
            switch (speechAlign)
            {
                case SpeechAlignType.TopLeft: pos = left; break;
                case SpeechAlignType.MidLeft: pos = left; break;
                case SpeechAlignType.BottomLeft: pos = left; break;
                case SpeechAlignType.TopRight: pos = right; break;
                // As written, MidRight takes the upper-left point and BottomRight the upper-right
                // point.
                case SpeechAlignType.MidRight: pos = left2; break;
                case SpeechAlignType.BottomRight: pos = right2; break;
                case SpeechAlignType.Entire: pos = left; break;
                case SpeechAlignType.EntireRight: pos = right; break;
                // Any alignment not listed goes to the canvas origin, which ResetToolbarPosition
                // then clamps.
                default: pos = new Point(0, 0); break;
            }

            ResetToolbarPosition(pos);
        }


        #region TOOL BAR FUNCTIONALITY

        /// <summary>
        /// Subscribed to the parent's TouchDown. It records the touch for wall-SKU placement and,
        /// when the toolbar is not user-moved or dragging, chooses a side from which half of the
        /// view was touched.
        /// </summary>
        void AnnotationParent_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            // Track last known pointer position on touch down
            TouchPoint tp = e.GetTouchPoint(this);
            // Records the touch position in this view's coordinates for SetToolbarPosition.
            if (tp == null) return;

            lastPointerPos = tp.Position;
            hasLastPointerPos = true;

            // in workspace immedate app
            if (scatterViewItem == null)
                scatterViewItem = this.FindParent<ScatterViewItem>();

            // In wall SKU mode, SetToolbarPosition() handles positioning to follow the touch
            if (AppInfo.Instance != null && AppInfo.Instance.IsWallSku && scatterViewItem != null)
                return;

            // Only VirtualToolBarPos changes here. SetToolbarPosition later keeps this X and
            // applies it to the canvas, while BoundaryChecking instead reloads the position from
            // the canvas.
            if (!toolbarIsMoved && !IsDragging && ActualWidth > 0)
            {
                Point posTouch = tp.Position;

                // Anchor relative to the thing
                double halfWidth = this.ActualWidth * 0.50;

                // Touches in the left half pick the left side: one toolbar width in when
                // stage-hosted, flush at 0 in a scatter item.
                if (posTouch.X < halfWidth)
                {
                    if (scatterViewItem == null)
                        VirtualToolBarPos = new Point(ToolBar.ActualWidth, 0);
                    else
                        VirtualToolBarPos = new Point(0, 0);
                }
                else
                {
                    // Example: width 1000, toolbar 50, touch at X 700 gives 950 in a scatter item
                    // and 900 on the stage, matching the stage's two-width inset on the right.
                    if (scatterViewItem == null)
                        VirtualToolBarPos = new Point(this.ActualWidth - ToolBar.ActualWidth * 2, 0);
                    else
                        VirtualToolBarPos = new Point(this.ActualWidth - ToolBar.ActualWidth, 0);
                }
            }
        }

        void AnnotationParent_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse events promoted from stylus input are skipped here; stylus and touch presses
            // come through the touch handler instead.
            if (e.StylusDevice != null)
                return;
            if (e.ChangedButton != MouseButton.Left)
                return;
            Point pos = e.GetPosition(this);
            lastPointerPos = pos;
            hasLastPointerPos = true;
        }

        /// <summary>
        /// A window press closes the open flyout unless a touch is over that flyout or the toolbar
        /// itself.
        /// </summary>
        void Window_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            if (currentFlyout == null) return;
            if (currentFlyout.AreAnyTouchesOver || ToolBar.AreAnyTouchesOver) return;
            ClearFlyouts();
        }

        /// <summary>
        /// Mouse counterpart of the touch dismissal, using IsMouseOver.
        /// </summary>
        void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (currentFlyout == null) return;
            if (currentFlyout.IsMouseOver || ToolBar.IsMouseOver) return;
            ClearFlyouts();
        }

        /// <summary>
        /// The flag true means hide. The final state is decided in the delete button's
        /// fade-completion callback from the parent's current DisableControls, so a toggle during
        /// the fade ends in the latest state.
        /// </summary>
        void AnimateControlVis(bool x, MediaItemViewModel mivm)
        {
            // MainTools becomes Hidden, which keeps its layout space, while the delete button is
            // Collapsed; Speech mode keeps the delete button collapsed even when controls are
            // shown.
            Action checkAndSetStateAfterAnim = () =>
            {
                if (mivm.DisableControls)
                {
                    DeleteBtn.IsHitTestVisible = false;
                    DeleteBtn.Visibility = Visibility.Collapsed;
                    MainTools.Visibility = Visibility.Hidden;
                }
                else
                {
                    DeleteBtn.IsHitTestVisible = true;
                    DeleteBtn.Visibility = mivm.IsSpeechMode ? Visibility.Collapsed : Visibility.Visible;
                    MainTools.Visibility = Visibility.Visible;
                }
            };

            // Showing makes both elements visible before the 250 ms fade-in so the fade can be
            // seen; they are enabled immediately.
            if (x == false)
            {
                MainTools.Visibility = Visibility.Visible;
                DeleteBtn.Visibility = mivm.IsSpeechMode ? Visibility.Collapsed : Visibility.Visible;
                UIAnimationHelper.OpacityToAnimator(MainTools, 1, 250);
                UIAnimationHelper.OpacityToAnimator(DeleteBtn, 1, 250, () => checkAndSetStateAfterAnim());

                MainTools.IsEnabled = true;
                DeleteBtn.IsEnabled = true;
            }
            else
            {
                // Hiding uses a short 50 ms fade and disables input at once, so taps during the
                // fade do nothing.
                UIAnimationHelper.OpacityToAnimator(MainTools, 0, 50);
                UIAnimationHelper.OpacityToAnimator(DeleteBtn, 0, 50, () => checkAndSetStateAfterAnim());
                MainTools.IsEnabled = false;
                DeleteBtn.IsEnabled = false;
            }

        }

        /// <summary>
        /// Closes flyouts by clearing their view-model flags, which the Initialize subscriptions
        /// turn into collapsed viewboxes. It also marks the parent pinned.
        /// </summary>
        void ClearFlyouts()
        {
            currentFlyout = null;
            if (!(DataContext is AnnotationViewModel avm)) return;
            // The flags are reset only when something is selected; the parent is pinned either
            // way.
            if (avm.AnySelected)
            {
                avm.PenSelectEnabled = false;
                avm.SizeSelectEnabled = false;
                avm.ColorPickerEnabled = false;
                avm.BrowserPopupEnabled = false;
                avm.StickyNotePopupEnabled = false;
                avm.ConferenceCamMaskEnabled = false;
                avm.IsZoomFlyoutVisible = false;
                avm.DiscardPromptVisible = false;
            }

            MediaItemViewModel mivm = avm.Parent;

            if (mivm == null) return;

            mivm.IsPinned = true;
            mivm.IsBeingPinned = false;
        }

        /// <summary>
        /// Turning the Stage camera background off shows its camera item again (ScatterView) and
        /// stops the background camera.
        /// </summary>
        private void CamBGToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only unchecking acts: it announces that the background camera is off so the camera
            // item shows again, and runs the stop command on the background view model.
            if (CamBGToggleBtn.IsChecked == false && (DataContext as AnnotationViewModel)?.Parent is ViewModels.Speech.PitchCameraBackgroundViewModel bg)
            {
                MessageBus.Current.SendMessage(new STAGECameraBgToggleEvent(false, false, bg.ConnectMoniker, bg.WebcamConnection));
                bg.StopCommand.Execute().Subscribe();
            }
        }

        void ReleasePins(object sender, TouchEventArgs e)
        {

            // Only re-docks the flyouts and stops the touch from routing further; no pin state
            // changes here.
            PlaceSubMenus();

            if (e != null)
                e.Handled = true;
        }

        (double top, double bottom) GetTopAndBottomMargins()
        {
            // Margins are distances in ToolbarCanvas units: space kept free at the top and the
            // height from the canvas bottom up to the item's control strip.
            var adjustParent = this.FindParent<ScatterViewItem>();
            var content = VisualUtility.FindChild(adjustParent, "PART_Content") as ViewModelViewHost;
            // Stage-hosted case: the top margin is 0 and the bottom margin reaches up to the
            // library view. Example: canvas 1080 tall with the library at Y 900 gives (0, 180);
            // with no library view the margin equals the full canvas height.
            if (adjustParent == null || content == null)
            {
                // if we aren't in the workspace then we can assume
                // there are never any buttons at the top of the app
                // and the buttons for bespoke controls for sure don't exist
                Point posRelativetoToolbarStageView = StageView?.LibraryView?.TranslatePoint(new Point(0, 0), ToolbarCanvas) ?? new Point(0, 0);
                return (0, ToolbarCanvas.ActualHeight - posRelativetoToolbarStageView.Y);
            }

            // Example: canvas 720 tall with the controls' top at Y 660 gives a bottom margin of
            // 60.
            double CalcBottomMargin(FrameworkElement fe)
            {
                Point rel = fe.TranslatePoint(new Point(0, 0), ToolbarCanvas);
                double bottomMargin = ToolbarCanvas.ActualHeight - rel.Y;
                return bottomMargin;
            }

            // need distance from bottom to control space 
            double? topMargin = DeleteBtnViewBox.Height;
            // Each known content type measures its own control strip, and only while that strip is
            // visible; invisible strips and unknown content give 0.
            double? bottomMargin = null;

            if (content.Content is DocumentControl doc)
            {
                bottomMargin = doc.SliderViewBox is not null && doc.SliderViewBox.IsVisible ? CalcBottomMargin(doc.SliderViewBox) : 0;
            }
            else if (content.Content is VideoItemControl avc)
            {
                bottomMargin = avc.VideoControls is not null && avc.VideoControls.IsVisible ? CalcBottomMargin(avc.VideoControls) : 0;
            }
            else if (content.Content is ScreenMirrorConnectionView vv)
            {
                bottomMargin = vv.PART_VideoControls is not null && vv.PART_VideoControls.IsVisible ? CalcBottomMargin(vv.PART_VideoControls) : 0;
            }
            else if (content.Content is WebcamConnectionView wcv)
            {
                bottomMargin = wcv.PART_ControlsViewBox is not null && wcv.PART_ControlsViewBox.IsVisible ? CalcBottomMargin(wcv.PART_ControlsViewBox) : 0;
            }
            else if (content.Content is SimpleWebControl web)
            {
                // For an embed flagged by IsYoutubeEmbed, fixed margins are scaled by the scatter
                // item's ScaleY. Example: ScaleY 0.5 gives a top of max(delete-box height, 52) and
                // a bottom of 40.
                if (web.ViewModel?.IsYoutubeEmbed ?? false)
                {
                    // this is super duper ugly and should be much more consistently checked and dynamicly calculated
                    // but kind of a one-off thing, so filth it is

                    // // 680px per original yt design
                    // below 680x, original yt players overlap, 360p video y: 168, playbar y: 200px; below 680p, full"720p" play bar overlaps video, set to: 104px
                    topMargin = Math.Max(topMargin.Value, 104 * adjustParent.ScaleY);
                    // from testing shadows can be: 0,-48; 0,-32; 0,-24; 0,-16 for player size, programatically seems hard to get these values from yt html as schema changes... so just covering empiracle observations with this shite...
                    bottomMargin = 80 * adjustParent.ScaleY;
                }
                else
                {
                    bottomMargin = web.PART_ControlsViewBox is not null && web.PART_ControlsViewBox.IsVisible ? CalcBottomMargin(web.PART_ControlsViewBox) : 0;
                }
            }
            else
                bottomMargin = 0;
            // Every branch above assigns both margins, so both values are present here.
            return (topMargin.Value, bottomMargin.Value);
        }
        #endregion TOOL BAR FUNCTIONALITY
        #region TOOL BAR DRAGGING
        private void ToolBar_TouchLeave(object sender, TouchEventArgs e)
        {
            // Don't release capture on touch leave - touch events might still come to us
            // We'll release on PreviewTouchUp instead
        }

        /// <summary>
        /// Touch presses go through the shared pointer path with the touch wrapped in
        /// ReactivPointerArgs.
        /// </summary>
        private void ToolBar_PreviewTouchDown(object sender, TouchEventArgs e)

        {
            ToolBar_PreviewPointerDown(sender, new ReactivPointerArgs(e));
        }

        private void ToolBar_PreviewStylusDown(object sender, StylusDownEventArgs e)
        {
            // Only devices that InputHelpers.IsStylus accepts pass, so a touch that also raises
            // stylus events is not handled twice.
            if (InputHelpers.IsStylus(e.StylusDevice)) ToolBar_PreviewPointerDown(sender, new ReactivPointerArgs(e));
        }

        /// <summary>
        /// Starts a drag unless another pointer already owns one.
        /// </summary>
        private void ToolBar_PreviewPointerDown(object sender, ReactivPointerArgs e)
        {
            if (DraggingTouchId != -1) return;
            var args = e;

            if (!(DataContext is AnnotationViewModel avm)) return;
            // Controls are marked fully visible at the start of a drag.
            avm.ControlsFullyVisible = true;


            // The id is claimed before anything else can start a drag with a second pointer.
            DraggingTouchId = args.Id;
            IsDragging = true;
            totalDeltaMoved = 0;
            // Start positions use ToolbarCanvas coordinates, the same space as Canvas.Left/Top, so
            // move deltas apply directly.
            lastPos = args.GetPosition(ToolbarCanvas);
            startDragPos = lastPos;
            // Syncs the virtual position with the actual canvas position in case another path
            // moved the toolbar without updating it.
            VirtualToolBarPos = new Point(Canvas.GetLeft(ToolBar), Canvas.GetTop(ToolBar));
            avm.IsToolBarMoving = true;

            // Capture the device (touch or stylus) on ToolBar
            TouchDevice device = args.Device as TouchDevice;
            // Only touch devices are captured; the cast gives null for a stylus, so no capture is
            // taken then.
            if (device != null)
            {
                ToolBar.CaptureTouch(device);
            }
            // Marks the press handled so it does not keep routing past the toolbar.
            args.Handled = true;
        }

        private void Window_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            Window_PointerMove(sender, new ReactivPointerArgs(e));
        }

        private void Window_PreviewStylusMove(object sender, StylusEventArgs e)
        {
            // Stylus moves are filtered like stylus presses so a touch is not processed twice.
            if (InputHelpers.IsStylus(e.StylusDevice)) Window_PointerMove(sender, new ReactivPointerArgs(e));
        }

        /// <summary>
        /// Moves only for the pointer that owns the drag. Example: lastPos (100,200) and current
        /// (110,195) give a delta of (10,−5), added to the toolbar position.
        /// </summary>
        private void Window_PointerMove(object sender, ReactivPointerArgs e)
        {
            ReactivPointerArgs args = e;

            if (DraggingTouchId != args.Id) return;

            Point curPos = args.GetPosition(ToolbarCanvas);
            // lastPos is updated at once, so the next move yields only its own increment.
            Vector delta = curPos - lastPos;
            lastPos = curPos;

            SetPosition(delta, ToolBar);

            // Flyouts follow the toolbar on each move; no clamping happens until release.
            PlaceSubMenus();
        }

        private void Window_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            Window_PreviewPointerUp(sender, new ReactivPointerArgs(e));
        }

        private void Window_PreviewStylusUp(object sender, StylusEventArgs e)
        {
            if (InputHelpers.IsStylus(e.StylusDevice)) Window_PreviewPointerUp(sender, new ReactivPointerArgs(e));
        }

        /// <summary>
        /// Ends the drag for the owning pointer only: frees the id, clears the moving flag and
        /// releases touch capture. It then clamps the toolbar, which also saves or resets the moved
        /// state.
        /// </summary>
        private void Window_PreviewPointerUp(object sender, ReactivPointerArgs e)
        {
            ReactivPointerArgs args = e;
            if (DraggingTouchId != args.Id) return;

            DraggingTouchId = -1;
            IsDragging = false;

            // Hit testing on the main tools is switched back on when a drag ends.
            MainTools.IsHitTestVisible = true;

            if (DataContext is AnnotationViewModel avm)
                avm.IsToolBarMoving = false;

            // Release the device (touch or stylus) from ToolBar
            TouchDevice device = args.Device as TouchDevice;
            if (device != null)
            {
                ToolBar.ReleaseTouchCapture(device);
            }
            BoundaryChecking();

            // Asks the scatter item to skip hiding its controls on this one pointer-up, so the
            // drag release does not hide the toolbar just moved.
            if (scatterViewItem != null)
                scatterViewItem.BlockHidingControlsOnceOnPointerUp = true;
        }

        #endregion TOOL BAR DRAGGING

        #region UTILITIES
        /// <summary>
        /// Does nothing when the control is not yet inside a window. The window reference is kept
        /// so the handlers can be removed later.
        /// </summary>
        void HookWindowEvents()
        {
            window = Window.GetWindow(this);
            if (window == null) return;
            window.PreviewMouseDown += Window_PreviewMouseDown;
            window.PreviewTouchDown += Window_PreviewTouchDown;

            window.PreviewTouchMove += Window_PreviewTouchMove;
            window.PreviewStylusMove += Window_PreviewStylusMove;

            window.PreviewTouchUp += Window_PreviewTouchUp;
            window.PreviewStylusUp += Window_PreviewStylusUp;

            window.PreviewKeyDown += MainWindow_PreviewKeyDown;
            window.PreviewKeyUp += MainWindow_PreviewKeyUp;
        }

        void UnhookWindowEvents()
        {
            // With no window hooked there is nothing to remove.
            if (window == null) return;
            window.PreviewMouseDown -= Window_PreviewMouseDown;
            window.PreviewTouchDown -= Window_PreviewTouchDown;

            window.PreviewTouchMove -= Window_PreviewTouchMove;
            window.PreviewStylusMove -= Window_PreviewStylusMove;

            window.PreviewTouchUp -= Window_PreviewTouchUp;
            window.PreviewStylusUp -= Window_PreviewStylusUp;

            window.PreviewKeyDown -= MainWindow_PreviewKeyDown;
            window.PreviewKeyUp -= MainWindow_PreviewKeyUp;
        }

        /// <summary>
        /// The returned disposable removes the handlers from the element captured here, so
        /// unhooking works even after the scatter item reference is cleared.
        /// </summary>
        IDisposable HookAnnotationParentEvents()
        {
            // A scatter item is preferred; otherwise the stage itself supplies the touch, mouse
            // and key events.
            FrameworkElement annoParent = scatterViewItem ?? (FrameworkElement)StageView;
            if (annoParent == null) return Disposable.Empty;

            annoParent.TouchDown += AnnotationParent_PreviewTouchDown;
            annoParent.PreviewMouseDown += AnnotationParent_PreviewMouseDown;
            annoParent.KeyDown += AnnoParent_KeyDown;

            return Disposable.Create(() =>
            {
                annoParent.TouchDown -= AnnotationParent_PreviewTouchDown;
                annoParent.PreviewMouseDown -= AnnotationParent_PreviewMouseDown;
                annoParent.KeyDown -= AnnoParent_KeyDown;
            });
        }

        /// <summary>
        /// Ignored while a dialog is open or for auto-repeat. A non-modifier key clears the faux
        /// edit mode; Shift selects Resize and Ctrl selects Rotate.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var dialogSvc = Locator.Current.GetService<IDialogHostService>();

            if (dialogSvc.DialogOpen)
            {
                return;
            }

            if (e.IsRepeat) return;
            if (!(DataContext is AnnotationViewModel avm)) return;

            bool isCtrl = (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl);
            bool isShift = (e.Key == Key.LeftShift || e.Key == Key.RightShift);

            if (!isCtrl && !isShift)
            {
                avm.FauxKeyboardEditMode = FauxKeyboardEditMode.None;
                return;
            }

            // Without a scatter view there is nothing to resize or rotate, so modifier keys are
            // ignored.
            if (scatterView == null) return;

            // Only the key just pressed is examined: pressing Shift while Ctrl is held switches to
            // Resize.
            if (isShift)
            {
                avm.FauxKeyboardEditMode = FauxKeyboardEditMode.Resize;
            }
            else if (isCtrl)
            {
                avm.FauxKeyboardEditMode = FauxKeyboardEditMode.Rotate;
            }
        }

        /// <summary>
        /// When a modifier is released, the mode is recomputed from the modifiers still held.
        /// Example: releasing Shift while Ctrl stays down switches to Rotate; releasing the last
        /// one gives None.
        /// </summary>
        private void MainWindow_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (!(DataContext is AnnotationViewModel avm)) return;
            if (avm.FauxKeyboardEditMode == FauxKeyboardEditMode.None) return;

            bool isCtrl = (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl);
            bool isShift = (e.Key == Key.LeftShift || e.Key == Key.RightShift);
            // Keys other than Ctrl and Shift leave the mode unchanged on release.
            if (!isCtrl && !isShift) return;

            ModifierKeys mods = Keyboard.Modifiers;
            if ((mods & ModifierKeys.Shift) != 0)
            {
                avm.FauxKeyboardEditMode = FauxKeyboardEditMode.Resize;
            }
            else if ((mods & ModifierKeys.Control) != 0)
            {
                avm.FauxKeyboardEditMode = FauxKeyboardEditMode.Rotate;
            }
            else
            {
                avm.FauxKeyboardEditMode = FauxKeyboardEditMode.None;
            }
        }

        /// <summary>
        /// Alt+1/2/3 select pen, highlighter and laser pointer. With Alt held WPF reports the digit
        /// in SystemKey, and the modifiers must be Alt alone.
        /// </summary>
        void AnnoParent_KeyDown(object sender, KeyEventArgs e)
        {
            if (DataContext is not AnnotationViewModel vm) return;
            if (e.IsRepeat) return;

            if (Keyboard.Modifiers == ModifierKeys.Alt)
            {
                if (!vm.IsPenSelectSupported) return;

                // Brings the controls back first. On the stage this shows the stage toolbar if the
                // parent's controls are disabled and resets the inactivity timer; in a scatter
                // item it asks the item to show its controls.
                void ShowControls()
                {
                    if (scatterViewItem == null)
                    {
                        var stageView = StageView;
                        if (stageView != null)
                        {
                            if (vm.Parent.DisableControls)
                            {
                                stageView.ShowToolbar(true);
                            }
                            stageView.ResetInactivityControls();
                        }
                    }
                    else
                        scatterViewItem.ShowControls(true);
                }

                // Each handled shortcut is marked handled so nothing else acts on it; other digits
                // fall through untouched.
                if (e.SystemKey == Key.D1)
                {
                    ShowControls();
                    vm.SelectedPenMode = PenMode.Pen;
                    e.Handled = true;
                }
                else if (e.SystemKey == Key.D2)
                {
                    ShowControls();
                    vm.SelectedPenMode = PenMode.Highlighter;
                    e.Handled = true;
                }
                else if (e.SystemKey == Key.D3)
                {
                    ShowControls();
                    vm.SelectedPenMode = PenMode.LaserPointer;
                    e.Handled = true;
                }
            }
        }
        #endregion

        #region   GET SET HIDE
        /// <summary>
        /// Applies one drag delta. Example: three moves of length 10 give a distance of 30, which
        /// is over 24, so the toolbar counts as user-moved.
        /// </summary>
        void SetPosition(Vector delta, object sender = null)
        {
            if (scatterViewItem == null)
                scatterViewItem = this.FindParent<ScatterViewItem>();

            // Reset flag when user manually moves the toolbar
            justRestoredPosition = false;

            totalDeltaMoved += delta.Length;
            if (totalDeltaMoved > 24) // in device-independent units, 1/96 inch per unit
                toolbarIsMoved = true;

            // Canvas coordinates are used directly, with no clamping until the drag ends.
            VirtualToolBarPos = new Point(VirtualToolBarPos.X + delta.X, VirtualToolBarPos.Y + delta.Y);

            Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
            Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);
        }

        /// <summary>
        /// Calculates and stores the toolbar's normalized position relative to the annotation bounds.
        /// Normalized position (0,0) = top-left, (1,1) = bottom-right of annotation bounds.
        /// </summary>
        void SaveNormalizedToolbarPosition()
        {
            // Don't save during restoration to avoid conflicts
            if (isRestoringPosition)
                return;

            // Find the scatter item if we don't have it cached
            if (scatterViewItem == null)
                scatterViewItem = this.FindParent<ScatterViewItem>();

            // Find the scatter view if we don't have it cached
            if (scatterView == null)
                scatterView = this.FindParent<ScatterView>();

            // Only scatter-hosted annotations inside a scatter view can save a normalized
            // position.
            if (scatterViewItem == null || scatterView == null)
                return;

            if (ToolBar == null || ToolbarCanvas == null)
                return;

            // A failed transform, for example when the scatter view is no longer an ancestor, is
            // swallowed and the previous saved position is kept.
            try
            {
                // Get annotation bounds (scatter item bounds in scatter view coordinates)
                Rect annotationBounds = scatterViewItem.TransformToAncestor(scatterView)
                    .TransformBounds(new Rect(0, 0, scatterViewItem.ActualWidth, scatterViewItem.ActualHeight));


                // Get toolbar position and bounds in scatter view coordinates
                Rect toolbarBounds = ToolBar.TransformToAncestor(scatterView)
                    .TransformBounds(new Rect(0, 0, ToolBar.ActualWidth, ToolBar.ActualHeight));


                // Sanity check on the toolbar's scale
                double toolbarWidthRatio = toolbarBounds.Width / ToolBar.ActualWidth;
                // Example: a toolbar 50 wide that renders 40 wide gives 0.8, so nothing is saved.
                // Only scales within ±10% of 1 are stored.
                if (toolbarWidthRatio < 0.9 || toolbarWidthRatio > 1.1)
                {
                    // Scale is wrong, don't save position
                    return;
                }

                // Get toolbar position in scatter view coordinates using VirtualToolBarPos
                GeneralTransform toolbarTransform = ToolbarCanvas.TransformToAncestor(scatterView);
                // The virtual position rather than the rendered bounds gives the top-left,
                // converted into the same scatter-view space as the item bounds.
                Point toolbarPosInScatterView = toolbarTransform.Transform(VirtualToolBarPos);

                // Check for invalid bounds
                if (annotationBounds.Width <= 0 || annotationBounds.Height <= 0 ||
                    toolbarBounds.Width <= 0 || toolbarBounds.Height <= 0)
                {
                    return;
                }

                // Calculate normalized position (0-1 range)
                // Normalized = (toolbarPos - annotationTopLeft) / (annotationSize - toolbarSize)
                double availableWidth = Math.Max(annotationBounds.Width - toolbarBounds.Width, 1);
                // The minimum of 1 avoids dividing by zero when the toolbar is as large as the
                // item.
                double availableHeight = Math.Max(annotationBounds.Height - toolbarBounds.Height, 1);

                // Normalized X = (toolbarX - annotationLeft) / availableWidth
                // Normalized Y = (toolbarY - annotationTop) / availableHeight
                double normalizedX = (toolbarPosInScatterView.X - annotationBounds.X) / availableWidth;
                // Example: item at (100,100) sized 800×600, toolbar 50×400 at (475,200): available
                // space 750×200, normalized (0.5, 0.5).
                double normalizedY = (toolbarPosInScatterView.Y - annotationBounds.Y) / availableHeight;


                // Clamp to valid range
                normalizedToolbarPos = new Point(
                    Math.Max(0, Math.Min(normalizedX, 1)),
                    Math.Max(0, Math.Min(normalizedY, 1))
                );
                // Set only when a value was actually computed; the early returns and the catch
                // leave the flag unchanged.
                hasValidNormalizedPos = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Restores toolbar position from normalized coordinates within the current annotation bounds.
        /// </summary>
        void RestoreToolbarFromNormalizedPosition()
        {
            // Only restore if user has manually moved the toolbar
            if (!hasValidNormalizedPos || !toolbarIsMoved)
                return;

            // Find the scatter item if we don't have it cached
            if (scatterViewItem == null)
                scatterViewItem = this.FindParent<ScatterViewItem>();

            // Find the scatter view if we don't have it cached
            if (scatterView == null)
                scatterView = this.FindParent<ScatterView>();

            // Same preconditions as saving; without them the toolbar stays where it is.
            if (scatterViewItem == null || scatterView == null)
                return;

            if (ToolBar == null || ToolbarCanvas == null)
                return;

            try
            {
                // Get annotation bounds in scatter view coordinates
                Rect annotationBounds = scatterViewItem.TransformToAncestor(scatterView)
                    .TransformBounds(new Rect(0, 0, scatterViewItem.ActualWidth, scatterViewItem.ActualHeight));


                // Get toolbar size
                Rect toolbarBounds = ToolBar.TransformToAncestor(scatterView)
                    .TransformBounds(new Rect(0, 0, ToolBar.ActualWidth, ToolBar.ActualHeight));


                // Check for invalid bounds
                if (annotationBounds.Width <= 0 || annotationBounds.Height <= 0 ||
                    toolbarBounds.Width <= 0 || toolbarBounds.Height <= 0)
                {
                    return;
                }

                // Calculate mathematically correct position from normalized coordinates
                // Position in annotation bounds = top-left + (normalized * available space)
                double availableWidth = Math.Max(annotationBounds.Width - toolbarBounds.Width, 1);
                double availableHeight = Math.Max(annotationBounds.Height - toolbarBounds.Height, 1);

                // Same example after the item grows to 1000×800 at (100,100): available space
                // 950×400 puts the toolbar at (575,300) in scatter-view space.
                Point mathematicalPos = new Point(
                    annotationBounds.X + normalizedToolbarPos.X * availableWidth,
                    annotationBounds.Y + normalizedToolbarPos.Y * availableHeight
                );


                // Convert to toolbar coordinates
                GeneralTransform inverseTransform = ToolbarCanvas.TransformToAncestor(scatterView).Inverse;
                // Inverse is null for a transform that cannot be inverted; the toolbar then keeps
                // its position, but the boundary check below still runs.
                if (inverseTransform != null)
                {
                    Point mathematicalPosInToolbarCoords = inverseTransform.Transform(mathematicalPos);

                    // Set the position directly - this is the mathematically correct position
                    // Normalized position (0,0) = top-left, should be positioned at top-left of annotation
                    VirtualToolBarPos = mathematicalPosInToolbarCoords;
                    Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
                    Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);
                }

                // Set flags to prevent BoundaryChecking from fighting the restoration
                isRestoringPosition = true;
                // Both flags are set before BoundaryChecking: the first stops it from saving over
                // the normalized value, the second skips its edge-reset test.
                justRestoredPosition = true;
                try
                {
                    // Apply boundary checking to ensure it stays within bounds
                    // BoundaryChecking will not reset position since we're within bounds
                    BoundaryChecking();
                }
                finally
                {
                    // Only the first flag is cleared here; the other stays set until the next
                    // manual move.
                    isRestoringPosition = false;
                    // Keep justRestoredPosition = true for a longer time to prevent other calls
                    // The flag will be reset when user manually moves the toolbar
                }
            }
            catch
            {
                // On error, try to restore using simple boundary checking
                isRestoringPosition = true;
                // The fallback still clamps the toolbar under the same protection, so a transform
                // failure does not drop the user-moved state.
                justRestoredPosition = true;
                try
                {
                    BoundaryChecking();
                }
                finally
                {
                    isRestoringPosition = false;
                }
            }
        }

        void AnnotationView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Stage-hosted annotations place the toolbar once, at the first non-zero size, then
            // unsubscribe. Scatter-hosted ones resize toolbar and flyouts on every resize.
            if (ActualWidth > 0 && ActualHeight > 0)
            {
                // Initialize toolbar position when size changes (no scatter item - workspace mode)
                if (scatterViewItem == null)
                {
                    InitToolPlacement();
                    SizeChanged -= AnnotationView_SizeChanged;
                }
                else
                {
                    // In scatter item mode, update toolbar size when annotation is resized/restored
                    UpdateToolbarAndFlyouts();
                }
            }
        }

        /// <summary>
        /// Default placement. Nothing happens without a StageView ancestor, even inside a scatter
        /// item.
        /// </summary>
        void InitToolPlacement()
        {
            var sview = StageView;
            if (sview == null) return;

            Point toolPos;
            if (this.FindParent<ScatterViewItem>() != null)
            {
                toolPos = new Point(0, 0);
            }
            else
            {
                // Stage case: one toolbar width from the left, centred on the stage height.
                // Example: stage 1080 tall, toolbar 50×400 gives (50,340).
                toolPos = new Point(ToolBar.RenderSize.Width, sview.RenderSize.Height * 0.5 - ToolBar.RenderSize.Height * 0.5);
            }

            VirtualToolBarPos = toolPos;
            // The drag start is synced so it matches the new placement.
            startDragPos = VirtualToolBarPos;
            Canvas.SetLeft(ToolBar, toolPos.X);
            Canvas.SetTop(ToolBar, toolPos.Y);
        }

        /// <summary>
        /// Sets toolbar position - follows lastPointerPos in wall SKU (with fallback to mouse), follows the mouse height in workspace
        /// </summary>
        void SetToolbarPosition()
        {
            // Wall SKU inside a scatter item: the toolbar follows the last touch, or the mouse
            // when there has been none. Otherwise only the Y coordinate follows the mouse, and
            // only while the user has not moved the toolbar.
            scatterViewItem ??= this.FindParent<ScatterViewItem>();

            // Wall SKU (Surface Hub 2S / standalone wall SKU): Always follow pointer position
            // Uses lastPointerPos (set on touch-down) with Mouse.GetPosition() as fallback
            // This ensures toolbar appears near the user who will touch it, not on the middle-left
            if (AppInfo.Instance != null && AppInfo.Instance.IsWallSku && scatterViewItem != null)
            {
                Point pointerPos = hasLastPointerPos ? lastPointerPos : Mouse.GetPosition(this);

                var options = Locator.Current.GetService<PlayerSettings>();
                double offset = options?.ToolbarOffset ?? 0.0;
                // Missing settings or a negative offset both act as zero offset.
                if (offset < 0) offset = 0;

                // Position to the right of the pointer; flip to the left if it would go off-screen.
                double toolbarWidth = ToolBar.ActualWidth;
                double annotationRight = this.ActualWidth - LEFT_RIGHT_PADDING;
                // Example: width 1000, toolbar 50, offset 20. A pointer at X 900 gives 970 ≤ 1000,
                // so X becomes 920; a pointer at 950 gives 1020, so the toolbar flips to 950−20−50
                // = 880.
                double x = (pointerPos.X + offset + toolbarWidth) <= annotationRight
                    ? pointerPos.X + offset
                    : pointerPos.X - offset - toolbarWidth;

                VirtualToolBarPos = new Point(x, pointerPos.Y);
                Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
                Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);
                // The pointer Y is used as-is; BoundaryChecking pulls the toolbar back inside the
                // margins and the scatter view.
                BoundaryChecking();
                return;
            }

            // Workspace mode: only set position if not already moved by user
            if (!toolbarIsMoved)
            {
                // No clamping happens on this path; X keeps whatever earlier placement chose.
                Point posTouch = Mouse.GetPosition(this);

                // Just set Y, keep X
                VirtualToolBarPos = new Point(VirtualToolBarPos.X, posTouch.Y);
                Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
                Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);
            }
        }

        /// <summary>
        /// Puts each open-able flyout level with its button and beside the toolbar, on the side
        /// with more room.
        /// </summary>
        void PlaceSubMenus()
        {
            // Get actual widths using scaled dimensions (ActualWidth * scaleFactor)
            double GetFlyoutWidth(Viewbox flyout)
            {
                // ActualWidth ignores the element's own LayoutTransform, so it is multiplied by
                // the scale to get the on-canvas width.
                double scale = (flyout.LayoutTransform as ScaleTransform)?.ScaleX ?? 1.0;
                return flyout.ActualWidth * scale;
            }

            // Placement only runs when the toolbar's LayoutTransform is a ScaleTransform;
            // otherwise the flyouts stay where they are.
            if (!(ToolBar.LayoutTransform is ScaleTransform ct))
            {
                return;
            }

            bool dockingSide = true; // true means we dock to the right side
            // A toolbar in the right half docks its flyouts on its left side.
            if (Canvas.GetLeft(ToolBar) > ActualWidth * 0.5)
            {
                dockingSide = false;
            }

            // Both toolbar edges in canvas coordinates; right-docked flyouts start at the right
            // edge, left-docked ones end at the left edge.
            double leftApp = ToolBar.TranslatePoint(new Point(0, 0), ToolbarCanvas).X;
            double rightApp = ToolBar.TranslatePoint(new Point(ToolBar.ActualWidth, 0), ToolbarCanvas).X;

            if (PenSelectTB is not null && PenSelectTB.IsVisible)
            {
                double topApp = PenSelectTB.TranslatePoint(new Point(0, 0), ToolbarCanvas).Y;
                // Example: left-docked toolbar at X 600 and a flyout 200 wide at scale 0.5 gives X
                // = 600 − 100 = 500.
                double flyoutX = dockingSide ? rightApp : leftApp - GetFlyoutWidth(PenControlsViewbox);

                Canvas.SetTop(PenControlsViewbox, topApp);
                Canvas.SetLeft(PenControlsViewbox, flyoutX);
            }

            if (EraseButton is not null && EraseButton.IsVisible)
            {
                double topApp = EraseButton.TranslatePoint(new Point(0, 0), ToolbarCanvas).Y;
                // The discard prompt is tied to the erase button's row.
                double flyoutX = dockingSide ? rightApp : leftApp - GetFlyoutWidth(DiscardPromptViewbox);

                Canvas.SetTop(DiscardPromptViewbox, topApp);
                Canvas.SetLeft(DiscardPromptViewbox, flyoutX);
            }

            if (ZoomButton is not null && ZoomButton.IsVisible && ZoomFlyoutViewbox is not null)
            {
                double topApp = ZoomButton.TranslatePoint(new Point(0, 0), ToolbarCanvas).Y;
                double flyoutX = dockingSide ? rightApp : leftApp - GetFlyoutWidth(ZoomFlyoutViewbox);

                Canvas.SetTop(ZoomFlyoutViewbox, topApp);
                Canvas.SetLeft(ZoomFlyoutViewbox, flyoutX);
            }

            if (StickyNoteTB is not null && StickyNoteTB.IsVisible && StickyNoteBackgroundFlyout is not null)
            {
                double topApp = StickyNoteTB.TranslatePoint(new Point(0, 0), ToolbarCanvas).Y;
                double flyoutX = dockingSide ? rightApp : leftApp - GetFlyoutWidth(StickyNoteBackgroundFlyout);

                Canvas.SetTop(StickyNoteBackgroundFlyout, topApp);
                Canvas.SetLeft(StickyNoteBackgroundFlyout, flyoutX);
            }

            // Forces layout so later reads of flyout and toolbar positions see the new placement.
            UpdateLayout();
        }

        /// <summary>
        /// Clamps the toolbar inside this view (right, left, bottom margin, top margin, in that
        /// order), then for scatter items inside the scatter view itself. It re-docks the flyouts
        /// and finally either resets or saves the user-moved state.
        /// </summary>
        void BoundaryChecking()
        {
            // Returns the nearest top-left that keeps the rectangle within bounds. Example: bounds
            // 1920×1080 and a 50×400 toolbar at (1900,−10) give (1870,0). A toolbar larger than
            // the bounds is pinned to the bounds' left or top.
            Point KeepInBounds(Rect tbRect, Rect bounds)
            {
                var w = Math.Max(tbRect.Width, bounds.Width);
                var h = Math.Max(tbRect.Height, bounds.Height);
                var bounds2 = new Rect(bounds.TopLeft, new Size(w - tbRect.Width, h - tbRect.Height));
                var left = Math.Max(Math.Min(tbRect.X, bounds2.Right), bounds2.Left);
                var top = Math.Max(Math.Min(tbRect.Y, bounds2.Bottom), bounds2.Top);
                return new Point(left, top);
            }

            var adjustParent = this.FindParent<ScatterViewItem>();
            var marg = GetTopAndBottomMargins();
            double topMargin = marg.top;
            double bottomMargin = marg.bottom;
            double tbWidth = ToolBar.ActualWidth;
            double tbHeight = ToolBar.ActualHeight;

            // The canvas position is the source of truth here, so any unapplied VirtualToolBarPos
            // value is discarded.
            VirtualToolBarPos = new Point(Canvas.GetLeft(ToolBar), Canvas.GetTop(ToolBar));

            ScatterView sview = this.FindParent<ScatterView>();


            // Rightmost allowed X; with zero padding, width minus toolbar width.
            double tbRightSpecTest = (this.ActualWidth - tbWidth) + LEFT_RIGHT_PADDING;

            // Below is for checking to see if toolbar goes off right edge
            if (this.DataContext is AnnotationViewModel avm && avm.Parent is IBackgroundViewModel)
            {
                // Use strict bounds (tbWidth) for background images so they don't overlap
                // Text annotations use tbRightSpecTest (which might be wider or same)
                double tbRightStrict = this.ActualWidth - tbWidth;
                if (VirtualToolBarPos.X > tbRightStrict)
                {
                    VirtualToolBarPos = new Point(tbRightStrict, VirtualToolBarPos.Y);
                    Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
                    Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);
                }
            }
            else
            {
                if (VirtualToolBarPos.X > tbRightSpecTest)
                {
                    VirtualToolBarPos = new Point(tbRightSpecTest, VirtualToolBarPos.Y);
                    Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
                    Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);
                }
            }

            if (VirtualToolBarPos.X < 0)
            {
                VirtualToolBarPos = new Point(0, VirtualToolBarPos.Y);
                Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
                Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);
            }

            // Example: height 600, toolbar 400, bottom margin 60 gives a limit of 140, so Y 200
            // becomes 140.
            double yNow = this.ActualHeight - tbHeight - bottomMargin;

            if (VirtualToolBarPos.Y > yNow)
            {
                VirtualToolBarPos = new Point(VirtualToolBarPos.X, yNow);
                Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
                Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);
            }

            // The top check runs after the bottom check, so the top margin wins when both
            // conflict. Example: height 450 gives a bottom limit of −10, and a top margin of 40
            // leaves Y at 40.
            if (VirtualToolBarPos.Y < topMargin)
            {
                if (VirtualToolBarPos.X > (this.ActualWidth - tbWidth))
                {
                    VirtualToolBarPos = new Point(this.ActualWidth - tbWidth, topMargin);
                    Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
                    Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);
                }
                else
                {
                    VirtualToolBarPos = new Point(VirtualToolBarPos.X, topMargin);
                    Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
                    Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);
                }
            }

            // The second clamp runs only when the annotation is inside both a scatter item and a
            // scatter view; transform errors are swallowed.
            if (sview is not null && adjustParent is not null)
            {
                try
                {
                    GeneralTransform t = this.ToolbarCanvas.TransformToAncestor(sview);
                    Rect toolbarScreenBounds = new Rect(Canvas.GetLeft(ToolBar), Canvas.GetTop(ToolBar), ToolBar.ActualWidth, ToolBar.ActualHeight);
                    Rect boundsRelativeToAnnotParent = t.TransformBounds(toolbarScreenBounds);


                    // The scatter view's own render area is the outer limit, in the same space as
                    // the transformed toolbar bounds.
                    Rect sRect = new Rect(sview.RenderSize);
                    // this means the toolbar really is outside of the sview bounds
                    if (!sRect.Contains(boundsRelativeToAnnotParent))
                    {
                        Point newTopLeft = KeepInBounds(boundsRelativeToAnnotParent, sRect);
                        Point newVirtualPos = t.Inverse.Transform(newTopLeft);
                        // In Speech mode the scatter-view coordinates are used as the new position
                        // without converting back.
                        if (this.DataContext is AnnotationViewModel annoVm && annoVm.Parent is not null && annoVm.Parent.IsSpeechMode)
                        {
                            newVirtualPos = newTopLeft;
                        }
                        // The correction is the gap between the old and new top-left in canvas
                        // units; subtracting it shifts the toolbar by just that amount.
                        var prevDiffBoundsTopLeft = t.Inverse.Transform(boundsRelativeToAnnotParent.TopLeft) - newVirtualPos;

                        var newVirtBarPos2 = VirtualToolBarPos - prevDiffBoundsTopLeft;
                        // The result is never negative, so the shift cannot push the toolbar past
                        // the canvas's top or left edge.
                        newVirtBarPos2.X = Math.Max(0, newVirtBarPos2.X);
                        newVirtBarPos2.Y = Math.Max(0, newVirtBarPos2.Y);

                        VirtualToolBarPos = newVirtBarPos2;

                        Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
                        Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);

                    }
                }
                catch (Exception)
                {
                }
            }

            UpdateLayout();

            // Flyouts move after the toolbar's final position has been laid out.
            PlaceSubMenus();

            // Reset toolbarIsMoved if toolbar is at anchored position (close to an edge)
            // This fixes the issue where the toolbar appears at top-left due to race conditions
            // where toolbarIsMoved briefly gets set to true during initialization
            // ONLY check this if the toolbar hasn't been restored from normalized position
            // (restoration sets justRestoredPosition flag to prevent this check)
            if (toolbarIsMoved && !isRestoringPosition && !justRestoredPosition)
            {
                // The wall SKU inside a scatter item is excluded; its toolbar is placed from the
                // pointer, not from a user-moved position.
                bool isWallSkuWithScatterItem = (AppInfo.Instance != null &&
                    AppInfo.Instance.IsWallSku &&
                    adjustParent != null);

                if (!isWallSkuWithScatterItem)
                {
                    // In workspace mode, check if toolbar is at horizontal edges
                    // Only reset if toolbar is hugging the edge (within 5px), not if it's at a valid user position
                    double toolbarX = VirtualToolBarPos.X;
                    // Example: width 1000, toolbar 50 gives a maximum X of 950, so X 947 counts as
                    // hugging the right edge while X 500 keeps the user position.
                    double maxXPos = this.ActualWidth - ToolBar.ActualWidth - LEFT_RIGHT_PADDING;
                    bool isNearLadt = toolbarX <= 5; // Very close to horizontal left edge
                    bool isNearRightEdge = toolbarX >= (maxXPos - 5); // Very close to horizontal right edge

                    bool shouldReset = isNearLadt || isNearRightEdge;

                    // An edge-hugging toolbar is treated as being at its default anchor: the moved
                    // state, saved position and distance are cleared, and the method returns
                    // before saving.
                    if (shouldReset)
                    {
                        // Reset because toolbar appears to be at default edge position
                        toolbarIsMoved = false;
                        hasValidNormalizedPos = false; // Clear invalid normalized position
                        totalDeltaMoved = 0;
                        // exit this block if reset
                        return;
                    }
                }
            }

            // Save normalized position after any movement (all cases)
            if (toolbarIsMoved)
                SaveNormalizedToolbarPosition();
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Full teardown. Returns at once when never initialized or already disposed, since
        /// disposables is null then.
        /// </summary>
        public void Dispose()
        {
            if (disposables == null) return;
            UnhookWindowEvents();
            // Also removes the per-load subscriptions; Loaded creates a new composite if the view
            // is loaded again.
            unloadedDisposables.Dispose();

            ToolBar.PreviewTouchDown -= ToolBar_PreviewTouchDown;
            ToolBar.PreviewStylusDown -= ToolBar_PreviewStylusDown;
            ToolBar.TouchLeave -= ToolBar_TouchLeave;

            PenControlsViewbox.Visibility = Visibility.Collapsed;

            SizeChanged -= AnnotationView_SizeChanged;

            if (disposables != null && !disposables.IsDisposed)
            {
                disposables.Dispose();
                disposables = null;
            }
            // The stored ancestors are dropped so a later initialization searches the visual tree
            // again.
            _StageView = null;
            scatterViewItem = null;
            scatterView = null;

            if (keyboardHandlerDisp != null)
            {
                keyboardHandlerDisp.Dispose();
                keyboardHandlerDisp = null;
            }
            // Lets the next Loaded run Initialize again.
            initialized = false;
        }
        #endregion
    }
}
