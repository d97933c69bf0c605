/*
 * Holds the outcome of a hardware-change scan as a success flag and a Win32 error code, both set
 * only by the constructor.
 */
namespace ShadowSense.Services
{
    public class ScanForHardwareChangesAsyncResult
    {
        public ScanForHardwareChangesAsyncResult(

            bool successful,
            int win32ErrorCode)
        {
            Successful = successful;
            Win32ErrorCode = win32ErrorCode;
        }

        public bool Successful { get; private set; }
        /// <summary>
        /// Computed on each read, so it always mirrors Successful.
        /// </summary>
        public bool Failed { get { return !Successful; } }

        public int Win32ErrorCode { get; private set; }
    }
}
