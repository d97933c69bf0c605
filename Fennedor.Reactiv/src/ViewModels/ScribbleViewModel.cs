using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Ink;
using Newtonsoft.Json;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Models;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The whiteboard (Scribble) of the open workspace: its sheet with ink, items and page frames,
    /// and the workspace's scribble data (_scribbleData\scribbleData.json below the workspace
    /// root, one ink file per sheet beside it) that is loaded when a workspace is entered
    /// (ShellContentViewModel calls LoadData) and saved by the toolbar's save button, the sheet's
    /// autosave timer, leaving the workspace and closing the app. Written from its callers
    /// (ShellContentViewModel, ScribbleView, ScribbleSheet, PaginationView, ToolsViewModel).
    /// </summary>
    public class ScribbleViewModel : ReactiveObject, IEnableLogger, IDisposable
    {
        private const string SheetInkFileFormat = "sheet{0}.isf";

        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private readonly Subject<bool> saveCanvasState = new Subject<bool>();
        private ScribbleSheetViewModel currentScribbleSheetViewModel;
        private ScribbleDataModel scribbleDataModel = new ScribbleDataModel();
        private bool isLoadingData;
        private bool saveInProgress;
        private bool disposed;

        public ScribbleViewModel()
        {
            Tools = Locator.Current.GetService<ToolsViewModel>();
            CurrentScribbleSheetViewModel = new ScribbleSheetViewModel(this).DisposeWith(disposables);

            // The toolbar's save button writes the whiteboard to the workspace.
            Tools.SaveCommand
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async _ => await SaveScribbleWorkspaceAsync(false))
                .DisposeWith(disposables);
        }

        public ToolsViewModel Tools { get; }

        public ScribbleSheetViewModel CurrentScribbleSheetViewModel
        {
            get => currentScribbleSheetViewModel;
            set => this.RaiseAndSetIfChanged(ref currentScribbleSheetViewModel, value);
        }

        /// <summary>Position, zoom and sheets of the open whiteboard, as stored in the scribble data file.</summary>
        public ScribbleDataModel ScribbleDataModel
        {
            get => scribbleDataModel;
            set => this.RaiseAndSetIfChanged(ref scribbleDataModel, value);
        }

        public bool IsLoadingData
        {
            get => isLoadingData;
            set => this.RaiseAndSetIfChanged(ref isLoadingData, value);
        }

        public bool SaveInProgress
        {
            get => saveInProgress;
            set => this.RaiseAndSetIfChanged(ref saveInProgress, value);
        }

        /// <summary>
        /// Fires before the whiteboard is written (true when the workspace is being left), so the
        /// views put their state (page frames, canvas position) into the models first.
        /// </summary>
        public IObservable<bool> SaveCanvasState => saveCanvasState;

        private static string GetWorkspaceRoot()
        {
            var roots = AppInfo.Instance?.CurrentPresentation?.RootProjectPaths;
            return roots != null && roots.Count > 0 ? roots[0] : null;
        }

        private static string GetSheetInkPath(string workspaceRoot, int sheetId)
            => Path.Combine(ReactivSuite.GetScribbleDataFolderPath(workspaceRoot), string.Format(SheetInkFileFormat, sheetId));

        /// <summary>
        /// Reads the workspace's scribble data file and the ink of its first sheet and puts them on
        /// the sheet. Without a file (a workspace never drawn on) the sheet starts empty.
        /// </summary>
        public async Task LoadData()
        {
            IsLoadingData = true;
            try
            {
                var root = GetWorkspaceRoot();
                ScribbleDataModel data = null;
                StrokeCollection strokes = null;

                if (!string.IsNullOrEmpty(root))
                {
                    var dataPath = ReactivSuite.GetScribbleDataFilePath(root);
                    try
                    {
                        if (Fennedor.Helpers.IO.File.Exists(dataPath))
                        {
                            var json = await Task.Run(() => Fennedor.Helpers.IO.File.ReadAllText(dataPath));
                            var settings = Presentation.WorkspaceReadSettings();
                            data = JsonConvert.DeserializeObject<ScribbleDataModel>(json, settings);
                        }
                    }
                    catch (Exception e)
                    {
                        this.Log().Error(e, "Reading the scribble data failed: " + dataPath);
                    }

                    data ??= new ScribbleDataModel();
                    data.Sheets ??= new List<ScribbleSheetModel>();
                    if (data.Sheets.Count == 0)
                        data.Sheets.Add(new ScribbleSheetModel { Id = data.LastSheetId });

                    var inkPath = GetSheetInkPath(root, data.Sheets[0].Id);
                    try
                    {
                        if (System.IO.File.Exists(inkPath))
                        {
                            using var stream = System.IO.File.OpenRead(inkPath);
                            strokes = new StrokeCollection(stream);
                        }
                    }
                    catch (Exception e)
                    {
                        this.Log().Error(e, "Reading the scribble ink failed: " + inkPath);
                    }
                }

                data ??= new ScribbleDataModel { Sheets = new List<ScribbleSheetModel> { new ScribbleSheetModel() } };
                ScribbleDataModel = data;
                CurrentScribbleSheetViewModel.LoadSheet(data.Sheets[0], strokes ?? new StrokeCollection());
            }
            finally
            {
                IsLoadingData = false;
            }
        }

        /// <summary>
        /// Writes the scribble data file (canvas position, sheets with their items and page frames)
        /// and the sheet's ink. A save already running makes this call do nothing.
        /// </summary>
        public async Task SaveScribbleWorkspaceAsync(bool autoSave)
        {
            await SaveAsync(false, autoSave);
        }

        private async Task SaveAsync(bool exiting, bool autoSave)
        {
            var root = GetWorkspaceRoot();
            if (SaveInProgress || string.IsNullOrEmpty(root) || IsLoadingData)
                return;

            SaveInProgress = true;
            try
            {
                saveCanvasState.OnNext(exiting);
                MessageBus.Current.SendMessage(new SaveEvent(exiting));
                // The views write their state on the main thread (ObserveOn); yielding once lets
                // those queued writes run before the models are read.
                await Task.Yield();

                var sheet = CurrentScribbleSheetViewModel;
                var data = ScribbleDataModel ?? new ScribbleDataModel();
                data.Sheets ??= new List<ScribbleSheetModel>();
                var sheetModel = sheet.SheetModel;
                if (!data.Sheets.Contains(sheetModel))
                {
                    data.Sheets.Clear();
                    data.Sheets.Add(sheetModel);
                }
                sheetModel.MediaItems = sheet.Items.Where(x => x.IsSerializable).ToList();
                sheetModel.PaginationPages ??= new List<PaginationPageModel>();
                data.LastSheetId = sheetModel.Id;
                data.Modified = DateTime.Now;
                ScribbleDataModel = data;

                var folder = ReactivSuite.GetScribbleDataFolderPath(root);
                await Fennedor.Helpers.IO.Util.EnsureFolderExistsAsync(folder);

                var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
                var json = JsonConvert.SerializeObject(data, Formatting.Indented, settings);
                var dataPath = ReactivSuite.GetScribbleDataFilePath(root);
                if (!await Fennedor.Helpers.IO.File.WriteAllTextAsync(dataPath, json))
                    this.Log().Warn("Saving the scribble data failed: " + dataPath);

                var strokes = sheet.Strokes.Clone();
                var inkPath = GetSheetInkPath(root, sheetModel.Id);
                await Task.Run(() =>
                {
                    using var stream = System.IO.File.Create(inkPath);
                    strokes.Save(stream, true);
                });

                if (!autoSave)
                    this.Log().Info("Scribble saved: " + dataPath);
            }
            catch (Exception e)
            {
                this.Log().Error(e, "Saving the scribble workspace failed");
            }
            finally
            {
                SaveInProgress = false;
            }
        }

        /// <summary>Leaving the workspace for the lobby saves the whiteboard and empties the sheet.</summary>
        public async Task OnExitToMenuAsync()
        {
            await SaveAsync(true, false);
            CurrentScribbleSheetViewModel.ClearSheet();
        }

        /// <summary>Closing the app inside a workspace saves the whiteboard.</summary>
        public Task SaveOnAppExitAsync()
        {
            return SaveAsync(true, false);
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            disposables.Dispose();
            saveCanvasState.Dispose();
        }
    }
}
