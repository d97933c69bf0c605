/*
 * Carries the collected ink stroke to handlers of the event raised with these arguments.
 */
using System;
using System.Windows.Ink;

namespace Fennedor.Reactiv.Controls
{
    public class StrokeCollectedEventArgs : EventArgs
    {
        public StrokeCollectedEventArgs(Stroke stroke)
        {
            Stroke = stroke;
        }

        public Stroke Stroke { get; }
    }
}
