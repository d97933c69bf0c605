/*
 * Recognises Microsoft Teams join links and supplies the Teams icon, through one shared instance
 * reached by Instance. Cutting a link out of HTML is handed to the Webex proxy.
 */
using Fennedor.Helpers;
using System.Text.RegularExpressions;

namespace Fennedor.Reactiv.Services
{
    public class TeamsMeetingProxy : WebMeetingProxy
    {
        private TeamsMeetingProxy()
        {
            MeetingIcon = ImageHelper.GetBitmapImage("pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/Meetings/TeamsMeeting.png");
        }

        public static TeamsMeetingProxy Instance { get; set; } = new TeamsMeetingProxy();

        public override bool IsMeetingLink(string linkText, bool isSubjectLine = true)
        {
            if (linkText == null)
            {
                return false;
            }

            // Join links are https://teams.microsoft.com/l/meetup-join/... or
            // https://teams.live.com/meet/<id>.
            if (isSubjectLine)
            {
                return Regex.IsMatch(linkText, @"^https\:\/\/teams\.(microsoft\.com\/l\/meetup-join|live\.com\/meet)\/", RegexOptions.IgnoreCase);
            }

            // Also allows a leading href=" so that a piece SplitContent cuts from an anchor tag
            // matches.
            return Regex.IsMatch(linkText, "^(href=\")?https\\:\\/\\/teams\\.(microsoft\\.com\\/l\\/meetup-join|live\\.com\\/meet)\\/", RegexOptions.IgnoreCase);  // html string
        }

        /// <summary>
        /// Join links are cut out of HTML as the Webex proxy cuts them.
        /// </summary>
        public override string GetLink(string linkString) => CiscoWebexProxy.Instance.GetLink(linkString);
    }
}
