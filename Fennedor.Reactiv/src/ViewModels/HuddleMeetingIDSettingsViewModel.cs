/*
 * Settings page for the meeting ID. It exposes the shared AppInfo, a HuddleIDViewModel resolved
 * from the service locator, and a settable MeetingRoomID that raises change notifications.
 */
using System.Reactive.Disposables;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Models.Huddle;

#nullable enable
namespace Fennedor.Reactiv.ViewModels;

public class HuddleMeetingIDSettingsViewModel : SettingsSelectionBase
{
    private bool _disposed = false;
    public AppInfo AppInfo { get; } = AppInfo.Instance;
    public HuddleMeetingIDSettingsViewModel(PlayerSettings playerSettings)
        : base(playerSettings, "MeetingId", "Account")
    {
        // Resolved once at construction; if no instance is registered, the property stays null.
        HuddleIDViewModel = Locator.Current.GetService<HuddleIDViewModel>();
    }

    public HuddleIDViewModel HuddleIDViewModel { get; private set; }

    private MeetingRoomID? _MeetingRoomID;
    public MeetingRoomID? MeetingRoomID { get => _MeetingRoomID; set => this.RaiseAndSetIfChanged(ref _MeetingRoomID, value); }
    private CompositeDisposable disposables = new CompositeDisposable();

    /// <summary>
    /// Disposes its own CompositeDisposable once, then always calls the base Dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                disposables.Dispose();
                disposables = null;
            }

            _disposed = true;
        }

        base.Dispose(disposing);
    }
}
