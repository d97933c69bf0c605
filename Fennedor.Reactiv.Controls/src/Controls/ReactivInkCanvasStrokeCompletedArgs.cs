/*
 * Defines a Stroke subtype marked with ILaserStroke and routed event arguments that carry a
 * finished Stroke to handlers.
 */
using Fennedor.Reactiv.Interfaces;
using System.Windows.Ink;
using System.Windows.Threading;
using System.Windows;

namespace Fennedor.Reactiv.Controls
{
    public class LaserStroke : Stroke, ILaserStroke
    {
        /// <summary>
        /// Built from another stroke's stylus points and drawing attributes, so it draws the same
        /// ink under a distinct type.
        /// </summary>
        public LaserStroke(Stroke stroke) : base(stroke.StylusPoints, stroke.DrawingAttributes)
        {
        }
    }


    public class ReactivInkCanvasStrokeCompletedArgs : RoutedEventArgs
    {
        #region Constructors

        public ReactivInkCanvasStrokeCompletedArgs(Stroke stroke) : base()
        {
            Stroke = stroke;
        }

        public ReactivInkCanvasStrokeCompletedArgs(
            RoutedEvent routedEvent,
            Stroke stroke) : base(routedEvent)
        {
            Stroke = stroke;
        }

        public ReactivInkCanvasStrokeCompletedArgs(
            RoutedEvent routedEvent,
            object source,
            Stroke stroke) : base(routedEvent, source)
        {
            Stroke = stroke;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Set only by the constructors, which mirror the three RoutedEventArgs constructor forms.
        /// </summary>
        public Stroke Stroke { get; }

        #endregion
    }
}
