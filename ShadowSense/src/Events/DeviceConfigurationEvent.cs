/*
 * Event arguments carrying a DeviceConfiguration, set once in the constructor and read-only
 * afterwards.
 */
namespace ShadowSense.Events
{
    using System;

    public class DeviceConfigurationEvent:EventArgs
    {
        public DeviceConfigurationEvent(DeviceConfiguration dc)
        {
            this.DeviceConfiguration = dc;
        }

        public DeviceConfiguration DeviceConfiguration { get; private set; }
    }
}
