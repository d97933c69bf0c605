/*
 * Builds and acts on a tree of UploadedFilesModel items that mirrors a dropped folder, and
 * performs related disk tasks: permission checks, picking a free file name, copying, and deleting
 * cache folders. PopulateList and UpdateList walk a directory, keep the files whose lower-case
 * extension is in fileMask, and delete all other files from disk. CopyFilesAsync and
 * GetCopiedDestinationPaths then walk the same tree with the same selection rules, one copying and
 * one only predicting the paths. Copying and picking a file name run under impersonation. Cache
 * directory creation is serialized through one shared semaphore.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Splat;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services.WindowsServices;

namespace Fennedor.Reactiv.Helpers
{
    public static class FileHelper
    {
        /// <summary>
        /// Gate with a count of one, so only one EnsureCacheDirectoryAsync call at a time runs its
        /// exists-then-create check.
        /// </summary>
        private static readonly SemaphoreSlim cacheDirectorySemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Reads the directory's access list, including inherited rules, and returns true only if
        /// some rule allows Read and no rule denies it. A Deny always wins over an Allow. Any
        /// exception, including a missing path or no right to read the access list, gives false.
        /// </summary>
        public static bool CanRead(string path)
        {
            try
            {
                var readAllow = false;
                var readDeny = false;

                var accessControlList = new System.IO.DirectoryInfo(path).GetAccessControl();
                if (accessControlList == null)
                    return false;
                var accessRules = accessControlList.GetAccessRules(true, true, typeof(SecurityIdentifier));
                if (accessRules == null)
                    return false;
                foreach (FileSystemAccessRule rule in accessRules)
                {
                    // A rule counts only if it covers every bit of FileSystemRights.Read; rules
                    // for other rights are skipped.
                    if ((FileSystemRights.Read & rule.FileSystemRights) != FileSystemRights.Read)
                        continue;
                    if (rule.AccessControlType == AccessControlType.Allow)
                        readAllow = true;
                    else if (rule.AccessControlType == AccessControlType.Deny)
                        readDeny = true;
                }
                return readAllow && !readDeny;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Tries the given name, then "name 1.ext", "name 2.ext" and so on until no file exists,
        /// running on a worker thread under Workspace impersonation. Example: if C:\a\report.pdf
        /// and C:\a\report 1.pdf exist, the loop stops at "report 2.pdf" and the result is
        /// "C:\a\report 2", with the directory kept and the extension dropped.
        /// </summary>
        public static Task<string> FileExistsAutoIncremet(string filePath)
        {
            return Task.Run(() =>
            {
                return Fennedor.Helpers.IO.Workspace.Impersonate(() =>
                {
                    var targetFile = Path.GetDirectoryName(filePath);

                    var newfilePath = Path.Combine(targetFile, Path.GetFileName(filePath));
                    string filename = newfilePath;

                    int numIncrements = 0;
                    while (Fennedor.Helpers.IO.File.Exists(filename))
                    {
                        numIncrements++;
                        // Each candidate is built from the original name, so the counter replaces
                        // the previous suffix instead of adding to it.
                        filename = Path.GetDirectoryName(newfilePath)
                            + Path.DirectorySeparatorChar
                            + Path.GetFileNameWithoutExtension(newfilePath)
                            + " "
                            + numIncrements
                            + Path.GetExtension(newfilePath);
                    }

                    return Path.Combine(targetFile, Path.GetFileNameWithoutExtension(filename));
                });
            });
        }

        /// <summary>
        /// Walks the tree under basePath and deletes every directory named "_$" or "~$" without
        /// descending into it. Any other directory is searched recursively. A failure does not stop
        /// the walk; it only makes the result false.
        /// </summary>
        public static async Task<bool> FindAndDeleteCacheFolders(string basePath)
        {
            var success = true;

            foreach (var directory in Fennedor.Helpers.IO.Directory.EnumerateDirectories(basePath))
            {
                // The backslash prefix matches whole folder names only, so a folder such as
                // "abc_$" is not deleted.
                if (directory.EndsWith("\\_$") || directory.EndsWith("\\~$"))
                {
                    try
                    {

                        if (!await DeleteDirectoryAsync(directory))
                            success = false;
                        continue;
                    }
                    catch (Exception)
                    {
                        success = false;
                        continue;
                    }
                }
                if (!await FindAndDeleteCacheFolders(directory))
                {
                    success = false;
                }
            }
            return success;
        }
        /// <summary>
        /// Copies the selected files of the tree into destFolder, recreating the folder structure,
        /// and returns how many files were copied. Runs as the active user and flags the shell view
        /// model as copying while it works. Files are overwritten if they already exist. A failure
        /// on one file is logged, and the walk goes on.
        /// </summary>
        public static async Task<int> CopyFilesAsync(ObservableCollection<UploadedFilesModel> acceptedFiles, string destFolder)
        {

            return await Fennedor.Reactiv.AppInfo.Instance.ActiveUser.Impersonate(async () =>
            {
                var shellContentVM = Locator.Current.GetService<IShellContentViewModel>();
                shellContentVM.FileDropCopyingInProgress = true;

                var destDirectory = new DirectoryInfo(destFolder);
                //Added check for saving on root drive
                if (!(Fennedor.Reactiv.AppInfo.Instance.ActiveUser is Models.UserManagement.GuestUser))
                {
                    var rootDrive = string.Empty;
                    rootDrive = Fennedor.Reactiv.AppInfo.Instance.ActiveUser.DefaultRootDrive.EndsWith("\\")
                        ? Fennedor.Reactiv.AppInfo.Instance.ActiveUser.DefaultRootDrive : Fennedor.Reactiv.AppInfo.Instance.ActiveUser.DefaultRootDrive + "\\";
                    if (destDirectory.FullName != rootDrive)
                        await Fennedor.Helpers.IO.Directory.CreateDirectoryAsync(Path.Combine(destDirectory.Parent.FullName, destDirectory.Name));
                }

                var noOfFilesMoved = 0;
                foreach (var item in acceptedFiles)
                {
                    // A leaf (Items null) that is fully selected is a file to copy. A missing
                    // source file is skipped and not counted.
                    if (item.Items == null && item.Selected == true)
                    {
                        try
                        {
                            var sourceFile = new FileInfo(item.FullName);
                            if (sourceFile.Exists)
                            {
                                // The folder is also created here, because the up-front creation
                                // above is skipped for guests and for nested calls.
                                if (!Fennedor.Helpers.IO.Directory.Exists(destFolder))
                                    await Fennedor.Helpers.IO.Directory.CreateDirectoryAsync(destFolder);

                                await Fennedor.Helpers.IO.File.CopyAsync(sourceFile.FullName, Path.Combine(destFolder, Path.GetFileName(sourceFile.FullName)), true);
                                noOfFilesMoved++;
                            }

                            continue;
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex, true);
                            continue;
                        }
                    }

                    // Anything else is treated as a folder. A folder named "_$" (any case) is
                    // never copied, and a folder whose Selected is false is skipped. Null means
                    // partly selected, so that folder is entered.
                    if (item.Name.ToLower().Equals("_$")) continue;
                    {
                        if (item.Selected != null && item.Selected != true) continue;

                        var destItemDirectory = Path.Combine(destFolder, item.Name);

                        // Recurses with the folder's name appended to the destination and adds the
                        // nested count to this level's total.
                        noOfFilesMoved += await CopyFilesAsync(item.Items, destItemDirectory);
                    }
                }

                shellContentVM.FileDropCopyingInProgress = false;

                return noOfFilesMoved;
            });

        }

        /// <summary>
        /// Returns the destination file paths that CopyFilesAsync would write for the same tree and
        /// folder, in the same order, without touching the disk.
        /// </summary>
        public static List<string> GetCopiedDestinationPaths(ObservableCollection<UploadedFilesModel> acceptedFiles, string destFolder)
        {
            var destinationPaths = new List<string>();
            CollectDestinationPaths(acceptedFiles, destFolder, destinationPaths);
            return destinationPaths;
        }

        /// <summary>
        /// Uses the same rules as CopyFilesAsync: selected leaves map to destFolder plus their file
        /// name, "_$" and deselected folders are skipped, and other folders recurse with their name
        /// appended. Unlike the copy, it does not check whether source files exist.
        /// </summary>
        private static void CollectDestinationPaths(ObservableCollection<UploadedFilesModel> items, string destFolder, List<string> result)
        {
            if (items == null) return;

            foreach (var item in items)
            {
                if (item.Items == null && item.Selected == true)
                {
                    var destFilePath = Path.Combine(destFolder, Path.GetFileName(item.FullName));
                    result.Add(destFilePath);
                    continue;
                }

                if (item.Name.ToLower().Equals("_$")) continue;
                {
                    if (item.Selected != null && item.Selected != true) continue;

                    var destItemDirectory = Path.Combine(destFolder, item.Name);
                    CollectDestinationPaths(item.Items, destItemDirectory, result);
                }
            }
        }

        /// <summary>
        /// Builds a new tree for rootDir whose top-level items get the given parent. A missing root
        /// gives an empty list. Errors are logged and give whatever was gathered so far.
        /// </summary>
        public static ObservableCollection<UploadedFilesModel> PopulateList(UploadedFilesModel parent, string rootDir, HashSet<string> fileMask)
        {
            var list = new ObservableCollection<UploadedFilesModel>();

            try
            {
                var rootDirectory = new DirectoryInfo(rootDir);

                if (rootDirectory.Exists)
                {
                    PopulateList(parent, ref list, rootDirectory, fileMask);
                }

                return list;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, true);
                return list;
            }
        }

        /// <summary>
        /// Same as the overload above, but the top-level items have no parent.
        /// </summary>
        public static ObservableCollection<UploadedFilesModel> PopulateList(string rootDir, HashSet<string> fileMask)
        {
            var list = new ObservableCollection<UploadedFilesModel>();

            try
            {
                var rootDirectory = new DirectoryInfo(rootDir);

                if (rootDirectory.Exists)
                {
                    PopulateList(null, ref list, rootDirectory, fileMask);
                }

                return list;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, true);
                return list;
            }
        }
        // Checks if the listed directory containes empty folders or at least one Supported File
        // True if it contains Atleast one Supported file inside it or its Subdirectories
        public static bool ContainsSupportedFiles(string rootDir, HashSet<string> fileMask)
        {
            // fileMask must hold lower-case extensions with their dot (e.g. ".pdf"), because each
            // file's extension is lower-cased before the lookup. The search is depth-first and
            // stops at the first match.
            var rootDirectory = new DirectoryInfo(rootDir);

            // Check files in the current directory
            foreach (var itemfile in rootDirectory.EnumerateFiles())
            {
                var extention = Path.GetExtension(itemfile.Name);

                extention = extention.ToLower();

                if (fileMask.Contains(extention))
                {
                    return true; // Found a supported file
                }
            }

            // Check subdirectories
            foreach (var subdirectory in rootDirectory.EnumerateDirectories())
            {
                if (FileHelper.ContainsSupportedFiles(subdirectory.FullName, fileMask))
                {
                    return true; // Found a supported file in a subdirectory
                }
            }

            return false; // No supported files found in this directory or its subdirectories
        }
        /// <summary>
        /// Merges rootDir's contents into an existing list. Items already present (folders by
        /// SortName, files by Name) are not added again. Because of the ref parameter, the caller's
        /// variable receives the re-sorted collection.
        /// </summary>
        public static ObservableCollection<UploadedFilesModel> UpdateList(ref ObservableCollection<UploadedFilesModel> list, string rootDir, HashSet<string> fileMask)
        {
            try
            {
                var rootDirectory = new DirectoryInfo(rootDir);

                if (rootDirectory.Exists)
                {
                    PopulateList(null, ref list, rootDirectory, fileMask);
                }

                return list;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, true);
                return list;
            }

        }

        /// <summary>
        /// Fills items with the non-empty folders and the supported files of filePath. Files whose
        /// extension is not in fileMask are deleted from disk here. At the end, items is replaced
        /// by a new collection sorted by SortName.
        /// </summary>
        private static void PopulateList(UploadedFilesModel parent, ref ObservableCollection<UploadedFilesModel> items, DirectoryInfo filePath, HashSet<string> fileMask)
        {

            // Add All nonempty Folders


            foreach (var item in filePath.EnumerateDirectories())
            {
                // The "!" prefix makes folders sort ahead of files, since "!" comes before digits
                // and letters in ordinal order; e.g. "!Zeta" sorts before "alpha.pdf".
                var directory = new UploadedFilesModel
                {
                    Name = item.Name,
                    SortName = "!" + item.Name,
                    ImageSource = new BitmapImage(new Uri("pack://application:,,,/Fennedor.Reactiv.Controls;component/Resources/Images/Material/Dark/folder-outline.png")),
                    Selected = true,
                    Parent = parent,
                    FullName = item.FullName,
                    Items = new ObservableCollection<UploadedFilesModel>()
                };

                // Recursive call to check if subdirectories contains files

                var items2 = directory.Items;
                PopulateList(directory, ref items2, item, fileMask);


                // A folder is kept only if the recursion found something inside it, so folders
                // with no supported files at any depth are left out.
                if (!ContainsItem(items, directory) && directory.Items.Count > 0)
                    items.Add(directory);


            }

            // Add All Supported files Folders
            foreach (var itmeFile in filePath.EnumerateFiles())
            {
                var file_extention = Path.GetExtension(itmeFile.Name);

                file_extention = file_extention.ToLower();

                if (fileMask.Contains(file_extention))
                {
                    if (!ContainsFile(items, itmeFile.Name))
                        items.Add(
                        new UploadedFilesModel
                        {
                            Name = itmeFile.Name,
                            SortName = itmeFile.Name,
                            ImageSource = new BitmapImage(new Uri("pack://application:,,,/Fennedor.Reactiv.Controls;component/Resources/Images/Material/Dark/file-document-outline.png")),
                            Selected = true,
                            Parent = parent,
                            FullName = itmeFile.FullName,
                            Items = null
                        });
                }
                else
                //Delete any unsupported Files
                {
                    // Deletes the file from disk, not just from the list; an IO failure ends the
                    // walk and is caught by the public callers.
                    itmeFile.Delete();

                }

            }
            items = new ObservableCollection<UploadedFilesModel>(items.OrderBy(x => x.SortName));

        }

        /// <summary>
        /// Matches folders by SortName, the "!"-prefixed name, so a folder and a file with the same
        /// name do not collide.
        /// </summary>
        private static bool ContainsItem(ObservableCollection<UploadedFilesModel> items, UploadedFilesModel toFind)
        {
            if (toFind == null) return false;


            foreach (var item in items)
            {
                if (item.SortName.Equals(toFind.SortName))
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Matches files by bare Name only; a blank name never matches.
        /// </summary>
        private static bool ContainsFile(ObservableCollection<UploadedFilesModel> items, string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return false;


            foreach (var item in items)
            {
                if (item.Name == fileName)
                    return true;
            }

            return false;
        }
        /// <summary>
        /// True when both paths resolve to the same directory or when the parent is an ancestor of
        /// the child. Example: with parent C:\a and child C:\a\b\c, the walk checks C:\a\b and then
        /// C:\a, which matches. Comparison is exact string equality of the full names, and empty
        /// input gives false.
        /// </summary>
        static bool IsSubDirectory(string possibleParentDirectory, string possibleChildDirectory)
        {
            if (string.IsNullOrEmpty(possibleParentDirectory) || string.IsNullOrEmpty(possibleChildDirectory))
            {
                return false;
            }
            var parentDir = new DirectoryInfo(possibleParentDirectory);
            var childDir = new DirectoryInfo(possibleChildDirectory);

            bool isSubDirectory = false;
            if (parentDir.FullName == childDir.FullName)
            {
                return true;
            }

            while (childDir.Parent != null)
            {
                if (childDir.Parent.FullName == parentDir.FullName)
                {
                    isSubDirectory = true;
                    break;
                }
                else
                    childDir = childDir.Parent;
            }

            return isSubDirectory;
        }

        /// <summary>
        /// Creates the cache directory if it does not exist and returns true when it exists
        /// afterwards. The semaphore keeps concurrent callers from racing between the exists check
        /// and the create. Errors are logged at Info level through the caller's logger and give
        /// false.
        /// </summary>
        public static async Task<bool> EnsureCacheDirectoryAsync<TObject>(this TObject This, string cacheName) where TObject : IEnableLogger
        {
            try
            {
                await cacheDirectorySemaphore.WaitAsync();

                if (Fennedor.Helpers.IO.Directory.Exists(cacheName))
                    return true;

                await Fennedor.Helpers.IO.Directory.CreateDirectoryAsync(cacheName);

                return true;
            }
            catch (Exception ex)
            {
                This.Log().Info(ex, "Error creating cache directory " + cacheName);
            }
            finally
            {
                cacheDirectorySemaphore.Release();
            }

            return false;
        }

        /// <summary>
        /// Empties and removes target_dir depth-first and returns false instead of throwing. It stops at the
        /// first subfolder that fails.
        /// </summary>
        private static async Task<bool> DeleteDirectoryAsync(string target_dir)
        {
            try
            {
                var files = Fennedor.Helpers.IO.Directory.GetFiles(target_dir);

                foreach (string file in files)
                {
                    // Clearing attributes such as ReadOnly first lets the delete succeed on
                    // protected files.
                    Fennedor.Helpers.IO.File.SetAttributes(file, FileAttributes.Normal);
                    await Fennedor.Helpers.IO.File.DeleteAsync(file);
                }

                var dirs = Fennedor.Helpers.IO.Directory.GetDirectories(target_dir);

                foreach (string dir in dirs)
                {
                    if (!await DeleteDirectoryAsync(dir))
                    {
                        return false;
                    }
                }
                // Runs only after all files and subfolders are gone, so the non-recursive delete
                // finds the directory empty.
                Fennedor.Helpers.IO.Directory.Delete(target_dir);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    } // class
}
