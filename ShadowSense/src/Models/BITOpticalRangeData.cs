/*
 * Holds a sensor-by-LED grid of optical range values with a sync id and tick. Clone goes through
 * the copy constructor, which rebuilds the outer list and every row, so resizing the copy's lists
 * leaves the source untouched.
 */
using System.Collections.Generic;

namespace ShadowSense.Models
{
    public class BITOpticalRangeData
    {
        public BITOpticalRangeData(int numSensors, int numLEDs)
        {
            BITOpticalRangeList = new List<List<BITOpticalRangeType>>();
            for (int i = 0; i < numSensors; ++i)
            {
                // Each row starts with numLEDs default BITOpticalRangeType values, so indexes 0 to
                // numLEDs-1 are usable at once.
                BITOpticalRangeList.Add(new List<BITOpticalRangeType>(new BITOpticalRangeType[numLEDs]));
            }
        }

        public BITOpticalRangeData()
        {
        }

        public BITOpticalRangeData(BITOpticalRangeData data)
        {
            this.SyncId = data.SyncId;
            this.Tick = data.Tick;
            this.BITOpticalRangeList = new List<List<BITOpticalRangeType>>();
            for (int i = 0; i < data.BITOpticalRangeList.Count; ++i)
            {
                this.BITOpticalRangeList.Add(new List<BITOpticalRangeType>(data.BITOpticalRangeList[i]));
            }
        }

        public int SyncId { get; set; }
        public List<List<BITOpticalRangeType>> BITOpticalRangeList { get; set; }
        public long Tick { get; set; }

        public BITOpticalRangeData Clone()
        {
            return new BITOpticalRangeData(this);
        }
    }
}
