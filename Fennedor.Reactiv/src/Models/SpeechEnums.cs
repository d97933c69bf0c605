namespace Fennedor.Reactiv.Models
{
    /// <summary>Where a speech item comes from.</summary>
    public enum SpeechMediaType
    {
        File,
        AVcapture,
        ScreenMirror
    }

    /// <summary>Kind of file a speech item opens.</summary>
    public enum SpeechFileType
    {
        NotSupported,
        Document,
        Image,
        Video,
        Weblink
    }
}
