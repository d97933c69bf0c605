/*
 * Exposes the DefaultSpeakerSelectionViewModel from Locator as a settings page entry. Its Dirty
 * flag is reset on the UI thread both when the page activates and when it deactivates, so each
 * visit starts clean.
 */
using ReactiveUI;
using Splat;
using System.Reactive.Disposables;
using Fennedor.Helpers;
using Fennedor.Reactiv.ViewModels.Settings;
using LocalResources = Fennedor.Reactiv.Resources.Translations;

namespace Fennedor.Reactiv.ViewModels
{
    public class DefaultSpeakerSettingsViewModel : SettingsSelectionBase, IActivatableViewModel
    {
        DefaultSpeakerSelectionViewModel defaultSpeaker;

        public DefaultSpeakerSettingsViewModel(PlayerSettings playerSettings) : base(playerSettings, nameof(LocalResources.DefaultSpeaker), "VolumeHigh")
        {
            // The selection view model comes from Locator; the playerSettings argument is used
            // only by the base constructor.
            DefaultSpeaker = Locator.Current.GetService<DefaultSpeakerSelectionViewModel>();
            this.WhenActivated((CompositeDisposable d) =>
            {
                UIThreadHelper.Run(() => DefaultSpeaker.Dirty = false);
                Disposable.Create(() => UIThreadHelper.Run(() => DefaultSpeaker.Dirty = false)).DisposeWith(d);
            });
        }

        public DefaultSpeakerSelectionViewModel DefaultSpeaker
        {
            get { return defaultSpeaker; }
            set { this.RaiseAndSetIfChanged(ref defaultSpeaker, value); }
        }
    }
}
