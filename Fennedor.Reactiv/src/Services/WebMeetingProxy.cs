using System;
using System.Collections.Generic;
using System.Windows.Media;
using Fennedor.Reactiv.Enums;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Base of the video-meeting services the calendar recognises (Zoom, Teams, Google Meet,
    /// Webex). Each service tells whether a text is one of its join links and extracts the link
    /// from a piece of HTML.
    /// </summary>
    public abstract class WebMeetingProxy
    {
        /// <summary>
        /// The separators of SplitContent: white space and the angle brackets of HTML tags, so an
        /// anchor gives a piece like href="https://...".
        /// </summary>
        private static readonly char[] contentSeparators = { ' ', '\t', '\r', '\n', '<', '>' };

        public ImageSource MeetingIcon { get; protected set; }

        /// <summary>
        /// With isSubjectLine the text must be the link itself (a subject or location); otherwise
        /// it is a piece of HTML that may start with href=".
        /// </summary>
        public abstract bool IsMeetingLink(string linkText, bool isSubjectLine = true);

        /// <summary>
        /// The link inside a piece of HTML, from "https://" on, or empty when there is none.
        /// </summary>
        public abstract string GetLink(string linkString);

        /// <summary>
        /// The service a join URL belongs to. A URL no service claims is an OutlookMeeting.
        /// </summary>
        public static MeetingTypeEnum GetMeetingType(string meetingUrl)
        {
            if (string.IsNullOrWhiteSpace(meetingUrl))
            {
                return MeetingTypeEnum.OutlookMeeting;
            }

            if (TeamsMeetingProxy.Instance.IsMeetingLink(meetingUrl, true))
            {
                return MeetingTypeEnum.Teams;
            }

            if (ZoomMeetingProxy.Instance.IsMeetingLink(meetingUrl, true))
            {
                return MeetingTypeEnum.Zoom;
            }

            if (GoogleMeetingProxy.Instance.IsMeetingLink(meetingUrl, true))
            {
                return MeetingTypeEnum.GoogleMeet;
            }

            if (CiscoWebexProxy.Instance.IsMeetingLink(meetingUrl, true))
            {
                return MeetingTypeEnum.CiscoWebex;
            }

            return MeetingTypeEnum.OutlookMeeting;
        }

        /// <summary>
        /// Splits an event body (HTML or text) into the pieces the services test one by one.
        /// </summary>
        public static IEnumerable<string> SplitContent(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return Array.Empty<string>();
            }

            return content.Split(contentSeparators, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
