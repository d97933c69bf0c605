namespace ShadowSense.Models
{
    /// <summary>
    /// IBIT LED score information.
    /// </summary>
    public class LEDScoreType
    {
        #region Constructors
        /// <summary>
        /// All scores start at zero and every flag starts false.
        /// </summary>
        public LEDScoreType()
        {
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Raw LED score information for an LED
        /// </summary>
        public int RawLEDScore { get; set; }

        /// <summary>
        /// Out of range score for an LED
        /// </summary>
        public int LEDScore { get; set; }

        /// <summary>
        /// If LED is considered dead (true = dead, false = not dead)
        /// </summary>
        public bool IsLEDDead { get; set; }

        /// <summary>
        /// If sensor data was expected (i.e. received sensor value indicated sensor was connected.
        /// </summary>

        public bool DataExpected { get; set; }

        /// <summary>
        /// Indicates if data was received.
        /// </summary>
        public bool DataReceived { get; set; }
        #endregion
    }
}
