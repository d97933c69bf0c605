using System.Reactive;
using ReactiveUI;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog
{
    /// <summary>
    /// Error popup of the activation wizard: the text, and a link where the user can sort the
    /// problem out (empty when there is none). Closes with OK.
    /// </summary>
    public class ActivationErrorViewModel : ReactiveObject<StandardMessageBoxResult>, IDialogHostSessionRequired
    {
        private string _PopupText;
        private string _ErrorURL;

        public ActivationErrorViewModel()
        {
            CloseCommand = ReactiveCommand.Create(() => Session?.Close(StandardMessageBoxResult.OK));
        }

        public IDialogHostSession Session { get; set; }

        public string PopupText { get => _PopupText; set => this.RaiseAndSetIfChanged(ref _PopupText, value); }

        public string ErrorURL { get => _ErrorURL; set => this.RaiseAndSetIfChanged(ref _ErrorURL, value); }

        public ReactiveCommand<Unit, Unit> CloseCommand { get; }
    }
}
