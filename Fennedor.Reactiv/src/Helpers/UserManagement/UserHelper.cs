using System;
using System.Linq;
using Splat;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Models.UserManagement;

namespace Fennedor.Reactiv.Helpers.UserManagement
{
    /// <summary>
    /// Signs users in and out of the suite: the guest always stays, every account user is dropped.
    /// </summary>
    public class UserHelper : IEnableLogger
    {
        public static UserHelper Instance { get; } = new UserHelper();

        private UserHelper()
        {
        }

        /// <summary>
        /// Disposes every signed-in account user (network, cloud), empties their slots and makes the
        /// guest the signed-in and active user again. The app passes true at start and false on a
        /// lost network connection; both sign out the same way.
        /// </summary>
        public void SignOutAllUsers(bool atStartup = false)
        {
            var appInfo = AppInfo.Instance;

            foreach (var userType in appInfo.SignedInUsers.Keys.ToList())
            {
                if (userType == UserTypeEnum.Guest)
                    continue;

                var user = appInfo.SignedInUsers[userType];
                if (user == null)
                    continue;

                try
                {
                    user.Dispose();
                }
                catch (Exception e)
                {
                    this.Log().Error(e, "Sign out of " + userType + " failed");
                }
                appInfo.SignedInUsers[userType] = null;
            }

            appInfo.SignedInUser = appInfo.ActiveUser = appInfo.SignedInUsers[UserTypeEnum.Guest];
            appInfo.IsInUserProject = false;
        }
    }
}
