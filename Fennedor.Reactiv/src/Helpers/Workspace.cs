/*
 * Gives static access to the workspace operations of IOWorkspace.Instance. Every member forwards
 * its arguments unchanged and returns the instance's result. The class keeps no state and reads
 * IOWorkspace.Instance anew on each call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models.FileIO;

namespace Fennedor.Helpers.IO
{
    /// <summary>
    /// The file-system workspace of the active user, as the app code names it
    /// (Fennedor.Helpers.IO.Workspace.X): forwards to IOWorkspace.Instance, which works through
    /// AppInfo.Instance.ActiveUser.
    /// </summary>
    public static class Workspace
    {
        /// <summary>
        /// Returns whatever collection the instance exposes at the time of the call.
        /// </summary>
        public static ObservableCollection<BaseFSModel> RootDrives => IOWorkspace.Instance.RootDrives;

        /// <summary>
        /// The defaults declared here are the ones callers get, because each is passed on
        /// explicitly: doInitialSync true, forceCopy false, downloadSpecialImages true, waitToSync
        /// false and waitForDownload false.
        /// </summary>
        public static Task<bool> WatchFolder(string folderToWatch, bool doInitialSync = true) => IOWorkspace.Instance.WatchFolder(folderToWatch, doInitialSync);

        public static bool RequireCheckin(string path) => IOWorkspace.Instance.RequireCheckin(path);

        public static Task<string> GetFolderIDAsync(DirectoryInfo dirInfo) => IOWorkspace.Instance.GetFolderIDAsync(dirInfo);

        public static string GetCachedDocumentPath(string srcFile, bool copyFile, bool forceCopy = false) => IOWorkspace.Instance.GetCachedDocumentPath(srcFile, copyFile, forceCopy);

        public static string GetDisplayPath(string physicalPath) => IOWorkspace.Instance.GetDisplayPath(physicalPath);

        public static string GetPhysicalPath(string displayPath) => IOWorkspace.Instance.GetPhysicalPath(displayPath);

        /// <summary>
        /// Unlike SyncFolderAsync, this has no default for waitToSync, so callers must choose.
        /// </summary>
        public static Task SetupCacheFolderAsync(string folderPath, bool waitToSync) => IOWorkspace.Instance.SetupCacheFolderAsync(folderPath, waitToSync);

        public static Task AddPlaceholdersAsync(string folderPath, bool downloadSpecialImages = true) => IOWorkspace.Instance.AddPlaceholdersAsync(folderPath, downloadSpecialImages);

        public static Task SyncFileAsync(string filePath, bool convertPaths) => IOWorkspace.Instance.SyncFileAsync(filePath, convertPaths);

        /// <summary>
        /// Calls the instance's one-argument overload, not the two-argument one with a chosen
        /// convertPaths.
        /// </summary>
        public static Task SyncFileAsync(string filePath) => IOWorkspace.Instance.SyncFileAsync(filePath);

        public static Task<bool> SyncFolderAsync(string folderPath, bool waitToSync = false) => IOWorkspace.Instance.SyncFolderAsync(folderPath, waitToSync);

        /// <summary>
        /// The collection is handed over as is, not copied.
        /// </summary>
        public static Task<bool> EnsureFilesDownloadedAsync(ICollection<string> filePaths, bool waitForDownload = false) => IOWorkspace.Instance.EnsureFilesDownloadedAsync(filePaths, waitForDownload);

        public static bool IsValidPath(string filePath, bool verifyExists) => IOWorkspace.Instance.IsValidPath(filePath, verifyExists);

        /// <summary>
        /// The Impersonate overloads run the action or function through the instance: with no extra
        /// setting, with a directory path, or with a useImpersonation flag.
        /// </summary>
        public static void Impersonate(Action action) => IOWorkspace.Instance.Impersonate(action);

        public static void Impersonate(Action action, string dirPath) => IOWorkspace.Instance.Impersonate(action, dirPath);

        public static void Impersonate(Action action, bool useImpersonation) => IOWorkspace.Instance.Impersonate(action, useImpersonation);

        /// <summary>
        /// The function's result is returned to the caller unchanged.
        /// </summary>
        public static T Impersonate<T>(Func<T> function) => IOWorkspace.Instance.Impersonate(function);

        public static T Impersonate<T>(Func<T> function, string dirPath) => IOWorkspace.Instance.Impersonate(function, dirPath);

        public static T Impersonate<T>(Func<T> function, bool useImpersonation) => IOWorkspace.Instance.Impersonate(function, useImpersonation);
    }
}
