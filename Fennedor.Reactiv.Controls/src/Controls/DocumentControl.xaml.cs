/*
 * Shows a multi-page document as a flip view of pages, each carrying its own ink canvas, with a
 * seek slider for paging, saving ink back into the document's format, opening hyperlinks as new
 * scatter items and re-rendering a zoomed region of the current page. A PDF is shown directly;
 * other supported types are read from a backing PDF in the cache that may still be being written.
 * When the DataContext changes to a DocumentViewModel it becomes ViewModel. The first activation
 * resolves the source path. Init creates the page list and subscribes to ink saving, RefreshMedia
 * finds or waits for the backing PDF, and LoadContent builds the page list and sizes the grid. The
 * 1-based CurrIndex, the slider value, the flip view's 0-based SelectedIndex and the view model's
 * 0-based page numbers are kept in step. Dispose releases subscriptions, handlers and page
 * resources, but only once the scatter item's view model is gone or marked removed.
 */
#pragma warning disable 1591
namespace Fennedor.Reactiv.Controls
{
    using Splat;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Reactive;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using MaterialDesignThemes.Wpf;
    using System.Runtime.CompilerServices;

    using ReactiveUI;

    using Fennedor.Controls;

    using Fennedor.Core;

    using Fennedor.Helpers;

    using Fennedor.Input;

    using Fennedor.Input.Utility;

    using static Fennedor.Helpers.IO.File;

    using Fennedor.Reactiv.Controls.Viewer;
    using Fennedor.Reactiv.Events;
    using Fennedor.Reactiv.Helpers;
    using Fennedor.Reactiv.Ink;
    using Fennedor.Reactiv.Ink.Word;
    using Fennedor.Reactiv.Resources.Dialogs;
    using Fennedor.Reactiv.Services.Licensing;
    using Fennedor.Reactiv.ViewModels;
    using Fennedor.Reactiv.Watcher;
    using Fennedor.Services;

    using static Fennedor.Helpers.Util;

    using MessageBox = Fennedor.Reactiv.Resources.Dialogs.MessageDialog;

    public partial class DocumentControl : UserControl, INotifyPropertyChanged, IEnableLogger, ICounterScalable, IViewFor<DocumentViewModel>
    {
        #region Fields

        /// <summary>
        /// Dialog session captured by OpenedEventHandler; the ink save path closes it on success or
        /// swaps its content for an error message on failure, and Dispose clears it.
        /// </summary>
        DialogSession session;

        /// <summary>
        /// List of items. Not using an <see cref="ObservableCollection{T}"/> as the updates are not serialized correctly.
        /// </summary>
        List<Viewer.DocPage> LocalPageList;

        #endregion

        #region Constructor

        /// <summary>
        /// Nearest ScatterViewItem ancestor, looked up in OnApplyTemplate; while it is null,
        /// counter-scaling and zoom rendering return early, and Dispose skips its removal check.
        /// </summary>
        ScatterViewItem scatterViewItem;

        /// <summary>
        /// Fallback width, used for the placeholder page layout and when the source file is missing
        /// and the view model has no positive size.
        /// </summary>
        static readonly double DEFAULTDOCUMENTWIDTH = 1200.0;
        /// <summary>
        /// Fallback height, used together with DEFAULTDOCUMENTWIDTH.
        /// </summary>
        static readonly double DEFAULTDOCUMENTHEIGHT = 1200.0;
        /// <summary>
        /// Tracks whether the slider bar was last faded in or out, so mouse moves and manipulations
        /// only restart the fade-in while the bar is hidden.
        /// </summary>
        private bool _GridVisibility = true;
        /// <summary>
        /// Debounce timer for slider drags: each slider change restarts it, and its tick moves the
        /// flip view. Its 500 ms interval is set during the first activation, not here.
        /// </summary>
        private DispatcherTimer PageTimer = new DispatcherTimer();

        /// <summary>
        /// Keeps the one-time setup inside WhenActivated from running again when the control is
        /// reactivated.
        /// </summary>
        private bool initComplete;

        /// <summary>
        /// Subscriptions that outlive a single activation. Dispose disposes them and sets the list
        /// to null, and that null makes any later Dispose call return at once.
        /// </summary>
        List<IDisposable> disposables = new List<IDisposable>();

        /// <summary>
        /// Wires DataContext and workspace-leave handling here; the per-activation bindings and the
        /// one-time load run inside WhenActivated.
        /// </summary>
        public DocumentControl()
        {
            InitializeComponent();

            // Only a DocumentViewModel is adopted; any other DataContext value leaves ViewModel as
            // it was.
            this.disposables.Add(this.Events().DataContextChanged.Subscribe(x =>
            {
                if (x.NewValue is DocumentViewModel newViewModel)
                {
                    this.ViewModel = newViewModel;
                  
                    // In the SCRIBBLE app a stored positive size is applied before any content
                    // loads, and OriginalSize records it so later scaling starts from the saved
                    // size.
                    if ((AppInfo.Instance.CurrentApp == AppID.SCRIBBLE) && (ViewModel.Width > 0) && (ViewModel.Height > 0))
                    {
                        DocumentGrid.Width = ViewModel.Width;
                        DocumentGrid.Height = ViewModel.Height;
                        ViewModel.OriginalSize = new Size(ViewModel.Width, ViewModel.Height);
                    }

                    // WhenAnyValue emits the current DisableControls value at once, so the slider
                    // bar starts in the right state. After that, true fades the bar out and false
                    // fades it back in.
                    this.disposables.Add(this.ViewModel
                        .WhenAnyValue(y => y.DisableControls)
                        .Subscribe(y => {
                            if (y)
                            {
                                HideSliderView();
                            }
                            else
                            {
                                ShowSliderView();
                            }
                        }));
                }
            }));


            // The message is observed on the main thread because Dispose detaches UI handlers and
            // collapses the control.
            this.disposables.Add(MessageBus.Current
              .Listen<LeavingWorkspaceEvent>()
              .ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(x =>
              {
                  Dispose();
              }));

            // Bindings added to waDisposables live only for this activation; the async lambda lets
            // the one-time load below await Init.
            this.WhenActivated(async waDisposables =>
            {
                try
                {
                    // Slider touch moves are sampled every 0.2 s, so SliderPreviewTouchMove runs
                    // at most about five times a second while a finger drags.
                    Observable.FromEventPattern<TouchEventArgs>(this.PART_SeekSlider, "PreviewTouchMove")
                            .Sample(TimeSpan.FromSeconds(0.2))
                            .ObserveOnDispatcher()
                            .Subscribe(x => { { SliderPreviewTouchMove(x.Sender, x.EventArgs); } })
                            .DisposeWith(waDisposables);

                    // CurrIndex is 1-based while CurrentPageNumber is 0-based, e.g. CurrIndex 3
                    // sets CurrentPageNumber 2. The initial emission also runs, so CurrIndex 0
                    // yields -1.
                    this.WhenAnyValue(x => x.CurrIndex).Subscribe(x => { ViewModel.CurrentPageNumber = x - 1; })
                            .DisposeWith(waDisposables);

                    // Skip(1) drops the value present at activation, so only later page changes
                    // from the view model move the slider, to page number plus one.
                    this.WhenAnyValue(x => x.ViewModel.CurrentPageNumber)
                            .Skip(1)
                            .Subscribe(x => { this.PART_SeekSlider.Value = x + 1; })
                            .DisposeWith(waDisposables);

                    this.OneWayBind(
                            this.ViewModel,
                            vm => vm.PptNotesViewerButtonVisible,
                            v => v.TogglePPTNotes.Visibility,
                            new BooleanToVisibilityTypeConverter())
                            .DisposeWith(waDisposables);

                    // The toggle's IsChecked state is passed as the command parameter, so the
                    // command receives the requested notes visibility.
                    this.BindCommand(
                            this.ViewModel,
                            vm => vm.TogglePptNotesViewerCommand,
                            v => v.TogglePPTNotes,
                            this.WhenAnyValue(x => x.TogglePPTNotes.IsChecked))
                            .DisposeWith(waDisposables);

                    // Two-way binding keeps the toggle's checked state in step with the view model
                    // when the notes viewer is opened or closed elsewhere.
                    this.Bind(
                            this.ViewModel,
                            vm => vm.PptNotesViewerVisible,
                            v => v.TogglePPTNotes.IsChecked)
                            .DisposeWith(waDisposables);

                    if (!this.initComplete)
                    {
                        try
                        {
                            // The flag is set before any work, so a failure during the load is
                            // logged once and not retried on the next activation.
                            this.initComplete = true;

                            // Resolving first makes AbsolutePath valid. Setting Source then runs
                            // IsSourcePropertyChanged, which points the flip view at the backing
                            // PDF.
                            this.ViewModel.ResolveRelativePath();
                            if (this.ViewModel != null)
                            {
                                this.Source = this.ViewModel.AbsolutePath;
                            }

                            // Touch handlers are attached only once here and detached in Dispose,
                            // so repeated activations don't stack them.
                            this.PART_SeekSlider.PreviewTouchDown += this.SeekSlider_PreviewTouchDown;
                            this.PART_SeekSlider.PreviewTouchUp += this.SeekSlider_PreviewTouchUp;
                            this.PageTimer.Tick += this.PageTimer_Tick;
                            this.PageTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);

                            // Init builds the page list and loads content; layout is forced
                            // afterwards so ActualWidth and ActualHeight reflect the loaded pages
                            // before they are copied into the view model.
                            await this.Init();

                            this.UpdateLayout();
                            // Runs after the layout pass so the control bar's scale uses the sheet
                            // scale current at that moment.
                            this.UpdateCounterScaleControls();

                            // The measured control size becomes the view model's size, which later
                            // loads and saves treat as the document's size.
                            this.ViewModel.Width = this.ActualWidth;
                            this.ViewModel.Height = this.ActualHeight;
                        }
                        catch (Exception ex)
                        {
                            this.Log().Error(ex);
                        }
                    }

                    // Returns Disposable.Empty when not hosted in a ViewModelViewHost, so adding
                    // it is harmless either way.
                    this.InitializeFocus()
                         .DisposeWith(waDisposables);

                    Disposable.Create(() =>
                        {
                            var shellContentViewModel = Splat.Locator.Current.GetService<IShellContentViewModel>();

                            // don't dispose when moving between view models, these calls are from passing + parenting issues
                            if (this.ViewModel.WasRemoved || !shellContentViewModel.InWorkspace)
                            {
                                this.Dispose();
                            }
                        })
                        .DisposeWith(waDisposables);
                }
                catch (Exception ex)
                {
                    this.Log().Error(ex);
                }
            });
        }

