using System.Collections.ObjectModel;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.ViewModels.Speech
{
    /// <summary>
    /// Camera step of the PITCH start dialog: the configured conference cameras and the one
    /// chosen.
    /// </summary>
    public class SpeechCameraSelectViewModel : ReactiveObject
    {
        /// <summary>
        /// The stored conference camera combos (PlayerSettings.ConferenceDeviceCollection), or an
        /// empty list when no settings are registered.
        /// </summary>
        public ObservableCollection<ConferenceDeviceCombo> Combos { get; } =
            Locator.Current.GetService<PlayerSettings>()?.ConferenceDeviceCollection ?? new ObservableCollection<ConferenceDeviceCombo>();

        private IConfDeviceComboItem _SelectedCamera;

        public IConfDeviceComboItem SelectedCamera
        {
            get => _SelectedCamera;
            set => this.RaiseAndSetIfChanged(ref _SelectedCamera, value);
        }
    }
}
