using Fennedor.Input;

namespace Fennedor.Reactiv.Controls.Interfaces
{
    /// <summary>
    /// Used to determine if the user has started a drawing against the surface.  In our case this is anything that implements the base CanvasContainerControl / ViewModels/ScrollableVisibleRegionControlViewModel.cs
    /// Is implemented by the ScatterBase and the ScatterWrapper
    /// </summary>
    public static class FauxDrawHelper
    {
        /// <summary>
        /// Returns true only when pt is strictly farther than MinimumDrawingThreshold from
        /// DrawingStartPoint. It then marks the threshold reached and records pt. A null drawer or
        /// a shorter move returns false and changes nothing.
        /// </summary>
        public static bool CheckFauxDrawThreshold(IFauxDraw drawerRef, System.Windows.Point pt, int pointID, float pressure = 1, ReactivPointerArgs e = null)
        {
            var dr = drawerRef;
            if (dr != null)
            {
                if ((System.Windows.Point.Subtract(pt,dr.DrawingStartPoint).Length > dr.MinimumDrawingThreshold))
                {
                    dr.DrawingThresholdReached = true;
                    dr.AddDrawingStartPoint(pt, pointID, pressure, e);
                    return true;
                }
            }
            return false;
        }
    }
}
