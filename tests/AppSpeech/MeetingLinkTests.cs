/*
 * Builds Microsoft Graph Event objects by hand and checks MeetingLinkHelper on them.
 * AutoDetectZoomLinks fills OnlineMeetingUrl from a Zoom link found in the subject or body, and
 * GetMeetingId, GetPasscode and GetJoinUrl read its parts back out. Together the tests fix which
 * source wins: an existing meeting URL over detection, the subject over the body, and the online
 * meeting's join URL over the event's own URL.
 */
using System.Collections.Generic;
using Fennedor.Services.Tools.Helpers;
using Microsoft.Graph;
using Xunit;

namespace Fennedor.Tests.AppSpeech
{
    /// <summary>
    /// The meeting-link rules the room calendar rests on (MeetingLinkHelper: the tray app's O365
    /// board detects Zoom links, the calendar reads the join URL of each event).
    /// </summary>
    public class MeetingLinkTests
    {
        [Fact]
        public void ZoomLinkInBodyBecomesTheJoinUrlWithIdAndPasscode()
        {
            var ev = new Event
            {
                Subject = "Weekly sync",
                Body = new ItemBody { Content = "<p>Join: <a href=\"https://us02web.zoom.us/j/81234567890?pwd=AbC-123&amp;x=1\">here</a></p>" }
            };

            MeetingLinkHelper.AutoDetectZoomLinks(new List<Event> { ev });

            // The body is HTML, so the link's query arrives with an escaped ampersand; only the
            // pwd parameter is kept, and the text from &amp; on is dropped.
            Assert.Equal("https://us02web.zoom.us/j/81234567890?pwd=AbC-123", ev.OnlineMeetingUrl);
            // Detection also marks the event as an online meeting.
            Assert.True(ev.IsOnlineMeeting);
            Assert.Equal("81234567890", MeetingLinkHelper.GetMeetingId(ev));
            Assert.Equal("AbC-123", MeetingLinkHelper.GetPasscode(ev));
            Assert.Equal(ev.OnlineMeetingUrl, MeetingLinkHelper.GetJoinUrl(ev));
        }

        [Fact]
        public void EventWithAnOnlineMeetingUrlIsLeftAsItIs()
        {
            var ev = new Event
            {
                Subject = "https://zoom.us/j/111111111",
                OnlineMeetingUrl = "https://teams.microsoft.com/l/meetup-join/abc",
                Body = new ItemBody { Content = "https://zoom.us/j/222222222" }
            };

            MeetingLinkHelper.AutoDetectZoomLinks(new List<Event> { ev });

            // The existing URL is kept even though both subject and body hold Zoom links, and
            // since it is not a Zoom link no meeting id can be read from it.
            Assert.Equal("https://teams.microsoft.com/l/meetup-join/abc", ev.OnlineMeetingUrl);
            Assert.Null(MeetingLinkHelper.GetMeetingId(ev));
        }

        [Fact]
        public void SubjectLinkWinsOverBodyLinkAndPasscodeIsOptional()
        {
            var ev = new Event
            {
                Subject = "Call https://zoom.us/j/333333333",
                Body = new ItemBody { Content = "https://zoom.us/j/444444444?pwd=zzz" }
            };

            MeetingLinkHelper.AutoDetectZoomLinks(new List<Event> { ev });

            // The subject's link is taken and the body's is ignored, so the body's passcode is not
            // carried over either and GetPasscode gives null.
            Assert.Equal("https://zoom.us/j/333333333", ev.OnlineMeetingUrl);
            Assert.Equal("333333333", MeetingLinkHelper.GetMeetingId(ev));
            Assert.Null(MeetingLinkHelper.GetPasscode(ev));
        }

        [Fact]
        public void JoinUrlOfTheOnlineMeetingComesBeforeTheEventUrl()
        {
            var ev = new Event
            {
                OnlineMeeting = new OnlineMeetingInfo { JoinUrl = "https://teams.microsoft.com/l/meetup-join/x" },
                OnlineMeetingUrl = "https://example.org/fallback"
            };
            Assert.Equal("https://teams.microsoft.com/l/meetup-join/x", MeetingLinkHelper.GetJoinUrl(ev));

            // An empty join URL counts as absent, so GetJoinUrl falls back to the event's own URL.
            ev.OnlineMeeting.JoinUrl = string.Empty;
            Assert.Equal("https://example.org/fallback", MeetingLinkHelper.GetJoinUrl(ev));
        }
    }
}
