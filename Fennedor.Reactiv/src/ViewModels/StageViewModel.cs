using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.ViewModels.Speech;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The Stage: the items of the open workspace on the touch canvas, its background and
    /// annotation layer, and the workspace's stage data file (_stageData\stageData.json below the
    /// workspace root) they are loaded from when a workspace is opened and saved to when it is
    /// left. Written from its callers (ShellContentViewModel, StageView, LayoutService, library).
    /// </summary>
    public class StageViewModel : ReactiveObject, IEnableLogger, IDisposable
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private bool disposed;

        private ObservableCollection<MediaItemViewModel> items = new ObservableCollection<MediaItemViewModel>();
        private BackgroundItemViewModel background = new BackgroundItemViewModel();
        private AnnotationViewModel annotationViewModel;
        private MediaItemViewModel pitchCameraBackground;
        private BGFolderModel pitchBackgroundFolderInfo;
        private ScatterView scatterView;
        private string stageDataPath;
        private bool hasBrandingImage;
        private double brandingImageScaledX;
        private double brandingImageScaledY;
        private double brandingImageScaledWidth;
        private double brandingImageScaledHeight;
        private bool focusBackgroundOnLoad = true;
        private bool keyboardFauxDrawMode;
        private bool keyboardFauxEraseMode;

        public StageViewModel()
        {
            // The stage annotates on the camera background's layer: the press toolbar reads it there, and
            // its camera toggle turns the camera background off again.
            pitchCameraBackground = Locator.Current.GetService<PitchCameraBackgroundViewModel>();
            annotationViewModel = pitchCameraBackground.AnnotationViewModel;

            // Opening a workspace (the lobby sets CurrentPresentation) loads its stage data.
            AppInfo.Instance
                .WhenAnyValue(x => x.CurrentPresentation)
                .Where(p => p != null)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async p => await LoadStageWorkspaceAsync(p))
                .DisposeWith(disposables);

            // The background settings saved the workspace folder's background: show its (maybe new) file.
            Locator.Current.GetService<StageBackgroundSettingsViewModel>()?.RequestStageBGUpdate
                .Where(_ => AppInfo.Instance.CurrentApp != AppID.Speech && AppInfo.Instance.CurrentPresentation?.RootFolder != null)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => Background.Background = AppInfo.Instance.CurrentPresentation?.RootFolder?.BackgroundViewModel)
                .DisposeWith(disposables);
        }

        public ObservableCollection<MediaItemViewModel> Items { get => items; set => this.RaiseAndSetIfChanged(ref items, value); }

        public BackgroundItemViewModel Background { get => background; set => this.RaiseAndSetIfChanged(ref background, value); }

        public AnnotationViewModel AnnotationViewModel { get => annotationViewModel; set => this.RaiseAndSetIfChanged(ref annotationViewModel, value); }

        /// <summary>The camera shown behind the content in Speech/PITCH.</summary>
        public MediaItemViewModel PitchCameraBackground { get => pitchCameraBackground; set => this.RaiseAndSetIfChanged(ref pitchCameraBackground, value); }

        public BGFolderModel PitchBackgroundFolderInfo { get => pitchBackgroundFolderInfo; set => this.RaiseAndSetIfChanged(ref pitchBackgroundFolderInfo, value); }

        /// <summary>The canvas the items are placed on, once the view has made it.</summary>
        public ScatterView ScatterView { get => scatterView; set => this.RaiseAndSetIfChanged(ref scatterView, value); }

        /// <summary>The stage data file of the open workspace.</summary>
        public string StageDataPath { get => stageDataPath; set => this.RaiseAndSetIfChanged(ref stageDataPath, value); }

        public bool HasBrandingImage { get => hasBrandingImage; set => this.RaiseAndSetIfChanged(ref hasBrandingImage, value); }

        public double BrandingImageScaledX { get => brandingImageScaledX; set => this.RaiseAndSetIfChanged(ref brandingImageScaledX, value); }

        public double BrandingImageScaledY { get => brandingImageScaledY; set => this.RaiseAndSetIfChanged(ref brandingImageScaledY, value); }

        public double BrandingImageScaledWidth { get => brandingImageScaledWidth; set => this.RaiseAndSetIfChanged(ref brandingImageScaledWidth, value); }

        public double BrandingImageScaledHeight { get => brandingImageScaledHeight; set => this.RaiseAndSetIfChanged(ref brandingImageScaledHeight, value); }

        /// <summary>The background takes keyboard focus when the stage has loaded (the view clears it once done).</summary>
        public bool FocusBackgroundOnLoad { get => focusBackgroundOnLoad; set => this.RaiseAndSetIfChanged(ref focusBackgroundOnLoad, value); }

        public bool KeyboardFauxDrawMode { get => keyboardFauxDrawMode; set => this.RaiseAndSetIfChanged(ref keyboardFauxDrawMode, value); }

        public bool KeyboardFauxEraseMode { get => keyboardFauxEraseMode; set => this.RaiseAndSetIfChanged(ref keyboardFauxEraseMode, value); }

        private static string GetWorkspaceRoot()
        {
            var roots = AppInfo.Instance?.CurrentPresentation?.RootProjectPaths;
            return roots != null && roots.Count > 0 ? roots[0] : null;
        }

        /// <summary>The open workspace's stage data folder (made when missing); null without an open workspace.</summary>
        public async Task<string> GetStageDataFolderAsync()
        {
            var root = GetWorkspaceRoot();
            if (string.IsNullOrEmpty(root))
                return null;
            var folder = Path.GetDirectoryName(ReactivSuite.GetStageDataFilePath(root));
            await Fennedor.Helpers.IO.Util.EnsureFolderExistsAsync(folder);
            return folder;
        }

        /// <summary>
        /// Puts the items of the workspace's stage data file on the stage (each resolved against
        /// the workspace's current location), then tells the shell and the view that the workspace
        /// has loaded.
        /// </summary>
        private async Task LoadStageWorkspaceAsync(PresentationModel presentation)
        {
            var root = presentation.RootProjectPaths.Count > 0 ? presentation.RootProjectPaths[0] : null;
            if (string.IsNullOrEmpty(root))
                return;

            StageDataPath = ReactivSuite.GetStageDataFilePath(root);

            System.Collections.Generic.List<MediaItemViewModel> stored;
            try
            {
                stored = await Task.Run(() => Presentation.GetStageMediaFiles(root));
            }
            catch (Exception e)
            {
                this.Log().Error(e, "Reading the stage data failed: " + StageDataPath);
                stored = new System.Collections.Generic.List<MediaItemViewModel>();
            }

            // The workspace's background is its root folder's background file with the settings
            // kept for it (the add/edit wizard and the background settings write them there).
            var rootFolder = presentation.RootFolder;
            if (rootFolder != null)
            {
                try
                {
                    await rootFolder.LoadMetadata();
                }
                catch (Exception e)
                {
                    this.Log().Error(e, "Reading the background settings failed: " + rootFolder.AbsolutePath);
                }
                Background.Background = rootFolder.BackgroundViewModel;
            }

            Items.Clear();
            foreach (var item in stored ?? Enumerable.Empty<MediaItemViewModel>())
            {
                item.ResolveRelativePath();
                item.UpdateMissingFileFlag();
                item.LoadedFromFile = true;
                Items.Add(item);
            }

            MessageBus.Current.SendMessage(new WorkspaceLoadCompletedEvent());
        }

        /// <summary>
        /// Writes the items on the stage (those that can be stored) to the workspace's stage data
        /// file as JSON with type names (TypeNameHandling.Auto, as Presentation.GetStageMediaFiles reads it).
        /// </summary>
        public async Task SaveStageWorkspaceAsync()
        {
            var folder = await GetStageDataFolderAsync();
            if (folder == null)
                return;

            // Every caller saves the stage on its way out of the workspace. The canvas writes its
            // stacking on the main thread (ObserveOn); yielding once lets that write run before
            // the items are read.
            MessageBus.Current.SendMessage(new SaveEvent(true));
            await Task.Yield();

            var path = ReactivSuite.GetStageDataFilePath(GetWorkspaceRoot());
            var data = new StageDataModel();
            data.Sheets.Add(new StageSheetModel { MediaItems = Items.Where(x => x.IsSerializable).ToList() });

            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
            var json = JsonConvert.SerializeObject(data, Formatting.Indented, settings);
            if (!await Fennedor.Helpers.IO.File.WriteAllTextAsync(path, json))
                this.Log().Warn("Saving the stage data failed: " + path);
            StageDataPath = path;
        }

        /// <summary>Leaving the workspace for the lobby saves the stage.</summary>
        public Task OnExitToMenuAsync()
        {
            return SaveStageWorkspaceAsync();
        }

        /// <summary>Adds a new sticky note to the stage; the canvas places it.</summary>
        public void CreateStageStickyNote()
        {
            var stickyNote = new StickyNoteViewModel(false, false, false, null)
            {
                NeedsPlacementIntoScatterView = true,
                LoadedFromFile = false,
                Scale = 1d,
                Width = StickyNoteViewModel.DEFAULTWIDTH,
                Height = StickyNoteViewModel.DEFAULTHEIGHT,
            };
            Items.Add(stickyNote);
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            disposables.Dispose();
            Background?.Dispose();
        }
    }
}
