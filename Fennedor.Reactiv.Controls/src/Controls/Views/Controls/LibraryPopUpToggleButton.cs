/*
 * A ToggleButton subtype that adds no behaviour of its own.
 */
using System.Windows.Controls.Primitives;

namespace Fennedor.Reactiv.Controls.Views.Controls
{
    public class LibraryPopUpToggleButton : ToggleButton
    {
        public LibraryPopUpToggleButton()
            : base()
        {
        }
    }
}
