using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using DynamicData;
using ReactiveUI;
using Splat;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Models.FileIO;

namespace Fennedor.Reactiv.Models.UserManagement
{
    /// <summary>
    /// A user of the suite and the file layer the app works through while that user is active
    /// (AppInfo.Instance.ActiveUser, forwarded by IOWorkspace). The base works on local paths under
    /// the process identity; NetworkUser overrides the operations to count them and to impersonate.
    /// </summary>
    public abstract class BaseUser : ReactiveObject, IEnableLogger, IDisposable
    {
        /// <summary>Name of the user's own folder under the documents folder.</summary>
        public const string MyReactivRootName = "MyReactiv";
        /// <summary>Name of the workspaces folder inside MyReactivFolder.</summary>
        public const string WorkspacesName = "Workspaces";
        /// <summary>Name of the temp folder inside MyReactivFolder, emptied on each sign-in.</summary>
        public const string TempName = "Temp";

        private string _UserName;
        private UserAvatarModel _Avatar;
        private bool _IsPresenter;
        private string _DefaultDir;
        private UserSettingsModel _MySettings;
        private bool disposed;

        protected BaseUser(UserTypeEnum userType)
        {
            UserType = userType;
        }

        public UserTypeEnum UserType { get; }

        public string UserName
        {
            get => _UserName;
            set => this.RaiseAndSetIfChanged(ref _UserName, value);
        }

        public UserAvatarModel Avatar
        {
            get => _Avatar;
            set => this.RaiseAndSetIfChanged(ref _Avatar, value);
        }

        /// <summary>Whether this user presents (rather than collaborates) in a scribble session.</summary>
        public bool IsPresenter
        {
            get => _IsPresenter;
            set => this.RaiseAndSetIfChanged(ref _IsPresenter, value);
        }

        public string MyReactivFolder { get; protected set; }
        public string MyReactivDataFolder { get; protected set; }
        public string SettingsFolder { get; protected set; }
        public string TempFolderPath { get; protected set; }
        public string ScreenRecordingFolder { get; protected set; }
        public string WebLinkFolder { get; protected set; }

        public UserSettingsModel MySettings
        {
            get => _MySettings;
            protected set => this.RaiseAndSetIfChanged(ref _MySettings, value);
        }

        public Fennedor.Reactiv.SpeechSettings SpeechSettings { get; protected set; }

        /// <summary>The workspaces this user can open, listed in the lobby.</summary>
        public SourceList<PresentationModel> WorkspaceList { get; } = new SourceList<PresentationModel>();

        /// <summary>Root of the folders and drives this user may browse.</summary>
        public abstract BaseFSModel FileSystemRoot { get; }

        /// <summary>
        /// A user's root: a container the user cannot read from, write to or create in; access
        /// comes from the drives and folders listed under it.
        /// </summary>
        protected static FolderFSModel NewRootFolder()
        {
            return new FolderFSModel
            {
                ID = BaseFSModel.RootFolderIDString,
                Alias = "Root",
                Parent = null,
                FileSystemType = FileSystemTypeEnum.LocalDir,
                IsSelected = true,
                IsExpanded = true,
                DisplayToUser = true,
                DisplayInExplorer = true,
                IsRootFolder = true,
                HasReadPermission = false,
                HasWritePermission = false,
                CanCreateFolder = false
            };
        }

        /// <summary>Folder the file pickers open in.</summary>
        public virtual string DefaultDir
        {
            get => _DefaultDir;
            set => this.RaiseAndSetIfChanged(ref _DefaultDir, value);
        }

        /// <summary>
        /// The first root the user may browse; without one, the drive of DefaultDir.
        /// </summary>
        public string DefaultRootDrive
        {
            get
            {
                var root = FileSystemRoot?.Items?.FirstOrDefault(x => !string.IsNullOrEmpty(x.Path))?.Path;
                if (!string.IsNullOrEmpty(root))
                    return root;
                return string.IsNullOrEmpty(DefaultDir) ? null : Path.GetPathRoot(DefaultDir);
            }
        }

        /// <summary>Copies a file as the active user.</summary>
        public static Task<bool> CopyAsync(string sourceFileName, string destFileName, bool overwrite = true)
            => AppInfo.Instance.ActiveUser.File_CopyAsync(sourceFileName, destFileName, overwrite);

        #region Impersonation

        public virtual void Impersonate(Action action) => action();

        public virtual void Impersonate(Action action, string dirPath) => action();

        public virtual void Impersonate(Action action, bool useImpersonation) => action();

        public virtual T Impersonate<T>(Func<T> function) => function();

        public virtual T Impersonate<T>(Func<T> function, string dirPath) => function();

        public virtual T Impersonate<T>(Func<T> function, bool useImpersonation) => function();

        #endregion Impersonation

        #region Files and folders

        public virtual bool File_Exists(string path) => Impersonate(() => Fennedor.Helpers.IO.File.Exists(path));

        public virtual void File_Copy(string sourceFileName, string destFileName, bool overwrite = false)
            => Impersonate(() => Fennedor.Helpers.IO.File.Copy(sourceFileName, destFileName, overwrite));

        public virtual Task<bool> File_CopyAsync(string sourceFileName, string destFileName, bool overwrite = true)
            => Impersonate(() => Fennedor.Helpers.IO.File.CopyAsync(sourceFileName, destFileName, overwrite));

        public virtual Task<bool> File_MoveAsync(string sourceFileName, string destFileName)
            => Impersonate(() => Fennedor.Helpers.IO.File.MoveAsync(sourceFileName, destFileName));

