using System.Collections.ObjectModel;
using ReactiveUI;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Models.FileIO;

namespace Fennedor.Reactiv.Models.UserManagement
{
    /// <summary>
    /// A user signed in to a cloud drive (Microsoft). The app tells it apart from the network user
    /// (lobby tabs, periodic folder sync in IOWorkspace, no workspace path editing); its files
    /// live in the synced folders under its root.
    /// </summary>
    public class CloudUser : BaseUser, ISignedInUser
    {
        public CloudUser() : base(UserTypeEnum.Microsoft)
        {
            FileSystemRoot = NewRootFolder();
        }

        public override BaseFSModel FileSystemRoot { get; }

        private ObservableCollection<BaseFSModel> _PrivateMediaFolders = new ObservableCollection<BaseFSModel>();
        public ObservableCollection<BaseFSModel> PrivateMediaFolders
        {
            get => _PrivateMediaFolders;
            set => this.RaiseAndSetIfChanged(ref _PrivateMediaFolders, value);
        }
    }
}
