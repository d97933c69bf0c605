namespace ShadowSense.Services
{
    /// <summary>
    /// The options for sending refresh notifications.
    /// </summary>
    public enum ShadowSenseRefreshType
    {
        /// <summary>
        /// Windows executes uninstall service then rescan hardware.
        /// </summary>
        UninstallAndRescan,

        /// <summary>
        /// TUIO service and all devices will be restarted.
        /// </summary>
        StopAndStart,
    }
}
