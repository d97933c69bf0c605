/*
 * Holds one LED stuck-on BIT record (per-sensor readings, their total, sync id and tick), and
 * Clone copies it through the copy constructor.
 */
using ShadowSense;
using System.Collections.Generic;

namespace ShadowSense.Models
{
    public class BITLEDStuckOnData
    {
        #region Constructors
        /// <summary>
        /// A call with no arguments binds to the parameterless constructor, not this one, so the
        /// readings list there stays null; here it starts as numSensors zeros.
        /// </summary>
        public BITLEDStuckOnData(int numSensors = 6)
        {

            SensorLEDStuckOnReadingsList = new List<int>(new int[numSensors]);

        }

        public BITLEDStuckOnData()
        {
        }

        public BITLEDStuckOnData(BITLEDStuckOnData data)
        {
            SyncId = data.SyncId;
            Tick = data.Tick;
            // A new list, so the clone's readings change independently of the source.
            SensorLEDStuckOnReadingsList = new List<int>(data.SensorLEDStuckOnReadingsList);
            SensorLEDStuckOnTotal = data.SensorLEDStuckOnTotal;
        }
        #endregion

        #region Public Properties
        public int SyncId { get; set; }
        public List<int> SensorLEDStuckOnReadingsList { get; set; }
        public long Tick { get; set; }
        public int SensorLEDStuckOnTotal { get; set; }

        #endregion

        #region Public Methods

        public BITLEDStuckOnData Clone()
        {
            return new BITLEDStuckOnData(this);
        }

        #endregion
    }
}
