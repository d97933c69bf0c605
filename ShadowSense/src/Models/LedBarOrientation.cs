/*
 * Clockwise is 0, so an unset orientation reads as Clockwise.
 */
namespace ShadowSense.Models
{
    public enum LedBarOrientation : byte
    {
        Clockwise,
        CounterClockwise,
    }
}
