/*
 * Runs the lifetime of a scatter view item: it reacts to changes of its Transform and OriginalSize
 * dependency properties, wires subscriptions and a timer when the element loads, tracks keyboard
 * focus to size a focus bar and route keys, moves placement between the view model and the render
 * transform, and tears all of it down in Dispose. Subscriptions live in three groups:
 * loadedDisposables for the zoom watchers, focusDisposables, which is cleared on every load and
 * unload, and disposables, which lasts until Dispose. Placement flows from the view model into
 * SetTransformations through SetPlacementOnView and back out through SetPlacementPropsOnViewModel.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.Controls.Interfaces;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls
{
    public partial class ScatterViewItem : ContentControl
    {
        /// <summary>
        /// Keeps the unpin border and the template's TouchbackBorder at their authored on-screen
        /// size by giving each the inverse of the new Transform as its layout transform; a scale of
        /// 2 gets an inverse scale of 0.5, so the two cancel. Nothing changes until unpinBorder
        /// exists, or when the new value is not a Transform.
        /// </summary>
        private static void OnTransformChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var svi = d as ScatterViewItem;
            if (svi.unpinBorder != null)
            {
                if (e.NewValue is Transform t)
                {
                    svi.unpinBorder.LayoutTransform = (Transform)t.Inverse;
                    var touchbackBorder = svi.Template is not null 
                        ? svi.Template.FindName("TouchbackBorder", svi) as Border 
                        : null;
                    if (touchbackBorder != null)
                    {
                        touchbackBorder.LayoutTransform = (Transform)t.Inverse;
                    }
                }
            }
        }

        /// <summary>
        /// Forwards to the instance overload, which animates by default.
        /// </summary>
        private static void OnOriginalSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var svi = d as ScatterViewItem;
            svi.OnOriginalSizeChanged();
        }
        private static void OnPinnedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Loaded can fire more than once in WPF. The focus wiring, the timer check and the zoom
        /// watchers run on every load, while everything after the isLoaded check runs only on the
        /// first load.
        /// </summary>
        private void ScatterViewItem_Loaded(object sender, RoutedEventArgs e)
        {
            InitFocusObservables();
            // The timer is created once and reused on later loads, so its Tick handler is attached
            // a single time.
            if (mouseInactivityTimer == null)
            {
                mouseInactivityTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(MOUSEINACTIVTYELAPSED)
                };
                mouseInactivityTimer.Tick += MouseInactivityTimerElapsed;
            }
            // Zoom watching applies only to webcam items that are not capture devices.
            if (MIVM is WebcamConnectionViewModel { IsCaptureDevice: false } vm2)
            {
                // Skip(1) drops the value WhenAnyValue emits on subscription, so the zoom
                // transform is reapplied only on later changes to the scale or centre.
                // isUpdatingZoomProps drops changes that arrive while that flag is set, and a
                // width or height that is not positive means there is no size to zoom against yet.
                vm2.WhenAnyValue(x => x.ZoomScale, x => x.ZoomCenterX, x => x.ZoomCenterY).Skip(1)
                    .Subscribe(_ =>
                {
                    if (isUpdatingZoomProps)
                    {
                        return;
                    }
                    if (MIVM.Width <= 0 || MIVM.Height <= 0)
                    {
                        return;
                    }

                    SetZoomRenderTranform();
                }).DisposeWith(loadedDisposables);

                // DistinctUntilChanged followed by Where(x => x) fires on the first true value and
                // again each time VideoRendering goes from false back to true, so the zoom
                // transform is reapplied whenever rendering starts.
                vm2.WhenAnyValue(x => x.VideoRendering)
                    .DistinctUntilChanged()
                    .Where(x => x)
                    .Subscribe(_ => 
                    {
                        SetZoomRenderTranform();
                    }).DisposeWith(loadedDisposables);
            }
            if (isLoaded)
            {
                return;
            }

            isLoaded = true;

            lvm = AppInfo.Instance.CurrentLibraryVM;

            // Stored in disposables, which lasts until Dispose, so this is subscribed only on the
            // first load. When the event is published, every item whose view model is not the one
            // it carries hides its controls, and the matching item keeps them.
            MessageBus.Current.Listen<HideAllOtherScatterItemControlsEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    if (MIVM != x.ScatterItemViewModel)
                    {
                        ShowControls(false, true, false, false, false);
                    }
                }
            ).DisposeWith(disposables);
            CounterScaleScatterItemUI();

            // Apply cast-to-screen after the item is fully rendered
            if (MIVM is not null && !string.IsNullOrEmpty(MIVM.PendingCastScreenContract))
            {
                // The contract is read and cleared before dispatching, so a later Loaded does not
                // cast a second time. Background priority lets layout and render work that is
                // queued at higher priority run first.
                var pendingContract = MIVM.PendingCastScreenContract;
                MIVM.PendingCastScreenContract = null;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    CastToScreen(pendingContract);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Rebuilds the focus-related subscriptions. Clearing focusDisposables first disposes the
        /// previous set, so repeated loads do not stack handlers. The inner wiring waits for the
        /// first time the item becomes visible (Take(1)), and that outer subscription is itself in
        /// focusDisposables, so a clear before then cancels it.
        /// </summary>
        private void InitFocusObservables()
        {
            focusDisposables.Clear();
            isPenDown = false;
            this.WhenAnyValue(x => x.IsVisible)
            .Where(x => x)
            .Take(1)
            .Subscribe(_ => 
            {
                // Combines view-model focus with visibility. When both are true, keyboard focus
                // moves into the content unless it already lies somewhere inside the item.
                this.WhenAnyValue(x => x.MIVM.IsFocused,
                              x => x.IsVisible,
                              (f, v) => f && v)
                .Subscribe(x =>
                {
                    if (x)
                    {
                        if (!IsKeyboardFocusWithin)
                        {
                            FocusContent();
                        }
                        // When a miracast item is focused under Touchback mode, route keys
                        // at Window level so WinUI view receives keypress even if focus is
                        // on a WPF element outside the stage.
                        if (MIVM is ScreenMirrorConnectionViewModel svm && svm.IsMiracast && svm.IsMiracastTouchbackEnabled)
                        {
                            try
                            {
                                var wnd = Window.GetWindow(this);
                                if (wnd != null)
                                {
                                    // Removing each handler before adding it keeps one
                                    // subscription per handler on the window, however often this
                                    // branch runs.
                                    wnd.PreviewKeyDown -= Window_PreviewKeyDown_RouteToTouchback;
                                    wnd.PreviewKeyDown += Window_PreviewKeyDown_RouteToTouchback;
                                    wnd.PreviewKeyUp -= Window_PreviewKeyUp_RouteToTouchback;
                                    wnd.PreviewKeyUp += Window_PreviewKeyUp_RouteToTouchback;
                                }
                            }
                            catch { }
                            try
                            {
                                // Prevent WinUI from closing the miracast item when Escape arrives via TUIO
                                var overlay = Fennedor.Input.Utility.VisualUtility.FindChild(this, "MediaItemScribbleOverlayCtrl") as Reactiv.Views.MediaItemScibbleOverlayControls;
                                overlay?.SetCloseButtonVisible(false);
                            }
                            catch { }
                        }
                    }
                }).DisposeWith(focusDisposables);
                // Sizes the focus bar once now and again on every RenderTransform change through
                // the property descriptor. The handler is removed by the Disposable.Create
                // teardown below.
                CounterscaleFocusBar();
                System.ComponentModel.DependencyPropertyDescriptor dpd =
                        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(UIElement.RenderTransformProperty, typeof(UIElement));
                
                EventHandler focusTransUpdateHandler = (s, e) => CounterscaleFocusBar();
                dpd?.AddValueChanged(this, focusTransUpdateHandler);

                // hadFocus starts from the current state. Losing keyboard focus after having it
                // resets the view model's visual state and clears hadFocus. Each time focus is
                // within, it sets hadFocus and then re-enables the scatter view's handling of new
                // container selection.
                var hadFocus = IsKeyboardFocusWithin;
                // update values
                this.WhenAnyValue(x => x.IsKeyboardFocusWithin).Subscribe(
                    x =>
                    {
                        if (x)
                        {
                            hadFocus = true;
                        }
                        if (!x && hadFocus)
                        {
                            // Returning here skips both the visual state reset and the reset of
                            // hadFocus, so hadFocus stays true.
                            if (ScribbleSheet?.ViewModel is ScribbleSheetViewModel vm5 && vm5 != window?.DataContext as ScribbleSheetViewModel)
                            {
                                return;
                            }
                            if (MIVM is MediaItemViewModel vm)
                            {
                                vm.SetCurrentVisualState();
                            }
                            hadFocus = false;
                        }
                        else if (hadFocus)
                        {
                            if (scatterView != null)
                            {
                                scatterView.PreventHandlingNewContainerSelection = false;
                            }
                        }
                    }
                ).DisposeWith(focusDisposables);


                var smvmToggle = MIVM as ScreenMirrorConnectionViewModel;
                if (smvmToggle != null)
                {
                    smvmToggle.WhenAnyValue(x => x.IsMiracastTouchbackEnabled)
                               .Subscribe(en =>
                               {
                               })
                               .DisposeWith(focusDisposables);
                }

                // Teardown is registered as a disposable, so the next Clear, on load or unload,
                // releases the current-visual reference, the RenderTransform handler and the
                // window key handlers together.
                Disposable.Create(() =>
                {
                    if (sView?.CurrentVisual == this)
                    {
                        sView.CurrentVisual = null;
                    }
                    dpd?.RemoveValueChanged(this, focusTransUpdateHandler);
                    // remove window-level routing handlers
                    try
                    {
                        var wnd = Window.GetWindow(this);
                        if (wnd != null)
                        {
                            wnd.PreviewKeyDown -= Window_PreviewKeyDown_RouteToTouchback;
                            wnd.PreviewKeyUp -= Window_PreviewKeyUp_RouteToTouchback;
                        }
                    }
                    catch { }
                }).DisposeWith(focusDisposables);
            }).DisposeWith(focusDisposables);
        }

        /// <summary>
        /// Keeps the focus bar about 5 on-screen units tall at any zoom. It needs a focus bar and
        /// the item under the shell's layout root, because TransformToAncestor requires an
        /// ancestor. Any exception is caught and ignored.
        /// </summary>
        private void CounterscaleFocusBar()
        {
            if (_FocusBar == null)
            {
                return;
            }
            IShellContentView view = Locator.Current.GetService<IShellContentView>();
            if (!view.LayoutRoot.IsAncestorOf(this))
            {
                return;
            }
            try
            {
                // Forces a pending arrange so the transform to the layout root reflects the
                // current layout.
                if (!IsArrangeValid)
                {
                    UpdateLayout();
                }
                // Falls back to identity when the transform to the root is not a plain
                // MatrixTransform.
                Matrix m = (TransformToAncestor(view.LayoutRoot) as MatrixTransform)?.Value ?? Matrix.Identity;

                // The length of the matrix's second row is the vertical scale, with rotation
                // included. At scale 2 the height becomes 2.5 and the margin -2.5, so the bar sits
                // just above the item and renders 5 units tall after scaling.
                double sx_1 = Math.Sqrt(m.M21 * m.M21 + m.M22 * m.M22);
                double negScaleCorrection = 5 / sx_1;
                _FocusBar.Height = negScaleCorrection;
                _FocusBar.Margin = new Thickness(0, -negScaleCorrection, 0, 0);
                // For a focused non-capture webcam item, the bar takes the width of the content's
                // rendered bounds, mapped into this item's coordinates, and is centred.
                if (this.DataContext is WebcamConnectionViewModel {IsCaptureDevice: false } && PART_Content != null 
                    && PART_Content.ActualWidth > 0 && PART_Content.ActualHeight > 0 && IsKeyboardFocusWithin)
                {
                    var b1 = VisualTreeHelper.GetDescendantBounds(PART_Content);
                    var b2 = PART_Content.TransformToAncestor(this).TransformBounds(b1);
                    _FocusBar.Width = b2.Width;
                    _FocusBar.HorizontalAlignment = HorizontalAlignment.Center;
                }

            }
            catch(Exception)
            {
            }
        }
        /// <summary>
        /// When focus lands on the item itself, the event is marked handled and focus is sent into
        /// the content through FocusContent.
        /// </summary>
        protected override void OnPreviewGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnPreviewGotKeyboardFocus(e);
            if (e.NewFocus == this)
            {
                e.Handled = true;
                FocusContent();
                return;
            }
        }
        /// <summary>
        /// Stores the item's bounds and centre in static ScatterViewHelper fields. Sticky notes,
        /// items without an annotation view model and items with full-screen annotation store
        /// nothing.
        /// </summary>
        private void SetLastPos()
        {
            if (mivm is StickyNoteViewModel)
            {
                return;
            }
            var vm = MIVM?.AnnotationViewModel;
            if (vm == null)
            {
                return;
            }
            else if (vm.FullScreenEnabled)
            {
                return;
            }
            // Bounds are taken relative to WorkArea. The stored centre is the position plus half
            // the bounds size; PositionX 100 with a width of 400 gives 300.
            var r = Fennedor.Helpers.Util.BoundsRelativeTo(this, WorkArea as Visual);

            // Case order matters. A non-capture webcam in Session or Stage fills the camera
            // fields, and any other item in Stage fills the stage fields. In Scribble the values
            // are normalized against the current sheet and skipped when there is none. Other apps
            // store nothing.
            switch (mivm)
            {
                case WebcamConnectionViewModel { IsCaptureDevice: false } vm2 when AppInfo.Instance.CurrentApp == AppID.Session || AppInfo.Instance.CurrentApp == AppID.Stage:
                    ScatterViewHelper.LAST_CAMERA_SCATTERITEM_BOUNDS = r;
                    ScatterViewHelper.LAST_CAMERA_SCATTER_POS= new Point(PositionX + (r.Width * 0.5), PositionY + (r.Height * 0.5));
                    break;
                case var _ when AppInfo.Instance.CurrentApp is AppID.Stage:
                    ScatterViewHelper.LAST_STAGE_SCATTERITEM_BOUNDS = r;
                    ScatterViewHelper.LAST_STAGE_SCATTER_POS = new Point(PositionX + (r.Width * 0.5), PositionY + (r.Height * 0.5));
                    break;
                default:
                    if (AppInfo.Instance.CurrentApp is AppID.Scribble)
                    {
                        var vm3 = Locator.Current.GetService<IShellContentViewModel>().ScribbleViewModel?.CurrentScribbleSheetViewModel;
                        if (vm3 is null)
                        {
                            break;
                        }
                        ScatterViewHelper.LAST_SCRIBBLE_SCATTERITEM_BOUNDS = ScatterViewHelper.NormalizedBounds(vm3, r);
                        var lastpos = new Point(PositionX + (r.Width * 0.5), PositionY + (r.Height * 0.5));
                        ScatterViewHelper.LAST_SCRIBBLE_SCATTER_POS = ScatterViewHelper.NormalizedPosition(vm3, lastpos);
                    }
                    break;
            }
        }
        /// <summary>
        /// Tries the content's root element first, then the content presenter, and returns whether
        /// either took focus. It returns false when there is no presenter, and when an exception
        /// occurs it logs it and returns false.
        /// </summary>
        private bool FocusContent()
        {
            if (PART_Content == null)
            {
                return false;
            }
            try
            {
                if (PART_Content.Content is FrameworkElement fe && fe.Focus())
                {
                    return true;
                }
                return PART_Content.Focus();
            }
            catch (Exception ex2)
            {
                Splat.LogHost.Default.Error(ex2.Message, "FocusContent");
            }
            return false;
        }

        /// <summary>
        /// Restores a saved zoom above 1 by setting the inner scale and marking the view model
        /// zoomed. Web views get the browser zoom after a 100 ms delay, and only if the content is
        /// by then a SimpleWebControl. Spreadsheets get only the inner scale. All other items
        /// reapply the zoom render transform after an ITEM_REMOVE_THRESHOLD delay.
        /// </summary>
        private void SetZoomOnLoad()
        {
            if (mivm == null)
            {
                return;
            }
            if (mivm.ZoomScale > 1)
            {
                SetInnerScale(mivm.ZoomScale);
                innerscale = mivm.ZoomScale;
                mivm.Zoomed = true;
                if (mivm is WebViewModel vm)
                {
                    UIThreadHelper.RunAsync(async () =>
                    {
                        await Task.Delay(100);
                        if (PART_Content?.Content is SimpleWebControl ctrl)
                        {
                            ctrl.SetBrowserZoomScale(mivm.ZoomScale);
                        }
                    });
                }
                else if (mivm is SpreadsheetViewModel)
                {
                    // DO NOT CALL SETZOOMTRANSLATE -spreadsheet scroll position is good in restored sessions
                }
                else 
                {
                    UIThreadHelper.RunAsync(async () =>
                    {
                        await Task.Delay(ITEM_REMOVE_THRESHOLD);
                        SetZoomRenderTranform();
                    });
                }
            }
        }

        /// <summary>
        /// Lowers MIN_PIXEL_THRESHOLD when either side of the item is under it. The new value is
        /// the larger of the long side divided by 7 and the short side, but never below 60. For
        /// 700x50 that is max(100, 50) = 100. For 300x40 it is max(42.8, 40), truncated to 42, then
        /// raised to 60. A zero size means no layout yet, so nothing changes.
        /// </summary>
        private void CheckMinimumThreshold()
        {
            if (ActualWidth == 0 || ActualHeight == 0)
            {
                return;
            }
            if (ActualHeight < MIN_PIXEL_THRESHOLD || ActualWidth < MIN_PIXEL_THRESHOLD)
            {
                var width = ActualWidth;
                var height = ActualHeight;
                var minPixels = 60;
                var divider = 7;

                if (height > width)
                {
                    var newHeight = height / divider;
                    MIN_PIXEL_THRESHOLD = (int)Math.Max(newHeight, width);
                }
                else
                {
                    var newWidth = width / divider;
                    MIN_PIXEL_THRESHOLD = (int)Math.Max(newWidth, height);
                }
                MIN_PIXEL_THRESHOLD = Math.Max(MIN_PIXEL_THRESHOLD, minPixels);
            }
        }
        /// <summary>
        /// Applies only to items loaded from file. NaN or infinite placement values become 0, and a
        /// scale that is not real or is 0 becomes 1. The sanitized values are written back to the
        /// view model before they are applied.
        /// </summary>
        private void SetPlacementOnView()
        {
            if (DataContext is not MediaItemViewModel mivm)
            {
                return;
            }
            if (!mivm.LoadedFromFile)
            {
                return;
            }
            if (!IsRealValue(mivm.PositionX))
            {
                mivm.PositionX = 0;
            }
            if (!IsRealValue(mivm.PositionY))
            {
                mivm.PositionY = 0;
            }
            if (!IsRealValue(mivm.Rotation))
            {
                mivm.Rotation = 0;
            }
            if (!IsRealValue(mivm.Scale) || mivm.Scale == 0)
            {
                mivm.Scale = 1;
            }

            double exactPosX = mivm.PositionX;
            double exactPosY = mivm.PositionY;
            double exactRotation = mivm.Rotation;
            double exactScale = mivm.Scale;
            SetTransformations(exactPosX, exactPosY, exactRotation, exactScale);
            SetRotatedAdornerCursors();
        }

        private bool IsRealValue(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Builds the render transform as scale, then rotation in degrees about the origin, then
        /// translation, with NaN inputs replaced by 0, or by 1 for the scale fields. With scale 2,
        /// rotation 90 and position (100,50), the point (10,0) becomes (20,0), then (0,20), then
        /// (100,70). Transform receives the scale part alone, which OnTransformChanged inverts for
        /// the overlay borders.
        /// </summary>
        public void SetTransformations(double posX,
                                       double posY,
                                       double rot,
                                       double scale)
        {
            positionX = double.IsNaN(posX) ? 0 : posX;
            positionY = double.IsNaN(posY) ? 0 : posY;
            Rotation = double.IsNaN(rot) ? 0 : rot;
            double dscale = double.IsNaN(scale) ? 1 : scale;
            ScaleX = dscale;
            ScaleY = dscale;

            Matrix m = Matrix.Identity;

            RenderTransform = new MatrixTransform(m);

            m.Scale(scale, scale);
            Matrix scaleMatrix = m;
            m.Rotate(Rotation);
            m.Translate(positionX, positionY);

            RenderTransform = new MatrixTransform(m);
            Transform = new MatrixTransform(scaleMatrix);

            // Runs layout before counter-scaling, so CounterScaleMediaItemUI works from the
            // updated arrangement.
            UpdateLayout();

            CounterScaleMediaItemUI();
        }

        /// <summary>
        /// Copies the element's current placement and its scale and rotation centres back into the
        /// view model. The scale is not written for TUIO-managed items.
        /// </summary>
        private void SetPlacementPropsOnViewModel()
        {
            if (!(DataContext is MediaItemViewModel mivm))
            {
                return;
            }
            mivm.PositionX = PositionX;
            mivm.PositionY = PositionY;
            mivm.ScaleCenterX = currentScaleOrigin.X;
            mivm.ScaleCenterY = currentScaleOrigin.Y;
            mivm.RotationCenterX = RotCenter.X;
            mivm.RotationCenterY = RotCenter.Y;
            mivm.Rotation = Rotation;
            if (!mivm.IsTuioManaged)
            {
                mivm.Scale = ScaleX;
            }
        }

        /// <summary>
        /// Focus subscriptions are always released on unload. A full Dispose follows only outside a
        /// workspace, or when the item was removed, so workspace items can unload and load again
        /// with their other subscriptions intact.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            focusDisposables.Clear();
            if (Locator.Current.GetService<IShellContentViewModel>().InWorkspace && !MIVM.WasRemoved)
            {
                return;
            }
            // if the user didn't right click/ select remove, We should do it here anyways
            Dispose();
        }
          
        /// <summary>
        /// A null disposables field marks the item as already disposed. It is set to null at the
        /// end, so later calls return at once. Before that, the method detaches the handlers on
        /// itself, the four adorners, the rotation icon and the timer, disposes the subscription
        /// groups, releases the current-visual reference and drops its references to views and
        /// settings.
        /// </summary>
        public void Dispose()
        {
            if (disposables == null)
            {
                return;
            }
            loadedDisposables.Dispose();

            CompositionTarget.Rendering -= AutoPanning;
            if (contentTransformChanged != null)
            {
                this.SafeDispose(ref contentTransformChanged);
            }

            ManipulationStarting -= OnRootManipulationStarting;
            ManipulationDelta -= OnRootManipulationDelta;
            ManipulationInertiaStarting -= OnManipulationInertiaStarting;
            ManipulationCompleted -= OnManipulationCompleted;
            TouchUp -= OnPreviewTouchUp;
            TouchDown -= OnPreviewTouchDown;
            PreviewTouchUp -= OnPreviewTouchUp;
            PreviewTouchDown -= OnPreviewTouchDown;
            PreviewTouchMove -= OnTouchMove;
            MouseWheel -= ScatterViewItem_MouseWheel;

            if (topLeftAdorner != null)
            {
                topLeftAdorner.ManipulationStarting -= AdornerTopLeftManipulationStarting;
                topLeftAdorner.ManipulationCompleted -= AdornerManipulationCompleted;
                topLeftAdorner.ManipulationDelta -= AdornerManipulationDelta;
            }
            if (bottomLeftAdorner != null)
            {
                bottomLeftAdorner.ManipulationStarting -= AdornerBottomLeftManipulationStarting;
                bottomLeftAdorner.ManipulationDelta -= AdornerManipulationDelta;
                bottomLeftAdorner.ManipulationCompleted -= AdornerManipulationCompleted;
            }
            if (topRightAdorner != null)
            {
                topRightAdorner.ManipulationStarting -= AdornerTopRightManipulationStarting;
                topRightAdorner.ManipulationCompleted -= AdornerManipulationCompleted;
                topRightAdorner.ManipulationDelta -= AdornerManipulationDelta;
            }
            if (bottomRightAdorner != null)
            {
                bottomRightAdorner.ManipulationStarting -= AdornerBottomRightManipulationStarting; ;
                bottomRightAdorner.ManipulationCompleted -= AdornerManipulationCompleted;
                bottomRightAdorner.ManipulationDelta -= AdornerManipulationDelta;
            }
            PreviewMouseRightButtonDown -= ScatterViewItem_PreviewMouseRightButtonDown;
            PreviewMouseMove -= ScatterViewItem_PreviewMouseMove;
            PreviewMouseRightButtonUp -= ScatterViewItem_MouseRightButtonUp; 
            PreviewMouseLeftButtonUp -= ScatterViewItem_PreviewMouseLeftButtonUp;
            MouseEnter -= ScatterViewItem_MouseEnter;

            if (rotationIcon != null)
            {
                rotationIcon.PreviewTouchDown -= RotationIcon_PreviewTouchDown;
                rotationIcon.PreviewTouchUp -= RotationIcon_PreviewTouchUp;
                rotationIcon.PreviewTouchMove -= RotationIcon_PreviewTouchMove;
                rotationIcon.PreviewMouseLeftButtonDown -= RotationIcon_PreviewMouseLeftButtonDown;
                rotationIcon.PreviewMouseLeftButtonUp -= RotationIcon_PreviewMouseLeftButtonUp;
                rotationIcon.PreviewMouseMove -= RotationIcon_PreviewMouseMove;
                rotationIcon.LostMouseCapture -= RotationIcon_LostMouseCapture;
                rotationIcon.LostTouchCapture -= RotationIcon_LostTouchCapture;
                rotationIcon.MouseEnter -= RotationIcon_MouseEnter;
                rotationIcon.MouseLeave -= RotationIcon_MouseLeave;
            }
            if (mouseInactivityTimer != null)
            {
                mouseInactivityTimer.Tick -= MouseInactivityTimerElapsed;
            }
            updateTouchUp.Dispose();
            disposables.Dispose();
            inactivityDisposable?.Dispose();
            inactivityDisposable = null;

            if (sView?.CurrentVisual == this)
            {
                sView.CurrentVisual = null;
            }
            scatterView = null;
            CounterScalableContainer = null;
            ScribbleOverlayControl = null;
            ScribbleSheet = null;
            StageView = null;
            PART_Content = null;
            lvm = null;
            WorkArea = null;
            window = null;
            settings = null;
            disposables = null;
        }

        /// <summary>
        /// Does nothing while either original dimension is 0.
        /// </summary>
        private void OnOriginalSizeChanged(bool useAnimation = true)
        {
            if (OriginalSize.Height == 0 || OriginalSize.Width == 0)
            {
                return;
            }
            if (zoomGrid != null)
            {
                // The zoom grid is square, at 35% of the shorter original side; 800x600 gives 210.
                var len = OriginalSize.Height;
                var wid = OriginalSize.Width;

                var maxLen = wid;
                if (len < wid)
                {
                    maxLen = len;
                }

                var newLen = maxLen * 0.35;
                zoomGrid.Height = newLen;
                zoomGrid.Width = newLen;
            }
            if (scatterView != null)
            {
                scatterView.SetPanelSize();
                if (DataContext is MediaItemViewModel vm)
                {
                    // Written with negation so that NaN, which fails every comparison, also counts
                    // as unset and is replaced by the original size.
                    if (!(vm.Width > 0) || !(vm.Height > 0))
                    {
                        vm.Width = OriginalSize.Width;
                        vm.Height = OriginalSize.Height;
                    }
                    // RenderTransform becomes the mapping from original to thumbnail, and
                    // Transform gets only its scale, which OnTransformChanged inverts for the
                    // overlay borders.
                    var matrix = TransformOriginalToThumb(vm);
                    RenderTransform = matrix;
                    var (scaleX, scaleY) = GetMatrixScale(matrix.Matrix);

                    Matrix mtx = Matrix.Identity;
                    mtx.Scale(scaleX, scaleY);
                    Transform = new MatrixTransform(mtx);

                    if (!vm.ScaleToFitScatterView)
                    {
                        // A drop point below the panel is moved to the panel centre, offset on
                        // each axis by a random value from Media.RandomNumber(0, 150).
                        if (DropLocation.Y > scatterView.PanelSize.Height)
                        {
                            DropLocation = new Point(scatterView.PanelSize.Width / 2 + Fennedor.Reactiv.Helpers.Media.RandomNumber(0, 150), scatterView.PanelSize.Height / 2 + Fennedor.Reactiv.Helpers.Media.RandomNumber(0, 150));
                        }
                    }
                    if (useAnimation)
                    {
                        AnimateFromThumbToOriginal(vm);
                    }
                }
            }
        }
    }
}
