/*
 * Gathers every huddle settings section into one object whose constructor fills each section with
 * a default instance. Apart from the two web-app lists and the static MeetingDefaults, the
 * sections have private setters, so after construction callers can change their contents but
 * cannot replace them.
 */
using System;
using System.Collections.Generic;



namespace Fennedor.Reactiv.Models.Huddle
{
    public  class HuddleSettingsModel
    {
        public WEBRTCSettings WebRTCSettings { get; private set; }
        public MeetingRoomID MeetingRoomId { get; private set; }
        /// <summary>
        /// Static, so one value is shared by every instance; the constructor does not set it.
        /// </summary>
        public static Tuple<string,string> MeetingDefaults { get; set; }
        public PrinterDetails PrinterDetails { get; private set; }
        public AudioSettings AudioSettings { get; private set; }
        public EraserSettings EraserSettings { get; private set; }

        public HuddleSettingsModel()
        {
            // Every section is null when the constructor starts, so each branch runs: the room
            // identity gets empty strings, the printer and video device are null, volume is 50
            // with no audio devices, and the eraser type is "Eraser".
            if (MeetingRoomId == null)
            {
                MeetingRoomId = new MeetingRoomID(string.Empty,string.Empty, string.Empty);
            }
            if (PrinterDetails == null)
            {
                PrinterDetails = new PrinterDetails(null);
            }
            if (AudioSettings == null)
            {
                AudioSettings = new AudioSettings(50, null, null);
            }
            if (VideoSettings == null)
            {
                VideoSettings = new VideoSettings(null);
            }
            if (EraserSettings == null)
            {
                EraserSettings = new EraserSettings("Eraser");
            }
            if (WebRTCSettings == null)
            {
                WebRTCSettings = new WEBRTCSettings("--replaceThisWithYourOwnApplicationId--","https://cloud.liveswitch.io/", "--replaceThisWithYourOwnSharedSecret--");
            }



        }

        /// <summary>
        /// WebAppList (the launcher lists its web apps at start) and CachedURLList (the browser
        /// settings page lists it when built) start empty.
        /// </summary>
        public List<WebAppShortcutDetails> WebAppList { get; set; } = new List<WebAppShortcutDetails>();
        public List<WebAppShortcutDetails> CachedURLList { get; set; } = new List<WebAppShortcutDetails>();
        public VideoSettings VideoSettings { get; private set; }
    }

    public class WebAppShortcutDetails
    {
     /// <summary>
     /// The public property passes straight through to a private auto-property, with no extra logic
     /// in either accessor.
     /// </summary>
     public string ThumbnailImage { get { return _ThumbnailImage; } set { _ThumbnailImage = value; } }
     private string _ThumbnailImage { get; set; }
     public string WebLink { get; set; }

    }


    public class WEBRTCSettings
    {
        /// <summary>
        /// The parameter order is application id, gateway, shared secret, which is not the order in
        /// which the properties are assigned or declared.
        /// </summary>
        public WEBRTCSettings(string applicationId, string gateway, string sharedSecret)
        {
            Gateway = gateway;
            SharedSecret = sharedSecret;
            ApplicationId = applicationId;
        }
        public string Gateway { get; set; }
        public string SharedSecret { get; set; }
        public string ApplicationId { get; set; }
    }
}
