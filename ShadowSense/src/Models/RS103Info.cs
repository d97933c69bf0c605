using System.Collections.Generic;

namespace ShadowSense.Models
{
    /// <summary>
    /// RS-103 device information.
    /// </summary>
    public class RS103Info
    {
        #region Constructors
        /// <summary>
        /// Creates maxBlobs LedStartEnd entries for each sensor, all set to the 255 sentinel, so
        /// every slot can be indexed at once.
        /// </summary>
        public RS103Info(int sensorCount, int maxBlobs)
        {
            SensorAnomolyData = new List<RS103AnomolyData>();
            for (int ndx = 0; ndx < sensorCount; ndx++)
            {
                SensorAnomolyData.Add(new RS103AnomolyData(maxBlobs));
                // Each entry is added explicitly, because the capacity passed to RS103AnomolyData
                // reserves space but leaves Count at zero.
                for (int subNdx = 0; subNdx < maxBlobs; subNdx++)
                {
                    SensorAnomolyData[ndx].AnomolyData.Add(new LedStartEnd());
                }
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Processor tick counter when data was received.
        /// </summary>
        public long Tick { get; set; }

        /// <summary>
        /// Sync frame counter.
        /// </summary>
        public int SyncId { get; set; }

        /// <summary>
        /// Data message route.
        /// </summary>
        public int Route { get; set; }

        /// <summary>
        /// List of sensor anomaly data for each sensor.
        /// </summary>
        public List<RS103AnomolyData> SensorAnomolyData{ get; set; } 
        #endregion
    }

    /// <summary>
    /// RS-103 anomaly data for a particular sensor.
    /// </summary>
    public class RS103AnomolyData
    {
        #region Constructors
        /// <summary>
        /// The maxBlobs value only sets the list capacity, so the list starts empty.
        /// </summary>
        public RS103AnomolyData(int maxBlobs)
        {
            AnomolyData = new List<LedStartEnd>(maxBlobs);
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// List of anomaly data for a particular sensor.
        /// </summary>
        public List<LedStartEnd> AnomolyData { get; set; }       
        #endregion
    }

    /// <summary>
    /// LED start and end pair information for RS-103 data message.  The start is ideally the
    /// rising edge of the blob detection, while the end is theoretically the falling edge
    /// of the blob detection.
    /// </summary>
    public class LedStartEnd
    {
        #region Constructors
        /// <summary>
        /// Constructor for LED start and end pair.
        /// </summary>
        public LedStartEnd()
        {
            // A value of 255 marks a pair that has not been set. RS103Info relies on this when it
            // pre-fills each slot.
            LedStart = 255;
            LedEnd = 255;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Aggregates the counts of when the start blob transitioned to an END blob. Increment the counter of
        /// the blob by 1 when the start and end are the same.
        /// </summary>
        public ulong RollingBlobCounts { get; set; }

        /// <summary>
        /// LED number for rising edge of blob.
        /// </summary>
        public ushort LedStart { get; set; }

        /// <summary>
        /// Theoretical LED number for falling edge of blob.
        /// </summary>
        public ushort LedEnd { get; set; }
        #endregion
    }
}
