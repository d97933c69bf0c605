using System;
using System.Linq;
using Fennedor.Helpers;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Services.WindowsServices;

namespace Fennedor.Reactiv.Services.UserManagement
{
    /// <summary>Outcome of a sign-in attempt (NetworkUser.GetUser).</summary>
    public enum UserSignInStatus
    {
        SignedIn,
        MissingUsername,
        SignInFailed,
        InvalidHDrive
    }

    public interface IUserServices
    {
        string NetworkProjectsRootFolder { get; }

        ObservableCollectionEx<BaseFSModel> RootNetworkDirectories { get; }

        bool ValidatePassword(string password);
    }

    /// <summary>
    /// Sign-in services shared by the app: the network folders users get (from the sign-in
    /// settings), the admin password check and the avatar of a signed-in user.
    /// </summary>
    public class UserServices : IUserServices
    {
        private static readonly string[] AvatarBackgrounds =
        {
            "#FF1E88E5", "#FF43A047", "#FFE53935", "#FF8E24AA", "#FFFB8C00", "#FF00897B", "#FF3949AB", "#FF6D4C41"
        };

        public static UserServices Instance { get; } = new UserServices();

        private UserServices()
        {
        }

        /// <summary>Root under which a user without a directory home folder gets a folder of his name.</summary>
        public string NetworkProjectsRootFolder => UserSettings.Instance.NetworkProjectsRootFolder;

        /// <summary>Shared network folders every network user sees next to his home folder.</summary>
        public ObservableCollectionEx<BaseFSModel> RootNetworkDirectories => UserSettings.Instance.RootNetworkDirectories;

        /// <summary>True when the password is the admin password set in the system settings.</summary>
        public bool ValidatePassword(string password)
        {
            return password == ServiceManager.Reactiv.AdminPassword;
        }

        /// <summary>
        /// Initials (first letters of the first and last word of the display name, upper case) and
        /// colours for a user's avatar; the same name always gets the same background.
        /// </summary>
        public static (string Initials, string Background, string Foreground) GetAvatarInfo(string displayName)
        {
            var words = (displayName ?? string.Empty).Split(new[] { ' ', '\t', ',', '.' }, StringSplitOptions.RemoveEmptyEntries);
            string initials = string.Empty;
            if (words.Length > 0)
            {
                initials = words[0].Substring(0, 1);
                if (words.Length > 1)
                    initials += words[words.Length - 1].Substring(0, 1);
            }

            int sum = (displayName ?? string.Empty).Sum(c => (int)c);
            string background = AvatarBackgrounds[sum % AvatarBackgrounds.Length];

            return (initials.ToUpperInvariant(), background, "#FFFFFFFF");
        }
    }
}
