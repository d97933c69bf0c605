using Fennedor.Reactiv.Models.UserManagement;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// The Microsoft 365 account of the lobby: logged in while a cloud user is the signed-in user.
    /// </summary>
    public class MsGraphServices
    {
        public static MsGraphServices Instance { get; } = new MsGraphServices();

        public bool LoggedIn => AppInfo.Instance?.SignedInUser is CloudUser;

        public string UserPrinciplaName => LoggedIn ? AppInfo.Instance.SignedInUser.UserName : null;
    }
}
