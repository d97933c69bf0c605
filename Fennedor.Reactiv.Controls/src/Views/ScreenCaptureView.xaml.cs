using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Serialization;
using FluidKit.Controls;
using MaterialDesignThemes.Wpf;
using Microsoft.WindowsAPICodePack.Shell;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Input.Utility;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Resources.Dialogs;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.ViewModels;
using Path = System.IO.Path;
using Pen = System.Windows.Media.Pen;
using System.Windows.Controls.Primitives;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for ScreenMirrorConnectionView.xaml
    /// </summary>
    public partial class ScreenMirrorConnectionView : UserControl, IViewFor<ScreenMirrorConnectionViewModel>
                                          , IActivatableView, ICounterScalable, IDisposable
    {
        private bool disposed;
        private bool initComplete;
        CompositeDisposable disposables = new();
        private DialogSession session;
        private ScatterViewItem scatterViewItem;
        private Control VideoControls;
        private ContentControl controlsViewBox;

        // Mouse drag state for UIBC
        private bool isMouseDown = false;
        private const int MOUSE_TOUCH_ID = 1; // Use ID 1 for mouse input

        // ScaleTransform that is bound to the bottom element 
        public ScaleTransform BottomScaleTransform => ControlsTransform;

        // Track the control's parent scatterview item
        public ScatterViewItem ScatterParent { get; private set; }

        // Track library
        public LibraryViewModel Library { get; private set; }

        public ScreenMirrorConnectionView()
        {
            InitializeComponent();

            // Wire up the view model to the view
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            // Leaving the workspace disposes the view whether or not it is currently activated.
            MessageBus.Current.Listen<LeavingWorkspaceEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x => Dispose())
                .DisposeWith(disposables);

            this.WhenActivated(waDisposables =>
            {
                var vm = this.ViewModel;

                if (vm == null) return;

                KeyboardFocusChangedEventHandler focusHandler = (s, e) =>
                {
                    // The flag is read again at event time because it can change while the handler
                    // is attached.
                    if (ViewModel?.IsMiracastTouchbackEnabled ?? false)
                        return; // don't steal focus when touchback is enabled

                    // Prevent moving focus from this view to other controls. If focus
                    // actually moves to another element (not this view), suppress it and
                    // restore focus here so input stays with the Miracast view.
                    if (e.NewFocus != this)
                    {
                        // Handling PreviewGotKeyboardFocus cancels the move, and Focus() then
                        // pulls focus back. Focus moving to this view itself passes through.
                        e.Handled = true;
                        this.Focus();
                    }
                };

                // This is registered before the handler is ever attached, so deactivation always
                // detaches it. Removing a handler that was never added does nothing.
                Disposable.Create(() => PreviewGotKeyboardFocus -= focusHandler)
                    .DisposeWith(waDisposables);

                // WhenActivated can run more than once. This block runs only on the first
                // activation, while the touchback and focus wiring below is rebuilt on every
                // activation.
                if (!initComplete)
                {
                    initComplete = true;

                    if (Library == null)
                        this.Dispatcher.Invoke(() =>
                        {
                            Library = AppInfo.Instance.CurrentLibraryVM;
                            vm.Library = Library;
                        });

                    controlsViewBox = PART_ControlsViewBox;
                    VideoControls = PART_VideoControls;
                    scatterViewItem = Fennedor.Helpers.Util.FindParent<ScatterViewItem>(this);

                    // Snapshot saving and ink-save support are wired up only when the licence
                    // allows the suite.
                    if (Locator.Current.GetService<LicensingService>().CanRunSuite)
                    {
                        if (vm.InkSaveCommand != null)
                        {
                            vm.InkSaveCommand
                                .Subscribe(async (x) =>
                                {
                                    // Set item CanExecuteIO back to true
                                    if (x == null)
                                    {
                                        if (vm != null)
                                            vm.CanExecuteIO = true;

                                        return;
                                    }

                                    // A null result only re-enables IO. An empty Item2 ends here
                                    // without saving.
                                    if (string.IsNullOrEmpty(x.Item2))
                                        return;

                                    SaveMessageDialog dialog = new();
                                    try
                                    {
                                        _ = DialogHostLocator.GetDialogHost().ShowDialog(dialog, OpenedEventHandler, ClosedSaveInkProgressDialogEventHandler);
                                        var cleanFileName = ReactivSuite.RemoveIllegalFileCharacters(vm.ConnectionName);
                                        string folder = LibraryViewModel.GetCurrentFolderOrDefault(Library);
                                        // The file name is the cleaned connection name, an
                                        // underscore and a timestamp from GetReactivDateTime,
                                        // placed under the current library folder or its default.
                                        string fileName = Path.Combine(folder, cleanFileName + "_" + Fennedor.Helpers.IO.Util.GetReactivDateTime());
                                        Control theControlsForScreenMirrorSoundIcon;

                                        var activePresentationFolder = AppInfo.Instance.ActivePresentationPath;

                                        theControlsForScreenMirrorSoundIcon = VisualUtility.FindChild(this, "PART_VideoControls") as Control;
                                        // The controls bar is hidden so it is not drawn into the
                                        // PNG of TheGrid. It is shown again after the save
                                        // completes.
                                        theControlsForScreenMirrorSoundIcon.Visibility = Visibility.Hidden;


                                        // Cleare laser strokes
                                        PART_InkCanvas?.ClearLaserStrokes();

                                        await Workspace.Impersonate(async () =>
                                        {
                                            await ImageHelper.SaveAsPngAsync(TheGrid, fileName);
                                        });

                                        theControlsForScreenMirrorSoundIcon.Visibility = Visibility.Visible;

                                        if (session != null)
                                            session.Close();
                                    }
                                    catch (Exception)
                                    {
                                        MessageDialog errorDialog = new MessageDialog();
                                        errorDialog.Message = LocalizationProviderHelper.GetLocalizedValue<string>("ErrorWhileSaving");
                                        if (session != null)
                                            session.UpdateContent(errorDialog);
                                    }
                                    finally
                                    {
                                        // Set item CanExecuteIO back to true
                                        if (vm != null)
                                            vm.CanExecuteIO = true;
                                    }
                                })
                                .DisposeWith(disposables);
                        }

                        // Ink layer saving is not supported for this app
                        if (AppInfo.Instance.CurrentApp != AppID.MiviNor)
                        {
                            var av = vm.AnnotationViewModel;
                            if (av != null)
                                av.IsInkSaveSupported = true;
                        }
                    }

                    if (vm != null)
                    {
                        // OriginalSize is four times the source size and keeps its aspect ratio.
                        // 1920x1080 gives 7680x4320, and 1080x1920 gives 4320x7680. A square
                        // source takes the else branch and ends up with the same result.
                        if (vm.PixelWidth > vm.PixelHeight)
                        {
                            var cy = 4.0 * vm.PixelWidth;
                            vm.OriginalSize = new System.Windows.Size(cy, cy * (vm.PixelHeight / (double)vm.PixelWidth));
                        }
                        else
                        {
                            var cy = 4.0 * vm.PixelHeight;
                            vm.OriginalSize = new System.Windows.Size(cy * (vm.PixelWidth / (double)vm.PixelHeight), cy);
                        }

                        vm.Width = vm.OriginalSize.Width;
                        vm.Height = vm.OriginalSize.Height;
                        vm.SourceFileMissing = false;
                    }
                }

                #region ScreenMirrorConnection
                if (ViewModel != null)
                {
                    var vmTouch = this.ViewModel;

                    // React to touchback changes to manage touch focus and forwarding
                    vmTouch.WhenAnyValue(x => x.IsMiracastTouchbackEnabled)
                        .StartWith(vmTouch.IsMiracastTouchbackEnabled)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(enabled =>
                        {
                            // This runs at least twice on activation, because WhenAnyValue emits
                            // the current value and StartWith repeats it. The removal below keeps
                            // the focus handler attached at most once.
                            try
                            {
                                // Remove any previous handler first (best-effort)
                                this.PreviewGotKeyboardFocus -= focusHandler;

                                // Focus is held only while touchback is off. The handler also
                                // checks the flag itself when it fires.
                                if (!enabled)
                                {
                                    // When touchback disabled, ensure we keep keyboard focus to avoid stealing keyboard
                                    this.PreviewGotKeyboardFocus += focusHandler;
                                    this.Focus();
                                }

                                // Only adjust UI for actual Miracast sessions. For non-Miracast
                                // (ScreenMirrorMirror) we do nothing so touchback toggling cannot
                                // affect that path.
                                if (!vmTouch.IsMiracast)
                                    return;

                                // Enable/disable input canvas hit testing and hide controls while forwarding
                                if (PART_InkCanvas != null)
                                    PART_InkCanvas.IsHitTestVisible = !enabled;

                                if (PART_ControlsViewBox != null)
                                    PART_ControlsViewBox.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;

                                // Hide parent's delete button (if any) while forwarding
                                try
                                {
                                    var parent = Fennedor.Helpers.Util.FindParent<ScatterViewItem>(this);
                                    if (parent != null)
                                    {
                                        var delBtn = VisualUtility.FindChild(parent, "ScatterItemDeleteButton") as Viewbox;
                                        if (delBtn != null)
                                            delBtn.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
                                    }
                                }
                                catch { }

                                // If forwarding disabled, ensure stylus cursor/mouse hover is cleared and cursor restored
                                if (!enabled && stylusCursorHidden)
                                {
                                    // Touchback being switched off also restores the cursor that a
                                    // pen had hidden.
                                    try { this.Cursor = null; } catch { }
                                    stylusCursorHidden = false;
                                }
                            }
                            catch { }
                        })
                        .DisposeWith(waDisposables);
                }
                #endregion 

                // Keep keyboard focus on this view when its host receives focus
                InitializeFocus().DisposeWith(waDisposables);

                // Dispose when the item was removed or the workspace is no longer shown
                Disposable.Create(() =>
                {
                    var cs = Locator.Current.GetService<IShellContentViewModel>();
                    // Deactivation while the item is still in a shown workspace keeps the view
                    // alive for its next activation. Only a removed item or leaving the workspace
                    // disposes it here.
                    if(!ViewModel.WasRemoved && cs.InWorkspace)
                        return;

                    Dispose();
                })
                .DisposeWith(waDisposables);

            }).DisposeWith(disposables);

            // Mouse button hold timer
            mouseHoldTimer = new DispatcherTimer();
            mouseHoldTimer.Interval = TimeSpan.FromMilliseconds(50);
            mouseHoldTimer.Tick += (s, e) =>
            {
                // The timer stops itself on the first tick after the mouse is released.
                if (!isMouseDown)
                {
                    mouseHoldTimer.Stop();
                }
            };
        }

        IDisposable InitializeFocus()
        {
            var viewHost = LogicalTreeHelper.GetParent(this) as Fennedor.Controls.ViewModelViewHost;

            // Focus is followed only when the logical parent is a ViewModelViewHost. Otherwise
            // nothing is subscribed.
            if (viewHost is null)
                return Disposable.Empty;

            return viewHost.WhenAnyValue(x => x.IsKeyboardFocused)
                .Where(x => x)
                .Subscribe(x =>
                {
                    // While touchback is on, the view does not take focus from its host.
                    if(ViewModel != null && !ViewModel.IsMiracastTouchbackEnabled)
                        this.Focus();
                });
        }

        private void ClosedSaveInkProgressDialogEventHandler(object sender, DialogClosingEventArgs eventArgs)
        {
            // Set item CanExecuteIO back to true
            if (ViewModel != null)
                ViewModel.CanExecuteIO = true;
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag turns repeated Dispose calls into no-ops. The finalizer path skips the
            // managed subscriptions.
            if (!disposed)
            {
                if (disposing)
                {
                    if (disposables != null && !disposables.IsDisposed)
                        disposables.Dispose();
                }

                disposed = true;
            }
        }

        ~ScreenMirrorConnectionView()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region IViewFor Impl
        // Using a DependencyProperty as the backing store for ViewModel.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(ScreenMirrorConnectionViewModel),
              typeof(ScreenMirrorConnectionView));
        public ScreenMirrorConnectionViewModel ViewModel
        {
            get => (ScreenMirrorConnectionViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (ScreenMirrorConnectionViewModel)value;
        }
        #endregion

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            var vm = this.DataContext as MediaItemViewModel;

            var scatterViewItem = Fennedor.Helpers.Util.FindParent<ScatterViewItem>(this);
            if (scatterViewItem != null && vm != null)
            {
                // The ink canvas and rect follow the item's content transform, while TheGrid gets
                // its inverse. This is wired only when DataContext is a MediaItemViewModel and a
                // ScatterViewItem parent exists when the template is applied.
                scatterViewItem.ContentTransformChanged
                    .Subscribe(x =>
                    {
                        if (x != null)
                        {
                            if (rect != null)
                                rect.RenderTransform = x;

                            if (TheGrid != null)
                                TheGrid.RenderTransform = x.Inverse as Transform;

                            if (PART_InkCanvas != null)
                                PART_InkCanvas.RenderTransform = x;
                        }
                    })
                    .DisposeWith(disposables);
            }
        }

        protected override void OnPreviewTouchDown(TouchEventArgs e)
        {
            var controls = VideoControls;
            var vm = this.ViewModel;

            if (controls != null && vm != null)
            {
                var touch = e.GetTouchPoint(VideoControls);
                if (touch != null)
                {
                    // This is true when the touch lands on the video controls bar. It is set for
                    // every touch, before touchback forwarding is considered.
                    var hitTestResult = VisualTreeHelper.HitTest(VideoControls, touch.Position);
                    vm.ControlBarHasTouchDown = hitTestResult != null;
                }
            }

            // Forward touch to sender when in Miracast and touchback enabled
            if (ViewModel != null && ViewModel.IsMiracast && ViewModel.IsMiracastTouchbackEnabled)
            {
                try
                {
                    // A touch that starts outside the picture is neither tracked nor marked
                    // handled, so it carries on to the rest of the tree.
                    var pos = e.GetTouchPoint(this).Position;
                    // capture touch id from the touch device and store position
                    if (!IsOverContent(pos))
                        return;

                    int tid = e.TouchDevice.Id;
                    // Points are keyed by touch device id, so each move replaces its own finger's
                    // point and every packet carries all fingers currently down.
                    activeTouchPoints[tid] = pos;

                    // Send normalized touch event via unified multi-touch UIBC method
                    SendMultiTouchUibc();

                    // keep handled so control doesn't process touch further
                    e.Handled = true;
                }
                catch { }
            }
        }

        protected override void OnPreviewTouchMove(TouchEventArgs e)
        {
            // Forward touch move to sender when in Miracast and touchback enabled
            if (ViewModel != null && ViewModel.IsMiracast && ViewModel.IsMiracastTouchbackEnabled)
            {
                try
                {
                    var pos = e.GetTouchPoint(this).Position;
                    if (!IsOverContent(pos))
                        return; // ignore moves outside the mirrored content area

                    int tid = e.TouchDevice.Id;

                    activeTouchPoints[tid] = pos;

                    // Send normalized touch event via unified multi-touch UIBC method
                    SendMultiTouchUibc();
                    e.Handled = true;
                }
                catch { }
            }
        }

        protected override void OnPreviewTouchUp(TouchEventArgs e)
        {
            var vm = this.ViewModel;

            // This is cleared on every touch up, whichever finger lifts and whether or not
            // touchback is on.
            if (vm != null)
                vm.ControlBarHasTouchDown = false;

            // Forward touch up to sender when in Miracast with touchback enabled
            if (ViewModel != null && ViewModel.IsMiracast && ViewModel.IsMiracastTouchbackEnabled)
            {
                try
                {
                    int tid = e.TouchDevice.Id;
                    var pos = e.GetTouchPoint(this).Position;
                    if (!IsOverContent(pos) && !activeTouchPoints.ContainsKey(tid))
                        return; // ignore untracked touch up outside the mirrored content area

                    // Send a touch-up for this touch slot before removing it
                    SendSingleTouchUibc(pos, tid, false, 0);

                    // Remove from active set if present and notify sender of updated active set
                    if (activeTouchPoints.ContainsKey(tid)) activeTouchPoints.Remove(tid);

                    // The up for this id goes out first, then the remaining fingers as one packet.
                    // With two fingers down, lifting one sends its up followed by a one-point down
                    // packet.
                    SendMultiTouchUibc();
                    e.Handled = true;
                }
                catch { }
            }
        }

        protected override void OnPreviewMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseRightButtonUp(e);
            
            // Forward right-click as touch when in Miracast with touchback enabled
            if (ViewModel != null && ViewModel.IsMiracast && ViewModel.IsMiracastTouchbackEnabled)
            {
                // Ensure this is an actual mouse input (not stylus)
                if (IsActualMouseInput(e))
                {
                    try
                    {
                        // A right-click is sent as a lift only, with fixed id 2 and pressure 1024.
                        // No matching down is sent.
                        var p = e.GetPosition(this);
                        
                        // Send right-click as a single touch-up with the forward flag
                        SendSingleTouchUibc(p, 2, false, 1024); // isDown=false, forward flag set
                        e.Handled = true;
                    }
                    catch { }
                }
            }
        }
        
        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            base.OnPreviewMouseWheel(e);
            
            // Consume mouse wheel input when in Miracast with touchback enabled
            if (ViewModel != null && ViewModel.IsMiracast && ViewModel.IsMiracastTouchbackEnabled)
            {
                // Ensure this is an actual mouse input (not stylus)
                if (IsActualMouseInput(e))
                {
                    // Marking the preview event handled also stops the bubbling wheel event, so
                    // elements under the picture do not react while forwarding.
                    try
                    {
                        // Wheel input is not forwarded to the sender
                        e.Handled = true;
                    }
                    catch { }
                }
            }
        }

        private void OpenedEventHandler(object sender, DialogOpenedEventArgs eventargs)
        {
            session = eventargs.Session;
        }

        private void ScreenMirrorConnectionView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var vm = ViewModel;

            if (vm != null)
            {
                Size newSize;
                // Width and Height are reset to the same pixel-derived size used on activation.
                // The view's new size in e is not used, and OriginalSize is left unchanged.
                if (vm.PixelWidth > vm.PixelHeight)
                {
                    var cy = 4.0 * vm.PixelWidth;
                    newSize = new System.Windows.Size(cy, cy * (vm.PixelHeight / (double)vm.PixelWidth));
                }
                else
                {
                    var cy = 4.0 * vm.PixelHeight;
                    newSize = new System.Windows.Size(cy * (vm.PixelWidth / (double)vm.PixelHeight), cy);
                }

                vm.Width = newSize.Width;
                vm.Height = newSize.Height;
            }
        }

        #region ICounterScalable methods
        public void UpdateCounterScaleControls()
        {
            // Preview item may not have been loaded yet
            var vp = VideoControls;
            var sp = scatterViewItem;
            // Both fields are set during the first activation, so calls made before then do
            // nothing.
            if (vp == null || sp == null)
                return;

            // The base scale is CONTROLBAR_DEFAULT_SCALE times the toolbar threshold, and it is
            // then divided by the sheet's horizontal scale for both axes. For example, 1.0 × 1.5
            // on a sheet scaled 3 gives 0.5.
            if (ViewModel != null)
                ControlsTransform.ScaleX = ControlsTransform.ScaleY = CONTROLBAR_DEFAULT_SCALE * ViewModel.ToolbarVertSizeThresholdValue;

            // Remove scatterview scalefactor
            if (scatterViewItem.ScribbleSheet != null)
            {
                ControlsTransform.ScaleX /= scatterViewItem.ScribbleSheet.Scale.ScaleX;
                ControlsTransform.ScaleY /= scatterViewItem.ScribbleSheet.Scale.ScaleX;
            }
        }

        public static double CONTROLBAR_DEFAULT_SCALE = 1.0;
        #endregion

        private void OtherButtons_TouchDown(object sender, TouchEventArgs e)
        {
            var vm = this.ViewModel;

            if (vm == null)
                return;

            vm.IsBeingPinned = false;

            if (vm.AnnotationViewModel != null)
                vm.AnnotationViewModel.OverAdditionalControls = true;
        }

        private void VolumeToggleButton_TouchUp(object sender, TouchEventArgs e)
        {
            // Touch promoted from the mouse is skipped, so only real touch toggles the button
            // here.
            if (!(e.Device is Fennedor.Core.MouseTouchDevice))
            {
                var btn = e.Source as System.Windows.Controls.Primitives.ToggleButton;
                if (btn != null)
                    btn.IsChecked = !btn.IsChecked;
            }
        }

        // Helper to translate window coordinates to inner content bounds and scale
        private (int x, int y, int winW, int winH) TranslateToInnerBounds(Point p)
        {
            try
            {
                // we'll perform inverse-rendered math relative to the actual image area
                var grid = TheGrid;
                var vm = ViewModel;

                // Without the grid the result is (0, 0) with this view's own size. The catch below
                // returns the same thing.
                if (grid == null)
                    return ((int)0, (int)0, (int)this.ActualWidth, (int)this.ActualHeight);

                // Translate point to grid coordinates
                var gridP = this.TranslatePoint(p, grid);

                double gridW = grid.ActualWidth;
                double gridH = grid.ActualHeight;

                // intrinsic image pixel size from view model (falls back to grid size)
                double imgPixelW = (vm != null && vm.PixelWidth > 0) ? vm.PixelWidth : gridW;
                // A width or height of zero or less on the view model falls back to the grid size,
                // which makes the mapping the grid itself at scale 1.
                double imgPixelH = (vm != null && vm.PixelHeight > 0) ? vm.PixelHeight : gridH;

                if (imgPixelW <= 0 || imgPixelH <= 0 || gridW <= 0 || gridH <= 0)
                {
                    // fallback to previous behavior
                    return ((int)gridP.X, (int)gridP.Y, (int)gridW, (int)gridH);
                }

                // compute scale that maps image pixels into the grid (Uniform stretch semantics)
                double scale = Math.Min(gridW / imgPixelW, gridH / imgPixelH);
                // The picture is fitted whole and centred in the grid. With a 1920x1080 source in
                // an 800x600 grid, scale is min(0.417, 0.556) = 0.417, so the picture shows at
                // 800x450 with offsetY 75. Grid point (400, 300) then becomes (960, 540) of
                // 1920x1080.
                double displayedW = imgPixelW * scale;
                double displayedH = imgPixelH * scale;

                // compute offset of displayed image inside the grid (centered)
                double offsetX = (gridW - displayedW) / 2.0;
                double offsetY = (gridH - displayedH) / 2.0;

                // point relative to displayed image area
                double rx = gridP.X - offsetX;
                double ry = gridP.Y - offsetY;

                // clamp to displayed area
                if (rx < 0) rx = 0;
                // Points in the letterbox bars are pulled onto the nearest edge of the picture, so
                // the result always stays within the source size.
                if (ry < 0) ry = 0;
                if (rx > displayedW) rx = displayedW;
                if (ry > displayedH) ry = displayedH;

                // normalized coordinates into image pixel space
                double nx = displayedW > 0 ? rx / displayedW : 0.0;
                double ny = displayedH > 0 ? ry / displayedH : 0.0;

                // Map to the intrinsic source image pixel size so sender uses same resolution
                int winW = (int)Math.Round(imgPixelW);
                int winH = (int)Math.Round(imgPixelH);

                // Coordinates are in source pixels and the upper bound is inclusive, so a touch on
                // the right edge of a 1920-wide source gives x = 1920.
                int mappedX = (int)Math.Round(nx * winW);
                int mappedY = (int)Math.Round(ny * winH);

                if (mappedX < 0) mappedX = 0;
                if (mappedY < 0) mappedY = 0;
                if (mappedX > winW) mappedX = winW;
                if (mappedY > winH) mappedY = winH;

                return (mappedX, mappedY, winW, winH);
            }
            catch
            {
                return ((int)0, (int)0, (int)this.ActualWidth, (int)this.ActualHeight);
            }
        }

        private void MouseHoldTimer_Tick(object sender, EventArgs e)
        {
            // Stop the timer after tick without clearing points
            mouseHoldTimer.Stop();
        }

        // Helper method to verify this is an actual mouse device, not stylus
        private bool IsActualMouseInput(MouseEventArgs e)
        {
            if (e == null) return false;
            
            // Check if this event came from a stylus/pen instead of actual mouse
            // MouseEventArgs has a StylusDevice property that is null for real mouse input
            // and populated with StylusDevice for stylus/pen input
            if (e.StylusDevice != null)
                return false; // This is stylus input, not mouse
            
            // If StylusDevice is null, this is actual mouse input
            return true;
        }

        // Helper method to determine if a stylus device is actually a stylus vs mouse/touch
        private bool IsActualStylus(StylusDevice stylusDevice)
        {
            try
            {
                // Check TabletDevice type if available
                if (stylusDevice?.TabletDevice != null)
                {
                    // TabletDeviceType.Stylus is only for actual stylus/pen input
                    if (stylusDevice.TabletDevice.Type == TabletDeviceType.Stylus)
                        return true;
                        
                    // Additional check: some mouse devices might still report as stylus
                    // Check the device name for indicators
                    var deviceName = stylusDevice.TabletDevice.Name?.ToLower() ?? "";
                    // Matching on the lowercased device name lets tablets that report another type
                    // still count as pens. A device with no TabletDevice is never treated as a
                    // stylus.
                    if (deviceName.Contains("pen") || deviceName.Contains("stylus") || deviceName.Contains("wacom"))
                        return true;
                }
            }
            catch { }
            
            return false; // Default to false (touch/mouse) rather than stylus
        }

        // helper to send a single-point touch report
        private void SendSingleTouchUibc(Point position, int touchId, bool isDown, int pressure)
        {
            var vm = this.ViewModel;
            if (vm == null) return;
            
            try
            {
                var svc = Locator.Current.GetService<Services.IScreenMirrorService>();
                if (svc == null) return;

                var (mappedX, mappedY, winW, winH) = TranslateToInnerBounds(position);

                // Create single-point touch event
                var list = new evmenia.miramirror.managed.sdk.ManagedEvmeniaUIBCTouch[1];
                list[0].m_id = (sbyte)touchId;
                list[0].m_win_width = winW;
                list[0].m_win_height = winH;
                list[0].m_x = mappedX;
                list[0].m_y = mappedY;
                list[0].m_touchDown = isDown;  // true for TOUCH_DOWN, false for TOUCH_UP
                list[0].m_pressure = pressure;

                svc.SendUibcTouchEvent(vm.ConnectionId, vm.ConnectionType, list);
            }
            catch { }
        }

        // Send the current active touch point set as a single multi-touch packet.
        private void SendMultiTouchUibc()
        {
            var vm = this.ViewModel;
            if (vm == null) return;
            // No packet is sent for an empty set, so when the last finger lifts the sender gets
            // only the single touch-up from OnPreviewTouchUp.
            if (activeTouchPoints.Count == 0) return;
            try
            {
                var svc = Locator.Current.GetService<Services.IScreenMirrorService>();
                if (svc == null) return;

                var list = new evmenia.miramirror.managed.sdk.ManagedEvmeniaUIBCTouch[activeTouchPoints.Count];
                int idx = 0;
                foreach (var kv in activeTouchPoints)
                {
                    var (mappedX, mappedY, winW, winH) = TranslateToInnerBounds(kv.Value);
                    // The cast to sbyte wraps in an unchecked context: ids above 127 become
                    // negative (128 gives -128), and ids 256 apart map to the same value.
                    list[idx].m_id = (sbyte)kv.Key;
                    list[idx].m_win_width = winW;
                    list[idx].m_win_height = winH;
                    list[idx].m_x = mappedX;
                    list[idx].m_y = mappedY;
                    list[idx].m_touchDown = true;
                    // Every tracked point goes out as down with a fixed pressure of 512. Lifts are
                    // sent separately through SendSingleTouchUibc.
                    list[idx].m_pressure = 512;
                    idx++;
                }

                // Delegate to the service which will acquire the device lock.
                svc.SendUibcTouchEvent(vm.ConnectionId, vm.ConnectionType, list);
            }
            catch { }
        }

        // Track active touch points for multi-touch support
        private readonly Dictionary<int, Point> activeTouchPoints = new Dictionary<int, Point>();
        // Track active stylus points for stylus support
        private readonly Dictionary<int, StylusDevice> activeStylusPoints = new Dictionary<int, StylusDevice>();
        // Track last mouse position for hover move detection
        private Point lastMousePosition = new Point(-1, -1);
        // Timer to handle mouse button hold state
        private DispatcherTimer mouseHoldTimer;
        // Track if stylus cursor has been hidden
        private bool stylusCursorHidden = false;

        protected override void OnPreviewStylusDown(StylusDownEventArgs e)
        {
            base.OnPreviewStylusDown(e);
            
            // Forward stylus as touch when in Miracast with touchback enabled
            if (ViewModel != null && ViewModel.IsMiracast && ViewModel.IsMiracastTouchbackEnabled)
            {
                try
                {
                    var stylusDevice = e.StylusDevice;
                    // Only devices that IsActualStylus accepts are forwarded as pen input here.
                    // Any other device passes through this override without being sent.
                    if (stylusDevice != null && IsActualStylus(stylusDevice))
                    {
                        // Add stylus device to tracking if not already present
                        if (!activeStylusPoints.ContainsKey(stylusDevice.Id))
                        {
                            activeStylusPoints[stylusDevice.Id] = stylusDevice;
                        }
                        
                        // The device is tracked before the content check. A pen that lands outside
                        // the picture is therefore still followed, and its later moves over the
                        // picture are sent as contact.
                        var p = e.GetPosition(this);
                        if (!IsOverContent(p))
                            return;

                        // Hide cursor when stylus comes into use
                        if (!stylusCursorHidden)
                        {
                            // The cursor stays hidden until a tracked pen lifts over the picture
                            // or touchback is turned off.
                            this.Cursor = Cursors.None;
                            stylusCursorHidden = true;
                        }

                        // Use separate stylus pointer input for better multi-stylus support
                        SendStylusUibc(stylusDevice, p, true);
                    }
                }
                catch { }
            }
        }

        protected override void OnPreviewStylusMove(StylusEventArgs e)
        {
            base.OnPreviewStylusMove(e);
            
            // Forward stylus move when in Miracast with touchback enabled
            if (ViewModel != null && ViewModel.IsMiracast && ViewModel.IsMiracastTouchbackEnabled)
            {
                try
                {
                    var stylusDevice = e.StylusDevice;
                    // Check if this is a stylus we're tracking (actual stylus, not mouse)
                    if (stylusDevice != null && IsActualStylus(stylusDevice) && activeStylusPoints.ContainsKey(stylusDevice.Id))
                    {
                        var p = e.GetPosition(this);
                        if (!IsOverContent(p))
                            return;

                        // Update the stylus device reference
                        activeStylusPoints[stylusDevice.Id] = stylusDevice;
                        
                        // Ensure cursor is hidden during stylus movement
                        if (!stylusCursorHidden)
                        {
                            this.Cursor = Cursors.None;
                            stylusCursorHidden = true;
                        }
                        
						// Send the pen contact with its new position
						SendStylusUibc(stylusDevice, p, true);
                    }
                }
                catch { }
            }
        }

        protected override void OnPreviewStylusUp(StylusEventArgs e)
        {
            base.OnPreviewStylusUp(e);
            
            // Forward stylus up when in Miracast with touchback enabled
            if (ViewModel != null && ViewModel.IsMiracast && ViewModel.IsMiracastTouchbackEnabled)
            {
                try
                {
                    var stylusDevice = e.StylusDevice;
                    // Check if this is a stylus we're tracking (actual stylus, not mouse)
                    if (stylusDevice != null && IsActualStylus(stylusDevice) && activeStylusPoints.ContainsKey(stylusDevice.Id))
                    {
                        var p = e.GetPosition(this);
                        if (!IsOverContent(p))
                            return;

                        // Remove from tracked stylus points
                        activeStylusPoints.Remove(stylusDevice.Id);

						// Use separate stylus pointer input for better multi-stylus support
						SendStylusUibc(stylusDevice, p, false);

                        // Restore cursor visibility when stylus is lifted
                        if (stylusCursorHidden)
                        {
                            this.Cursor = null; // Restore default cursor
                            stylusCursorHidden = false;
                        }
                    }
                }
                catch { }
            }
        }

        // Send stylus input using the dedicated stylus pointer mechanism for better WIDI compatibility
        private void SendStylusUibc(StylusDevice stylusDevice, Point position, bool isDown)
        {
            var vm = this.ViewModel;
            if (vm == null) return;
            
            try
            {
                var svc = Locator.Current.GetService<Services.IScreenMirrorService>();
                if (svc == null) return;

                var (mappedX, mappedY, winW, winH) = TranslateToInnerBounds(position);

                // Default to a neutral pressure value so non-stylus inputs (mouse) always carry a
                // sane pressure and do not accidentally inherit stylus-derived values.
                int finalPressure = 512;

                try
                {
                    var wpfView = VisualUtility.FindChild(this, "Evmenia") as FrameworkElement;
                    if (wpfView != null)
                    {
                        var stylusPoints = stylusDevice.GetStylusPoints(wpfView);
                        if (stylusPoints != null && stylusPoints.Count > 0)
                        {
                            // The last point of the packet is used, so PressureFactor 0.5 gives
                            // 512 and 1.0 gives 1024. If no element named Evmenia is found, or
                            // reading fails, pressure stays 512.
                            var pressure = stylusPoints[stylusPoints.Count - 1].PressureFactor;
                            // PressureFactor is 0.0-1.0, convert to 0-1024 scale expected by Evmenia stylus
                            finalPressure = (int)(pressure * 1024);
                        }
                    }
                }
                catch { }

                // Create stylus input event with individual device ID for WIDI multi-stylus support
                var penList = new evmenia.miramirror.managed.sdk.ManagedEvmeniaUIBCPen[1];
                // This id goes through the same sbyte wrap as touch ids.
                penList[0].m_id = (sbyte)stylusDevice.Id; // Use actual stylus device ID
                penList[0].m_win_width = winW;
                penList[0].m_win_height = winH;
                penList[0].m_x = mappedX;
                penList[0].m_y = mappedY;
                penList[0].m_pressure = finalPressure;
                penList[0].m_tipSwitch = isDown; // true for contact, false for lift

                // Use the new stylus pointer method instead of touch events
                svc.SendUibcPenEvent(vm.ConnectionId, vm.ConnectionType, penList);
            }
            catch { }
        }

        private bool IsOverContent(Point p)
        {
            try
            {
                var grid = TheGrid;
                var vm = ViewModel;

                if (grid == null) return false;

                var gridP = this.TranslatePoint(p, grid);
                double gridW = grid.ActualWidth;
                double gridH = grid.ActualHeight;

                double imgPixelW = (vm != null && vm.PixelWidth > 0) ? vm.PixelWidth : gridW;
                double imgPixelH = (vm != null && vm.PixelHeight > 0) ? vm.PixelHeight : gridH;

                if (imgPixelW <= 0 || imgPixelH <= 0 || gridW <= 0 || gridH <= 0)
                    return false;

                // This uses the same fit math as TranslateToInnerBounds, and the two must stay in
                // step or a point accepted here could be clamped there. Edges count as inside. A
                // missing grid, a zero size or any exception counts as outside, so the input is
                // not forwarded.
                double scale = Math.Min(gridW / imgPixelW, gridH / imgPixelH);
                double displayedW = imgPixelW * scale;
                double displayedH = imgPixelH * scale;
                double offsetX = (gridW - displayedW) / 2.0;
                double offsetY = (gridH - displayedH) / 2.0;

                double rx = gridP.X - offsetX;
                double ry = gridP.Y - offsetY;

                return rx >= 0 && ry >= 0 && rx <= displayedW && ry <= displayedH;
            }
            catch { return false; }
        }
    }
}
