using ShadowSense;
using System.Collections.Generic;

namespace ShadowSense.Models
{
    /// <summary>
    /// Continuous BIT sensor noise data.
    /// </summary>
    public class BITSensorNoiseData
    {
        #region Constructors
        /// <summary>
        /// Creates a data object used to hold continuous BIT sensor noise data.
        /// </summary>
        /// <param name="numSensors">Number of sensors</param>
        /// <param name="numLEDs">Number of LEDs</param>
        public BITSensorNoiseData(int numSensors, int numLEDs)
        {
            // Builds a grid indexed [sensor][LED]. Each cell gets its own SensorNoiseType, so no
            // two cells share an instance.
            SensorNoiseList = new List<List<SensorNoiseType>>();
            for (int sensorNdx = 0; sensorNdx < numSensors; sensorNdx++)
            {
                // Filling the list from an array sets Count to numLEDs, so the indexed assignments
                // below stay in range.
                SensorNoiseList.Add(new List<SensorNoiseType>(new SensorNoiseType[numLEDs]));
                for (int ledNdx = 0; ledNdx < numLEDs; ledNdx++)
                {
                    SensorNoiseList[sensorNdx][ledNdx] = new SensorNoiseType();
                }
            }
        }

        /// <summary>
        /// Leaves SensorNoiseList null. Copying such an object throws.
        /// </summary>
        public BITSensorNoiseData()
        {
        }

        public BITSensorNoiseData(BITSensorNoiseData data)
        {
            SyncId = data.SyncId;
            Tick = data.Tick;
            // Rebuilds the outer and inner lists. The SensorNoiseType elements are still the same
            // instances as the source's, so a change to one noise entry shows in both.
            SensorNoiseList = new List<List<SensorNoiseType>>();
            for (int sensorNdx = 0; sensorNdx < data.SensorNoiseList.Count; sensorNdx++)
            {
                SensorNoiseList.Add(new List<SensorNoiseType>(data.SensorNoiseList[sensorNdx]));
            }
        }
        #endregion

        #region Public Properties
        public int SyncId { get; set; }
        public List<List<SensorNoiseType>> SensorNoiseList { get; set; }

        /// <summary>
        /// Processor frame tick counter while BIT test was running.
        /// </summary>
        public long Tick { get; set; }
        #endregion

        #region Public Methods

        public BITSensorNoiseData Clone()
        {
            return new BITSensorNoiseData(this);
        }
        #endregion
    }
}
