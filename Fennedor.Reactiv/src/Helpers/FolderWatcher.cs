/*
 * Keeps at most one FileSystemWatcher per folder path string and runs that folder's callback
 * whenever a file in it is created, deleted, changed or renamed. StartMonitoring creates and
 * registers the watcher; StopMonitoring detaches, disposes and unregisters it. Every watcher
 * raises into the shared EventWrapper, which maps each event back to its folder using the
 * directory of the affected path. The dictionary is locked for each registration, removal and
 * lookup, because watcher events arrive on thread-pool threads.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Fennedor.Reactiv.Helpers
{
    public class WatchedFolder
    {
        public string Path { get; set; }
        public FileSystemWatcher Watcher { get; set; }
        public Action Callback { get; set; }
    }

    public static class FolderWatcher
    {
        private static Dictionary<string, WatchedFolder> _watchers = new Dictionary<string, WatchedFolder>();

        private static FileSystemEventHandler fileSystemEventHandler;
        private static RenamedEventHandler renamedEventHandler;

        /// <summary>
        /// Looks the folder up by the parent directory of FullPath, so a callback fires only when
        /// that directory string exactly equals the key passed to StartMonitoring: "C:\Media"
        /// matches, but "C:\Media\" does not. The callback runs outside the lock.
        /// </summary>
        private static void EventWrapper(object sender, EventArgs e)
        {
            var uri = "";
            if (e is FileSystemEventArgs fileSystemEventArgs)
            {
                uri = Path.GetDirectoryName(fileSystemEventArgs.FullPath);
            }
            else if (e is RenamedEventArgs renamedEventArgs)
            {
                uri = Path.GetDirectoryName(renamedEventArgs.FullPath);
            }

            WatchedFolder watcher;
            lock (_watchers) _watchers.TryGetValue(uri, out watcher);
            if (watcher != null)
            {
                watcher.Callback?.Invoke();
            }
        }

        public static void StartMonitoring(string folderPath, Action callback)
        {
            lock (_watchers)
            {
            if (_watchers.ContainsKey(folderPath)) return; // Are we already watching this folder?

            var fsw = new FileSystemWatcher { Path = folderPath };

            fileSystemEventHandler = new FileSystemEventHandler(EventWrapper);
            renamedEventHandler = new RenamedEventHandler(EventWrapper);

            fsw.Created += fileSystemEventHandler;
            fsw.Deleted += fileSystemEventHandler;
            fsw.Changed += fileSystemEventHandler;
            fsw.Renamed += renamedEventHandler;

            fsw.EnableRaisingEvents = true;
            _watchers.Add(folderPath, new WatchedFolder { Path = folderPath, Watcher = fsw, Callback = callback });
            }
        }

        public static void StopMonitoring(string folderPath)
        {
            lock (_watchers)
            {
            if (!_watchers.TryGetValue(folderPath, out var watchedFolder)) return;
            watchedFolder.Watcher.EnableRaisingEvents = false;

            watchedFolder.Watcher.Created -= fileSystemEventHandler;
            watchedFolder.Watcher.Deleted -= fileSystemEventHandler;
            watchedFolder.Watcher.Changed -= fileSystemEventHandler;
            watchedFolder.Watcher.Renamed -= renamedEventHandler;

            watchedFolder.Watcher.Dispose();
            _watchers.Remove(folderPath);
            }
        }
    }
}
