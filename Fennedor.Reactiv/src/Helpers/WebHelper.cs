using System;
using System.Text.RegularExpressions;

namespace Fennedor.Reactiv.Helpers
{
    /// <summary>Web addresses as the canvas web items open them.</summary>
    public static partial class WebHelper
    {
        /// <summary>The address a web item opens, and whether it is a YouTube video shown as its embedded player.</summary>
        public class YouTubeUrlResult
        {
            public YouTubeUrlResult(string url, bool isYoutubeURL)
            {
                URL = url;
                IsYoutubeURL = isYoutubeURL;
            }

            public string URL { get; }

            public bool IsYoutubeURL { get; }
        }

        // youtube.com/watch?v=ID, youtu.be/ID, youtube.com/embed/ID, youtube.com/shorts/ID
        private static readonly Regex YouTubeId = new Regex(
            @"^(?:https?://)?(?:www\.|m\.)?(?:youtube\.com/(?:watch\?(?:.*&)?v=|embed/|shorts/)|youtu\.be/)(?<id>[A-Za-z0-9_-]{11})",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// A YouTube video link becomes its embed address (https://www.youtube.com/embed/ID);
        /// any other address is returned unchanged.
        /// </summary>
        public static YouTubeUrlResult ProcessYouTubeURL(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return new YouTubeUrlResult(url, false);
            var match = YouTubeId.Match(url.Trim());
            if (!match.Success)
                return new YouTubeUrlResult(url, false);
            return new YouTubeUrlResult("https://www.youtube.com/embed/" + match.Groups["id"].Value, true);
        }
    }
}
