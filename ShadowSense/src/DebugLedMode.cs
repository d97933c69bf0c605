/*
 * Byte-backed debug LED mode: None (0), Delta (1) or Raw (2).
 */
namespace ShadowSense {

	public enum DebugLedMode : byte {
		None  = 0,
		Delta = 1,
		Raw   = 2,
	}
}
