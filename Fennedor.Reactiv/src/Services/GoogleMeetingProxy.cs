/*
 * Recognizes Google Meet links in plain or HTML text and extracts the URL with the same
 * trim-and-substring steps as the Webex proxy, through one shared instance.
 */
using Fennedor.Helpers;
using System.Text.RegularExpressions;

namespace Fennedor.Reactiv.Services
{
    public class GoogleMeetingProxy : WebMeetingProxy
    {
        private GoogleMeetingProxy()
        {
            MeetingIcon = ImageHelper.GetBitmapImage("pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/Meetings/GoogleMeet.png");
        }

        public static GoogleMeetingProxy Instance { get; set; } = new GoogleMeetingProxy();

        public override bool IsMeetingLink(string linkText, bool isSubjectLine = true)
        {
            if (isSubjectLine)
            {
                // Subject lines use a plain prefix test, so the text must begin exactly with the
                // meet host followed by a slash.
                return linkText.StartsWith("https://meet.google.com/");
            }

            // In a verbatim string the doubled quote is one literal quote, so this accepts an
            // optional href=" prefix; unlike the subject-line test, no slash after the host is
            // required.
            return Regex.IsMatch(linkText, @"^(href=\"")?https\:\/\/meet.google.com");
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
