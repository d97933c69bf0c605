/*
 * Byte-backed GPIO pin role: Disabled is 0, other functions 1–5.
 */
namespace ShadowSense {

	public enum GpioFunction : byte {
		Disabled            = 0,
		WakeOnSensorLow     = 1,
		WakeOnSensorHigh    = 2,
		DeepSleepOnFalling  = 3,
		DeepSleepOnRising   = 4,
		UserConfigurable    = 5,
	}
}
