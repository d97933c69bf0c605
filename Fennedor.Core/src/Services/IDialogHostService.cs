using System.Threading.Tasks;

namespace Fennedor.Services
{
    /// <summary>
    /// Shows a view model as an in-window dialog (on the window's DialogHost) and returns its result.
    /// </summary>
    public interface IDialogHostService
    {
        bool DialogOpen { get; }

        TResult ShowDialog<TResult>(IReactiveObject<TResult> viewModel);

        TResult ShowDialog<TResult>(IReactiveObject<TResult> viewModel, string contractName);

        TResult ShowDialog<TResult>(object viewModel);

        TResult ShowDialog<TResult>(object viewModel, string contractName);

        Task<TResult> ShowDialogAsync<TResult>(IReactiveObject<TResult> viewModel);

        Task<TResult> ShowDialogAsync<TResult>(IReactiveObject<TResult> viewModel, string contractName);

        Task<TResult> ShowDialogAsync<TResult>(object viewModel);

        Task<TResult> ShowDialogAsync<TResult>(object viewModel, string contractName);
    }

    /// <summary>
    /// The open dialog, handed to a view model that implements IDialogHostSessionRequired.
    /// </summary>
    public interface IDialogHostSession
    {
        bool IsEnded { get; }

        object Content { get; }

        void Close();

        void Close(object parameter);

        void UpdateContent(object content);
    }

    /// <summary>
    /// A dialog view model that wants its session, so it can close itself with a result.
    /// </summary>
    public interface IDialogHostSessionRequired
    {
        IDialogHostSession Session { get; set; }
    }

    /// <summary>
    /// A dialog view model that can veto closing while CanClose is false.
    /// </summary>
    public interface IDialogHostClosing
    {
        bool CanClose { get; }
    }

    /// <summary>
    /// Queue of dialog requests processed one at a time.
    /// </summary>
    public interface IDialogHostRequestService
    {
        void StartRequest(IDialogHostRequestServiceRequest request);
    }
}
