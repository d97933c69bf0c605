/*
 * Byte-backed GPIO signal level: Low is 0, High is 1.
 */
namespace ShadowSense {

	public enum GpioSignal : byte {
		Low  = 0,
		High = 1,
	}
}
