using System.Collections.Generic;
using System.Linq;

namespace ShadowSense.Models
{
    /// <summary>
    /// Complete PBIT summary report.
    /// </summary>
    public class PBITSummaryReport
    {
        #region Constructors / Copy Constructor
        /// <summary>
        /// BitExceptionsList is not created here and stays null until it is assigned.
        /// </summary>
        public PBITSummaryReport()
        {
            BitIndicators = new BITFaultIndicators();
            SensorLinearityData = new LinearityTestResultsSummary();
            OutOfRangeData = new OutOfRangeTestResultsSummary();
            LEDStuckOnData = new LEDStuckOnTestResultsSummary();
            SensorNoiseData = new SensorNoiseTestResultsSummary();
        }

        /// <summary>
        /// Copies references only. The indicators, the summaries and BitExceptionsList are all
        /// shared with the source report.
        /// </summary>
        public PBITSummaryReport(PBITSummaryReport summaryReport)
        {
            Tick = summaryReport.Tick;
            BitIndicators = summaryReport.BitIndicators;
            SensorLinearityData = summaryReport.SensorLinearityData;
            OutOfRangeData = summaryReport.OutOfRangeData;
            LEDStuckOnData = summaryReport.LEDStuckOnData;
            SensorNoiseData = summaryReport.SensorNoiseData;
            BitExceptionsList = summaryReport.BitExceptionsList;
        }
        #endregion
        #region Public Properties and Fields

        /// <summary>
        /// (Output from system) Processor frame tick counter while PBIT test was running.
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

        /// <summary>
        /// List of exceptions experienced while running test.
        /// </summary>
        public List<BITExceptionTypes> BitExceptionsList { get; set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Creates a clone of this object.
        /// </summary>
        /// <returns>Clone of this object.</returns>
        public PBITSummaryReport Clone()
        {
            // Returns a shallow copy. Changes to the nested summaries or to the exception list
            // show in both reports.
            return new PBITSummaryReport(this);
        }
        #endregion
    }
}
