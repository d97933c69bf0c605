using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Models;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The meeting reminder flyout (ReminderView in the shell). O365CalendarSettingsViewModel
    /// fills CurrentReminders (meetings in the reminder window, one per event) and
    /// ShownReminders (what the flyout lists) and sets Show. Postpone hides the flyout and
    /// snoozes the reminders; Dismiss all clears them.
    /// </summary>
    public class ReminderViewModel : ReactiveObject
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public ReminderViewModel()
        {
            PostponeCommand = ReactiveCommand.Create(() =>
            {
                Show = false;
                Locator.Current.GetService<O365CalendarSettingsViewModel>()?.PostponeReminders();
            }).DisposeWith(disposables);

            DismissAllCommand = ReactiveCommand.Create(() =>
            {
                Show = false;
                ShownReminders.Clear();
            }).DisposeWith(disposables);
        }

        private bool _Show;

        public bool Show
        {
            get => _Show;
            set => this.RaiseAndSetIfChanged(ref _Show, value);
        }

        /// <summary>
        /// The reminders of meetings that have not started yet.
        /// </summary>
        public ReminderCollection CurrentReminders { get; } = new ReminderCollection();

        private ObservableCollection<ReminderModel> _ShownReminders = new ObservableCollection<ReminderModel>();

        public ObservableCollection<ReminderModel> ShownReminders
        {
            get => _ShownReminders;
            set => this.RaiseAndSetIfChanged(ref _ShownReminders, value);
        }

        public ReactiveCommand<Unit, Unit> PostponeCommand { get; }

        public ReactiveCommand<Unit, Unit> DismissAllCommand { get; }
    }

    /// <summary>
    /// Reminders keyed by their Graph event: Contains(event) tells whether the event already has
    /// a reminder (same event id).
    /// </summary>
    public class ReminderCollection : ObservableCollection<ReminderModel>
    {
        public bool Contains(Microsoft.Graph.Event evt)
        {
            return evt != null && this.Any(x => x.TheEvent != null && x.TheEvent.Id == evt.Id);
        }
    }
}
