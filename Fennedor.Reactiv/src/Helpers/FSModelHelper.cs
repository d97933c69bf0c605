/*
 * Builds an in-memory tree of folder and file models for directories on disk and keeps one chosen
 * folder of that tree in step with the file system. PopulateModelAsync maps a directory to a root
 * drive model, walks the relative path down to the target folder and fills it with subfolders,
 * shortcut folders and supported files, then drops entries whose disk item is gone and starts
 * either child counts or background population for each subfolder. WatchFolderAsync does the same
 * for one folder, then subscribes to the watcher service for changes directly inside it and starts
 * a timer that re-syncs it with Workspace. The watched folder, the watcher subscription and the
 * timer are static and shared, so only one folder is watched at a time. StopWatching clears the
 * watched folder and the subscription.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Splat;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Reactiv.Watcher;
using Directory = Fennedor.Helpers.IO.Directory;
using File = Fennedor.Helpers.IO.File;

namespace Fennedor.Reactiv.Helpers
{
    /// <summary>
    /// Every member is static, so a second call to WatchFolderAsync replaces the folder being
    /// watched by the first.
    /// </summary>
    public static class FSModelHelper
    {
        #region Constants

        /// <summary>
        /// Read in minutes through TimeSpan.FromMinutes, so a value of 5 makes the timer tick every
        /// five minutes.
        /// </summary>
        public const int CloudPollingInterval = 5;

        #endregion

        #region Variables

        /// <summary>
        /// Set by WatchFolderAsync and cleared by StopWatching. Watcher callbacks and Timer_Tick
        /// re-read it on each event, so clearing it makes them do nothing.
        /// </summary>
        private static BaseFSModel currentFolder = null;
        /// <summary>
        /// A single separator character, used to split full paths and folder IDs into name
        /// segments.
        /// </summary>
        private static readonly char[] dividers = new char[] { System.IO.Path.DirectorySeparatorChar };
        /// <summary>
        /// Left null when the locator lookup throws, so callers reach it through the
        /// null-conditional operator, and watching then silently does nothing.
        /// </summary>
        private static readonly IReactivWatcherService watcherService;
        /// <summary>
        /// Holds only the active watcher subscription. Clear disposes what it holds, which is how
        /// both a new watch and StopWatching end the previous subscription.
        /// </summary>
        private static readonly CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// DispatcherTimer raises Tick on the dispatcher of the thread that first touches this
        /// class, so Timer_Tick runs there and not on a pool thread.
        /// </summary>
        private static readonly DispatcherTimer timer;
        /// <summary>
        /// Shared empty mask set that AddFileToList reads as "show every file". It is handed to
        /// callers as a plain HashSet, so it has to stay empty.
        /// </summary>
        private static readonly HashSet<string> EmptyList = new HashSet<string>();

        #endregion

        #region Constructors

        /// <summary>
        /// Runs once, before the first use of the class. A failed watcher lookup is logged instead
        /// of thrown, so the type still initializes; in both catch branches the field ends up null.
        /// </summary>
        static FSModelHelper()
        {
            try
            {
                watcherService = Locator.Current.GetService<IReactivWatcherService>();
            }
            catch (ManagementException ex)
            {
                LogHost.Default.Error(ex, "Failed to initialize IReactivWatcherService.");
                watcherService = null;
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, "Failed to initialize IReactivWatcherService.");
            }

            // Created stopped. Only WatchFolderAsync starts it, and only Timer_Tick stops it.
            timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(CloudPollingInterval)
            };
            timer.Tick += Timer_Tick;
        }

        #endregion

        #region FSModelHelper Implementation

        /// <summary>
        /// Populates the file's parent folder with no masks, which become EmptyList so every
        /// supported file is listed, and without force-resyncing, so existing children stay. It
        /// then returns the first item whose Alias equals the file name. For a placeholder file,
        /// Alias is the name without its placeholder extension, so asking for "report.pdf" matches
        /// an on-disk "report.pdf" plus that extension. It returns null when the folder can't be
        /// populated or nothing matches.
        /// </summary>
        public static async Task<BaseFSModel> FindAsync(FileInfo fileInfo)
        {
            BaseFSModel folderModel = await PopulateModelAsync(fileInfo.Directory, null, false, true);
            if (folderModel == null)
            {
                return null;
            }

            // Plain string equality is ordinal and case-sensitive, so a name that differs only in
            // case does not match.
            foreach (BaseFSModel file in folderModel.Items)
            {
                if (file.Alias == fileInfo.Name)
                {
                    return file;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a detached folder model with no parent. Nothing is inserted into any tree.
        /// </summary>
        public static FolderFSModel CreateModel(DirectoryInfo dirInfo)
        {
            return CreateModel(dirInfo, null);
        }
        private static FolderFSModel CreateModel(DirectoryInfo dirInfo, FolderFSModel parentFolder)
        {
            // The trailing separator makes a path such as C:\Data into "C:\Data\", the same form
            // as Path and as the directory string the watcher callback compares against.
            string path = $"{dirInfo.FullName}{System.IO.Path.DirectorySeparatorChar}";

            bool hasWritePermission = Directory.HasWritePermission(path);
            // Write permission implies read, so the read probe only runs when write is denied.
            // CanCreateFolder below follows the same short-circuit.
            bool hasReadPermission = hasWritePermission || Directory.HasReadPermission(path);

            return new FolderFSModel
            {
                Alias = dirInfo.Name,
                ID = dirInfo.FullName,
                IsSelected = false,
                Parent = parentFolder,
                Path = $"{dirInfo.FullName}{System.IO.Path.DirectorySeparatorChar}",
                FileSystemType = FileSystemTypeEnum.LocalDir,
                HasReadPermission = hasReadPermission,
                HasWritePermission = hasWritePermission,
                CanCreateFolder = hasWritePermission || Directory.CanCreateFolder(path),
                IsSyncing = true
            };
        }

        /// <summary>
        /// Builds a detached file model with no parent. Unlike AddFileToList, it loads no preview
        /// image and does no placeholder handling.
        /// </summary>
        public static FileFSModel CreateModel(FileInfo fileInfo)
        {
            return CreateModel(fileInfo, null);
        }

        private static FileFSModel CreateModel(FileInfo fileInfo, FolderFSModel parentFolder)
        {
            return new FileFSModel
            {
                Alias = fileInfo.Name,
                ID = fileInfo.FullName,
                IsSelected = false,
                Parent = parentFolder,
                Path = fileInfo.FullName
            };
        }

        /// <summary>
        /// The steps run in order: remember the argument, end the previous subscription, fall back
        /// to the first visible root when no usable path is given, sync with Workspace and populate
        /// without clearing. If the argument is null, the root is populated and returned, but
        /// currentFolder stays null, so no watcher and no timer are started. The returned model is
        /// the one that was actually populated.
        /// </summary>
        public static async Task<BaseFSModel> WatchFolderAsync(this BaseFSModel folderToWatch, HashSet<string> masks)
        {
            currentFolder = folderToWatch;
            disposables.Clear();

            if (folderToWatch is null || string.IsNullOrWhiteSpace(folderToWatch.PhysicalPath))
            {
                folderToWatch = GetRootFolder();
            }

            await Workspace.SyncFolderAsync(folderToWatch.PhysicalPath);
            await PopulateModelLogicAsync(folderToWatch, masks, false, true);

            // The watcher and timer are attached only when the folder exists on disk, so a missing
            // folder is returned as it is, unwatched.
            if (await Directory.ExistsAsync(folderToWatch.PhysicalPath) && currentFolder != null)
            {
                // Handles only events whose parent directory equals currentFolder.PhysicalPath.
                // Changes inside subfolders are ignored. Any exception is swallowed, so a bad
                // event never reaches the watcher service.
                watcherService?.ProcessChange(currentFolder.PhysicalPath, async (change) =>
                {
                    try
                    {
                        // A FileInfo is built for every path. For a directory, Exists is false,
                        // which is what sends folders to the DirectoryInfo branch below.
                        FileInfo fileInfo = new FileInfo(change.FilePath);
                        // The appended backslash matches the trailing-separator form of
                        // PhysicalPath: a change to C:\Data\a.txt yields "C:\Data\", which equals
                        // a watched PhysicalPath of "C:\Data\".
                        string directory = fileInfo.Directory.FullName + "\\";

                        // currentFolder is checked again here because StopWatching can clear it
                        // while an event is still being handled.
                        if (currentFolder != null && directory == currentFolder.PhysicalPath)
                        {
                            switch (change.ChangeType)
                            {
                                case ReactivWatcherChangeType.Created:
                                    // For a new file that is not itself a placeholder,
                                    // RemovePlaceholderFiles is called with its name before the
                                    // file is added.
                                    if (!ReactivSuite.IsAPlaceholderFile(fileInfo.Name))
                                    {
                                        await currentFolder.RemovePlaceholderFiles(fileInfo.Name);
                                    }
                                    if (fileInfo.Exists)
                                    {
                                        await AddFileToList(fileInfo, currentFolder, masks);
                                    }
                                    else
                                    {
                                        DirectoryInfo newFolder = new DirectoryInfo(change.FilePath);
                                        if (newFolder.Exists)
                                        {
                                            await AddFolderAsync(currentFolder, newFolder);
                                        }
                                    }
                                    break;
                                // Content changes don't alter the listing, so nothing is done.
                                case ReactivWatcherChangeType.Changed:
                                    break;
                                case ReactivWatcherChangeType.Deleted:
                                    await currentFolder.RemoveAsync(change.FilePath);
                                    break;
                                // The entry at the old path is removed first. The new name then
                                // goes through the same file-or-folder logic as Created, without
                                // the placeholder cleanup.
                                case ReactivWatcherChangeType.Renamed:
                                    await currentFolder.RemoveAsync(change.OldFilePath);
                                    if (fileInfo.Exists)
                                    {
                                        await AddFileToList(fileInfo, currentFolder, masks);
                                    }
                                    else
                                    {
                                        DirectoryInfo newFolder = new DirectoryInfo(change.FilePath);
                                        if (newFolder.Exists)
                                        {
                                            await AddFolderAsync(currentFolder, newFolder);
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                    catch { }
                }).DisposeWith(disposables);

                timer.Start();
            }

            return folderToWatch;
        }

        /// <summary>
        /// Runs as an async void event handler, so every exception is swallowed here instead of
        /// reaching the dispatcher. The timer stops itself once nothing is watched; otherwise the
        /// watched folder is synced with Workspace on each tick.
        /// </summary>
        private static async void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (currentFolder == null)
                {
                    timer.Stop();
                }
                else
                {
                    await Workspace.SyncFolderAsync(currentFolder.PhysicalPath);
                }
            }
            catch { }
        }

        /// <summary>
        /// Clears the current folder and disposes the watcher: callbacks still in flight then ignore
        /// every event, and the timer stops at its next tick.
        /// </summary>
        public static void StopWatching()
        {
            currentFolder = null;
            disposables.Clear();
        }

        /// <summary>
        /// Used only by watcher events. It makes sure the directory exists, asks Workspace for its
        /// folder ID, and builds a CloudDir model only when an ID comes back. It returns true only
        /// when the folder was inserted. A null or file parent, a missing ID, an already-present
        /// folder (by the model's equality) and any exception all return false.
        /// </summary>
        private static async Task<bool> AddFolderAsync(this BaseFSModel parentFolder, DirectoryInfo folderModel)
        {
            if (parentFolder is null || parentFolder.IsFile)
            {
                return false;
            }

            try
            {
                DirectoryInfo dirInfo = await Directory.CreateDirectoryAsync(folderModel.FullName);
                string folderID = await Workspace.GetFolderIDAsync(dirInfo);
                if (folderID != null)
                {
                    FolderFSModel newFolder = new FolderFSModel
                    {
                        Alias = System.IO.Path.GetFileName(dirInfo.Name),
                        ID = folderID,
                        Parent = parentFolder,
                        FileSystemType = FileSystemTypeEnum.CloudDir,
                        Path = folderModel.FullName,
                        IsSyncing = true
                    };

                    // Contains relies on the model's equality, so a folder already in the list is
                    // neither probed nor inserted again.
                    if (!parentFolder.ChildFolders.Contains(newFolder))
                    {
                        await Directory.GetSystemIconAsync(dirInfo.FullName);
                        bool hasWritePermission = Directory.HasWritePermission(dirInfo.FullName);
                        bool hasReadPermission = hasWritePermission || Directory.HasReadPermission(dirInfo.FullName);

                        newFolder.HasReadPermission = hasReadPermission;
                        newFolder.HasWritePermission = hasWritePermission;
                        newFolder.CanCreateFolder = hasWritePermission || Directory.CanCreateFolder(dirInfo.FullName);

                        await parentFolder.InsertFolder(newFolder);
                        return true;
                    }

                    return false;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null masks become EmptyList, so every file is shown. For a null or missing directory,
        /// the first root marked DisplayToUser is populated instead. A failing root is skipped in
        /// favour of the next one, and null is returned when none works.
        /// </summary>
        public static async Task<BaseFSModel> PopulateModelAsync(DirectoryInfo parentFolder , FileMasks masks, bool forceresyncing, bool addChildPlaceholders)
        {
            var iwbMasks = masks is null ? EmptyList : masks.IWBMask;

            if (parentFolder is null || !parentFolder.Exists)
            {
                foreach (BaseFSModel root in Workspace.RootDrives)
                {
                    try
                    {
                        if (root.DisplayToUser)
                        {
                            return await PopulateModelAsync(root, iwbMasks, forceresyncing, addChildPlaceholders);
                        }
                    }
                    catch { }
                }
                return null;
            }

            // Takes the first root in RootDrives order whose path is a prefix. When none matches,
            // a root model is built from the path's top directory.
            BaseFSModel matchedRoot = GetRootFolder(parentFolder);
            if (matchedRoot is null)
            {
                matchedRoot = GetRootOfPath(parentFolder);
            }

            // Cuts the root's PhysicalPath off the front and splits the rest. With a root of
            // "C:\Users\me\" and a directory of C:\Users\me\Docs\A, the rest is "Docs\A", giving
            // ["Docs","A"]. A directory equal to the root gives no segments, and the root itself
            // is populated.
            string[] pathSegments = parentFolder.FullName.Substring(matchedRoot.PhysicalPath.Length, parentFolder.FullName.Length - matchedRoot.PhysicalPath.Length).Split(dividers, StringSplitOptions.RemoveEmptyEntries);
            return await PopulateModelAsync(await ConvertToFSModel(matchedRoot, pathSegments), iwbMasks, forceresyncing, addChildPlaceholders);
        }

        /// <summary>
        /// A null or blank path falls back to the default root. A folder whose read permission is
        /// explicitly false is not read at all: the default root is returned without being
        /// populated. A null permission counts as readable.
        /// </summary>
        private static async Task<BaseFSModel> PopulateModelAsync(this BaseFSModel parentFolder, HashSet<string> masks, bool forceresyncing,bool addChildPlaceholders)
        {
            if (parentFolder is null || string.IsNullOrWhiteSpace(parentFolder.PhysicalPath))
            {
                parentFolder = GetRootFolder();
            }

            if (parentFolder.HasReadPermission != null && parentFolder.HasReadPermission == false)
            {
                return GetRootFolder();
            }

            return await PopulateModelLogicAsync(parentFolder, masks, forceresyncing, addChildPlaceholders);
        }

        /// <summary>
        /// Picks the root with the longest PhysicalPath that prefixes the path after
        /// Workspace.GetPhysicalPath normalizes it. With roots "C:\" and "C:\Cloud\" and the path
        /// C:\Cloud\x, both match and "C:\Cloud\" wins, being 9 characters long against 3. Null,
        /// blank or file roots are skipped. It returns null for a null list, a blank path or no
        /// match.
        /// </summary>
        public static BaseFSModel GetBestRoot(ICollection<BaseFSModel> rootDirs, string pathToResolve)
        {
            if (rootDirs is null || string.IsNullOrWhiteSpace(pathToResolve))
            {
                return null;
            }

            pathToResolve = Workspace.GetPhysicalPath(pathToResolve);

            BaseFSModel best = null;
            foreach (BaseFSModel rootDir in rootDirs)
            {
                if (rootDir is null || string.IsNullOrWhiteSpace(rootDir.PhysicalPath) || rootDir.IsFile)
                {
                    continue;
                }
                // string.StartsWith(string) compares case-sensitively with the current culture.
                if (pathToResolve.StartsWith(rootDir.PhysicalPath))
                {
                    if (best is null || rootDir.PhysicalPath.Length > best.PhysicalPath.Length)
                    {
                        best = rootDir;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// A folder missing on disk is returned unchanged, keeping its old children. With
        /// forceresyncing, all child collections and counters are reset on the UI thread before the
        /// folder is refilled. Without it, existing children stay and only new ones are added.
        /// </summary>
        private static async Task<BaseFSModel> PopulateModelLogicAsync(BaseFSModel parentFolder, HashSet<string> masks, bool forceresyncing, bool addChildPlaceholders)
        {
            if (!await Directory.ExistsAsync(parentFolder.PhysicalPath))
            {
                return parentFolder;
            }

            if (forceresyncing)
            {
                await UIThreadHelper.RunAsync(() =>
                {
                    parentFolder.Items.Clear();
                    parentFolder.ChildFolders.Clear();
                    parentFolder.ChildFiles.Clear();
                    parentFolder.ChildFileCount = 0;
                    parentFolder.ChildFolderCount = 0;
                });

                await Task.Delay(0); //Breathe to allow counter animation to flush out to GUI
            }

            await PopulateItemsAsync(parentFolder, masks);

            // Users that aren't CloudUser get only child counts for the subfolders. CloudUser
            // triggers placeholder creation and a background populate of every subfolder.
            bool countOnly = !(AppInfo.Instance.ActiveUser is Models.UserManagement.CloudUser);
            await AddResyncingIndicators(parentFolder, countOnly, masks);

            return parentFolder;
        }

        /// <summary>
        /// Adds folders, then shortcut folders, then files, and only then removes entries whose
        /// disk item is gone. Each add step skips items already present, so a repeated call only
        /// adds what is new.
        /// </summary>
        private static async Task PopulateItemsAsync(BaseFSModel folderToSync, HashSet<string> masks)
        {
            await AddUIFolder(folderToSync);
            await AddUIShortcutFolder(folderToSync);
            await AddUIFile(folderToSync, masks);
            await RemoveUnknownItems(folderToSync);
        }

        /// <summary>
        /// Hidden files and .lnk files are skipped; shortcuts are shown as folders by
        /// AddUIShortcutFolder. Only supported or placeholder files are considered. A file whose
        /// name without extension is in SpecialFiles gets no model. skipSort is passed through to
        /// InsertFile, so a bulk caller can sort once at the end.
        /// </summary>
        private static async Task AddFileToList(FileInfo info, BaseFSModel parentFolder, HashSet<string> masks, bool skipSort = false)
        {
            if (info.Exists && (info.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden &&
                info.Extension != ".lnk")
            {
                if (ReactivSuite.IsSupportedFile(info.FullName, false) || ReactivSuite.IsPlaceholderFile(info.FullName))
                {
                    FileFSModel child = null;
                    // A placeholder or syncing file stands for the file named without that
                    // extension. For "report.pdf" plus that extension, the Alias and the final
                    // segment of Path are "report.pdf", while PlaceholderPath keeps the real file
                    // on disk. The SpecialFiles check strips one more extension, so it tests
                    // "report".
                    if (info.Extension == ReactivSuite.PlaceholderExtension || info.Extension == ReactivSuite.SyncingExtension)
                    {
                        string aliasName = System.IO.Path.GetFileNameWithoutExtension(info.Name);
                        if (!ReactivSuite.SpecialFiles.Contains(System.IO.Path.GetFileNameWithoutExtension(aliasName)))
                        {
                            // placeholder file
                            child = new FileFSModel
                            {
                                Alias = aliasName,
                                ID = info.Name,
                                IsSelected = false,
                                Parent = parentFolder,
                                Path = System.IO.Path.Combine(info.Directory.FullName, aliasName),
                                IsPlaceholderFile = true,
                                PlaceholderPath = info.FullName,
                                IsSyncing = true
                            };
                        }
                    }
                    else
                    {
                        if (!ReactivSuite.SpecialFiles.Contains(System.IO.Path.GetFileNameWithoutExtension(info.Name)))
                        {
                            // normal file
                            child = new FileFSModel
                            {
                                Alias = info.Name,
                                ID = info.Name,
                                IsSelected = false,
                                Parent = parentFolder,
                                Path = info.FullName,
                                IconImage = await File.GetPreviewImageAsync(info.FullName, false)
                            };
                        }
                    }

                    // Contains relies on the model's equality, which keeps a repeated populate
                    // from adding the same file twice.
                    if (child != null && !parentFolder.ChildFiles.Contains(child))
                    {
                        child.CanBeBackground = ReactivSuite.ImageFileSet.Contains(info.Extension);
                        // Null masks hide every file, an empty set shows every file, and otherwise
                        // the alias's extension must be in the set.
                        child.DisplayInExplorer = masks != null && (masks.Count == 0 || masks.Contains(System.IO.Path.GetExtension(child.Alias)));
                        await parentFolder.InsertFile(child, skipSort);
                    }
                }
            }
        }

        /// <summary>
        /// Walks the segments from the root and returns the deepest model reached. If a segment
        /// can't be resolved, for example ["Docs","Gone"] where Gone does not exist, the walk stops
        /// and returns the Docs model instead of failing.
        /// </summary>
        private static async Task<BaseFSModel> ConvertToFSModel(BaseFSModel root, string[] segments)
        {
            BaseFSModel currItem = root;
            foreach (string segment in segments)
            {
                BaseFSModel child = await GetSegment(currItem, segment);
                if (child is null)
                {
                    return currItem;
                }
                currItem = child;
            }
            return currItem;
        }

        /// <summary>
        /// An existing child whose Alias matches exactly is reused. Otherwise a model is built from
        /// disk, but only if the directory exists and its name isn't special. That model is
        /// inserted into the parent before it is returned, so the walk leaves the visited path in
        /// the tree.
        /// </summary>
        private static async Task<BaseFSModel> GetSegment(BaseFSModel segmentParent, string segment)
        {
            foreach (BaseFSModel item in segmentParent.Items)
            {
                if (item.Alias == segment)
                {
                    return item;
                }
            }

            // not found
            var childFolder = System.IO.Path.Combine(segmentParent.PhysicalPath, segment);

            DirectoryInfo childSegmentInfo = new DirectoryInfo(childFolder);
            if (!ReactivSuite.IsSpecialFolder(childSegmentInfo.Name) && childSegmentInfo.Exists)
            {
                string newPath = $"{childSegmentInfo.FullName}{System.IO.Path.DirectorySeparatorChar}";

                bool canWrite = Directory.HasWritePermission(newPath);
                bool canRead = canWrite || Directory.HasReadPermission(newPath);
                string folderID = await Workspace.GetFolderIDAsync(childSegmentInfo);
                FolderFSModel newFolder = new FolderFSModel
                {
                    Alias = childSegmentInfo.Name,
                    ID = folderID,
                    IsSelected = false,
                    Parent = segmentParent,
                    Path = $"{childSegmentInfo.FullName}{System.IO.Path.DirectorySeparatorChar}",
                    FileSystemType = FileSystemTypeEnum.LocalDir,
                    HasReadPermission = canRead,
                    HasWritePermission = canWrite,
                    CanCreateFolder = canWrite || Directory.CanCreateFolder(newPath),
                    IsSyncing = true
                };

                await segmentParent.InsertFolder(newFolder);
                return newFolder;
            }
            return null;
        }

        /// <summary>
        /// A directory passes only if it exists, isn't hidden and its name isn't special.
        /// </summary>
        private static bool IsValidDir(DirectoryInfo dir)
        {
            return dir.Exists &&
                (dir.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden &&
                !ReactivSuite.IsSpecialFolder(dir.Name);
        }

        /// <summary>
        /// Returns the first root with DisplayToUser set, else the first entry. It needs RootDrives
        /// to have at least one entry.
        /// </summary>
        private static BaseFSModel GetRootFolder()
        {
            foreach (BaseFSModel item in Workspace.RootDrives)
            {
                if (item.DisplayToUser)
                {
                    return item;
                }
            }
            return Workspace.RootDrives[0];
        }

        /// <summary>
        /// Returns the first root in list order whose path prefixes the folder, not the longest
        /// match as GetBestRoot does, or null when none matches.
        /// </summary>
        private static BaseFSModel GetRootFolder(DirectoryInfo folder)
        {
            foreach (BaseFSModel item in Workspace.RootDrives)
            {
                if (folder.FullName.StartsWith(item.PhysicalPath))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Climbs Parent until the top directory, such as "C:\" or the share root of a UNC path,
        /// and builds a volatile, visible root model for it. A path starting with two backslashes
        /// gets the network folder icon. The model is not added to RootDrives.
        /// </summary>
        private static BaseFSModel GetRootOfPath(DirectoryInfo dirInfo)
        {
            if (dirInfo is null)
            {
                return null;
            }

            if (dirInfo.Parent is null)
            {
                bool hasWritePermission = Directory.HasWritePermission(dirInfo.FullName);
                bool hasReadPermission = hasWritePermission || Directory.HasReadPermission(dirInfo.FullName);

                return new FolderFSModel
                {
                    ID = dirInfo.FullName,
                    Alias = dirInfo.Name,
                    Path = dirInfo.FullName,
                    DisplayToUser = true,
                    Icon = dirInfo.FullName.StartsWith("\\\\") ? "FolderNetwork" : "Folder",
                    IsFile = false,
                    IsVolitile = true,
                    HasReadPermission = hasReadPermission,
                    HasWritePermission = hasWritePermission,
                    CanCreateFolder = hasWritePermission || Directory.CanCreateFolder(dirInfo.FullName),
                };
            }
            return GetRootOfPath(dirInfo.Parent);
        }

        /// <summary>
        /// Each valid subdirectory becomes a LocalDir model whose Path ends in a separator. Hidden,
        /// special and already-present folders are skipped. Access or IO errors on one subdirectory
        /// skip only that one.
        /// </summary>
        static async Task AddUIFolder(BaseFSModel parentFolder)
        {
            foreach (string subDir in await Directory.GetDirectoriesAsync(parentFolder.PhysicalPath))
            {
                DirectoryInfo parentInfo = new DirectoryInfo(subDir);
                if (ReactivSuite.IsSpecialFolder(parentInfo.Name))
                {
                    continue;
                }

                try
                {
                    if (!IsValidDir(parentInfo))
                    {
                        continue;
                    }

                    string folderID = await Workspace.GetFolderIDAsync(parentInfo);
                    FolderFSModel newDir = new FolderFSModel
                    {
                        Alias = parentInfo.Name,
                        ID = folderID,
                        IsSelected = false,
                        Parent = parentFolder,
                        Path = $"{parentInfo.FullName}{System.IO.Path.DirectorySeparatorChar}",
                        FileSystemType = FileSystemTypeEnum.LocalDir,
                        IsSyncing = true
                    };

                    if (parentFolder.ChildFolders.Contains(newDir))
                    {
                        continue;
                    }

                    // Permissions and icon are gathered on a background task that is not awaited,
                    // so the folder is inserted and shown before they are known. Errors in that
                    // task are logged, not thrown.
                    Task.Factory.StartNew(async () =>
                    {
                        try
                        {
                            bool hasWritePermission = Directory.HasWritePermission(parentInfo.FullName);
                            bool hasReadPermission = hasWritePermission || Directory.HasReadPermission(parentInfo.FullName);

                            newDir.HasWritePermission = hasWritePermission;
                            newDir.HasReadPermission = hasReadPermission;
                            newDir.IconImage = await Directory.GetSystemIconAsync(parentInfo.FullName);
                            newDir.CanCreateFolder = hasWritePermission || Directory.CanCreateFolder(parentInfo.FullName);

                        }
                        catch (Exception ex)
                        {
                            LogHost.Default.Error(ex, ex.Message, "PopulateModelLogicAsync");
                        }
                    }).Forget();
                    // Inserted without the skip-sort flag that AddUIShortcutFolder passes.
                    await parentFolder.InsertFolder(newDir);
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// Resolves each .lnk in the folder. Shortcuts that resolve to a valid, non-special
        /// directory become IsFileLink shortcut models whose Path and ID are built from the target,
        /// not from the link. Unresolved or non-folder targets are skipped. Icon and permissions
        /// are applied later on the UI thread through UIThreadHelper.
        /// </summary>
        static async Task AddUIShortcutFolder(BaseFSModel parentFolder)
        {
            foreach (string subDirFile in await Directory.EnumerateFilesAsync(parentFolder.PhysicalPath, "*.lnk"))
            {
                string resolvedInfo = Fennedor.Helpers.IO.Util.ResolveShortcut(subDirFile);
                if (string.IsNullOrWhiteSpace(resolvedInfo))
                {
                    continue;
                }

                var dirInfo = new DirectoryInfo(resolvedInfo);
                if (ReactivSuite.IsSpecialFolder(dirInfo.Name) || !IsValidDir(dirInfo))
                {
                    continue;
                }

                string folderID = await Workspace.GetFolderIDAsync(dirInfo);
                var newDir = new FolderFSModel
                {
                    Alias = dirInfo.Name,
                    ID = folderID,
                    IsSelected = false,
                    Parent = parentFolder,
                    Path = dirInfo.FullName,
                    FileSystemType = FileSystemTypeEnum.IsFileLink,
                    IsShortcut = true,
                    IsSyncing = true
                };

                if (parentFolder.ChildFolders.Contains(newDir))
                {
                    continue;
                }

                try
                {
                    Task.Factory.StartNew(async () =>
                    {
                        BitmapImage icon = await Directory.GetSystemIconAsync(dirInfo.FullName);
                        bool hasWritePermission = Directory.HasWritePermission(dirInfo.FullName);
                        bool hasReadPermission = hasWritePermission || Directory.HasReadPermission(dirInfo.FullName);
                        bool canCreateFolder = hasWritePermission || Directory.CanCreateFolder(dirInfo.FullName);

                        await UIThreadHelper.RunAsync(() =>
                        {
                            newDir.IconImage = icon;
                            newDir.HasReadPermission = hasReadPermission;
                            newDir.HasWritePermission = hasWritePermission;
                            newDir.CanCreateFolder = canCreateFolder;
                        });

                        string[] dirs = newDir.ID.Split(dividers, StringSplitOptions.RemoveEmptyEntries);
                        if (dirs.Any())
                        {
                            string folderName = dirs.Last();

                            int len = folderName.Length;
                            int lastIndexOfHyphen = folderName.LastIndexOf('.');
                            int ext = len - lastIndexOfHyphen;

                            if (ext < 0)
                            {
                                return;
                            }
                            if (ext < folderName.Length)
                            {
                                int newLen = folderName.Length - ext;
                                if (folderName.Length <= newLen)
                                {
                                    folderName = folderName.Substring(0, folderName.Length - ext);
                                    await UIThreadHelper.RunAsync(() =>
                                    {
                                        newDir.Alias = folderName;
                                    });
                                }
                            }
                        }
                    }).Forget();
                    // The second argument defers sorting; ChildFolders is sorted once after the
                    // loop.
                    await parentFolder.InsertFolder(newDir, true);
                }
                catch (UnauthorizedAccessException) { }
            }
            // This one sort also orders the folders AddUIFolder inserted just before.
            parentFolder?.ChildFolders?.Sort();
        }

        /// <summary>
        /// Sends every file in the folder through AddFileToList with sorting deferred, then sorts
        /// ChildFiles once.
        /// </summary>
        static async Task AddUIFile(BaseFSModel parentFolder, HashSet<string> masks)
        {
            foreach (string filePath in await Directory.EnumerateFilesAsync(parentFolder.PhysicalPath))
            {
                await AddFileToList(new FileInfo(filePath), parentFolder, masks, true);
            }
            parentFolder?.ChildFiles?.Sort();
        }

        /// <summary>
        /// Runs once per folder to fill in subfolder state. If IsInitialized is already set, it
        /// only clears IsSyncing on the subfolders, so counts and placeholders are not computed
        /// again.
        /// </summary>
        static async Task AddResyncingIndicators(BaseFSModel parentFolder, bool addCountOnly, HashSet<string> masks)
        {
            if (parentFolder.IsInitialized)
            {
                foreach (BaseFSModel item in parentFolder.ChildFolders)
                {
                    item.IsSyncing = false;
                }
            }
            else if (addCountOnly)
            {
                // Set before the loop, so even a failed count leaves the folder marked
                // initialized.
                parentFolder.IsInitialized = true;
                // The counts are added to whatever values are already there. A subfolder with 2
                // normal subdirectories, 1 valid folder shortcut and 3 supported files gains 3 on
                // ChildFolderCount and 3 on ChildFileCount.
                foreach (BaseFSModel subDir in parentFolder.ChildFolders)
                {
                    try
                    {
                        foreach (string folderPath in await Directory.GetDirectoriesAsync(subDir.PhysicalPath))
                        {
                            if (!ReactivSuite.IsSpecialFolder(folderPath))
                            {
                                subDir.ChildFolderCount++;
                            }
                        }

                        foreach (string shortcutFilePath in await Directory.EnumerateFilesAsync(subDir.PhysicalPath, "*.lnk"))
                        {
                            string resolvedInfo = Fennedor.Helpers.IO.Util.ResolveShortcut(shortcutFilePath);
                            if (string.IsNullOrWhiteSpace(resolvedInfo))
                            {
                                continue;
                            }

                            var dirInfo = new DirectoryInfo(resolvedInfo);
                            if (ReactivSuite.IsSpecialFolder(dirInfo.Name) || !IsValidDir(dirInfo))
                            {
                                continue;
                            }

                            subDir.ChildFolderCount++;
                        }

                        foreach (string file in await Directory.EnumerateFilesAsync(subDir.PhysicalPath))
                        {
                            if (ReactivSuite.IsSupportedFile(file, false) || ReactivSuite.IsPlaceholderFile(file))
                            {
                                subDir.ChildFileCount++;
                            }
                        }
                    }
                    finally
                    {
                        subDir.IsSyncing = false;
                    }
                }
            }
            else
            {
                parentFolder.IsInitialized = true;
                foreach (BaseFSModel subDir in parentFolder.ChildFolders)
                {
                    // Each subfolder is passed as the work item's state, so each callback works on
                    // its own folder. The lambda is async void, so this method returns before any
                    // of the work has finished.
                    ThreadPool.QueueUserWorkItem(
                     async (stateInfo) =>
                     {
                         var currFolder = stateInfo as BaseFSModel;
                         try
                         {
                             // Placeholders are created first, so the following populate lists
                             // them as files.
                             await Workspace.AddPlaceholdersAsync(currFolder.PhysicalPath);
                             await PopulateItemsAsync(currFolder, masks);
                         }
                         catch (UnauthorizedAccessException)
                         {
                         }
                         catch (Exception ex)
                         {
                             LogHost.Default.Error(ex, ex.Message, "PopulateModelLogicAsync");
                         }
                         finally
                         {
                             // Cleared on every outcome, so the spinner for each subfolder always
                             // stops.
                             currFolder.IsSyncing = false;
                         }
                     },
                     subDir);
                }
            }
        }

        /// <summary>
        /// Collects children whose disk item no longer exists, then removes them in one batch per
        /// kind, so the collections are not changed while being enumerated. Folders are checked by
        /// PhysicalPath. Placeholder files are checked by PlaceholderPath, the real file on disk;
        /// other files by PhysicalPath.
        /// </summary>
        static async Task RemoveUnknownItems(BaseFSModel parentFolder)
        {
            HashSet<BaseFSModel> deleteList = new HashSet<BaseFSModel>();
            foreach (BaseFSModel item in parentFolder.ChildFolders)
            {
                if (!await Directory.ExistsAsync(item.PhysicalPath))
                {
                    deleteList.Add(item);
                }
            }

            await parentFolder.RemoveFoldersAsync(deleteList);

            // A new set is built for files instead of reusing the one already handed to
            // RemoveFoldersAsync.
            deleteList = new HashSet<BaseFSModel>();
            foreach (BaseFSModel item in parentFolder.ChildFiles)
            {
                if (item.IsPlaceholderFile)
                {
                    if (!await File.ExistsAsync(item.PlaceholderPath))
                    {
                        deleteList.Add(item);
                    }
                }
                else if (!await File.ExistsAsync(item.PhysicalPath))
                {
                    deleteList.Add(item);
                }
            }

            await parentFolder.RemoveFilesAsync(deleteList);
        }

        #endregion
    }
}
