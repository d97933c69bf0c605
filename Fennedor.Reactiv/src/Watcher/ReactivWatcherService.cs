/*
 * Keeps one ReactivWatcherDrive per drive root in a case-insensitive dictionary guarded by a
 * ReaderWriterLockSlim, and passes folder-change subscriptions to the drive that holds the folder.
 * A WMI watcher on Win32_VolumeChangeEvent, started in the constructor, adds an entry when a
 * volume arrives and removes and disposes it when one leaves. It also publishes the drive root on
 * DriveInserted or DriveRemoved. ProcessChange creates a drive entry on demand, so a folder can be
 * watched on a drive no event has reported. Dispose stops the WMI watcher, then disposes every
 * drive, the subjects and the lock.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Principal;
using System.Threading;
using System.Timers;
using Fennedor.Services.Tools;
using System.Management;
namespace Fennedor.Reactiv.Watcher
{
    public class ReactivWatcherService : IReactivWatcherService
    {
        /// <summary>
        /// EventType values of Win32_VolumeChangeEvent; only these two are let through by the WQL
        /// filter built in the constructor.
        /// </summary>
        const short EventInserted = 2;
        const short EventRemoved = 3;

        private bool disposed;
        private Subject<string> driveInserted;
        private Subject<string> driveRemoved;
        private ReaderWriterLockSlim driveLock;
        private System.Collections.Generic.Dictionary<string, ReactivWatcherDrive> driveLookup;
        private ManagementEventWatcher driveMonitor;

        public ReactivWatcherService()
        {
            this.driveInserted = new Subject<string>();
            this.driveRemoved = new Subject<string>();
            this.driveLock = new ReaderWriterLockSlim();
            // Keys are drive roots such as "C:\", compared case-insensitively, so "c:\" and "C:\"
            // share one entry.
            this.driveLookup = new Dictionary<string, ReactivWatcherDrive>(StringComparer.OrdinalIgnoreCase);
            this.driveMonitor = new ManagementEventWatcher();
            // The handler is attached before Start, so events from the first moment reach it. It
            // runs on a thread of the WMI watcher, which is why every access to driveLookup takes
            // driveLock.
            this.driveMonitor.EventArrived += new EventArrivedEventHandler(this.OnDriveEventArrived);
            this.driveMonitor.Query = new WqlEventQuery($"SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = {EventInserted} or EventType = {EventRemoved}");
            this.driveMonitor.Start();
        }

        // - properties

        public IObservable<string> DriveInserted
        {
            get { return this.driveInserted; }
        }

        public IObservable<string> DriveRemoved
        {
            get { return this.driveRemoved; }
        }

        // - methods

        public Task<IDisposable> ProcessChangeAsync(string folderPath, Action<ReactivWatcherChange> processChange)
        {
            // Runs the synchronous path on the thread pool; the task carries the same result,
            // including null for a blank path.
            return Task.Run(() => { return this.ProcessChange(folderPath, processChange); });
        }

        public IDisposable ProcessChange(string folderPath, Action<ReactivWatcherChange> processChange)
        {
            // A blank path yields null instead of a subscription, so callers must check the result
            // before disposing it.
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return null;
            }

            // Example: "C:\Photos\" becomes "C:\Photos" with root "C:\". A bare "C:\" equals its
            // root and keeps its separator.
            string cleanedPath = Path.GetFullPath(folderPath);
            string driveRoot = Path.GetPathRoot(cleanedPath);
            if (!cleanedPath.Equals(driveRoot, StringComparison.OrdinalIgnoreCase))
            {
                cleanedPath = cleanedPath.TrimEnd('\\', '/');
            }


            ReactivWatcherDrive watcherDrive = null;
            // The upgradeable read lock allows plain readers alongside it, and only the one holder
            // may upgrade to add an entry.
            this.driveLock.EnterUpgradeableReadLock();
            try
            {
                if (!this.driveLookup.TryGetValue(driveRoot, out watcherDrive))
                {
                    this.driveLock.EnterWriteLock();
                    try
                    {
                        // Checked again after taking the write lock, so an entry is added at most
                        // once.
                        if (!this.driveLookup.TryGetValue(driveRoot, out watcherDrive))
                        {
                            watcherDrive = new ReactivWatcherDrive(driveRoot);
                            this.driveLookup.Add(driveRoot, watcherDrive);
                        }
                    }
                    finally
                    {
                        this.driveLock.ExitWriteLock();
                    }
                }
            }
            finally
            {
                this.driveLock.ExitUpgradeableReadLock();
            }

            // The drive's own ProcessChange receives the trimmed full path, and its result is
            // returned unchanged.
            return watcherDrive?.ProcessChange(cleanedPath, processChange);
        }

        private void OnDriveEventArrived(object sender, EventArrivedEventArgs e)
        {
             // DriveName arrives without a separator, e.g. "E:", so appending one gives "E:\", the
             // same form Path.GetPathRoot produces for the lookup keys.
             string driveName = e.NewEvent.Properties["DriveName"].Value.ToString() + "\\";
             short eventType = Convert.ToInt16(e.NewEvent.Properties["EventType"].Value);

             switch (eventType)
             {
                 case EventInserted:
                     this.driveLock.EnterWriteLock();
                     try
                     {
                         if (!this.driveLookup.ContainsKey(driveName))
                         {
                             this.driveLookup.Add(driveName, new ReactivWatcherDrive(driveName));
                         }
                     }
                     finally
                     {
                         this.driveLock.ExitWriteLock();
                     }
                     // Published after the write lock is released, so a subscriber that calls
                     // ProcessChange for the new drive does not run into the lock still held by
                     // this thread.
                     this.driveInserted.OnNext(driveName);
                     break;
                 case EventRemoved:
                     // Published before the entry is removed, so subscribers still find the drive
                     // in the lookup while they react.
                     this.driveRemoved.OnNext(driveName);
                     ReactivWatcherDrive watcherDrive = null;
                     this.driveLock.EnterWriteLock();
                     try
                     {
                         if (this.driveLookup.TryGetValue(driveName, out watcherDrive))
                         {
                             this.driveLookup.Remove(driveName);
                         }
                     }
                     finally
                     {
                         this.driveLock.ExitWriteLock();
                     }
                     // The drive is disposed outside the lock, after it can no longer be looked
                     // up.
                     watcherDrive?.Dispose();
                     break;
             }
        }


        // - dispose

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // The WMI watcher is stopped before the lookup is torn down, so no new volume
                    // events are requested while the drives are being disposed.
                    this.driveMonitor?.Stop();

                    if (this.driveLookup != null)
                    {
                        this.driveLock.EnterWriteLock();
                        try
                        {
                            foreach (var value in this.driveLookup.Values)
                            {
                                value.Dispose();
                            }
                            this.driveLookup.Clear();
                            this.driveLookup = null;
                        }
                        finally
                        {
                            this.driveLock.ExitWriteLock();
                        }
                    }

                    this.driveMonitor?.Dispose();
                    this.driveMonitor = null;

                    this.driveInserted?.Dispose();
                    this.driveInserted = null;

                    this.driveRemoved?.Dispose();
                    this.driveRemoved = null;

                    this.driveLock.Dispose();
                    this.driveLock = null;
                }

                this.disposed = true;
            }
        }

        /// <summary>
        /// On the finalizer path only the disposed flag is set; managed members are left alone.
        /// </summary>
        ~ReactivWatcherService()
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
