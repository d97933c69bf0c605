using System.Collections.Generic;
using ShadowSense.Services;

namespace Fennedor.Services.WindowsServices
{
    /// <summary>
    /// The app's view of the ShadowSense service registered in Splat: the touch bars attached in
    /// normal (HID) mode.
    /// </summary>
    public class ShadowSenseServiceProxy
    {
        private readonly IShadowSenseService shadowSenseService;

        internal ShadowSenseServiceProxy(IShadowSenseService shadowSenseService)
        {
            this.shadowSenseService = shadowSenseService;
        }

        /// <summary>
        /// Bars attached in normal mode, as the service currently lists them.
        /// </summary>
        public IList<ShadowSenseDeviceInfo> Devices => shadowSenseService.HidDevices;
    }
}
