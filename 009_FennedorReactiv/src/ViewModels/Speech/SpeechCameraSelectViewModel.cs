using System.Collections.ObjectModel;
using ReactiveUI;
using Splat;

namespace Fennedor.Reactiv.ViewModels.Speech
{
    /// <summary>
    /// Camera step of the PITCH start dialog: the configured conference cameras and the one
    /// chosen.
    /// </summary>
    public class SpeechCameraSelectViewModel : ReactiveObject
    {
        /// <summary>
        /// The stored conference camera combos (ConferenceDeviceSettingsViewModel), or an empty
        /// list when that view model is not registered.
        /// </summary>
        public ObservableCollection<ConferenceDeviceCombo> Combos { get; } =
            Locator.Current.GetService<ConferenceDeviceSettingsViewModel>()?.Combos ?? new ObservableCollection<ConferenceDeviceCombo>();

        private IConfDeviceComboItem _SelectedCamera;

        public IConfDeviceComboItem SelectedCamera
        {
            get => _SelectedCamera;
            set => this.RaiseAndSetIfChanged(ref _SelectedCamera, value);
        }
    }
}
