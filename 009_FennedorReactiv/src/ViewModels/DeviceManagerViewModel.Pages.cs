using Splat;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The device pages of the device manager menu, in menu order.
    /// </summary>
    public partial class DeviceManagerViewModel
    {
        partial void AddPages()
        {
            AddView(Locator.Current.GetService<CaptureDeviceSettingsViewModel>());
            AddView(Locator.Current.GetService<ConferenceDeviceSettingsViewModel>());
            AddView(Locator.Current.GetService<GFXSettingsViewModel>());
            AddView(Locator.Current.GetService<ProjectorLinkViewModel>());
        }
    }
}
