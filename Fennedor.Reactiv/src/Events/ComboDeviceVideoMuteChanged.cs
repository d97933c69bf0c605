/*
 * Message reporting a combo device's video mute state, identifying the device by type and id and
 * adding a connection moniker.
 */
namespace Fennedor.Reactiv.Events
{
    public class ComboDeviceVideoMuteChanged
    {
        public ComboDeviceVideoMuteChanged(ComboDeviceType type, string id, bool videoMuted, string connectionMoniker)
        {
            ComboDeviceType = type;
            ComboDeviceId = id;
            VideoMuted = videoMuted;
            ConnectionMoniker = connectionMoniker;
        }

        // The combo type 
        public ComboDeviceType ComboDeviceType { get; private set; }

        public string ComboDeviceId { get; private set; }

        public bool VideoMuted { get; private set; }

        /// <summary>
        /// Get-only, so unlike the private-setter properties above, it cannot be reassigned even
        /// inside this class.
        /// </summary>
        public string ConnectionMoniker { get; }
    }
}
