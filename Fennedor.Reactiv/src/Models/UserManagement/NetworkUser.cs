/*
 * Signs a user in against the Windows domain and represents that session as a user whose files
 * live on network shares. GetUser validates the encrypted passcode, reads the directory entry,
 * builds the avatar, then runs under impersonation to lay out the per-user folder tree and to fill
 * FileSystemRoot with the home folder plus the shared network roots. After sign-in, the
 * constructor's subscription keeps FileSystemRoot in step when network roots are added, and file
 * and folder overrides count active I/O on AppInfo around each base call. Impersonate runs work
 * under the stored credentials. Dispose tears down the subscriptions and clears this user's
 * signed-in slot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using ReactiveUI;
using SimpleImpersonation;
using Splat;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Helpers.UserManagement;
using Fennedor.Reactiv.Interfaces;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Services.UserManagement;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using Microsoft.WindowsAPICodePack.Shell;
using Fennedor.Reactiv.Helpers;
using System.Linq.Expressions;
using System.Security.AccessControl;
using System.Windows.Threading;
using Ookii.Dialogs.Wpf;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services;
using Fennedor.Services.WindowsServices;

namespace Fennedor.Reactiv.Models.UserManagement
{
    public class   NetworkUser : BaseUser, ISignedInUser
    {
        #region Static members

        /// <summary>
        /// Resolved once from the Splat locator when the type is first used, and shared by every
        /// instance to decrypt passcodes.
        /// </summary>
        private static readonly Crypto CryptoLib = Locator.Current.GetService<Crypto>();

        #endregion Static members

        #region Network Specific members

        /// <summary>
        /// Subscription to ItemsAdded on whichever RootNetworkDirectories collection is current; it
        /// is swapped out each time that collection is replaced.
        /// </summary>
        private IDisposable directoriesDispose;

        /// <summary>
        /// Holds the decrypted password, so impersonation can be set up again later without asking
        /// the user.
        /// </summary>
        private UserCredentials Credentials { get; set; }
        /// <summary>
        /// Drives that belong to this user alone; GetUser adds the home folder here, and both root
        /// rebuilds place these entries ahead of the shared network roots.
        /// </summary>
        private readonly ObservableCollection<BaseFSModel> UserDrives = new ObservableCollection<BaseFSModel>();
        /// <summary>
        /// Owns the constructor's outer settings subscription; Dispose releases it and sets this
        /// field to null.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Returns a status together with a user. The user is null when validation fails, but it is
        /// still returned, partly built, with InvalidHDrive so the caller can inspect it. The
        /// passcode arrives encrypted and is decrypted through CryptoLib before it goes to the
        /// domain.
        /// </summary>
        public static async Task<(UserSignInStatus, NetworkUser)> GetUser(string userName, string passcode)
        {
            // An empty username has its own status, while an empty passcode is reported as a plain
            // sign-in failure.
            if (string.IsNullOrWhiteSpace(userName)) return (UserSignInStatus.MissingUsername, null);
            if (string.IsNullOrWhiteSpace(passcode)) return (UserSignInStatus.SignInFailed, null);

            try
            {
                // ContextType.Domain binds to the domain of the current machine. The using block
                // disposes the context on every return path, including the one inside the
                // impersonated lambda, because the method awaits that lambda first.
                using (var context = new PrincipalContext(ContextType.Domain))
                {
                    if (context.ValidateCredentials(userName, CryptoLib.Decrypt(passcode), ContextOptions.Negotiate))
                    {
                        // Looked up by sAMAccountName, the same name that was just validated;
                        // DisplayName then drives both the avatar colours and the photo lookup.
                        var userData = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName);
                        var AvatarInfo = UserServices.GetAvatarInfo(userData.DisplayName);

                        var newUser = new NetworkUser
                        {
                            UserName = userName,
                            Avatar = new UserAvatarModel
                            {
                                DisplayName = userData.DisplayName,
                                Image = GetNetworkUserPicture(userName, userData.DisplayName),
                                Initials = AvatarInfo.Initials,
                                Background = AvatarInfo.Background,
                                Foreground = AvatarInfo.Foreground,
                            },
                            Credentials = new UserCredentials(userName, CryptoLib.Decrypt(passcode))
                        };
                        if (string.IsNullOrWhiteSpace(userData.HomeDirectory))
                        {
                            // Fall back to the network projects root folder if no home directory is specified in the AD
                            if (string.IsNullOrEmpty(UserServices.Instance.NetworkProjectsRootFolder))
                            {
                                LogHost.Default.Error("Domain Sign In Failed: Failed due to Invalid HDrive", nameof(GetUser));
                                return (UserSignInStatus.InvalidHDrive, newUser);
                            }
                            userData.HomeDirectory = Path.Combine(UserServices.Instance.NetworkProjectsRootFolder, userName);
                        }

                        // Runs before the impersonated block and uses the same credentials and the
                        // same Interactive logon type.
                        ComTask.Login(newUser.Credentials, LogonType.Interactive);

                        // Everything below runs as the signed-in user, so the folder checks and
                        // creation happen with that user's rights rather than the process's
                        // rights.
                        return await Impersonation.RunAsUser(newUser.Credentials, LogonType.Interactive, async () =>
                        {
                            try
                            {
                                // Any failure to create or read the per-user folders is reported
                                // as InvalidHDrive, and the exception itself is not logged.
                                await newUser.SetReactivFolderPaths(userData.HomeDirectory);
                            }
                            catch
                            {
                                LogHost.Default.Error("Domain Sign In Failed: Failed due to Invalid HDrive", nameof(GetUser));
                                return (UserSignInStatus.InvalidHDrive, newUser);
                            }

                            var myHomeAlias = LocalizationProviderHelper.GetLocalizedValue<string>("MyHome");
                            // The home folder is always marked readable, writable and able to
                            // create folders, without checking the real ACLs.
                            var myFolder = new FolderFSModel
                            {
                                Alias = myHomeAlias,
                                ID = "HomeFolder",
                                Path = userData.HomeDirectory,
                                Parent = null,
                                DisplayToUser = true,
                                FileSystemType = FileSystemTypeEnum.NetworkDir,
                                HasReadPermission = true,
                                HasWritePermission = true, // This is the user's home directory where they should have permissions for anything they come across to CRUD.
                                CanCreateFolder = true,
                                Icon = "HomeAccount",
                            };
                            newUser.UserDrives.Add(myFolder);

                            // Set UserDrives Access Control By Network Folders
                            foreach (var networkFolder in UserServices.Instance.RootNetworkDirectories)
                            {
                                // Permissions are probed only while CanCreateFolder is null.
                                // Folders that already have a value keep their earlier flags, so
                                // each shared folder is probed once per process unless something
                                // resets it.
                                if (!networkFolder.CanCreateFolder.HasValue)
                                {
                                    var hasWriteAccess = Fennedor.Helpers.IO.Directory.HasWritePermission(networkFolder.Path);
                                    // Write access implies read access, and the short-circuit then
                                    // skips the read probe. Example: if the write probe is true,
                                    // read and create-folder both become true and no further disk
                                    // checks run.
                                    var hasReadAccess = hasWriteAccess || Fennedor.Helpers.IO.Directory.HasReadPermission(networkFolder.Path);

                                    networkFolder.HasReadPermission = hasReadAccess;
                                    networkFolder.HasWritePermission = hasWriteAccess;
                                    networkFolder.CanCreateFolder = hasWriteAccess || Fennedor.Helpers.IO.Directory.CanCreateFolder(networkFolder.Path);
                                }
                            }

                            // Items and ChildFolders are cleared and rebuilt in the same order,
                            // home drives first and then the shared roots, so their indexes match.
                            // ChildFolderCount is updated by hand to match.
                            newUser.FileSystemRoot.Items.Clear();
                            newUser.FileSystemRoot.Items.AddRange(newUser.UserDrives);
                            newUser.FileSystemRoot.Items.AddRange(UserServices.Instance.RootNetworkDirectories);
                            newUser.FileSystemRoot.ChildFolders.Clear();
                            newUser.FileSystemRoot.ChildFolders.AddRange(newUser.UserDrives);
                            newUser.FileSystemRoot.ChildFolders.AddRange(UserServices.Instance.RootNetworkDirectories);
                            newUser.FileSystemRoot.ChildFolderCount = newUser.FileSystemRoot.ChildFolders.Count;
                            return (UserSignInStatus.SignedIn, newUser);
                        });
                    }
                    // Reached only when ValidateCredentials returns false; any exception thrown
                    // earlier is caught below and gets the same status.
                    LogHost.Default.Error("Domain Sign In Failed: Failed to Validate Credentials", nameof(GetUser));
                    return (UserSignInStatus.SignInFailed, null);
                }
            }
            catch (Exception e)
            {
                LogHost.Default.Error(e, e.Message, nameof(GetUser));
                return (UserSignInStatus.SignInFailed, null);
            }
        }

        /// <summary>
        /// Private, so instances come only from GetUser. FileSystemRoot is get-only and must be
        /// assigned here, before the subscription that rebuilds it.
        /// </summary>
        private NetworkUser() : base(UserTypeEnum.Network)
        {
            FileSystemRoot = NewRootFolder();

            // WhenAnyValue emits the current collection right away and again on each replacement.
            // Each emission first drops the handler on the previous collection, so a replaced
            // collection can no longer rebuild the root.
            AppInfo.Instance.PlayerSettings.UserSettings
                        .WhenAnyValue(x => x.RootNetworkDirectories)
                        .Subscribe(rootNetworkDirectories =>
                        {
                            directoriesDispose?.Dispose();
                            directoriesDispose = null;

                            if (rootNetworkDirectories != null)
                            {
                                // Any addition rebuilds the whole root from UserDrives plus the
                                // settings collection. Unlike GetUser, ChildFolders is copied
                                // straight from Items.
                                directoriesDispose = rootNetworkDirectories.ItemsAdded.Subscribe(sharedNetworkDrives =>
                                {
                                    FileSystemRoot.Items.Clear();
                                    FileSystemRoot.Items.AddRange(UserDrives);
                                    FileSystemRoot.Items.AddRange(AppInfo.Instance.PlayerSettings.UserSettings.RootNetworkDirectories);
                                    FileSystemRoot.ChildFolders.Clear();
                                    FileSystemRoot.ChildFolders.AddRange(FileSystemRoot.Items);
                                    FileSystemRoot.ChildFolderCount = FileSystemRoot.ChildFolders.Count;
                                });
                            }
                        }).DisposeWith(disposables);
        }

        /// <summary>
        /// Only UNC paths, those starting with two backslashes, are cached; local paths come back
        /// unchanged. Example: \\srv\share\a.stage maps to GetCacheDir(src)\a.stage and is copied
        /// only if that file is missing or forceCopy is set. Any exception, including a null
        /// srcFile, yields null.
        /// </summary>
        public override string Workspace_GetCachedDocumentPath(string srcFile, bool copyFile, bool forceCopy = false)
        {
            try
            {
                if (!srcFile.StartsWith(@"\\"))
                    return srcFile;

                FileInfo fileInfo = new FileInfo(srcFile);
                string destFile = Path.Combine(GetCacheDir(srcFile), fileInfo.Name);

                if (copyFile && (!this.File_Exists(destFile) || forceCopy))
                {
                    this.File_Copy(srcFile, destFile, true);
                }

                return destFile;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A path is valid only if it starts with two backslashes. When verifyExists is true it
        /// must also exist as either a file or a directory.
        /// </summary>
        public override bool Workspace_IsValidPath(string path, bool verifyExists) => path.StartsWith(@"\\") && (!verifyExists || (File_Exists(path) || Directory_Exists(path)));

        #endregion Network Specific members

        #region ISignedInUser implementation

        public override BaseFSModel FileSystemRoot { get; }

        /// <summary>
        /// Marked async void, so callers cannot await it and only the catch below sees exceptions.
        /// Dialog bypassing is turned on so that the navigation below is not stopped by prompts.
        /// </summary>
        public async void HandleNetworkDisconnectAsync()
        {
            IShellContentViewModel shellContentVM = Locator.Current.GetService<IShellContentViewModel>();
            ISignedInUser networkUser = this;
            try
            {
                try
                {
                    // Return to the home screen
                    UserHelper.Instance.SignOutAllUsers(false);
                    Fennedor.Helpers.DialogHostLocator.BypassDialogs = true;

                    // The finally block still resets BypassDialogs on this early return.
                    if (shellContentVM == null)
                        return;

                    shellContentVM.IsBusyProgressText = NonTranslatedStrings.ReturningToHomeScreen;
                    shellContentVM.QueueIsBusy(networkUser);
                    // For Stage or Suite outside a workspace, one Back step with a pause is taken.
                    // For any other app, and for Stage inside a workspace, OK is pre-set for
                    // message boxes and two Back steps are taken. Suite inside a workspace skips
                    // navigation altogether.
                    if ((AppInfo.Instance.CurrentApp == AppID.Stage || AppInfo.Instance.CurrentApp == AppID.Suite) && !shellContentVM.InWorkspace)
                    {
                        await shellContentVM.BackCommand.Execute();
                        await Task.Delay(1000);
                    }
                    else if (AppInfo.Instance.CurrentApp != AppID.Suite)
                    {
                        Fennedor.Helpers.DialogHostLocator.BypassStandardMessageBoxResult = StandardMessageBoxResult.OK;
                        await shellContentVM.BackCommand.Execute();
                        await Task.Delay(1000);
                        await shellContentVM.BackCommand.Execute();
                    }
                    Fennedor.Helpers.DialogHostLocator.BypassDialogs = false;

                    // Windows are closed only after BypassDialogs is switched off again, and the
                    // busy state is released before the signed-out message is awaited.
                    AppInfo.Instance.CloseAllOpenWindowsAndDialogs();

                    shellContentVM.DeQueueIsBusy(networkUser);

                    await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("SignedOut"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Error, true);
                }
                catch (Exception e)
                {
                    LogHost.Default.Error(e, e.Message, nameof(HandleNetworkDisconnectAsync));
                }
            }
            finally
            {
                // Runs even when navigation throws, so dialogs are never left bypassed and the
                // busy indicator is always released.
                Fennedor.Helpers.DialogHostLocator.BypassDialogs = false;
                shellContentVM?.DeQueueIsBusy(networkUser);
            }
        }

        private ObservableCollection<BaseFSModel> _PrivateMediaFolders = new ObservableCollection<BaseFSModel>();
        public ObservableCollection<BaseFSModel> PrivateMediaFolders
        {
            get => _PrivateMediaFolders;
            // Raises a property-change notification only when a different collection instance is
            // assigned.
            set => this.RaiseAndSetIfChanged(ref _PrivateMediaFolders, value);
        }

        #endregion ISignedInUser implementation

        #region Overrides

        /// <summary>
        /// Prefers a Documents subfolder of the home directory when one exists, and otherwise uses
        /// the home directory itself as the documents root.
        /// </summary>
        private async Task SetReactivFolderPaths(string rootDirectory)
        {
            string documentsDir = Path.Combine(rootDirectory, "Documents");

            if (System.IO.Directory.Exists(documentsDir))
            {
                await SetDocumentsDirPath(documentsDir);
            }
            else
            {
                await SetDocumentsDirPath(rootDirectory);
            }
        }

        /// <summary>
        /// Sets the per-user folder properties. It creates the data, workspace and temp folders as
        /// needed and loads the user settings and speech settings.
        /// </summary>
        private async Task SetDocumentsDirPath(string rootFolder)
        {
            MyReactivFolder = Path.Combine(rootFolder, BaseUser.MyReactivRootName);
            // A MyReactiv folder that already holds .stage files in its root is used as the data
            // folder itself, and no ReactivData or workspace subfolders are created.
            if (this.Directory_Exists(MyReactivFolder) && this.Directory_GetFiles(MyReactivFolder, "*.stage").Count > 0)
            {
                //
                // This is an older version of the MyReactiv folder, the data files were in the
                // root of this folder, so just set this folder as the document folder.
                //
                MyReactivDataFolder = MyReactivFolder;
            }
            else
            {
                MyReactivDataFolder = System.IO.Path.Combine(MyReactivFolder, "ReactivData");
                this.Directory_CreateDirectory(MyReactivDataFolder);
                this.Directory_CreateDirectory(System.IO.Path.Combine(MyReactivFolder, BaseUser.WorkspacesName));
            }

            var settingsFolder = System.IO.Path.Combine(MyReactivFolder, "Settings");
            SettingsFolder = settingsFolder;
            // MySettings must be loaded before DefaultDir is touched, because the DefaultDir
            // getter and setter both go through MySettings.
            MySettings = await UserSettingsModel.Load(System.IO.Path.Combine(settingsFolder, "MySettings.json"));
            // Seeds DefaultDir with the documents root only when the loaded settings have none;
            // the setter saves the settings file straight away.
            if (DefaultDir == null) DefaultDir = rootFolder;
            // Speech settings are loaded on a thread-pool thread, and the method awaits that load
            // before moving on.
            await Task.Run(() =>
                {
                    string speechSettingsFilePath = System.IO.Path.Combine(settingsFolder, Fennedor.Reactiv.SpeechSettings.FileName);
                    SpeechSettings = Fennedor.Reactiv.SpeechSettings.Load(speechSettingsFilePath);
                }
            );
            ScreenRecordingFolder = System.IO.Path.Combine(MyReactivFolder, "ReactivScreenRecordings");
            WebLinkFolder = System.IO.Path.Combine(MyReactivFolder, "ReactivWebLinks");

            // The temp folder is deleted along with its contents and then recreated, so it starts
            // empty at each sign-in.
            TempFolderPath = System.IO.Path.Combine(MyReactivFolder, BaseUser.TempName);
            if (this.Directory_Exists(TempFolderPath))
            {
                this.Directory_Delete(TempFolderPath, true);
            }
            this.Directory_CreateDirectory(TempFolderPath);
        }

        /// <summary>
        /// This and the overrides that follow keep AppInfo's CurrentIOOperations raised while the
        /// base operation runs. The finally block lowers it again even when the operation throws,
        /// so the count returns to its earlier value.
        /// </summary>
        public override async Task<bool> File_CopyAsync(string sourceFileName, string destFileName, bool overwrite = true)
        {
            try
            {
                AppInfo.Instance.CurrentIOOperations++;
                return await base.File_CopyAsync(sourceFileName, destFileName, overwrite);
            }
            finally
            {
                AppInfo.Instance.CurrentIOOperations--;
            }
        }

        public override async Task<bool> File_MoveAsync(string sourceFileName, string destFileName)
        {
            try
            {
                AppInfo.Instance.CurrentIOOperations++;
                return await base.File_MoveAsync(sourceFileName, destFileName);
            }
            finally
            {
                AppInfo.Instance.CurrentIOOperations--;
            }
        }

        public override async Task<bool> File_DeleteToRecycleBinAsync(string path)
        {
            try
            {
                AppInfo.Instance.CurrentIOOperations++;
                return await base.File_DeleteToRecycleBinAsync(path);
            }
            finally
            {
                AppInfo.Instance.CurrentIOOperations--;
            }
        }

        public override bool File_Delete(string path)
        {
            try
            {
                AppInfo.Instance.CurrentIOOperations++;
                return base.File_Delete(path);
            }
            finally
            {
                AppInfo.Instance.CurrentIOOperations--;
            }
        }

        public override async Task<bool> File_DeleteAsync(string path)
        {
            try
            {
                AppInfo.Instance.CurrentIOOperations++;
                return await base.File_DeleteAsync(path);
            }
            finally
            {
                AppInfo.Instance.CurrentIOOperations--;
            }
        }

        public override async Task<bool> File_WriteAllTextAsync(string path, string contents)
        {
            try
            {
                AppInfo.Instance.CurrentIOOperations++;
                return await base.File_WriteAllTextAsync(path, contents);
            }
            finally
            {
                AppInfo.Instance.CurrentIOOperations--;
            }
        }

        public override DirectoryInfo Directory_CreateDirectory(string folderToCreate)
        {
            try
            {
                AppInfo.Instance.CurrentIOOperations++;
                return base.Directory_CreateDirectory(folderToCreate);
            }
            finally
            {
                AppInfo.Instance.CurrentIOOperations--;
            }
        }

        public override async Task<DirectoryInfo> Directory_CreateDirectoryAsync(string folderToCreate)
        {
            try
            {
                AppInfo.Instance.CurrentIOOperations++;
                return await base.Directory_CreateDirectoryAsync(folderToCreate);
            }
            finally
            {
                AppInfo.Instance.CurrentIOOperations--;
            }
        }

        public override DirectoryInfo Directory_CreateDirectory(string folderToCreate, DirectorySecurity directorySecurity)
        {
            try
            {
                AppInfo.Instance.CurrentIOOperations++;
                return base.Directory_CreateDirectory(folderToCreate, directorySecurity);
            }
            finally
            {
                AppInfo.Instance.CurrentIOOperations--;
            }
        }

        public override async Task<DirectoryInfo> Directory_CreateDirectoryAsync(string folderToCreate, DirectorySecurity directorySecurity)
        {
            try
            {
                AppInfo.Instance.CurrentIOOperations++;
                return await base.Directory_CreateDirectoryAsync(folderToCreate, directorySecurity);
            }
            finally
            {
                AppInfo.Instance.CurrentIOOperations--;
            }
        }

        /// <summary>
        /// Stored in MySettings rather than on this object, so it is null-unsafe until
        /// SetDocumentsDirPath has loaded the settings. Every assignment writes the settings to
        /// disk.
        /// </summary>
        public override string DefaultDir
        {
            get { return MySettings.DefaultDir; }
            set
            {
                MySettings.DefaultDir = value;
                MySettings.Save();
            }
        }

        /// <summary>
        /// Whether to impersonate is decided by the result of Directory_HasReadPermission on
        /// MyReactivDataFolder; the path-taking overload checks the given folder instead.
        /// </summary>
        public override void Impersonate(Action action) => Impersonate(action, this.Directory_HasReadPermission(MyReactivDataFolder));

        public override void Impersonate(Action action, string dirPath) => Impersonate(action, Directory_HasReadPermission(dirPath));

        /// <summary>
        /// Uses NewCredentials, which keeps the local identity and applies the stored credentials
        /// to network access. If impersonation throws ImpersonationException, the failure is logged
        /// and the action runs again under the process's own identity.
        /// </summary>
        public override void Impersonate(Action action, bool useImpersonation)
        {
            if (useImpersonation)
            {
                try
                {
                    Impersonation.RunAsUser(Credentials, LogonType.NewCredentials, () => { action(); });
                }
                catch (ImpersonationException) // The old network connection drop off
                {
                    LogHost.Default.Error("Network connection lost", nameof(Impersonate));
                    action();
                }
            }
            else
            {
                action();
            }
        }

        public override T Impersonate<T>(Func<T> function) => Impersonate(function, this.Directory_HasReadPermission(MyReactivDataFolder));

        public override T Impersonate<T>(Func<T> function, string dirPath) => Impersonate(function, Directory_HasReadPermission(dirPath));

        /// <summary>
        /// Same rules as the Action overload, returning the function's value. If impersonation
        /// fails with ImpersonationException, the function is invoked directly.
        /// </summary>
        public override T Impersonate<T>(Func<T> function, bool useImpersonation)
        {
            if (useImpersonation)
            {
                try
                {
                    return Impersonation.RunAsUser<T>(Credentials, LogonType.NewCredentials, () => { return function(); });
                }
                catch (ImpersonationException) // The old network connection drop off
                {
                    LogHost.Default.Error("Network connection lost", nameof(Impersonate));
                    return function();
                }
            }
            else
            {
                return function();
            }
        }

        protected override BitmapImage GetPreviewBitmap(string fileName) => base.GetPreviewBitmap(fileName);

        #endregion Overrides

        /// <summary>
        /// Searches from the searcher's default root for one user entry whose sAMAccountName
        /// matches. The result is built from the jpegPhoto bytes, and null is returned when there
        /// is no entry, no photo or any error.
        /// </summary>
        private static BitmapImage GetNetworkUserPicture(string userAlias, string userName)
        {
            using (var searcher = new DirectorySearcher())
            {
                try
                {
                    // The alias is escaped before it goes into the filter, so characters such as
                    // parentheses or asterisks cannot change the meaning of the query.
                    searcher.Filter = "(&(objectClass=user) (samaccountname=" + EscapeLdapFilterValue(userAlias) + "))";

                    SearchResult result = searcher.FindOne();

                    if (result != null)
                    {
                        using (DirectoryEntry entry = new DirectoryEntry(result.Path))
                        {
                            var jpg = entry.Properties["jpegPhoto"].Value as byte[];

                            if (jpg != null)
                            {
                                return ImageHelper.GetBitmapImage(jpg);
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Replaces each LDAP filter special character with a backslash and its two-digit hex code.
        /// Example: a*(b) becomes a\2a\28b\29. Null and empty input are returned as they are.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;

            var builder = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': builder.Append(@"\5c"); break;
                    case '*': builder.Append(@"\2a"); break;
                    case '(': builder.Append(@"\28"); break;
                    case ')': builder.Append(@"\29"); break;
                    case '\0': builder.Append(@"\00"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// The base class is disposed first, then both subscriptions. The null checks make repeated
        /// calls harmless for the subscriptions. After that, the shared temp project folder is
        /// deleted and the network slot in SignedInUsers is cleared, whatever user currently holds
        /// it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            directoriesDispose?.Dispose();
            directoriesDispose = null;
            if (disposables != null)
            {
                if (!disposables.IsDisposed)
                {
                    disposables.Dispose();
                }
                disposables = null;
            }

            ServiceManager.FileIO.DeleteFolder(AppInfo.Instance.TempProjectRootFolder);
            AppInfo.Instance.SignedInUsers[UserTypeEnum.Network] = null;
        }
    }
}
