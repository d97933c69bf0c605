/*
 * Watches folder trees for file and directory changes and delivers filtered change records to
 * per-folder callbacks. ReactivWatcherDrive keeps, under a reader-writer lock, a map from root
 * folders to ReactivWatcherFolder instances. For a requested path it hands out the nearest
 * registered ancestor and creates a new root only when none exists. Each ReactivWatcherFolder
 * turns FileSystemWatcher and SimpleWatcherEventSource events into ReactivWatcherChange records,
 * drops hidden, special or unsupported entries, and pushes the rest through one subject.
 * ProcessChange subscriptions delay and filter that stream per folder and are reference counted;
 * releasing the last one disposes the root watcher, which removes itself from its drive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Splat;
using Fennedor.Reactiv.Cache;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Watcher
{
    /// <summary>
    /// One file-system event as published on ReactivWatcherFolder.Change. The setters are internal,
    /// so outside the assembly a record is read-only once built.
    /// </summary>
    public class ReactivWatcherChange
    {
        public ReactivWatcherChange() 
        { }

        /// <summary>
        /// Used for deletions, where the file can no longer be read: OldFilePath is null,
        /// Attributes is 0 and LastWriteUtc is DateTime.MinValue.
        /// </summary>
        public ReactivWatcherChange(ReactivWatcherChangeType changeType, string filePath, string name)
            : this(changeType, null, filePath, name, 0, DateTime.MinValue)
        {
            
        }

        public ReactivWatcherChange(ReactivWatcherChangeType changeType, string filePath, string name, FileAttributes attributes, DateTime lastWriteUtc)
            : this(changeType, null, filePath, name, attributes, lastWriteUtc)
        { }

        /// <summary>
        /// Only renames pass a non-null oldFilePath; the other constructors chain here with null.
        /// </summary>
        public ReactivWatcherChange(ReactivWatcherChangeType changeType, string oldFilePath, string filePath, string name, FileAttributes attributes, DateTime lastWriteUtc)
        {
            ChangeType = changeType;
            OldFilePath = oldFilePath;
            FilePath = filePath;
            Name = name;
            Attributes = attributes;
            LastWriteUtc = lastWriteUtc;
        }

        public ReactivWatcherChangeType ChangeType { get; internal set; }
        public string Name { get; internal set; }
        public string FilePath { get; internal set; }
        public string OldFilePath { get; internal set; }
        public FileAttributes Attributes { get; internal set; }
        public DateTime LastWriteUtc { get; internal set; }
    }
}

namespace Fennedor.Reactiv.Watcher
{
    /// <summary>
    /// Per-drive registry of root folder watchers. Lookups hold the upgradeable read lock on
    /// rootFolders, and additions and removals hold the write lock.
    /// </summary>
    internal class ReactivWatcherDrive : IDisposable
    {
        private bool disposed;
        private ReaderWriterLockSlim rootFolderLock;
        /// <summary>
        /// Keys are compared case-insensitively under the current culture, so paths that differ
        /// only in letter case map to the same watcher.
        /// </summary>
        private Dictionary<string, ReactivWatcherFolder> rootFolders;

        public ReactivWatcherDrive(string drive)
        {
            Drive = drive;
            rootFolderLock = new ReaderWriterLockSlim();
            rootFolders = new Dictionary<string, ReactivWatcherFolder>(StringComparer.CurrentCultureIgnoreCase);
        }

        public string Drive { get; private set; }

        /// <summary>
        /// Returns the watcher for folderPath or for its nearest registered ancestor, because each
        /// root watcher also covers subdirectories. It registers folderPath as a new root only when
        /// no ancestor matches. A NullReference, ObjectDisposed or InvalidOperation exception while
        /// doing this returns null instead.
        /// </summary>
        internal ReactivWatcherFolder GetOrAddRootWatcher(string folderPath)
        {
            rootFolderLock.EnterUpgradeableReadLock();
            try
            {
                ReactivWatcherFolder value = null;

                var currentPath = folderPath;
                // Walks up with Path.GetDirectoryName until a key matches or the walk passes the
                // drive root, where GetDirectoryName yields null. Example: with C:\Media
                // registered, C:\Media\Slides misses, steps up to C:\Media and returns that
                // watcher. D:\Other steps to D:\ and then to null, so a new root is made.
                while (currentPath != null)
                {
                    if (rootFolders.TryGetValue(currentPath, out value))
                        break;
                    currentPath = Path.GetDirectoryName(currentPath);
                }
                if (currentPath == null)
                {
                    rootFolderLock.EnterWriteLock();
                    try
                    {
                        // Rechecks the exact path before adding, so Add does not meet a duplicate
                        // key.
                        if (!rootFolders.TryGetValue(folderPath, out value))
                        {
                            value = new ReactivWatcherFolder(this, folderPath);
                            rootFolders.Add(folderPath, value);
                        }
                    }
                    finally
                    {
                        rootFolderLock.ExitWriteLock();
                    }
                }
                return value;
            }
            catch (NullReferenceException)
            {
                return null;
            }
            catch (ObjectDisposedException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            finally
            {
                rootFolderLock.ExitUpgradeableReadLock();
            }
        }

        public IDisposable ProcessChange(string folderPath, Action<ReactivWatcherChange> processChange)
        {
            // The root lookup runs inside the active user's Impersonate call. A null watcher means
            // no subscription was made, and null is returned to the caller.
            var rootWatcher = AppInfo.Instance.ActiveUser.Impersonate<ReactivWatcherFolder>(() => GetOrAddRootWatcher(folderPath));
            if (rootWatcher == null)
                return null;

            return rootWatcher.ProcessChange(folderPath, processChange);
        }

        /// <summary>
        /// Called from ReactivWatcherFolder.Dispose, so the next request for this path builds a
        /// fresh watcher instead of returning a disposed one.
        /// </summary>
        public void ReleaseFolder(string folderPath)
        {
            rootFolderLock.EnterWriteLock();
            try
            {
                rootFolders.Remove(folderPath);
            }
            catch (ObjectDisposedException)
            {
                // do nothing
            }
            finally
            {
                rootFolderLock.ExitWriteLock();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (rootFolders != null)
                    {
                        // ToList copies the values first because each watcher's Dispose calls
                        // ReleaseFolder, which removes its key from rootFolders. Enumerating the
                        // live dictionary while it changes could throw.
                        foreach (var watcher in rootFolders.Values.ToList())
                        {
                            watcher.Dispose();
                        }
                        rootFolders.Clear();
                        rootFolders = null;
                    }

                    rootFolderLock.Dispose();
                    rootFolderLock = null;
                }

                disposed = true;
            }
        }

        /// <summary>
        /// The finalizer path only marks the object disposed; the lock and the watchers are
        /// released only through Dispose().
        /// </summary>
        ~ReactivWatcherDrive()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

// NF and FnF folder
namespace Fennedor.Reactiv.Watcher
{
    /// <summary>
    /// Watches one root folder with all its subdirectories and republishes filtered events on
    /// Change. It is created by ReactivWatcherDrive and disposes itself when its last ProcessChange
    /// subscription is released.
    /// </summary>
    internal class ReactivWatcherFolder : IDisposable, IEnableLogger
    {
        private bool disposed;

        private Subject<ReactivWatcherChange> changeSubject;
        private ReactivMemoryCache<string, CacheEntry> memoryCache;

        private FileSystemWatcher fsWatcher;
        private int refCount;
        private ReactivWatcherDrive drive;

        /// <summary>
        /// Resolved from Splat's locator once per watcher. Its SetFileDownloadListFnF is called
        /// when a published event concerns a supported file.
        /// </summary>
        private readonly MainMenuViewModel mainMenuViewModel = Locator.Current.GetService<MainMenuViewModel>();

        internal ReactivWatcherFolder(ReactivWatcherDrive drive, string folderPath)
        {
            this.drive = drive;
            FolderPath = folderPath;
            memoryCache = new ReactivMemoryCache<string, CacheEntry>(StringComparer.OrdinalIgnoreCase, 500);
            memoryCache.ItemExpiry += MemoryCache_ItemExpiry;

            // The static SimpleWatcherEventSource events feed the same OnCreated, OnChanged and
            // OnDeleted handlers as the FileSystemWatcher, so both sources go through identical
            // filtering. Dispose unhooks them.
            SimpleWatcherEventSource.Created += OnCreated;
            SimpleWatcherEventSource.Changed += OnChanged;
            SimpleWatcherEventSource.Deleted += OnDeleted;


            changeSubject = new Subject<ReactivWatcherChange>();
            fsWatcher = new FileSystemWatcher();
            fsWatcher.Changed += OnChanged;
            fsWatcher.Created += OnCreated;
            fsWatcher.Deleted += OnDeleted;
            fsWatcher.Error += OnError;
            fsWatcher.Renamed += OnRenamed;

            fsWatcher.Path = folderPath;
            fsWatcher.Filter = "*.*";
            // With IncludeSubdirectories one watcher covers the whole tree. This is why the drive
            // can hand an ancestor's watcher to a subfolder path.
            fsWatcher.IncludeSubdirectories = true;
            fsWatcher.InternalBufferSize = 16384; // 16kb
            // Only file name and directory name changes are in the filter; size, attribute and
            // last-write changes are not.
            fsWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName;
            fsWatcher.EnableRaisingEvents = true;
        }

        public string FolderPath { get; private set; }

        public IObservable<ReactivWatcherChange> Change
        {
            get { return changeSubject; }
        }

        /// <summary>
        /// Logs the failure. For the "Incorrect function" message from a FileSystemWatcher sender,
        /// it re-registers that watcher's path with SimpleWatcherEventSource and returns before the
        /// second log line. Any other error writes a second, more specific message.
        /// </summary>
        void OnError(object sender, ErrorEventArgs e)
        {
            var excep = e.GetException();
            this.Log().Error(excep.Message);

            // Watcher can become disabled, scan the list to make sure all folders are still being watched
            // e.g. HRESULT 0x80070001 The stream has been canceled (raised sometimes when playlists are editted, moved, renamed)
            if (excep.Message == "Incorrect function")
            { 
                var srcdir = sender as FileSystemWatcher;
                if (srcdir != null)
                {
                    SimpleWatcherEventSource.AddToWatchList(srcdir.Path);
                    return;
                }
            }

            this.Log().Error($"Error watching Presentation folder. Message={excep.Message}");
        }

        public IDisposable ProcessChange(string folderPath, Action<ReactivWatcherChange> processChange)
        {
            // Each subscriber sees events 150 ms after they are published. It sees only events
            // whose item sits directly inside folderPath; changes in deeper subfolders of the root
            // are filtered out.
            var result = Change?.Delay(new TimeSpan(0, 0, 0, 0, 150)).Where(x =>
            {
                // Example with folderPath C:\A\B: a file C:\A\B\x passes here, while C:\A\B\Sub\x
                // has the parent C:\A\B\Sub and does not.
                string changedFolderPath = Path.GetDirectoryName(x.FilePath);
                if (string.Equals(changedFolderPath, folderPath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                {
                    // Second chance for renames only, compared on the old path: moving C:\A\B\x to
                    // C:\A\C\x fails the first test but matches here. Created and Deleted records
                    // have no old path, so they fall through to false.
                    changedFolderPath = Path.GetDirectoryName(x.OldFilePath);
                    switch (x.ChangeType)
                    {
                        case ReactivWatcherChangeType.Renamed:
                            // only fire the renamed event if the destination was the matching folder
                            return string.Equals(changedFolderPath, folderPath, StringComparison.OrdinalIgnoreCase);
                        case ReactivWatcherChangeType.Created:
                            break;
                        case ReactivWatcherChangeType.Deleted:
                            break;
                    }
                }
                return false;
            })
                .Subscribe(x =>
                {
                    processChange(x);
                });
            // Change is null once the subject is disposed, so a watcher that is already torn down
            // returns null and its count is left unchanged.
            if (result == null)
                return null;

            // One count per live subscription. Several folder paths can share this root watcher,
            // so the count spans all of them.
            Interlocked.Increment(ref refCount);
            return Disposable.Create(() =>
            {
                result?.Dispose();
                try
                {
                    // The last release disposes the whole watcher, which also removes it from its
                    // drive. Exceptions from that teardown are swallowed so that disposing the
                    // subscription does not throw.
                    if (Interlocked.Decrement(ref refCount) <= 0)
                        Dispose();
                } catch (Exception)
                { }
                
            });
        }

        private void MemoryCache_ItemExpiry(object sender, ReactivMemoryCacheExpiryArgs<string, CacheEntry> e)
        {
        }

        private class CacheEntry
        {
            public CacheEntry(ReactivWatcherChange original)
                : this(original, null)
            { }

            public CacheEntry(ReactivWatcherChange original, ReactivWatcherChange current)
            {
                Original = original;
                Current = current;
            }
            public ReactivWatcherChange Original { get; set; }
            public ReactivWatcherChange Current { get; set; }
        }

        /// <summary>
        /// Drops the event if the new path can't be read, is hidden, is a special folder, or is a
        /// file that is neither supported nor a placeholder. Otherwise it publishes a Created
        /// change that carries the current attributes and last-write time.
        /// </summary>
        private void OnCreated(object sender, FileSystemEventArgs e)
        {
            FileInfo fileInfo;
            try
            {
                fileInfo = new FileInfo(e.FullPath);
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                return;
            }
            catch (System.IO.FileNotFoundException)
            {
                return;
            }
            catch (System.Security.SecurityException)
            {
                return;
            }
            catch (System.UnauthorizedAccessException)
            {
                return;
            }

            // Reading Attributes goes to the file system and can fail if the item has vanished in
            // the meantime; any failure drops the event.
            try
            {
                if ((fileInfo.Attributes.HasFlag(FileAttributes.Hidden)))
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }
            

            // Directories are kept unless their name is a special folder; files need
            // IsSupportedFile or IsPlaceholderFile to pass.
            if ((fileInfo.Attributes.HasFlag(FileAttributes.Directory)))
            {
                if (ReactivSuite.IsSpecialFolder(e.Name))
                {
                    return;
                }
            }
            else if (!ReactivSuite.IsSupportedFile(e.FullPath, false) && !ReactivSuite.IsPlaceholderFile(e.Name))
            {
                return;
            }

            var cacheValue = new ReactivWatcherChange(ReactivWatcherChangeType.Created, e.FullPath, e.Name, fileInfo.Attributes, fileInfo.LastWriteTimeUtc);

            // Do not write to the cache, else the Watcher will later generate rename events which are not expected

            if (changeSubject != null)
            {
                changeSubject.OnNext(cacheValue);
                // If a file add to the NF folder, let FnF methods know there is a update
                if (ReactivSuite.IsSupportedFile(e.FullPath, false))
                {
                    mainMenuViewModel.SetFileDownloadListFnF();
                }
            }
        }

        /// <summary>
        /// Applies the same filters as OnCreated, except that the supported-file tests use e.Name
        /// rather than the full path, and the record is typed Changed.
        /// </summary>
        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            FileInfo fileInfo;
            try
            {
                fileInfo = new FileInfo(e.FullPath);
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                return;
            }
            catch (System.IO.FileNotFoundException)
            {
                return;
            }
            catch (System.Security.SecurityException)
            {
                return;
            }
            catch (System.UnauthorizedAccessException)
            {
                return;
            }

            try
            {
                if (fileInfo.Attributes.HasFlag(FileAttributes.Hidden))
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }

            if ((fileInfo.Attributes.HasFlag(FileAttributes.Directory)))
            {
                if (ReactivSuite.IsSpecialFolder(e.Name))
                {
                    return;
                }
            }
            else if (!ReactivSuite.IsSupportedFile(e.Name, false) && !ReactivSuite.IsPlaceholderFile(e.Name))
            {
                return;
            }
            var cacheValue = new ReactivWatcherChange(ReactivWatcherChangeType.Changed, e.FullPath, e.Name, fileInfo.Attributes, fileInfo.LastWriteTimeUtc);

            // Do not write to the cache, else the Watcher will later generate rename events which are not expected

            if (changeSubject != null)
            {
                changeSubject.OnNext(cacheValue);

                // If a file was updated in the NF, let FnF method know there is a update
                if (ReactivSuite.IsSupportedFile(e.Name, false))
                {
                    mainMenuViewModel.SetFileDownloadListFnF();
                }
            }

        }
        
        /// <summary>
        /// Both the old and the new names decide whether the event is kept and which change type is
        /// published.
        /// </summary>
        private void OnRenamed(object sender, RenamedEventArgs e)
        {
                FileInfo fileInfo;
                try
                {
                    fileInfo = new FileInfo(e.FullPath);
                    if ((fileInfo.Attributes.HasFlag(FileAttributes.Hidden)))
                    {
                        return;
                    }
                    
                }
                catch (System.IO.DirectoryNotFoundException)
                {
                    return;
                }
                catch (System.IO.FileNotFoundException)
                {
                    return;
                }
                catch (System.Security.SecurityException)
                {
                    return;
                }
                catch (System.UnauthorizedAccessException)
                {
                    return;
                }

                // Check if only Created event is being triggered. Add the file/folder is not already being watch (i.e. ReactivSuite.IsFolderBeingWatch should return false already).
                if (string.IsNullOrEmpty(e.Name))
                {
                    // If the old file exists, treat this as a Creation
                    if (Fennedor.Helpers.IO.File.Exists(e.OldFullPath))
                    {
                        // An empty new name with an existing old path is replayed as a creation of
                        // the old path. FileInfo splits that path into directory and name for a
                        // synthetic Created event, which then goes through OnCreated's filters.
                        var fi = new FileInfo(e.OldFullPath);
                        OnCreated(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, fi.Directory.FullName, fi.Name));
                        return;
                    }
                    else if (Fennedor.Helpers.IO.Directory.Exists(e.OldFullPath))
                    {
                        var fi = new FileInfo(e.OldFullPath);
                        OnCreated(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, fi.Directory.FullName, fi.Name));
                        return;
                    }
                    else
                    {
                        // Neither old path exists, so the event is only logged with both names and
                        // paths, and nothing is published.
                        LogHost.Default.Error("Error in OnRenamed() in ReactivWatcherFolder.cs. OldName=" + e.OldName + ", OldPath=" + e.OldFullPath + ", NewName=" + e.Name + ", NewPath=" + e.FullPath, "OnRenamed");
                        return;
                    }
                    
                }
                

                if ((fileInfo.Attributes.HasFlag(FileAttributes.Directory)))
                {
                    // A directory rename is dropped only when both the new and the old names are
                    // special folders, so renaming into or out of a special name is still
                    // published.
                    if (ReactivSuite.IsSpecialFolder(e.Name) && ReactivSuite.IsSpecialFolder(Path.GetFileName(e.OldFullPath)))
                    {
                        return;
                    }
                }
                else if (!ReactivSuite.IsSupportedFile(e.FullPath, false) && !ReactivSuite.IsPlaceholderFile(e.Name) && !ReactivSuite.IsSupportedFile(Path.GetFileName(e.OldFullPath), false))
                {
                    return;
                }

                // The change type is chosen from the two names. An existing directory is Renamed.
                // A file whose old path was supported becomes Renamed if the new path is supported
                // too, or a Deleted of the old path if not, so subscribers drop it. A file whose
                // old path was not supported is published as Created at its new path.
                ReactivWatcherChange cacheValue = null;
                if (Fennedor.Helpers.IO.Directory.Exists(e.FullPath))
                {
                    cacheValue = new ReactivWatcherChange(ReactivWatcherChangeType.Renamed, e.OldFullPath, e.FullPath, e.Name, fileInfo.Attributes, fileInfo.LastWriteTimeUtc);
                }
                else
                {
                    if (ReactivSuite.IsSupportedFile(e.OldFullPath, true))
                    {
                        if (ReactivSuite.IsSupportedFile(e.FullPath, false))
                        {
                            cacheValue = new ReactivWatcherChange(ReactivWatcherChangeType.Renamed, e.OldFullPath, e.FullPath, e.Name, fileInfo.Attributes, fileInfo.LastWriteTimeUtc);
                        }
                        else
                        {
                            cacheValue = new ReactivWatcherChange(ReactivWatcherChangeType.Deleted, e.OldFullPath, e.OldName);
                        }
                    }
                    else
                    {
                        cacheValue = new ReactivWatcherChange(ReactivWatcherChangeType.Created, e.FullPath, e.Name, fileInfo.Attributes, fileInfo.LastWriteTimeUtc);
                    }
                }

                // Do not write to the cache, else the Watcher will later generate rename events which are not expected

                if (changeSubject != null)
                {
                    changeSubject.OnNext(cacheValue);

                    // If a file was renamed within or into the NF, let FnF methods know there is a update
                    if (ReactivSuite.IsSupportedFile(e.FullPath, false))
                    {
                        mainMenuViewModel.SetFileDownloadListFnF();
                    }
                }
        }

        /// <summary>
        /// No file-system checks here, since the item is already gone. Each deletion is published
        /// while the subject exists, and the menu refresh runs only when the name passes
        /// IsSupportedFile.
        /// </summary>
        private void OnDeleted(object sender, FileSystemEventArgs e)
        {
            if (changeSubject != null)
            {
                var cacheValue = new ReactivWatcherChange(ReactivWatcherChangeType.Deleted, e.FullPath, e.Name);
                changeSubject.OnNext(cacheValue);

                // If something was deleted from the NF, let FnF methods know there is a update
                if (ReactivSuite.IsSupportedFile(e.Name, true))
                {
                    mainMenuViewModel.SetFileDownloadListFnF();
                }
            }
        }

        /// <summary>
        /// Teardown order: the FileSystemWatcher is stopped and detached first so no new events
        /// arrive, then the cache is released, the root is unregistered from the drive, and the
        /// subject is disposed. Handlers test changeSubject for null, so events still in flight are
        /// dropped after it is cleared.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (fsWatcher != null)
                    {
                        fsWatcher.EnableRaisingEvents = false;
                        fsWatcher.Created -= OnCreated;
                        fsWatcher.Renamed -= OnRenamed;
                        fsWatcher.Deleted -= OnDeleted;
                        fsWatcher.Changed -= OnChanged;
                        fsWatcher.Dispose();
                        fsWatcher = null;
                    }

                    if (memoryCache != null)
                    {
                        memoryCache.ItemExpiry -= MemoryCache_ItemExpiry;
                        memoryCache.Dispose();
                        memoryCache = null;
                    }

                    if (drive != null)
                    {
                        try
                        {
                            // An ObjectDisposedException from the drive is ignored, and the drive
                            // reference is cleared either way.
                            drive.ReleaseFolder(FolderPath);    
                        }
                        catch (ObjectDisposedException)
                        {
                            // do nothing
                        }
                        finally
                        {
                            drive = null;
                        }
                        
                    }

                    if (changeSubject != null)
                    {
                        changeSubject?.Dispose();
                        changeSubject = null;
                    }

                    SimpleWatcherEventSource.Created -= OnCreated;
                    SimpleWatcherEventSource.Changed -= OnChanged;
                    SimpleWatcherEventSource.Deleted -= OnDeleted;
                    SimpleWatcherEventSource.StopWatching();

                }
                disposed = true;
            }
        }

        ~ReactivWatcherFolder()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
