using ReactiveUI;
using Splat;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Settings page for audio: the default microphone and speaker selections on one page.
    /// </summary>
    public class DefaultAudioSettingsViewModel : SettingsSelectionBase
    {
        public DefaultAudioSettingsViewModel(PlayerSettings playerSettings) : base(playerSettings, "Audio", "VolumeHigh")
        {
            DefaultMicrophone = Locator.Current.GetService<DefaultMicrophoneSelectionViewModel>();
            DefaultSpeaker = Locator.Current.GetService<DefaultSpeakerSelectionViewModel>();
        }

        public DefaultMicrophoneSelectionViewModel DefaultMicrophone { get; }

        public DefaultSpeakerSelectionViewModel DefaultSpeaker { get; }
    }
}
