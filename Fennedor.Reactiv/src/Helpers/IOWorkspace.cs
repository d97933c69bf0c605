using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;
using Fennedor.Reactiv;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Reactiv.Models.UserManagement;

namespace Fennedor.Reactiv.Helpers
{
    /// <summary>
    /// Process-wide singleton whose members mostly forward to AppInfo.Instance.ActiveUser, so they
    /// fail with a NullReferenceException whenever no user is active.
    /// </summary>
    public class IOWorkspace
    {
        /// <summary>
        /// Single entity of this class
        /// </summary>
        public static IOWorkspace Instance { get; } = new IOWorkspace();
        /// <summary>
        /// Delay between refreshing files
        /// </summary>
        private readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Timer to perdically sync off-line files
        /// </summary>
        private readonly DispatcherTimer timer;

        /// <summary>
        /// The folder being kept in sync by the timer
        /// </summary>
        private string folderToWatch;

        /// <summary>
        /// True while a tick's sync is still running
        /// </summary>
        private bool isSyncing;

        /// <summary>
        /// Private Constructor
        /// </summary>
        private IOWorkspace()
        {
            // DispatcherTimer binds to the dispatcher of the thread that first touches Instance,
            // so ticks run on that thread. ContextIdle means a tick waits until that dispatcher
            // has no higher-priority work queued.
            timer = new DispatcherTimer(DispatcherPriority.ContextIdle)
            {
                Interval = this.RefreshInterval
            };
            timer.Tick += Timer_Tick;
            // Started at construction, before any folder is set. Each tick decides for itself
            // whether syncing should continue.
            timer.Start();
        }

        /// <summary>
        /// Worker thread function to keep files in sync.
        /// </summary>
        private async void Timer_Tick(object sender, EventArgs e)
        {
            // Stopping, not just skipping, ends all further ticks until Start is called again.
            // This happens when the folder is cleared, the presentation closes, or the user is not
            // a CloudUser.
            if (folderToWatch == null || AppInfo.Instance.CurrentPresentation == null || !(AppInfo.Instance.ActiveUser is CloudUser))
            {
                // just quit if we are not watching a folder or are not logged on
                timer.Stop();
                return;
            }

            // The handler returns to the dispatcher at this await, so the timer keeps ticking. Ticks
            // that arrive while a sync is still running are skipped.
            if (isSyncing)
            {
                return;
            }
            isSyncing = true;
            try
            {
                await Fennedor.Helpers.IO.Workspace.SyncFolderAsync(folderToWatch, false);
            }
            catch (Exception ex)
            {
                Splat.LogHost.Default.Error("Folder sync failed: " + ex.Message);
            }
            finally
            {
                isSyncing = false;
            }
        }

        /// <summary>
        /// Watch a folder and keep everything synced down to it.
        /// </summary>
        /// <param name="folderToWatch">Folder to watch.</param>
        /// <param name="doInitialSync">Do an initial sub to check for placeholders?</param>
        /// <returns>True if success.</returns>
        public async Task<bool> WatchFolder(string folderToWatch, bool doInitialSync = true)
        {
            // Nothing is synced or watched without both a folder and an open presentation.
            if (folderToWatch == null || AppInfo.Instance.CurrentPresentation == null)
            {
                return false;
            }

            // Placeholders are set up with waitToSync true and awaited first, so the sync below
            // walks a folder that already has them.
            if (doInitialSync)
            {
                // Add placeholders before syncing
                await Fennedor.Helpers.IO.Workspace.SetupCacheFolderAsync(folderToWatch, true);
            }

            await Fennedor.Helpers.IO.Workspace.SyncFolderAsync(folderToWatch, false);
            // Every user type gets this one sync, but only a CloudUser gets periodic syncing.
            if (AppInfo.Instance.ActiveUser is CloudUser)
            {
                // Stored only after the first sync completes, so a tick never syncs a folder
                // before its initial sync. Only one folder is watched at a time, and a later call
                // replaces it.
                this.folderToWatch = folderToWatch;
                timer.Start();
            }
            return true;
        }

