/*
 * Carries a stroke being erased; a handler sets Cancel to signal back to the raiser.
 */
using System;
using System.Windows.Ink;

namespace Fennedor.Reactiv.Controls
{
    public class StrokeErasingEventArgs : EventArgs
    {
        public Stroke Stroke { get; }

        public bool Cancel { get; set; }

        public StrokeErasingEventArgs(Stroke stroke)
        {
            Stroke = stroke;
        }
    }
}
