using System;

namespace ShadowSense.Models
{
    /// <summary>
    /// BIT fault indicators.
    /// </summary>
    public class BITFaultIndicators
    {
        #region Constructors

        /// <summary>
        /// Every indicator starts as NoFault, the zero value.
        /// </summary>
        public BITFaultIndicators()
        {
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Linearity test indicator.
        /// </summary>
        public BITSummaryFaultEnum LinearityTestIndicator { get;set;}

        /// <summary>
        /// Out of range test indicator.
        /// </summary>
        public BITSummaryFaultEnum OutOfRangeIndicator { get;set;}

        /// <summary>
        /// CRC test indicator.
        /// </summary>
        public BITSummaryFaultEnum CRCIndicator { get;set;}

        /// <summary>
        /// LED stuck on test indicator.
        /// </summary>
        public BITSummaryFaultEnum LEDStuckOnIndicator { get;set;}

        /// <summary>
        /// Sensor noise indicator.
        /// </summary>
        public BITSummaryFaultEnum SensorNoiseIndicator { get;set;}

        /// <summary>
        /// Exception indicator.
        /// </summary>
        public BITSummaryFaultEnum ExceptionFaultIndicator { get; set; }


        /// <summary>
        /// Used to set the bit indicators for all tests.
        /// </summary>
        internal uint Indicators
        {
            // Each indicator takes one bit: bit 0 is linearity, 1 out of range, 2 CRC, 3 LED stuck
            // on, 4 sensor noise and 5 exception. Bits 6 and up are ignored. For example, 0x24
            // sets only the CRC and exception indicators to Fault.
            set
            {
                LinearityTestIndicator = (BITSummaryFaultEnum)(byte)((value >> 0) & (1u));
                OutOfRangeIndicator = (BITSummaryFaultEnum)(byte)((value >> 1) & (1u));
                CRCIndicator = (BITSummaryFaultEnum)(byte)((value >> 2) & (1u));
                LEDStuckOnIndicator = (BITSummaryFaultEnum)(byte)((value >> 3) & (1u));
                SensorNoiseIndicator = (BITSummaryFaultEnum)(byte)((value >> 4) & (1u));
                ExceptionFaultIndicator = (BITSummaryFaultEnum)(byte)((value >> 5) & (1u));
            }

        }
        #endregion
    }
}
