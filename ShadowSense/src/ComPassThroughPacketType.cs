/*
 * Byte-backed pass-through packet kind, numbered from Null (0) to Keyboard (4).
 */
namespace ShadowSense {

	public enum ComPassThroughPacketType : byte {
		Null     = 0,
		RS232    = 1,
		TTL      = 2,
		GPIO     = 3,
		Keyboard = 4,
	}
}
