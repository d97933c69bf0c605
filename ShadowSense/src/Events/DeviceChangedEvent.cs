/*
 * Event arguments naming the device that changed; the device is set once at construction.
 */
namespace ShadowSense.Events
{
    using System;

    public class DeviceChangedEvent:EventArgs
    {
        public DeviceChangedEvent(IShadowSenseDevice device)
        {
            this.Device = device;
        }

        public IShadowSenseDevice Device { get; private set; }
    }
}
