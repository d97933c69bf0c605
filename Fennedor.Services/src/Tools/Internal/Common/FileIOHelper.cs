using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Fennedor.Services.Tools.Internal.Common
{
    public class FileIOHelper
    {
        /// <summary>
        /// Adds an Allow FullControl rule for Everyone to the directory, inherited by its files and
        /// subfolders. Returns false on any failure instead of throwing, for example a missing path
        /// or no right to change the ACL.
        /// </summary>
        public static bool GrantFullAccess(string fullPath)
        {
            try
            {
                var directory = new DirectoryInfo(fullPath);
                var acl = directory.GetAccessControl();
                acl.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow)
                );
                directory.SetAccessControl(acl);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
