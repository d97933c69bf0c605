namespace Fennedor.Reactiv.Enums
{
    /// <summary>
    /// The PITCH lobby tab (SpeechMenuViewModel.SpeechTabIndex): the values are the tab indexes,
    /// 0 for the public list and 2 for the private one.
    /// </summary>
    public enum SpeechTabEnum
    {
        Public = 0,
        Private = 2
    }

    /// <summary>
    /// Kind of tile in the PITCH background pickers (SpeechMenuViewModel.BackgroundImage).
    /// </summary>
    public enum SpeechBackgroundType
    {
        AddNew,
        Default,
        File
    }
}
