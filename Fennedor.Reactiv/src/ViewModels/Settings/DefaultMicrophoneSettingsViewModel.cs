/*
 * Shows the microphone selection, taken from the service locator at construction, as a settings
 * page. Dirty is cleared on the UI thread both when the page is activated and when it is
 * deactivated, so a pending change flag never outlives one visit.
 */
using ReactiveUI;
using Splat;
using System.Reactive.Disposables;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Settings page for the default microphone (as DefaultSpeakerSettingsViewModel for the
    /// speaker): shows the shared microphone selection.
    /// </summary>
    public class DefaultMicrophoneSettingsViewModel : SettingsSelectionBase, IActivatableViewModel
    {
        DefaultMicrophoneSelectionViewModel defaultMicrophone;

        public DefaultMicrophoneSettingsViewModel(PlayerSettings playerSettings) : base(playerSettings, "DefaultMicrophone", "Microphone")
        {
            // Resolved once; the page keeps this instance for its lifetime.
            DefaultMicrophone = Locator.Current.GetService<DefaultMicrophoneSelectionViewModel>();
            this.WhenActivated((CompositeDisposable d) =>
            {
                UIThreadHelper.Run(() => DefaultMicrophone.Dirty = false);
                Disposable.Create(() => UIThreadHelper.Run(() => DefaultMicrophone.Dirty = false)).DisposeWith(d);
            });
        }

        public DefaultMicrophoneSelectionViewModel DefaultMicrophone
        {
            get { return defaultMicrophone; }
            set { this.RaiseAndSetIfChanged(ref defaultMicrophone, value); }
        }
    }
}
