/*
 * Byte-backed touch limit: One through Five equal their counts; All is 6.
 */
namespace ShadowSense {

	public enum AllowedTouches : byte {
		One   = 1,
		Two   = 2,
		Three = 3,
		Four  = 4,
		Five  = 5,
		All   = 6,
	}
}
