/*
 * Points the ShadowSenseLog base at log_anglesEntryExitDebug.csv, passing the application path and
 * true through.
 */
namespace ShadowSense
{
    class ShadowSenseDebugAngleEntryExitLog : ShadowSenseLog
    {
        public ShadowSenseDebugAngleEntryExitLog(string applicationPath)
            : base(applicationPath, "log_anglesEntryExitDebug.csv", true)
        {
        }
    }
}
