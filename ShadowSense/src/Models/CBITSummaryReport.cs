using System.Linq;

namespace ShadowSense.Models
{
    /// <summary>
    /// Complete CBIT summary report.
    /// </summary>
    public class CBITSummaryReport
    {
        #region Constructors / Copy Constructor
        /// <summary>
        /// Creates every sub-summary up front, so the fields are never null on a freshly built
        /// report.
        /// </summary>
        public CBITSummaryReport()
        {
            BitIndicators = new BITFaultIndicators();
            OutOfRangeData = new OutOfRangeTestResultsSummary();
            LEDStuckOnData = new LEDStuckOnTestResultsSummary();
            SensorNoiseData = new SensorNoiseTestResultsSummary();
        }

        /// <summary>
        /// Copies references only. The copy shares its indicators and summaries with the source, so
        /// writing Data or a list entry on one changes both.
        /// </summary>
        public CBITSummaryReport(CBITSummaryReport summaryReport)
        {
            Tick = summaryReport.Tick;
            BitIndicators = summaryReport.BitIndicators;
            OutOfRangeData = summaryReport.OutOfRangeData;
            LEDStuckOnData = summaryReport.LEDStuckOnData;
            SensorNoiseData = summaryReport.SensorNoiseData;
        }
        #endregion

        #region Public Properties and Fields

        /// <summary>
        /// (Output from system) Processor frame tick counter while CBIT test was running.
        /// </summary>
        public long Tick { get; set; }

        /// <summary>
        /// BIT fault indicators.
        /// </summary>
        public BITFaultIndicators BitIndicators;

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
        public CBITSummaryReport Clone()
        {
            // Returns a shallow copy. The nested summaries are shared with this report.
            return new CBITSummaryReport(this);
        }
        #endregion
    }
}
