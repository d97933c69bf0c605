/*
 * Glue between the stage view and its view model. Pointer-up events are measured for short, nearly
 * stationary taps on the stage background, and such a tap starts the double-tap check timer. The
 * annotation toolbar is shown or hidden from that input and from the view model's own flags. Focus
 * is kept on the background view, and some keys can be forwarded to a single scatter item.
 * Subscriptions are held in two disposable groups that SetupStage rebuilds and Dispose releases.
 * Async handlers reload the TUIO workspace and report their errors, and removed media items are
 * cleared from automation content state.
 */
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fennedor.Core;
using Fennedor.Helpers;
using Fennedor.Input;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Controls.Interfaces;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Speech;
using Key = System.Windows.Input.Key;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;
using MediaItem = TuioNet.Demo.MediaItem;

#nullable enable

namespace Fennedor.Reactiv.Views
{
    public partial class StageView : UserControl, IWorkArea, IViewFor<StageViewModel>, IActivatableView, IDisposable
    {
        /// <summary>
        /// Static, so every StageView shares this instance; only its reference identity carries
        /// meaning.
        /// </summary>
        private static readonly object _tuioSpinnerToken = new object();
        private static readonly object _stageBusyToken = new object();
        #region ViewModelProperty

        /// <summary>
        /// Registered without metadata, so the default value is null and no change callback runs
        /// from this registration.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(StageViewModel), typeof(StageView));

        #endregion

        #region Methods

        /// <summary>
        /// Nothing changes while the mouse is over AnnotationControl, including the one-shot
        /// screen-cast flag. Otherwise, showing enables the parent media item's controls, and
        /// hiding disables them only outside edit mode and when the annotation is not pinned.
        /// </summary>
        public void ShowToolbar(bool show) 
        {
            if (!IsMouseOverControls())
            {
                AnnotationViewModel? avm = this.ViewModel?.AnnotationViewModel;
                MediaItemViewModel? miVM = this.ViewModel?.AnnotationViewModel?.Parent;
                BackgroundItemViewModel? bgVM = this.ViewModel?.Background;

                // All three view models must exist; if any is missing the controls keep their
                // state, but the flag below is still cleared.
                if (avm != null && miVM != null && bgVM != null)
                {
                    if (show)
                    {
                        // Right after a hold-to-screen-cast, a single show request is suppressed.
                        if (!justHeldToScreenCast)
                        {
                            miVM.DisableControls = false;
                        }
                    }
                    else
                    {
                        if (!avm.EditMode && !bgVM.PinAnnotation && !IsMouseOverControls())
                        {
                            miVM.DisableControls = true;
                        }
                    }
                }

                // The flag suppresses only one call: it is cleared here whether or not that call
                // tried to show.
                if (justHeldToScreenCast)
                {
                    justHeldToScreenCast = false;
                }
            }
        }

        /// <summary>
        /// True only when AnnotationControl exists and WPF reports the mouse over it or one of its
        /// descendants.
        /// </summary>
        bool IsMouseOverControls() 
        {
            if (this.AnnotationControl is not null && this.AnnotationControl.IsMouseOver) return true;

            return false;
        }
       
        /// <summary>
        /// Touch and stylus releases share one pointer-up path, so tap detection treats both alike.
        /// </summary>
        protected override void OnPreviewTouchUp(System.Windows.Input.TouchEventArgs e)
        {
            OnPreviewPointerUp(new ReactivPointerArgs(e), e.OriginalSource);
        }

        protected override void OnPreviewStylusUp(System.Windows.Input.StylusEventArgs e)
        {
            // Only devices that InputHelpers.IsStylus accepts go on to the shared pointer-up
            // logic; other stylus events stop here.
            if (InputHelpers.IsStylus(e.StylusDevice))
            {
                OnPreviewPointerUp(new ReactivPointerArgs(e), e.OriginalSource);
            }
        }

