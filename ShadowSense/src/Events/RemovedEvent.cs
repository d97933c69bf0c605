/*
 * Event arguments holding the path of a removed device, set once at construction.
 */
namespace ShadowSense.Events
{
    public class RemovedEvent : System.EventArgs
    {
        public RemovedEvent(string devicePath)
        {
            this.DevicePath = devicePath;
        }

        public string DevicePath { get; private set; }
    }
}
