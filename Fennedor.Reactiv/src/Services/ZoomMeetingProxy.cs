using Fennedor.Helpers;
using System.Text.RegularExpressions;

namespace Fennedor.Reactiv.Services
{
    public class ZoomMeetingProxy : WebMeetingProxy
    {
        /// <summary>
        /// The constructor is private. The icon is loaded once, when the static Instance
        /// initializer runs.
        /// </summary>
        private ZoomMeetingProxy()
        {
            MeetingIcon = ImageHelper.GetBitmapImage("pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/Meetings/ZoomMeeting.png");
        }

        public static ZoomMeetingProxy Instance { get; set; } = new ZoomMeetingProxy();

        public override bool IsMeetingLink(string linkText, bool isSubjectLine = true)
        {
            if (linkText == null)
            {
                return false;
            }

            // Join links are https://<host>zoom.us/j/<id> (or /w/, /my/), for example
            // https://us02web.zoom.us/j/1234567890?pwd=abc.
            if (isSubjectLine)
            {
                return Regex.IsMatch(linkText, @"^https\:\/\/([\w-]+\.)*zoom\.us\/(j|w|my)\/[\w.-]+", RegexOptions.IgnoreCase);
            }

            return Regex.IsMatch(linkText, "^(href=\")?https\\:\\/\\/([\\w-]+\\.)*zoom\\.us\\/(j|w|my)\\/[\\w.-]+", RegexOptions.IgnoreCase);  // html string
        }

        /// <summary>
        /// Join links are cut out of HTML as the Webex proxy cuts them.
        /// </summary>
        public override string GetLink(string linkString) => CiscoWebexProxy.Instance.GetLink(linkString);
    }
}
