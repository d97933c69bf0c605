using System;

namespace evmenia.miramirror.@managed.sdk
{
    /// <summary>
    /// The senders' side of the receiver: the SDK reports senders through the callbacks set here,
    /// draws a sender's video for a window, and takes touch, pen and keys back to a sender (UIBC).
    /// Each call returns the native result code unchanged.
    /// </summary>
    public partial class MiraMirrorManagedApi
    {
        private unsafe evmenia.miramirror.sdk.MiraMirrorApi* Native => (evmenia.miramirror.sdk.MiraMirrorApi*)this.m_private_instance.ToPointer();

        /// <summary>
        /// Called on the SDK's threads: a sender connected (client id, name), its picture started or
        /// changed (client id, width, height), a frame (client id, Direct3D surface), it left (client id).
        /// </summary>
        public unsafe int SetCallback(Action<string, string> clientConnected, Action<string, int, int> videoInitialized,
            Action<string, IntPtr> videoFrame, Action<string> clientDisconnected)
            => Module1.MiraMirrorApi_SetCallback(Native, new evmenia.sdk.ReceiverCallbacks(clientConnected, videoInitialized, videoFrame, clientDisconnected));

        /// <summary>The SDK draws the client's video on a Direct3D device of this window and reports its frames.</summary>
        public unsafe int SetD3dWindow(string clientId, IntPtr window) => Module1.MiraMirrorApi_SetD3dWindow(Native, clientId, window);

        public unsafe int SendUibcTouchEvent(string clientId, ManagedEvmeniaUIBCTouch[] touches) => Module1.MiraMirrorApi_SendUibcTouchEvent(Native, clientId, touches);

        public unsafe int SendUibcPenEvent(string clientId, ManagedEvmeniaUIBCPen[] pens) => Module1.MiraMirrorApi_SendUibcPenEvent(Native, clientId, pens);

        public unsafe int SendUibcKeyboardEvent(string clientId, int hidCode, int modifiers) => Module1.MiraMirrorApi_SendUibcKeyboardEvent(Native, clientId, hidCode, modifiers);
    }
}
