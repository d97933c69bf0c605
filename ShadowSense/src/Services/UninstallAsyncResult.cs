/*
 * Holds an uninstall outcome as a success flag, a reboot flag and a Win32 error code, each set
 * only by the constructor.
 */
namespace ShadowSense.Services
{
    public class UninstallAsyncResult
    {
        public UninstallAsyncResult(

            bool successful,
            bool reboot,
            int win32ErrorCode)
        {
            Successful = successful;
            Reboot = reboot;
            Win32ErrorCode = win32ErrorCode;
        }

        public bool Successful { get; private set; }
        public bool Failed { get { return !Successful; } }

        /// <summary>
        /// Stored independently of Successful; nothing here checks that the two agree.
        /// </summary>
        public bool Reboot { get; private set; }

        public int Win32ErrorCode { get; private set; }
    }
}
