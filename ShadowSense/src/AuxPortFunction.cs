/*
 * Byte-backed auxiliary port function: None is 0, HIDMirror is 1.
 */
namespace ShadowSense {

	public enum AuxPortFunction : byte {
		None      = 0,
		HIDMirror = 1,
	}
}
