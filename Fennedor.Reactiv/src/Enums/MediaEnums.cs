namespace Fennedor.Reactiv
{
    /// <summary>
    /// Play state asked of / reported by a video item. The NoUIUpdate values change the player
    /// without touching its controls; ForceShow/ForceHide show or hide the controls.
    /// </summary>
    public enum MediaPlayerStatus
    {
        Uninitialized,
        Play,
        Pause,
        Stop,
        PlayNoUIUpdate,
        PauseNoUIUpdate,
        ForceShow,
        ForceHide
    }

    /// <summary>
    /// Screen recording quality presets (ScreenRecorderServiceConfig.LastSelectedPreset).
    /// </summary>
    public enum ScreenRecPreset
    {
        Custom,
        Email,
        SocialMedia
    }

    /// <summary>
    /// What a screen recording captures: the whole screen, the app's screen or window, or one of
    /// the cast regions.
    /// </summary>
    public enum ScreenRecSourceType
    {
        Screen,
        ReactivScreen,
        ReactivWindow,
        CastLeft,
        CastRight,
        CastTop
    }
}
