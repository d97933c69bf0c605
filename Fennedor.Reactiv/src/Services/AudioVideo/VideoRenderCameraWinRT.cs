using ReactiveUI;
using Fennedor.Reactiv.Events;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Debug settings of the WinRT camera renderer, set from the main window's debug panel.
    /// SetDebugConfig sends them to the renderers as a DebugCameraRendererConfigEvent.
    /// </summary>
    public static class VideoRenderCameraWinRT
    {
        public static bool UseOriginalCode { get; set; }

        public static int DispatcherInvokeMode { get; set; }

        public static bool SwapBufferInsideLock { get; set; }

        public static bool UseSwapCopySubresourceRegion { get; set; }

        public static void SetDebugConfig()
        {
            MessageBus.Current.SendMessage(new DebugCameraRendererConfigEvent(UseOriginalCode, DispatcherInvokeMode, SwapBufferInsideLock, UseSwapCopySubresourceRegion));
        }
    }
}
