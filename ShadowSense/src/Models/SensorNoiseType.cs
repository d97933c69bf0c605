namespace ShadowSense.Models
{
    /// <summary>
    /// Sensor linearity noise information.
    /// </summary>
    public class SensorNoiseType
    {
        #region Constructors
        /// <summary>
        /// All values start at zero and every flag starts false.
        /// </summary>
        public SensorNoiseType()
        {
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Raw sensor noise value.
        /// </summary>
        public int RawNoiseValue { get; set; }

        /// <summary>
        /// Linearity error greater than threshold (0 = no fault, 1 = fault).
        /// </summary>
        public int NoiseValue { get; set; }

        /// <summary>
        /// How noise value is reported; true = absolute value, false = percent (%).
        /// </summary>
        public bool AbsoluteNoiseValueFlag { get; set; }

        /// <summary>
        /// Indicates if data was expected (i.e. a sensor was present).
        /// </summary>
        public bool DataExpected { get; set; }

        /// <summary>
        /// Indicates if data was received.
        /// </summary>
        public bool GotData { get; set; }
        #endregion
    }
}
