/*
 * Message carrying the ScatterViewItem passed to its constructor. Because the property is
 * get-only, the item cannot be replaced afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Effects;

namespace Fennedor.Reactiv.Controls.Events
{
    public class ScatterItemMouseEnteredEvent
    {
        public ScatterItemMouseEnteredEvent(ScatterViewItem svi)
        {
            this.ScatterViewItem = svi;

        }

        public ScatterViewItem ScatterViewItem {get; }
    }
}
