/*
 * Message with one flag telling whether the scribble canvas is moving. Unlike its sibling
 * messages, IsMoving stays settable after construction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Effects;

namespace Fennedor.Reactiv.Controls.Events
{
    public class ScribbleCanvasMovingEvent
    {
        public ScribbleCanvasMovingEvent(bool isMoving)
        {
            this.IsMoving = isMoving;

        }

        public bool IsMoving { get; set; }
    }
}
