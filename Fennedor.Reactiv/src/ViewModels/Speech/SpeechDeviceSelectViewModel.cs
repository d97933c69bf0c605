using System.Collections.ObjectModel;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels.Speech
{
    /// <summary>
    /// Device step of the PITCH start dialog: the devices of the library's device tab and the
    /// one chosen.
    /// </summary>
    public class SpeechDeviceSelectViewModel : ReactiveObject
    {
        /// <summary>
        /// The library's device list, or null while no library is loaded.
        /// </summary>
        public ReadOnlyObservableCollection<BaseThumbnailViewModel> Devices => AppInfo.Instance.CurrentLibraryVM?.DeviceTab?.DeviceCollection;

        private BaseThumbnailViewModel _SelectedDevice;

        public BaseThumbnailViewModel SelectedDevice
        {
            get => _SelectedDevice;
            set => this.RaiseAndSetIfChanged(ref _SelectedDevice, value);
        }
    }
}
