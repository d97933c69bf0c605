/*
 * Status values numbered implicitly from 0 in declaration order, so inserting a member renumbers
 * every member after it.
 */
namespace ShadowSense.Models
{
    public enum SensorBarStatus : byte
    {
        Unconfigured,
        Configured,
        TanCalculate,
        CalibrationInit,
        CalibrationStart,
        CalibrationPost,
        CalibrationDone,
        NoCommunication,
        DFUMode,
        CalibrationTimeout,
        NoCalibration,
    }
}
