/*
 * Message identifying a video stream to remove by id, moniker and name. It is built either from an
 * IVideoDeviceId or from the three strings directly.
 */
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Events
{
    public class RemoveVideoStreamEvent
    {
        public RemoveVideoStreamEvent(IVideoDeviceId device)
        {
            // The device is dereferenced without a check, so it must not be null.
            Id = device.Id;
            Moniker = device.Moniker;
            Name = device.Name;
        }


        public RemoveVideoStreamEvent(string id, string moniker, string name)
        {
            Id = id;
            Moniker = moniker;
            Name = name;
        }

        public string Id { get; }

        public string Moniker { get; }

        public string Name { get; }

        /// <summary>
        /// Checks whether the given media item is the web stream connection for this moniker.
        /// </summary>
        public bool IsMatch(MediaItemViewModel mivm)
        {

            // Only a WebcamConnectionViewModel with connection type WebRtcStream and a moniker
            // equal to Moniker matches. The string comparison is ordinal and case-sensitive, and
            // Id and Name play no part.
            if (mivm is WebcamConnectionViewModel wcvm &&
                wcvm.ConnectionType == ScreenMirrorConnectionType.WebRtcStream &&
                wcvm.ConnectionMoniker == Moniker)
            {
                return true;
            }

            return false;
        }
    }
}
