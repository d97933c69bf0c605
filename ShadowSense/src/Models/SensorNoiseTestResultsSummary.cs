using System.Collections.Generic;

namespace ShadowSense.Models
{
    /// <summary>
    /// PBIT/CBIT sensor noise summart information.
    /// </summary>
    public class SensorNoiseTestResultsSummary
    {
        #region Constructors
        /// <summary>
        /// Both lists are sized for 6 sensors to match the fixed loop in the Data setter.
        /// </summary>
        public SensorNoiseTestResultsSummary()
        {
            SensorNoiseResultList = new List<BITSummaryFaultEnum>(new BITSummaryFaultEnum[6]);
            SensorNoiseValueList = new List<uint>(new uint[6]);
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Sensor noise fault results for all sensors.
        /// </summary>
        public List<BITSummaryFaultEnum> SensorNoiseResultList { get; set; }

        /// <summary>
        /// Sensor noise (%) value list.
        /// </summary>
        public List<uint> SensorNoiseValueList { get; set; }

        /// <summary>
        /// Sensor noise error bits;
        /// </summary>
        public BITSummaryErrorBits ErrorBits { get; set; }

        /// <summary>
        /// Used to set the sensor noise 30-bit indicator values for all sensors.
        /// </summary>
        internal uint Data
        {
            // Uses the same 5-bits-per-sensor layout as the LED stuck-on summary, with a 4-bit
            // noise value from 0 to 15. For example, 0x21 marks sensors 0 and 1 as faulted, each
            // with a noise value of 0.
            set
            {
                for (int ndx = 0; ndx < 6; ndx++)
                {
                    SensorNoiseResultList[ndx] = (BITSummaryFaultEnum)(byte)((value >> (ndx * 5)) & (1u));
                    SensorNoiseValueList[ndx] = ((value >> ((ndx * 5) + 1)) & (15u));
                }

                // Bits 30 and 31 can give values from 0 to 3, but the enum names only 0 and 1.
                ErrorBits = (BITSummaryErrorBits)(byte)((value >> (30)));
            }

        }
        #endregion
    }
}
