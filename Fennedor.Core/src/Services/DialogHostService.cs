/*
 * Shows view models as MaterialDesign DialogHost dialogs. It sends a DialogHostServiceRequest
 * through the IDialogHostRequestService found with Splat, then waits on that request for the value
 * the dialog closed with. DialogHostServiceHandler does the UI work: inside UIThreadHelper.Run it
 * wraps a view for the view model in a Viewbox and shows it on the host from DialogHostLocator. It
 * then awaits the close result and tears the content down. View models can take part through
 * optional interfaces: they can receive a session wrapper when the dialog opens and can veto
 * closing. An optional ForceClose observable closes the open dialog with the request's abort
 * result.
 */
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Splat;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.ViewModels;
using Fennedor.Views;

namespace Fennedor.Services
{
    public class DialogHostService : IDialogHostService
    {
        /// <summary>
        /// Written from the pool thread in ShowDialogCoreAsync. It becomes true once the request is
        /// queued and false when its result has been read.
        /// </summary>
        public bool DialogOpen { get; private set; }

        public TResult ShowDialog<TResult>(IReactiveObject<TResult> viewModel)
        {
            // The explicit type arguments are needed because a null contract name gives the
            // compiler no type to infer the string parameter from.
            return ASyncHelper.ToSyncFunc<object, string, TResult>(ShowDialogCoreAsync<TResult>, viewModel, null);
        }

        public TResult ShowDialog<TResult>(IReactiveObject<TResult> viewModel, string contractName)
        {
            return ASyncHelper.ToSyncFunc(ShowDialogCoreAsync<TResult>, viewModel, contractName);
        }

        public TResult ShowDialog<TResult>(object viewModel)
        {
            return ASyncHelper.ToSyncFunc<object, string, TResult>(ShowDialogCoreAsync<TResult>, viewModel, null);
        }

        public TResult ShowDialog<TResult>(object viewModel, string contractName)
        {
            return ASyncHelper.ToSyncFunc(ShowDialogCoreAsync<TResult>, viewModel, contractName);
        }

        /// <summary>
        /// The async overloads call the core method directly. The IReactiveObject&lt;TResult&gt;
        /// forms only let the compiler infer TResult from the view model.
        /// </summary>
        public Task<TResult> ShowDialogAsync<TResult>(IReactiveObject<TResult> viewModel)
        {
            return ShowDialogCoreAsync<TResult>(viewModel, null);
        }

        public Task<TResult> ShowDialogAsync<TResult>(IReactiveObject<TResult> viewModel, string contractName)
        {
            return ShowDialogCoreAsync<TResult>(viewModel, contractName);
        }

        public Task<TResult> ShowDialogAsync<TResult>(object viewModel)
        {
            return ShowDialogCoreAsync<TResult>(viewModel, null);
        }

        public Task<TResult> ShowDialogAsync<TResult>(object viewModel, string contractName)
        {
            return ShowDialogCoreAsync<TResult>(viewModel, contractName);
        }

