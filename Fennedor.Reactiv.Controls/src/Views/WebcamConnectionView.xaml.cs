/*
 * Hosts a webcam or other camera feed inside a scatter item by wiring a WebcamConnectionViewModel
 * into the XAML view, its mask overlays, touch-driven volume slider, Ctrl+M mute shortcut and
 * ink-snapshot saving. The constructor mirrors ViewModel into DataContext and registers an
 * activation block. The first activation that has a view model sizes it, picks overlays and hooks
 * the ink save command; later activations only renew mirroring, focus forwarding and teardown.
 * Long-lived subscriptions share the disposables collection, which Dispose empties on a
 * LeavingWorkspaceEvent or when a removed view deactivates outside a workspace. Saving ink
 * captures the grid found in OnApplyTemplate to a temporary PNG, moves it into a library or
 * documents folder, and then restores the ink canvas.
 */
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Splat;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Fennedor.Controls;
using Fennedor.Core;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Input.Utility;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Resources.Dialogs;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Views;
using Fennedor.Services;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for WebcamConnectionView.xaml
    /// </summary>
    public partial class WebcamConnectionView : System.Windows.Controls.UserControl, IViewFor<WebcamConnectionViewModel>, IDisposable, ICounterScalable
    {
        /// <summary>
        /// Backs the ViewModel property, so WhenAnyValue on ViewModel sees each assignment and the
        /// constructor can copy it into DataContext.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(WebcamConnectionViewModel), typeof(WebcamConnectionView));

        /// <summary>
        /// Base scale of the control bar; UpdateCounterScaleControls multiplies it by the view
        /// model's toolbar threshold and then divides by any scribble sheet scale.
        /// </summary>
        public static double CONTROLBAR_DEFAULT_SCALE = 0.8;
        private const double STARTSIZE_FACTOR = 0.6;

        /// <summary>
        /// Set by Dispose(bool), so later Dispose calls, including the one from the finalizer, do
        /// nothing.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Guards the one-time setup in the activation block; WhenActivated can fire many times,
        /// but sizes and command hooks are set only once per view.
        /// </summary>
        private bool initComplete = false;
        /// <summary>
        /// Dialog session stored by OpenedEventHandler when the save progress dialog opens; the ink
        /// save path closes it or swaps in an error dialog. It stays null until a dialog has
        /// opened.
        /// </summary>
        private DialogSession session = null;
        private ScatterViewItem scatterViewItem = null; // The parent scatterviewitem.
        private Control VideoControls = null;
        private Grid controlsViewBox = null;
        private Slider volumeSlider = null;
        private Track volumeTrack = null; //The actual volume slider Track part;
        private Size startSize = Size.Empty; //Indicates the size before webcam has started streaming thumbnail image;
        /// <summary>
        /// Holds subscriptions that last for the whole view, unlike the per-activation set;
        /// Dispose(bool) disposes it and then sets it to null.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        private Grid gridToScreenshot = null; //The thumbnail grid that will be saved

        public WebcamConnectionView()
        {
            InitializeComponent();

            // Keeps TheGrid matched to the control's size on every resize.
            this.SizeChanged += WebcamConnectionView_SizeChanged;

            // Copies each ViewModel assignment into DataContext, so XAML bindings follow a view
            // model set through IViewFor.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            // Any LeavingWorkspaceEvent disposes the whole view on the UI thread, which ends every
            // subscription in disposables, including the activation registration itself.
            ReactiveUI.MessageBus.Current.Listen<LeavingWorkspaceEvent>()
                 .ObserveOn(RxApp.MainThreadScheduler)
                 .Subscribe(x => { Dispose(); })
                 .DisposeWith(disposables);

            // Bind the ViewModel activation state in the View
            // with the ViewModel's IsActive state so that ViewModel
            // Activations/Deactivations  can occur...
            this.WhenActivated(wadisposables =>
            {
                // An activation before a view model is assigned does nothing; a later activation
                // that has one still runs the first-run setup, because initComplete is not touched
                // on this path.
                WebcamConnectionViewModel wcvm = ViewModel;
                if (wcvm == null)
                {
                    return;
                }

                bool firstrun = false;

                // Only the first activation with a view model takes this branch; its subscriptions
                // go into the long-lived disposables so they survive deactivation.
                if (!initComplete)
                {
                    initComplete = true;
                    firstrun = true;
                }

                if (firstrun)
                {
                    // Capture devices keep a 1920x1080 original size; other sources use 768x432.
                    Size originalSize = new(1920, 1080);
                    if (!wcvm.IsCaptureDevice)
                    {
                        originalSize.Width = 768;
                        originalSize.Height = 432;
                    }
                    else
                    {
                        // For capture devices, each change in microphone presence forces a layout
                        // pass on this view.
                        wcvm.WhenAnyValue(x => x.Microphone.HasDevice)
                            .Subscribe(x =>
                            {
                                this.UpdateLayout();
                            })
                            .DisposeWith(disposables);
                    }

                    // View models restored from layouts keep their saved zoom center. Otherwise
                    // the center is scaled by the width/1920 and height/1080 ratios: for 768x432
                    // both are 0.4, so (960, 540) becomes (384, 216); for capture devices the
                    // factor is 1 and nothing changes.
                    if (!wcvm.LoadedFromLayouts)
                    {
                        //Since we are changing the original size(to optimize memory footprint), we need to
                        //update the zoom center to match the new original size, else we see weird ZOOM animations
                        //upon startup.
                        wcvm.ZoomCenterX *= originalSize.Width / 1920;
                        wcvm.ZoomCenterY *= originalSize.Height / 1080;
                    }

                    wcvm.OriginalSize = originalSize;
                    wcvm.Width = originalSize.Width;
                    wcvm.Height = originalSize.Height;

                    // Library is resolved from the current library view model through
                    // UIThreadHelper.Run and shared with the view model; the ink save path reads
                    // it to find folders.
                    if (Library == null)
                    {
                        Fennedor.Helpers.UIThreadHelper.Run(() =>
                        {
                            Library = AppInfo.Instance.CurrentLibraryVM;
                            wcvm.Library = Library;
                        });
                    }
                    // These template parts are cached here, and HookVolumeSlider, the touch
                    // handlers and UpdateCounterScaleControls read VideoControls; before this they
                    // see null and return early.
                    this.controlsViewBox = this.PART_ControlsViewBox;
                    this.VideoControls = this.PART_VideoControls;

                    // Non-capture sources hide the video control bar and disable inking on the
                    // live image.
                    if (!wcvm.IsCaptureDevice)
                    {
                        VideoControls.Visibility = Visibility.Collapsed;
                        PART_InkCanvas.IsEnabled = false;
                    }

                    //Handle volume, mute and audio output device slider
                    HookVolumeSlider()
                        .DisposeWith(disposables);

                    // Shows exactly one of the four overlay sets for the current mask; a mask
                    // value not in the switch leaves the overlays as they were. ObserveOn keeps
                    // the visibility changes on the UI thread.
                    wcvm.WhenAnyValue(x => x.ConferenceCamMask)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(x =>
                        {
                            switch (x)
                            {
                                case WebcamConnectionViewModel.OpacityMask.Circle:
                                    this.CircleOverlays.Visibility = Visibility.Visible;
                                    this.SquareOverlays.Visibility = Visibility.Collapsed;
                                    this.RectOverlays.Visibility = Visibility.Collapsed;
                                    this.DefaultOverlays.Visibility = Visibility.Collapsed;
                                    break;
                                case WebcamConnectionViewModel.OpacityMask.Square:
                                    this.CircleOverlays.Visibility = Visibility.Collapsed;
                                    this.SquareOverlays.Visibility = Visibility.Visible;
                                    this.RectOverlays.Visibility = Visibility.Collapsed;
                                    this.DefaultOverlays.Visibility = Visibility.Collapsed;
                                    break;
                                case WebcamConnectionViewModel.OpacityMask.Rect4_3:
                                    this.CircleOverlays.Visibility = Visibility.Collapsed;
                                    this.SquareOverlays.Visibility = Visibility.Collapsed;
                                    this.RectOverlays.Visibility = Visibility.Visible;
                                    this.DefaultOverlays.Visibility = Visibility.Collapsed;
                                    break;
                                case WebcamConnectionViewModel.OpacityMask.Default:
                                    this.CircleOverlays.Visibility = Visibility.Collapsed;
                                    this.SquareOverlays.Visibility = Visibility.Collapsed;
                                    this.RectOverlays.Visibility = Visibility.Collapsed;
                                    this.DefaultOverlays.Visibility = Visibility.Visible;
                                    break;
                            }
                        }).DisposeWith(disposables);

                    //Need this to initialize out layer offset...
                    this.scatterViewItem = Fennedor.Helpers.Util.FindParent<ScatterViewItem>(this);

                    // Ink saving is hooked only when the licensing service reports CanRunSuite;
                    // otherwise the save command gets no subscriber here and IsInkSaveSupported is
                    // not set.
                    if (Locator.Current.GetService<LicensingService>().CanRunSuite)
                    {
                        //If save ink command is set, hook into it.
                        wcvm.InkSaveCommand?
                             .Subscribe(async x =>
                             {
                                 // The save runs inside ActiveUser.Impersonate, and the view model
                                 // is read again because the view may hold a different or no view
                                 // model by the time the command fires.
                                 await AppInfo.Instance.ActiveUser.Impersonate(async () =>
                                 {
                                     wcvm = ViewModel;
                                     if (wcvm == null)
                                     {
                                         return;
                                     }

                                     // A null command value means there is nothing to save, so I/O
                                     // is re-enabled and the handler ends.
                                     if (x == null)
                                     {
                                         wcvm.CanExecuteIO = true;
                                         return;
                                     }

                                     // An empty Item2 also ends the save here, before any capture.
                                     if (string.IsNullOrEmpty(x.Item2))
                                     {
                                         return;
                                     }

                                     // Laser strokes are cleared before the capture below, so the
                                     // screenshot is taken without them.
                                     this.PART_InkCanvas?.ClearLaserStrokes();

                                     SaveMessageDialog message = new SaveMessageDialog();

                                     var image = (vBrush.Visual as Image)?.Source;

                                     // The temporary capture folder comes from the library root
                                     // or, for the DEXT app, from a workspace folder under the
                                     // user's documents that is created on demand.
                                     string scribbleDataFolderPath = LibraryViewModel.GetRootFolderPath(Library);
                                     if (AppInfo.Instance.CurrentApp == AppID.DEXT)
                                     {
                                         string myDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                                         string srcPath = System.IO.Path.Combine(myDocumentsPath, AppInfo.Instance.DefaultWorkspaceName);
                                         if (!Directory.Exists(srcPath))
                                         {
                                             await Directory.CreateDirectoryAsync(srcPath);
                                         }
                                         scribbleDataFolderPath = srcPath;
                                     }


                                     string scribbleDataThumbFolderPath = ReactivSuite.GetScribbleDataFolderPath(scribbleDataFolderPath);
                                     // SaveScreenShotAsync is given the path without an extension,
                                     // and the code then looks for the same path with .png
                                     // appended; both names must change together.
                                     string newTempFilePath = scribbleDataThumbFolderPath + "\\tempInkCaptureCam";
                                     string newCaptureImagePath = scribbleDataThumbFolderPath + "\\tempInkCaptureCam.png";
                                     //For DEXT doesnt matter since we are going to MyDocuments\"Dexterity App Files"
                                     AppInfo.Instance.CurrentLibraryTab = LibraryTabEnum.Files;
                                     // A layout pass and a short delay let pending visual changes
                                     // render before gridToScreenshot is captured.
                                     this.UpdateLayout();
                                     await Task.Delay(10);
                                     await wcvm.SaveScreenShotAsync(gridToScreenshot, newTempFilePath);

                                     // The video is restarted right after the capture, whether or
                                     // not a file was written.
                                     this.ViewModel.RestartVideoAfterSnapshot();

                                     //Terminate early, if temp file doesnt exist...
                                     if (!Fennedor.Helpers.IO.File.Exists(newCaptureImagePath))
                                     {
                                         // If the capture produced no file, I/O is re-enabled and
                                         // nothing else changes; the ink canvas stays on the live
                                         // grid.
                                         this.ViewModel.CanExecuteIO = true;
                                         return;
                                     }

                                     // The captured image is shown and the ink canvas is moved
                                     // from TheGrid onto CaptureGrid, so the strokes stay over the
                                     // frozen frame while the file is saved.
                                     this.CaptureImage.Source = ImageHelper.GetBitmapImage(newCaptureImagePath);
                                     this.TheGrid.Children.Remove(PART_InkCanvas);
                                     this.CaptureGrid.Children.Add(PART_InkCanvas);
                                     this.UpdateLayout();

                                     try
                                     {
                                         // The progress dialog is started without awaiting;
                                         // OpenedEventHandler stores its session so it can be
                                         // closed or replaced below, and closing it re-enables I/O
                                         // through ClosedSaveInkProgressDialogEventHandler.
                                         _ = DialogHostLocator.GetDialogHost().ShowDialog(message, OpenedEventHandler, ClosedSaveInkProgressDialogEventHandler);
                                         string connectionName = this.ViewModel.ConnectionName;

                                         string saveFolderPath;
                                         // DEXT saves into the documents workspace folder; other
                                         // apps save into the library's current folder or its
                                         // default.
                                         if (AppInfo.Instance.CurrentApp == AppID.DEXT)
                                         {
                                             string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                                             string workspacePath = System.IO.Path.Combine(documentsPath, AppInfo.Instance.DefaultWorkspaceName);
                                             if (!Directory.Exists(workspacePath))
                                             {
                                                 await Directory.CreateDirectoryAsync(workspacePath);
                                             }
                                             saveFolderPath = workspacePath;
                                         }
                                         else
                                         {
                                             saveFolderPath = LibraryViewModel.GetCurrentFolderOrDefault(Library);
                                         }

                                         // The final name is the connection name, an underscore
                                         // and the GetReactivDateTime stamp, with .png added at
                                         // the move.
                                         string snapshotPath = System.IO.Path.Combine(saveFolderPath, connectionName + "_" + Fennedor.Helpers.IO.Util.GetReactivDateTime());

                                         try
                                         {
                                             // A failed move is logged and reported in a message
                                             // box queued on the UI thread, but it does not stop
                                             // the cleanup below, so the temporary file is still
                                             // deleted.
                                             System.IO.File.Move(newCaptureImagePath, snapshotPath + ".png");
                                         }
                                         catch (Exception ex)
                                         {
                                             LogHost.Default.Error(ex, "Error moving webcam snapshot file from " + newCaptureImagePath + " to " + snapshotPath + ".png", ".ctor");
                                             Fennedor.Helpers.UIThreadHelper.RunAsync(async () =>
                                             {
                                                 var messageBoxService = Locator.Current.GetService<IStandardMessageBoxService>();
                                                 if (messageBoxService != null)
                                                 {
                                                     await messageBoxService.ShowMessageBoxAsync(
                                                         LocalizationProviderHelper.GetLocalizedValue<string>("ErrorWhileSaving") + ": " + ex.Message,
                                                         LocalizationProviderHelper.GetLocalizedValue<string>("FileSystemError"),
                                                         StandardMessageBoxButton.OK,
                                                         StandardMessageBoxImage.Error,
                                                         true);
                                                 }
                                             });
                                         }

                                         // Cleanup closes the dialog, restores the ink canvas,
                                         // clears the frozen frame and deletes the temporary PNG.
                                         this.session?.Close();

                                         //Put the ink canvas back on top of the live camera.
                                         this.CaptureGrid.Children.Remove(PART_InkCanvas);
                                         // Grid children draw in collection order, so inserting at
                                         // index 5 sets where the ink canvas sits among TheGrid's
                                         // layers.
                                         this.TheGrid.Children.Insert(5, PART_InkCanvas);
                                         this.CaptureImage.Source = null;

                                         await Fennedor.Helpers.IO.File.DeleteAsync(newCaptureImagePath);
                                         this.UpdateLayout();
                                     }
                                     catch (Exception)
                                     {
                                         // Any exception in the save block replaces the open
                                         // dialog's content with an error message rather than
                                         // closing it; the finally block re-enables I/O on every
                                         // path that reached the try.
                                         MessageDialog errorDialog = new MessageDialog
                                         {
                                             Message = LocalizationProviderHelper.GetLocalizedValue<string>("ErrorWhileSaving")
                                         };
                                         this.session?.UpdateContent(errorDialog);
                                     }
                                     finally
                                     {
                                         wcvm.CanExecuteIO = true;
                                     }
                                 });
                             })
                            .DisposeWith(disposables);
                        // Outside DEXT, the annotation view model is told that ink saving is
                        // available.
                        if (AppInfo.Instance.CurrentApp != AppID.DEXT)
                        {
                            var annoVM = wcvm.AnnotationViewModel;
                            if (annoVM != null)
                            {
                                annoVM.IsInkSaveSupported = true;
                            }
                        }
                    }

                    // Sent once per view, at the end of the one-time setup, carrying the camera
                    // moniker.
                    ReactiveUI.MessageBus.Current.SendMessage(new ResetCameraEvent(wcvm.CamMoniker));
                }

                // Runs on every activation: mirroring flips the video brush horizontally with
                // ScaleX -1 and restores it with 1. These subscriptions use wadisposables, so they
                // end at deactivation and are created again on the next activation.
                wcvm.WhenAnyValue(x => x.IsMirrorImage)
                           .Subscribe(x =>
                           {
                               if (x)
                               {
                                   this.vBrushTrans.ScaleX = -1;
                               }
                               else
                               {
                                   this.vBrushTrans.ScaleX = 1;
                               }
                           })
                           .DisposeWith(wadisposables);

                // Focus forwarding from the host is renewed with each activation.
                InitializeFocus().DisposeWith(wadisposables);

                // In background camera mode, the stage camera background flag is turned on each
                // time the view activates.
                if (wcvm.AnnotationViewModel != null && wcvm.IsBgCamMode)
                {
                    wcvm.AnnotationViewModel.STAGECameraBGEnabled = true;
                }

                // Runs when the activation ends: if the view model is marked WasRemoved and the
                // shell is not in a workspace, the view disposes itself; otherwise it stays usable
                // for the next activation.
                Disposable.Create(() =>
                {
                    // handle view destruction
                    if (ViewModel is WebcamConnectionViewModel currentViewModel)
                    {
                        if (currentViewModel.WasRemoved && !Locator.Current.GetService<IShellContentViewModel>().InWorkspace)
                        {
                            this.Dispose();
                        }
                    }
                }).DisposeWith(wadisposables);
            }).DisposeWith(disposables); // this.WhenActivated
        }

        /// <summary>
        /// Moves keyboard focus from the parent ViewModelViewHost to this view each time the host
        /// becomes keyboard focused, so keys such as Ctrl+M reach OnKeyDown. Without such a parent
        /// it returns an empty disposable.
        /// </summary>
        IDisposable InitializeFocus()
        {
            Fennedor.Controls.ViewModelViewHost holder = this.Parent as Fennedor.Controls.ViewModelViewHost;
            if (holder == null)
            {
                return Disposable.Empty;
            }

            return holder.WhenAnyValue(x => x.IsKeyboardFocused)
                .Where(x => x)
                .Subscribe(x =>
                {
                    this.Focus();
                });
        }
        /// <summary>
        /// Finds the volume slider and its Track inside the control templates and attaches touch
        /// handlers that set the value from the touch position. Any missing part yields an empty
        /// disposable and no handlers; the returned disposable detaches them. The templates must
        /// already be applied when this runs.
        /// </summary>
        IDisposable HookVolumeSlider()
        {
            if (this.VideoControls == null)
            {
                return Disposable.Empty;
            }

            this.volumeSlider = this.VideoControls.Template.FindName("PART_VolumeSlider", VideoControls) as Slider;
            if (this.volumeSlider == null)
            {
                return Disposable.Empty;
            }

            this.volumeTrack = this.volumeSlider.Template.FindName("PART_Track", volumeSlider) as Track;
            if (this.volumeTrack == null)
            {
                return Disposable.Empty;
            }

            this.volumeTrack.TouchDown += VolumeTrack_TouchDown;
            this.volumeTrack.TouchMove += VolumeTrack_TouchMove;
            this.volumeTrack.Thumb.PreviewTouchDown += Thumb_PreviewTouchDown;

            return Disposable.Create(() =>
            {
                if (this.volumeTrack == null)
                {
                    return;
                }

                this.volumeTrack.TouchDown -= VolumeTrack_TouchDown;
                this.volumeTrack.TouchMove -= VolumeTrack_TouchMove;
                this.volumeTrack.Thumb.PreviewTouchDown -= Thumb_PreviewTouchDown;
            });
        }

        /// <summary>
        /// Capturing the touch on the thumb keeps later moves routed to it while the finger drags
        /// off the track; marking it handled stops the TouchDown from being handled further along
        /// the route.
        /// </summary>
        private void Thumb_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            if (e.Device is MouseTouchDevice) return;

            e.TouchDevice.Capture(volumeTrack.Thumb);
            e.Handled = true;
        }

        /// <summary>
        /// Maps a point in track coordinates linearly onto the slider range: on a 200-wide track a
        /// touch at X=50 gives 0.25, so a 0 to 100 slider gets 25. Points beyond the ends are left
        /// to the slider's own coercion of Value.
        /// </summary>
        void VolumeTrackMoveTo(Point p)
        {
            var width = this.volumeTrack.ActualWidth;
            var pct = p.X / width;
            this.volumeSlider.Value = this.volumeSlider.Minimum + (this.volumeSlider.Maximum - this.volumeSlider.Minimum) * pct;
        }

        /// <summary>
        /// A touch on the track jumps the slider to that spot; touches from a MouseTouchDevice are
        /// skipped.
        /// </summary>
        private void VolumeTrack_TouchDown(object sender, TouchEventArgs e)
        {
            if (e.Device is MouseTouchDevice) return;

            var tp = e.GetTouchPoint(this.volumeTrack);
            if (tp != null)
            {
                VolumeTrackMoveTo(tp.Position);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Each move under the finger updates the value the same way, which gives drag-to-set
        /// behaviour along the track.
        /// </summary>
        private void VolumeTrack_TouchMove(object sender, TouchEventArgs e)
        {
            if (e.Device is MouseTouchDevice) return;

            var tp = e.GetTouchPoint(this.volumeTrack);
            if (tp != null)
            {
                VolumeTrackMoveTo(tp.Position);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Records the latest size and keeps TheGrid the same size as the control.
        /// </summary>
        private void WebcamConnectionView_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            startSize = e.NewSize;
            TheGrid.Width = e.NewSize.Width;
            TheGrid.Height = e.NewSize.Height;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate(); // IMPORTANT for TemplateParts to work.

            // The screenshot target is the PART_Grid child of the parent ScatterViewItem; the ink
            // save path captures it later.
            var mivm = this.DataContext as MediaItemViewModel;
            var sciv = Fennedor.Helpers.Util.FindParent<ScatterViewItem>(this);
            gridToScreenshot = VisualUtility.FindChild(sciv, "PART_Grid") as Grid;

            // Transform syncing needs both a parent item and a MediaItemViewModel as DataContext;
            // otherwise no subscription is made.
            if (sciv != null && mivm != null)
            {
                //The layout transform matrix contains the total transformation as of the current render tick.
                //If the camera control moves left into a scribble sheet, note that the ScratchpadMuahaahaha library is masquerading
                //UIPosition via the ReactiveObject.Changing & PropertyChanged events. Scratchpad control will always be stuck at 0,0 position
                //with a relative value of 1,1 scale (no scaling eitherrrr...)
                sciv.ContentTransformChanged.Subscribe(x =>
                {
                    // Each new content transform is applied to the screen-capture rectangle and
                    // the ink canvas, while TheGrid gets its inverse, cancelling the item's
                    // transform for the camera image.
                    if (x != null)
                    {
                        if (this.rectScreenVisual != null)
                        {
                            this.rectScreenVisual.RenderTransform = x; // Used for screen capture
                        }
                        if (this.TheGrid != null)
                        {
                            TheGrid.RenderTransform = x.Inverse as Transform; // Used for screen camera img
                        }
                        if (PART_InkCanvas != null)
                        {
                            PART_InkCanvas.RenderTransform = x as Transform;
                        }
                    }
                })
                .DisposeWith(disposables);
            }
        }

        /// <summary>
        /// Closing the save dialog also re-enables I/O, in addition to the finally block of the
        /// save path.
        /// </summary>
        private void ClosedSaveInkProgressDialogEventHandler(object sender, DialogClosingEventArgs eventArgs)
        {
            if (ViewModel != null)
            {
                this.ViewModel.CanExecuteIO = true;
            }
        }

        /// <summary>
        /// Exposes the control bar transform that UpdateCounterScaleControls writes.
        /// </summary>
        public ScaleTransform BottomScaleTransform => this.ControlsTransform;

        public LibraryViewModel Library { get; private set; }
        public WebcamConnectionViewModel ViewModel
        {
            get => (WebcamConnectionViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Non-generic IViewFor access; setting a value of another type throws an
        /// InvalidCastException at the cast.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (WebcamConnectionViewModel)value;
        }


        protected override void OnPreviewTouchDown(TouchEventArgs e)
        {
            //Check if the press is on the controlbar so we can determine whether mouse has moved
            //or the ISceneItem has moved...

            //This signal will only occur on a Mouse or Touch down, not on a TouchMove, or TouchUp.

            //Sometimes, the control can be on hide mode on mouse hover; we can't expect the control to move within
            //that short time...

            if (this.VideoControls?.Visibility == Visibility.Visible)
            {
                //Test for touch down on controls
                //Order of detection:
                //if Touchpoint -> hit info to UIelement
                //if null -> hit info to Point of Event
                TouchPoint tp = e.GetTouchPoint(VideoControls);
                if (tp != null)
                {
                    // The hit test runs against the control bar at the touch position; a hit sets
                    // ControlBarHasTouchDown and a miss clears it, and OnPreviewTouchUp always
                    // clears it.
                    HitTestResult hitTestResult = VisualTreeHelper.HitTest(VideoControls, tp.Position);

                    ViewModel.ControlBarHasTouchDown = hitTestResult != null;
                }
            }
        }

        protected override void OnPreviewTouchUp(TouchEventArgs e)
        {
            ViewModel.ControlBarHasTouchDown = false;
        }

        void OpenedEventHandler(object sender, DialogOpenedEventArgs eventargs)
        {
            this.session = eventargs.Session;
        }

        /// <summary>
        /// Encodes the bitmap as a JPEG into memory, then decodes a BitmapImage from that stream.
        /// </summary>
        private BitmapImage SourceToImage(BitmapSource bmp)
        {
            var encoder = new JpegBitmapEncoder();
            var memoryStream = new System.IO.MemoryStream();
            var bImg = new BitmapImage();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            encoder.Save(memoryStream);
            memoryStream.Position = 0;
            bImg.BeginInit();
            bImg.StreamSource = memoryStream;
            bImg.EndInit();
            memoryStream.Close();

            return bImg;
        }

        /// <summary>
        /// Scales the control bar as CONTROLBAR_DEFAULT_SCALE times ToolbarVertSizeThresholdValue,
        /// divided by the scribble sheet's ScaleX when the item sits on a sheet: 0.8 × 1.5 = 1.2,
        /// and on a sheet scaled 2 this gives 0.6 on both axes. It returns early until
        /// VideoControls and scatterViewItem are set during the first activation.
        /// </summary>
        public void UpdateCounterScaleControls()
        {
            var wcVM = this.ViewModel;
            if (wcVM != null)
            {
                if (this.VideoControls == null
                    || this.scatterViewItem == null)
                {
                    return;
                }

                // This controls the size of the webcam controlbar content including buttons.

                this.ControlsTransform.ScaleX =
                    this.ControlsTransform.ScaleY =
                        CONTROLBAR_DEFAULT_SCALE * wcVM.ToolbarVertSizeThresholdValue;

                if (this.scatterViewItem.ScribbleSheet != null)
                {
                    this.ControlsTransform.ScaleX /= this.scatterViewItem.ScribbleSheet.Scale.ScaleX;
                    this.ControlsTransform.ScaleY /= this.scatterViewItem.ScribbleSheet.Scale.ScaleX;
                }

                return;
            }
        }

        /// <summary>
        /// Touching these buttons stops pinning and marks the pointer as over the additional
        /// controls.
        /// </summary>
        private void OtherButtons_TouchDown(object sender, TouchEventArgs e)
        {
            ViewModel.IsBeingPinned = false;
            if (ViewModel.AnnotationViewModel != null)
            {
                this.ViewModel.AnnotationViewModel.OverAdditionalControls = true;
            }
        }

        /// <summary>
        /// Focus aimed at a child is cancelled and moved to this view; the Focus call raises the
        /// event again with this view as NewFocus, which then passes through.
        /// </summary>
        protected override void OnPreviewGotKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            base.OnPreviewGotKeyboardFocus(e);
            if (e.NewFocus != this)
            {
                e.Handled = true;
                this.Focus();
            }
        }

        /// <summary>
        /// Ctrl+M with Control as the only modifier toggles the microphone mute, sets
        /// VolumeWasMutedShowUI to the new unmuted state and shows the item's controls. Without a
        /// microphone device the key is left unhandled.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.M && Keyboard.Modifiers == ModifierKeys.Control)
            {
                var mic = ViewModel?.Microphone?.Device;
                if (mic == null)
                {
                    return;
                }

                mic.Muted = !mic.Muted;
                ViewModel.VolumeWasMutedShowUI = !mic.Muted;
                scatterViewItem?.ShowControls(true, true, false, false, false);

                e.Handled = true;
            }
        }

        /// <summary>
        /// Playback starts from the beginning once the media opens, and MediaEnded below rewinds
        /// and plays again, so the thumbnail video loops.
        /// </summary>
        private void SnapshotVideoElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            if (sender is MediaElement mediaElement)
            {
                mediaElement.Position = TimeSpan.Zero;
                mediaElement.Play();
            }
        }

        private void SnapshotVideoElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            if (sender is MediaElement mediaElement)
            {
                mediaElement.Position = TimeSpan.Zero;
                mediaElement.Play();
            }
        }

        /// <summary>
        /// A binding update to a null source stops playback; any other source restarts from the
        /// beginning.
        /// </summary>
        private void SnapshotVideoElement_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            if (sender is MediaElement mediaElement)
            {
                if (mediaElement.Source == null)
                {
                    mediaElement.Stop();
                    return;
                }
                mediaElement.Position = TimeSpan.Zero;
                mediaElement.Play();
            }
        }

        /// <summary>
        /// Load failures are only logged.
        /// </summary>
        private void SnapshotVideoElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            LogHost.Default.Error(e?.ErrorException, "Failed to load scatter camera thumbnail video: " + e?.ErrorException?.Message, nameof(SnapshotVideoElement_MediaFailed));
        }

        /// <summary>
        /// Only the disposing path releases resources: it unhooks SizeChanged and disposes every
        /// subscription in disposables. The finalizer path only marks the view as disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing) 
                {
                    // dispose managed state (managed objects)
                    this.SizeChanged -= WebcamConnectionView_SizeChanged;

                    disposables?.Dispose();
                    disposables = null;
                }
                disposed = true;
            }
        }

        ~WebcamConnectionView()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }

        /// <summary>
        /// Suppressing finalization after a full dispose avoids a second pass driven by the
        /// finalizer.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A touch on the webcam controls marks the pointer as over the additional controls and
        /// stops pinning.
        /// </summary>
        private void WebcamControlsTouchDown(object sender, TouchEventArgs e)
        {
            if (ViewModel.AnnotationViewModel != null)
            {
                this.ViewModel.AnnotationViewModel.OverAdditionalControls = true;
            }
            ViewModel.IsBeingPinned = false; //Dont move the camera plz...
        }

        /// <summary>
        /// A touch on the video grid clears the flag that the control handlers set.
        /// </summary>
        private void WebcamGridTouchDown(object sender, TouchEventArgs e)
        {
            if (ViewModel.AnnotationViewModel != null)
            {
                this.ViewModel.AnnotationViewModel.OverAdditionalControls = false;
            }
        }

        /// <summary>
        /// Toggles the mute button on a real touch.
        /// </summary>
        private void MuteToggleButton_TouchUp(object sender, TouchEventArgs e)
        {
            // Events from a MouseTouchDevice are ignored; for other devices the toggle state is
            // flipped by hand on touch up.
            if (e.Device is MouseTouchDevice) return;

            if ((e.Source as ToggleButton) is ToggleButton tb)
            {
                tb.IsChecked = !tb.IsChecked;
            }
        }
    }
}
