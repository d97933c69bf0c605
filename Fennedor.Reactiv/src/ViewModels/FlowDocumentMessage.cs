using System;
using System.Globalization;
using System.Windows.Documents;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// What the zoomed reader page needs to open a stage document where its reader was: the document,
    /// the zoom in percent, the scroll position and the reader's width.
    /// </summary>
    public class FlowDocumentMessage
    {
        public FlowDocumentMessage(string url, string fileName, int zoom, int scrollPosition, double width)
        {
            Url = url;
            FileName = fileName;
            Zoom = zoom;
            Position = scrollPosition;
            Width = width;
        }

        public string Url { get; }

        public string FileName { get; }

        public int Zoom { get; }

        public int Position { get; }

        public double Width { get; }

        /// <summary>The page address with this message in its query (replacing the page's own zoom).</summary>
        public Uri ToUri(Uri page)
        {
            var builder = new UriBuilder(page)
            {
                Query = string.Format(CultureInfo.InvariantCulture, "zoomKeyValue={0}&scroll={1}&width={2}&file={3}&name={4}",
                    Zoom, Position, (int)Width, Uri.EscapeDataString(Url ?? string.Empty), Uri.EscapeDataString(FileName ?? string.Empty)),
            };
            return builder.Uri;
        }

        public static class ScrollPosition
        {
            /// <summary>
            /// How far the reader is scrolled: the start of the document lies that many pixels above
            /// the top of the reader's view.
            /// </summary>
            public static int GetPosition(TextPointer contentStart)
            {
                var rect = contentStart.GetCharacterRect(LogicalDirection.Forward);
                return rect.IsEmpty ? 0 : (int)Math.Max(0, -rect.Top);
            }
        }
    }
}
