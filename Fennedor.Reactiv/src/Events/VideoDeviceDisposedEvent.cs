/*
 * Message naming, by moniker, a video device that has been disposed.
 */
namespace Fennedor.Reactiv.Events
{
    public class VideoDeviceDisposedEvent
    {
        public VideoDeviceDisposedEvent(string moniker)
        {
            Moniker = moniker;
        }

        public string Moniker { get; }
    }
}