        /// <summary>
        /// When the hosting ViewModelViewHost gains keyboard focus, focus moves to the flip view so
        /// its key handling works. It returns an empty disposable when the logical parent is
        /// anything else.
        /// </summary>
        IDisposable InitializeFocus()
        {
            if (LogicalTreeHelper.GetParent(this) is not Fennedor.Controls.ViewModelViewHost host)
                return Disposable.Empty;

            return host
                .WhenAnyValue(x => x.IsKeyboardFocused)
                .Where(x => x)
                .Subscribe( x=>
                {
                    // grab focus from child view
                    this.xFlipView.Focus();
                });
        }


        /// <summary>
        /// Handles file watcher changes for the workspace. The work is queued at ContextIdle
        /// priority, and the outer await ends once the queued action reaches its first await, not
        /// after RefreshMedia finishes.
        /// </summary>
        async void WorkspaceFileUpdated(object sender, ReactivWatcherChange args)
        {
            await Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(async () =>
            {
                // For a rename, the old path is what this document was showing, so it is the one
                // to match.
                var sourcePath = args.ChangeType == ReactivWatcherChangeType.Renamed ? args.OldFilePath : args.FilePath;

                if ((this.ViewModel != null) && (sourcePath == this.ViewModel.AbsolutePath))
                {
                    // The new path is adopted, and setting Source also re-targets the flip view at
                    // the matching backing PDF.
                    this.ViewModel.AbsolutePath = args.FilePath;
                    this.Source = args.FilePath;
                    
                    // RelativePath is the absolute path with the first root project path's length
                    // cut off, e.g. root "C:\Proj" (7 chars) turns "C:\Proj\a.pdf" into "\a.pdf".
                    var index = AppInfo.Instance.CurrentPresentation.RootProjectPaths[0].Length;
                    this.ViewModel.RelativePath = this.ViewModel.AbsolutePath.Substring(index);
                   
                    // Recomputed after a change so a deletion shows the missing-source placeholder
                    // and a restore reloads the content.
                    this.ViewModel.SourceFileMissing = !Fennedor.Helpers.IO.File.Exists(this.ViewModel.AbsolutePath);
                    await this.RefreshMedia();
                }    
            }));
        }

        /// <summary>
        /// Lays out a placeholder page at 1200 by 1200 and shows the current LocalPageList. Callers
        /// add the placeholder page first.
        /// </summary>
        private void ApplyPlaceholderLayout()
        {
            this.DocumentGrid.Width = DEFAULTDOCUMENTWIDTH;
            this.DocumentGrid.Height = DEFAULTDOCUMENTHEIGHT;
            this.ViewModel.OriginalSize = new Size(DEFAULTDOCUMENTWIDTH, DEFAULTDOCUMENTHEIGHT);
            this.xFlipView.ItemsSource = this.LocalPageList;
        }

        /// <summary>
        /// Reloads pages from Source. A missing source gives a placeholder, and a non-XPS source is
        /// loaded through its backing PDF. A source ending in ".xps" (case-sensitive) enters
        /// neither branch, so the list is just cleared. LocalPageList must already exist, which
        /// Init guarantees.
        /// </summary>
        async Task RefreshMedia()
        {
            this.LocalPageList.Clear();

            if (this.ViewModel.SourceFileMissing)
            {
                this.InitializeMissingSourceFile();
                this.ApplyPlaceholderLayout();
            }
            else if (!this.Source.EndsWith(".xps"))
            {
                var cacheFilePath = this.Source;

                // ensure source file is backed by a pdf
                if (!cacheFilePath.IsPdfFile())
                {
                    // Non-PDF sources are read through a ".pdf" file at their cache path, the same
                    // mapping GetBackingPdfFile uses.
                    cacheFilePath = cacheFilePath.GetCacheFilePath(".pdf");
                }

                await Fennedor.Helpers.IO.Workspace.Impersonate<Task>(async () =>
                {
                    // An Office source cannot be converted when Office is not installed, so it
                    // gets the "Office required" placeholder instead of waiting for a backing PDF.
                    var officeMissing = this.Source.IsOfficeFile() && !Office.IsInstalled;

                    if (!Fennedor.Helpers.IO.File.Exists(this.Source) || officeMissing)
                    {
                        if (officeMissing)
                        {
                            this.InitializeMissingOfficeFile();
                        }
                        else
                        {
                            this.InitializeMissingSourceFile();
                        }

                        this.ApplyPlaceholderLayout();
                        // IO is re-enabled even for a placeholder, so commands on the item are not
                        // left blocked.
                        this.ViewModel.CanExecuteIO = true;
                        return;
                    }

                    // A missing backing PDF is made by the cache service (with the thumbnail), as
                    // ReactivSuite.EnsureBackingFile does; nothing else makes it for a library file.
                    var cacheService = Locator.Current.GetService<Fennedor.Reactiv.Cache.IReactivCacheService>();
                    // Only runs when a cache service is registered and the backing PDF does not
                    // yet exist; a PDF source is its own backing file and skips this.
                    if (cacheService != null && !Fennedor.Helpers.IO.File.Exists(cacheFilePath))
                    {
                        await Fennedor.Helpers.IO.Directory.CreateDirectoryAsync(ReactivSuite.GetCacheFolderPathEx(this.Source));
                        await cacheService.CreateThumbnailAsync(this.Source, ReactivSuite.GetThumbnailFilePath(this.Source));
                    }

                    // The cachefile might be getting constructed on another thread, wait until its ready
                    await Task.Run(async () =>
                    {
                        // Polls every 500 ms on a pool thread with no time limit, so the load
                        // continues only once the file exists. A PDF source passes on the first
                        // check.
                        while (!Fennedor.Helpers.IO.File.Exists(cacheFilePath))
                        {
                            await Task.Delay(500);
                        }
                    });

                    // Reapplies the stored SCRIBBLE size before loading, the same as when the
                    // DataContext is set.
                    if ((AppInfo.Instance.CurrentApp == AppID.SCRIBBLE) && (this.ViewModel.Width > 0) && (this.ViewModel.Height > 0))
                    {
                        this.DocumentGrid.Width = this.ViewModel.Width;
                        this.DocumentGrid.Height = this.ViewModel.Height;
                        this.ViewModel.OriginalSize = new Size(this.ViewModel.Width, this.ViewModel.Height);
                    }

                    // LoadContent creates WPF elements and so runs on the UI thread; IO is
                    // re-enabled here only if it reports success.
                    if (await UIThreadHelper.RunAsync<bool>(() => this.LoadContent(cacheFilePath)))
                    {
                        this.ViewModel.CanExecuteIO = true;
                    }
                });
            }
        }

        /// <summary>
        /// Marks the touch handled so it does not also reach the scatter view underneath, and
        /// clears IsBeingPinned so the control bar is treated as in use.
        /// </summary>
        private void SeekSlider_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            if (this.ViewModel == null)
            {
                return;
            }

            this.ViewModel.IsBeingPinned = false;
            e.Handled = true;
            var annotationVm = this.ViewModel.AnnotationViewModel;
            if (annotationVm != null)
            {
                // signal to the scatterview that pinching should pause as we're handling a touch event
                annotationVm.OverAdditionalControls = true;
            }
        }

        /// <summary>
        /// Called through the 0.2 s sample set up on activation, not as a direct event handler.
        /// </summary>
        private void SliderPreviewTouchMove(object sender, TouchEventArgs e)
        {
            if (this.ViewModel == null)
            {
                return;
            }

            this.ViewModel.IsBeingPinned = false; // used to show controls bar in studio
            e.Handled = true;
        }

        /// <summary>
        /// Ends a slider touch the same way it began: clears IsBeingPinned and marks the touch
        /// handled.
        /// </summary>
        private void SeekSlider_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            if (this.ViewModel == null)
            {
                return;
            }

            this.ViewModel.IsBeingPinned = false;
            e.Handled = true;
        }

        #endregion 

        #region Events

        /// <summary>
        /// Apply template.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Mouse movement over the document fades the slider bar back in (see Grid_MouseMove).
            this.DocumentGrid.MouseMove += this.Grid_MouseMove;

            // The scatter item is needed for counter-scaling, hyperlink placement, zoom rendering
            // and the removal check in Dispose.
            this.scatterViewItem = Fennedor.Helpers.Util.FindParent<ScatterViewItem>(this);

            if (this.scatterViewItem != null)
            {
                // The grid gets the inverse of the content transform and the flip view gets the
                // transform itself; a null transform is ignored. The subscription lives in
                // disposables.
                this.disposables.Add(this.scatterViewItem.ContentTransformChanged.Subscribe(x =>
                {
                    if (x != null)
                    {
                        this.DocumentGrid.RenderTransform = x.Inverse as Transform;
                        this.xFlipView.RenderTransform = x;
                    }
                }));
            }

            this.SliderGrid.DataContext = this;  // Needed to properly bind visiblity to the grid above it

            // Page swipes in the flip view move the slider (see xFlipViewIndexChanged).
            this.xFlipView.IndexChanged += this.xFlipViewIndexChanged;
            SliderViewBox.MouseLeave += this.SliderViewBox_MouseLeave;
        }

        /// <summary>
        /// Counter-scales the control bar so it keeps a steady on-screen size. Scale is
        /// CONTROLBAR_DEFAULT_SCALE times ToolbarVertSizeThresholdValue, divided by the sheet's
        /// ScaleX on both axes: 1.0 times 1.5 with sheet scale 2 gives 0.75.
        /// </summary>
        public void UpdateCounterScaleControls()
        {
            if (this.scatterViewItem == null)
            {
                return;
            }

            if (this.ViewModel != null)
            {
                this.ControlsTransform.ScaleX = this.ControlsTransform.ScaleY = DocumentControl.CONTROLBAR_DEFAULT_SCALE * this.ViewModel.ToolbarVertSizeThresholdValue;
            }

            var scatterItem = this.scatterViewItem;
            if (scatterItem.ScribbleSheet != null)
            {
                this.ControlsTransform.ScaleX /= scatterItem.ScribbleSheet.Scale.ScaleX;
                this.ControlsTransform.ScaleY /= scatterItem.ScribbleSheet.Scale.ScaleX;
            }
        }
        /// <summary>
        /// Keeps the session of an opened dialog so the ink save path can later close it or replace
        /// its content.
        /// </summary>
        private void OpenedEventHandler(object sender, DialogOpenedEventArgs eventargs)
        {
            this.session = eventargs.Session;
        }

        /// <summary>
        /// Maps a source path to the PDF that holds its pages: a PDF maps to itself, and the listed
        /// Word, Excel, PowerPoint and text types map to a ".pdf" cache path. Any other type yields
        /// null.
        /// </summary>
        public static string GetBackingPdfFile(string sourcePath)
        {
            // ensure source file is backed by a pdf
            if (sourcePath.IsPdfFile())
            {
                return sourcePath;
            }
            else if (sourcePath.IsDocFile() ||
                     sourcePath.IsDocxFile() ||
                     sourcePath.IsDocmFile() ||
                     sourcePath.IsXlsFile() ||
                     sourcePath.IsXlsxFile() ||
                     sourcePath.IsPptxFile() ||
                     sourcePath.IsPptmFile() ||
                     sourcePath.IsTextFile())
            {
                return sourcePath.GetCacheFilePath(".pdf");
            }

            return null;
        }

        /// <summary>
        /// Callback for SourceProperty: each new Source value re-targets the flip view at its
        /// backing PDF, or at null for types GetBackingPdfFile does not list.
        /// </summary>
        static void IsSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DocumentControl control = (DocumentControl)d;
            control.xFlipView.SourcePath = GetBackingPdfFile(e.NewValue as string);
        }

        /// <summary>
        /// Does nothing unless Source is non-empty and both the view model and its annotation view
        /// model exist. LocalPageList is created here, which RefreshMedia and WorkspaceFileUpdated
        /// depend on, so the watcher is hooked only after the list exists.
        /// </summary>
        async Task Init()
        {
            if (!string.IsNullOrEmpty(this.Source))
            {
                var vm = this.ViewModel;
                var annoVm = vm?.AnnotationViewModel;
                if ((vm != null) && (annoVm != null))
                {
                    this.LocalPageList = new List<Viewer.DocPage>();

                    // Ink saving is wired up and advertised only when the licensing service
                    // reports the suite can run.
                    if (Locator.Current.GetService<LicensingService>().CanRunSuite)
                    {
                        if (vm.InkSaveCommand != null)
                        {
                            // Each InkSaveCommand result is handled by a local async void
                            // function, so the subscription returns at once and failures inside it
                            // are logged rather than thrown into the observable.
                            this.disposables.Add(vm.InkSaveCommand.Subscribe(x =>
                            {
                                async void SaveInk(Tuple<bool, string, string> x)
                                {
                                    try
                                    {
                                        if ((vm != null) && (annoVm != null))
                                        {
                                            // A null result means no save was requested, so IO is
                                            // re-enabled and nothing is written.
                                            if (x is null)
                                            {
                                                vm.CanExecuteIO = true;
                                                return;
                                            }

                                            if (annoVm.IsSavingInk)
                                            {
                                                // if we're already saving just return
                                                return;
                                            }

                                            // Item2 is the target name and Item1 is passed to
                                            // SaveInk as the overwrite flag.
                                            var name = x.Item2;

                                            if (string.IsNullOrEmpty(name))
                                            {
                                                return;
                                            }

                                            // A false result is turned into an exception so both
                                            // failure routes share one catch, which replaces the
                                            // open dialog's content with the localized error. The
                                            // finally re-enables IO either way.
                                            try
                                            {
                                                // perform save action
                                                var success = await this.SaveInk(name, x.Item1);
                                                if (!success)
                                                {
                                                    throw new InvalidOperationException("Error Saving Image");
                                                }

                                                if (this.session != null)
                                                {
                                                    // On success the progress dialog is closed and
                                                    // IsSavingInk cleared, allowing the next save.
                                                    this.session.Close();
                                                }

                                                annoVm.IsSavingInk = false;
                                            }
                                            catch
                                            {
                                                if (this.session != null)
                                                {
                                                    var content = new MessageBox { Message = LocalizationProviderHelper.GetLocalizedValue<string>("ErrorWhileSaving") };
                                                    this.session.UpdateContent(content);
                                                }
                                            }
                                            finally
                                            {
                                                vm.CanExecuteIO = true;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        this.Log().Error(ex);
                                    }
                                };

                               SaveInk(x);
                            }));
                        }

                        // Tells the annotation layer that saving ink is available for this
                        // document.
                        annoVm.IsInkSaveSupported = true;
                    }

                    if ((AppInfo.Instance.CurrentApp == AppID.SCRIBBLE) && (vm.Width > 0) && (vm.Height > 0))
                    {
                        // IO stays disabled while the stored SCRIBBLE size is applied and content
                        // loads, and is re-enabled after RefreshMedia.
                        vm.CanExecuteIO = false;
                        this.DocumentGrid.Width = vm.Width;
                        this.DocumentGrid.Height = vm.Height;
                        vm.OriginalSize = new Size(vm.Width, vm.Height);
                    }

                    // Dispose removes this handler again; without that, the static AppInfo event
                    // would keep the control alive.
                    AppInfo.Instance.WorkspaceFileUpdated += this.WorkspaceFileUpdated;

                    await this.RefreshMedia();
                    // IO is re-enabled after the refresh whatever its outcome.
                    vm.CanExecuteIO = true;

                    // workaround to ensure the document is annotated, yes hack I know
                    if ((AppInfo.Instance.CurrentApp == AppID.SCRIBBLE) && !vm.LoadedFromFile)
                    {
                        MessageBus.Current.SendMessage(new ForceScribbleCanvasSaveEvent());
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when pages were built and the grid was sized. The Pdfium reader is
        /// tried first and the Spire reader is used if it throws. Any exception escaping the
        /// Impersonate call shows a LoadingError box and returns false, and other failures show
        /// FileLoadError with the exception message.
        /// </summary>
        async Task<bool> LoadContent(string cacheFilePath)
        {
            try
            {
                var vm = this.ViewModel;
                var annoVm = vm?.AnnotationViewModel;
                if ((vm != null) && (annoVm != null))
                {
                    Size contentSize = new Size(0, 0);
                    // Flag set in the catch below and checked after it, so the early return
                    // happens once the message box has been awaited.
                    var impersonationFailed = 0;
                    try
                    {
                        AppInfo.Instance.ActiveUser.Impersonate(() =>
                        {
                            try
                            {

                                var pages = GetDocPagesPdfium(cacheFilePath, annoVm);
                                this.LocalPageList = pages.Item1;
                                contentSize = pages.Item2;
                            }
                            catch (Exception)
                            {
                                var pages = GetDocPagesSpire(cacheFilePath, annoVm);
                                
                                this.LocalPageList = pages.Item1;
                                contentSize = pages.Item2;
                            }
                        });
                    }
                    catch (Exception)
                    {
                        impersonationFailed = 1;
                        var standardMessage = Splat.Locator.Current.GetService<IStandardMessageBoxService>();
                        await standardMessage.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Error);
                    }

                    // if impersonation failed return
                    if (impersonationFailed == 1)
                    {
                        return false;
                    }

                    // Restores the saved page: CurrentPage 0 gives CurrIndex 1, flip view index 0
                    // and slider value 1.
                    this.CurrIndex = vm.CurrentPage + 1;
                    this.xFlipView.SelectedIndex = vm.CurrentPage;

                    // Page count; it is the upper bound used by next-page navigation.
                    this.TotalIndexNumber = this.LocalPageList.Count();
                    this.PART_SeekSlider.Value = this.CurrIndex;

                    // With a real source the size is the largest page width and largest page
                    // height, e.g. pages of 612x792 and 792x612 give 792x792. With a missing
                    // source a non-positive stored size falls back to 1200 by 1200.
                    if (!vm.SourceFileMissing)
                    {
                        vm.Width = contentSize.Width;
                        vm.Height = contentSize.Height;
                    }
                    else if ((vm.Width <= 0) || (vm.Height <= 0))
                    {
                        vm.Width = DEFAULTDOCUMENTWIDTH;
                        vm.Height = DEFAULTDOCUMENTHEIGHT;
                    }

                    this.DocumentGrid.Width = vm.Width;
                    this.DocumentGrid.Height = vm.Height;
                    vm.OriginalSize = new Size(vm.Width, vm.Height);

                    // Items are assigned after the grid is sized, so the first layout already uses
                    // the final size.
                    this.xFlipView.ItemsSource = this.LocalPageList;

                    // Check to see if our pages are fixed
                    this.IsFixedAspect = this.CheckFixedAspect();
                     
                    return true;
                }
            }
            catch (Exception ex)
            {
                var standardMessage = Splat.Locator.Current.GetService<IStandardMessageBoxService>();
                if (standardMessage != null)
                {
                    await standardMessage.ShowMessageBoxAsync($"{LocalizationProviderHelper.GetLocalizedValue<string>("FileLoadError")}: {ex.Message}", LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Error);
                }
            }

            return false;
        }

        /// <summary>
        /// True for a null or empty list, otherwise true only when every page has exactly the same
        /// width and height. Sizes are compared with ==, so 612x792, 612x792, 792x612 returns false
        /// at the third page.
        /// </summary>
        bool CheckFixedAspect()
        {
            if ((this.LocalPageList == null) || (this.LocalPageList.Count == 0))
            {
                return true;
            }

            Size firstSize = this.LocalPageList[0].PageSize;
            foreach (var fd in this.LocalPageList)
            {
                if (fd.PageSize.Width != firstSize.Width || fd.PageSize.Height != firstSize.Height)
                {
                    return false;
                }

                firstSize = fd.PageSize;
            }

            return true;
        }

        /// <summary>
        /// Opens the PDF read-only with Pdfium and makes one DocPage per page, each with a new ink
        /// canvas sharing the annotation view model. No bitmaps are produced here; pages carry only
        /// their size. The returned size is the largest width and largest height, taken separately.
        /// </summary>
        static (List<Viewer.DocPage>, Size) GetDocPagesPdfium(string cacheFilePath, AnnotationViewModel annoVm)
        {
            var contentWidth = 0.0;
            var contentHeight = 0.0;
            var LocalPageList = new List<Viewer.DocPage>();
            using (var fileStream = new FileStream(cacheFilePath, FileMode.Open, FileAccess.Read))
            {
                using (var document = PdfiumViewer.PdfDocument.Load(fileStream))
                {
                    for (int i = 0; i < document.PageCount; i++)
                    {
                        var xCanvas = new ReactivInkCanvas { AnnotationViewModel = annoVm };

                        var bmpSize = document.PageSizes[i];
                        var docPage = new Viewer.DocPage
                        {
                            ScalingMode = BitmapScalingMode.HighQuality,
                            xCanvas = xCanvas,
                            PageSize = new Size(bmpSize.Width, bmpSize.Height),
                        };

                        LocalPageList.Add(docPage);
                        if (bmpSize.Width > contentWidth)
                        {
                            contentWidth = bmpSize.Width;
                        }

                        if (bmpSize.Height > contentHeight)
                        {
                            contentHeight = bmpSize.Height;
                        }
                    }
                }
            }
            return (LocalPageList, new Size(contentWidth, contentHeight));
        }

        /// <summary>
        /// Same result as GetDocPagesPdfium, read with Spire; the page list is built in document
        /// order and the size is the per-axis maximum.
        /// </summary>
        static (List<Viewer.DocPage>, Size) GetDocPagesSpire(string cacheFilePath, AnnotationViewModel annoVm)
        {
            var contentWidth = 0.0;
            var contentHeight = 0.0;

            var LocalPageList = new List<Viewer.DocPage>();
            using (Spire.Pdf.PdfDocument document = new Spire.Pdf.PdfDocument(cacheFilePath))
            {
                foreach (Spire.Pdf.PdfPageBase page in document.Pages)
                {
                    var xCanvas = new ReactivInkCanvas { AnnotationViewModel = annoVm };
                    var docPage = new Viewer.DocPage
                    {
                        ScalingMode = BitmapScalingMode.HighQuality,
                        xCanvas = xCanvas,
                        PageSize = new Size(page.Size.Width, page.Size.Height)
                    };

                    LocalPageList.Add(docPage);

                    if (page.Size.Width > contentWidth)
                    {
                        contentWidth = page.Size.Width;
                    }

                    if (page.Size.Height > contentHeight)
                    {
                        contentHeight = page.Size.Height;
                    }
                }
            }

            return (LocalPageList, new Size(contentWidth, contentHeight));
        }

        /// <summary>
        /// Builds the "source missing" placeholder from an image in the Content folder beside the
        /// executing assembly; a null page from a failed load is not added.
        /// </summary>
        void InitializeMissingSourceFile()
        {
            var executingDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var imageFilePath = Path.Combine(executingDir, "Content/SourceMissing.png");
            Viewer.DocPage page = this.CreateMissingImageFile(imageFilePath);

            if (page != null)
            {
                this.LocalPageList.Add(page);
            }
        }

        /// <summary>
        /// Builds the "Office required" placeholder from the Content folder beside the executing
        /// assembly.
        /// </summary>
        void InitializeMissingOfficeFile()
        {
            var executingDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var imageFilePath = Path.Combine(executingDir, "Content/OfficeRequired.png");
            Viewer.DocPage page = this.CreateMissingImageFile(imageFilePath);

            this.LocalPageList.Add(page);
        }

        /// <summary>
        /// Turns an image file into a single DocPage. OnLoad caching decodes the whole image at
        /// EndInit, so the memory stream is no longer needed, and Freeze makes the bitmap
        /// immutable. On failure it logs, queues an error box without waiting for it and returns
        /// null.
        /// </summary>
        Viewer.DocPage CreateMissingImageFile(string imageFilePath)
        {
            try
            {
                var myImageStream = new MemoryStream(ReadAllBytes(imageFilePath));
                var SourceImage = new System.Windows.Media.Imaging.BitmapImage();

                SourceImage.BeginInit();
                SourceImage.StreamSource = myImageStream;
                SourceImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                SourceImage.EndInit();
                SourceImage.Freeze();

                var xCanvas = new ReactivInkCanvas { AnnotationViewModel = this.ViewModel?.AnnotationViewModel };
                // The image takes the grid's current size, while PageSize below takes the bitmap's
                // own size in device-independent units.
                var xImage = new Image
                {
                    Source = SourceImage,
                    Width = this.DocumentGrid.Width,
                    Height = this.DocumentGrid.Height
                };

                var docPage = new Viewer.DocPage
                {
                    ScalingMode = BitmapScalingMode.HighQuality,
                    xCanvas = xCanvas,
                    PageSize = new Size(SourceImage.Width, SourceImage.Height),
                };

                docPage.SetDocPage(xImage);

                return docPage;
            }
            catch (Exception ex)
            {
                this.Log().Error(ex, $"Error creating missing image file '{imageFilePath}'");

                UIThreadHelper.RunAsync(async () =>
                {
                    var standardMessage = Splat.Locator.Current.GetService<IStandardMessageBoxService>();
                    if (standardMessage != null)
                    {
                        await standardMessage.ShowMessageBoxAsync($"{LocalizationProviderHelper.GetLocalizedValue<string>("FileLoadError")}: {ex.Message}", LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Error);
                    }
                });

                return null;
            }
        }

        /// <summary>
        /// Handles the Closed event of the ConverterDialog control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="eventArgs">The <see cref="DialogClosingEventArgs"/> instance containing the event data.</param>
        void ClosedSaveInkProgressDialogEventHandler(object sender, DialogClosingEventArgs eventArgs)
        {
            if (this.ViewModel != null)
            {
                this.ViewModel.CanExecuteIO = true;
            }
        }

        /// <summary>
        /// One-shot debounce: the timer stops itself, then shows page CurrIndex in the flip view,
        /// e.g. a slider left at 5 for 500 ms selects index 4.
        /// </summary>
        void PageTimer_Tick(object sender, EventArgs e)
        {
            this.PageTimer.Stop();
            if (this.xFlipView.SelectedIndex != this.CurrIndex - 1)
            {
                this.xFlipView.SelectedIndex = this.CurrIndex - 1;
            }
        }

        /// <summary>
        /// Slider ValueChanged handler. Values are rounded with Math.Round, which rounds halves to
        /// even, so 2.5 counts as page 2 and 3.5 as page 4.
        /// </summary>
        void IndexControlValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Don't do anything if the current index matches the slider
            if (Math.Round(e.NewValue) == this.CurrIndex)
            {
                return;
            }

            // If we're here the user has moved the slider manually
            if (sender is not Slider seekSlider || seekSlider == null)
            {
                return;
            }

            // Restore the old value, because when the user stops dragging the slider we will 
            // move to the new value after we've verified it
            if (!seekSlider.IsMouseCaptureWithin && seekSlider.AreAnyTouchesOver)
            {
                seekSlider.Value = this.CurrIndex;
                return;
            }

            // Records whether the change came from touch, for anything bound to SliderBarScroll.
            this.SliderBarScroll = seekSlider.AreAnyTouchesOver;

            // CurrIndex changes at once, which pushes the 0-based page number to the view model;
            // the flip view waits for the timer.
            this.CurrIndex = (int)Math.Round(e.NewValue);

            // Stop then Start restarts the 500 ms countdown, so only the last value of a
            // continuous drag moves the flip view.
            this.PageTimer.Stop();
            this.PageTimer.Start();
        }

        /// <summary>
        /// This is a callback event from the xFlipView
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="selectedIndex">Index of the selected.</param>
        void xFlipViewIndexChanged(FlipView sender, int selectedIndex)
        {
            // Sync the slider to the displayed page
            if (Math.Round(this.PART_SeekSlider.Value) == selectedIndex + 1)
            {
                return; // Don't do trigger changes for slider positions that are equivalent
            }

            this.PART_SeekSlider.Value = selectedIndex + 1;
        }

        #endregion

        #region ViewModel

        #region IViewFor

        /// <summary>
        /// Non-generic IViewFor access; assigning an object that is not a DocumentViewModel throws
        /// InvalidCastException, while null is accepted.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => this.ViewModel;
            set => this.ViewModel = (DocumentViewModel)value;
        }

        /// <summary>
        /// Stored in a dependency property so WPF bindings and ReactiveUI's WhenAnyValue can both
        /// observe it.
        /// </summary>
        public DocumentViewModel ViewModel
        {
            get => (DocumentViewModel)this.GetValue(ViewModelProperty);
            set => this.SetValue(ViewModelProperty, value);
        }

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(DocumentViewModel), typeof(DocumentControl));

        #endregion
        #endregion
        #region ICounterScalable

        /// <summary>
        /// Exposes the control bar's scale transform through ICounterScalable.
        /// </summary>
        public ScaleTransform BottomScaleTransform
        {
            get
            {
                return this.ControlsTransform;
            }
        }

        #endregion

        #region Paging

        public static readonly DependencyProperty OriginalSizeProperty;

        /// <summary>
        /// Changing Source re-targets the flip view through IsSourcePropertyChanged.
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(string), typeof(DocumentControl),
                new PropertyMetadata(null, IsSourcePropertyChanged));

        public static readonly DependencyProperty PageListProperty;

        public string Source
        {
            get { return (string)this.GetValue(SourceProperty); }
            set { this.SetValue(SourceProperty, value); }
        }

        public const string YOUTUBEVIDEOADDRESS = "https://www.youtube.com/watch?v=";
        public const string YOUTUBEEMBEDADDRESS = "https://www.youtube.com/embed/";

        private int currIndex = 0;
        private int totalIndexNumber;
        private bool sliderBarScroll;

        /// <summary>
        /// Current page, 1-based. Every set raises PropertyChanged even if the value is unchanged;
        /// that notification drives the WhenAnyValue that copies it to the view model.
        /// </summary>
        public int CurrIndex
        {
            get
            {
                return this.currIndex;
            }

            set
            {
                this.currIndex = value;
                this.OnPropertyChanged("CurrIndex");
            }
        }

        /// <summary>
        /// Number of loaded pages, set by LoadContent.
        /// </summary>
        public int TotalIndexNumber
        {
            get
            {
                return this.totalIndexNumber;
            }

            set
            {
                this.totalIndexNumber = value;
                this.OnPropertyChanged("TotalIndexNumber");
            }
        }

        /// <summary>
        /// True when the last slider change came from touch.
        /// </summary>
        public bool SliderBarScroll
        {
            get
            {
                return this.sliderBarScroll;
            }

            set
            {
                this.sliderBarScroll = value;
                this.OnPropertyChanged("SliderBarScroll");
            }
        }

        /// <summary>
        /// Set by LoadContent from CheckFixedAspect; gates RenderZoomedPage.
        /// </summary>
        public bool IsFixedAspect { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Public static and not readonly, so a change applies to every instance on its next
        /// UpdateCounterScaleControls call.
        /// </summary>
        public static double CONTROLBAR_DEFAULT_SCALE = 1.0d;
        #endregion

        #region Slider View

        /// <summary>
        /// Hit testing turns on at once so the bar is usable while it fades in; the storyboard
        /// comes from resources, and FindResource throws if it is missing.
        /// </summary>
        public void ShowSliderView()
        {
            SliderGrid.IsHitTestVisible = true;
            this._GridVisibility = true;
            ((Storyboard)FindResource("GridFadeIn")).Begin(this);
        }

        /// <summary>
        /// Hit testing turns off at once so touches pass through while the bar fades out.
        /// </summary>
        public void HideSliderView()
        {
            SliderGrid.IsHitTestVisible = false;
            this._GridVisibility = false;
            ((Storyboard)FindResource("GridFadeOut")).Begin(this);
        }

        /// <summary>
        /// Raises the <see cref="E:System.Windows.UIElement.PreviewTouchDown" /> routed event.
        /// </summary>
        /// <param name="e">The <see cref="System.Windows.Input.TouchEventArgs"/> instance containing the event data.</param>
        protected override void OnPreviewTouchDown(TouchEventArgs e)
        {
            // Hit-tests the slider box at the touch position; ControlBarHasTouchDown is true only
            // when the touch lands on the control bar. ViewModel must be set here.
            var touchPoint = e.GetTouchPoint(this.SliderViewBox);
            if (touchPoint != null)
            {
                var pos = touchPoint.Position;
                HitTestResult rs = VisualTreeHelper.HitTest(this.SliderViewBox, pos);
                this.ViewModel.ControlBarHasTouchDown = rs != null;
            }
        }

        /// <summary>
        /// Raises the <see cref="E:System.Windows.UIElement.PreviewTouchUp" /> routed event.
        /// </summary>
        /// <param name="e">The <see cref="System.Windows.Input.TouchEventArgs"/> instance containing the event data.</param>
        protected override void OnPreviewTouchUp(TouchEventArgs e)
        {
            // Any touch release clears the control bar touch flag, wherever the touch started.
            this.ViewModel.ControlBarHasTouchDown = false;
        }

        #region Events

        /// <summary>
        /// Handles the ManipulationDelta event of the Grid control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ManipulationDeltaEventArgs"/> instance containing the event data.</param>
        void Grid_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            // Slider manipulations are handled and ignored so dragging the slider does not move
            // the document.
            if (sender is Slider)
            {
                e.Handled = true;
                return;
            }

            if (!this._GridVisibility && !this.ViewModel.DisableControls)
            {
                this.ShowSliderView();
            }

            if (this.scatterViewItem != null)
            {
                // Manipulation can change the scatter item's scale, so the control bar is
                // counter-scaled again on each delta.
                this.UpdateCounterScaleControls();
            }
        }

        /// <summary>
        /// Handles the MouseMove event of the Grid control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseEventArgs"/> instance containing the event data.</param>
        void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (!this._GridVisibility && !this.ViewModel.DisableControls)
            {
                this.ShowSliderView();
            }
        }

        void SliderViewBox_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Hides the slider bar when a fade timer fires.
        /// </summary>
        void FadeTimer_Tick(object sender, EventArgs e)
        {
            this.HideSliderView();
        }

        #endregion Events
        #endregion

        /// <summary>
        /// Focus heading to any element other than the flip view is marked handled and sent to the
        /// flip view, so key input always reaches it.
        /// </summary>
        protected override void OnPreviewGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnPreviewGotKeyboardFocus(e);

            if (e.NewFocus != this.xFlipView)
            {
                e.Handled = true;

                // This will trigger OnKeyDown
                this.xFlipView.Focus();
            }
        }

        /// <summary>
        /// Inclusive tolerance test: 1.0 and 1.0000005 are near with tolerance 1e-6.
        /// </summary>
        private static bool AreNear(double x, double y, double tol)
        {
            return Math.Abs(x - y) <= tol;
        }

        /// <summary>
        /// Sizes are near only when both width and height are within the tolerance.
        /// </summary>
        private static bool AreNear(Size s1, Size s2, double tol)
        {
            return AreNear(s1.Width, s2.Width, tol) && AreNear(s1.Height, s2.Height, tol);
        }

        /// <summary>
        /// Returns a copy of a page's strokes, without laser strokes, to be written into the saved
        /// document. When the canvas is larger than the page, strokes shift by half the difference,
        /// e.g. canvas 1200 and page 800 give -200. A smaller canvas gives a positive value, which
        /// Math.Min clamps to 0. Any failure gives null.
        /// </summary>
        private static StrokeCollection GetAdjustedStrokes(Viewer.DocPage docPage, Size canvasSize)
        {
            // Make a copy of the strokes for this page
            // It will be manipulated so that it's clip at the original page size
            try
            {
                var canvas = docPage.xCanvas;

                if (canvas != null)
                {
                    if (canvas.Strokes is null)
                    {
                        return null;
                    }

                    var strokeCollection = canvas.GetStrokesExcludingLaser().BezierClone();


                    // Sizes within 1e-6 need no shift, so the clone is returned as is.
                    if (AreNear(canvasSize, docPage.PageSize, 1.0E-06))
                    {
                        return strokeCollection;
                    }

                    double offsetX = Math.Min((-0.5 * (canvasSize.Width - docPage.PageSize.Width)), 0);
                    double offsetY = Math.Min((-0.5 * (canvasSize.Height - docPage.PageSize.Height)), 0);

                    Matrix transform = Matrix.Identity;
                    transform.Translate(offsetX, offsetY);

                    // false leaves stylus tip shapes untransformed; only the stroke points move.
                    strokeCollection.Transform(transform, false);

                    return strokeCollection;
                }
            }
            catch
            {
                // ignored
            }

            return null;
        }

        /// <summary>
        /// Writes the annotated copy and returns true only when a writer exists for the source
        /// extension and both its save steps succeed. Document state and strokes are read through a
        /// blocking UI dispatcher call, because they are WPF objects, and the file work runs on a
        /// pool thread.
        /// </summary>
        async Task<bool> SaveInk(string name, bool overWrite)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            string sourcePath = null;
            Size size = new Size();
            List<StrokeCollection> strokeCollections = null;
           
            Application.Current.Dispatcher.Invoke(() =>
                {
                    sourcePath = this.ViewModel.AbsolutePath;
                    size = this.ViewModel.OriginalSize;
                    // One entry per page in page order; a page whose strokes could not be read
                    // contributes null.
                    strokeCollections = this.LocalPageList.Select(x => GetAdjustedStrokes(x, size)).ToList();
                });
            return await Task.Run(async () =>
                {
                    try
                    {
                        // Build the name of the operator file
                        var ext = Path.GetExtension(sourcePath).ToLower();
                        // The default target is the cache folder for the name's directory plus the
                        // name's file name and the source extension; some cases below replace it.
                        var cachePath = Fennedor.Helpers.IO.Util.CreateCacheName(Path.GetDirectoryName(name));
                        var targetFile = Path.Combine(cachePath, Path.GetFileName(name)) + ext;

                        // Save the content
                        IDocument doc = null;
                        // An extension without a case leaves doc null. Nothing is written then,
                        // and the method returns false.
                        switch (ext)
                        {
                            case ".pdf":
                                doc = new PDFEdit();
                                // PDF, DOCX and DOCM write straight to name plus extension, and
                                // .doc is written as .docx by the DOCX writer. PPTX, PPTM, XLS and
                                // XLSX keep the cache target, e.g. source .pptx and name
                                // "C:\Out\deck" write "deck.pptx" in the cache folder for
                                // "C:\Out".
                                targetFile = name + ext;
                                break;
                            case ".pptm":
                                doc = new PPTXEdit();
                                break;
                            case ".pptx":
                                doc = new PPTXEdit();
                                break;
                            case ".docx":
                            case ".docm":
                                doc = new DOCXEdit();
                                targetFile = name + ext;
                                break;
                            case ".doc":
                                doc = new DOCXEdit();
                                targetFile = name + ".docx";
                                break;
                            case ".xls":
                            case ".xlsx":
                                doc = new XlsEdit();
                                break;
                        }

                        if(doc != null)
                        {
                            // SaveDocument writes the ink into the target file, then SaveNative
                            // receives the target and the requested name; a false from either step
                            // ends the save with false.
                            var (ok, warning) = await doc.SaveDocument(sourcePath, targetFile, strokeCollections, size);

                            if (!ok)
                            {
                                return false;
                            }

                            var (saved, error) = await doc.SaveNative(targetFile, name);
                            if (!saved)
                            {
                                return false;
                            }

                            // A warning from a successful save is shown to the user but does not
                            // change the result.
                            if (ok && warning != null)
                            {
                                var standardMessage = Splat.Locator.Current.GetService<IStandardMessageBoxService>();
                                await standardMessage.ShowMessageBoxAsync(warning, StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning);
                            }
                        }

                        return doc != null;
                    }
                    catch (FileChangedException)
                    {
                        // A FileChangedException gets its own message before returning false;
                        // every other exception just returns false.
                        var standardMessage = Splat.Locator.Current.GetService<IStandardMessageBoxService>();
                        await standardMessage.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("SourceFileModifiedOutsideOfReactiv"), LocalizationProviderHelper.GetLocalizedValue<string>("SaveFailed"));
                        return false;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                });
        }

        /// <summary>
        /// Tears the control down once. It returns at once if already disposed, or while the
        /// scatter item still has a view model that is not marked removed, so workspace-leave and
        /// deactivation calls do nothing for live items.
        /// </summary>
        public void Dispose()
        {
            if ((this.disposables == null) ||
                ((this.scatterViewItem != null) &&
                 (this.scatterViewItem.MIVM != null) &&
                 !this.scatterViewItem.MIVM.WasRemoved))
            {
                return;
            }

            if (this.lastPageZoomImage != null)
            {
                // Drops the zoomed bitmap so its memory can be reclaimed.
                this.lastPageZoomImage.Source = null;
            }

            this.PART_SeekSlider.PreviewTouchDown -= this.SeekSlider_PreviewTouchDown;
            this.PART_SeekSlider.PreviewTouchUp -= this.SeekSlider_PreviewTouchUp;
            // Detaching from the static AppInfo event releases the reference it holds to this
            // control.
            AppInfo.Instance.WorkspaceFileUpdated -= this.WorkspaceFileUpdated;

            if (this.disposables != null)
            {
                foreach (var disposable in this.disposables)
                {
                    disposable?.Dispose();
                }
            }
       
            // Setting the list to null marks the control disposed for the early-return check
            // above.
            this.disposables = null;
            this.session = null;

            this.Visibility = Visibility.Collapsed;

            // The timer is stopped and unhooked before being dropped, so a pending tick cannot run
            // after teardown.
            if (this.PageTimer != null)
            {
                this.PageTimer.Stop();
                this.PageTimer.Tick -= this.PageTimer_Tick;
                this.PageTimer = null;
            }

            this.xFlipView.IndexChanged -= this.xFlipViewIndexChanged;
            this.DocumentGrid.MouseMove -= this.Grid_MouseMove;
            this.SliderViewBox.MouseLeave -= this.SliderViewBox_MouseLeave;

            // Clean up all canvas page references
            if (this.LocalPageList != null)
            {
                // Each page drops its image source, page content and ink canvas, so bitmaps and
                // canvases are not kept alive through the page objects.
                foreach (var item in this.LocalPageList)
                {
                    var xPage = item.xPage;
                    if (xPage != null)
                    {
                        xPage.Source = null;
                    }

                    item.SetDocPage(null);
                    item.xCanvas = null;
                }

                this.LocalPageList.Clear();
                this.LocalPageList = null;
            }

            this.scatterViewItem = null;
        }

        private void CurrentPage_StylusUp(object sender, StylusEventArgs e)
        {
            // Forwards only when InputHelpers.IsStylus accepts the device, so the touch route does
            // not run twice for one tap.
            if (InputHelpers.IsStylus(e.StylusDevice))
            {
                this.CurrentPage_PointerUp(sender, new ReactivPointerArgs(e));
            }
        }

        private void CurrentPage_TouchUp(object sender, TouchEventArgs e)
        {
            CurrentPage_PointerUp(sender, new ReactivPointerArgs(e));
        }

        /// <summary>
        /// Goes back one page when not already on the first: CurrIndex 3 becomes 2, CurrentPage 2
        /// becomes 1, and the flip view and slider are set directly.
        /// </summary>
        private void CurrentPage_PointerUp(object sender, ReactivPointerArgs e)
        {
            if (this.DataContext is DocumentViewModel vm)
            {
                if (this.CurrIndex > 1)
                {
                    this.CurrIndex--;
                    vm.CurrentPage -= 1;
                    this.xFlipView.SelectedIndex = vm.CurrentPage;
                    this.PART_SeekSlider.Value = this.CurrIndex;
                }
            }
        }

        private void TotalPages_StylusUp(object sender, StylusEventArgs e)
        {
            if (InputHelpers.IsStylus(e.StylusDevice))
            {
                this.TotalPages_PointerUp(sender, new ReactivPointerArgs(e));
            }
        }

        private void TotalPages_TouchUp(object sender, TouchEventArgs e)
        {
            this.TotalPages_PointerUp(sender, new ReactivPointerArgs(e));
        }

        /// <summary>
        /// Goes forward one page while CurrIndex is below TotalIndexNumber; on the last page
        /// nothing changes.
        /// </summary>
        private void TotalPages_PointerUp(object sender, ReactivPointerArgs e)
        {
            if (this.DataContext is DocumentViewModel vm)
            {
                if (this.CurrIndex < this.TotalIndexNumber)
                {
                    this.CurrIndex++;
                    vm.CurrentPage++;
                    this.xFlipView.SelectedIndex = vm.CurrentPage;
                    this.PART_SeekSlider.Value = this.CurrIndex;
                }
            }
        }

        public void Hyperlink_HyperlinkClick(object sender, HyperlinkClickArgs e)
        {
            this.OpenHyperlinkBrowser(e.Url);
        }

        /// <summary>
        /// True only for absolute http or https URIs.
        /// </summary>
        private bool IsWebUrl(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uriResult))
            {
                return uriResult.Scheme == Uri.UriSchemeHttp ||
                       uriResult.Scheme == Uri.UriSchemeHttps;
            }
            return false;
        }

        /// <summary>
        /// Treats a link as local if it is a file URI, a rooted path, contains "./" or "../", or
        /// has no "://" at all, e.g. "docs/a.pdf" is local.
        /// </summary>
        private bool IsLocalFile(string url)
        {
            // Check for file already in a URI format
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uriResult) && uriResult.Scheme == Uri.UriSchemeFile)
            {
                return true;
            }

            // Check for absolute file path (e.g., D:\Downloads\... or /opt/files/...)
            if (Path.IsPathRooted(url))
            {
                return true;
            }

            // Check for relative file path or filename
            return url.Contains("./") || url.Contains("../") || !url.Contains("://");
        }

        /// <summary>
        /// Turns a link into a full path: trims spaces and quotes, uses a file URI's local path,
        /// decodes percent escapes, and resolves relative paths against the document's folder.
        /// Example: document "C:\Work\deck.pdf" with "../img%20a.png" gives "C:\img a.png". Blank
        /// input is returned unchanged, and errors return the original path.
        /// </summary>
        private string ResolveLocalFilePath(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                    return path;

                var trimmedPath = path.Trim().Trim('"');

                // Handle file:// URIs
                if (Uri.TryCreate(trimmedPath, UriKind.Absolute, out Uri uri) && uri.IsFile)
                {
                    return uri.LocalPath.NormalizePath();
                }

                // Try unescaping percent-encoded characters (schemeless file refs)
                var normalized = trimmedPath;
                try
                {
                    normalized = Uri.UnescapeDataString(trimmedPath);
                }
                catch
                {
                    normalized = trimmedPath;
                }

                // If it's already an absolute path, return as is
                if (Path.IsPathRooted(normalized))
                {
                    return normalized.NormalizePath();
                }

                // For relative paths, resolve relative to the current workspace/document folder
                var baseDirectory = Path.GetDirectoryName(this.ViewModel?.AbsolutePath);
                // Without a document folder a relative path cannot be resolved, so the decoded
                // text is returned as is.
                if (string.IsNullOrEmpty(baseDirectory))
                {
                    this.Log().Error($"Failed to resolve relative path '{path}' - current document directory is null or empty");
                    return normalized;
                }

                return Path.GetFullPath(Path.Combine(baseDirectory, normalized)).NormalizePath();
            }
            catch (Exception ex)
            {
                this.Log().Error(ex, $"Error resolving local file path '{path}'");
                return path;
            }
        }

        /// <summary>
        /// Opens a clicked link as a new scatter item in the scatter view that hosts this document.
        /// Local links become media items for supported files that exist. Anything else becomes a
        /// 1920x1080 web item placed at the document's top-left and scaled to its height. Nothing
        /// happens without a ScatterView ancestor or a view model.
        /// </summary>
        private async void OpenHyperlinkBrowser(string path)
        {
            if (Fennedor.Helpers.Util.GetVisualAncestor<ScatterView>(this.scatterViewItem) is ScatterView scatterView)
            {
                if (this.ViewModel is DocumentViewModel vm)
                {
                    var webUrl = this.IsWebUrl(path);
                    var isLocal = this.IsLocalFile(path);

                    // For web URLs, don't treat them as local files
                    if (!webUrl && isLocal)
                    {
                        // Resolve the path before checking if it's supported
                        var resolvedPath = this.ResolveLocalFilePath(path);

                        // A missing file logs both the resolved and the original path and shows
                        // FileLoadError; unsupported existing files are ignored.
                        if (!await Fennedor.Helpers.IO.File.ExistsAsync(resolvedPath))
                        {
                            this.Log().Error($"File not found: '{resolvedPath}' (original path: '{path}')");
                            var standardMessage = Splat.Locator.Current.GetService<IStandardMessageBoxService>();
                            await standardMessage.ShowMessageBoxAsync($"{LocalizationProviderHelper.GetLocalizedValue<string>("FileLoadError")}", StandardMessageBoxButton.OK);
                            return;
                        }

                        if (resolvedPath.IsSupportedFile(false))
                        {
                            MediaItemViewModel mediaItem = FolderViewModel.CreateFileObject(resolvedPath);
                            
                            mediaItem.IsHyperLinkMedia = true;
                            if (mediaItem is ImageViewModel imageVm)
                            {
                                imageVm.DirectLoad = false;
                            }

                            // ensure file is backed by pdf for thumbs
                            await resolvedPath.EnsureBackingFile();

                            ScatterViewHelper.GenerateScatterItemFromFilePath(this.GetVisualAncestor<UserControl>("ShellCV"), mediaItem, null);
                        }
                    }
                    else
                    {
                        var itemPos = new Point(0, 0);
                        var scale = 1.0;
                        var rotation = 0.0;

                        if (vm.AnnotationViewModel.FullScreenEnabled)
                        {
                            // In full screen the pre-full-screen placement is used and full screen
                            // is turned off, so the web item lands beside the document's normal
                            // position.
                            Rect bounds = new MatrixTransform(this.scatterViewItem.PreFullScreenPosition).TransformBounds(new Rect(0, 0, vm.OriginalSize.Width, vm.OriginalSize.Height));
                            itemPos = new Point(bounds.X, bounds.Y);

                            // Fit the default content height to the height of the document
                            scale = bounds.Height / 1080;

                            rotation = 0.0;

                            vm.AnnotationViewModel.FullScreenEnabled = false;
                        }
                        else
                        {
                            // Get the bounds for the item within its parent Scatter View's world space
                            Rect bounds = (this.scatterViewItem.RenderTransform ?? Transform.Identity).TransformBounds(new Rect(0, 0, vm.Width, vm.Height));

                            itemPos = new Point(bounds.X, bounds.Y);

                            scale = bounds.Height / 1080;
                            rotation = 0.0;
                        }

                        var isYoutubeURL = WebHelper.ProcessYouTubeURL(path);

                        WebViewModel webVM = new WebViewModel
                        {
                            Address = isYoutubeURL.URL,
                            IsYoutubeEmbed = isYoutubeURL.IsYoutubeURL,
                            IsHyperLinkMedia = true,
                            Id = Guid.Empty,
                            PositionX = itemPos.X,
                            PositionY = itemPos.Y,
                            Width = 1920,   // Default Content Size
                            Height = 1080,   // Default Content Size
                            Scale = scale,
                            Rotation = rotation,
                            Library = AppInfo.Instance.CurrentLibraryVM,
                            LoadedFromFile = true
                        };

                        // Wire the new view model up to open native media 
                        if (AppInfo.Instance.CurrentApp == AppID.MONITOR_ROUND)
                        {
                            try
                            {
                                // In the MONITOR_ROUND app the web item gets a path in the
                                // document's folder, which lets it open native media; failures
                                // there are swallowed.
                                var root = Path.GetDirectoryName(this.ViewModel.AbsolutePath);
                                var hyperFilePath = Path.Combine(root, "Pitch_Hyperlink");
                                webVM.AbsolutePath = hyperFilePath;
                                webVM.SourceFileMissing = false;
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // The item is added only when the scatter view belongs to a stage or
                        // scribble sheet; any other DataContext drops it.
                        switch (scatterView.DataContext)
                        {
                            case StageViewModel stageVM:
                                {
                                    stageVM.Items.Add(webVM);
                                    webVM.IsFocused = true;
                                    break;
                                }
                            case ScribbleSheetViewModel scribbleVM:
                                {
                                    scribbleVM.Items.Add(webVM);
                                    webVM.IsFocused = true;
                                    break;
                                }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a media item to the shell's scatter view, "Scribble_ScatterView" in SCRIBBLE and
        /// "PART_ScatterView" otherwise, at a camera-adjusted position. When a previous placement
        /// was recorded and the item is not a sticky note, the override flags are set for
        /// AddScatterItemToScatterView.
        /// </summary>
        private void GenerateScatterItemFromFileHyperlink(MediaItemViewModel mivm)
        {
            if (this.GetVisualAncestor<UserControl>("ShellCV") is not UserControl control)
            {
                return;
            }

            ScatterView sc = null;
            if (AppInfo.Instance.CurrentApp == AppID.SCRIBBLE)
            {
                sc = VisualUtility.FindChild(control, "Scribble_ScatterView") as ScatterView;

                var pos = ScatterViewHelper.AdjustCameraPosition(sc, control.ActualWidth, control.ActualHeight, control.RenderSize.Width, control.RenderSize.Height);

                // Handle scribble override
                if ((ScatterViewHelper.LAST_SCRIBBLE_SCATTER_POS != null) &&
                    (ScatterViewHelper.LAST_SCRIBBLE_SCATTERITEM_BOUNDS != null) &&
                    !(mivm is StickyNoteViewModel))
                {
                    ScatterViewHelper.OVERRIDE_SCRIBBLE_POS_FLAG = true;
                    ScatterViewHelper.OVERRIDE_SCRIBBLE_SIZE_FLAG = true;
                }

                ScatterViewHelper.AddScatterItemToScatterView(pos, sc, mivm, null, null, null);
                return;
            }

            sc = VisualUtility.FindChild(control, "PART_ScatterView") as ScatterView;

            var pos2 = ScatterViewHelper.AdjustCameraPosition(sc, control.ActualWidth, control.ActualHeight, control.RenderSize.Width, control.RenderSize.Height);

            // Handle stage override
            if ((AppInfo.Instance.CurrentApp == AppID.STAGE1) &&
                (ScatterViewHelper.LAST_STAGE_SCATTER_POS != null) &&
                (ScatterViewHelper.LAST_STAGE_SCATTERITEM_BOUNDS != null) &&
                !(mivm is StickyNoteViewModel))
            {
                ScatterViewHelper.OVERRIDE_STAGE_POS_FLAG = true;
                ScatterViewHelper.OVERRIDE_STAGE_SIZE_FLAG = true;
            }

            ScatterViewHelper.AddScatterItemToScatterView(pos2, sc, mivm, null, null, null);
        }

        /// <summary>
        /// Gets the YouTube embed address.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <returns>The YouTube Url in embedded format.</returns>
        private string GetYouTubeEmbedAddress(string url)
        {
            if (url.IndexOf('=') == url.Length - 1)
            {
                return url;
            }

            string v;
            if (url.IndexOf('=') == url.LastIndexOf('='))
            {
                v = url.Substring(url.IndexOf('=') + 1);
            }
            else
            {
                v = url.Substring(url.IndexOf('=') + 1, url.IndexOf('&') - url.IndexOf('=') - 1);
            }

            // return the embedded url
            return YOUTUBEEMBEDADDRESS + v;
        }

        private void TogglePPTNotes_TouchUp(object sender, TouchEventArgs e)
        {
            // Touches promoted from the mouse are ignored, so a mouse click does not toggle twice.
            if (e.Device is MouseTouchDevice)
            {
                return;
            }

            this.TogglePPTNotes.IsChecked = this.TogglePPTNotes.IsChecked == true ? false : true;
            // The checked state is flipped and passed to the command; Subscribe is what makes a
            // ReactiveCommand's Execute actually run.
            this.ViewModel?.TogglePptNotesViewerCommand.Execute(this.TogglePPTNotes.IsChecked == true).Subscribe();
        }

        /// <summary>
        /// The window's "Root" grid, found on first use and cached; all zoom rectangles are
        /// measured relative to it.
        /// </summary>
        private Grid rootGrid;
        /// <summary>
        /// ZoomImage of the last zoom render, cleared on page change and in Dispose.
        /// </summary>
        private Image lastPageZoomImage;
        /// <summary>
        /// Page whose centring offsets are cached below; the offsets are recomputed only when
        /// CurrentPage differs from it.
        /// </summary>
        private int lastPageIndex;
        /// <summary>
        /// Half the space between the page container and the page image, i.e. the page's centring
        /// margin, cached per page.
        /// </summary>
        private double offsetX, offsetY;

        /// <summary>
        /// Renders the visible part of the current page at screen resolution from the backing PDF
        /// and lays it over the page as ZoomImage. Only fixed-aspect documents qualify. The visible
        /// region is the page's bounds in root-grid space clipped by the scatter item's bounds,
        /// then mapped into the flip view's crop element. The zoom image is hidden while the work
        /// runs and shown afterwards.
        /// </summary>
        public async void RenderZoomedPage()
        {
            // Only do work for pages which have a fixed aspect
            if (!this.IsFixedAspect)
            {
                return;
            }

            if ((this.ViewModel == null && this.xFlipView == null) ||
                (this.xFlipView.PART_CurrentItem == null || this.DocVisual == null || this.scatterViewItem == null))
            {
                return;
            }

            if (this.rootGrid is null)
            {
                this.rootGrid = Window.GetWindow(this)?.FindName("Root") as Grid;
            }

            if (this.rootGrid is null || this.xFlipView.Items is null || this.xFlipView.Items.Count <= 0)
            {
                return;
            }

            // CurrIndex is 1-based, so page 1 is item 0.
            DocPage page = this.xFlipView.Items[this.CurrIndex - 1] as DocPage;

            if (page is null)
            {
                return;
            }

            var xPage = page.xPage;
            if (xPage is null)
            {
                return;
            }

            var pageContainer = this.xFlipView.PART_CurrentItem;

            // Get DocumentViewer <--> Rootgrid transforms
            var cropSize = GetScreenSpaceBounds(this.rootGrid, xPage);

            var scatterItemScreenRect = GetScreenSpaceBounds(this.rootGrid, this.scatterViewItem);
            // The page area actually on screen is the part inside the scatter item's bounds.
            var clippedScreenRect = Rect.Intersect(cropSize, scatterItemScreenRect);


            // Both the full scatter item rect and the clipped rect are mapped into the crop
            // element's coordinates, so their ratio gives the scale corrections below.
            var clippedCropDebug = TransformRectFromAncestorToDescendant(this.rootGrid, this.xFlipView.PART_CropZoomedDebug, scatterItemScreenRect);
            var innerClippedRect = TransformRectFromAncestorToDescendant(this.rootGrid, this.xFlipView.PART_CropZoomedDebug, clippedScreenRect);

            if(page.ZoomImage == null)
            {
                return;
            }

            page.ZoomImage.Visibility = Visibility.Collapsed;
           
            // ensure source file is backed by a pdf
            var cacheFilePath = this.Source;
            // Zooming reads the same backing PDF as the page list, so a non-PDF source uses its
            // ".pdf" cache path.
            if (!this.Source.IsPdfFile())
            {
                cacheFilePath = this.Source.GetCacheFilePath(".pdf");
            }

            double zoomScaleX = 1, zoomScaleY = 1;

            // Rendering needs more than one pixel on both axes; a smaller visible area just shows
            // the zoom image again.
            if (clippedScreenRect.Width > 1 && clippedScreenRect.Height > 1)
            {
                // Only render new page offsets when changing pages
                if (this.lastPageIndex != this.ViewModel.CurrentPage)
                {
                    // Centring margin of the page inside its container, e.g. container 1000 wide
                    // and page 800 wide give 100.
                    this.offsetX = (pageContainer.ActualWidth - xPage.ActualWidth) / 2;
                    this.offsetY = (pageContainer.ActualHeight - xPage.ActualHeight) / 2;
                    this.lastPageIndex = this.ViewModel.CurrentPage;

                    if (this.lastPageZoomImage != null)
                    {
                        this.lastPageZoomImage.Source = null;
                    }
                }

                // Ratio of the clipped area to the whole scatter item area, applied below to the
                // bitmap's size.
                var scaleAdjustment = innerClippedRect.Width / clippedCropDebug.Width;

                var scaleAdjustmentHeight = innerClippedRect.Height / clippedCropDebug.Height;

                var clippedWidth = clippedScreenRect.Width;
                var clippedHeight = clippedScreenRect.Height;
                var previewWidth = page.xPage.ActualWidth;
                var previewHeight = page.xPage.ActualHeight;

                // How many page units one screen pixel spans, e.g. page 800 wide and a clipped
                // width of 400 give 2.
                zoomScaleX = previewWidth / clippedWidth;
                zoomScaleY = previewHeight / clippedHeight;

                // The region origin moves into page units after removing the centring margin, e.g.
                // inner X 300, margin 100 and zoom 2 give 100.
                var bitmapOffsetX = (innerClippedRect.X / (zoomScaleX)) - (this.offsetX / (zoomScaleX));
                var bitmapOffsetY = (innerClippedRect.Y / (zoomScaleY)) - (this.offsetY / (zoomScaleY));
                var bitmapWidth = (innerClippedRect.Width / zoomScaleX) / (scaleAdjustment);
                var bitmapHeight = (innerClippedRect.Height / zoomScaleY) / (scaleAdjustmentHeight);

                var scale = 1.0;
                if (this.scatterViewItem != null)
                {
                    // The inverse of the item's current scale counteracts that scale, so the
                    // bitmap, already rendered at screen size, is not enlarged again.
                    scale = 1 / this.scatterViewItem.CurrentScale;
                }

                // Ensure you call this method on the UI thread.
                BitmapSource renderedContent =
                    await global::PdfDocPageZoomHelper.RenderPdfPageAsync(
                        cacheFilePath,
                        (uint)(this.CurrIndex - 1),
                        new Windows.Foundation.Rect(bitmapOffsetX, bitmapOffsetY, bitmapWidth, bitmapHeight),
                        (uint)clippedScreenRect.Width,
                        (uint)clippedScreenRect.Height,
                        default(System.Threading.CancellationToken));

                this.lastPageZoomImage = page.ZoomImage;

                // The zoom image is placed at the clipped region's origin in the crop element's
                // space.
                page.TransTransform.X = innerClippedRect.X;
                page.TransTransform.Y = innerClippedRect.Y;
               
                page.ScaleTrans.ScaleX = page.ScaleTrans.ScaleY = scale;

                // The new bitmap replaces the old one only when the mapped region is more than one
                // pixel on at least one axis.
                if ((innerClippedRect.Width > 1) || (innerClippedRect.Height > 1))
                {
                    page.ZoomImage.Source = renderedContent;
                }
            }

            page.ZoomImage.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Converts a point through screen coordinates. PointToScreen throws when the element is
        /// not connected to a presentation source, and that gives (0,0).
        /// </summary>
        public Point TransformPointBetweenContainers(UIElement source, UIElement destination, Point pointInSource)
        {
            try
            {
                // Translate to screen space then translate into destination space.
                var screenPoint = source.PointToScreen(pointInSource);
                return destination.PointFromScreen(screenPoint);
            }
            catch (Exception)
            {
                // Point transformation of cropped point failed
                return new Point();
            }
        }

        /// <summary>
        /// Gets the visual element's screen-space bounds relative to a different UIElement.
        /// </summary>
        /// <param name="relativeTo">Reference UIElement (to compare with "element")</param>
        /// <param name="element">Intended to be a child UIElement of "relativeTo"</param>
        public static Rect GetScreenSpaceBounds(UIElement relativeTo, UIElement element)
        {
            // Returns a 1x1 rect at the origin when either element is null or element does not sit
            // under relativeTo.
            if (relativeTo == null || element == null || !element.IsDescendantOf(relativeTo))
            {
                return new Rect(0, 0, 1, 1);
            }

            var toRootTransform = element.TransformToVisual(relativeTo);
            var topLeft = toRootTransform.Transform(new Point(0, 0));
            // Only the top-left and bottom-right corners are mapped; Rect(Point, Point) orders
            // them, so the size stays positive even when the mapping flips an axis.
            var bottomRight = toRootTransform.Transform(new Point(element.RenderSize.Width, element.RenderSize.Height));
            var bounds = new Rect(topLeft, bottomRight);

            return bounds;
        }

        /// <summary>
        /// Transforms the given <paramref name="rect"/> from the coordinate space of the
        /// ancestor <see cref="UIElement"/> to the coordinate space of a descendant element.
        /// </summary>
        /// <param name="ancestor">The ancestor element (e.g. the Visual grid)</param>
        /// <param name="descendant">The descendant element (e.g. the pdf/content element within another element)</param>
        /// <param name="rect">The rect in ancestor's coordinate space (e.g. get the pdf/content element screen space bounds)</param>
        /// <returns>The transformed rect in the descendant's local coordinate space</returns>
        public static Rect TransformRectFromAncestorToDescendant(Visual ancestor, Visual descendant, Rect rect)
        {
            if (ancestor == null || descendant == null || !descendant.IsDescendantOf(ancestor))
            {
                return rect;
            }

            // Get the transform from the descendant to the ancestor
            var ancestorToDescendantTransform = descendant.TransformToAncestor(ancestor).Inverse;

            // Use the inverse transform to convert from ancestor's coords to descendant's coords
            if (ancestorToDescendantTransform != null)
            {
                // TransformBounds returns the axis-aligned box around the mapped rect.
                return ancestorToDescendantTransform.TransformBounds(rect);
            }
            else
            {
                throw new InvalidOperationException("No inverse transformation found.");
            }
        }


        /// <summary>
        /// Builds a rect from the current page's top-left, mapped into the page image, and a far
        /// corner pushed by the scatter content's translation. It returns Rect.Empty before the
        /// parts it needs exist, or when that far corner maps to negative coordinates. Width and
        /// height are taken directly from the far corner.
        /// </summary>
        private Windows.Foundation.Rect GetClippedContentBounds2()
        {
            // Only perform this work after being loaded, and not before.
            if (this.xFlipView == null || this.xFlipView.PART_CurrentItem == null || this.DocVisual == null || this.scatterViewItem == null || this.scatterViewItem.PART_Content == null)
            {
                return Windows.Foundation.Rect.Empty;
            }

            // Find the DocPage
            var docPage = this.xFlipView.Items[this.CurrIndex - 1] as DocPage;
            var bmpSrc = docPage.xPage;
            var docVisual = this.DocVisual;

            // Offset2
            // Get the top left point of the document visual
            var offset2 = new Point(0, 0);
            var absoluteTopLeftPos = docPage.xPage.TranslatePoint(offset2, this.xFlipView.PART_CurrentItem);
            offset2 = this.TransformPointBetweenContainers(docVisual, bmpSrc, absoluteTopLeftPos);

            // Offset3
            // Get the translation of the scatter view item (as it can be repositioned by user)
            var scatterTranslationMatrix = ((this.scatterViewItem.PART_Content).RenderTransform as MatrixTransform).Matrix;
            var offset3 = this.TransformPointBetweenContainers(docVisual, bmpSrc, new Point(docVisual.ActualWidth + scatterTranslationMatrix.OffsetX, docVisual.ActualHeight + scatterTranslationMatrix.OffsetY));

            if (offset3.X < 0 || offset3.Y < 0)
            {
                return Windows.Foundation.Rect.Empty;
            }

            return new Windows.Foundation.Rect(offset2.X, offset2.Y, offset3.X, offset3.Y);
        }

        /// <summary>
        /// Returns the child's placement from its MatrixTransform, using M11 as the scale on both
        /// axes; parent is not read. Offset (10,20), size 100x50 and M11 2 give (10,20,200,100). A
        /// non-matrix transform yields a zero-sized rect at the origin.
        /// </summary>
        public Rect GetIntersectionBounds(UIElement parent, UIElement child)
        {
            if (child.RenderTransform is not MatrixTransform mt)
            {
                return new Rect();
            }

            Matrix m = mt.Matrix;
            var p1 = new Point(0, m.OffsetY);
            var p2 = new Point(0, m.OffsetY + child.RenderSize.Height * m.M11);
            var p3 = new Point(m.OffsetX, 0);
            var p4 = new Point(m.OffsetX + child.RenderSize.Width * m.M11, 0);

            double minX = Math.Min(p3.X, p4.X);
            double maxX = Math.Max(p3.X, p4.X);

            double minY = Math.Min(p1.Y, p2.Y);
            double maxY = Math.Max(p1.Y, p2.Y);

            Rect childRect = new Rect(minX, minY, maxX - minX, maxY - minY);

            return childRect;
        }
    }
}
