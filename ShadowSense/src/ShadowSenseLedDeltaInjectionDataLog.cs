/*
 * Points the ShadowSenseLog base at log_LEDDeltaInjectionData.csv, passing the application path
 * and true through.
 */
namespace ShadowSense
{
    class ShadowSenseLedDeltaInjectionDataLog : ShadowSenseLog
    {
        public ShadowSenseLedDeltaInjectionDataLog(string applicationPath)
            : base(applicationPath, "log_LEDDeltaInjectionData.csv", true)
        {
        }
    }
}