        public virtual Task<bool> File_DeleteToRecycleBinAsync(string path)
            => Impersonate(() => Fennedor.Helpers.IO.File.DeleteToRecycleBinAsync(path));

        public virtual bool File_Delete(string path) => Impersonate(() => Fennedor.Helpers.IO.File.Delete(path));

        public virtual Task<bool> File_DeleteAsync(string path) => Impersonate(() => Fennedor.Helpers.IO.File.DeleteAsync(path));

        public virtual Task<bool> File_WriteAllTextAsync(string path, string contents)
            => Impersonate(() => Fennedor.Helpers.IO.File.WriteAllTextAsync(path, contents));

        /// <summary>Local and network files are always present: nothing to download.</summary>
        public virtual Task File_SyncAsync(string filePath) => Task.CompletedTask;

        public virtual Task File_SyncAsync(string filePath, bool convertPaths) => Task.CompletedTask;

        public virtual bool Directory_Exists(string path) => Impersonate(() => Fennedor.Helpers.IO.Directory.Exists(path));

        public virtual List<string> Directory_GetFiles(string path, string searchPattern)
            => Impersonate(() => Fennedor.Helpers.IO.Directory.GetFiles(path, searchPattern).ToList());

        public virtual void Directory_Delete(string path, bool recursive = false)
            => Impersonate(() => Fennedor.Helpers.IO.Directory.Delete(path, recursive));

        public virtual DirectoryInfo Directory_CreateDirectory(string folderToCreate)
            => Impersonate(() => Fennedor.Helpers.IO.Directory.CreateDirectory(folderToCreate));

        public virtual Task<DirectoryInfo> Directory_CreateDirectoryAsync(string folderToCreate)
            => Impersonate(() => Fennedor.Helpers.IO.Directory.CreateDirectoryAsync(folderToCreate));

        public virtual DirectoryInfo Directory_CreateDirectory(string folderToCreate, DirectorySecurity directorySecurity)
            => Impersonate(() =>
            {
                var dirInfo = new DirectoryInfo(folderToCreate);
                dirInfo.Create(directorySecurity);
                return dirInfo;
            });

        public virtual Task<DirectoryInfo> Directory_CreateDirectoryAsync(string folderToCreate, DirectorySecurity directorySecurity)
            => Task.Run(() => Directory_CreateDirectory(folderToCreate, directorySecurity));

        /// <summary>
        /// Checked under the process identity: the Impersonate overloads of NetworkUser call this
        /// to decide whether to impersonate.
        /// </summary>
        public virtual bool Directory_HasReadPermission(string path) => Fennedor.Helpers.IO.Directory.HasReadPermission(path);

        #endregion Files and folders

        #region Workspace

        /// <summary>A local file is used where it is; NetworkUser caches UNC files.</summary>
        public virtual string Workspace_GetCachedDocumentPath(string srcFile, bool copyFile, bool forceCopy = false) => srcFile;

        /// <summary>A rooted path that, with verifyExists, names an existing file or folder.</summary>
        public virtual bool Workspace_IsValidPath(string path, bool verifyExists)
            => !string.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path) && (!verifyExists || File_Exists(path) || Directory_Exists(path));

        /// <summary>Local folders have no backend: the full path is the folder's ID.</summary>
        public virtual Task<string> Workspace_GetFolderIDAsync(DirectoryInfo dirInfo) => Task.FromResult(dirInfo?.FullName);

        /// <summary>The second display reads the same local path.</summary>
        public virtual string Workspace_GetDisplayPath(string physicalPath) => physicalPath;

        public virtual string Workspace_GetPhysicalPath(string displayPath) => displayPath;

        /// <summary>Local folders hold their files: no placeholders to set up.</summary>
        public virtual Task Workspace_SetupCacheFolderAsync(string folderPath, bool waitToSync) => Task.CompletedTask;

        public virtual Task Workspace_AddPlaceholdersAsync(string folderPath, bool downloadSpecialImages = true) => Task.CompletedTask;

        public virtual Task<bool> Workspace_SyncFolderAsync(string folderPath, bool waitToSync = false) => Task.FromResult(true);

        public virtual Task Workspace_EnsureFilesDownloadedAsync(ICollection<string> filePaths, bool waitForDownload = false) => Task.CompletedTask;

        /// <summary>
        /// Local folder (under TempFolderPath) that caches the files of one source folder: the
        /// same source folder always maps to the same cache folder.
        /// </summary>
        protected string GetCacheDir(string srcFile)
        {
            string srcDir = Path.GetDirectoryName(srcFile) ?? string.Empty;
            string name;
            using (var md5 = MD5.Create())
            {
                name = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(srcDir.ToLowerInvariant())).Select(b => b.ToString("x2")));
            }

            string cacheDir = Path.Combine(TempFolderPath ?? Path.GetTempPath(), "DocumentCache", name);
            System.IO.Directory.CreateDirectory(cacheDir);
            return cacheDir;
        }

        /// <summary>Shell icon of the file (large).</summary>
        protected virtual BitmapImage GetPreviewBitmap(string fileName)
            => Impersonate(() => Fennedor.Helpers.IO.File.GetPreviewImageAsync(fileName, true).GetAwaiter().GetResult());

        #endregion Workspace

        #region IDisposable

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;
            disposed = true;

            if (disposing)
            {
                WorkspaceList.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable
    }
}
