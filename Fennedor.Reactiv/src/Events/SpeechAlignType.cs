namespace Fennedor.Reactiv.Events
{
    /// <summary>
    /// The speech/stage layouts. The first values, up to SpeechSingleRight, are the layouts that
    /// place the webcam (ScatterView relies on this numeric order); the rest place media or the
    /// camera within a region.
    /// </summary>
    public enum SpeechAlignType
    {
        STAGEBlackboardMode,
        SpeechLibrary,
        SpeechDualLeft,
        SpeechDualRight,
        SpeechSingleLeft,
        SpeechSingleRight,
        LeftAligned,
        RightAligned,
        TopLeft,
        MidLeft,
        BottomLeft,
        TopRight,
        MidRight,
        BottomRight,
        Entire,
        EntireRight,
        JustCamera,
        JustMedia,
        CamTopLeft,
        CamTopRight,
        CamLeft,
        CamRight,
        CamLeftBG,
        CamRightBG,
        CameraTopLeft,
        CameraTopRight,
        CameraBottomLeft,
        CameraBottomRight,
        CameraBGBottomLeft,
        CameraBGBottomRight,
        CameraOnly,
        MediaOnly
    }
}
