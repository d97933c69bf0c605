namespace Fennedor.Reactiv
{
    /// <summary>
    /// The screen recording frame rates offered in the recording settings; the value is the
    /// rate in frames per second (ScreenRecorderServiceConfig.Fps).
    /// </summary>
    public enum FPSEnum
    {
        FPS15 = 15,
        FPS30 = 30,
        FPS60 = 60
    }
}
