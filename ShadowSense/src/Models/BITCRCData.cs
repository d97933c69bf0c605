namespace ShadowSense.Models
{
    /// <summary>
    /// Continuous BIT 32-bit CRC data.
    /// </summary>
    public class BITCRCData
    {
        #region Constructors
        public BITCRCData()
        {
        }

        /// <summary>
        /// Every field is a value type, so this copy is fully independent of the source.
        /// </summary>
        public BITCRCData(BITCRCData data)
        {
            Tick = data.Tick;
            CRCSaved = data.CRCSaved;
            CRCCalculated = data.CRCCalculated;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Processor frame tick counter while BIT test was running.
        /// </summary>
        public long Tick { get; set; }

        /// <summary>
        /// Saved 32-bit CRC value.
        /// </summary>
        public uint CRCSaved { get; set; }

        /// <summary>
        /// Calculated 32-bit CRC value.
        /// </summary>
        public uint CRCCalculated { get; set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// The returned object shares no state with this one.
        /// </summary>
        public BITCRCData Clone()
        {
            return new BITCRCData(this);
        }
        #endregion
    }
}
