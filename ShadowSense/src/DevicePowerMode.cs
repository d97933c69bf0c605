/*
 * Byte-backed power mode: NotAvailable is 0, then Active, Idle, Sleep (1–3).
 */
namespace ShadowSense {

	public enum DevicePowerMode : byte {
		NotAvailable = 0,
		Active       = 1,
		Idle         = 2,
		Sleep        = 3,
	}
}
