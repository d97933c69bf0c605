/*
 * Pairs a device configuration with a flag telling whether calibration is running; both are fixed
 * at construction.
 */
namespace ShadowSense.Events
{
    public class CalibrationStatus
    {
        public CalibrationStatus(DeviceConfiguration conf, bool calibrating)
        {
            this.Configuration = conf;
            this.Calibrating = calibrating;
        }

        public DeviceConfiguration Configuration { get; private set; }
        public bool Calibrating { get; private set; }
    }
}
