/*
 * Message toggling a background camera: ShowingBGCam holds the requested state and
 * FromScatterWebCam marks where the toggle came from. The optional moniker defaults to an empty
 * string and the webcam view model defaults to null.
 */
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Events
{
    public class STAGECameraBgToggleEvent
    {
        public STAGECameraBgToggleEvent(bool showCam, bool fromScatterWebCam, string moniker="", WebcamConnectionViewModel wcvm = null)
        {
            ShowingBGCam = showCam;
            WebCamViewModel = wcvm;
            FromScatterWebCam = fromScatterWebCam;
            Moniker = moniker;
        }

        public bool ShowingBGCam { get; }

        public WebcamConnectionViewModel WebCamViewModel { get; }

        public bool FromScatterWebCam { get; }

        public string Moniker { get; }
    }
}
