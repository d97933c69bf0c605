/*
 * Pairs a link Url with its bounding Rect, both set only at initialization.
 */
using System.Windows;

namespace Fennedor.Reactiv.Controls.Viewer
{
    public class HyperlinkData
    {
        public string Url { get; init; }
        public Rect Bounds { get; init; }
    }
}
