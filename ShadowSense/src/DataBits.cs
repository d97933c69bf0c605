/*
 * Byte-backed data-bit setting, stored as codes: Seven is 0, Eight is 1.
 */
namespace ShadowSense {

	public enum DataBits : byte {
		Seven = 0,
		Eight = 1,
	}
}
