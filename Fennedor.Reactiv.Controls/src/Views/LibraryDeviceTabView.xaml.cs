/*
 * Displays device, webcam and screen-mirror thumbnails in a horizontally scrolling strip whose
 * sizes are multiplied by the player's UI scale factor. A left press anywhere in the main content
 * starts a hand-drag of the strip, and release lets it coast on a per-frame velocity that decays
 * until it drops below one pixel. Presses on individual items are told apart as single or double
 * clicks: a double click places the item on the current scatter view, and a lone single click
 * waits out the system double-click time before toggling live preview on capture-device webcams.
 * The drag handlers share lastTouchPos, deltas and velocity, and the item handlers share
 * itemMouseDownPos, isSingleClickOnly and clickTimerDisposable.
 */
namespace Fennedor.Reactiv.Views
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;
    using ReactiveUI;
    using System.Reactive.Linq;
    using Fennedor.Reactiv.Controls;
    using Fennedor.Reactiv.ViewModels;
    using Fennedor.Input;
    using Fennedor.Controls;
    using Fennedor.Extensions;
    using Fennedor.Helpers;
    using Fennedor.Core;
    using Fennedor.Input.Utility;
    using System.Threading.Tasks;
    using Splat;
    using System.Reactive.Disposables;
    using System.Windows.Media.Effects;
    using WPFLocalizeExtension.Engine;
    using Fennedor.Reactiv.Controls.Behaviors;

    /// <summary>
    /// Interaction logic for LibraryDeviceTabView.xaml
    /// </summary>
    public partial class LibraryDeviceTabView : UserControl, IViewFor<LibraryDeviceTabViewModel>, IDisposable
    {
        /// <summary>
        /// Guards Dispose so its body runs only once, whether it is reached from Dispose() or from
        /// the finalizer.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Holds the constructor's subscriptions: the ViewModel-to-DataContext binding, the
        /// language subscription and the WhenActivated registration. All of them end together in
        /// Dispose(true).
        /// </summary>
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Pointer position, in this control's coordinates, seen at the last preview mouse move
        /// while pressed. Each move's deltaX is measured against it.
        /// </summary>
        private Vector lastTouchPos;
        /// <summary>
        /// Adds up absolute scroll offsets on every scroll change and goes back to zero on release
        /// or mouse leave.
        /// </summary>
        private double cumulativeDelta = 0;
        private double deltaX = 0;
        private double deltaY = 0;
        /// <summary>
        /// Pixels per rendered frame that UpdateVelocity adds to the horizontal offset. It is set
        /// from the recent move deltas and cleared on each new press.
        /// </summary>
        private double velocity = 0;
        /// <summary>
        /// Sliding window of recent horizontal move deltas. One entry is dropped once the count
        /// passes 10, so it holds at most 11.
        /// </summary>
        private List<double> deltas = new List<double>();
        /// <summary>
        /// Per-frame decay factor for velocity. For example, 20 becomes 19.6 after one frame and
        /// falls below 1 after about 148 frames.
        /// </summary>
        private double drag = 0.98;
        private bool mousePressed;
        private PlayerSettings playerSettings;

        // guard flag for item gesture detection
        private bool isSingleClickOnly = false;
        /// <summary>
        /// Created on first use and then shared by every single-click wait.
        /// </summary>
        private DispatcherTimer clickTimer;
        /// <summary>
        /// Static, so every instance shares it. ScrollChanged overwrites it with the scroll
        /// viewer's current horizontal offset.
        /// </summary>
        public static double Delta = 0;    // +ve == Right -ve == Left.
        /// <summary>
        /// Where the current item press began. ItemMouseMove compares later positions with it
        /// against the drag-cancel threshold.
        /// </summary>
        private Point itemMouseDownPos = new Point(0, 0);
        /// <summary>
        /// Handle for the pending single-click wait. Disposing it stops the timer and detaches the
        /// handler, and it is reset to Disposable.Empty so later Dispose calls act on nothing.
        /// </summary>
        private IDisposable clickTimerDisposable = Disposable.Empty;

        public LibraryDeviceTabView()
        {
            InitializeComponent();

            // Makes XAML bindings resolve against whatever view model is assigned.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            // PlayerSettings must already be registered with the Splat locator, because the sizing
            // below reads its scale factor straight away.
            playerSettings = Locator.Current.GetService<PlayerSettings>();

            // Base sizes are multiplied by UIScaleFactor; with a factor of 1.5 the preview becomes
            // 267 by 150.
            this.Resources["MediaPreviewWidth"] = 178 * playerSettings.UIScaleFactor;
            this.Resources["MediaPreviewHeight"] = 100 * playerSettings.UIScaleFactor;

            MainContent.RowDefinitions[0].Height = new GridLength(40 * playerSettings.UIScaleFactor);
            MainContent.RowDefinitions[1].Height = new GridLength(130 * playerSettings.UIScaleFactor);

            AddNewBtn.Width = 100 * playerSettings.UIScaleFactor;
            AddNewBtn.Height = 97 * playerSettings.UIScaleFactor;
            AddNewText.FontSize = 15 * playerSettings.UIScaleFactor;
            AddNewIcon.Width = 50 * playerSettings.UIScaleFactor;
            AddNewIcon.Height = 50 * playerSettings.UIScaleFactor;

            ConnectBtn.Width = 100 * playerSettings.UIScaleFactor;
            ConnectBtn.Height = 97 * playerSettings.UIScaleFactor;
            ConnectText.FontSize = 15 * playerSettings.UIScaleFactor;
            ConnectIcon.Width = 50 * playerSettings.UIScaleFactor;
            ConnectIcon.Height = 50 * playerSettings.UIScaleFactor;

            // Loaded and Unloaded register and release this view with the double-click manager.
            this.Loaded += OnViewLoaded;
            this.Unloaded += OnViewUnloaded;

            // Skip(1) drops the value WhenAnyValue emits at once, so only real language changes
            // rescale the labels; the first scaling happens on activation.
            playerSettings.WhenAnyValue(x => x.Language)
                .Skip(1)
                .Subscribe(async x =>
                {
                    await ScaleTextBlockWithLanguage(AddNewText, playerSettings);
                    await ScaleTextBlockWithLanguage(ConnectText, playerSettings);
                })
                .DisposeWith(disposables);

            // Each activation clears IsHeld on the media tab's current items and rescales both
            // labels. It also enables click-away only while a media item is held, and cancels any
            // pending single-click wait on deactivation.
            this.WhenActivated(async d =>
            {
                var mediaTabLibrary = Locator.Current.GetService<LibraryMediaTabViewModel>();
                if (mediaTabLibrary != null)
                {
                    if (mediaTabLibrary.CurrentItems != null)
                    {
                        foreach (var item in mediaTabLibrary.CurrentItems)
                        {
                            item.IsHeld = false;
                        }
                    }
                }

                await ScaleTextBlockWithLanguage(AddNewText, playerSettings);
                await ScaleTextBlockWithLanguage(ConnectText, playerSettings);

                var appInfo = AppInfo.Instance.CurrentLibraryVM;
                if (appInfo != null)
                {
                    appInfo.WhenAnyValue(x => x.CurrentHeldMediaItem)
                        .Subscribe(x => { ClickAwayBehavior.IsEnabled = x != null; })
                        .DisposeWith(d);
                }

                // Stops a queued single click from toggling live preview after the view has been
                // deactivated.
                d.Add(Disposable.Create(() =>
                {
                    clickTimerDisposable.Dispose();
                    clickTimerDisposable = Disposable.Empty;
                }));
            })
            .DisposeWith(disposables);
        }

        #region dispose

        /// <summary>
        /// Standard dispose pattern: a true argument comes from Dispose() and frees the
        /// subscriptions and the click wait, while the finalizer passes false and only sets the
        /// flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Cleanup managed resources.
                    if (disposables != null && !disposables.IsDisposed)
                    {
                        disposables.Dispose();
                    }

                    clickTimerDisposable.Dispose();
                }
                disposed = true;
            }
        }

        ~LibraryDeviceTabView()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region reusable gesture detection code

        /// <summary>
        /// Hands this view and the IsOurItem predicate to the double-click manager; Cleanup on
        /// unload undoes it.
        /// </summary>
        private void OnViewLoaded(object sender, RoutedEventArgs e)
        {
            SelectedItemDoubleClickManager.Initialize(this, IsOurItem);
        }

        private void OnViewUnloaded(object sender, RoutedEventArgs e)
        {
            SelectedItemDoubleClickManager.Cleanup();
        }

        /// <summary>
        /// Returns true only for a thumbnail in one of the three collections. A null view model or
        /// collection counts as not found through ?. and == true, and a non-webcam thumbnail
        /// reaches the webcam Contains as null.
        /// </summary>
        private bool IsOurItem(object item)
        {
            if (item is BaseThumbnailViewModel tnvm)
            {
                return this.ViewModel?.DeviceCollection?.Contains(tnvm) == true ||
                       this.ViewModel?.WebcamCollection?.Contains(tnvm as WebcamThumbnailViewModel) == true ||
                       this.ViewModel?.MirrorCollection?.Contains(tnvm) == true;
            }
            return false;
        }

        #endregion

        public LibraryDeviceTabViewModel ViewModel
        {
            get => (LibraryDeviceTabViewModel)this.GetValue(ViewModelProperty);
            set => this.SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// The non-generic setter casts, so a value of another type throws InvalidCastException,
        /// while null passes through.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => this.ViewModel;
            set => this.ViewModel = (LibraryDeviceTabViewModel)value;
        }

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(
                nameof(ViewModel),
                typeof(LibraryDeviceTabViewModel),
                typeof(LibraryDeviceTabView),
                new PropertyMetadata(null));

        /// <summary>
        /// Acts only on a real change. Releasing hooks UpdateVelocity to
        /// CompositionTarget.Rendering so the strip coasts, while pressing unhooks it and clears
        /// the history and velocity so a new drag starts from rest.
        /// </summary>
        public bool MousePressed
        {
            get => mousePressed;
            set
            {
                if (value != mousePressed)
                {
                    mousePressed = value;

                    if (!mousePressed)
                    {
                        CompositionTarget.Rendering += UpdateVelocity;
                    }
                    else
                    {
                        CompositionTarget.Rendering -= UpdateVelocity;
                        deltas.Clear();
                        velocity = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Total absolute horizontal movement since the last left press, compared against
        /// LibraryDragDrop.DRAG_DIST_THRESHOLD to lock library delta.
        /// </summary>
        public double ABSDelta { get; private set; }

        /// <summary>
        /// Climbs logical parents, falling back to templated parents, and returns true at the first
        /// Button or element named ButtonsOverlay or OverlayViewbox. The climb stops with false
        /// when neither parent is a FrameworkElement, and a non-FrameworkElement source returns
        /// false at once.
        /// </summary>
        private static bool IsFromOverlayOrButton(object originalSource)
        {
            // Walk up to find a button or the overlay viewbox by name
            var fe = originalSource as FrameworkElement;

            while (fe != null)
            {
                if (fe is Button)
                {
                    return true;
                }

                // Check name for known overlay root
                if (!String.IsNullOrEmpty(fe.Name) && (fe.Name == "ButtonsOverlay" || fe.Name == "OverlayViewbox"))
                {
                    return true;
                }

                // Go up through the logical parent, else the templated parent
                var parent = fe.Parent as FrameworkElement ?? fe.TemplatedParent as FrameworkElement;
                fe = parent;
            }

            return false;
        }

        /// <summary>
        /// Measures the label in bold at 15 × scale in the current localization culture, allowing
        /// twice the AddNewStackPanel width less margins as two lines. Wider text shrinks
        /// proportionally, with a floor of 2; for example, width 240 against a budget of 160 at
        /// scale 1 gives 15 × 160 / 240 = 10. Both labels are measured against AddNewStackPanel.
        /// </summary>
        private async Task ScaleTextBlockWithLanguage(TextBlock textBlock, PlayerSettings playerSettings)
        {
            FormattedText formatted = new FormattedText(
                     textBlock.Text,
                     LocalizeDictionary.Instance.Culture,
                     System.Windows.FlowDirection.LeftToRight,
                     new Typeface(
                         textBlock.FontFamily,
                         System.Windows.FontStyles.Normal,
                         System.Windows.FontWeights.Bold,
                         System.Windows.FontStretches.Normal),
                     15 * playerSettings.UIScaleFactor, // font size
                     Brushes.Black,                         // brush (not visual/ink position)
                     new NumberSubstitution(),
                     1.0                                    // DPI scale
             );

            double paneWidth = (AddNewStackPanel.ActualWidth - textBlock.Margin.Left - textBlock.Margin.Right) * 2; // max string length allowed
            double maxStringHeight = formatted.Height * 2;
            double textWidth = formatted.Width;            // max string length

            if (textWidth > paneWidth)
            {
                textBlock.FontSize = Math.Max(15 * playerSettings.UIScaleFactor * paneWidth / textWidth, 2);
            }
            else
            {
                textBlock.FontSize = Math.Max(15 * playerSettings.UIScaleFactor, 2);
            }

            // Gives the dispatcher time to lay out the TextBlock at its new size before
            // ActualHeight is read below.
            await Task.Delay(25);

            // A rendered height above two measured lines rescales from the base size by the height
            // ratio, and an exact match shrinks by one pixel's worth.
            if (textBlock.ActualHeight > maxStringHeight)
            {
                textBlock.FontSize = Math.Max(15 * playerSettings.UIScaleFactor * maxStringHeight / textBlock.ActualHeight, 2);
            }
            else if (textBlock.ActualHeight == maxStringHeight)
            {
                textBlock.FontSize = Math.Max(15 * playerSettings.UIScaleFactor * (maxStringHeight - 1) / textBlock.ActualHeight, 2);
            }
        }

        /// <summary>
        /// Runs once per rendered frame after release, scrolling by the integer part of velocity
        /// and then decaying it. It unhooks itself once the magnitude is below 1, and that last
        /// step truncates to 0.
        /// </summary>
        private void UpdateVelocity(object sender, EventArgs e)
        {
            if (Math.Abs(velocity) < 1)
            {
                CompositionTarget.Rendering -= UpdateVelocity;
            }

            ItemsListScrollViewer.ScrollToHorizontalOffset(ItemsListScrollViewer.HorizontalOffset + (int)(velocity));
            velocity *= drag;
        }

        /// <summary>
        /// Leaving the control mid-drag counts as a release, so momentum starts instead of the drag
        /// staying stuck.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            if (MousePressed)
            {
                MousePressed = false;
                cumulativeDelta = 0;
            }
        }

        private void ItemsList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Drag is forced on whenever the list fits inside the viewport.
            ScrollModeClass.Instance.DragAlways = ItemsList.ActualWidth <= ItemsListScrollViewer.ActualWidth ? true : false;
        }

        private void ItemsListScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            Delta = ItemsListScrollViewer.HorizontalOffset;

            cumulativeDelta += Math.Abs(Delta);
        }

        private void ItemsListScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // supress element bounce when we release whilst momentum is still in motion
            // it is still possible to throw ourselves when scrolling manually (but to no more than 50px beyond the boundaries)
            e.Handled = true;
        }

        /// <summary>
        /// Click-away is enabled only while a media item is held, as set up on activation, so this
        /// clears that hold.
        /// </summary>
        private void ItemsListScrollViewer_ClickAway(object sender, RoutedEventArgs e)
        {
            CancelHeldItem();
        }

        /// <summary>
        /// Ignores presses on buttons or the overlay, records where the press began and tells the
        /// manager. It then arms single-click detection and cancels any earlier wait, so a second
        /// press inside the double-click time cannot let the first click's toggle fire.
        /// </summary>
        private void ItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (IsFromOverlayOrButton(e.OriginalSource))
            {
                return;
            }

            if (!(sender is FrameworkElement element)) return;
            if (!(element.DataContext is BaseThumbnailViewModel tnvm)) return;

            itemMouseDownPos = e.GetPosition(this);
            SelectedItemDoubleClickManager.HandleItemMouseDown(tnvm);
            isSingleClickOnly = true;
            clickTimerDisposable.Dispose();
            clickTimerDisposable = Disposable.Empty;
        }

        /// <summary>
        /// While the left button is down and a single click is armed, an active library drag or
        /// movement at or past the threshold on either axis cancels the click. For example, with
        /// threshold 10, moving from (100,50) to (108,61) differs by 11 in Y and cancels.
        /// </summary>
        private void ItemMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            else
            {
                if (!isSingleClickOnly)
                {
                    return;
                }
                else
                {
                    var evtPos = e.GetPosition(this);
                    var threshold = playerSettings.DoubleClickDragCancelThreshold;

                    bool dragging = LibraryDragDrop.IsDragging();
                    bool xMovedOverThreshold = Math.Abs(itemMouseDownPos.X - evtPos.X) >= threshold;
                    bool yMovedOverThreshold = Math.Abs(itemMouseDownPos.Y - evtPos.Y) >= threshold;

                    // check movement distance relative to x,y positions
                    if (dragging || xMovedOverThreshold || yMovedOverThreshold)
                    {
                        clickTimerDisposable.Dispose();
                        clickTimerDisposable = Disposable.Empty;
                        SelectedItemDoubleClickManager.CancelSelection();
                        isSingleClickOnly = false;
                    }
                }
            }
        }

        /// <summary>
        /// Only genuine mouse input drives actions. When HandleItemMouseUp returns true the item is
        /// placed at once; otherwise an armed click waits out the double-click time before toggling
        /// ShowLivePreview, and that only happens for capture-device webcams.
        /// </summary>
        private void ItemLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (IsFromOverlayOrButton(e.OriginalSource))
            {
                return;
            }

            if (!(sender is FrameworkElement element)) return;
            if (!(element.DataContext is BaseThumbnailViewModel tnvm)) return;

            if (IsActualMouseInput(e))
            {
                if (SelectedItemDoubleClickManager.HandleItemMouseUp(tnvm))
                {
                    // we don't have to wait to know if there's a second click because
                    // if we've found one, we know it will always trigger a double click event
                    PlaceScatterItemOnCanvas(tnvm);
                    return;
                }
                else
                {
                    if (isSingleClickOnly)
                    {
                        // reset flag
                        isSingleClickOnly = false;

                        // wait until we are sure there's no subsequent mouse up deeming it a double click
                        clickTimerDisposable.Dispose();
                        clickTimerDisposable = StartSingleClickTimer(() =>
                        {
                            if (tnvm is WebcamThumbnailViewModel wvm)
                            {
                                if (wvm.IsCaptureDevice)
                                {
                                    wvm.ShowLivePreview = !wvm.ShowLivePreview;
                                }
                            }
                        });
                    }
                }
            }
            else
            {
                // deliver the event to the stylus state machine, but don't trigger actions from it
                SelectedItemDoubleClickManager.HandleItemMouseUp(tnvm);
            }
        }

        /// <summary>
        /// Touch presses skip mouse-promoted touch and overlay hits, record the start point and
        /// notify the manager; no single-click wait is armed for touch.
        /// </summary>
        private void ItemTouchDown(object sender, TouchEventArgs e)
        {
            if (IsFromOverlayOrButton(e.OriginalSource))
            {
                return;
            }

            if (IsMousePromotedTouch(e))
            {
                return;
            }

            if (!(sender is FrameworkElement element)) return;
            if (!(element.DataContext is BaseThumbnailViewModel tnvm)) return;

            itemMouseDownPos = e.GetTouchPoint(this).Position;
            SelectedItemDoubleClickManager.HandleItemMouseDown(tnvm);
        }

        /// <summary>
        /// Forwards the lift to the manager, and HandleItemMouseUp's return value is not used here.
        /// </summary>
        private void ItemTouchUp(object sender, TouchEventArgs e)
        {
            if (IsFromOverlayOrButton(e.OriginalSource))
            {
                return;
            }

            if (IsMousePromotedTouch(e))
            {
                return;
            }

            if (!(sender is FrameworkElement element)) return;
            if (!(element.DataContext is BaseThumbnailViewModel tnvm)) return;

            SelectedItemDoubleClickManager.HandleItemMouseUp(tnvm);
        }

        /// <summary>
        /// Reuses one timer set to the system double-click time. Each call attaches a one-shot
        /// handler that detaches itself and stops the timer before running the action, so disposing
        /// the returned handle before the tick means the action never runs. Callers dispose the
        /// previous handle first because the timer is shared.
        /// </summary>
        private IDisposable StartSingleClickTimer(Action action)
        {
            if (clickTimer == null)
            {
                clickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(System.Windows.Forms.SystemInformation.DoubleClickTime) };
            }

            EventHandler handler = null;

            clickTimer.Tick += handler = (s, args) =>
            {
                clickTimer.Tick -= handler;
                clickTimer.Stop();

                action?.Invoke();
            };
            clickTimer.Start();

            return Disposable.Create(() =>
            {
                clickTimer.Tick -= handler;
                clickTimer.Stop();
            });
        }

        /// <summary>
        /// Finds the ancestor UserControl named ShellCV and returns early without it. It picks the
        /// Scribble or stage scatter view from the current app and computes a spawn centre. For
        /// capture-device webcams and every screen mirror, it sets that mode's position and size
        /// override flags only when both a last position and last bounds are stored, then adds the
        /// item.
        /// </summary>
        private void PlaceScatterItemOnCanvas(BaseThumbnailViewModel tnvm)
        {
            var shell = Util.GetVisualAncestor<UserControl>(this, "ShellCV");
            if (shell == null)
            {
                return;
            }

            ScatterView scatterView = null;
            Point spawnCentreInScatterView;

            if (AppInfo.Instance.CurrentApp == AppID.Scribble)
            {
                scatterView = VisualUtility.FindChild(shell, "Scribble_ScatterView") as ScatterView;

                spawnCentreInScatterView = ScatterViewHelper.AdjustCameraPosition(
                    scatterView,
                    shell.ActualWidth, shell.ActualHeight,
                    shell.RenderSize.Width, shell.RenderSize.Height
                );

                if (tnvm is WebcamThumbnailViewModel wvm)
                {
                    if (wvm.IsCaptureDevice && ScatterViewHelper.LAST_SCRIBBLE_SCATTER_POS.HasValue && ScatterViewHelper.LAST_SCRIBBLE_SCATTERITEM_BOUNDS.HasValue)
                    {
                        ScatterViewHelper.OVERRIDE_SCRIBBLE_POS_FLAG = true;
                        ScatterViewHelper.OVERRIDE_SCRIBBLE_SIZE_FLAG = true;
                    }

                    ScatterViewHelper.AddScatterItemToScatterView(
                        spawnCentreInScatterView,
                        scatterView,
                        wvm);
                }
                else if (tnvm is ScreenMirrorThumbnailViewModel sm)
                {
                    if (ScatterViewHelper.LAST_SCRIBBLE_SCATTER_POS.HasValue && ScatterViewHelper.LAST_SCRIBBLE_SCATTERITEM_BOUNDS.HasValue)
                    {
                        ScatterViewHelper.OVERRIDE_SCRIBBLE_POS_FLAG = true;
                        ScatterViewHelper.OVERRIDE_SCRIBBLE_SIZE_FLAG = true;
                    }

                    ScatterViewHelper.AddScatterItemToScatterView(
                        spawnCentreInScatterView,
                        scatterView,
                        sm as ScreenMirrorThumbnailViewModel);
                }
            }
            else
            {
                scatterView = VisualUtility.FindChild(shell, "PART_ScatterView") as ScatterView;
                spawnCentreInScatterView = ScatterViewHelper.AdjustCameraPosition(
                    scatterView,
                    shell.ActualWidth, shell.ActualHeight,
                    shell.RenderSize.Width, shell.RenderSize.Height
                );

                if (tnvm is WebcamThumbnailViewModel wvm)
                {
                    if (wvm.IsCaptureDevice && ScatterViewHelper.LAST_STAGE_SCATTER_POS.HasValue && ScatterViewHelper.LAST_STAGE_SCATTERITEM_BOUNDS.HasValue)
                    {
                        ScatterViewHelper.OVERRIDE_STAGE_POS_FLAG = true;
                        ScatterViewHelper.OVERRIDE_STAGE_SIZE_FLAG = true;
                    }

                    ScatterViewHelper.AddScatterItemToScatterView(
                        spawnCentreInScatterView,
                        scatterView,
                        wvm);
                }
                else if (tnvm is ScreenMirrorThumbnailViewModel sm)
                {
                    if (ScatterViewHelper.LAST_STAGE_SCATTER_POS.HasValue && ScatterViewHelper.LAST_STAGE_SCATTERITEM_BOUNDS.HasValue)
                    {
                        ScatterViewHelper.OVERRIDE_STAGE_POS_FLAG = true;
                        ScatterViewHelper.OVERRIDE_STAGE_SIZE_FLAG = true;
                    }

                    ScatterViewHelper.AddScatterItemToScatterView(
                        spawnCentreInScatterView,
                        scatterView,
                        sm as ScreenMirrorThumbnailViewModel);
                }
            }
        }

        /// <summary>
        /// Right-pressing a screen-mirror item holds it the same way the ellipsis does, passing
        /// null event args.
        /// </summary>
        private void ScreenMirrorItemRightMouseDown(object sender, MouseButtonEventArgs e)
        {
            ItemEllipsis_Click(sender, null);
        }

        /// <summary>
        /// Acts only when the DataContext is a MediaItemViewModel. It locks library delta, then
        /// moves the hold: the previously held item loses IsHeld before the new one gains it, so at
        /// most one item shows as held.
        /// </summary>
        private void ItemEllipsis_Click(object sender, RoutedEventArgs e)
        {
            var element = sender as FrameworkElement;
            if (element != null)
            {
                var mm = element.DataContext as MediaItemViewModel;
                if (mm != null)
                {
                    LibraryDragDrop.LibraryLockDelta = true;

                    var appInfo = AppInfo.Instance.CurrentLibraryVM;
                    if (ViewModel != null && mm != null && appInfo != null)
                    {
                        if (appInfo.CurrentHeldMediaItem != null)
                        {
                            appInfo.CurrentHeldMediaItem.IsHeld = false;
                        }

                        mm.IsHeld = true;
                        appInfo.CurrentHeldMediaItem = mm;
                    }
                }
            }
        }

        /// <summary>
        /// Runs inside the active user's impersonation and marks the press handled. For a
        /// FrameworkElement sender it unlocks library delta and cancels any drag; otherwise the
        /// lock set first stays on.
        /// </summary>
        private void DeleteScreenMirrorItem(object sender, MouseButtonEventArgs e)
        {
            var user = AppInfo.Instance.ActiveUser;
            user.Impersonate(() =>
            {
                LibraryDragDrop.LibraryLockDelta = true;

                e.Handled = true;

                var element = sender as FrameworkElement;

                if (element == null)
                {
                    return;
                }

                LibraryDragDrop.LibraryLockDelta = false;

                LibraryDragDrop.CancelDragDrop();
            });
        }

        private void LibraryBackgroundMouseDown(object sender, MouseButtonEventArgs e)
        {
            CancelHeldItem();
        }

        /// <summary>
        /// Does nothing when nothing is held; otherwise clears both the item's flag and the stored
        /// reference.
        /// </summary>
        private void CancelHeldItem()
        {
            var appInfo = AppInfo.Instance.CurrentLibraryVM;
            if (appInfo?.CurrentHeldMediaItem != null)
            {
                appInfo.CurrentHeldMediaItem.IsHeld = false;
                appInfo.CurrentHeldMediaItem = null;
            }
        }

        /// <summary>
        /// In WPF, a mouse event promoted from stylus or touch carries a non-null StylusDevice.
        /// </summary>
        private bool IsActualMouseInput(MouseButtonEventArgs e)
        {
            // filter out emulated mouse input coming from touch or stylus
            if (e.StylusDevice != null)
            {
                return false;
            }

            return true;
        }

        private bool IsMousePromotedTouch(TouchEventArgs e)
        {
            // filter out emulated touch coming from mouse
            if (e.TouchDevice is MouseTouchDevice mouseTouch && mouseTouch.IsMouse)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// While pressed, deltaX is last minus current X, so moving the pointer left scrolls right;
        /// going from x 200 to 190 gives +10 to the offset. Library delta locks once the list is
        /// wider than the control and accumulated movement passes the drag threshold.
        /// </summary>
        private void MainContent_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (MousePressed)
            {
                var pos = e.GetPosition(this);
                Vector touchPos = new Vector(pos.X, pos.Y);

                deltaX = (lastTouchPos.X - touchPos.X);
                deltaY = (lastTouchPos.Y - touchPos.Y);

                ABSDelta += Math.Abs(deltaX);

                if (ItemsList.ActualWidth > this.ActualWidth && ABSDelta > LibraryDragDrop.DRAG_DIST_THRESHOLD)
                {
                    LibraryDragDrop.LibraryLockDelta = true;
                }

                if (deltas.Count > 10)
                    deltas.RemoveAt(0);

                deltas.Add(deltaX);

                double avg = deltas.Average();

                double highest = deltas[deltas.Count - 1];

                // Starting from the newest delta, this keeps the largest value when the average is
                // positive and the smallest otherwise.
                deltas.ForEach((x) =>
                {
                    if (avg > 0)
                    {
                        if (highest.CompareTo(x) < 0)
                            highest = x;
                    }
                    else
                    {
                        if (highest.CompareTo(x) > 0)
                            highest = x;
                    }
                });

                // With deltas [2,4,12], the average is 6 and highest is 12, so velocity is 12.
                // With [-2,-4,-12], highest is -12, which is not above -6, so velocity is -6.
                if (highest > avg)
                {
                    velocity = highest;
                }
                else
                {
                    velocity = avg;
                }

                // The cast drops the fraction, so a delta of 2.7 scrolls 2.
                ItemsListScrollViewer.ScrollToHorizontalOffset(ItemsListScrollViewer.HorizontalOffset + (int)(deltaX));

                lastTouchPos = touchPos;
            }
        }

        /// <summary>
        /// A press outside the scroll viewer drops any held item. Only a left press starts a drag:
        /// it stops momentum, records the start point and resets ABSDelta.
        /// </summary>
        private void MainContent_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!ItemsListScrollViewer.IsMouseOver)
            {
                CancelHeldItem();
            }

            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            MousePressed = true;

            Point pos = e.GetPosition(this);
            lastTouchPos = new Vector(pos.X, pos.Y);

            ABSDelta = 0;
        }

        /// <summary>
        /// Only a left-button release counts, and releasing during a drag starts momentum through
        /// MousePressed.
        /// </summary>
        private void MainContent_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Released)
            {
                return;
            }

            if (MousePressed)
            {
                MousePressed = false;

                cumulativeDelta = 0;
            }
        }

        /// <summary>
        /// Keeps the list at least as wide as this control; a 300-wide panel inside an 800-wide
        /// view gives 800. The sender must be a StackPanel.
        /// </summary>
        private void DecviceItemsPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            StackPanel l = sender as StackPanel;

            if (l.ActualWidth < this.ActualWidth)
            {
                ItemsList.Width = this.ActualWidth;
            }
            else
            {
                ItemsList.Width = l.ActualWidth;
            }
        }

        /// <summary>
        /// The sender must be a Viewbox, and its height is 110 multiplied by the UI scale factor.
        /// </summary>
        private void ItemBox_Loaded(object sender, RoutedEventArgs e)
        {
            Viewbox boxObj = sender as Viewbox;
            PlayerSettings playerSettings = Locator.Current.GetService<PlayerSettings>();
            boxObj.Height = 110 * playerSettings.UIScaleFactor;
        }
    }
}
