using System;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;

namespace Fennedor.Services
{
    /// <summary>
    /// Shows a view model in its own window (WindowHostView), modeless or as a modal dialog with a result.
    /// </summary>
    public interface IWindowHostService
    {
        System.Windows.WindowStartupLocation StartupLocation { get; set; }

        IObservable<Unit> ForceClose { get; set; }

        IWindowHostSession GetSession(WindowHostSettings settings, IReactiveObject ownerViewModel, IReactiveObject viewModel);

        void Show(IReactiveObject viewModel);
        void Show(IReactiveObject viewModel, string contractName);
        void Show(WindowHostSettings settings, IReactiveObject viewModel);
        void Show(WindowHostSettings settings, IReactiveObject viewModel, string contractName);
        void Show(IReactiveObject ownerViewModel, IReactiveObject viewModel);
        void Show(IReactiveObject ownerViewModel, IReactiveObject viewModel, string contractName);
        void Show(WindowHostSettings settings, IReactiveObject ownerViewModel, IReactiveObject viewModel);
        void Show(WindowHostSettings settings, IReactiveObject ownerViewModel, IReactiveObject viewModel, string contractName);

        Task ShowAsync(IReactiveObject viewModel);
        Task ShowAsync(IReactiveObject viewModel, string contractName);
        Task ShowAsync(WindowHostSettings settings, IReactiveObject viewModel);
        Task ShowAsync(WindowHostSettings settings, IReactiveObject viewModel, string contractName);
        Task ShowAsync(IReactiveObject ownerViewModel, IReactiveObject viewModel);
        Task ShowAsync(IReactiveObject ownerViewModel, IReactiveObject viewModel, string contractName);
        Task ShowAsync(WindowHostSettings settings, IReactiveObject ownerViewModel, IReactiveObject viewModel);
        Task ShowAsync(WindowHostSettings settings, IReactiveObject ownerViewModel, IReactiveObject viewModel, string contractName);

        TResult ShowDialog<TResult>(IReactiveObject<TResult> viewModel);
        TResult ShowDialog<TResult>(IReactiveObject<TResult> viewModel, string contractName);
        TResult ShowDialog<TResult>(WindowHostSettings settings, IReactiveObject<TResult> viewModel);
        TResult ShowDialog<TResult>(WindowHostSettings settings, IReactiveObject<TResult> viewModel, string contractName);
        TResult ShowDialog<TResult>(IReactiveObject ownerViewModel, IReactiveObject<TResult> viewModel);
        TResult ShowDialog<TResult>(IReactiveObject ownerViewModel, IReactiveObject<TResult> viewModel, string contractName);
        TResult ShowDialog<TResult>(WindowHostSettings settings, IReactiveObject ownerViewModel, IReactiveObject<TResult> viewModel);
        TResult ShowDialog<TResult>(WindowHostSettings settings, IReactiveObject ownerViewModel, IReactiveObject<TResult> viewModel, string contractName);

        Task<TResult> ShowDialogAsync<TResult>(IReactiveObject<TResult> viewModel);
        Task<TResult> ShowDialogAsync<TResult>(IReactiveObject<TResult> viewModel, string contractName);
        Task<TResult> ShowDialogAsync<TResult>(WindowHostSettings settings, IReactiveObject<TResult> viewModel);
        Task<TResult> ShowDialogAsync<TResult>(WindowHostSettings settings, IReactiveObject<TResult> viewModel, string contractName);
        Task<TResult> ShowDialogAsync<TResult>(IReactiveObject ownerViewModel, IReactiveObject<TResult> viewModel);
        Task<TResult> ShowDialogAsync<TResult>(IReactiveObject ownerViewModel, IReactiveObject<TResult> viewModel, string contractName);
        Task<TResult> ShowDialogAsync<TResult>(WindowHostSettings settings, IReactiveObject ownerViewModel, IReactiveObject<TResult> viewModel);
        Task<TResult> ShowDialogAsync<TResult>(WindowHostSettings settings, IReactiveObject ownerViewModel, IReactiveObject<TResult> viewModel, string contractName);
    }

    /// <summary>
    /// A hosted window, handed to a view model that implements IWindowHostSessionRequired.
    /// </summary>
    public interface IWindowHostSession
    {
        bool IsClosed { get; }
        bool IsFullscreen { get; }
        bool IsNormal { get; }
        bool IsMaximixed { get; }
        bool IsMinimized { get; }

        void Show();
        Task ShowDialogAsync();
        void Hide();
        void Activate();
        void FocusToControl(string controlName);
        void Close();
        void Close(object parameter);
        void Minimize();
        void Maximize();
        void Restore();
        void Fullscreen();
        void MoveToScreen(int screenId);
    }

    public interface IWindowHostSessionRequired
    {
        IWindowHostSession Session { get; set; }
    }

    /// <summary>
    /// Gives the hosted view model the window, so it can track where it is.
    /// </summary>
    public interface IWindowHostTrackingRequired
    {
        WindowHostTracking Tracking { get; set; }
    }

    /// <summary>
    /// Asked before the window closes; returning false keeps it open.
    /// </summary>
    public interface IWindowHostClosing
    {
        bool Closing();
    }

    /// <summary>
    /// Told after the window has closed.
    /// </summary>
    public interface IWindowHostClosed
    {
        void Closed();
    }

    /// <summary>
    /// A hosted view model that stays open on a forced close and closes itself.
    /// </summary>
    public interface IDisallowAutoWindowClose
    {
    }

    /// <summary>
    /// Application-wide settings for hosted windows.
    /// </summary>
    public interface IWindowHostInteractionSettings
    {
        bool DisableTitleBarDoubleClickMaximizeOnOwnedWindows { get; }

        bool AnchorMessageBoxesToLastClick { get; }
    }
}

namespace Fennedor.Services
{
    /// <summary>
    /// A hosted view model that tells, as an observable, whether its window may close now.
    /// </summary>
    public interface IWindowHostCanClose
    {
        System.IObservable<bool> CanClose { get; }
    }
}
