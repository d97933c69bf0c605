/*
 * Shows one workspace image inside a reactive view, with a backdrop grid sized to the image, an
 * ink canvas for annotations, and saving of the annotated result back to disk. On its first
 * activation the control either loads the file directly or calls RefreshMediaImage under the
 * active user's impersonation. Both paths get a size from the view model or from the file's
 * metadata, write the size back to the ImageViewModel, and decode the bitmap through
 * GetImageFromFileAsync. A workspace file-watcher event runs RefreshMediaImage again when the
 * shown file changes or is renamed. RefreshMediaImage also hooks InkSaveCommand, which renders the
 * root grid to the requested path. The view model's CanExecuteIO flag is cleared at load start and
 * set again after loading and after each save, and Dispose unhooks the watcher and releases the
 * bitmap.
 */
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using ReactiveUI.Events;
using SimpleImpersonation;
using Splat;
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Resources.Dialogs;
using Fennedor.Reactiv.Views;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Reactiv.Watcher;
using Fennedor.Services;
using System.Threading.Tasks;

namespace Fennedor.Reactiv.Controls
{
    [TemplatePart(Name = "PART_Image", Type = typeof(System.Windows.Controls.Image))]
    [TemplatePart(Name = "PART_InkCanvas", Type = typeof(ReactivInkCanvas))]
    [TemplatePart(Name = "PART_Checkers", Type = typeof(Grid))]
    public partial class ImageControl : UserControl, IViewFor<ImageViewModel>, IDisposable, IEnableLogger
    {
        /// <summary>
        /// Template part names. OnApplyTemplate looks up the checkers and root grids in the control
        /// template, then finds the image and ink canvas by name inside the root grid.
        /// </summary>
        private const String CHECKERS = "PART_Checkers";
        private const String ROOT = "PART_Root";
        private const String INKCANVAS = "PART_InkCanvas";
        private const String IMAGE = "PART_Image";
        /// <summary>
        /// Device-independent units per inch in WPF. It converts a bitmap's pixel size into layout
        /// units when the bitmap reports its own DPI.
        /// </summary>
        private const double RENDER_DPI = 96.0;

        private ReactivInkCanvas inkCanvas;
        private Grid rootGrid;
        private Grid checkersGrid;
        private System.Windows.Controls.Image image;
        private bool isInitialized;

        public static readonly DependencyProperty SourceProperty;
        public static readonly DependencyProperty BitmapProperty;
        public static readonly DependencyProperty OriginalSizeProperty;
        public static readonly DependencyProperty ViewModelProperty;
        public Size OriginalSize
        {
            get
            {
                return (Size)GetValue(OriginalSizeProperty);
            }

            set
            {
                this.SetValue(OriginalSizeProperty, value);
            }
        }

        public string Source
        {
            get
            {
                return (string)GetValue(SourceProperty);
            }
            set
            {
                this.SetValue(SourceProperty, value);
            }
        }

        public BitmapImage Bitmap
        {
            get
            {
                return (BitmapImage)GetValue(BitmapProperty);
            }
            set
            {
                this.SetValue(BitmapProperty, value);
            }
        }

        object IViewFor.ViewModel
        {
            get
            {
                return ViewModel;
            }
            set
            {
                ViewModel = (ImageViewModel)value;
            }
        }

        /// <summary>
        /// The ViewModel to display
        /// </summary>
        public ImageViewModel ViewModel
        {
            get
            {
                return (ImageViewModel)GetValue(ViewModelProperty);
            }
            set
            {
                this.SetValue(ViewModelProperty, value);
            }
        }

        /// <summary>
        /// The last decoded bitmap. The ink-save handler reads its pixel size as the output size,
        /// and Dispose disposes its stream.
        /// </summary>
        private BitmapImage bImg;
        /// <summary>
        /// The dialog session captured by OpenedEventHandler. The ink-save handler closes it on
        /// success or swaps its content for an error message on failure, and does nothing while it
        /// is null.
        /// </summary>
        private DialogSession session;
        /// <summary>
        /// Holds subscriptions that last for the control's whole lifetime rather than for one
        /// activation. Dispose sets it to null, and that null makes any later Dispose call return
        /// at once.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// A SerialDisposable disposes its previous subscription whenever a new one is assigned, so
        /// at most one InkSaveCommand handler is live at a time.
        /// </summary>
        private SerialDisposable inkSaveSubscription = new SerialDisposable();