        /// <summary>
        /// CreateDialog calls this for every dialog it builds. A one-shot DialogOpened handler
        /// moves keyboard focus to the host and then removes itself. A PreviewKeyUp handler on the
        /// host's window closes the dialog on Escape, or on Return for standard message boxes.
        /// </summary>
        public static void SetupKeyboardFocus(DialogHost dialogHost)
        {
            DialogOpenedEventHandler? dHandler = null;
            dHandler = (object o, DialogOpenedEventArgs e) =>
            {
                dialogHost.Focus();
                System.Windows.Input.Keyboard.Focus(dialogHost);
                // Removing itself keeps later DialogOpened events from rerunning this closure for
                // dialogs it was not set up for.
                dialogHost.DialogOpened -= dHandler;
            };
            dialogHost.DialogOpened += dHandler;

            var w = System.Windows.Window.GetWindow(dialogHost);

            KeyEventHandler? handler = null;
            handler = (object o, KeyEventArgs e) =>
            {
                // Key-up handlers stay on the window after a dialog closes by any route other than
                // Return. This check keeps them from acting while no dialog is open.
                if (!dialogHost.IsOpen)
                {
                    return;
                }

                if (e.Key == Key.Escape)
                {
                    dialogHost.CurrentSession?.Close();
                }
                else if (e.Key == Key.Return)
                {
                    // Return confirms only standard message boxes, using the affirmative button of
                    // their set: OK for OK and OKCancel, Yes for YesNo and YesNoCheckMarkAndX. Any
                    // other content or button set leaves v null, so the key is not marked handled
                    // and the dialog stays open.
                    object? v = null;
                    if (dialogHost.DialogContent is StandardMessageBoxView view)
                    {
                        if (view.DataContext is StandardMessageBoxViewModel vm)
                        {
                            switch (vm.Button)
                            {
                                case StandardMessageBoxButton.OK:
                                    v = StandardMessageBoxResult.OK;
                                    break;
                                case StandardMessageBoxButton.OKCancel:
                                    v = StandardMessageBoxResult.OK;
                                    break;
                                case StandardMessageBoxButton.YesNo:
                                    v = StandardMessageBoxResult.Yes;
                                    break;
                                case StandardMessageBoxButton.YesNoCheckMarkAndX:
                                    v = StandardMessageBoxResult.Yes;
                                    break;
                            }
                        }
                    }

                    if (v != null)
                    {
                        e.Handled = true;
                        // Only this path detaches the handler, just before closing with the chosen
                        // value.
                        w.PreviewKeyUp -= handler;
                        dialogHost.CurrentSession?.Close(v);
                    }
                }
            };
            w.PreviewKeyUp += handler;
        }

        /// <summary>
        /// Runs on a pool thread because TryGetResult blocks until the handler has finished the
        /// dialog. The result becomes a TResult only through a type test; a null or a value of
        /// another type yields default(TResult). For example, with TResult bool an abort result of
        /// boxed false returns false, and a string result with TResult int returns 0.
        /// </summary>
        private Task<TResult> ShowDialogCoreAsync<TResult>(object viewModel, string? contractName)
        {
            return Task.Run(() =>
            {
                var ds = Locator.Current.GetService<IDialogHostRequestService>();
                // The using disposes the request, and its wait handle, only after the result has
                // been read.
                using (var request = new DialogHostServiceRequest(viewModel, contractName))
                {
                    // StartRequest throws if no handler is registered for
                    // DialogHostServiceRequest, and that exception faults the returned task.
                    ds.StartRequest(request);
                    DialogOpen = true;
                    // TryGetResult rethrows, wrapped, any exception the handler stored, which also
                    // faults the returned task.
                    if (request.TryGetResult(out var result))
                    {
                        if (result is TResult r)
                        {
                            DialogOpen = false;
                            return r;
                        }
                    }
                    DialogOpen = false;
                    return default(TResult);
                }
            });
        }
    }

    /// <summary>
    /// The request service calls this handler for DialogHostServiceRequest. It creates, awaits and
    /// removes the dialog for one request and stores the outcome on the request.
    /// </summary>
    internal class DialogHostServiceHandler : DialogHostRequestServiceHandler<DialogHostServiceRequest>
    {
        /// <summary>
        /// Carries what DestroyDialog must undo. A default value has a null DialogHost, Task and
        /// subscription, which DestroyDialog treats as nothing to undo.
        /// </summary>
        private struct DialogHostCreateResult
        {
            public object View;
            public DialogHost DialogHost;
            public Task<object> Task;
            public IDisposable? DisposeForceClose;

            public DialogHostCreateResult(object view, DialogHost dialogHost, Task<object> task, IDisposable? disposeForceClose)
            {
                View = view;
                DialogHost = dialogHost;
                Task = task;
                DisposeForceClose = disposeForceClose;
            }
        }

