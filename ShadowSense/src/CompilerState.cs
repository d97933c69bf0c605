/*
 * Byte-backed flag set where each member is one bit and all eight bits are used.
 */
using System;

namespace ShadowSense {

	[Flags]
	public enum CompilerState : byte {
		/// <summary>
		/// Zero means no flags are set; for example, Win7Support | DebugMode is 65.
		/// </summary>
		NotSupported         = 0,
		Win7Support          = 1 << 0,
		MouseSupport         = 1 << 1,
		ReadoutProtect       = 1 << 2,
		BackgroundCalibration= 1 << 3,
		TsenseEnable         = 1 << 4,
		WatchdogEnable       = 1 << 5,
		DebugMode            = 1 << 6,
		FilterData           = 1 << 7
	}
}
