using System.Linq;

namespace ShadowSense.Models
{
    /// <summary>
    /// Complete IBIT summary.
    /// </summary>
    public class IBITSummaryReport
    {
        #region Constructors / Copy Constructor
        /// <summary>
        /// Creates every sub-summary up front, so the fields are never null on a freshly built
        /// report.
        /// </summary>
        public IBITSummaryReport()
        {
            BitIndicators = new BITFaultIndicators();
            SensorLinearityData = new LinearityTestResultsSummary();
            OutOfRangeData = new OutOfRangeTestResultsSummary();
            LEDStuckOnData = new LEDStuckOnTestResultsSummary();
            SensorNoiseData = new SensorNoiseTestResultsSummary();
        }

        /// <summary>
        /// Copies references only. The copy shares its indicators and summaries with the source, so
        /// writing to one changes both.
        /// </summary>
        public IBITSummaryReport(IBITSummaryReport summaryReport)
        {
            Tick = summaryReport.Tick;
            BitIndicators = summaryReport.BitIndicators;
            SensorLinearityData = summaryReport.SensorLinearityData;
            OutOfRangeData = summaryReport.OutOfRangeData;
            LEDStuckOnData = summaryReport.LEDStuckOnData;
            SensorNoiseData = summaryReport.SensorNoiseData;
        }
        #endregion

        #region Public Properties and Fields

        /// <summary>
        /// (Output from system) Processor frame tick counter while IBIT test was running.
        /// </summary>
        public long Tick { get; set; }

        /// <summary>
        /// BIT fault indicators.
        /// </summary>
        public BITFaultIndicators BitIndicators;

        /// <summary>
        /// Linearity test results summary.
        /// </summary>
        public LinearityTestResultsSummary SensorLinearityData;

        /// <summary>
        /// Out of range test results summary.
        /// </summary>
        public OutOfRangeTestResultsSummary OutOfRangeData;

        /// <summary>
        /// LED stuck on test results summary.
        /// </summary>
        public LEDStuckOnTestResultsSummary LEDStuckOnData;

        /// <summary>
        /// Sensor noise test results summary.
        /// </summary>
        public SensorNoiseTestResultsSummary SensorNoiseData;
        #endregion

        #region Public Methods
        /// <summary>
        /// Creates a clone of this object.
        /// </summary>
        /// <returns>Clone of this object.</returns>
        public IBITSummaryReport Clone()
        {
            // Returns a shallow copy. The nested summaries are shared with this report.
            return new IBITSummaryReport(this);
        }
        #endregion
    }
}
