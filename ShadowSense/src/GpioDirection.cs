/*
 * Byte-backed GPIO pin direction: Input is 0, Output is 1.
 */
namespace ShadowSense {

	public enum GpioDirection : byte {
		Input  = 0,
		Output = 1,
	}
}
