using ShadowSense;
using System;

namespace ShadowSense
{
    #region Enum Definitions
    /// <summary>
    /// BIT summary error bits.
    /// </summary>
    public enum BITSummaryErrorBits : byte
    {
        /// <summary>
        /// No error
        /// </summary>
        NoError = (0x00),

        /// <summary>
        /// Timeout
        /// </summary>
        Timeout = (0x01),
    }

    /// <summary>
    /// BIT fault enumeration.
    /// </summary>
    public enum BITSummaryFaultEnum : byte
    {
        /// <summary>
        /// No Fault
        /// </summary>
        NoFault = 0,

        /// <summary>
        /// Fault
        /// </summary>
        Fault = 1,
    }
    #endregion
}
