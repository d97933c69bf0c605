/*
 * Plain data holder for one pass-through packet: its type, a keyboard modifier, and a payload list
 * presized to the 50-byte limit.
 */
using System.Collections.Generic;

namespace ShadowSense
{
	
	#region Types
	public class ComPassThroughData
	{
		public const int MaxPayloadSize = 50;

		public ComPassThroughPacketType PacketType;
		public ComPassThroughKeyboardModifier KeyboardModifier;
		public List<byte> Payload = new List<byte>(MaxPayloadSize);
	}
	#endregion
}
