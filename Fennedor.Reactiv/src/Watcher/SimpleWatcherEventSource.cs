/*
 * Polls one folder at a time for added, removed and altered supported files and subfolders, and
 * raises the static Created, Deleted and Changed events. Static state decides whether polling
 * runs. The static constructor follows AppInfo.CurrentPresentation and AppInfo.CurrentFolder.
 * Polling starts only when the presentation's first root path is in WatchList, and at most one
 * instance is held in watcher, replaced when the current folder changes. Each instance seeds its
 * snapshots from a FolderViewModel, then a background loop compares the directory with them by
 * name about every 100 ms. Dispose clears keepAlive, which ends the loop at its next check.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.ViewModels;
using Splat;
using System.Linq;
using Fennedor.Helpers.IO;

namespace Fennedor.Reactiv.Watcher
{

    public class SimpleWatcherEventSource:  IDisposable, IEnableLogger
    {
        /// <summary>
        /// Set only in StartStopWatching and cleared only in StopWatching. A folder switch rebuilds
        /// the poller only while it is true.
        /// </summary>
        public static bool IsWatching { get; private set; } = false;
        /// <summary>
        /// The one poller the static members manage; it is disposed before being replaced.
        /// </summary>
        private static SimpleWatcherEventSource watcher;
        private readonly string dirToWatch;
        /// <summary>
        /// Snapshot from the previous pass. A sync replaces it only when the pass runs to the end.
        /// </summary>
        private List<FileInfo> currFileList;
        private List<DirectoryInfo> currFolderList;
        private bool disposedValue;
        /// <summary>
        /// Holds the two AppInfo subscriptions made in the static constructor.
        /// </summary>
        private static readonly CompositeDisposable disposables = new CompositeDisposable();


        static SimpleWatcherEventSource()
        {
            // WatchList must exist before subscribing, because WhenAnyValue reports the current
            // value at once and StartStopWatching reads WatchList.
            WatchList = new HashSet<string>();
            (AppInfo.Instance.WhenAnyValue(x => x.CurrentPresentation)).Subscribe(currentPresentation =>
            {
                StartStopWatching(currentPresentation);
            }).DisposeWith(disposables);

            (AppInfo.Instance.WhenAnyValue(x => x.CurrentFolder)).Subscribe(currentFolder =>
            {
                // Folder changes are ignored until watching has started. The old poller is
                // disposed first, which makes its loop stop at its next keepAlive check.
                if (IsWatching && currentFolder != null)
                {
                    if (watcher != null)
                    {
                        watcher.Dispose();
                        watcher = null;
                    }
                    watcher = new SimpleWatcherEventSource(currentFolder);
                }
            }).DisposeWith(disposables);
        }

        public static void StopWatching()
        {
            watcher?.Dispose();
            watcher = null;
            IsWatching = false;
            // Once polling stops, the workspace is reported as local again.
            AppInfo.Instance.CurrentWorkspaceCheckinStatus = MappedDriveType.Local;
        }

        public static event FileSystemEventHandler Created;
        public static event FileSystemEventHandler Deleted;
        public static event FileSystemEventHandler Changed;
        /// <summary>
        /// Cleared only by Dispose. The loop and every enumeration step check it, so a disposed
        /// poller stops partway through a pass.
        /// </summary>
        private bool keepAlive = true;
        public static HashSet<string> WatchList { get; }
        public static void AddToWatchList(string dirToWatch)
        {
            // Example: "D:\Deck" is stored as "D:\Deck\". HashSet matching is exact, so the
            // presentation's first root path must match with the same case and trailing separator.
            if (!dirToWatch.EndsWith("\\"))
            {
                dirToWatch += "\\";
            }

            WatchList.Add(dirToWatch);
            // Entries are re-evaluated at once, so adding the current presentation's root starts
            // polling without waiting for a change.
            StartStopWatching(AppInfo.Instance.CurrentPresentation);
        }

        private static void StartStopWatching(PresentationModel currentPresentation)
        {
            // A missing presentation, or one with no root paths, stops polling. A presentation
            // whose root is not listed leaves the current state alone.
            if (currentPresentation != null && currentPresentation.RootProjectPaths.Count > 0)
            {
                // If polling is already on, a new presentation keeps the existing poller; only a
                // CurrentFolder change replaces it.
                if (WatchList.Contains(currentPresentation.RootProjectPaths[0]) && !IsWatching)
                {
                    IsWatching = true;
                    AppInfo.Instance.SharePointCheckInRequired = Workspace.RequireCheckin(currentPresentation.RootProjectPaths[0]);
                    AppInfo.Instance.CurrentWorkspaceCheckinStatus = AppInfo.Instance.SharePointCheckInRequired ? MappedDriveType.CloudCheckinRequired : MappedDriveType.CloudNoCheckinRequired;
                    // With no root folder, IsWatching is still set, so a later CurrentFolder
                    // change creates the poller.
                    if (currentPresentation.RootFolder != null)
                    {
                        watcher = new SimpleWatcherEventSource(currentPresentation.RootFolder);
                    }
                }
            }
            else
            {
                StopWatching();
            }
        }

        private SimpleWatcherEventSource(FolderViewModel model)
        {
            try
            {
                _ = string.IsNullOrWhiteSpace(model.CachePath) ? ReactivSuite.GetCacheFolderPath(model.AbsolutePath) : model.CachePath;
                var folderList = new List<DirectoryInfo>();
                var fileList = new List<FileInfo>();
                // The snapshots start from the model's own folders and items, so the first pass
                // reports only differences from what the model already lists.
                foreach (var item in model.Folders)
                {
                    folderList.Add(new DirectoryInfo(item.AbsolutePath));
                }
                foreach (var item in model.Items)
                {
                    fileList.Add(new FileInfo(item.AbsolutePath));
                }
                dirToWatch = model.Path;
                currFileList = fileList;
                currFolderList = folderList;
                // The loop is not awaited by anyone. It ends only when keepAlive is false, and the
                // sync methods swallow their own exceptions, so it does not fault.
                _ = Task.Factory.StartNew(async () =>
                  {
                      while (keepAlive)
                      {
                          SyncFiles();
                          SyncFolders();
                          await Task.Delay(100);  // every 100 milisecond I chek the files if there is a difference I raise events
                      }
                  });
            }
            catch (Exception ex)
            {
                // A failure while seeding happens before the loop starts, so such an instance
                // never polls; the error is only logged.
                this.Log().Error(ex);
            }

        }


        /// <summary>
        /// Example: previous {a.jpg, b.jpg}, now {b.jpg, c.jpg}: Created for c.jpg, Deleted for
        /// a.jpg, and Changed for b.jpg only if its metadata differs.
        /// </summary>
        private void SyncFiles()
        {
            try
            {
                var currFolders = new List<FileInfo>();
                foreach (FileInfo file in GetSupportedFiles(dirToWatch))
                {
                    if (!keepAlive) { return; }
                    try
                    {
                        currFolders.Add(file);
                        // Files are matched by name alone, which is enough since every entry comes
                        // from the same directory.
                        var pastFile = currFileList.Find((dd) => dd.Name == file.Name);
                        if (keepAlive && pastFile == null)
                        {
                            Created?.Invoke(this, new FileSystemEventArgs(WatcherChangeTypes.Created, file.Directory.FullName, file.Name));
                        }
                        else if (keepAlive && file.Exists && file.Length > 0 && !Compare(pastFile, file))
                        {
                            Changed?.Invoke(this, new FileSystemEventArgs(WatcherChangeTypes.Created, file.Directory.FullName, file.Name));
                        }
                    }
                    catch
                    {

                    }

                }

                // Any previous name missing from this pass counts as deleted.
                foreach (FileInfo file in currFileList)
                {
                    if (!keepAlive) { return; }
                    if (keepAlive && ContainsFile(currFolders, file.Name) == false)
                    {
                        try
                        {
                            Deleted?.Invoke(this, new FileSystemEventArgs(WatcherChangeTypes.Created, file.Directory.FullName, file.Name));
                        }
                        catch
                        {

                        }
                    }
                }
                // The snapshot is replaced only here. An early return or an exception keeps the
                // old one, so the next pass compares against it again.
                currFileList = currFolders;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Works like SyncFiles but on subfolders, with no length check, and reports each folder
        /// under its parent's full path.
        /// </summary>
        private void SyncFolders()
        {
            try
            {
                var currFolders = new List<DirectoryInfo>();
                foreach (DirectoryInfo folder in GetSupportedFolders(dirToWatch))
                {
                    if (!keepAlive) { return; }
                    try
                    {
                        currFolders.Add(folder);
                        var pastFolder = currFolderList.Find((dd) => dd.Name == folder.Name);
                        if (keepAlive && pastFolder == null)
                        {
                         Created?.Invoke(this, new FileSystemEventArgs(WatcherChangeTypes.Created, folder.Parent.FullName, folder.Name));
                        }
                        else if (keepAlive && !Compare(pastFolder, folder))
                        {
                            Changed?.Invoke(this, new FileSystemEventArgs(WatcherChangeTypes.Created, folder.Parent.FullName, folder.Name));
                        }
                    }
                    catch
                    {

                    }

                }

                foreach (var folder in currFolderList)
                {
                    if (!keepAlive) { return; }
                    if (keepAlive && ContainsFolder(currFolders, folder.Name) == false)
                    {
                        try
                        {
                            Deleted?.Invoke(this, new FileSystemEventArgs(WatcherChangeTypes.Created, folder.Parent.FullName, folder.Name));
                        }
                        catch
                        {

                        }
                    }
                }
                currFolderList = currFolders;
            }
            catch
            {

            }
        }

        private IEnumerable<FileInfo> GetSupportedFiles(string path)
        {
            foreach (var item in Fennedor.Helpers.IO.Directory.EnumerateFiles(path))
            {
                var file = new FileInfo(item);
                if (!keepAlive) { break; }
                // Example: "Photo.JPG" is tested as "*.jpg" against SupportedFileMasks.
                // SpecialFiles is checked against the name without its extension.
                if (keepAlive && ReactivSuite.SupportedFileMasks.Contains("*" + file.Extension.ToLower()) && !ReactivSuite.SpecialFiles.Contains(Path.GetFileNameWithoutExtension(file.Name)))
                {
                    yield return file;
                }
            }
        }

        private IEnumerable<DirectoryInfo> GetSupportedFolders(string path)
        {
            foreach (var item in Fennedor.Helpers.IO.Directory.EnumerateDirectories(path))
            {
                var folder = new DirectoryInfo(item);
                if (!keepAlive) { break; }
                // Hidden folders and names listed in SpecialFolders are never reported.
                if ((folder.Attributes & FileAttributes.Hidden) == 0 && !ReactivSuite.SpecialFolders.Contains(folder.Name))
                {
                    yield return folder;
                }
            }
        }

        /// <summary>
        /// Every listed property, last access time included, must match. Any difference or any
        /// exception counts as a change.
        /// </summary>
        private bool Compare(FileInfo This, FileInfo file)
        {
            try
            {
                return This.Attributes == file.Attributes &&
                            This.CreationTime == file.CreationTime &&
                            This.Exists == file.Exists &&
                            This.FullName == file.FullName &&
                            This.IsReadOnly == file.IsReadOnly &&
                            This.LastAccessTime == file.LastAccessTime &&
                            This.LastWriteTime == file.LastWriteTime &&
                            This.Length == file.Length;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool Compare(DirectoryInfo This, DirectoryInfo file)
        {
            try
            {
                return This.Attributes == file.Attributes &&
                            This.CreationTime == file.CreationTime &&
                            This.Exists == file.Exists &&
                            This.FullName == file.FullName;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Names are compared exactly and case-sensitively, so "Raw" and "raw" are different
        /// folders here.
        /// </summary>
        private bool ContainsFolder(List<DirectoryInfo> This, string dirPath)
        {
            foreach (var item in This)
            {
                if (item.Name.Equals(dirPath))
                    return true;
            }
            return false;
        }

        public bool ContainsFile(List<FileInfo> This, string filePath)
        {
            foreach (var item in This)
            {
                if (item.Name.Equals(filePath))
                    return true;
            }
            return false;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only clears keepAlive; the polling loop notices at its next check, and nothing else is
        /// released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    keepAlive = false;
                }

                disposedValue = true;
            }
        }
    }
}
