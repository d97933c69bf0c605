using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Graph;

namespace Fennedor.Services.Tools.Helpers
{
    /// <summary>
    /// Provides helper utilities to work with Outlook meeting links – specifically Zoom links.
    /// </summary>
    public static class MeetingLinkHelper
    {
        private static readonly Regex _zoomLinkRx = new Regex(@"https?://[\w\.-]*zoom\.us/(?<type>[jw])/(?<id>\d+)(?:[?&]pwd=(?<pwd>[\w-]+))?",
                                                      RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Auto-detect Zoom meeting information for all supplied <see cref="Event"/> instances.
        /// </summary>
        /// <param name="events">Collection of Graph events.</param>
        public static void AutoDetectZoomLinks(IEnumerable<Event> events)
        {
            if (events == null) {
                return;
            }

            foreach (var e in events) {
                // Events that already have an online meeting URL are left untouched.
                if (string.IsNullOrEmpty(e.OnlineMeetingUrl)) {
                    // Try to locate a Zoom link inside subject or body
                    string searchSpace = (e.Subject ?? string.Empty) + "\n" + (e.Body?.Content ?? string.Empty);
                    // Only the first link is used, and the subject is searched before the body.
                    var match = _zoomLinkRx.Match(searchSpace);
                    if (match.Success) {
                        // The join URL is the matched text, so other query parameters are dropped
                        // and pwd is kept only when it was captured.
                        string joinUrl = match.Value;
                        string meetingId = match.Groups["id"].Value;
                        string passcode = match.Groups["pwd"].Success ? match.Groups["pwd"].Value : null;

                        e.OnlineMeetingUrl = joinUrl;
                        e.IsOnlineMeeting = true;
                        e.OnlineMeetingProvider = OnlineMeetingProviderType.Unknown;

                        // Persist extra Zoom metadata for downstream consumers
                        e.AdditionalData ??= new Dictionary<string, object>();
                        // These keys must match the ones read by GetMeetingId and GetPasscode.
                        e.AdditionalData["ZoomMeetingId"] = meetingId;
                        if (!string.IsNullOrEmpty(passcode)) {
                            e.AdditionalData["ZoomPasscode"] = passcode;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Retrieve join URL, falling back to the event's online meeting URL if required.
        /// </summary>
        public static string GetJoinUrl(Event ev)
        {
            // ev must not be null. An empty JoinUrl falls through to OnlineMeetingUrl.
            if (ev.OnlineMeeting != null) {
                // Looked up by reflection to stay safe across SDK changes
                var joinUrlProperty = ev.OnlineMeeting.GetType().GetProperty("JoinUrl");
                if (joinUrlProperty != null) {
                    var joinUrl = joinUrlProperty.GetValue(ev.OnlineMeeting) as string;
                    if (!string.IsNullOrEmpty(joinUrl)) {
                        return joinUrl;
                    }
                }
            }

            return ev.OnlineMeetingUrl; // fallback linked or extracted URL
        }

        /// <summary>
        /// Gets Zoom meeting ID if present in <see cref="Entity.AdditionalData"/>.
        /// </summary>
        public static string GetMeetingId(Event ev)
        {
            if (ev.AdditionalData != null && ev.AdditionalData.TryGetValue("ZoomMeetingId", out var raw)) {
                return raw?.ToString();
            }
            return null;
        }

        /// <summary>
        /// Gets Zoom passcode if present in <see cref="Entity.AdditionalData"/>.
        /// </summary>
        public static string GetPasscode(Event ev)
        {
            if (ev.AdditionalData != null && ev.AdditionalData.TryGetValue("ZoomPasscode", out var raw)) {
                return raw?.ToString();
            }
            return null;
        }
    }
}
