/*
 * Message carrying either a screen mirror connection or a webcam connection. Each constructor sets
 * only one property, so the other stays null and subscribers can check which one is present.
 */
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Events
{
    public class RemoveScreenMirrorEvent
    {
        public RemoveScreenMirrorEvent(ScreenMirrorConnectionViewModel connection)
        {
            AirPlayConnection = connection;
        }

        public RemoveScreenMirrorEvent(WebcamConnectionViewModel connection)
        {
            WebCamConnection = connection;
        }

        public ScreenMirrorConnectionViewModel AirPlayConnection { get; private set; }

        public WebcamConnectionViewModel WebCamConnection { get; private set; }
    }
}
