/*
 * Names the shape-data log file and forwards the application path.
 */
namespace ShadowSense
{
    internal class ShadowSenseShapeDataLog : ShadowSenseLog
    {
        public ShadowSenseShapeDataLog(string applicationPath) : base(applicationPath, "log_shapes.txt", true)
        {
        }
    }
}
