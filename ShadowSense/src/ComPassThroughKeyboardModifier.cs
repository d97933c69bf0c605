/*
 * Byte-backed modifier flags: left keys use bits 0–2, right keys bits 4–6.
 */
using System;

namespace ShadowSense {

	[Flags]
	public enum ComPassThroughKeyboardModifier : byte {
		None   = 0,
		LCtrl  = 1,
		LShift = 2,
		LAlt   = 4,
		RCtrl  = 16,
		RShift = 32,
		RAlt   = 64
	}
}
