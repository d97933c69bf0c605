/*
 * Diagnostic message carrying four renderer settings: three boolean switches and an integer
 * dispatcher invoke mode.
 */
namespace Fennedor.Reactiv.Events
{
    public class DebugCameraRendererConfigEvent
    {
        /// <summary>
        /// The parameterless form leaves every property at its default, false for the flags and 0
        /// for DispatcherInvokeMode.
        /// </summary>
        public DebugCameraRendererConfigEvent() { }

        public DebugCameraRendererConfigEvent(bool useOriginalCode, int dispatcherInvokeMode, bool swapBufferInsideLock, bool useSwapCopySubresourceRegion)
        {
            UseOriginalCode = useOriginalCode;
            DispatcherInvokeMode = dispatcherInvokeMode;
            SwapBufferInsideLock = swapBufferInsideLock;
            UseSwapCopySubresourceRegion = useSwapCopySubresourceRegion;
        }

        public bool UseOriginalCode { get; }

        public int DispatcherInvokeMode { get; }

        public bool SwapBufferInsideLock { get; }

        public bool UseSwapCopySubresourceRegion { get; }
    }
}
