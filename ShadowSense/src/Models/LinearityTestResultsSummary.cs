using System.Collections.Generic;

namespace ShadowSense.Models
{
    /// <summary>
    /// PBIT linearity test results summary information.
    /// </summary>
    public class LinearityTestResultsSummary
    {
        #region Constructors
        /// <summary>
        /// Always sized for 6 sensors, so the Data setter can index entries 0 to 5.
        /// </summary>
        public LinearityTestResultsSummary()
        {
            LinearityResultsList = new List<BITSummaryFaultEnum>(new BITSummaryFaultEnum[6]);
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Linearity test results for each sensor.
        /// </summary>
        public List<BITSummaryFaultEnum> LinearityResultsList { get; set; }

        /// <summary>
        /// Linearity test error bits.
        /// </summary>
        public BITSummaryErrorBits ErrorBits { get; set; }

        /// <summary>
        /// Used to set the linearity test 6-bit indicator values for all sensors.
        /// </summary>
        internal uint Data
        {
            // Bits 0 to 5 hold one fault bit per sensor. The value shifted right by 6 and then cut
            // to a byte gives the error bits, taken from bits 6 to 13. For example, 0x45 marks
            // sensors 0 and 2 as faulted and sets ErrorBits to Timeout.
            set
            {
                for (int ndx = 0; ndx < 6; ndx++)
                {
                    LinearityResultsList[ndx] = (BITSummaryFaultEnum)(byte)((value >> ndx) & (1u));
                }

                ErrorBits = (BITSummaryErrorBits)(byte)((value >> 6));
            }

        }
        #endregion
    }
}
