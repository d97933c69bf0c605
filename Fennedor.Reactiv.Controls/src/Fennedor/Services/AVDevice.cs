/*
 * Immutable record of one capture device: a video device moniker and display name, plus an
 * optional audio moniker and display name that default to null.
 */
namespace Fennedor.Services
{
    public class AVDevice
    {
        public AVDevice(string videoDeviceMoniker, string videoFreindlyName, string audioDeviceMoniker = null, string audioFriendlyName = null)
        {
            this.VideoMoniker = videoDeviceMoniker;
            this.AudioMoniker = audioDeviceMoniker;
            this.VideoFriendlyName = videoFreindlyName;
            this.AudioFriendlyName = audioFriendlyName;
        }

        public string VideoMoniker { get; }

        public string AudioMoniker { get; }

        public string VideoFriendlyName { get; }

        public string AudioFriendlyName { get; }

    }
}
