/*
 * View model for one spreadsheet page: it loads the workbook bytes into the bound view, keeps one
 * ink stroke collection per sheet, writes that ink back into a saved copy of the file, and keeps
 * per-sheet zoom and scroll state that is saved and restored through WorkbookState. Loading starts
 * when DocumentSource changes after construction, and also when the workspace watcher reports that
 * the current file changed or was renamed. A successful load parses the saved state into a loaded
 * snapshot and a live copy, then calls TrackState and applies each sheet's saved zoom. Zoom is
 * held in ActiveViewZoom as a percent that is always a multiple of 5 between 30 and 300.
 * Activation subscriptions map that percent to and from a 1–5 slider scale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Threading;
using DevExpress.Office.History;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Spreadsheet;
using Ookii.Dialogs.Wpf;
using ReactiveUI;
using SimpleImpersonation;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.Common;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Ink;
using Fennedor.Reactiv.Ink.Excel;
using Fennedor.Reactiv.Interfaces;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Reactiv.Resources.Dialogs;
using Fennedor.Reactiv.Services.Media;
using Fennedor.Reactiv.Watcher;
using Fennedor.Services;
using Fennedor.Services.Tools;
using Fennedor.Services.WindowsServices;
using File = Fennedor.Helpers.IO.File;
using ISheet = DevExpress.Spreadsheet.Sheet;

namespace Fennedor.Reactiv.ViewModels
{
    public sealed class SpreadsheetViewModel : MediaItemViewModel, IEnableLogger, IActivatableViewModel
    {
        /// <summary>
        /// Holds the DocumentSource subscription and the subscriptions TrackState adds after each
        /// successful load. They live until Dispose, unlike the activation-scoped ones.
        /// </summary>
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private const int ZOOM_STEP = 5;
        private const int ZOOM_MAX = 300;
        private const int ZOOM_MIN = 30;

        /// <summary>
        /// Maps source extensions (case-insensitive, so ".XLS" also matches) that are saved in a
        /// different format when ink is written back. For example, ".csv" and ".xls" are both
        /// written as OpenXml ".xlsx".
        /// </summary>
        private static readonly Dictionary<string, ExcelFileType> ExcelFileConversions =
            new Dictionary<string, ExcelFileType>(StringComparer.CurrentCultureIgnoreCase)
        {
            { ".xls", new ExcelFileType(".xlsx", DevExpress.Spreadsheet.DocumentFormat.OpenXml) },
            { ".xlt", new ExcelFileType(".xltx", DevExpress.Spreadsheet.DocumentFormat.Xltx) },
            { ".csv", new ExcelFileType(".xlsx", DevExpress.Spreadsheet.DocumentFormat.OpenXml) },
        };

        private AppID appID;
        private bool disposed;
        private string documentSource;

        public SpreadsheetViewModel()
        {
            appID = AppInfo.Instance.CurrentApp;

            // WhenAnyValue emits the current value on subscription, so Skip(1) ignores that
            // initial value and reacts only to later assignments. Each later assignment hooks the
            // file watcher event and loads the file on the main thread.
            this.WhenAnyValue(x => x.DocumentSource)
                .Skip(1)  // Skip the subscription from `WorkspaceViewModel.AddNewPage`
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async (filename) =>
                {
                    AppInfo.Instance.WorkspaceFileUpdated += WorkspaceFileUpdated;
                    await LoadFileAsync(filename);
                })
                .DisposeWith(disposables);

            Activator = new ViewModelActivator();
            this.WhenActivated(d =>
            {
                // Switching sheets swaps ActiveSheetInkStrokes to that sheet's collection,
                // creating an empty one the first time a sheet becomes active. Strokes drawn on
                // one sheet therefore never show on another.
                this.WhenAnyValue(x => x.ActiveSheetIndex)
                    .Subscribe(x =>
                    {
                        // Each sheet stores and maintains its own ink strokes
                        if (!inkStrokesBySheet.TryGetValue(x, out var s))
                        {
                            s = new StrokeCollection();
                            inkStrokesBySheet[ActiveSheetIndex] = s;
                        }
                        ActiveSheetInkStrokes = s;
                    })
                    .DisposeWith(d);

                DeleteInkCommand = ReactiveCommand.Create(DeleteInk).DisposeWith(d);

                // The tuple's second and third items are joined to form the destination path, and
                // the first item is passed as the overwrite flag.
                InkSaveCommand.Subscribe(async x => await SaveInk(x.Item2 + x.Item3, x.Item1)).DisposeWith(d);

                // Each time AnnotationViewModel exposes a new non-null clear observable, a fresh
                // subscription is made, so every emission from it clears the ink on all sheets.
                this.WhenAnyValue(x => x.AnnotationViewModel.ClearStrokesObservable)
                    .Where(obs => obs != null)
                    .Subscribe(cSObs => cSObs.Do(_ => DeleteInk()).Subscribe().DisposeWith(d))
                    .DisposeWith(d);

                this.WhenAnyValue(x => x.ActiveViewZoom)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(HandleZoomOnActiveViewZoomUpdate)
                    .DisposeWith(d);

                // Slider-driven zoom is only wired up after the first full load, so slider values
                // set during setup cannot change the spreadsheet zoom. Take(1) keeps this from
                // being wired twice.
                this.WhenAnyValue(x => x.IsFullyLoaded)
                    .Where(x => x)
                    .Take(1)
                    .Subscribe(x =>
                    {
                        this.WhenAnyValue(x => x.ZoomSliderValue)
                            .Skip(1)  // Skip the subscription from `WorkspaceViewModel.AddNewPage`
                            .ObserveOn(RxApp.MainThreadScheduler)
                            .Subscribe(HandleZoomOnSliderValueUpdate)
                            .DisposeWith(d);
                    })
                    .DisposeWith(d);

                Disposable.Create(() =>
                {
                })
                .DisposeWith(d);
            });
        }

        /// <summary>
        /// Linear map of s from the range [a1, a2] onto [b1, b2]. For example, s=100 in [30, 300]
        /// onto [1, 5] gives 1 + 70*4/270 ≈ 2.037.
        /// </summary>
        private double RemapRange(double s, double a1, double a2, double b1, double b2)
        {
            return b1 + (s - a1) * (b2 - b1) / (a2 - a1);
        }

        private double RemapSpreadsheetToSliderZoom(double spreadsheetZoom)
        {
            return RemapRange(spreadsheetZoom, ZOOM_MIN, ZOOM_MAX, ZoomSliderMinValue, ZoomSliderMaxValue);
        }

        /// <summary>
        /// Maps back from slider units to a percent, rounds half away from zero, then snaps up to a
        /// multiple of 5. For example, slider 3 gives 30 + 2*270/4 = 165, and slider 2.037
        /// round-trips to 100.
        /// </summary>
        private double RemapSliderToSpreadsheetZoom(double sliderZoom)
        {
            return GetValidZoomPercent(Convert.ToInt32((Math.Round(RemapRange(sliderZoom, ZoomSliderMinValue, ZoomSliderMaxValue, ZOOM_MIN, ZOOM_MAX),
                                                                  MidpointRounding.AwayFromZero))));
        }

        /// <summary>
        /// Keeps the slider in step with the spreadsheet zoom. The resulting slider change maps
        /// back to the same percent, so HandleZoomOnSliderValueUpdate finds no difference and does
        /// not zoom again.
        /// </summary>
        private void HandleZoomOnActiveViewZoomUpdate(int zoomvalue)
        {
            if (this.ActiveSheetIndex == -1) { return; }
            if (zoomvalue != ActiveViewZoom) { return; }  // If they mismatch, we wait for the `ZoomSliderValue` call which will set this correctly.
            this.ZoomSliderValue = RemapSpreadsheetToSliderZoom(zoomvalue);
        }

        /// <summary>
        /// Converts a slider move into a zoom percent. It zooms only when the mapped value differs
        /// from the current one, which stops the slider and zoom updates from feeding each other in
        /// a loop.
        /// </summary>
        private void HandleZoomOnSliderValueUpdate(double zoomSlidervalue)
        {
            if (this.ActiveSheetIndex == -1) { return; }
            if (!IsOnCanvas) { return; }  // Ignore these while we are in the ribbon (like when resetting)
            var sheetZoom = RemapSliderToSpreadsheetZoom(zoomSlidervalue);
            if (ActiveViewZoom != sheetZoom)
            {
                ZoomTo((int)sheetZoom);
            }
        }

        /// <summary>
        /// Handles workspace watcher changes on the UI dispatcher at ContextIdle priority.
        /// Exceptions are logged rather than rethrown, because this runs from an async void event
        /// handler.
        /// </summary>
        private async void WorkspaceFileUpdated(object sender, ReactivWatcherChange args)
        {
            await Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    // On a rename the old path identifies this document. For other change types
                    // the reported path itself is compared.
                    string filenameToCheckAgainst = args.ChangeType == ReactivWatcherChangeType.Renamed
                                                  ? args.OldFilePath
                                                  : args.FilePath;

                    if (filenameToCheckAgainst == AbsolutePath)
                    {
                        AbsolutePath = args.FilePath;
                        // The relative path is the absolute path minus the length of the first
                        // root project path, so it assumes the new path starts with that root.
                        int rootPathLength = AppInfo.Instance.CurrentPresentation.RootProjectPaths[0].Length;
                        RelativePath = AbsolutePath.Substring(rootPathLength);
                        SourceFileMissing = !File.Exists(AbsolutePath);
                        SpreadsheetFileMissing = SourceFileMissing;
                        await LoadFileAsync(args.FilePath);
                    }
                }
                catch (Exception ex)
                {
                    this.Log().Error(ex);
                }
            }), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Runs after every successful load. The save-on-exit subscription copies the live sheet
        /// state into WorkbookState, and the zoom subscription records each ActiveViewZoom value,
        /// including the current one at subscription time, into the active sheet's live entry.
        /// </summary>
        private void TrackState()
        {
            // Save workspace state on exit before the file is copied over with the live file
            MessageBus.Current.Listen<SaveEvent>()
                .Where(x => x.Exiting)
                .Subscribe(x =>
                {
                    SaveWorkbookState();
                })
                .DisposeWith(disposables);

            this.WhenAnyValue(x => x.ActiveViewZoom)
                .Subscribe(x =>
                {
                    SaveZoomState();
                })
                .DisposeWith(disposables);
        }

        public ViewModelActivator Activator { get; }

        [Newtonsoft.Json.JsonProperty]
        public WorkbookState WorkbookState { get; set; }

        /// <summary>
        /// Filled from ParseWorkbookState on each successful load and never changed afterwards.
        /// Live edits go to currentWorkspaceState, which is a deep clone of it.
        /// </summary>
        private SheetState[] workspaceState;
        /// <summary>
        /// State of each sheet as parsed from the saved workbook state when the document was loaded.
        /// </summary>
        public SheetState[] WorkspaceState => workspaceState;

        /// <summary>
        /// Sheet to open when the document is loaded.
        /// </summary>
        public int WorkspaceStartingSheetIndex
        {
            get; private set;
        }

        /// <summary>
        /// State of each sheet used while the app is operating.
        /// </summary>
        private SheetState[] currentWorkspaceState;
        /// <summary>
        /// Live per-sheet state, indexed by sheet position. SaveZoomState and SaveScollPosition
        /// write into it, and GetWorkbookStateSnapshot reads it back.
        /// </summary>
        private SheetState[] CurrentWorkspaceState => currentWorkspaceState;

        bool isFullyLoaded;

        Visibility spreadsheetVisibility = Visibility.Collapsed;

        public Visibility SpreadsheetVisibility
        {
            get => spreadsheetVisibility;
            set => this.RaiseAndSetIfChanged(ref spreadsheetVisibility, value);
        }

        bool isSpreadsheetFileMissing;
        public bool SpreadsheetFileMissing
        {
            get { return isSpreadsheetFileMissing; }
            private set { this.RaiseAndSetIfChanged(ref isSpreadsheetFileMissing, value); }
        }

        string spreadsheetFileErrorMessage;
        public string SpreadsheetFileErrorMessage
        {
            get { return spreadsheetFileErrorMessage; }
            private set { this.RaiseAndSetIfChanged(ref spreadsheetFileErrorMessage, value); }
        }

        int activeViewZoom = 100;
        /// <summary>
        /// The setter normalizes every value through GetValidZoomPercent, so assigning 62 stores 65
        /// and assigning 500 stores 300.
        /// </summary>
        public int ActiveViewZoom
        {
            get => activeViewZoom;
            set
            {
                this.RaiseAndSetIfChanged(ref activeViewZoom, GetValidZoomPercent(value));
            }
        }

        int defaultZoom = 100;
        public int DefaultZoom
        {
            get => defaultZoom;
            set
            {
                this.RaiseAndSetIfChanged(ref defaultZoom, GetValidZoomPercent(value));
            }
        }

        /// <summary>
        /// Reports a zoomed state when the base says so or when the spreadsheet zoom differs from
        /// DefaultZoom.
        /// </summary>
        public override bool Zoomed
        {
            get => base.Zoomed || activeViewZoom != defaultZoom;
            set { base.Zoomed = value; }
        }

        /// <summary>
        /// Exposes ZoomResetValue, which is held in slider units, as a spreadsheet percent. The
        /// setter converts in the other direction.
        /// </summary>
        public double ZoomFlyoutResetValue
        {
            get => RemapSliderToSpreadsheetZoom(ZoomResetValue);
            set => ZoomResetValue = RemapSpreadsheetToSliderZoom(value);
        }

        private const double ZoomSliderMaxValue = 5f;
        private const double ZoomSliderMinValue = 1f;

        /// <summary>
        /// -1 means no sheet is active. The zoom handlers and the state-saving methods return early
        /// for that value.
        /// </summary>
        int activeSheetIndex = -1;
        public int ActiveSheetIndex
        {
            get => activeSheetIndex;
            set
            {
                this.RaiseAndSetIfChanged(ref activeSheetIndex, value);
            }
        }

        public string DocumentSource
        {
            get => documentSource;
            set
            {
                this.RaiseAndSetIfChanged(ref documentSource, value);
            }
        }

        /// <summary>
        /// Keyed by sheet index, and filled lazily by the ActiveSheetIndex subscription. Null
        /// values are tolerated by DeleteInk and GenerateSpreadsheetStrokes.
        /// </summary>
        Dictionary<int, StrokeCollection> inkStrokesBySheet = new Dictionary<int, StrokeCollection>();
        StrokeCollection activeSheetInkStrokes;
        public StrokeCollection ActiveSheetInkStrokes
        {
            get => activeSheetInkStrokes;
            private set => this.RaiseAndSetIfChanged(ref activeSheetInkStrokes, value);
        }

        private ISpreadsheetView view;

        /// <summary>
        /// <see cref="WorksheetView"/>, <see cref="SpreadsheetControl"/>
        /// </summary>
        public ISpreadsheetView View
        {
            get => view;
            set => this.RaiseAndSetIfChanged(ref view, value);
        }

        public bool IsFullyLoaded
        {
            get => isFullyLoaded;
            set
            {
                this.RaiseAndSetIfChanged(ref isFullyLoaded, value);
            }
        }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> DeleteInkCommand { get; private set; }

        /// <summary>
        /// Load the file in the <see cref="SpreadsheetView.Document"/>.
        /// 
        /// Note: Use <see cref="ISpreadsheetComponent.LoadDocument(string)"/> instead
        /// </summary>
        /// <param name="sourceFileName">The local sourceFileName of the file (<see cref="MediaItemViewModel.LocalPath"/>)</param>
        /// <returns>A <see cref="Task"/></returns>
        public async Task LoadFileBaseAsync(string sourceFileName)
        {
            // The bytes are read first and then handed to the document on the UI thread, so the
            // control is only touched from that thread.
            try
            {
                var bytes = await File.ReadAllBytesAsync(sourceFileName);
                if (bytes == null)
                {
                    throw new FileLoadException("Could not load the file: " + sourceFileName);
                }

                // LoadDocument returning false is turned into a FileLoadException. The catch below
                // logs it and rethrows it to the caller.
                await UIThreadHelper.RunAsyncEx(() =>
                {
                    if (!View.Document.LoadDocument(bytes))
                    {
                        throw new FileLoadException("Could not load the file: " + sourceFileName);
                    }
                }, DispatcherPriority.ContextIdle);
            }
            catch (Exception ex)
            {
                this.Log().Error(ex, "Error loading file");
                throw;  // Allow the Command that triggers this to log the error as well
            }
        }

        /// <param name="sourceFileName">The <see cref="MediaItemViewModel.SourceFileName"/> to load</param>
        /// <returns>A <see cref="Task"/></returns>
        private async Task LoadFileAsync(string sourceFileName)
        {
            // Disables IO while loading and clears ink left from any previously loaded file before
            // the new one replaces it.
            CanExecuteIO = false;
            await Task.Delay(250);
            DeleteInk();
            bool fileExists = false;
            bool fileLoaded = false;
            int HResult = 0;
            // The existence check and the load both run impersonated as the active user. Any
            // failure is caught here and its HResult kept, so the code below can pick an error
            // message.
            await AppInfo.Instance.ActiveUser.Impersonate(async () =>
            {
                try
                {
                    fileExists = await File.ExistsAsync(sourceFileName);
                    if (fileExists)
                    {
                        await LoadFileBaseAsync(sourceFileName);
                        fileLoaded = true;
                    }
                }
                catch (Exception ex)
                {
                    HResult = ex.HResult;
                    this.Log().Error(ex, "Error loading file");
                }
            });

            if (!fileLoaded)
            {
                if (fileExists)
                {
                    // This HResult value selects the "in use" message. Any other failure on an
                    // existing file gets the generic load error.
                    if (HResult == -2147024864)
                    {
                        SpreadsheetFileErrorMessage = $"{LocalizationProviderHelper.GetLocalizedValue<string>("FileLoadError_InUse")}:\n{sourceFileName}";
                    }
                    else
                    {
                        SpreadsheetFileErrorMessage = $"{LocalizationProviderHelper.GetLocalizedValue<string>("FileLoadError")}:\n{sourceFileName}";
                    }
                }
                else if (AppInfo.Instance.ActiveUser is CloudUser)  // disconnected mode
                {
                    SpreadsheetFileErrorMessage = $"{LocalizationProviderHelper.GetLocalizedValue<string>("Downloading")}:\n{sourceFileName}";
                }
                else
                {
                    SpreadsheetFileErrorMessage = $"{LocalizationProviderHelper.GetLocalizedValue<string>("SourceFileMissing")}:\n{sourceFileName}";
                }
                // On any failure, editing is disabled, the file is marked missing, and
                // SpreadsheetVisibility becomes Visible.
                SpreadsheetFileMissing = true;
                CanEdit = false;
                CanExecuteIO = true;
                SpreadsheetVisibility = Visibility.Visible;
            }
            else
            {
                // Saved state is applied only when LoadedFromFile is set. Otherwise
                // ParseWorkbookState receives null and every sheet gets DefaultZoom with the first
                // sheet active.
                WorkbookState state = LoadedFromFile ? WorkbookState : null;
                (var index, var states) = ParseWorkbookState(state);
                this.workspaceState = states;
                WorkspaceStartingSheetIndex = index;
                // The deep clone keeps live edits from changing the parsed snapshot in
                // WorkspaceState.
                this.currentWorkspaceState = DeepClone(states);
                TrackState();
                PresetZoomState();
                CanExecuteIO = true;
                SpreadsheetVisibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Applies each sheet's zoom from the live state. The array is sized to the sheet count at
        /// parse time, so indexes line up with the document's sheets.
        /// </summary>
        private void PresetZoomState()
        {
            IWorkbook document = View?.Document;
            if (document == null)
            {
                return;
            }

            if (CurrentWorkspaceState == null || CurrentWorkspaceState.Length == 0)
            {
                return;
            }

            for (int i = 0; i < document.Sheets.Count; i++)
            {
                var sheet = document.Sheets[i];
                sheet.ActiveView.Zoom = CurrentWorkspaceState[i].Zoom;
            }
        }

        /// <summary>
        /// Writes the current non-laser ink into a saved copy of OriginalPath at filePath,
        /// impersonated as the active user. It does nothing when editing is disabled, and it throws
        /// when OriginalPath has no extension.
        /// </summary>
        public Task SaveInk(string filePath, bool overwrite)
        {
            return AppInfo.Instance.ActiveUser.Impersonate(async () =>
            {
                if (!CanEdit)
                {
                    return;
                }
                var ext = System.IO.Path.GetExtension(OriginalPath);
                if (string.IsNullOrEmpty(ext)) { throw new InvalidOperationException("Invalid extension in original path"); }
                string tempDest = null;
                try
                {
                    CanExecuteIO = false;

                    // Strokes are generated before any file work, so the ink reflects the document
                    // as it is on screen.
                    var inkList = GenerateSpreadsheetStrokes();

                    // Convert from .xls to .xlsx
                    if (ExcelFileConversions.TryGetValue(ext, out var newExt))
                    {
                        // A convertible source is first re-saved in the new format to a temp file.
                        // Ink is added only if there is some, and the result is moved to filePath
                        // with the extension swapped. For example, "report.xls" becomes
                        // "report.xlsx".
                        tempDest = System.IO.Path.GetTempFileName();
                        await SaveAsOpenXml(OriginalPath, tempDest, newExt.Format);
                        if (inkList.Count > 0)
                        {
                            XlsxInk.AddInk(tempDest, inkList);
                        }

                        var safeDest = System.IO.Path.ChangeExtension(filePath, newExt.Extension);
                        if (await File.MoveAsync(tempDest, safeDest))
                        {
                            IsInked = false;
                            return;
                        }
                        else if (System.IO.File.Exists(tempDest))
                        {
                            try
                            {
                                System.IO.File.Delete(tempDest);
                                return;
                            }
                            catch (Exception ex)
                            {
                                this.Log().Error(ex, $"Error deleting temp file: {tempDest}");
                                ShowErrorMessage(LocalizationProviderHelper.GetLocalizedValue<string>("FileSystemError"), ex);
                                return;
                            }
                        }
                    }
                    else
                    {
                        // A format that needs no conversion is copied to a temp path, inked, and
                        // then moved over filePath. If the move fails, the temp copy is removed.
                        tempDest = File.GetTempFilePath(filePath);
                        if (await File.CopyAsync(OriginalPath, tempDest, true))
                        {
                            XlsxInk.AddInk(tempDest, inkList);
                            if (await File.MoveAsync(tempDest, filePath))
                            {
                                IsInked = false;
                                return;
                            }
                            else if (File.Exists(tempDest))
                            {
                                await File.DeleteAsync(tempDest);
                            }
                        }
                    }
                    // Could not save
                }
                catch (Exception ex)
                {
                    // Any exception removes a leftover temp file and shows an error. The finally
                    // block always re-enables IO, on every path, including the early returns
                    // inside the try.
                    this.Log().Error(ex, "Error saving ink: " + filePath);
                    if (tempDest != null && File.Exists(tempDest))
                    {
                        await File.DeleteAsync(tempDest);
                    }
                    ShowErrorMessage(LocalizationProviderHelper.GetLocalizedValue<string>("ErrorWhileSaving"), ex);
                }
                finally
                {
                    CanExecuteIO = true;
                }
            });
        }

        /// <summary>
        /// Shows "prefix: the exception's message" in an error box, on the UI thread.
        /// </summary>
        private static void ShowErrorMessage(string prefix, Exception ex)
        {
            // The message box service is looked up through Splat, and no message is shown if none
            // is registered.
            UIThreadHelper.RunAsync(async () =>
            {
                var standardMessageBoxService = Locator.Current.GetService<IStandardMessageBoxService>();
                if (standardMessageBoxService != null)
                {
                    await standardMessageBoxService.ShowMessageBoxAsync($"{prefix}: {ex.Message}",
                                                        LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"),
                                                        StandardMessageBoxButton.OK,
                                                        StandardMessageBoxImage.Error,
                                                        true);
                }
            });
        }

        /// <summary>
        /// Source: https://supportcenter.devexpress.com/ticket/details/t298603/spreadsheetcontrol-save-xls
        /// </summary>
        /// <param name="srcFile">The original file</param>
        /// <param name="destFile">The dest file</param>
        /// <param name="format">The <see cref="DevExpress.Spreadsheet.DocumentFormat"/> to save it as (relies on file extension)/</param>
        /// <returns>A <see cref="Task"/></returns>
        public async Task SaveAsOpenXml(string srcFile, string destFile, DevExpress.Spreadsheet.DocumentFormat format)
        {
            // Converts the file by loading it into a hidden, off-screen SpreadsheetControl and
            // saving it in the requested format. Errors are logged, shown and rethrown, so
            // SaveInk's catch also handles them.
            await ComTask.Run(async () =>
            {
                try
                {
                    var spreadsheetControl = new SpreadsheetControl
                    {
                        Visibility = Visibility.Collapsed,
                    };
                    var bytes = await File.ReadAllBytesAsync(srcFile);
                    if (bytes == null)
                    {
                        throw new FileLoadException("Could not read the file: " + srcFile);
                    }
                    if (!spreadsheetControl.LoadDocument(srcFile))
                    {
                        throw new FileLoadException("Could not load the document: " + srcFile);
                    }
                    spreadsheetControl.SaveDocument(destFile, format);
                }
                catch (Exception ex)
                {
                    this.Log().Error(ex, "Error converting spreadsheet file: " + srcFile);
                    ShowErrorMessage(LocalizationProviderHelper.GetLocalizedValue<string>("FileLoadError"), ex);
                    throw;
                }
            });
        }


        /// <summary>
        /// Target extension and DevExpress save format for one entry in ExcelFileConversions.
        /// </summary>
        private record ExcelFileType(string Extension, DevExpress.Spreadsheet.DocumentFormat Format);

        /// <summary>
        /// Flattens the ink from every sheet that has strokes into a single list. Dictionary keys
        /// are used as sheet indexes, and sheets that are not Worksheets are skipped.
        /// </summary>
        private List<SpreadsheetInkStrokes> GenerateSpreadsheetStrokes()
        {
            var workbook = View.Document;
            if (workbook == null)
            {
                return new List<SpreadsheetInkStrokes>();
            }

            return inkStrokesBySheet
                .Where(x => x.Value != null && x.Value.Count > 0 && workbook.Sheets[x.Key] is Worksheet)
                .SelectMany(x => GenerateWorksheetStrokes((Worksheet)workbook.Sheets[x.Key], x.Value)).ToList();
        }

        /// <summary>
        /// Laser strokes are excluded. Each remaining stroke goes through BezierClone and is then
        /// converted using that worksheet's geometry.
        /// </summary>
        private IEnumerable<SpreadsheetInkStrokes> GenerateWorksheetStrokes(Worksheet worksheet, StrokeCollection strokes)
        {
            return strokes.Where(x => x is not ILaserStroke).Select(x => DXSpreadsheetInkHelper.GetSpreadsheetInkStroke(worksheet, InkHelper.BezierClone(x)));
        }
        
        /// <summary>
        /// Empties each sheet's stroke collection instead of replacing it, so the collection bound
        /// through ActiveSheetInkStrokes stays the same instance.
        /// </summary>
        public void DeleteInk()
        {
            if (View.Document == null)
            {
                return;
            }
            foreach (var strokes in inkStrokesBySheet.Values)
            {
                // Strokes may not have been initialized yet if undo/redo was called as part of the initial load
                if (strokes != null)
                {
                    strokes.Clear();
                }
            }
            IsInked = false;
        }

        /// <summary>
        /// Only clears SourceFileMissing. SpreadsheetFileMissing is left unchanged.
        /// </summary>
        public override void UpdateMissingFileFlag()
        {
            SourceFileMissing = false;
        }

        /// <summary>
        /// Returns the next multiple of 5 that is greater-than or equal to <paramref name="zoom"/>, clamped between `30` and `300` (max zoom per SpreadsheetControl).
        /// </summary>
        /// <param name="zoom"></param>
        /// <returns></returns>
        private static int GetValidZoomPercent(int zoom)
        {
            // For example, 67 is not a multiple of 5, so it becomes (13+1)*5 = 70. 301 becomes 305
            // and is then capped at 300. -7 becomes 0 and is then raised to 30.
            return Math.Max(Math.Min((zoom % ZOOM_STEP == 0) ? zoom : (zoom/ZOOM_STEP+1)*ZOOM_STEP, ZOOM_MAX), ZOOM_MIN);
        }

        /// <summary>
        /// Steps by 5 within the limits. Since the stored zoom is already a multiple of 5, the
        /// result stays on the grid.
        /// </summary>
        public void ZoomIn()
        {
            ActiveViewZoom = Math.Min(ActiveViewZoom + ZOOM_STEP, ZOOM_MAX);
        }

        public void ZoomOut()
        {
            ActiveViewZoom = Math.Max(ActiveViewZoom - ZOOM_STEP, ZOOM_MIN);
        }

        /// <summary>
        /// Clamps to 30–300 here, and the ActiveViewZoom setter then rounds up to a multiple of 5.
        /// For example, ZoomTo(62) yields 65.
        /// </summary>
        public void ZoomTo(int zoom)
        {
            ActiveViewZoom = Math.Max(ZOOM_MIN, Math.Min(ZOOM_MAX, zoom));
        }

        public void ZoomReset()
        {
            ZoomTo(DefaultZoom);
        }

        /// <summary>
        /// Builds a name-keyed copy of the live sheet state. When there is no document, no sheets
        /// or no state, it returns the existing WorkbookState unchanged.
        /// </summary>
        public WorkbookState GetWorkbookStateSnapshot()
        {
            IWorkbook document = View?.Document;

            if (document == null || document.Sheets.Count == 0)
            {
                return WorkbookState;
            }

            // Snapshot the current workspace state (works for pptx and local standalone spreadsheet files)
            SheetState[] activeWorkspaceState = this.currentWorkspaceState ?? this.workspaceState;

            // The live state is preferred, and the parsed snapshot is used only if no live copy
            // exists yet.
            if (activeWorkspaceState == null || activeWorkspaceState.Length == 0)
            {
                return WorkbookState;
            }

            // `ActiveSheetIndex` is the only authoritative setting for which sheet should be active
            int safeActiveSheetIndex = this.ActiveSheetIndex;
            // An out-of-range or -1 active index falls back to the first sheet, so ActiveSheetName
            // always names a real sheet.
            if (safeActiveSheetIndex < 0 || safeActiveSheetIndex >= document.Sheets.Count)
            {
                safeActiveSheetIndex = 0;
            }

            WorkbookState workbookState = new WorkbookState
            {
                ActiveSheetName = document.Sheets[safeActiveSheetIndex].Name,  // Save the currently active sheet back to the serialization store
                Sheets = new Dictionary<string, SheetState>()
            };

            // Iterate over each sheet one at a time in synchronous order of first to last
            int sheetSaveCount = Math.Min(document.Sheets.Count, activeWorkspaceState.Length);
            // Only sheets present in both the document and the state array are saved. A null entry
            // is saved with DefaultZoom, and each entry is cloned so later live edits do not alter
            // the snapshot.
            for (int i = 0; i < sheetSaveCount; ++i)
            {
                // Save the current sheet state with the correct name to the serialization store
                string sheetName = document.Sheets[i].Name;  // Would love to ID by index but the object becomes orphaned on side-load if done that way
                SheetState workspaceSheetState = activeWorkspaceState[i] ?? new SheetState { Zoom = DefaultZoom };
                workbookState.Sheets[sheetName] = workspaceSheetState.Clone();
            }

            return workbookState;
        }

        /// <summary>
        /// A null snapshot leaves the stored WorkbookState as it was.
        /// </summary>
        private void SaveWorkbookState()
        {
            WorkbookState workbookState = GetWorkbookStateSnapshot();
            if (workbookState == null)
            {
                return;
            }
            WorkbookState = workbookState;
        }

        /// <summary>
        /// Throws if no document is loaded. It returns the index of the saved active sheet, or 0 if
        /// that name is not found, plus one state per current sheet. For example, saved {"Sheet2":
        /// zoom 67} on sheets [Sheet1, Sheet2] gives [DefaultZoom, 70].
        /// </summary>
        private (int, SheetState[]) ParseWorkbookState(WorkbookState workbookState)
        {
            if (View?.Document == null)
            {
                throw new InvalidOperationException();
            }

            SheetState[] sheets = new SheetState[View.Document.Sheets.Count];
            int safeActiveSheetIndex = 0;

            if (workbookState != null)
            {
                // First update the sheet user was last looking at
                int activeSheetIndex = DocUtils.SheetNameToIndex(View.Document.Sheets, workbookState.ActiveSheetName);
                if (activeSheetIndex >= 0)
                {
                    safeActiveSheetIndex = activeSheetIndex;
                }

                // Then update the state of each saved sheet from first to last
                if (workbookState.Sheets != null)
                {
                    // Saved names with no matching sheet are dropped. A saved zoom of 0 means no
                    // zoom was stored, so DefaultZoom is used.
                    foreach (KeyValuePair<string, SheetState> pair in workbookState.Sheets)
                    {
                        int index = DocUtils.SheetNameToIndex(View.Document.Sheets, pair.Key);
                        if (index != -1)
                        {
                            sheets[index] = new SheetState
                            {
                                TopLeft = pair.Value.TopLeft,
                                Zoom = (pair.Value.Zoom == 0) ? DefaultZoom : GetValidZoomPercent(pair.Value.Zoom),
                            };
                        }
                    }
                }
            }

            // Any unsynchronized sheets (this will occur first time user loads a pptx on a new system) shall be set to a default value
            for (int i = 0; i < View.Document.Sheets.Count; ++i)
            {
                if (sheets[i] == null)
                {
                    sheets[i] = new SheetState
                    {
                        Zoom = DefaultZoom,
                    };
                }
            }
            return (safeActiveSheetIndex, sheets);
        }


        /// <summary>
        /// Clones element by element. This relies on every entry being non-null, which
        /// ParseWorkbookState guarantees by filling the gaps.
        /// </summary>
        public SheetState[] DeepClone(SheetState[] sheets)
        {
            SheetState[] clone = new SheetState[sheets.Length];
            for (int i = 0; i < sheets.Length; ++i)
            {
                clone[i] = sheets[i].Clone();
            }
            return clone;
        }

        /// <summary>
        /// Records the active sheet's top-left visible cell in the live state.
        /// </summary>
        public void SaveScollPosition(int rowIndex, int columnIndex)
        {
            int safeSheetIndex = this.ActiveSheetIndex;
            if (safeSheetIndex == -1)
            {
                return;  // Nothing to save for a PDF file
            }

            string cellAddress = null;

            // A position of row 0, column 0 is stored as null rather than as a cell address.
            if (rowIndex != 0 || columnIndex != 0)
            {
                cellAddress = new CellAddress(rowIndex, columnIndex).ToString();
            }

            this.CurrentWorkspaceState[safeSheetIndex].TopLeft = cellAddress;
        }

        /// <summary>
        /// Save the current sheet active zoom state.
        /// 
        /// The zoom cannot be previously saved as <see cref="SpreadsheetControl"/> or <see cref="WorksheetView"/> are not allowed to be
        /// changed/bounce on changes to the `Zoom` property while changing sheets.
        /// </summary>
        private void SaveZoomState()
        {
            // Called from the ActiveViewZoom subscription in TrackState, so the value lands in
            // whichever sheet is active at that moment.
            int safeSheetIndex = this.ActiveSheetIndex;
            if (safeSheetIndex == -1)
            {
                return;  // Nothing to save for a PDF file
            }
            CurrentWorkspaceState[safeSheetIndex].Zoom = ActiveViewZoom;
        }

        #region private

        protected override void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls harmless. Managed cleanup disposes the
            // long-lived subscriptions and unhooks the watcher event before the base class
            // disposes.
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                disposables.Dispose();
                AppInfo.Instance.WorkspaceFileUpdated -= WorkspaceFileUpdated;
            }
            this.disposed = true;
            base.Dispose(disposing);
        }
        #endregion
    }
}