        /// <summary>
        /// Root agregate of drive objects for local storage drives.
        /// </summary>
        public ObservableCollection<BaseFSModel> RootDrives
        {
            get
            {
                return AppInfo.Instance.ActiveUser.FileSystemRoot.Items;
            }
        }
        /// <summary>
        /// Check to see if this path is in a directory that requires check in.
        /// </summary>
        /// <param name="path">The path to check (file or directory)</param>
        /// <returns>True if it requires a check-in flag</returns>
        public bool RequireCheckin(string path)
        {
            // Null, empty or whitespace paths return false without logging.
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // The first root whose path is a textual prefix wins, so root order matters. "C:\Data"
            // also matches "C:\Data2\a.ppt". The string overload used is case-sensitive, so "c:\"
            // does not match "C:\".
            foreach (var rootDrive in Fennedor.Helpers.IO.Workspace.RootDrives)
            {
                if (path.StartsWith(rootDrive.Path))
                {
                    // A RequiresCheckIn with no value counts as false.
                    return rootDrive.RequiresCheckIn.HasValue && rootDrive.RequiresCheckIn.Value;
                }
            }

            // Reached only when the path lies under none of the roots.
            Splat.LogHost.Default.Error("RequireCheckin returned false");
            return false;
        }

        /// <summary>
        /// Get the ID for the folder for backend. Note: Does NOT apply to the cloud
        /// </summary>
        /// <param name="dirInfo">Directory to get ID for</param>
        /// <returns>ID of folder.</returns>
        public Task<string> GetFolderIDAsync(DirectoryInfo dirInfo)
        {
            return AppInfo.Instance.ActiveUser.Workspace_GetFolderIDAsync(dirInfo);
        }

        /// <summary>
        /// Get the path to a cached document, and create one if it doesn't exist
        /// </summary>
        /// <param name="srcFile">The source file to retrieve</param>
        /// <param name="copyFile">Whether or not to physically move the file</param>
        /// <param name="forceCopy">Whether or not to overwrite the file is it exists already</param>
        public string GetCachedDocumentPath(
            string srcFile, bool copyFile, bool forceCopy = false)
        {
            return AppInfo.Instance.ActiveUser.Workspace_GetCachedDocumentPath(srcFile, copyFile, forceCopy);
        }

        /// <summary>
        /// Get the asset path for displaying in the second monitor.
        /// </summary>
        /// <param name="physicalPath">Local path</param>
        public string GetDisplayPath(string physicalPath)
        {
            return AppInfo.Instance.ActiveUser.Workspace_GetDisplayPath(physicalPath);
        }

        /// <summary>
        /// Return the physical path for the display asset path
        /// </summary>
        public string GetPhysicalPath(string displayPath)
        {
            return AppInfo.Instance.ActiveUser.Workspace_GetPhysicalPath(displayPath);
        }

        /// <summary>
        /// Enter a directory that is 'manually sync'ed if it wasn't set up already. This downloads all
        /// placeholders etc...
        /// </summary>
        /// <param name="folderPath">Folder to sync</param>
        /// <param name="waitToSync">Whether or not to wait for sync to finish</param>
        public async Task SetupCacheFolderAsync(string folderPath, bool waitToSync)
        {
            await AppInfo.Instance.ActiveUser.Workspace_SetupCacheFolderAsync(folderPath, waitToSync);
        }

        /// <summary>
        /// Add placeholders, the placeholder .pal files make the windows explorer  "Pending Upload"
        /// and "Pending Download" text appear in the file's name
        /// </summary>
        /// <param name="folderPath">Folder to add placeholders to.</param>
        /// <param name="downloadSpecialImages">Whether or not to download special images</param>
        public async Task AddPlaceholdersAsync(string folderPath, bool downloadSpecialImages = true)
        {
            await AppInfo.Instance.ActiveUser.Workspace_AddPlaceholdersAsync(folderPath, downloadSpecialImages);
        }

