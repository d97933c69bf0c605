/*
 * Contract holding a drawing start point, a minimum threshold and a reached flag, and adding a
 * start point with ID, pressure and optional pointer args.
 */
using System.Windows;

using Fennedor.Input;

using MouseDevice = System.Windows.Input.Mouse;

namespace Fennedor.Reactiv.Controls.Interfaces
{
    public interface IFauxDraw
    {
        bool DrawingThresholdReached { get; set; }
        Point DrawingStartPoint { get; set; }
        double MinimumDrawingThreshold { get; set; }
        void AddDrawingStartPoint(Point pt, int pointID, float pressure, ReactivPointerArgs e = null);
    }
}
