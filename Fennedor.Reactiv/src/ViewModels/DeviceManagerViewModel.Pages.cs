using Splat;
using Fennedor.Reactiv.ViewModels.Settings;
using Fennedor.Reactiv.ViewModels.Settings.HuddleSettings;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The device pages of the device manager menu, in menu order. The sleep and video stand pages
    /// are left out: nothing in the app gives them a setting or a device to drive.
    /// </summary>
    public partial class DeviceManagerViewModel
    {
        partial void AddPages()
        {
            AddView(Locator.Current.GetService<CaptureDeviceSettingsViewModel>());
            AddView(Locator.Current.GetService<ConferenceDeviceSettingsViewModel>());
            AddView(Locator.Current.GetService<GFXSettingsViewModel>());
            AddView(Locator.Current.GetService<ProjectorLinkViewModel>());
            AddView(Locator.Current.GetService<DefaultAudioSettingsViewModel>());
            AddView(Locator.Current.GetService<HotspotSettingsViewModel>() ?? new HotspotSettingsViewModel(PlayerSettings));
        }
    }
}
