using System;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// State changes a mirroring receiver reports for one sender.
    /// </summary>
    public enum ScreenMirrorNotifyType
    {
        Connected,
        Disconnected,
        VideoStarted,
        VideoStopped,
        AudioStarted,
        AudioStopped
    }

    public class ScreenMirrorNotifyEventArgs : EventArgs
    {
        public ScreenMirrorNotifyEventArgs(ScreenMirrorNotifyType notifyType)
        {
            NotifyType = notifyType;
        }

        public ScreenMirrorNotifyType NotifyType { get; }
    }

    /// <summary>
    /// The picture size and orientation of a sender, sent when its video starts or turns.
    /// </summary>
    public class ScreenMirrorInitalizeVideoEventArgs : EventArgs
    {
        public ScreenMirrorInitalizeVideoEventArgs(int pixelHeight, int pixelWidth, double physicalHeight, double physicalWidth, double screenRotation, double phoneAspect, double phoneRotation)
        {
            PixelHeight = pixelHeight;
            PixelWidth = pixelWidth;
            PhysicalHeight = physicalHeight;
            PhysicalWidth = physicalWidth;
            ScreenRotation = screenRotation;
            PhoneAspect = phoneAspect;
            PhoneRotation = phoneRotation;
        }

        public int PixelHeight { get; }

        public int PixelWidth { get; }

        public double PhysicalHeight { get; }

        public double PhysicalWidth { get; }

        public double ScreenRotation { get; }

        /// <summary>
        /// Short side over long side of the picture; the render view fills it in.
        /// </summary>
        public double PhoneAspect { get; set; }

        public double PhoneRotation { get; }

        /// <summary>
        /// The element showing the sender's picture; the render view fills it in.
        /// </summary>
        public System.Windows.Media.Visual ScreenVisual { get; set; }
    }

    public class ScreenMirrorReceiveVideoEventArgs : EventArgs
    {
        public ScreenMirrorReceiveVideoEventArgs(IntPtr surface)
        {
            Surface = surface;
        }

        public IntPtr Surface { get; }
    }

    /// <summary>
    /// One mirroring receiver (AirPlay, Google Cast or Miracast) as the app drives it.
    /// </summary>
    public interface IScreenMirrorServerApi
    {
        bool Running { get; }

        bool StartServer(string serverName);

        void CloseServer();

        bool ChangeSeverName(string serverName);

        void SetD3dImage(string ClientID, evmenia.managed.sdk.TTD3DImage image);

        /// <summary>
        /// Raised on the receiver's threads: a sender connected (client id, name), its picture started
        /// or changed (client id, width, height), a frame (client id, Direct3D surface), it left (client id).
        /// </summary>
        event Action<string, string> ClientConnected;

        event Action<string, int, int> VideoInitialized;

        event Action<string, IntPtr> VideoFrame;

        event Action<string> ClientDisconnected;
    }
}
