using System.Windows.Media;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// The source behind a thumbnail or canvas item. The upper-case names are the same values under
    /// the names the layout code uses; ALL stands for "any mirroring protocol".
    /// </summary>
    public enum ScreenMirrorConnectionType
    {
        Unknown = 0,
        AirPlay = 1,
        Chromecast = 2,
        Miracast = 3,
        Webcam = 4,
        WebRtcStream = 5,
        Dante = 6,
        Direct3D = 7,
        MSMediaFoundation = 8,
        DXGIDesktopDuplication = 9,
        ALL = 10,
        AIRPLAY = AirPlay,
        CHROMECAST = Chromecast,
        MIRACAST = Miracast,
    }

    /// <summary>
    /// Why a camera shows no picture.
    /// </summary>
    public enum CameraError
    {
        None,
        NotFound,
        InUse,
        FailedToStart
    }

    /// <summary>
    /// Name presets of a capture camera; Custom keeps the name the user typed.
    /// </summary>
    public enum CapCamNameType
    {
        Custom,
        DocumentCamera,
        HDMIInput,
        VideoSource
    }

    /// <summary>
    /// Name presets of a conference camera; Custom keeps the name the user typed.
    /// </summary>
    public enum ConfCamNameType
    {
        Custom,
        Presenter,
        Room,
        Audience
    }

    /// <summary>
    /// What capture and conference combos have in common for the camera pickers.
    /// </summary>
    public partial interface IConfDeviceComboItem
    {
        string Id { get; }

        string Name { get; }

        ConfCamNameType NameType { get; set; }
    }

    /// <summary>
    /// Outcome of starting a camera or a stream for a webcam view: the error shown when it failed,
    /// the visual to show when it worked.
    /// </summary>
    public class WebcamConnectionStartResult
    {
        public WebcamConnectionStartResult(CameraError error)
        {
            Error = error;
        }

        public WebcamConnectionStartResult(VideoRenderResult result)
        {
            Error = result == null ? CameraError.FailedToStart : ToCameraError(result.Error);
            Visual = (result as VideoRenderCameraStartResult)?.Visual ?? (result as VideoRenderStreamStartResult)?.Visual;
        }

        public CameraError Error { get; }

        public Visual Visual { get; }

        public bool Successful => Error == CameraError.None;

        public bool Failed => !Successful;

        private static CameraError ToCameraError(VideoRenderCameraError error) => error switch
        {
            VideoRenderCameraError.None => CameraError.None,
            VideoRenderCameraError.NotFound => CameraError.NotFound,
            VideoRenderCameraError.InUse => CameraError.InUse,
            _ => CameraError.FailedToStart,
        };
    }
}

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Corner of the camera picture where the branding image or title is drawn.
    /// </summary>
    public enum ConfCamBrandingPosition
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }
}
