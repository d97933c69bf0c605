using System;
using System.Threading.Tasks;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Why the application is closing; passed to every shutdown callback.
    /// </summary>
    public enum ShutdownState
    {
        Normal,
        Exit,
        Shutdown,
        UpdatingApplication,
        PauseKioskMode,
    }

    /// <summary>
    /// Runs the registered callbacks, then shuts the application down (ApplicationShutdownService).
    /// </summary>
    public interface IApplicationShutdownService
    {
        bool IsShuttingDown { get; }

        void RegisterShutdownCallbackAsync(Func<ShutdownState, Task> callback);

        void RegisterShutdownCallback(Action<ShutdownState> callback);

        void RequestShutDown(ShutdownState state = ShutdownState.Normal);
    }
}
