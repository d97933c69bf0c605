using System;

namespace evmenia.airmirror.managed.sdk
{
	/// <summary>
	/// The senders' side of the receiver: the SDK reports senders through the callbacks set here
	/// and draws a sender's video for a window. Each call returns the native result code unchanged.
	/// </summary>
	public partial class AirMirrorManagedApi
	{
		private unsafe evmenia.airmirror.sdk.AirMirrorApi* Native => (evmenia.airmirror.sdk.AirMirrorApi*)m_private_instance.ToPointer();

		/// <summary>
		/// Called on the SDK's threads: a sender connected (client id, name), its picture started or
		/// changed (client id, width, height), a frame (client id, Direct3D surface), it left (client id).
		/// </summary>
		public unsafe int SetCallback(Action<string, string> clientConnected, Action<string, int, int> videoInitialized,
			Action<string, IntPtr> videoFrame, Action<string> clientDisconnected)
			=> Native->SetCallback(new evmenia.sdk.ReceiverCallbacks(clientConnected, videoInitialized, videoFrame, clientDisconnected));

		/// <summary>The SDK draws the client's video on a Direct3D device of this window and reports its frames.</summary>
		public unsafe int SetD3dWindow(string clientId, IntPtr window) => Native->SetD3dWindow(clientId, window);
	}
}
