using System.Collections.Generic;

namespace ShadowSense.Models
{
    /// <summary>
    /// PBIT/IBIT LED stuck on test results summary information.
    /// </summary>
    public class LEDStuckOnTestResultsSummary
    {
        #region Constructors
        /// <summary>
        /// Both lists are sized for 6 sensors to match the fixed loop in the Data setter.
        /// </summary>
        public LEDStuckOnTestResultsSummary()
        {
            LEDStuckOnResultList = new List<BITSummaryFaultEnum>(new BITSummaryFaultEnum[6]);
            LEDStuckOnADCList = new List<uint>(new uint[6]);
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// LED stuck on fault results for all sensors.
        /// </summary>
        public List<BITSummaryFaultEnum> LEDStuckOnResultList { get; set; }

        /// <summary>
        /// LED stuck on 4-bit ADC list.
        /// </summary>
        public List<uint> LEDStuckOnADCList { get; set; }

        /// <summary>
        /// LED stuck on error bits.
        /// </summary>
        public BITSummaryErrorBits ErrorBits { get; set; }

        /// <summary>
        /// Used to set the LED stuck on test 30-bit indicator values for all sensors.
        /// </summary>
        internal uint Data
        {
            // Each sensor uses 5 bits starting at bit ndx*5: the low bit is the fault and the next
            // 4 bits are the ADC value, from 0 to 15. For example, 0x3F gives sensor 0 a fault
            // with ADC 15 and sets the fault bit of sensor 1.
            set
            {
                for (int ndx = 0; ndx < 6; ndx++)
                {
                    LEDStuckOnResultList[ndx] = (BITSummaryFaultEnum)(byte)((value >> (ndx * 5)) & (1u));
                    LEDStuckOnADCList[ndx] = ((value >> ((ndx * 5) + 1)) & (15u));
                }

                // Bits 30 and 31 can give values from 0 to 3, but the enum names only 0 and 1.
                ErrorBits = (BITSummaryErrorBits)(byte)((value >> (30)));
            }

        }
        #endregion
    }
}
