namespace ShadowSense.Services
{
    /// <summary>
    /// ShadowSense uninstall and rescan async operation result
    /// </summary>
    public class UninstallAndRescanAsyncResult
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="successful">Indicates whether the result is positive</param>
        /// <param name="reboot">Indicates whether a reboot is required</param>
        /// <param name="win32ErrorCode">Native Win32 error code for failiures</param>
        public UninstallAndRescanAsyncResult(bool successful, bool reboot, int win32ErrorCode)
        {
            // Successful and Win32ErrorCode are stored independently, so the code is not forced to
            // zero on success.
            Successful = successful;
            // Reboot is independent of Successful, so a successful result can still require a
            // reboot.
            Reboot = reboot;
            Win32ErrorCode = win32ErrorCode;
        }

        /// <summary>
        /// Indicates whether the result is positive
        /// </summary>
        public bool Successful { get; private set; }

        /// <summary>
        /// Indicates whether the result is negative
        /// </summary>
        public bool Failed { get { return !Successful; } }

        /// <summary>
        /// Indicates whether a reboot is required
        /// </summary>
        public bool Reboot { get; private set; }

        /// <summary>
        /// Native Win32 error code for failiures
        /// </summary>
        public int Win32ErrorCode { get; private set; }
    }
}
