using System.Collections.Generic;

namespace ShadowSense.Models
{
    /// <summary>
    /// A list of all the sensors on the device
    /// </summary>
    public class ShadowSenseSensorPositions : List<ShadowSenseSensorShell>
    {
        public ShadowSenseSensorPositions()
        {
        }

        /// <summary>
        /// Fills the list with sensorCount default shells at position (0,0) and marked unused, so
        /// indices 0 to sensorCount-1 are valid right away. A negative count throws from the base
        /// constructor.
        /// </summary>
        public ShadowSenseSensorPositions(int sensorCount)
          : base(sensorCount)
        {
            for (int i = 0; i < sensorCount; i++)
                Add(new ShadowSenseSensorShell());
        }
    }
}
