/*
 * Passes navigation-animation requests from callers to subscribers through Rx subjects and lets
 * the caller await the animation's length. Each Request method publishes a parameter struct to its
 * observable. The subject delivers it to the current subscribers synchronously, and the method
 * then waits for the given duration before the returned task completes.
 */
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System;

namespace Fennedor.Reactiv.Resources.Services
{
    public interface IApplicationMenuService
    {
        IObservable<MenuRequestParams> RequestedToSuiteLauncher { get; }
        IObservable<AnimRequestParams> RequestedToAppLobby { get; }

        Task RequestToSuiteLauncher(bool toMenu, double transitionDuration);

        Task RequestToLobbyFromAppStart(int duration);
        Task RequestToLobbyFromAppEnd(int duration);
    }

    /// <summary>
    /// Duration is in seconds; RequestToSuiteLauncher converts it to milliseconds only for its own
    /// delay.
    /// </summary>
    public struct MenuRequestParams
    {
        public MenuRequestParams(bool toMenu, double duration)
        {
            ToMenu = toMenu;
            Duration = duration;
        }
        public bool ToMenu { get; private set; }
        public double Duration { get; private set; }
    }

    /// <summary>
    /// Duration is in milliseconds and is passed unchanged to Task.Delay.
    /// </summary>
    public struct AnimRequestParams
    {
        public AnimRequestParams(TransitionState state, int duration)
        {
            State = state;
            Duration = duration;
        }
        public TransitionState State { get; private set; }
        public int Duration { get; private set; }
    }

    public enum TransitionState
    {
        Start,
        End
    }

    public class ApplicationMenuService : IApplicationMenuService, IDisposable
    {
        public const int MENU_ANIM_DUR = 1;

        private readonly Subject<MenuRequestParams> requestToSuiteLauncher = new Subject<MenuRequestParams>();
        private readonly Subject<AnimRequestParams> requestedToAppLobby = new Subject<AnimRequestParams>();

        public ApplicationMenuService()
        {
                       
        }
              

        public IObservable<MenuRequestParams> RequestedToSuiteLauncher => requestToSuiteLauncher;

        public IObservable<AnimRequestParams> RequestedToAppLobby => requestedToAppLobby;

        public async Task RequestToLobbyFromAppStart(int duration)
        {
            requestedToAppLobby.OnNext(new AnimRequestParams(TransitionState.Start, duration));
            // A duration of -1 waits forever, and any value below that makes Task.Delay throw.
            await Task.Delay(duration);
        }

        public async Task RequestToLobbyFromAppEnd(int duration)
        {
            requestedToAppLobby.OnNext(new AnimRequestParams(TransitionState.End, duration));
            await Task.Delay(duration);
        }

        public async Task RequestToSuiteLauncher(bool toMenu, double transitionDuration)
        {
            requestToSuiteLauncher.OnNext(new MenuRequestParams(toMenu, transitionDuration));
            // Seconds are turned into milliseconds and truncated: 0.75 becomes 750 ms, and 0.0009
            // becomes 0, which completes at once.
            await Task.Delay((int)(transitionDuration * 1000));
        }

        public void Dispose()
        {
            // After this, OnNext on the suite-launcher subject throws ObjectDisposedException, so
            // RequestToSuiteLauncher must not be called again.
            requestToSuiteLauncher.Dispose();
        }
    }
}
