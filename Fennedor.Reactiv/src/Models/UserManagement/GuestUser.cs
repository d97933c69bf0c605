using System;
using System.IO;
using System.Reactive.Linq;
using ReactiveUI;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Models.FileIO;

namespace Fennedor.Reactiv.Models.UserManagement
{
    /// <summary>
    /// The user nobody signed in as: works in the public projects folder under the process
    /// identity and browses the local root folders.
    /// </summary>
    public class GuestUser : BaseUser
    {
        public GuestUser() : base(UserTypeEnum.Guest)
        {
            Avatar = new UserAvatarModel();
            FileSystemRoot = NewRootFolder();
        }

        public override BaseFSModel FileSystemRoot { get; }

        private IDisposable pathsSubscription;

        /// <summary>
        /// Points the guest's folders into the public projects folder, now and whenever that folder
        /// changes (AppInfo sets it once the application data path is known), and empties the
        /// guest's temp folder each time.
        /// </summary>
        public void InitializePaths()
        {
            pathsSubscription?.Dispose();
            pathsSubscription = AppInfo.Instance.WhenAnyValue(x => x.PublicProjectsRootFolder)
                .Where(root => !string.IsNullOrWhiteSpace(root))
                .Subscribe(SetPaths);
        }

        private void SetPaths(string root)
        {
            MyReactivFolder = root;
            MyReactivDataFolder = root;
            SettingsFolder = Path.Combine(root, "Settings");
            ScreenRecordingFolder = Path.Combine(root, "ReactivScreenRecordings");
            WebLinkFolder = Path.Combine(root, "ReactivWebLinks");
            TempFolderPath = Path.Combine(root, TempName);
            if (DefaultDir == null)
                DefaultDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (Directory_Exists(TempFolderPath))
            {
                Directory_Delete(TempFolderPath, true);
            }
            Directory_CreateDirectory(TempFolderPath);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            pathsSubscription?.Dispose();
            pathsSubscription = null;
        }
    }
}
