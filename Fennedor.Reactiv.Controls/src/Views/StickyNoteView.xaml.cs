/*
 * A WPF control that shows a sticky note over an ink canvas, keeping its text, background colour
 * and ink strokes in a zip archive at the view model's AbsolutePath. On first activation it wires
 * reactive subscriptions, which stay in one CompositeDisposable across later activations:
 * line-count changes resize the note, the selected swatch tints the background and title bar, and
 * EditTextMode switches the text box between editable and read-only. Saving happens after a quiet
 * period following stroke changes, on leaving edit mode with unsaved changes, after clearing, and
 * once after loading. Each save first snapshots the view for a cached PNG thumbnail. Touch,
 * stylus, mouse and keyboard-focus handlers decide when text editing starts and ends. The view
 * disposes itself on a workspace-leaving message, or on deactivation when the note was removed or
 * the workspace is no longer shown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using IO = Fennedor.Helpers.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Input;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Controls.Behaviors;
using Fennedor.Reactiv.Controls.Services;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    public partial class StickyNoteView : UserControl, IViewFor<StickyNoteViewModel>, IActivatableView, IEnableLogger, IDoubleTapHandler, IDisposable
    {
        /// <summary>
        /// Dependency property behind ViewModel, with a null default, so the view model can be set
        /// through WPF binding as well as in code.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(StickyNoteViewModel), typeof(StickyNoteView),
                new PropertyMetadata(null));

        public StickyNoteViewModel ViewModel
        {
            get => (StickyNoteViewModel) GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Explicit IViewFor implementation for ReactiveUI; the setter casts, so assigning an
        /// object of another type throws InvalidCastException.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (StickyNoteViewModel) value;
        }

        /// <summary>
        /// Required by IDoubleTapHandler; no code in this class reads or writes it directly, and
        /// the view passes itself to DoubleTapHelper.IsDoubleTap in PrevPointerUp.
        /// </summary>
        public DoubleTapHelper.TouchInfo lastTap { get; set; }

        /// <summary>
        /// Owns every long-lived subscription. Dispose disposes it and then sets it to null, so any
        /// later call to Dispose does nothing.
        /// </summary>
        CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Acts as a debounce: each ScribbleAutosaveObservable signal restarts it, and a tick stops
        /// it and saves, so a burst of stroke changes produces one save after
        /// STICKYNOTEAUTOSAVEINTERVALSECONDS of quiet.
        /// </summary>
        private DispatcherTimer autoSaveTimer = new DispatcherTimer();
        /// <summary>
        /// Added to the bottom of the ink bounds when checking whether the ink reaches below the
        /// text's new height.
        /// </summary>
        public static readonly int TEXTBOXTOTALPADDING = 10;
        /// <summary>
        /// Added to the ink's bottom plus the first grid row's height to get the height the ink
        /// needs when the note shrinks.
        /// </summary>
        public static readonly int INKBOUNDSPADDING = 5;
        public static readonly double STICKYNOTEAUTOSAVEINTERVALSECONDS = 4.0;

        private ToolsViewModel toolbar;
        /// <summary>
        /// Metadata written to the .json entry; only BackgroundColour is set, just before each
        /// write.
        /// </summary>
        private StickyNoteModel stickyNoteData = new StickyNoteModel();
        private ScatterViewItem scatterParent;
        private Viewbox overlayToolbar;
        /// <summary>
        /// Two-way binding between the view model's Strokes and the ink canvas strokes; it is also
        /// added to disposables.
        /// </summary>
        private IReactiveBinding<StickyNoteView, (object left, bool right)> strokesBinding;
        private double modelLineHeight;
        /// <summary>
        /// WhenActivated can run many times, but the setup it guards must run once, because those
        /// subscriptions live in disposables rather than in the per-activation set.
        /// </summary>
        private bool initComplete;
        /// <summary>
        /// Background used while editing text; the swatch subscription always sets it to white.
        /// </summary>
        private Color HighlightColour;
        /// <summary>
        /// Latest snapshot from PrepareThumbnail; null when capture failed, in which case
        /// SaveStickyNote skips the thumbnail write.
        /// </summary>
        private BitmapSource updatedThumbnail;
        /// <summary>
        /// One-shot subscription to InitBgColour. Its own callback disposes it once a
        /// non-transparent colour arrives, and Dispose also clears it.
        /// </summary>
        private IDisposable tempDisp;
        /// <summary>
        /// Number of non-stylus contacts currently down: incremented on pointer down, decremented
        /// on pointer up, and reset to 0 when keyboard focus is lost. An unpinned note leaves edit
        /// mode when this drops below 1.
        /// </summary>
        private int touchCount = 0;

        
        public StickyNoteView()
        {
            this.InitializeComponent();

            // Mirrors ViewModel into DataContext, so XAML bindings follow whichever view model is
            // assigned.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            // Leaving the workspace tears down the whole view. The call is marshalled to the UI
            // thread because Dispose stops a DispatcherTimer and detaches UI event handlers.
            MessageBus.Current.Listen<LeavingWorkspaceEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x => { Dispose(); })
                .DisposeWith(disposables);
            
            // Runs on every activation. The initComplete block runs once, while the focus hook and
            // the teardown check are registered again each time into waDisposables.
            this.WhenActivated(waDisposables =>
            {
                // Assumes a view model is already assigned when the view activates;
                // AnnotationViewModel is read from it without a null check.
                var vm = this.ViewModel;
                var annotationViewModel = vm.AnnotationViewModel; 

                // Strictly adhere to ReactiveUI.  Do not implement any code to be ran before this if block!!!
                if (!this.initComplete)
                {
                    autoSaveTimer.Tick += new EventHandler(AutoSaveTimer_Tick);
                    autoSaveTimer.Interval = TimeSpan.FromSeconds(STICKYNOTEAUTOSAVEINTERVALSECONDS);

                    // The annotation layer is told ink saving is unsupported; this note writes its
                    // strokes into its own archive through SaveInk.
                    annotationViewModel.IsInkSaveSupported = false;

                    // The hosting ScatterViewItem is needed for pinning checks in PrevPointerUp
                    // and for turning manipulation off and on around text editing.
                    this.scatterParent = Util.GetVisualAncestor<ScatterViewItem>(this);

                    this.strokesBinding = this
                        .Bind(vm, x => x.Strokes, x => x.PART_InkCanvas.Strokes)
                        .DisposeWith(disposables);

                    // Stop followed by Start resets the timer's interval, so only the last signal
                    // in a burst leads to a tick.
                    vm.ScribbleAutosaveObservable
                        .Subscribe(x =>
                        {
                            this.autoSaveTimer.Stop();
                            this.autoSaveTimer.Start();
                        })
                        .DisposeWith(disposables);

                    vm.IsZoomable = false;

                    // An InitialHeight below 1 counts as unset, and the current Height becomes the
                    // baseline collapsed height used for shrinking and clearing.
                    if (vm.InitialHeight < 1)
                    {
                        vm.InitialHeight = vm.Height;
                    }

                    this.modelLineHeight = vm.InitialHeight * .9;

                    // Skip(1) drops the value WhenAnyValue emits on subscribe. Later line counts
                    // grow the note to fit the text, or shrink it, but never below the baseline or
                    // below the ink.
                    vm.WhenAnyValue(x => x.LineCountProperty)
                        .Skip(1) // This ignores the initial loading of the Sticky Note.  
                        .Subscribe(updatedLineCount =>
                        {
                            var lineHeight = TextBlock.GetLineHeight(StickyNoteTextbox);
                            
                            // Two spare lines are kept below the text. For example, 3 lines at a
                            // line height of 20 give (3 + 2) × 20 = 100, and a top padding of 5
                            // makes 105.
                            var newHeight = (updatedLineCount + 2) * lineHeight;

                            var padding = StickyNoteTextbox.Padding.Top;

                            newHeight += padding;

                            // Height currently available to text while editing: the note height
                            // minus the title row and the top padding.
                            var currentEditModeHeight = vm.Height - TopBorderRow.Height.Value - padding;

                            var currentSleepingHeight = vm.InitialHeight - TopBorderRow.Height.Value;
                            
                            // Grow case. With Height 100 and a 30 title row, 70 is available; a
                            // newHeight of 105 exceeds it, so Height becomes 105.
                            if (newHeight > vm.Height - this.TopBorderRow.Height.Value) //exceeds the total line height 
                            {
                                vm.Height = newHeight;
                            }
                            
                            // Shrink case. The target is the larger of the text height and the
                            // baseline, and the baseline is first raised to cover the ink when the
                            // ink reaches below the text.
                            if(newHeight < currentEditModeHeight)
                            {
                                // For an empty StrokeCollection, GetBounds returns Rect.Empty,
                                // whose Bottom is negative infinity, so the ink check below fails
                                // and only text and baseline decide the height.
                                var bounds = vm.Strokes.GetBounds();
                                
                                if (bounds.Bottom + TEXTBOXTOTALPADDING > newHeight)
                                {
                                    var currentModelHeight = currentSleepingHeight;
                                    var inkHeight = bounds.Bottom + StickyNoteGrid.RowDefinitions.FirstOrDefault().ActualHeight + INKBOUNDSPADDING; //Top padding on the stickyNote
                                    
                                    currentSleepingHeight = Math.Max(currentModelHeight, inkHeight);
                                }
                                // For example, a baseline of 70, ink needing 90 and text needing
                                // 60 give Height 90.
                                vm.Height = Math.Max(currentSleepingHeight, newHeight);
                            }
                        })
                        .DisposeWith(disposables);

                    vm.IsScreenShotSupported = false;

                    this.toolbar = Locator.Current.GetService<ToolsViewModel>();

                    vm.IsStickyNote = true;

                    // Exposes saving as a command. Save itself returns early while a save is
                    // running, during text editing, or when IO is not allowed.
                    vm.SaveStickyNoteCommand = ReactiveCommand.CreateFromTask(async () => { await Save(); })
                        .DisposeWith(disposables);

                    // Notes not imported from the canvas load from their archive here. Imported
                    // notes register the text handler in StickyNoteCanvasLoaded instead.
                    if (!vm.ImportedDataFromCanvas)
                    {
                        // The first value, false, is ignored. Once loading finishes, the current
                        // line count is pushed, which resizes the note, and the note is saved.
                        vm.WhenAnyValue(x => x.FinishedLoadingFromFile).Subscribe(async loaded =>
                        {
                            if (!loaded)
                            {
                                return;
                            }

                            this.RegisterNewTextHandler();
                            await Save();
                        }).DisposeWith(disposables);

                        // A note whose file does not exist yet reads nothing and still finishes loading.
                        this.LoadStickyNoteAsync().ContinueWith(loaded => UIThreadHelper.Run(() =>
                        {
                            // LoadStickyNoteAsync catches its own IO and zip errors and returns
                            // whatever it read so far, so either element may be null.
                            var (noteText, noteModel) = loaded.Result;
                            if (noteText != null)
                            {
                                // Text read back is no edit: the first save below writes the note once.
                                vm.IsSynchronizing = true;
                                vm.TextNote = noteText;
                                vm.IsSynchronizing = false;
                            }

                            if (noteModel != null)
                            {
                                // Feeds the InitBgColour subscription below, which selects the
                                // matching swatch.
                                vm.InitBgColour = noteModel.BackgroundColour;
                            }

                            // Triggers the FinishedLoadingFromFile subscription above, which
                            // registers the line count and saves.
                            vm.FinishedLoadingFromFile = true;
                        }));
                    }

                    this.tempDisp = vm.WhenAnyValue(x => x.InitBgColour).ObserveOn(RxApp.MainThreadScheduler).Subscribe(x =>
                    {
                        // Transparent black counts as "not loaded yet"; the first other value is
                        // applied and the subscription is dropped.
                        if (x != Color.FromArgb(0,0,0,0)) //ensures that the colour has loaded in first from the annotationViewModel
                        {
                            //Finder the color in the colour swatch list
                            this.LoadBackgroundColour(x);
                            this.tempDisp.Dispose(); //Only should be performed to the first time loading up.
                        }
                    }); 
                    
                    // A cached PNG next to the cache path means a thumbnail already exists, so no
                    // snapshot is needed at activation.
                    if (vm.AbsolutePath != null)
                    {
                        var cachePath = ReactivSuite.GetCacheFilePath(vm.AbsolutePath, ".png");
                        vm.HasPermanentThumb = IO.File.Exists(cachePath);
                    }

                    var relative = AppInfo.Instance.CurrentPresentation.RootProjectPaths[0] + vm.RelativePath;

                    // Queued at Background priority, which is below render priority, so the
                    // snapshot runs after pending layout and rendering. The conditions are checked
                    // again inside because they may change before the queued work runs.
                    if (!vm.HasPermanentThumb)
                    {
                        Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(async () =>
                        {
                            if (this.ViewModel.AbsolutePath != null && this.ViewModel.HasPermanentThumb == false)
                            {
                                await Task.Delay(10);
                                await this.PrepareThumbnail();
                                await this.OverwriteThumbImage();
                                this.ViewModel.HasThumbnail = true;
                                this.ViewModel.HasPermanentThumb = true;
                            }
                        }));
                    }

                    // Swatch selection sets the view model's background and derives a darker title
                    // bar from the same colour.
                    annotationViewModel.WhenAnyValue(x => x.SelectedStickyNoteBackgroundColour)
                        .Subscribe(bgColour =>
                        {
                            // Set the VM (calculations)
                            vm.BackgroundColour = bgColour.Color;

                            // Each channel is lowered by 75 and clamped at 0; for example, a
                            // swatch of (255, 240, 60) gives a title bar of (180, 165, 0).
                            const int DIFF_FOR_TITLE = 75;

                            TitleBarBg.Background = new SolidColorBrush(Color.FromRgb(
                                (byte) Math.Max(bgColour.Color.R - DIFF_FOR_TITLE, 0),
                                (byte) Math.Max(bgColour.Color.G - DIFF_FOR_TITLE, 0),
                                (byte) Math.Max(bgColour.Color.B - DIFF_FOR_TITLE, 0)));

                            HighlightColour = Colors.White;
                        })
                        .DisposeWith(disposables);

                    // Skip(1) ignores the current value on subscribe. Because Save returns early
                    // while EditTextMode is true, leaving edit mode is where text edits get
                    // written: a pending autosave is stopped and a save runs if IsDirty.
                    vm.WhenAnyValue(x => x.EditTextMode)
                        .Skip(1)
                        .Subscribe(async editTextModeEngaged =>
                        {
                            if (editTextModeEngaged)
                            {
                                EnableEditMode();
                            }
                            else
                            {
                                DisableEditMode();

                                if (vm.IsDirty)
                                {
                                    this.autoSaveTimer?.Stop();
                                    await Task.Delay(10);
                                    await this.Save();
                                }
                            }
                        })
                        .DisposeWith(disposables);

                    // Clearing empties the text, resets the height to the baseline minus the title
                    // row, and then saves, so the archive no longer holds the old text.
                    annotationViewModel.ClearStrokesObservable
                        .Subscribe(async (_) =>
                        {
                            vm.TextNote = string.Empty;
                            vm.Height = vm.InitialHeight - this.TopBorderRow.Height.Value;

                            await Task.Delay(20);
                            await Save();
                        })
                        .DisposeWith(disposables);

                    // In LiveAppSuite the annotation edit mode, scatter full screen and pen
                    // selection are turned off for this note.
                    if (AppInfo.Instance.CurrentApp == AppID.LiveAppSuite)
                    {
                        annotationViewModel.IsEditModeSupported = false;
                        annotationViewModel.IsScatterFullScreenSupported = false;
                        annotationViewModel.IsPenSelectSupported = false;
                    }

                    vm.OriginalSize = new Size(vm.Width, vm.Height);

                    this.scatterParent = Util.GetVisualAncestor<ScatterViewItem>(this);

                    // The overlay toolbar's touch handler is detached in Dispose. A missing
                    // ScatterViewItem ancestor would throw here.
                    overlayToolbar = scatterParent.ScribbleOverlayControl.ToolBar;
                    overlayToolbar.PreviewTouchDown += ToolBar_PreviewTouchDown;

                    vm.OriginalSize = new Size(vm.Width, vm.Height);

                    overlayToolbar = scatterParent.ScribbleOverlayControl.ToolBar;

                    this.initComplete = true;
                }
                
                // Re-created on each activation, so the refocus hook follows the current logical
                // parent.
                InitializeFocus()
                    .DisposeWith(waDisposables);

                // On deactivation the view keeps its subscriptions if the note still exists and
                // the workspace is shown, so they survive reactivation. Otherwise the view is
                // fully disposed.
                Disposable
                    .Create(() =>
                    {
                        var appService = Locator.Current.GetService<IShellContentViewModel>();

                        if (!vm.WasRemoved && appService.InWorkspace)
                        {
                            return;
                        }

                        Dispose();
                    })
                    .DisposeWith(waDisposables);
            }, null).DisposeWith(disposables);
        }

        /// <summary>
        /// When the logical parent host gains keyboard focus, focus moves to this view. It returns
        /// Disposable.Empty when the parent is not that host type, so callers can always dispose
        /// the result.
        /// </summary>
        private IDisposable InitializeFocus()
        {
            var scribbleSheetViewModelHost = LogicalTreeHelper.GetParent(this) as Fennedor.Controls.ViewModelViewHost;

            if (scribbleSheetViewModelHost == null)
            {
                return Disposable.Empty;
            }

            return scribbleSheetViewModelHost.WhenAnyValue(x => x.IsKeyboardFocused)
                .Where(x => x)
                .Subscribe(x => { this.Focus(); });
        }

        /// <summary>
        /// Stopping first makes each restart produce a single tick; the save then runs under the
        /// active user's impersonation.
        /// </summary>
        private async void AutoSaveTimer_Tick(object sender, EventArgs e)
        {
            this.autoSaveTimer?.Stop();
            await AutoSaveStickyNote();
        }
        
        private async Task AutoSaveStickyNote()
        {
            await AppInfo.Instance.ActiveUser.Impersonate(async () => { await Save(); });
        }

        /// <summary>
        /// Reads the archive on the thread pool. It returns (null, null) when the file is missing
        /// or unreadable, and it matches entries by extension, so if several share one, the last
        /// read wins. The path is read before Task.Run, on the calling thread.
        /// </summary>
        public Task<Tuple<string, StickyNoteModel>> LoadStickyNoteAsync()
        {
            StickyNoteModel stickyNoteOut = null;
            string noteTextOut = null;
            var zipFilePath = ViewModel.AbsolutePath;

            return Task.Run(async () =>
            {
                if (IO.File.Exists(zipFilePath))
                {
                    try
                    {
                        // FileShare.ReadWrite lets the archive be opened while another handle,
                        // such as a save in progress, has it open for writing.
                        using (FileStream zipToOpen = new FileStream(zipFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            using (var archive = new ZipArchive(zipToOpen, ZipArchiveMode.Read))
                            {
                                foreach (var entry in archive.Entries)
                                {
                                    if (ReactivSuite.IsTxtFile(entry.FullName))
                                    {
                                        using (StreamReader reader = new StreamReader(entry.Open()))
                                        {
                                            noteTextOut = reader.ReadToEnd();
                                        }
                                    }

                                    if (entry.FullName.EndsWith(".json"))
                                    {
                                        using (StreamReader reader = new StreamReader(entry.Open()))
                                        {
                                            var dataRes = await JsonHelper.ReadFromFileStreamAsync<StickyNoteModel>(reader);
                                            if (dataRes.Successful)
                                            {
                                                stickyNoteOut = dataRes.Data;
                                            }
                                        }
                                    }

                                    if (entry.FullName.EndsWith(".sc"))
                                    {
                                        using (Stream entryStream = entry.Open())
                                        {
                                            // The StrokeCollection is built and assigned on the UI
                                            // thread. Awaiting keeps the entry stream open until
                                            // deserialising finishes.
                                            await UIThreadHelper.RunAsync(() =>
                                            {
                                                StrokeCollection inkStrokes = new StrokeCollection(entryStream);
                                                this.ViewModel.Strokes = inkStrokes;
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                return new Tuple<string, StickyNoteModel>(noteTextOut, stickyNoteOut);
            });
        }


        /// <summary>
        /// Finds the swatch equal to the saved colour, tints the title bar and selects it;
        /// selecting triggers the swatch subscription, which sets the view model background. With
        /// no match, nothing changes.
        /// </summary>
        private void LoadBackgroundColour(Color initialBgColour)
        {
            //run it through the list here, for the time being.
            foreach (var colourSwatch in this.ViewModel.AnnotationViewModel.StickyNoteBackgroundColours)
            {
                
                if (colourSwatch.Color == initialBgColour)
                {
                    const int diffForTitle = 75;
                    TitleBarBg.Background = new SolidColorBrush(Color.FromRgb(
                        (byte) Math.Max(colourSwatch.Color.R - diffForTitle, 0),
                        (byte) Math.Max(colourSwatch.Color.G - diffForTitle, 0),
                        (byte) Math.Max(colourSwatch.Color.B - diffForTitle, 0))
                    );
                    
                    this.ViewModel.AnnotationViewModel.SelectedStickyNoteBackgroundColour = colourSwatch;
                }
            }
        }



       

        /// <summary>
        /// Rewrites the note's archive at path, or at AbsolutePath when path is null, with three
        /// entries named after the note Id: .txt text, .json metadata and .sc ink. It returns
        /// silently without an annotation view model or when the source file is missing; other
        /// errors are logged and rethrown.
        /// </summary>
        private async Task SaveStickyNote(string path = null)
        {
            try
            {
                if (this.ViewModel.AnnotationViewModel == null)
                {
                    return;
                }

                if (this.ViewModel.SourceFileMissing)
                {
                    return;
                }

                await Fennedor.Helpers.IO.Workspace.Impersonate(async () =>
                {
                    var filename = $"{ViewModel.Id}.txt";
                    var filename_strokes = $"{ViewModel.Id}.sc";
                    var filename_metadata = $"{ViewModel.Id}.json";
                    string absolutePath = null;

                    if (path == null)
                    {
                        absolutePath = ViewModel.AbsolutePath;
                    }
                    else
                    {
                        absolutePath = path;
                    }
                    
                    // Create the .stickynote here!
                    if (!IO.File.Exists(absolutePath))
                    {
                        // An empty file is created so FileMode.Open succeeds; ZipArchive in Update
                        // mode treats a zero-length stream as a new, empty archive.
                        await IO.File.WriteAllTextAsync(absolutePath, "");
                    }

                    // The archive owns this stream and closes it when the using block ends.
                    FileStream zipToOpen = new FileStream(absolutePath, FileMode.Open);

                    using (var archive = new ZipArchive(zipToOpen, ZipArchiveMode.Update))
                    {
                        // Clear any existing entries in the archive
                        foreach (var currentEntry in archive.Entries.ToList())
                        {
                            // Every save rewrites all entries, so none from an earlier save
                            // remain. ToList copies the entries first, because deleting while
                            // enumerating the live collection would fail.
                            currentEntry.Delete();
                        }

                        var entry = archive.CreateEntry(filename);
                        var entryMetadata = archive.CreateEntry(filename_metadata);
                        var entry_strokes = archive.CreateEntry(filename_strokes);

                        using (StreamWriter writer = new StreamWriter(entry.Open()))
                        {
                            writer.Write(this.ViewModel.TextNote);
                        }

                        // SAVE STICKY NOTE DATA HERE!!!!
                        using (StreamWriter metadataWriter = new StreamWriter(entryMetadata.Open()))
                        {
                            // Only the selected swatch colour is stored in the metadata.
                            this.stickyNoteData.BackgroundColour = this.ViewModel.AnnotationViewModel.SelectedStickyNoteBackgroundColour.Color;

                            await JsonHelper.WriteToFileStreamAsync(metadataWriter, this.stickyNoteData);
                        }

                        // Save the Ink WITHIN the same zip
                        if (await this.SaveInk(entry_strokes.Open(), absolutePath))
                        {
                            // The workspace sync runs only when the ink was written; SaveInk
                            // closes the entry stream either way.
                            await IO.Workspace.SyncFileAsync(absolutePath);
                        }
                    }

                    zipToOpen = null;

                    // Only if we auto-save, do we need to re-save the thumbnail.
                    if (path != null || this.updatedThumbnail == null)
                    {
                        return;
                    }

                    // Writes the snapshot taken by PrepareThumbnail in Save.
                    await this.OverwriteThumbImage();
                });
            }
            catch (Exception e)
            {
                LogHost.Default.Error(e, "Could not save Sticky Note");
                // Rethrown so Save can see the failure: Save resets IsSaving but leaves IsDirty
                // set.
                throw;
            }
        }

        /// <summary>
        /// Serialises the strokes in Ink Serialized Format on the thread pool. The collection is
        /// captured on the calling thread, failures are logged and return false, and the stream is
        /// always closed.
        /// </summary>
        private async Task<bool> SaveInk(Stream inkPathFileStream, string fileName)
        {
            StrokeCollection inkCollection = this.ViewModel.Strokes;
            return await Task.Run(() =>
            {
                try
                {
                    inkCollection.Save(inkPathFileStream);
                    return true;
                }
                catch (Exception e)
                {
                    LogHost.Default.Error(e, "Could not save Sticky Notes strokes");
                    return false;
                }
                finally
                {
                    if (inkPathFileStream != null)
                    {
                        inkPathFileStream.Close();
                    }
                }
            });
        }
        
        /// <summary>
        /// Returns early when there is no view model, a save is running, text is being edited, or
        /// IO is disallowed. It snapshots before writing, and clears IsDirty only when
        /// SaveStickyNote succeeds.
        /// </summary>
        private async Task Save()
        {
            var vm = this.ViewModel;

            if (vm == null)
            {
                return;
            }

            // IsSaving is set before the first await, so a second call arriving on the UI thread
            // while a save is in flight returns at once.
            if (vm.IsSaving)
            {
                return;
            }

            if (vm.EditTextMode)
            {
                return;
            }

            if (!vm.CanExecuteIO)
            {
                return;
            }

            vm.IsSaving = true;
            await PrepareThumbnail();
            try
            {
                await SaveStickyNote();
            }
            catch (Exception)
            {
                vm.IsSaving = false;
                return;
            }
            vm.IsSaving = false;
            vm.IsDirty = false;
        }

        /// <summary>
        /// Writes the latest snapshot as a PNG into a cache directory derived from the note's
        /// folder, under the note's file name. Errors during the write are swallowed.
        /// </summary>
        public async Task OverwriteThumbImage()
        {
            if (string.IsNullOrWhiteSpace(this.ViewModel.AbsolutePath))
            {
                this.Log().Error("OverwriteThumbImage() -> this.ViewModel.AbsolutePath was empty");
                return;
            }

            var cacheDirectory = IO.Util.CreateCacheName(Path.GetDirectoryName(this.ViewModel.AbsolutePath.ToString()));
            var fileValue = Path.GetFileName(this.ViewModel.AbsolutePath.ToString());
            var thumbFile = Path.Combine(cacheDirectory, fileValue);

            // The write is attempted only when the cache directory exists or could be created.
            var destinationExists = await FileHelper.EnsureCacheDirectoryAsync(this, cacheDirectory);

            if (destinationExists)
            {
                try
                {
                    await Fennedor.Helpers.IO.Workspace.Impersonate(async () =>
                    {
                        // !!!!!!!!!!! dont remove this
                        await Task.Delay(100); // If thumbnail used to be generated, must do it here.
                        await ImageHelper.SaveAsPngAsync(this.updatedThumbnail, thumbFile);
                        // Tells the view model the cached thumbnail has changed.
                        this.ViewModel.RefreshThumb();
                    });
                }
                catch (Exception e)
                {
                }
            }
        }

        private async Task PrepareThumbnail()
        {
            this.updatedThumbnail = await GetSnapshot();
        }

        /// <summary>
        /// Returns null on failure, which makes SaveStickyNote skip the thumbnail.
        /// </summary>
        private async Task<BitmapSource> GetSnapshot()
        {
            try
            {
                return await ImageHelper.TakeSnapshot(this, 0);
            }
            catch (Exception e)
            {
                return null;
            }
        }
        
        private void PrevTouchDown(object sender, TouchEventArgs e)
        {
            HandleReactivPointerDown(new ReactivPointerArgs(e));
        }
        
        /// <summary>
        /// Only genuine stylus devices are forwarded; touch also raises stylus events, and those go
        /// through the touch handler.
        /// </summary>
        private void PrevStylusDown(object sender, StylusEventArgs e)
        {
            if (InputHelpers.IsStylus(e.StylusDevice))
            {
                HandleReactivPointerDown(new ReactivPointerArgs(e));
            }
            
        }
        
        /// <summary>
        /// A stylus, a right mouse press, or annotation edit mode ends text editing and unpins the
        /// note. Any other contact is counted, so a touch down moves touchCount from 0 to 1.
        /// </summary>
        private void HandleReactivPointerDown(ReactivPointerArgs e)
        {
            if (InputHelpers.IsStylus(e.StylusDevice) || (e.PointerType == ReactivPointerArgs.EventType.Mouse && e.RightButton is MouseButtonState.Pressed) || ViewModel.AnnotationViewModel.EditMode)
            {
                var vm = ViewModel;
                if (vm != null)
                {
                    vm.IsBeingPinned = false;
                    vm.EditTextMode = false;
                }
            }
            else
            {
                touchCount += 1;
            }
        }
        
        private void PrevTouchUp(object sender, TouchEventArgs e)
        {
            PrevPointerUp(new ReactivPointerArgs(e));
        }

        private void PART_InkCanvas_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            PrevPointerUp(new ReactivPointerArgs(e));
        }

        /// <summary>
        /// Only stylus events from touch devices are forwarded here.
        /// </summary>
        private void PART_InkCanvas_PreviewStylusUp(object sender, StylusEventArgs e)
        {
            if (InputHelpers.IsTouch(e.StylusDevice))
            {
                PrevPointerUp(new ReactivPointerArgs(e));
            }
        }
        /// <summary>
        /// On a pinned note outside annotation edit mode, a double tap starts text editing.
        /// Otherwise editing ends once the last contact lifts: for example, two fingers down make
        /// touchCount 2, and the first lift leaves 1, so edit mode stays until the second lift.
        /// </summary>
        private void PrevPointerUp(ReactivPointerArgs e)
        {
            if (InputHelpers.IsStylus(e.StylusDevice))
            {
                // Stylus input automatically invokes touch down/touch up
                // Ignore it altogether
                return;
            }
            
            touchCount -= 1;
            
            var vm = ViewModel;
            
            if (vm == null)
            {
                return;
            }
            
            if (this.scatterParent.IsPinned && !ViewModel.AnnotationViewModel.EditMode)
            {
                if (DoubleTapHelper.IsDoubleTap(this, e))
                {
                    vm.EditTextMode = true;
                }
            }
            else if (touchCount < 1)
            {
                vm.EditTextMode = false;
            }
        }
        
        
        /// <summary>
        /// A touch on the overlay toolbar during text editing is reported to the sheet through
        /// ScatterItemsTouched.
        /// </summary>
        private void ToolBar_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            if (this.ViewModel.EditTextMode == true)
            {
                var sheet = Util.GetVisualAncestor<ScribbleSheet>(this);
                sheet.ScatterItemsTouched = true;
            }
        }

        /// <summary>
        /// Records that the title bar is touched while editing; EnableEditMode clears this flag.
        /// </summary>
        private void TitleBarTouchEnter(object sender, TouchEventArgs e)
        {
            if (ViewModel.EditTextMode == true)
            {
                ViewModel.IsHoldingTitleBar = true;
            }
        }

        /// <summary>
        /// Order matters: the highlight is applied, scatter manipulation is turned off so touches
        /// reach the text box, the note is pinned, and the text box is focused and made editable.
        /// It returns early without a view model or when the source file is missing.
        /// </summary>
        private void EnableEditMode()
        {
            var vm = this.ViewModel;

            if (vm == null)
            {
                return;
            }

            if (this.ViewModel.SourceFileMissing)
            {
                return;
            }

            vm.BackgroundColour = HighlightColour;
            StickyNoteTextbox.BorderThickness = new Thickness(2);
            scatterParent.IsManipulationEnabled = false;
            vm.IsBeingPinned = false;
            vm.IsPinned = true;
            vm.DisableControls = true;
            vm.EditTextMode = true;
            StickyNoteTextbox.Focus();
            vm.IsHoldingTitleBar = false;
            StickyNoteTextbox.IsReadOnly = false;

            var playerSettings = Locator.Current.GetService<PlayerSettings>();

            if (playerSettings != null && playerSettings.EnableOnScreenKeyboard)
            {
                var oskService = Locator.Current.GetService<OnScreenKeyboardService>();

                if (oskService != null)
                {
                    // Focus is applied again at Background priority before the on-screen keyboard
                    // is shown. Each focus call is wrapped separately, so a failure in one does
                    // not stop the keyboard from appearing.
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        try
                        {
                            StickyNoteTextbox.Focus();
                        }
                        catch
                        {
                        }

                        try
                        {
                            Keyboard.Focus(StickyNoteTextbox);
                        }
                        catch
                        {
                        }

                        oskService.ShowKeyboard();
                    }));
                }
            }
        }

        /// <summary>
        /// Needs a view model, an annotation view model and a selected swatch, and does nothing
        /// without all three. It restores the swatch colour, removes borders, re-enables
        /// manipulation, makes the text box read-only and moves focus to the view.
        /// </summary>
        private void DisableEditMode()
        {
            var vm = this.ViewModel;
            var aVM = vm?.AnnotationViewModel;
            var bg = aVM?.SelectedStickyNoteBackgroundColour;

            if (vm == null || aVM == null || bg == null)
            {
                return;
            }

            // Remove highlight effect
            vm.BackgroundColour = bg.Color;
            vm.BorderThickness = 0;
            StickyNoteTextbox.BorderThickness = new Thickness(0);

            if (this.scatterParent != null)
            {
                scatterParent.IsManipulationEnabled = true;
            }

            vm.EditTextMode = false;
            StickyNoteTextbox.IsReadOnly = true;
            this.Focus();

            if (AppInfo.Instance.CurrentApp == AppID.LiveAppSuite)
            {
                StickyNoteTextbox.SelectionLength = 0;
            }
        }

        /// <summary>
        ///     Handles the event when a keyboard loses focus
        /// </summary>
        private void KeyboardFocusLost(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Focus loss resets the contact count, so stale touches cannot keep edit mode on.
            this.touchCount = 0;
 
            var vm = ViewModel;

            if (vm == null)
            {
                return;
            }

            //if user moves focus away and the element is not in a window (osk might be closing), check if OSK process is still running
            DependencyObject newFocusedElement = e.NewFocus as DependencyObject;
            Window win = newFocusedElement != null ? Window.GetWindow(newFocusedElement) : null;

            if (win == null)
            {
                bool oskRunning = false;
                
                var oskService = Locator.Current.GetService<OnScreenKeyboardService>();

                try
                {
                     // Focus that left to no window may be the on-screen keyboard taking it. If
                     // the service's process, or any process named osk, is still running, edit
                     // mode stays on.
                     var p = oskService?.OSKProcess;
                     if (p != null)
                     {
                         p.Refresh();
                         oskRunning = !p.HasExited;
                     }
                     
                 }
                 catch
                 {
                 }
                 //if process is not referenced because of timing, just double check and look for any existing osk process anyway
                 if (!oskRunning)
                 {
                     try
                     {
                         oskRunning = Process.GetProcessesByName("osk").Any(p =>
                         {
                             try
                             {
                                 p.Refresh();
                                 return !p.HasExited;
                             }
                             catch
                             {
                                 return false;
                             }
                         });

                     }
                     catch
                     {
                     }
                 }

                 if (oskRunning)
                 {
                     return;   // don't switch off edit mode
                 }
                
            
            }
            // Reached when focus moved to an element in a window, or when no keyboard process is
            // running.
            vm.EditTextMode = false;
        }

        /// <summary>
        ///     REP-6221: Handles the event when clicking the second time while having this sticky active.
        ///     REP-7959: Handles the event when sticky notes break when textbox is selected and then lower square (Touch UP) is
        ///     pressed
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreviewGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            // Redirects focus: while not editing, keyboard focus stays on the view itself; while
            // editing, it stays on the text box. Setting Handled cancels the original focus
            // change.
            base.OnPreviewGotKeyboardFocus(e);

            var vm = ViewModel;

            // When sticky is not active, make textbox do not being selected.
            if (vm == null || !vm.EditTextMode)
            {
                if (e.NewFocus != this)
                {
                    e.Handled = true;
                    this.Focus();
                }
            }
            // When sticky is active, make textbox being selected.
            else if (e.NewFocus != this.StickyNoteTextbox)
            {
                e.Handled = true;
                StickyNoteTextbox.Focus();
            }
        }

        /// <summary>
        /// Clicking away from the text box ends text editing; the EditTextMode subscription then
        /// saves if the note is dirty.
        /// </summary>
        private void StickyNoteTextbox_ClickAway(object sender, RoutedEventArgs e)
        {
            var vm = this.ViewModel;

            if (vm == null)
            {
                return;
            }

            vm.EditTextMode = false;
        }

        /// <summary>
        /// Imported notes skip file loading, so their line count is registered once the canvas
        /// loads.
        /// </summary>
        private void StickyNoteCanvasLoaded(object sender, RoutedEventArgs e)
        {
            if (!this.ViewModel.ImportedDataFromCanvas)
            {
                return;
            }

            RegisterNewTextHandler();
        }

        
        /// <summary>
        /// Calls the text handler without an event to push the current LineCount into the view
        /// model.
        /// </summary>
        private void RegisterNewTextHandler()
        {
            NewTextHandler(null,null);
        }

        /// <summary>
        /// Copies the text box's LineCount into the view model, which drives the resize
        /// subscription, and closes the sticky note popup.
        /// </summary>
        private void NewTextHandler(object sender, TextChangedEventArgs e)
        {
            if (this.ViewModel == null || this.StickyNoteTextbox == null)
            {
                return;
            }

            this.ViewModel.LineCountProperty = this.StickyNoteTextbox.LineCount;

            if (this.ViewModel.AnnotationViewModel != null) //Sanity checking around teh popup
            {
                this.ViewModel.AnnotationViewModel.StickyNotePopupEnabled = false;
            }
        }

        // Once overlaying something else like a stickynote on top of it, the annotations will go into fixed mode. 
        // This switches itself off.
        public void EndStickyNoteFauxDraw(object sender, KeyEventArgs e)
        {
            // Turns the annotation view model's EditMode off; it does nothing without a view model
            // or an annotation view model.
            if (this.ViewModel == null || this.ViewModel.AnnotationViewModel == null)
            {
                return;
            }

            this.ViewModel.AnnotationViewModel.EditMode = false;
        }

        /// <summary>
        /// Disposes subscriptions, the one-shot colour subscription, the toolbar handler and the
        /// autosave timer, then nulls disposables. Any later call finds disposables null and does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (this.disposables != null)
            {
                if (!this.disposables.IsDisposed)
                {
                    this.disposables.Dispose();
                }

                this.tempDisp?.Dispose();
                this.tempDisp = null;

                if (overlayToolbar != null)
                {
                    overlayToolbar.PreviewTouchDown -= this.ToolBar_PreviewTouchDown;
                }

                this.scatterParent = null;

                if (this.autoSaveTimer != null)
                {
                    this.autoSaveTimer?.Stop();
                    this.autoSaveTimer.Tick -= new EventHandler(this.AutoSaveTimer_Tick);
                    this.autoSaveTimer = null;
                }


                this.disposables = null;
            }
        }
    }
}
