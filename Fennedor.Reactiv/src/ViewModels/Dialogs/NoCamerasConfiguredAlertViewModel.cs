using System.Reactive;
using System.Reactive.Disposables;
using ReactiveUI;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    /// <summary>
    /// Tells that no presentation camera is set up. OK closes with OK (the caller then opens the
    /// camera settings), Cancel closes with Cancel.
    /// </summary>
    public class NoCamerasConfiguredAlertViewModel : ReactiveObject<StandardMessageBoxResult>, IDialogHostSessionRequired
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public NoCamerasConfiguredAlertViewModel()
        {
            OkCommand = ReactiveCommand.Create(() =>
            {
                Session?.Close(StandardMessageBoxResult.OK);
            }).DisposeWith(disposables);

            CancelCommand = ReactiveCommand.Create(() =>
            {
                Session?.Close(StandardMessageBoxResult.Cancel);
            }).DisposeWith(disposables);
        }

        public IDialogHostSession Session { get; set; }

        public ReactiveCommand<Unit, Unit> OkCommand { get; }

        public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    }
}
