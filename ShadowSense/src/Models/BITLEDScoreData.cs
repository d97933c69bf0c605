/*
 * Holds one snapshot of per-LED scores with a sync id and tick. Clone goes through the copy
 * constructor, which gives the copy its own list holding the same LEDScoreType elements.
 */
using System.Collections.Generic;

namespace ShadowSense.Models
{
    public class BITLEDScoreData
    {
        /// <summary>
        /// Adds numLEDs newly constructed entries; a zero or negative count gives an empty list,
        /// and the parameterless constructor leaves the list null.
        /// </summary>
        public BITLEDScoreData(int numLEDs)
        {
            LEDScoreList = new List<LEDScoreType>();
            for (int i = 0; i < numLEDs; ++i)
            {
                LEDScoreList.Add(new LEDScoreType());
            }
        }

        public BITLEDScoreData()
        {
        }

        public BITLEDScoreData(BITLEDScoreData data)
        {
            this.SyncId = data.SyncId;
            this.Tick = data.Tick;
            this.LEDScoreList = new List<LEDScoreType>(data.LEDScoreList);
        }

        public int SyncId { get; set; }

        public List<LEDScoreType> LEDScoreList { get; set; }

        public long Tick { get; set; }

        public BITLEDScoreData Clone()
        {
            return new BITLEDScoreData(this);
        }
    }
}
