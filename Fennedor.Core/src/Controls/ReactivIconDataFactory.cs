using System.Collections.Generic;

namespace Fennedor.Controls
{
    /// <summary>
    /// The vector path (SVG path syntax) drawn for each ReactivIconKind. The repository holds no
    /// icon artwork, so the table is empty and every icon draws nothing (ReactivIcon sets Data to
    /// null for a kind missing here); paths added here are picked up by every icon.
    /// </summary>
    internal static class ReactivIconDataFactory
    {
        public static IDictionary<ReactivIconKind, string> Create()
        {
            return new Dictionary<ReactivIconKind, string>();
        }
    }
}
