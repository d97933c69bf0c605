/*
 * Message holding the numeric id of the pen that triggered it, kept in a public field.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Effects;

namespace Fennedor.Reactiv.Controls.Events
{
    public class PenDownEvent
    {
        public int penID;
        public PenDownEvent(int triggerPenID)
        {
            this.penID = triggerPenID;
        }
    }
}