        /// <summary>
        /// Stores this release as entry 1 of the position and time arrays and compares it with
        /// entry 0. The double-tap timer starts only for a short, small-movement, non-pen release
        /// on a stage or camera-background DataContext, with no right button and no toolbar
        /// activity. For example, (100,100) to (110,120) moves about 22.4 and passes the under-30
        /// test, but (100,100) to (130,100) moves exactly 30 and fails.
        /// </summary>
        protected void OnPreviewPointerUp(ReactivPointerArgs e, object origSrc)
        {
            this.isPointerDown = false;

            // Measured relative to this control, so both entries share one coordinate space.
            Point pt1 = e.GetPosition(this);

            this.toolbarPositionArray[1] = pt1;
            this.toolbarTimeArray[1] = e.Timestamp;

            FrameworkElement? outerEl = origSrc as FrameworkElement;
            if (outerEl is not null)
            {
                var el = outerEl.DataContext;

                AnnotationViewModel? avm = ViewModel?.AnnotationViewModel;
                // When the stage view model has no annotation view model, the annotation control's
                // DataContext is used instead.
                if (avm == null)
                {
                    avm = AnnotationControl.DataContext as AnnotationViewModel;
                }

                if (el is not null && avm is not null)
                {

                    bool isStylusTap = false;
                    if (e.PointerType == ReactivPointerArgs.EventType.Pen)
                    {
                        isStylusTap = true;
                    }

                    var poss = new Vector(this.toolbarPositionArray[1].X - this.toolbarPositionArray[0].X,
                                       this.toolbarPositionArray[1].Y - this.toolbarPositionArray[0].Y);

                    // Math.Abs makes the order of the two timestamps irrelevant, and the test is
                    // strict, so a gap equal to TAP_DELAY is not a tap.
                    var timeDiff = (Math.Abs(this.toolbarTimeArray[0] - this.toolbarTimeArray[1]) < TAP_DELAY);

                    if (timeDiff)
                    {
                        // Only releases whose source is bound to the stage or the pitch camera
                        // background count; releases on items or toolbars are ignored.
                        if (el is StageViewModel || el is PitchCameraBackgroundViewModel)
                        {
                            if (!avm.EditMode && !isStylusTap && poss.Length < 30 && (mState.RightMouseButtonWasDown == false) &&
                                !avm.IsToolBarMoving && !avm.OverAdditionalControls && !avm.EditMode)
                            {
                                doubleTapCheckTimer.Start();
                            }
                        }
                    }

                }
            }
            // Cleared on every release, so a right-button press affects only the release that
            // follows it.
            mState.RightMouseButtonWasDown = false;
            // Left unhandled so the event keeps routing to other handlers.
            e.Handled = false;


        }

        /// <summary>
        /// Leaving focus switches off both keyboard-driven faux modes; ViewModel must be set when
        /// this fires.
        /// </summary>
        private void OnLostFocus(object sender, RoutedEventArgs e)
        {
            this.ViewModel.KeyboardFauxEraseMode = false;
            this.ViewModel.KeyboardFauxDrawMode = false;
        }

        #endregion

        #region Mouse handling

        /// <summary>
        /// Each mouse move stops and starts the inactivity timer, so it can elapse only after a
        /// pause in movement; without a root element it is just stopped.
        /// </summary>
        private void PART_Root_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (PART_Root is null)
            {
                mouseInactivityTimer?.Stop();
                return;
            }

            if (mouseInactivityTimer != null)
            {
                mouseInactivityTimer.Stop();
                mouseInactivityTimer.Start();
            }
        }

        #endregion

        /// <summary>
        /// The disposed flag makes repeat calls no-ops. Managed subscriptions are released only
        /// when called from Dispose(), not from the finalizer, and the fields are nulled so nothing
        /// is disposed twice.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    vmdisposables?.Dispose();
                    vmdisposables = null;

                    disposables?.Dispose();
                    disposables = null;

