/*
 * Queues message boxes as requests and shows each one on a DialogHost. A handler runs each request
 * on the thread pool. If dialogs are bypassed, it answers at once. Otherwise it builds the view
 * model, the view and the dialog on the UI thread and awaits the dialog's close parameter. It then
 * maps that parameter to the request's result type and completes the request. Cleanup always
 * clears the host's content and disposes the view model. The concrete handlers supply only the
 * view model, the view, the session wiring and the default result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MaterialDesignThemes.Wpf;
using Fennedor.Helpers;
using Fennedor.ViewModels;
using Fennedor.Views;

namespace Fennedor.Services
{
    /// <summary>
    /// A standard message box waiting in the dialog queue.
    /// </summary>
    public class StandardMessageBoxServiceRequest : DialogHostRequestServiceRequest<StandardMessageBoxResult>
    {
        /// <summary>
        /// All values are stored unchanged and passed to the view model by the handler; nothing is
        /// checked here.
        /// </summary>
        public StandardMessageBoxServiceRequest(string messageBoxText, string caption, StandardMessageBoxButton button, StandardMessageBoxImage image, StandardMessageBoxResult defaultResult, bool useIcons)
        {
            MessageBoxText = messageBoxText;
            Caption = caption;
            Button = button;
            Image = image;
            DefaultResult = defaultResult;
            UseIcons = useIcons;
        }

        public string MessageBoxText { get; }
        public string Caption { get; }
        public StandardMessageBoxButton Button { get; }
        public StandardMessageBoxImage Image { get; }
        public StandardMessageBoxResult DefaultResult { get; }
        public bool UseIcons { get; }

        /// <summary>
        /// Abort, not None, so an aborted box can be told apart from the unset default.
        /// </summary>
        public override StandardMessageBoxResult GetAbortResult() => StandardMessageBoxResult.Abort;
    }

    /// <summary>
    /// A custom message box (up to four captioned buttons) waiting in the dialog queue.
    /// </summary>
    public class CustomMessageBoxServiceRequest : DialogHostRequestServiceRequest<CustomMessageBoxResult>
    {
        /// <summary>
        /// The button captions are stored as given; the view model decides how each caption is
        /// shown.
        /// </summary>
        public CustomMessageBoxServiceRequest(string messageBoxText, string caption, string buttonText1, string buttonText2, string buttonText3, string buttonText4, CustomMessageBoxImage image, CustomMessageBoxResult defaultResult)
        {
            MessageBoxText = messageBoxText;
            Caption = caption;
            ButtonText1 = buttonText1;
            ButtonText2 = buttonText2;
            ButtonText3 = buttonText3;
            ButtonText4 = buttonText4;
            Image = image;
            DefaultResult = defaultResult;
        }

        public string MessageBoxText { get; }
        public string Caption { get; }
        public string ButtonText1 { get; }
        public string ButtonText2 { get; }
        public string ButtonText3 { get; }
        public string ButtonText4 { get; }
        public CustomMessageBoxImage Image { get; }
        public CustomMessageBoxResult DefaultResult { get; }

        public override CustomMessageBoxResult GetAbortResult() => CustomMessageBoxResult.Abort;
    }

    /// <summary>
    /// Shows a queued message box on the window's DialogHost and completes the request with the
    /// button chosen; closing without a result (Escape) gives the default result. With dialogs
    /// bypassed nothing is shown and the request ends at once.
    /// </summary>
    internal abstract class MessageBoxServiceHandler<TRequest, TResult, TViewModel> : DialogHostRequestServiceHandler<TRequest>
        where TRequest : DialogHostRequestServiceRequest<TResult>
        where TViewModel : IDisposable
    {
        /// <summary>
        /// The whole body runs inside Task.Run, and every exception is caught and routed to the
        /// request, so a caller learns the outcome through the request.
        /// </summary>
        public override Task Process(TRequest request, CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                DialogHost dialogHost = null;
                TViewModel viewModel = default(TViewModel);
                try
                {
                    // The bypass check comes before any UI work, so dialogHost stays null and the
                    // finally block has nothing to clear.
                    if (DialogHostLocator.BypassDialogs)
                    {
                        SetBypassResult(request);
                        return;
                    }

                    // The host lookup, the view model and the view are created on the UI thread
                    // because WPF objects belong to the thread that creates them. dialogHost and
                    // viewModel are assigned inside so the finally block can clean them up.
                    var task = UIThreadHelper.Run(() =>
                    {
                        dialogHost = DialogHostLocator.GetDialogHost();
                        DialogHostService.SetupKeyboardFocus(dialogHost);
                        viewModel = CreateViewModel(request);
                        var view = CreateView(viewModel);
                        var vm = viewModel;
                        // The opened handler gives the view model its DialogSession so its buttons
                        // can close the dialog with a result; no closing handler is passed.
                        return DialogHostEx.ShowDialog(dialogHost, view, (sender, args) => SetSession(vm, args.Session), null);
                    });

                    var result = await task;
                    // A close parameter of type TResult is used as given. A null or other-typed
                    // parameter, such as a close through Escape, falls back to the default: a
                    // boxed StandardMessageBoxResult.Yes gives Yes, while null gives
                    // request.DefaultResult.
                    request.SetResult(result is TResult r ? r : DefaultResult(request));
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the request with its abort result instead of an exception.
                    request.SetAbortResult();
                }
                catch (Exception ex)
                {
                    // Any other failure is stored on the request, not rethrown from the Task.Run
                    // body.
                    request.SetException(ex);
                }
                finally
                {
                    if (dialogHost != null)
                    {
                        // DialogContent is a dependency property, so it is cleared through the UI
                        // thread.
                        UIThreadHelper.Run(() => dialogHost.DialogContent = null);
                    }
                    // viewModel is still null (default) if creation never ran or failed, and ?.
                    // then skips disposal.
                    viewModel?.Dispose();
                }
            }).ContinueWith(t => request.SetAbortResult(), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Called on the UI thread, before the view is created.
        /// </summary>
        protected abstract TViewModel CreateViewModel(TRequest request);

        protected abstract object CreateView(TViewModel viewModel);

        protected abstract void SetSession(TViewModel viewModel, DialogSession session);

        /// <summary>
        /// Used whenever the dialog closes without a TResult parameter.
        /// </summary>
        protected abstract TResult DefaultResult(TRequest request);

        /// <summary>
        /// By default a bypassed box ends through SetAbortResult; the standard handler overrides
        /// this.
        /// </summary>
        protected virtual void SetBypassResult(TRequest request) => request.SetAbortResult();
    }

    /// <summary>
    /// Passes every request field to the view model; the view model keeps the session to close the
    /// box itself.
    /// </summary>
    internal class StandardMessageBoxServiceHandler : MessageBoxServiceHandler<StandardMessageBoxServiceRequest, StandardMessageBoxResult, StandardMessageBoxViewModel>
    {
        protected override StandardMessageBoxViewModel CreateViewModel(StandardMessageBoxServiceRequest r)
            => new StandardMessageBoxViewModel(r.MessageBoxText, r.Caption, r.Button, r.Image, r.DefaultResult, r.UseIcons);

        protected override object CreateView(StandardMessageBoxViewModel viewModel) => new StandardMessageBoxView { ViewModel = viewModel };

        protected override void SetSession(StandardMessageBoxViewModel viewModel, DialogSession session) => viewModel.Session = session;

        protected override StandardMessageBoxResult DefaultResult(StandardMessageBoxServiceRequest request) => request.DefaultResult;

        /// <summary>Bypassed boxes answer what DialogHostLocator.BypassStandardMessageBoxResult says.</summary>
        protected override void SetBypassResult(StandardMessageBoxServiceRequest request) => request.SetResult(DialogHostLocator.BypassStandardMessageBoxResult);
    }

    /// <summary>
    /// Keeps the base bypass behaviour, so a bypassed custom box ends through SetAbortResult.
    /// </summary>
    internal class CustomMessageBoxServiceHandler : MessageBoxServiceHandler<CustomMessageBoxServiceRequest, CustomMessageBoxResult, CustomMessageBoxViewModel>
    {
        protected override CustomMessageBoxViewModel CreateViewModel(CustomMessageBoxServiceRequest r)
            => new CustomMessageBoxViewModel(r.MessageBoxText, r.Caption, r.ButtonText1, r.ButtonText2, r.ButtonText3, r.ButtonText4, r.Image, r.DefaultResult);

        protected override object CreateView(CustomMessageBoxViewModel viewModel) => new CustomMessageBoxView { ViewModel = viewModel };

        protected override void SetSession(CustomMessageBoxViewModel viewModel, DialogSession session) => viewModel.Session = session;

        protected override CustomMessageBoxResult DefaultResult(CustomMessageBoxServiceRequest request) => request.DefaultResult;
    }
}
