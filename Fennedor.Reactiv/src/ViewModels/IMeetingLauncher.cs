using System.Reactive;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Starts the room's meeting from the launcher (passed to MainMenuViewModel and
    /// LauncherViewModel). LaunchMeeting yields whether the meeting was started.
    /// </summary>
    public interface IMeetingLauncher
    {
        bool MeetingActive { get; set; }

        bool MeetingHost { get; set; }

        ReactiveCommand<Unit, bool> LaunchMeeting { get; }
    }
}
