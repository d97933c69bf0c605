using System.Collections.Generic;

namespace ShadowSense.Models
{
    /// <summary>
    /// PBIT/IBIT out of range test results summary information.
    /// </summary>
    public class OutOfRangeTestResultsSummary
    {
        #region Constructors
        /// <summary>
        /// Both lists are sized for 6 sensors to match the fixed loop in the Data setter.
        /// </summary>
        public OutOfRangeTestResultsSummary()
        {
            OutRangeResultList = new List<BITSummaryFaultEnum>(new BITSummaryFaultEnum[6]);
            OutRangeScoreList = new List<uint>(new uint[6]);
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Out of range fault results for all sensors.
        /// </summary>
        public List<BITSummaryFaultEnum> OutRangeResultList { get; set; }

        /// <summary>
        /// Out of range 2-bit score list for all sensors.
        /// </summary>
        public List<uint> OutRangeScoreList { get; set; }

        /// <summary>
        /// 12-bit score if all LEDs are out of range.
        /// </summary>
        public uint TotalLEDScore { get; set; }

        /// <summary>
        /// Out of range error bits,
        /// </summary>
        public BITSummaryErrorBits ErrorBits { get; set; }

        /// <summary>
        /// Used to set the out of range 18-bit indicator values for all sensors.
        /// </summary>
        internal uint Data
        {
            // Each sensor uses 3 bits starting at bit ndx*3: the low bit is the fault and the next
            // 2 bits are the score, from 0 to 3. For example, 0x0B gives sensor 0 a fault with
            // score 1 and sensor 1 a fault with score 0.
            set
            {
                for (int ndx = 0; ndx < 6; ndx++)
                {
                    OutRangeResultList[ndx] = (BITSummaryFaultEnum)(byte)((value >> (ndx * 3)) & (1u));
                    OutRangeScoreList[ndx] = ((value >> ((ndx * 3) + 1)) & (3u));
                }
                // Bits 18 to 29 hold the 12-bit total, which ranges from 0 to 4095.
                TotalLEDScore = (value >> (18)) & (4095u);
                // Bits 30 and 31 can give values from 0 to 3, but the enum names only 0 and 1.
                ErrorBits = (BITSummaryErrorBits)(byte)((value >> (30)));
            }

        }
        #endregion
    }
}
