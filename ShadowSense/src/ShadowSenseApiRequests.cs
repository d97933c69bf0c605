/*
 * Contracts for API requests and their handlers.
 */
using System.Threading.Tasks;
using ShadowSense.Helpers;
using System;

namespace ShadowSense {

	/// <summary>
	/// A request can be completed with an exception or as canceled, and it is disposable.
	/// </summary>
	internal interface IShadowSenseApiRequest : IDisposable {
		void SetException(Exception ex);
		void SetCanceled();
	}

	/// <summary>
	/// A handler reports the request Type it accepts and validates or asynchronously processes a
	/// request for a device.
	/// </summary>
	internal interface IShadowSenseApiRequestHandler {
		Type RequestType { get; }
		void Validate(ShadowSenseDevice device, IShadowSenseApiRequest request);
		Task Process(ShadowSenseDevice device, IShadowSenseApiRequest request);
	}
}
