using System.Collections.ObjectModel;
using Fennedor.Reactiv.Models.FileIO;

namespace Fennedor.Reactiv.Models.UserManagement
{
    /// <summary>
    /// A user who signed in with an account (network or cloud), as opposed to the guest.
    /// </summary>
    public interface ISignedInUser
    {
        BaseFSModel FileSystemRoot { get; }

        ObservableCollection<BaseFSModel> PrivateMediaFolders { get; set; }
    }
}
