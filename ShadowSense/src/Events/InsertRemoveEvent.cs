/*
 * Event arguments holding a device path, fixed at construction, for insertion or removal notices.
 */
namespace ShadowSense.Events
{
    using System;
    public class InsertRemoveEvent :System.EventArgs
    {
        public InsertRemoveEvent(string devicePath)
        {
            this.DevicePath = devicePath;
        }

        public string DevicePath { get; private set; }
    }
}