        /// <summary>
        /// Registers the dependency properties and overrides the default style key, so WPF looks up
        /// the ImageControl style whose template supplies the PART_ elements.
        /// </summary>
        static ImageControl()
        {
            ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(ImageViewModel), typeof(ImageControl));
            OriginalSizeProperty = DependencyProperty.Register("OriginalSize", typeof(Size), typeof(ImageControl));
            SourceProperty = DependencyProperty.Register("Source", typeof(string), typeof(ImageControl));
            BitmapProperty = DependencyProperty.Register("Bitmap", typeof(BitmapImage), typeof(ImageControl));

            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ImageControl), new FrameworkPropertyMetadata(typeof(ImageControl)));
        }

        public ImageControl()
        {
            InitializeComponent();

            // Keeps ViewModel in step with DataContext, but only when the new context is an
            // ImageViewModel. Any other value, including null, leaves the current ViewModel as it
            // is.
            this.Events().DataContextChanged.Subscribe(x =>
            {
                if (x.NewValue is ImageViewModel imgView)
                {
                    this.ViewModel = imgView;
                }
            });

            // WhenActivated can run several times over the control's life. The isInitialized flag
            // limits loading and message-bus wiring to the first activation, while the focus hook
            // and the teardown check are set up again for every activation.
            this.WhenActivated(async waDisposables =>
            {
                if (!this.isInitialized)
                {
                    this.isInitialized = true;
                    // The LeavingWorkspaceEvent subscription lives in the lifetime disposables,
                    // not in waDisposables, so it still fires after the view is deactivated.
                    MessageBus.Current.Listen<LeavingWorkspaceEvent>().ObserveOn(RxApp.MainThreadScheduler).Subscribe(x =>
                    {
                        this.Dispose();
                    }).DisposeWith(this.disposables);

                    // IO commands stay disabled until loading finishes. RefreshMediaImage sets
                    // CanExecuteIO back to true at its end; a direct load sets it once started.
                    this.ViewModel.CanExecuteIO = false;
                    // Subscribed once per control. Dispose removes this handler, so the watcher
                    // stops calling into a torn-down control.
                    AppInfo.Instance.WorkspaceFileUpdated += WorkspaceFileUpdated;
                    if (!this.ViewModel.DirectLoad)
                    {
                        await this.RefreshMediaImage();
                    }
                    else
                    {
                        // The direct-load path runs inside workspace impersonation.
                        // GetImageDirectLoad is async void, so this callback returns at its first
                        // await, and CanExecuteIO is set below before the image has finished
                        // loading.
                        Fennedor.Helpers.IO.Workspace.Impersonate(() =>
                        {
                            if (Fennedor.Helpers.IO.File.Exists(this.ViewModel.AbsolutePath))
                            {
                                this.GetImageDirectLoad();
                            }
                        });
                        this.ViewModel.CanExecuteIO = true;
                    }
                }
                // Runs on every activation. The returned subscription is disposed when the view
                // deactivates.
                this.InitializeFocus().DisposeWith(waDisposables);
                // Runs on deactivation. The control tears itself down only if its view model was
                // removed or the shell is no longer in the workspace, so a view that is simply
                // hidden keeps its loaded image.
                Disposable.Create(() =>
                {
                    var viewModelRegistry = Locator.Current.GetService<IShellContentViewModel>();
                    if (this.ViewModel.WasRemoved || !viewModelRegistry.InWorkspace)
                    {
                        this.Dispose();
                    }

                }).DisposeWith(waDisposables);
            });
        }

        /// <summary>
        /// When the parent ViewModelViewHost gains keyboard focus, focus moves on to this control.
        /// With no such parent, it returns Disposable.Empty and nothing is hooked.
        /// </summary>
        private IDisposable InitializeFocus()
        {
            Fennedor.Controls.ViewModelViewHost vmviewhost = System.Windows.LogicalTreeHelper.GetParent(this) as Fennedor.Controls.ViewModelViewHost;
            return vmviewhost == null ? Disposable.Empty : vmviewhost.WhenAnyValue(x => x.IsKeyboardFocused).Where(x => x).Subscribe(x =>
            {
                this.Focus();
            });
        }
        /// <summary>
        /// Windows property-system name of the image orientation value in the file's metadata.
        /// </summary>
        private const String orientationQuery = "System.Photo.Orientation";
        /// <summary>
        /// Loads the image at ViewModel.AbsolutePath without the impersonation, placeholder or
        /// screenshot handling that RefreshMediaImage does. A metadata error is logged and loading
        /// continues with the view model's stored size. A decoding error is logged and shows the
        /// localized LoadingError message box.
        /// </summary>
        private async void GetImageDirectLoad()
        {
            if (this.ViewModel == null)
            {
                return;
            }

            // Starts from the view model's stored size. It is replaced by the frame's pixel size
            // only when the file carries an orientation entry, so a file without one keeps the
            // stored size, which may be 0 x 0.
            Size originalSize = new Size(this.ViewModel.Width, this.ViewModel.Height);

            try
            {
                using (var imageStream = Fennedor.Helpers.IO.File.Open(this.ViewModel.AbsolutePath, FileMode.Open, FileAccess.Read))
                {
                    // DelayCreation reads only the header and metadata, so the pixel size is known
                    // without decoding the whole image.
                    var bitmapFrame = BitmapFrame.Create(imageStream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    var properties = bitmapFrame.Metadata as BitmapMetadata;
                    if (properties != null && properties.ContainsQuery(orientationQuery))
                    {
                        object orientation = properties.GetQuery(orientationQuery);
                        if (orientation != null)
                        {

                            // In the metadata standard, orientation values 6 and 8 are the two
                            // quarter-turn rotations. For example, a 4000 x 3000 frame with value
                            // 6 gives a size of 3000 x 4000.
                            if ((ushort)orientation == 6 || (ushort)orientation == 8)
                            {
                                //Here we have to invert if the image was rotated
                                originalSize.Width = bitmapFrame.PixelHeight;
                                originalSize.Height = bitmapFrame.PixelWidth;
                            }
                            else
                            {
                                originalSize.Width = bitmapFrame.PixelWidth;
                                originalSize.Height = bitmapFrame.PixelHeight;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, ex.Message, "GetImageDirectLoad");
            }

            // The backdrop is sized only when the template has already been applied. A stored size
            // of exactly 0 x 0 is replaced by the metadata size before both are copied to the grid
            // and to OriginalSize.
            if (this.checkersGrid != null)
            {
                var grid = this.checkersGrid;

                grid.Background = new SolidColorBrush(Color.FromArgb(255, 105, 105, 105));

                if (this.ViewModel != null)
                {
                    if (this.ViewModel.Width == 0 && this.ViewModel.Height == 0)
                    {
                        this.ViewModel.Width = originalSize.Width;
                        this.ViewModel.Height = originalSize.Height;
                    }
                    grid.Width = this.ViewModel.Width;
                    grid.Height = this.ViewModel.Height;
                    this.ViewModel.OriginalSize = new Size(this.ViewModel.Width, this.ViewModel.Height);
                }
            }

            try
            {

                var unifiedViewAppArea = AppInfo.Instance.CurrentApp == AppID.UnifiedView;

                // In the UnifiedView app only, large images take a separate path. For example, a
                // 4000 x 3000 image sums to 7000, which is above 6000, while 2000 x 1500 sums to
                // 3500 and loads straight into the image.
                if (unifiedViewAppArea && (originalSize.Width + originalSize.Height) > 6000)
                {
                    this.bImg = await this.GetImageFromFileAsync(this.ViewModel.AbsolutePath);
                    var borrowedImage = new System.Windows.Controls.Image()
                    {
                        Source = this.bImg,
                        Stretch = System.Windows.Media.Stretch.UniformToFill,
                        Visibility = Visibility.Hidden
                    };
                    // The bitmap is placed in a hidden Image under the ancestor grid named
                    // ParentGrid, shared with the template image, and then the hidden Image is
                    // removed again.
                    var grid = Util.GetVisualAncestor<Grid>(this, "ParentGrid");
                    grid.Children.Add(borrowedImage);
                    this.image.Source = borrowedImage.Source;
                    grid.Children.Remove(borrowedImage);
                }
                else
                {
                    this.image.Source = await this.GetImageFromFileAsync(this.ViewModel.AbsolutePath);
                }
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, ex.Message, "GetImageDirectLoad");
                var service = Locator.Current.GetService<IStandardMessageBoxService>();
                await service.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Error, true);
            }
        }

        /// <summary>
        /// Watcher callback. The work is queued on the control's Dispatcher at ContextIdle
        /// priority, because the handler reads and writes view-model and UI state.
        /// </summary>
        private async void WorkspaceFileUpdated(object sender, ReactivWatcherChange args)
        {
            await this.Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    // For a rename, the old path is what still matches the view model, and the
                    // view model then takes on the new path.
                    var changedFile = args.ChangeType == ReactivWatcherChangeType.Renamed ? args.OldFilePath : args.FilePath;
                    if (this.ViewModel != null && changedFile == this.ViewModel.AbsolutePath)
                    {
                        this.ViewModel.AbsolutePath = args.FilePath;
                        // The relative path is whatever follows the first project root. For
                        // example, with a 10-character root the relative path starts at character
                        // index 10 of the absolute path.
                        int rootLength = AppInfo.Instance.CurrentPresentation.RootProjectPaths[0].Length;
                        this.ViewModel.RelativePath = this.ViewModel.AbsolutePath.Substring(rootLength);
                        // The missing flag is set before refreshing, so a deleted file is shown
                        // with the placeholder image instead.
                        this.ViewModel.SourceFileMissing = !Fennedor.Helpers.IO.File.Exists(this.ViewModel.AbsolutePath);
                        await this.RefreshMediaImage(false);
                    }
                }
                catch (Exception ex)
                {
                    Splat.LogHost.Log(this).Error(ex);
                }
            }), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Main load path, run as the active user. It chooses a file (the real image, or the
        /// bundled SourceMissing.png placeholder), works out its size, sizes the backdrop, decodes
        /// the bitmap off the UI thread, and wires ink saving. Then it syncs the layout size back
        /// to the view model and sets CanExecuteIO again. A lost impersonation shows the
        /// network-lost dialog, and any other error is only logged.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshMediaImage(bool isDownloading = false)
        {
            try
            {
                await AppInfo.Instance.ActiveUser.Impersonate(async () =>
                {
                    if (this.ViewModel != null && this.image != null)
                    {
                        string absPath = this.ViewModel.AbsolutePath;
                        // isDownloading forces the placeholder, even when the real file exists.
                        if (isDownloading)
                        {
                            absPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Content/SourceMissing.png");
                        }
                        else if (this.ViewModel.SourceFileMissing)
                        {
                            // A cloud user's file may still be syncing. The loop polls for the
                            // marker file that has the syncing extension at most five times, 100
                            // ms apart, so it waits about 500 ms at most. The placeholder is used
                            // only if the real file is still absent after that wait.
                            if (AppInfo.Instance.ActiveUser is CloudUser)
                            {
                                //Check if still downloading
                                var syncingFile = absPath + ReactivSuite.SyncingExtension;
                                var count = 0;
                                while (Fennedor.Helpers.IO.File.Exists(syncingFile) && count < 5)
                                {
                                    await System.Threading.Tasks.Task.Delay(100);
                                    count++;
                                }

                                if (!Fennedor.Helpers.IO.File.Exists(absPath))
                                {
                                    absPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Content/SourceMissing.png");
                                }
                            }
                            else
                            {
                                absPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Content/SourceMissing.png");
                            }
                        }

                        // Sizes come from the view model when both are positive. Otherwise they
                        // come from the chosen file's header, read with FileShare.ReadWrite so a
                        // file another process has open can still be read.
                        var grid = this.checkersGrid;
                        Size originalSize = new Size();
                        if (this.ViewModel.Width > 0 && this.ViewModel.Height > 0)
                        {
                            originalSize.Width = this.ViewModel.Width;
                            originalSize.Height = this.ViewModel.Height;
                        }
                        else
                        {
                            using (var imageStream = Fennedor.Helpers.IO.File.Open(absPath, FileMode.Open, FileAccess.Read, System.IO.FileShare.ReadWrite))
                            {
                                var bitmapFrame = BitmapFrame.Create(imageStream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                                var properties = bitmapFrame.Metadata as BitmapMetadata;
                                if (properties != null && properties.ContainsQuery(orientationQuery))
                                {
                                    object orientation = properties.GetQuery(orientationQuery);
                                    if (orientation != null)
                                    {

                                        // Orientation values 6 and 8 swap width and height. Any
                                        // other value, and a file with no orientation entry, uses
                                        // the frame's pixel size unchanged.
                                        if ((ushort)orientation == 6 || (ushort)orientation == 8)
                                        {
                                            //Here we have to invert if the image was rotated
                                            originalSize.Width = bitmapFrame.PixelHeight;
                                            originalSize.Height = bitmapFrame.PixelWidth;
                                        }
                                        else
                                        {
                                            originalSize.Width = bitmapFrame.PixelWidth;
                                            originalSize.Height = bitmapFrame.PixelHeight;
                                        }
                                    }
                                }
                                else
                                {
                                    originalSize.Width = bitmapFrame.PixelWidth;
                                    originalSize.Height = bitmapFrame.PixelHeight;
                                }
                            }
                        }

                        // Screenshots that are not image screenshots keep their own backdrop size.
                        // Every other case fills in a 0 x 0 view-model size from the file and
                        // sizes the backdrop to match.
                        if (grid != null)
                        {
                            this.checkersGrid.Background = new SolidColorBrush(Color.FromArgb(255, 105, 105, 105));
                            if ((!this.ViewModel.IsScreenShot || this.ViewModel.IsImageScreenshot))
                            {
                                if (this.ViewModel.Width == 0 && this.ViewModel.Height == 0)
                                {
                                    this.ViewModel.Width = originalSize.Width;
                                    this.ViewModel.Height = originalSize.Height;
                                }
                                grid.Width = this.ViewModel.Width;
                                grid.Height = this.ViewModel.Height;
                                this.ViewModel.OriginalSize = new Size(this.ViewModel.Width, this.ViewModel.Height);
                            }
                        }

                        var unifiedViewAppArea = AppInfo.Instance.CurrentApp == AppID.UnifiedView;
                        // The same large-image threshold as the direct load applies here, except
                        // that it also excludes screenshots that are not image screenshots.
                        if (unifiedViewAppArea && (!this.ViewModel.IsScreenShot || this.ViewModel.IsImageScreenshot) && (originalSize.Width + originalSize.Height) > 6000)
                        {
                            // LoadImageAsync decodes on a thread-pool thread. The result is
                            // frozen, so it can be assigned here on the UI thread.
                            this.bImg = await this.LoadImageAsync(absPath);
                            var borrowedImage = new System.Windows.Controls.Image()
                            {
                                Source = this.bImg,
                                Stretch = Stretch.UniformToFill,
                                Visibility = Visibility.Hidden
                            };
                            var parentGrid = Util.GetVisualAncestor<Grid>(this, "ParentGrid");
                            parentGrid.Children.Add(borrowedImage);
                            this.image.Source = borrowedImage.Source;
                            await System.Threading.Tasks.Task.Delay(0);
                            parentGrid.Children.Remove(borrowedImage);
                        }
                        else
                        {
                            this.bImg = await this.LoadImageAsync(absPath);
                            this.image.Source = bImg;
                        }

                        // A null bImg means decoding failed, and the placeholder background stays
                        // in place. After a successful load the backdrop becomes transparent.
                        if (this.bImg != null)
                        {
                            if (grid != null)
                            {
                                grid.Background = Brushes.Transparent;
                            }

                            if (this.ViewModel.Height <= 0 && this.ViewModel.Width <= 0)
                            {
                                // Converts pixels to layout units using the bitmap's DPI, and
                                // falls back to 96 when the DPI is 0. For example, 3000 pixels at
                                // 300 DPI gives 3000 x 96 / 300 = 960 units.
                                this.ViewModel.OriginalSize = new Size(this.bImg.PixelWidth * (RENDER_DPI / (this.bImg.DpiX != 0 ? this.bImg.DpiX : RENDER_DPI)), this.bImg.PixelHeight * (RENDER_DPI / (this.bImg.DpiY != 0 ? this.bImg.DpiY : RENDER_DPI)));
                            }
                            else
                            {
                                this.ViewModel.OriginalSize = new Size(this.ViewModel.Width, this.ViewModel.Height);
                            }
                        }

                        // Whiteboards override the backdrop with black, and a 2-unit margin leaves
                        // a border of it showing around the image.
                        if (this.ViewModel.IsWhiteboard && this.image != null && this.checkersGrid != null)
                        {
                            this.checkersGrid.Background = new SolidColorBrush(Colors.Black);
                            this.image.Margin = new Thickness(2);
                        }

                        absPath = null;
                        grid = null;
                    }

                    // This block runs even when the ViewModel or image check above failed. It
                    // sizes the image element only in the dimensions where the view model holds a
                    // positive value.
                    if (this.image != null)
                    {
                        if (this.ViewModel.Width > 0)
                        {
                            this.image.Width = this.ViewModel.Width;
                        }

                        if (this.ViewModel.Height > 0)
                        {
                            this.image.Height = this.ViewModel.Height;
                        }

                        // Ink saving is wired only when the licensing service reports that the
                        // suite can run. Otherwise IsInkSaveSupported is left unchanged.
                        if (Locator.Current.GetService<LicensingService>().CanRunSuite)
                        {
                            if (this.ViewModel.InkSaveCommand != null)
                            {
                                // This subscription is held in inkSaveSubscription, so each
                                // refresh replaces the previous handler for the same command.
                                this.inkSaveSubscription.Disposable = this.ViewModel.InkSaveCommand.Subscribe(async x =>
                                {
                                    // A null payload or an empty destination path ends the save at
                                    // once but still sets CanExecuteIO again, so the IO commands
                                    // do not stay locked.
                                    if (x == null)
                                    {
                                        if (this.ViewModel != null)
                                        {
                                            this.ViewModel.CanExecuteIO = true;
                                        }
                                        return;
                                    }

                                    // Item2 of the command's tuple is the destination file path.
                                    var srcPath = x.Item2;
                                    if (String.IsNullOrEmpty(srcPath))
                                    {
                                        if (this.ViewModel != null)
                                        {
                                            this.ViewModel.CanExecuteIO = true;
                                        }
                                        return;
                                    }
                                    try
                                    {
                                        // The saved file uses the decoded bitmap's pixel size, not the
                                        // on-screen size, so annotations get scaled to full
                                        // resolution. If bImg has not loaded, saving reports an
                                        // error.
                                        var outputSize = new Size(this.bImg.PixelWidth, this.bImg.PixelHeight);

                                        // Laser strokes are cleared before the root grid is
                                        // rendered, so they are not written into the saved file.
                                        this.inkCanvas?.ClearLaserStrokes();

                                        // Save the image/iomedia
                                        await AppInfo.Instance.ActiveUser.Impersonate(async () => { await ImageHelper.SaveAsImage(this.rootGrid, srcPath, Path.GetExtension(this.ViewModel.AbsolutePath), outputSize); });

                                        // On success the progress dialog is closed through the
                                        // session captured by OpenedEventHandler.
                                        if (this.session != null)
                                        {
                                            this.session.Close();
                                        }
                                    }
                                    catch
                                    {
                                        // On failure the open dialog's content is replaced with
                                        // the localized ErrorWhileSaving message instead of being
                                        // closed.
                                        MessageDialog dialog = new MessageDialog();
                                        dialog.Message = LocalizationProviderHelper.GetLocalizedValue<String>("ErrorWhileSaving");
                                        if (this.session != null)
                                        {
                                            this.session.UpdateContent(dialog);
                                        }
                                    }
                                    finally
                                    {
                                        // Runs after success and after failure alike, so every
                                        // save attempt ends with IO commands enabled.
                                        if (this.ViewModel != null)
                                        {
                                            this.ViewModel.CanExecuteIO = true;
                                        }
                                    }
                                });
                            }
                            // Set whenever the license check passes, even if InkSaveCommand is
                            // null.
                            if (this.ViewModel?.AnnotationViewModel != null)
                            {
                                this.ViewModel.AnnotationViewModel.IsInkSaveSupported = true;
                            }
                        }

                        // For the placeholder image the control itself takes the stored size, or a
                        // fallback of 1200 x 1200 when either dimension is not positive.
                        if (this.ViewModel.SourceFileMissing)
                        {
                            this.image.Stretch = System.Windows.Media.Stretch.Uniform;
                            this.checkersGrid.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 105, 105, 105));
                            if (this.ViewModel.Width > 0 && this.ViewModel.Height > 0)
                            {
                                this.Width = this.ViewModel.Width;
                                this.Height = this.ViewModel.Height;
                            }
                            else
                            {
                                this.Width = 1200;
                                this.Height = 1200;
                            }
                            this.UpdateLayout();
                        }
                        else
                        {
                            // For a real image, layout is forced first so ActualWidth and
                            // ActualHeight are current before they are copied into the view model.
                            this.UpdateLayout();
                            this.ViewModel.Width = this.ActualWidth;
                            this.ViewModel.Height = this.ActualHeight;
                        }

                        // This is where the CanExecuteIO flag cleared on first activation is set
                        // again.
                        this.ViewModel.CanExecuteIO = true;

                        // In UnifiedView, images not marked LoadedFromFile broadcast a request for
                        // the scribble canvas to save.
                        if (AppInfo.Instance.CurrentApp == AppID.UnifiedView && !this.ViewModel.LoadedFromFile)
                        {
                            MessageBus.Current.SendMessage(new ForceScribbleCanvasSaveEvent());
                        }
                    }
                });
            }
            catch (ImpersonationException)
            {
                // ImpersonationException is caught separately, and in that case the user sees the
                // network-lost dialog instead of a log entry only.
                await MessageHelper.ShowNetworkConnectionLostDialog();
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, ex.Message, "RefreshMediaImage");
            }
        }

        /// <summary>
        /// Runs the decode on the thread pool. A null result shows the localized LoadingError box,
        /// and the null is still returned to the caller.
        /// </summary>
        private Task<BitmapImage> LoadImageAsync(String path)
        {
            return Task<BitmapImage>.Run(async () =>
            {
                var image = await GetImageFromFileAsync(path);
                if (image == null)
                {
                    var service = Locator.Current.GetService<IStandardMessageBoxService>();
                    await service.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Error, true);
                }
                return image;
            });
        }

        /// <summary>
        /// Returns a frozen BitmapImage, or null if the file is absent or any error occurs. Reading
        /// all bytes into memory first means the file handle is released before decoding starts.
        /// </summary>
        private async Task<BitmapImage> GetImageFromFileAsync(string path)
        {
            try
            {
                if (!Fennedor.Helpers.IO.File.Exists(path))
                {
                    return null;
                }

                using (var mStream = new MemoryStream(await Fennedor.Helpers.IO.File.ReadAllBytesAsync(path)))
                {
                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = mStream;
                    // OnLoad decodes the whole image during EndInit, so the MemoryStream can be
                    // disposed when the using block ends without losing the pixels.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;

                    // ReadExifOrientation gives a rotation in degrees. Only 90, 180 and 270 apply
                    // a rotation, and any other value leaves the image as stored.
                    var orientation = ImageHelper.ReadExifOrientation(path);
                    switch (orientation)
                    {
                        case 90:
                            bitmapImage.Rotation = Rotation.Rotate90;
                            break;
                        case 180:
                            bitmapImage.Rotation = Rotation.Rotate180;
                            break;
                        case 270:
                            bitmapImage.Rotation = Rotation.Rotate270;
                            break;
                        default:
                            break;
                    }

                    bitmapImage.EndInit();

                    // Freezing makes the bitmap read-only and usable from threads other than the
                    // one that created it, which lets LoadImageAsync hand it back to the UI
                    // thread.
                    bitmapImage.Freeze();
                    return bitmapImage;
                }
            }
            catch (IOException)
            {
                // An IOException is taken to mean the file is busy. When the background settings
                // view model is saving backups, loading waits until IsSaveBackupImages clears and
                // then tries again.
                var settingsVM = Locator.Current.GetService<StageBackgroundSettingsViewModel>();
                // The wait and retry happen only while backups are being saved. Polls are 100 ms
                // apart with no upper limit, and the method then calls itself again. Any other
                // IOException returns null.
                if (settingsVM != null && settingsVM.IsSaveBackupImages)
                {
                    while (settingsVM.IsSaveBackupImages)
                    {
                        await Task.Delay(100);
                    }
                    return await GetImageFromFileAsync(path);
                }
                return null;
            }
            catch
            {
                // Every other error type is swallowed, and callers see only the null.
                return null;
            }
        }

        // Closed the save ink progress dialog
        private void ClosedSaveInkProgressDialogEventHandler(object sender, MaterialDesignThemes.Wpf.DialogClosingEventArgs eventArgs)
        {
            // When the save-progress dialog closes, CanExecuteIO is set again, even if the save
            // handler has not finished.
            if (this.ViewModel != null)
            {
                this.ViewModel.CanExecuteIO = true;
            }
        }

        /// <summary>
        /// Keeps the session of the opened dialog so the ink-save handler can close it or change
        /// its content.
        /// </summary>
        private void OpenedEventHandler(object sender, DialogOpenedEventArgs eventargs)
        {
            this.session = eventargs.Session;
        }

        /// <summary>
        /// Finds the template parts and ties their transforms to the hosting ScatterViewItem.
        /// PART_Root must exist, because the image and ink canvas are looked up inside it.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            this.checkersGrid = this.Template.FindName(CHECKERS, this) as Grid;
            this.rootGrid = this.Template.FindName(ROOT, this) as Grid;

            this.image = this.rootGrid.FindName(IMAGE) as System.Windows.Controls.Image;
            this.inkCanvas = this.rootGrid.FindName(INKCANVAS) as ReactivInkCanvas;

            // With no ScatterViewItem ancestor, no transform subscription is made.
            var content = Util.FindParent<ScatterViewItem>(this);

            if (content != null)
            {
                // The subscription goes into the lifetime disposables, so it ends when Dispose
                // runs.
                this.disposables.Add(content.ContentTransformChanged.Subscribe(x =>
                {
                    if (x != null)
                    {
                        if (this.checkersGrid != null)
                        {
                            // The backdrop gets the inverse of the content transform, while the
                            // image and ink canvas get the transform itself. A change that is not
                            // a Transform sets null on the image and ink canvas.
                            this.checkersGrid.RenderTransform = x.Inverse as Transform;
                        }

                        if (this.image != null)
                        {
                            this.image.RenderTransform = x as Transform;
                        }

                        if (this.inkCanvas != null)
                        {
                            this.inkCanvas.RenderTransform = x as Transform;
                        }
                    }
                }));
            }

        }

        /// <summary>
        /// Any attempt to focus a child is cancelled and redirected to the control. The Focus call
        /// raises this event again with NewFocus equal to this, so the redirect stops there.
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
        /// Tears the control down. Both LeavingWorkspaceEvent and deactivation can call it, and the
        /// null check on disposables makes every call after the first do nothing.
        /// </summary>
        public void Dispose()
        {
            if (this.disposables == null) return;

            // The control is collapsed first so it stops showing before its image source is
            // cleared.
            this.Visibility = Visibility.Collapsed;
            AppInfo.Instance.WorkspaceFileUpdated -= WorkspaceFileUpdated;
            this.inkSaveSubscription.Dispose();
            if (this.image != null)
            {
                this.image.Source = null;
                this.image = null;
            }

            if (this.bImg != null)
            {
                // Disposes the bitmap's stream source when it has one.
                this.bImg.StreamSource?.Dispose();
                this.bImg = null;
            }

            if (this.disposables != null)
            {
                if (!this.disposables.IsDisposed)
                {
                    this.disposables.Dispose();
                }

                // Nulling the field marks the control as disposed for the guard at the top of this
                // method.
                this.disposables = null;
            }
        }

    }
}
