/*
 * Immutable message holding a new scale and an optional zoom center. ZoomCenter is null when the
 * caller supplied no center point.
 */
using System.Windows;

namespace Fennedor.Reactiv.Controls.Events
{
    public class ScribbleContainerScaleChangedEvent
    {
        public ScribbleContainerScaleChangedEvent(double scale, Point? zoomCenter = null)
        {
            this.Scale = scale;
            this.ZoomCenter = zoomCenter;
        }

        public double Scale { get; private set; }

        public Point? ZoomCenter { get; private set; }
    }
}