        /// <summary>
        /// Checks to see if file is a placeholder, if so then downloads missing content if file already exists
        /// </summary>
        /// <param name="filePath">File to sync</param>
        /// <param name="convertPaths">Whether or not to convert paths within the contents</param>
        public Task SyncFileAsync(string filePath, bool convertPaths)
        {
            return AppInfo.Instance.ActiveUser.File_SyncAsync(filePath, convertPaths);
        }
 
        /// <summary>
        /// Checks to see if file is a placeholder, if so then downloads missing content if file already exists
        /// </summary>
        /// <param name="filePath">File to sync</param>
        public Task SyncFileAsync(string filePath)
        {
            return AppInfo.Instance.ActiveUser.File_SyncAsync(filePath);
        }
        
        /// <summary>
        /// Walkthrough an entire folder and delete empty placeholders, replaces them with .proc files, then download
        /// any new files on the backend.
        /// </summary>
        /// <param name="folderPath">Folder to sync</param>
        /// <param name="waitToSync">Whether or not to wait for full sync</param>
        /// <returns>True if sync was completed</returns>
        public async Task<bool> SyncFolderAsync(string folderPath, bool waitToSync = false)
        {
            return await AppInfo.Instance.ActiveUser.Workspace_SyncFolderAsync(folderPath, waitToSync);
        }

        /// <summary>
        /// Ensure all files are downloaded in a given list
        /// </summary>
        /// <param name="filePaths">File paths to download.</param>
        /// <param name="waitForDownload">Whether or not to wait for download.</param>
        public async Task<bool> EnsureFilesDownloadedAsync(ICollection<string> filePaths, bool waitForDownload = false)
        {
            // Any exception is swallowed and reported only as false.
            try
            {
                await AppInfo.Instance.ActiveUser.Workspace_EnsureFilesDownloadedAsync(filePaths, waitForDownload);
                // With waitForDownload false, true only means the call returned without throwing.
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check to see if a file path is downloaded locally
        /// </summary>
        public bool IsValidPath(string filePath, bool verifyExists)
        {
            return AppInfo.Instance.ActiveUser.Workspace_IsValidPath(filePath, verifyExists);
        }

        /// <summary>
        /// Impersonate a cloud drive action. Pass through to user to do this.
        /// </summary>
        /// <param name="action">Action to impersonate in.</param>
        public void Impersonate(Action action)
        {
            AppInfo.Instance.ActiveUser.Impersonate(action);
        }

        /// <summary>
        /// Same pass-through as above, also handing dirPath on to the active user.
        /// </summary>
        public void Impersonate(Action action, string dirPath)
        {
            AppInfo.Instance.ActiveUser.Impersonate(action, dirPath);
        }

        /// <summary>
        /// Same pass-through, with useImpersonation handed on to the active user.
        /// </summary>
        public void Impersonate(Action action, bool useImpersonation)
        {
            AppInfo.Instance.ActiveUser.Impersonate(action, useImpersonation);
        }

        /// <summary>
        /// Impersonate a cloud drive action. Pass through to user to do this.
        /// </summary>
        /// <typeparam name="T">Type to return.</typeparam>
        /// <param name="function">Function to call.</param>
        /// <returns>Return value for function.</returns>
        public T Impersonate<T>(Func<T> function)
        {
            return AppInfo.Instance.ActiveUser.Impersonate(function);
        }

        /// <summary>
        /// Same as the overload above, also handing dirPath on to the active user.
        /// </summary>
        public T Impersonate<T>(Func<T> function, string dirPath)
        {
            return AppInfo.Instance.ActiveUser.Impersonate(function, dirPath);
        }

        /// <summary>
        /// Same as the overload above, with useImpersonation handed on to the active user.
        /// </summary>
        public T Impersonate<T>(Func<T> function, bool useImpersonation)
        {
            return AppInfo.Instance.ActiveUser.Impersonate(function, useImpersonation);
        }



    }
}
