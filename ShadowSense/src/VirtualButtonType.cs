/*
 * Disable is 0x00, the default; values 0x01 to 0x04 select the other types.
 */
namespace ShadowSense
{
    public enum VirtualButtonType : byte
    {
        Disable = 0x00,
        RS232 = 0x01,
        TTL = 0x02,
        GPIO = 0x03,
        Keyboard = 0x04,
    }
}
