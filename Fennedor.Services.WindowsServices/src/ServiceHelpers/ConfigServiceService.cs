/*
 * Holds the last-known state of the configuration service: whether it answered and which version
 * it reported.
 */
namespace Fennedor.Services.WindowsServices.ServiceHelpers
{
    /// <summary>
    /// 
    /// </summary>
    public class ConfigServiceService
    {
        internal ConfigServiceService() { }
        /// <summary>
        /// 
        /// </summary>
        public bool IsRunning { get; internal set; }

        /// <summary>
        /// 
        /// </summary>
        public string Version { get; internal set; }
    }
}
