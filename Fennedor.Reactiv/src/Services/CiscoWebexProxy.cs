/*
 * Recognizes Webex meeting links in plain or HTML text and cuts the URL out of a matched fragment,
 * through one shared instance whose icon is loaded once in the private constructor.
 */
using Fennedor.Helpers;
using System.Text.RegularExpressions;

namespace Fennedor.Reactiv.Services
{
    public class CiscoWebexProxy : WebMeetingProxy
    {
        private CiscoWebexProxy()
        {
            MeetingIcon = ImageHelper.GetBitmapImage("pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/Meetings/CiscoWebexMeeting.png");
        }

        public static CiscoWebexProxy Instance { get; set; } = new CiscoWebexProxy();

        public override bool IsMeetingLink(string linkText, bool isSubjectLine = true)
        {
            if (isSubjectLine)
            {
                return Regex.IsMatch(linkText, @"^https\:\/\/[\w]*.webex.com\/[\w]*\/[\w]*");
            }

            // The HTML form also accepts a leading href=" so an attribute fragment matches.
            return Regex.IsMatch(linkText, "^(href=\")?https\\:\\/\\/[\\w]*.webex.com\\/[\\w]*\\/[\\w]*");  // html string
        }

        public override string GetLink(string linkString)
        {
            linkString = linkString.Trim('>');
            linkString = linkString.Trim('\"');

            int indexOfLink = linkString.IndexOf("https://");

            if (indexOfLink == -1)
            {
                return string.Empty;
            }

            return linkString.Substring(indexOfLink);
        }
    }
}
