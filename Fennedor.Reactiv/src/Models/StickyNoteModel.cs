using System.Windows.Media;

namespace Fennedor.Reactiv.Models
{
    /// <summary>The metadata of a sticky note file (the .json entry of its .rsn archive).</summary>
    public class StickyNoteModel
    {
        public Color BackgroundColour { get; set; }
    }
}
