/*
 * Message reporting whether an instance of the video device with the given moniker is on the
 * canvas.
 */
namespace Fennedor.Reactiv.Events
{
    public class VideoDeviceOnCanvasEvent
    {
        public VideoDeviceOnCanvasEvent(bool instanceOnCanvas, string moniker)
        {
            InstanceOnCanvas = instanceOnCanvas;
            Moniker = moniker;
        }

        public bool InstanceOnCanvas { get; private set; }

        public string Moniker { get; private set; }
    }
}