                    _LibraryView = null;
                }

                disposed = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        ~StageView()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);

            // Managed cleanup has already run, so the finalizer has nothing left to do.
            GC.SuppressFinalize(this);

        }

        /// <summary>
        /// The branding image is recalculated on every resize; ViewModel and its Background must be
        /// non-null here.
        /// </summary>
        private void PART_Root_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateBrandingImage(ViewModel!.Background.Background);
        }

        #region Keyboard forwarding

        /// <summary>
        /// Only for PitchMirror branding, and only when a view model, the shell view and the
        /// scatter canvas all exist; otherwise it returns Disposable.Empty so callers can always
        /// dispose the result. The view model and the canvas children are captured at install time.
        /// The returned disposable removes the PreviewKeyDown handler from the shell's LayoutRoot.
        /// </summary>
        private IDisposable PitchSendKeysToDocumentHandler()
        {
            if (AppInfo.Instance.CurrentAppBranding != AppID.PitchMirror)
                return Disposable.Empty;

            var vm = ViewModel;
            if (vm is null)
                return Disposable.Empty;

            var shellView = Locator.Current.GetService<IShellContentView>();
            if (shellView is null)
                return Disposable.Empty;

            var root = shellView.LayoutRoot;
            var scatterItems = PART_ScatterView?.MainCanvas?.Children;
            if (scatterItems is null)
                return Disposable.Empty;

            KeyEventHandler handler = (s, e) =>
            {
                // While Alt is held, WPF reports Key.System and puts the pressed key in SystemKey.
                // The test requires Alt alone, with no other modifier.
                if (Keyboard.Modifiers == ModifierKeys.Alt
                    && (e.SystemKey == Key.D1 || e.SystemKey == Key.D2 || e.SystemKey == Key.D3))
                {
                    if (scatterItems.Count == 0)
                        return;

                    // Keys that come from inside one of this canvas's scatter items are left to
                    // that item.
                    var sourceItem = Util.FindParent<ScatterViewItem>(e.OriginalSource as DependencyObject);
                    if (sourceItem is not null && scatterItems.Contains(sourceItem))
                        return;

                    // Pen modes are applied to every stage item that has an annotation view model;
                    // items without one are filtered out.
                    var annotations = vm.Items
                        .Select(x => x.AnnotationViewModel)
                        .Where(x => x is not null)
                        .ToList();

                    // Only D1, D2 and D3 reach here, so the default arm means D3, which selects
                    // Eraser.
                    PenMode mode = e.SystemKey switch
                    {
                        Key.D1 => PenMode.Select,
                        Key.D2 => PenMode.Pen,
                        _ => PenMode.Eraser
                    };

                    annotations.ForEach(avm => avm.SelectedPenMode = mode);
                    return;
                }

                // Escape, Space, paging and arrow keys are forwarded only with no modifier, M with
                // no modifier or Ctrl alone, and every other key not at all.
                bool forward = e.Key switch
                {
                    Key.Escape or Key.Space or Key.PageUp or Key.PageDown
                        or Key.Left or Key.Up or Key.Right or Key.Down => Keyboard.Modifiers == ModifierKeys.None,
                    Key.M => Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Control,
                    _ => false
                };

                if (!forward)
                    return;

                // Taking two is enough to tell whether exactly one item exists; with zero, or with
                // two or more, no single target can be chosen.
                var items = scatterItems.OfType<ScatterViewItem>().Take(2).ToList();
                if (items.Count != 1)
                    return;

                var item = items[0];
                // An item that is hidden, or that already holds focus, is left alone, since a
                // focused item receives the key through normal routing.
                if (!item.IsVisible || item.IsKeyboardFocusWithin)
                    return;

                item.Focus();
                // Focus can be refused, so the check is repeated before the key is taken over.
                if (!item.IsKeyboardFocusWithin)
                    return;

                // Marks the original event handled so it stops at the root and does not reach any
                // other element.
                e.Handled = true;

                var focused = Keyboard.FocusedElement as UIElement;
                // Re-raises the key as a preview then a normal KeyDown on the newly focused
                // element. KeyDown is skipped if the preview was handled or moved focus elsewhere.
                var previewArgs = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(focused!), e.Timestamp, e.Key)
                {
                    RoutedEvent = Keyboard.PreviewKeyDownEvent
                };
                focused!.RaiseEvent(previewArgs);

                if (!previewArgs.Handled && ReferenceEquals(focused, Keyboard.FocusedElement))
                {
                    focused.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(focused), e.Timestamp, e.Key)
                    {
                        RoutedEvent = Keyboard.KeyDownEvent
                    });
                }
            };

            root.PreviewKeyDown += handler;

            return Disposable.Create(() =>
            {
                if (root is not null)
                {
                    root.PreviewKeyDown -= handler;
                }
            });
        }

        #endregion

        #region TUIO
        /// <summary>
        /// Per-puck state. LoadGate lets only one holder in at a time, and RotationSync is an
        /// object reserved for locking the rotation queue fields.
        /// </summary>
        private class TuioPuckState : IDisposable
        {
            public int PuckId;
            public long SessionId;
            public MediaItem Config;
            public Vector2 LastPosition;
            public double LastAngleRadians;
            public double BaseZTier;
            public int MaxBaseContentZ;
            public bool IsInitialized;

            // Instances bookkeeping: base stays; rotation for the current bucket only
            public List<TuioContentInstance> BaseContent = new();
            public List<TuioContentInstance> RotationContent = new();
            public int CurrentRotationBucket = -1;

            // Orchestrator gate
            public SemaphoreSlim LoadGate { get; } = new(1, 1);

            // Rotation queue
            public object RotationSync { get; } = new();
            public TuioRotationRequest? PendingRotation;
            public bool RotationQueueActive;
            public CancellationTokenSource? PendingRemovalCts;

            /// <summary>
            /// Cancels the pending-removal source before disposing it, because cancelling after
            /// disposal would throw.
            /// </summary>
            public void Dispose()
            {
                LoadGate?.Dispose();
                PendingRemovalCts?.Cancel();
                PendingRemovalCts?.Dispose();
            }
        }
        /// <summary>
        /// Links one created view model, by Id, to the Z offset it was placed with.
        /// </summary>
        private class TuioContentInstance
        {
            public Guid ViewModelId;
            public double ZOffset;   // Z offset applied to this instance
            public bool IsWebcam;    // we use this for BG; we don't need it for shell main content
        }
        /// <summary>
        /// Automation state keyed by Id. The instance lists are get-only, so they are changed in
        /// place and never replaced.
        /// </summary>
        private class AutomationContentState
        {
            public int Id;
            public bool IsDirty;
            public int? CurrentSubId;
            public List<TuioContentInstance> BaseInstances { get; } = new();
            public List<TuioContentInstance> SubInstances { get; } = new();
        }
        #endregion

        private void BackgroundView_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // A focus move to anything other than BackgroundView or an element inside
            // AnnotationControl is cancelled, and focus goes back to BackgroundView.
            if (e.NewFocus != BackgroundView
                && !AnnotationControl.IsAncestorOf(e.NewFocus as UIElement))
            {
                e.Handled = true;
                BackgroundView.Focus();
            }
        }

        private void BackgroundView_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            // Touches from MouseTouchDevice do not move focus; all other touch-downs focus the
            // background.
            if (e.Device is MouseTouchDevice)
                return;

            BackgroundView.Focus();
        }

        #region Init Code
        /// <summary>
        /// Clears the previous view model's subscriptions first, so calling this again does not
        /// leave duplicate bindings. A null view model leaves the stage with no bindings at all.
        /// </summary>
        private void SetupStage(StageViewModel viewModel)
        {
            vmdisposables?.Clear();
            if (viewModel == null) return;
            viewModel.ScatterView = this.PART_ScatterView;

            this.WhenAnyValue(x => x.ViewModel.Items)
                .BindTo(this.PART_ScatterView, x => x.ItemsSource)
                .DisposeWith(vmdisposables);

            // Marshalled to the UI thread because the handler changes DataContext and Visibility.
            AppInfo.Instance
                .WhenAnyValue(x => x.CurrentApp)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(appID =>
                {
                    var vm = Locator.Current.GetService<IShellContentViewModel>();
                    // For the Speech and PitchMirror apps, the camera background's annotation view
                    // model becomes the stage's active one and is marked annotatable.
                    if (appID is AppID.Speech or AppID.PitchMirror)
                    {
                        var avm = viewModel.PitchCameraBackground?.AnnotationViewModel;
                        if (avm is not null)
                        {
                            avm.IsScatterFullScreenSupported = false;
                            ViewModel.AnnotationViewModel = avm;
                            AnnotationControl.DataContext = avm;

                            if (avm.Parent is not null)
                            {
                                avm.Parent.IsAnnotatable = true;
                            }
                        }
                    }

                    // Visibility follows CurrentAppBranding, while the block above follows
                    // CurrentApp, so the two can differ.
                    if (AppInfo.Instance.CurrentAppBranding == AppID.PitchMirror || AppInfo.Instance.CurrentAppBranding == AppID.Speech)
                    {
                        this.PITCH_CameraBGView.Visibility = Visibility.Visible;
                        this.PITCH_CameraBGViewErrorOverlay.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        this.PITCH_CameraBGView.Visibility = Visibility.Collapsed;
                        this.PITCH_CameraBGViewErrorOverlay.Visibility = Visibility.Collapsed;
                    }
                })
                .DisposeWith(vmdisposables);
        }

        private void SetupBackground(MediaItemViewModel bgVM)
        {
            UpdateBGInView(bgVM);
        }

        /// <summary>
        /// Handles the state change of TUIO Device between "Tuio Connecting", "Ready", and "Not Found"
        /// </summary>
        private void SetupTuioDevice(Unit x)
        {
            // The Unit argument carries no data; the background is simply redrawn from the current
            // view model, and nothing happens without one.
            if (ViewModel?.Background is not null)
            {
                UpdateBGInView(ViewModel.Background.Background);
            }
        }

        private void SetupBrandIcon((string filepath, double width, double height, double x, double y) brandData)
        {
            // The tuple is not read; position and size come from the view model's background
            // again.
            UpdateBrandingImage(ViewModel!.Background.Background);
        }

        private void SetupContentView(bool showContentView)
        {
            // Showing is skipped while a pointer is down. The toolbar is requested only when no
            // stylus is over the background, and otherwise it is hidden.
            if (showContentView)
            {
                if (!isPointerDown)
                {
                    ShowToolbar(!BackgroundView.IsStylusOver);
                }
            }
            else
            {
                // Hiding the content view also leaves edit mode and disables the parent item's
                // controls.
                AnnotationViewModel? avm = ViewModel?.AnnotationViewModel;
                if (avm != null)
                {
                    avm.ResetEditMode();
                    var miVM = avm?.Parent;
                    if (miVM != null)
                    {
                        miVM.DisableControls = true;
                    }
                }
            }
        }

        /// <summary>
        /// resolves that
        /// UIA_E_NOFOCUS(0x80040201)
        /// An operation attempted to set focus to an element that
        /// contains only static content, such as the Text element.
        /// or visibly(*) collapsed element..
        /// </summary>
        private void SetupFocusBackgroundOnLoad(bool focusBackgroundOnLoad)
        {
            BackgroundView.Focus();
            // Cleared after focusing, so this focus request is acted on once.
            ViewModel!.FocusBackgroundOnLoad = false;
        }

        /// <summary>
        /// async void, so every exception is caught here; otherwise it would be raised on the UI
        /// synchronization context. The path value itself is not used.
        /// </summary>
        private async void WaViewModel_WhenAnyValue_StageDataPath(string stageDataPath)
        {
            try
            {
                await EnsureTuioWorkspaceUpToDateAsync();
            }
            catch (Exception ex)
            {
                ShowTuioDebugMessage("TUIO reload (StageDataPath) error: " + ex.Message);
            }
        }

        private async void OnSubscribeWorkspaceLoadCompletedEvent(WorkspaceLoadCompletedEvent a)
        {
            try
            {
                await EnsureTuioWorkspaceUpToDateAsync();
            }
            catch (Exception ex)
            {
                ShowTuioDebugMessage("TUIO/Automation reload error: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds the first automation state that holds a record for the removed view model. It
        /// purges that id from both instance lists of that state and marks it dirty so the next
        /// reload rebuilds it. An empty id is ignored, and every exception is swallowed.
        /// </summary>
        async void OnSubscribeRemoveMediaItem(RemoveMediaItemEvent e)
        {
            try
            {
                var removedId = e?.MediaItemViewModel?.Id ?? Guid.Empty;
                if (removedId == Guid.Empty)
                    return;

                int affectedId = 0;
                AutomationContentState? hit = null;

                // First snapshot under lock
                lock (_automationStateLock)
                {
                    foreach (var kvp in _automationContentStates)
                    {
                        var state = kvp.Value;
                        if (state is null) continue;

                        bool contains =
                            (state.BaseInstances?.Any(x => x != null && x.ViewModelId == removedId) == true)
                            || (state.SubInstances?.Any(x => x != null && x.ViewModelId == removedId) == true);

                        if (!contains) continue;

                        affectedId = kvp.Key;
                        hit = state;
                        // Stops at the first match, so only one automation state is updated per
                        // removal.
                        break;
                    }
                }

                if (hit != null)
                {
                    // Remove stale instance records & mark dirty
                    hit.BaseInstances?.RemoveAll(x => x != null && x.ViewModelId == removedId);
                    hit.SubInstances?.RemoveAll(x => x != null && x.ViewModelId == removedId);

                    hit.IsDirty = true;

                    ShowTuioDebugMessage($"Automation ID:{affectedId} marked dirty (user removed {removedId})");
                }
            }
            catch (Exception) { /* never throw from UI handler */ }
        }

        /// <summary>
        /// The event payload is not read; any presentation model change triggers the same full
        /// reload.
        /// </summary>
        async void OnSubscribePresentationModel(PresentationModel a)
        {
            try
            {
                await EnsureTuioWorkspaceUpToDateAsync();
            }
            catch (Exception ex)
            {
                ShowTuioDebugMessage("TUIO/Automation reload error: " + ex.Message);
            }
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Does nothing when the target or its canvas is null. It copies the current items into a
        /// list first, then calls Remove(0, true) on each non-null item. Any exception is
        /// swallowed, so a failure on one item stops the rest silently.
        /// </summary>
        internal static void EndEditModeForAllScatterViewItems(ScatterView target)
        {
            try
            {
                if (target?.MainCanvas == null)
                {
                    return;
                }

                var items = target.CurrentItemsList()?.ToList();

                if (items == null) return;

                foreach (var si in items)
                {
                    si?.Remove(0, true);
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
