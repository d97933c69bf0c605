/*
 * Points the ShadowSenseLog base at log_anglesWidthDeflectionDebug.csv, passing the application
 * path and true through unchanged.
 */
namespace ShadowSense
{
    class ShadowSenseDebugAngleWidthDeflectionLog : ShadowSenseLog
    {
        public ShadowSenseDebugAngleWidthDeflectionLog(string applicationPath)
            : base(applicationPath, "log_anglesWidthDeflectionDebug.csv", true)
        {
        }
    }
}
