/*
 * Holds one integer score per sensor with a sync id and tick; Clone copies the scores into a new
 * list.
 */
using System.Collections.Generic;

namespace ShadowSense.Models
{
    public class BITSensorScoreData
    {
        /// <summary>
        /// new BITSensorScoreData() binds to the parameterless overload and leaves the list null;
        /// passing a count gives that many zeros.
        /// </summary>
        public BITSensorScoreData(int numSensors = 6)
        {
            SensorScoreList = new List<int>(new int[numSensors]);
        }

        public BITSensorScoreData()
        {
        }

        public BITSensorScoreData(BITSensorScoreData data)
        {
            this.SyncId = data.SyncId;
            this.Tick = data.Tick;
            this.SensorScoreList = new List<int>(data.SensorScoreList);
        }

        public int SyncId { get; set; }

        public List<int> SensorScoreList { get; set; }

        public long Tick { get; set; }

        public BITSensorScoreData Clone()
        {
            return new BITSensorScoreData(this);
        }
    }
}
