/*
 * Holds one bool per sensor with a sync id and tick; Clone copies the flags into a new list.
 */
using System.Collections.Generic;

namespace ShadowSense.Models
{
    public class BITSensorLinearityData
    {
        /// <summary>
        /// A call with no arguments binds to the parameterless overload, which C# prefers to
        /// filling an optional parameter, so the list stays null; passing a count gives that many
        /// false entries.
        /// </summary>
        public BITSensorLinearityData(int numSensors = 6)
        {
            SensorLinearityList = new List<bool>(new bool[numSensors]);
        }

        public BITSensorLinearityData()
        {

        }

        public BITSensorLinearityData(BITSensorLinearityData data)
        {
            this.SyncId = data.SyncId;
            this.Tick = data.Tick;
            this.SensorLinearityList = new List<bool>(data.SensorLinearityList);
        }

        public int SyncId { get; set; }

        public List<bool> SensorLinearityList { get; set; }

        public long Tick { get; set; }

        public BITSensorLinearityData Clone()
        {
            return new BITSensorLinearityData(this);
        }
    }
}
