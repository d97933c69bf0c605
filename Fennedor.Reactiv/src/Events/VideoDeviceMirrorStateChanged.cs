/*
 * Message reporting the mirrored state of the video device with the given moniker.
 */
namespace Fennedor.Reactiv.Events
{
    public class VideoDeviceMirrorStateChanged
    {
        public VideoDeviceMirrorStateChanged(string moniker, bool mirrored)
        {
            Moniker = moniker;
            Mirrored = mirrored;
        }

        public string Moniker { get; }

        public bool Mirrored { get; }
    }
}
