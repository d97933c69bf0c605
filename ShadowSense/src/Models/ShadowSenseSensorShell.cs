using System.Windows;

namespace ShadowSense.Models
{
    /// <summary>
    /// A simple class that describes a sensor on the shadovsense device, and whether its used or not
    /// </summary>
    public class ShadowSenseSensorShell
    {
        public Point SensorPosition { get; set; }

        public bool UsedFlag { get; set; }

        /// <summary>
        /// A new shell is unused and sits at (0,0).
        /// </summary>
        public ShadowSenseSensorShell()
        {
            UsedFlag = false;
            SensorPosition = new Point();
        }

        /// <summary>
        /// Integer coordinates are widened to the double-based WPF Point.
        /// </summary>
        public ShadowSenseSensorShell(int x, int y, bool used)
        {
            UsedFlag = used;
            SensorPosition = new Point(x, y);
        }

    }
}