        public override Task Process(DialogHostServiceRequest request, CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                DialogHostCreateResult dialog = default(DialogHostCreateResult);
                try
                {
                    // When DialogHostLocator.BypassDialogs is set, no UI is created and the
                    // request is completed with its abort result, the same value a cancelled
                    // dialog produces.
                    if (!DialogHostLocator.BypassDialogs)
                    {
                        dialog = CreateDialog(request);
                        if (dialog.Task != null)
                        {
                            // The dialog task completes with the value passed to the session's
                            // Close. That value becomes the request's result unchanged, and
                            // ShowDialogCoreAsync then tests it against TResult.
                            var result = await dialog.Task;
                            request.SetResult(result);
                            return;
                        }
                    }

                    request.SetAbortResult();
                }
                catch (OperationCanceledException)
                {
                    request.SetAbortResult();
                }
                catch (Exception ex)
                {
                    request.SetException(ex);
                }
                finally
                {
                    // Runs on every path, including bypass where dialog is still default, so a
                    // shown dialog is hidden and its ForceClose subscription released.
                    DestroyDialog(ref dialog);
                }
            }).ContinueWith(t =>
            {
                request.SetAbortResult();
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Everything here runs inside UIThreadHelper.Run because it creates and shows WPF
        /// elements, which are tied to the dispatcher thread. It returns as soon as the dialog is
        /// shown; the returned Task completes when the dialog closes.
        /// </summary>
        private DialogHostCreateResult CreateDialog(DialogHostServiceRequest request)
        {
            return UIThreadHelper.Run(() =>
            {
                var dialogHost = DialogHostLocator.GetDialogHost();
                if (dialogHost == null)
                {
                    // Process catches this and stores it on the request, so the caller sees it
                    // wrapped when reading the result.
                    throw new NullReferenceException(nameof(dialogHost));
                }

                DialogHostService.SetupKeyboardFocus(dialogHost);

                var dhs = request.ViewModel as IDialogHostSessionRequired;
                var dhc = request.ViewModel as IDialogHostClosing;

                object content;
                // NeedsViewModelViewHost chooses the hosting control. It is either a
                // ViewModelViewHost given the view model and contract, or a ContentControl whose
                // Content is the view model itself.
                if (ViewModelHelper.NeedsViewModelViewHost(request.ViewModel, request.ContractName))
                {
                    content = new Fennedor.Controls.ViewModelViewHost
                    {
                        // Global DialogHost Margin will clear the Margin set by some Views setting Margin like MessageBoxView.
                        Margin = new System.Windows.Thickness(0, 0, 0, 0),
                        Padding = new System.Windows.Thickness(0, 0, 0, 0),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                        VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                        VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch,
                        ViewModel = request.ViewModel,
                        ViewContract = request.ContractName,
                        Background = Brushes.Transparent
                    };
                }
                else
                {
                    content = new ContentControl
                    {
                        // Global DialogHost Margin will clear the Margin set by some Views setting Margin like MessageBoxView.
                        Margin = new System.Windows.Thickness(0, 0, 0, 0),
                        Padding = new System.Windows.Thickness(0, 0, 0, 0),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                        VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                        VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch,
                        Content = request.ViewModel,
                        Background = Brushes.Transparent
                    };
                }

                // The Viewbox centers the content and scales it into the space the host gives it.
                var view = new Viewbox
                {
                    // Global DialogHost Margin will clear the Margin set by some Views setting Margin like MessageBoxView
                    Margin = new System.Windows.Thickness(0, 0, 0, 0),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Child = (System.Windows.UIElement)content,
                };
                // These one-way bindings copy the content's Width and Height onto the Viewbox, so
                // an explicit size on the content also sizes the box. An unset size stays NaN,
                // which leaves the box sized automatically.
                view.SetBinding(System.Windows.FrameworkElement.WidthProperty,
                                    new Binding("Width") { Source = content, Mode = BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                view.SetBinding(System.Windows.FrameworkElement.HeightProperty,
                                    new Binding("Height") { Source = content, Mode = BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

                // Filled in by the opened callback. Until then, a ForceClose emission finds no
                // session and closes nothing.
                DialogSession? session = null;

                // ForceClose is optional. Each emission, observed on the main-thread scheduler,
                // closes the current session with the request's abort result, and any exception is
                // swallowed so none escapes into the Rx pipeline.
                var disposeForceClose = DialogHostLocator.ForceClose?.ObserveOn(RxApp.MainThreadScheduler).Subscribe(x =>
                {
                    try
                    {
                        request.GetAbortResult();
                        session?.Close(request.GetAbortResult());
                    }
                    catch (Exception)
                    {
                    }
                });

                // The host stays hidden while ShowDialog is called and is made visible right
                // after. DestroyDialog hides it again when the dialog ends.
                dialogHost.Visibility = System.Windows.Visibility.Hidden;
                var task = DialogHostEx.ShowDialog(dialogHost, view, (object sender, DialogOpenedEventArgs args) =>
                {
                    session = args.Session;
                    // A view model that asks for the session gets a DialogHostSession wrapper,
                    // through which it can close the dialog or swap its content.
                    if (dhs != null)
                    {
                        dhs.Session = new DialogHostSession(args.Session);
                    }
                }, (object sender, DialogClosingEventArgs args) =>
                {
                    // The veto is checked only if the close was not already cancelled. A view
                    // model whose CanClose is false keeps the dialog open.
                    if (args.IsCancelled == false)
                    {
                        if (dhc != null)
                        {
                            if (dhc.CanClose == false)
                            {
                                args.Cancel();
                            }
                        }
                    }
                });

                dialogHost.Visibility = System.Windows.Visibility.Visible;
                return new DialogHostCreateResult(view, dialogHost, task, disposeForceClose);
            });
        }

        /// <summary>
        /// Hides the host and clears its content inside UIThreadHelper.Run, then disposes the
        /// ForceClose subscription. A default dialog, from bypass or a failed CreateDialog, skips
        /// both steps.
        /// </summary>
        private void DestroyDialog(ref DialogHostCreateResult dialog)
        {
            var dialogHost = dialog.DialogHost;
            if (dialogHost != null)
            {
                UIThreadHelper.Run(() =>
                {
                    dialogHost.Visibility = System.Windows.Visibility.Hidden;
                    dialogHost.DialogContent = null;
                });
            }

            var disposeForceClose = dialog.DisposeForceClose;
            if (disposeForceClose != null)
            {
                disposeForceClose.Dispose();
            }
        }
    }

    /// <summary>
    /// A thin wrapper handed to view models. Both Close overloads swallow InvalidOperationException
    /// from the session, while UpdateContent lets every exception through.
    /// </summary>
    internal class DialogHostSession : IDialogHostSession
    {
        private DialogSession session;

        public DialogHostSession(DialogSession s)
        {
            this.session = s;
        }

        public bool IsEnded => session.IsEnded;

        public object Content => session.Content;

        public void Close()
        {
            try
            {
                session.Close();
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void Close(object parameter)
        {
            try
            {
                session.Close(parameter);
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void UpdateContent(object content)
        {
            session.UpdateContent(content);
        }
    }

    internal class DialogHostServiceRequest : DialogHostRequestServiceRequest<object>
    {
        /// <summary>
        /// The view model is required; the contract name may be null.
        /// </summary>
        public DialogHostServiceRequest(object viewModel, string? contractName)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }
            ViewModel = viewModel;
            ContractName = contractName;
        }

        public object? ViewModel { get; private set; }

        public string? ContractName { get; }

        /// <summary>
        /// Derives the value returned by a cancelled, bypassed or force-closed dialog from the
        /// first IReactiveObject&lt;T&gt; interface that GetInterfaces reports. An enum T carrying
        /// DefaultValueAttribute yields that attribute's value. Any other value type, including an
        /// enum without the attribute, yields its default instance; for example, int gives a boxed
        /// 0 and bool gives false. A reference type T, or no such interface, yields null.
        /// </summary>
        public override object? GetAbortResult()
        {
            if (ViewModel != null)
            {
                var interfaces = ViewModel.GetType().GetInterfaces();
                var iface = interfaces.Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IReactiveObject<>)).FirstOrDefault();
                if (iface != null)
                {
                    var targ = iface.GetGenericArguments()[0];
                    if (targ.IsEnum)
                    {
                        // The attribute is read from the enum type itself, not from its members.
                        var value = targ.GetCustomAttributes(typeof(System.ComponentModel.DefaultValueAttribute), false).FirstOrDefault() as System.ComponentModel.DefaultValueAttribute;
                        if (value != null)
                        {
                            return value.Value;
                        }
                    }
                    if (targ.IsValueType)
                    {
                        return Activator.CreateInstance(targ);
                    }
                }
            }

            return null;
        }

        public override void Dispose()
        {
            // After disposal ViewModel is null, so a later GetAbortResult returns null.
            ViewModel = null;
            base.Dispose();
        }
    }
}
