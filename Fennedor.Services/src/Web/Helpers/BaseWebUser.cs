/*
 * Abstract base for a signed-in web account. It exposes display name and email through
 * UserInfoClass, which only this assembly can create or fill. It also carries a shared retry limit
 * of 5, the two marker file names that OneDriveProxy writes during folder downloads, and an
 * abstract picture fetch.
 */
using Splat;
using System.Threading.Tasks;

namespace Fennedor.Services.Web.Helpers
{
    public abstract class BaseWebUser : IEnableLogger
    {
        protected BaseWebUser()
        {
        }

        public UserInfoClass UserInfo { get; protected set; }

        public static int MaxRetry { get; protected set; } = 5;
        internal string ScannedFolderName { get; } = "_Scanned";
        internal string FolderIdName { get; } = "_FolderID";

        public class UserInfoClass
        {
            internal UserInfoClass()
            {
            }

            public string DisplayName { get; internal set; }
            public string EmailAddress { get; internal set; }
        }

        public abstract Task<byte[]> GetPicture();
    }
}
