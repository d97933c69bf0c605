/*
 * Event arguments for an inserted device, holding its device path and name, both set only at
 * construction.
 */
namespace ShadowSense.Events
{
    using System;

    public class InsertedEvent : System.EventArgs
    {
        public InsertedEvent(string devicePath, string name)
        {
            this.DevicePath = devicePath;
            this.Name = name;
        }

        public string DevicePath { get; private set; }
        public string Name { get; private set; }
    }
}
