/*
 * Join and Close both end the dialog through Session, with true only after the link launches and
 * false otherwise. Both commands are added to disposables, so Dispose releases them.
 */
using System;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Disposables;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Models;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Dialog with the details of one calendar meeting (set Meeting before showing). Join opens
    /// the meeting's join link with the program registered for it and closes the dialog with
    /// true; Close closes it with false.
    /// </summary>
    public class MeetingDetailsDialogViewModel : ReactiveObject<bool>, IDialogHostSessionRequired, IDisposable
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public MeetingDetailsDialogViewModel()
        {
            // Join is enabled only while the current meeting's URL is not null, empty or
            // whitespace, and this is re-checked when Meeting or its URL changes.
            var canJoin = this.WhenAnyValue(x => x.Meeting.MeetingUrl, url => !string.IsNullOrWhiteSpace(url));

            JoinCommand = ReactiveCommand.Create(() =>
            {
                try
                {
                    // UseShellExecute lets the shell open the URL with its registered handler
                    // instead of starting it as an executable.
                    Process.Start(new ProcessStartInfo { FileName = Meeting.MeetingUrl, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    LogHost.Default.Error(ex, $"Unable to open meeting link {Meeting.MeetingUrl}", nameof(JoinCommand));
                    // A failed launch is logged, then the dialog still closes, but with false so
                    // the caller sees no join.
                    Session?.Close(false);
                    return;
                }
                Session?.Close(true);
            }, canJoin).DisposeWith(disposables);

            CloseCommand = ReactiveCommand.Create(() =>
            {
                Session?.Close(false);
            }).DisposeWith(disposables);
        }

        /// <summary>
        /// While this is null, both commands run without closing anything.
        /// </summary>
        public IDialogHostSession Session { get; set; }

        private CalEvent _Meeting;

        public CalEvent Meeting
        {
            get => _Meeting;
            set => this.RaiseAndSetIfChanged(ref _Meeting, value);
        }

        public ReactiveCommand<Unit, Unit> JoinCommand { get; }

        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        public void Dispose()
        {
            disposables.Dispose();
        }
    }
}
