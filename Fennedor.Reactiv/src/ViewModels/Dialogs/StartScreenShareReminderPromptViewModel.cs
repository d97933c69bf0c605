using System.Reactive;
using System.Reactive.Disposables;
using ReactiveUI;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    /// <summary>
    /// The prompt that reminds how to share the screen into a meeting (hotkeys, Zoom and Teams
    /// buttons). With showMeetingButtons the Zoom/Teams section is shown. OK closes it with OK.
    /// </summary>
    public class StartScreenShareReminderPromptViewModel : ReactiveObject<StandardMessageBoxResult>, IDialogHostSessionRequired
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public StartScreenShareReminderPromptViewModel(bool showMeetingButtons)
        {
            ShowMeetingButtons = showMeetingButtons;

            OkCommand = ReactiveCommand.Create(() =>
            {
                Session?.Close(StandardMessageBoxResult.OK);
            }).DisposeWith(disposables);
        }

        public IDialogHostSession Session { get; set; }

        public bool ShowMeetingButtons { get; }

        public ReactiveCommand<Unit, Unit> OkCommand { get; }
    }
}
