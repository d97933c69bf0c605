using System;
namespace evmenia.googlemirror.@managed
{
    namespace sdk {
        /// <summary>
        /// The senders' side of the receiver: the SDK reports senders through the callbacks set here
        /// and draws a sender's video for a window. Each call returns the native result code unchanged.
        /// </summary>
        public partial class GoogleMirrorManagedApi {
            private unsafe evmenia.googlemirror.sdk.GoogleMirrorApi* Native => (evmenia.googlemirror.sdk.GoogleMirrorApi*)m_private_instance.ToPointer();

            /// <summary>
            /// Called on the SDK's threads: a sender connected (client id, name), its picture started or
            /// changed (client id, width, height), a frame (client id, Direct3D surface), it left (client id).
            /// </summary>
            public unsafe Int32 SetCallback(Action<string, string> clientConnected, Action<string, int, int> videoInitialized,
                Action<string, IntPtr> videoFrame, Action<string> clientDisconnected)
                => Module1.SetCallback(Native, new evmenia.sdk.ReceiverCallbacks(clientConnected, videoInitialized, videoFrame, clientDisconnected));

            /// <summary>The SDK draws the client's video on a Direct3D device of this window and reports its frames.</summary>
            public unsafe Int32 SetD3dWindow(string clientId, IntPtr window) => Module1.SetD3dWindow(Native, clientId, window);
        };
    };
};
