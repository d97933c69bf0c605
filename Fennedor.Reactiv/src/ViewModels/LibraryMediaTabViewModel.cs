using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Watcher;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The library's media tab: browses the workspace folders (LibraryViewModel.Folders) on disk.
    /// The current folder's sub-folders and media files are listed into CurrentFolders and
    /// CurrentItems, sorted by CurrentSort, and kept in step with the disk by a folder watcher.
    /// Selecting a folder makes it the app's current folder (AppInfo.CurrentFolder), where new
    /// screenshots, sticky notes and links are saved. Written from its callers (LibraryViewModel,
    /// LibrarySharedMediaTabViewModel, LibraryMediaTabView, the shell).
    /// </summary>
    public class LibraryMediaTabViewModel : LibraryBaseTabViewModel, IActivatableViewModel
    {
        protected CompositeDisposable disposables = new CompositeDisposable();
        protected BehaviorSubject<CompareMediaItems> compareSubject;

        private readonly bool useLibraryFolders;
        private readonly HashSet<string> fileMask = new HashSet<string>(ReactivSuite.SupportedFiles, StringComparer.OrdinalIgnoreCase);
        private readonly SerialDisposable folderWatch = new SerialDisposable();
        private bool disposed;
        private bool showAddNew = true;
        private bool isReadonly;
        private bool isSortEnabled = true;
        private bool canExecuteAddURL = true;
        private SortOption currentSort;
        private SortOptionModel currentSortModel;
        private FolderViewModel currentFolder;
        private ReadOnlyObservableCollection<FolderViewModel> rootFolders;
        private ReadOnlyObservableCollection<FolderViewModel> currentFolders;
        private ObservableCollection<MediaItemViewModel> currentItems = new ObservableCollection<MediaItemViewModel>();
        private readonly ObservableAsPropertyHelper<bool> isInRootFolder;

        /// <summary>The media tab of a workspace library (its folders are the library's folders).</summary>
        public LibraryMediaTabViewModel(LibraryViewModel lbvm)
            : this(lbvm, LibraryTabEnum.Media, MaterialDesignThemes.Wpf.PackIconKind.Panorama, "LibraryTab_Media")
        {
            useLibraryFolders = true;
        }

        protected LibraryMediaTabViewModel(LibraryViewModel lbvm, LibraryTabEnum libraryTab, MaterialDesignThemes.Wpf.PackIconKind icon, string name)
            : base(libraryTab, icon, name)
        {
            LibraryViewModel = lbvm;
            folderWatch.DisposeWith(disposables);

            var playerSettings = Locator.Current.GetService<PlayerSettings>();

            // SortingOptions is ordered like the SortOption values, so a value indexes its model.
            SortingOptions = Enum.GetValues(typeof(SortOption)).Cast<SortOption>()
                .Select(x => new SortOptionModel { SortBy = x, Icon = GetSortIcon(x) }).ToList();
            currentSort = playerSettings?.DefultSortOption ?? SortOption.NameAscending;
            CurrentSortModel = SortingOptions[Convert.ToInt32(CurrentSort)];
            compareSubject = new BehaviorSubject<CompareMediaItems>(new CompareMediaItems(CurrentSort, LocalizationProviderHelper.Instance.CurrentCulture)).DisposeWith(disposables);

            this.WhenAnyValue(x => x.Breadcrumb.Count).Select(x => x == 0)
                .ToProperty(this, x => x.IsInRootFolder, out isInRootFolder).DisposeWith(disposables);

            this.WhenAnyValue(x => x.CurrentSortModel).Where(x => x != null).Subscribe(x => CurrentSort = x.SortBy).DisposeWith(disposables);

            // A differing sort or culture pushes a new comparer and re-sorts the current folder.
            Observable.CombineLatest(this.WhenAnyValue(x => x.CurrentSort), LocalizationProviderHelper.Instance.CurrentCultureObservable,
                    (SortOption sort, System.Globalization.CultureInfo culture) => new Tuple<SortOption, System.Globalization.CultureInfo>(sort, culture))
                .Subscribe(x =>
                {
                    var current = compareSubject.Value;
                    if (x.Item1 != current.SortOption || x.Item2 != current.CultureInfo)
                    {
                        compareSubject.OnNext(new CompareMediaItems(x.Item1, x.Item2));
                        UIThreadHelper.Run(() => CurrentFolder?.ReSortMediaItems(this));
                    }
                }).DisposeWith(disposables);

            FolderSelect = ReactiveCommand.CreateFromTask<FolderViewModel>(folder => SelectFolder(folder, true)).DisposeWith(disposables);
            Back = ReactiveCommand.CreateFromTask(GoBack).DisposeWith(disposables);
            AddURLCommand = ReactiveCommand.Create(() => { }).DisposeWith(disposables);
            HelpCommand = ReactiveCommand.CreateFromTask(ProcessHelpCommand).DisposeWith(disposables);

            // A view rewrote an item's file or thumbnail: the listed item reloads (or remakes) it.
            MessageBus.Current.Listen<Fennedor.Reactiv.Events.ReplaceThumbEvent>().Subscribe(e =>
            {
                var item = CurrentItems?.FirstOrDefault(x => string.Equals(x.AbsolutePath, e.AbsolutePath, StringComparison.OrdinalIgnoreCase));
                if (item == null)
                    return;
                item.ThumbTimestamp = File.GetLastWriteTimeUtc(item.AbsolutePath);
                Locator.Current.GetService<Fennedor.Reactiv.Cache.IReactivCacheQueue>()?.LoadThumbnailAsync(item, true).Forget();
            }).DisposeWith(disposables);
        }

        public ViewModelActivator Activator { get; } = new ViewModelActivator();

        public LibraryViewModel LibraryViewModel { get; private set; }

        public AppInfo AppInfo { get; } = AppInfo.Instance;

        /// <summary>Folders opened below the start folder, the last one being the current folder.</summary>
        public ObservableCollection<FolderViewModel> Breadcrumb { get; } = new ObservableCollection<FolderViewModel>();

        public IList<SortOptionModel> SortingOptions { get; private set; }

        public SortOptionModel CurrentSortModel { get => currentSortModel; set => this.RaiseAndSetIfChanged(ref currentSortModel, value); }

        public SortOption CurrentSort { get => currentSort; set => this.RaiseAndSetIfChanged(ref currentSort, value); }

        /// <summary>The comparer the current folder is sorted with.</summary>
        public CompareMediaItems CurrentComparer => compareSubject.Value;

        public bool IsInRootFolder => isInRootFolder.Value;

        public bool IsSortEnabled { get => isSortEnabled; set => this.RaiseAndSetIfChanged(ref isSortEnabled, value); }

        public bool ShowAddNew { get => showAddNew; set => this.RaiseAndSetIfChanged(ref showAddNew, value); }

        public bool IsReadonly { get => isReadonly; set => this.RaiseAndSetIfChanged(ref isReadonly, value); }

        public bool CanExecuteAddURL { get => canExecuteAddURL; set => this.RaiseAndSetIfChanged(ref canExecuteAddURL, value); }

        public FolderViewModel CurrentFolder { get => currentFolder; set => this.RaiseAndSetIfChanged(ref currentFolder, value); }

        public ReadOnlyObservableCollection<FolderViewModel> RootFolders { get => rootFolders; set => this.RaiseAndSetIfChanged(ref rootFolders, value); }

        public ReadOnlyObservableCollection<FolderViewModel> CurrentFolders { get => currentFolders; set => this.RaiseAndSetIfChanged(ref currentFolders, value); }

        public ObservableCollection<MediaItemViewModel> CurrentItems { get => currentItems; set => this.RaiseAndSetIfChanged(ref currentItems, value); }

        public ReactiveCommand<FolderViewModel, Unit> FolderSelect { get; private set; }

        public ReactiveCommand<Unit, Unit> Back { get; private set; }

        /// <summary>The view answers it with the add-link dialog.</summary>
        public ReactiveCommand<Unit, Unit> AddURLCommand { get; private set; }

        /// <summary>The add-new button.</summary>
        public ReactiveCommand<Unit, Unit> HelpCommand { get; private set; }

        /// <summary>
        /// Starts the tab on a newly loaded workspace: the breadcrumb restarts, and the media tab
        /// opens its root folder (the scribble storage folder or the first one).
        /// </summary>
        public virtual async Task LoadNewWorkspace(CompositeDisposable lastWorkspaceDisposable)
        {
            Breadcrumb.Clear();

            if (useLibraryFolders)
                RootFolders = new ReadOnlyObservableCollection<FolderViewModel>(LibraryViewModel.Folders ?? new ObservableCollection<FolderViewModel>());

            CurrentFolder = null;
            CurrentFolders = RootFolders;
            CurrentItems = new ObservableCollection<MediaItemViewModel>();

            lastWorkspaceDisposable?.Add(Disposable.Create(() => folderWatch.Disposable = null));

            if (useLibraryFolders)
            {
                var root = GetRootFolder();
                if (root != null)
                    await SelectFolder(root, false);
            }
        }

        /// <summary>The workspace root folder: the scribble storage folder, else the first folder.</summary>
        public FolderViewModel GetRootFolder()
        {
            var folders = LibraryViewModel?.Folders;
            if (folders == null || folders.Count == 0)
                return null;
            return folders.FirstOrDefault(x => x.IsScribbleStorageFolder) ?? folders[0];
        }

        /// <summary>Leaves the current workspace: nothing is listed or watched any more.</summary>
        public void Reset()
        {
            folderWatch.Disposable = null;
            Breadcrumb.Clear();
            CurrentFolder = null;
            CurrentFolders = RootFolders = null;
            CurrentItems = new ObservableCollection<MediaItemViewModel>();
        }

        /// <summary>
        /// Opens folder: lists its sub-folders and media files from disk (again when it was not
        /// synced yet), sorts them and shows them, and watches the folder for changes. With
        /// addToBreadcrumb the folder is opened below the current one (Back returns from it).
        /// </summary>
        public async Task SelectFolder(FolderViewModel folder, bool addToBreadcrumb)
        {
            if (folder == null)
                return;

            if (addToBreadcrumb && (Breadcrumb.Count == 0 || Breadcrumb[Breadcrumb.Count - 1] != folder))
                Breadcrumb.Add(folder);

            CurrentFolder = folder;
            UpdateCurrentFolder(folder);

            if (!folder.DidInitialSync)
            {
                await SyncFolderAsync(folder);
                folder.DidInitialSync = true;
            }

            folder.ReSortMediaItems(this);
            CurrentFolders = new ReadOnlyObservableCollection<FolderViewModel>(folder.Folders);
            CurrentItems = folder.Items;

            WatchFolder(folder);
        }

        /// <summary>Makes folder the app's current folder (the shared tab keeps it).</summary>
        protected virtual void UpdateCurrentFolder(FolderViewModel folder)
        {
            AppInfo.Instance.CurrentFolder = folder;
        }

        /// <summary>Opens the add-media dialog, which copies files into the current folder.</summary>
        protected virtual async Task ProcessHelpCommand()
        {
            await UIThreadHelper.RunAsync(async () =>
            {
                var playerSettings = Locator.Current.GetService<PlayerSettings>();
                double width = 830;
                double height = 550;
                if (playerSettings.AddNewWindowSize.Width > 0 && playerSettings.AddNewWindowSize.Height > 0)
                {
                    width = Math.Floor(playerSettings.AddNewWindowSize.Width);
                    height = Math.Floor(playerSettings.AddNewWindowSize.Height);
                }

                await Locator.Current.GetService<IWindowHostService>().ShowAsync(new WindowHostSettings()
                {
                    ShowMaxRestoreButton = false,
                    ShowMinButton = false,
                    ShowFullScreenButton = false,
                    Height = height,
                    Width = width,
                    MinWidth = 830,
                    MinHeight = 550,
                    EnableEnhancedTouch = false,
                }, this, Locator.Current.GetService<AddMediaDialogViewModel>());
            });
        }

        private async Task GoBack()
        {
            if (Breadcrumb.Count > 0)
                Breadcrumb.RemoveAt(Breadcrumb.Count - 1);

            if (Breadcrumb.Count > 0)
            {
                await SelectFolder(Breadcrumb[Breadcrumb.Count - 1], false);
            }
            else if (useLibraryFolders)
            {
                await SelectFolder(GetRootFolder(), false);
            }
            else
            {
                folderWatch.Disposable = null;
                CurrentFolder = null;
                CurrentFolders = RootFolders;
                CurrentItems = new ObservableCollection<MediaItemViewModel>();
            }
        }

        /// <summary>
        /// Brings folder.Folders and folder.Items in line with the disk: entries whose path is gone
        /// are dropped, new sub-folders and supported files are added, kept entries keep their view
        /// models. Cache folders (_$) and hidden entries are not listed.
        /// </summary>
        private async Task SyncFolderAsync(FolderViewModel folder)
        {
            var path = folder.AbsolutePath;
            if (string.IsNullOrEmpty(path))
                return;

            var listing = await Task.Run(() => ListFolder(path, fileMask));

            foreach (var old in folder.Folders.Where(x => !listing.Item1.Contains(x.AbsolutePath, StringComparer.OrdinalIgnoreCase)).ToList())
            {
                folder.Folders.Remove(old);
                old.Dispose();
            }
            foreach (var old in folder.Items.Where(x => !listing.Item2.Contains(x.AbsolutePath, StringComparer.OrdinalIgnoreCase)).ToList())
            {
                folder.Items.Remove(old);
                old.Dispose();
            }

            foreach (var dir in listing.Item1)
            {
                if (folder.Folders.Any(x => string.Equals(x.AbsolutePath, dir, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var sub = new FolderViewModel { IsSharedItem = folder.IsSharedItem };
                sub.SetAbsolutePath(dir);
                sub.Parent = folder;
                folder.Folders.Add(sub);
            }

            foreach (var file in listing.Item2)
            {
                if (folder.Items.Any(x => string.Equals(x.AbsolutePath, file, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var item = FolderViewModel.CreateFileObject(file);
                if (item == null)
                    continue;
                item.Library = LibraryViewModel;
                folder.Items.Add(item);
            }

            // Each listed item gets its cached thumbnail loaded, or made by its cache creator.
            var cacheQueue = Locator.Current.GetService<Fennedor.Reactiv.Cache.IReactivCacheQueue>();
            foreach (var item in folder.Items.ToList())
                cacheQueue?.LoadThumbnailAsync(item).Forget();
        }

        /// <summary>The sub-folders and the supported files of path (full paths); empty when it cannot be read.</summary>
        internal static Tuple<List<string>, List<string>> ListFolder(string path, ICollection<string> extensions)
        {
            var dirs = new List<string>();
            var files = new List<string>();
            try
            {
                var dirInfo = new DirectoryInfo(path);
                if (!dirInfo.Exists)
                    return Tuple.Create(dirs, files);

                foreach (var d in dirInfo.EnumerateDirectories())
                {
                    if ((d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0 || d.Name.StartsWith("_$"))
                        continue;
                    dirs.Add(d.FullName);
                }

                foreach (var f in dirInfo.EnumerateFiles())
                {
                    if ((f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                        continue;
                    if (extensions.Contains(f.Extension))
                        files.Add(f.FullName);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                LogHost.Default.Warn(ex, $"Could not list {path}");
            }
            return Tuple.Create(dirs, files);
        }

        /// <summary>
        /// Watches the current folder: a change of its files or sub-folders re-lists it on the UI
        /// thread (only while it is still the current folder).
        /// </summary>
        private void WatchFolder(FolderViewModel folder)
        {
            folderWatch.Disposable = null;

            var watcherService = Locator.Current.GetService<IReactivWatcherService>();
            if (watcherService == null || string.IsNullOrEmpty(folder.AbsolutePath))
                return;

            try
            {
                folderWatch.Disposable = watcherService.ProcessChange(folder.AbsolutePath, change =>
                {
                    var changed = change.ChangeType == ReactivWatcherChangeType.Renamed ? change.OldFilePath : change.FilePath;
                    if (!string.Equals(Path.GetDirectoryName(changed ?? string.Empty), folder.AbsolutePath.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(Path.GetDirectoryName(change.FilePath ?? string.Empty), folder.AbsolutePath.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                        return;

                    _ = UIThreadHelper.RunAsync(async () =>
                    {
                        if (CurrentFolder != folder)
                            return;
                        await SyncFolderAsync(folder);
                        folder.ReSortMediaItems(this);
                    });
                });
            }
            catch (Exception ex)
            {
                LogHost.Default.Warn(ex, $"Could not watch {folder.AbsolutePath}");
            }
        }

        private static ReactivIconKind GetSortIcon(SortOption option)
        {
            switch (option)
            {
                case SortOption.NameAscending:
                case SortOption.AlphabeticalAscending:
                    return ReactivIconKind.SortAlphabeticalAscending;
                case SortOption.NameDescending:
                case SortOption.AlphabeticalDescending:
                    return ReactivIconKind.SortAlphabeticalDescending;
                case SortOption.DateTimeAscending:
                case SortOption.OldestToNewest:
                    return ReactivIconKind.SortUpArrowOrdered;
                default:
                    return ReactivIconKind.SortDownArrowOrdered;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                    disposables.Dispose();
                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
