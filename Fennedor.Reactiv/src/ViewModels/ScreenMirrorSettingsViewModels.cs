using ReactiveUI;
using Fennedor.Services.WindowsServices;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The AirPlay page of the remote-connect settings.
    /// </summary>
    public class AirplaySettingsViewModel : SettingsSelectionBase
    {
        public AirplaySettingsViewModel(PlayerSettings playerSettings) : base(playerSettings, "AirPlay", "Apple")
        {
        }
    }

    /// <summary>
    /// The Google Cast page of the remote-connect settings.
    /// </summary>
    public class ChromecastSettingsViewModel : SettingsSelectionBase
    {
        public ChromecastSettingsViewModel(PlayerSettings playerSettings) : base(playerSettings, "Chromecast", "Google")
        {
        }
    }

    /// <summary>
    /// The Miracast page: senders reach the receiver over the LAN or by direct (Wi-Fi Direct)
    /// connection; the choice is saved in the settings and set as Windows' policy through the
    /// configuration service.
    /// </summary>
    public class MiracastSettingsViewModel : SettingsSelectionBase
    {
        public MiracastSettingsViewModel(PlayerSettings playerSettings) : base(playerSettings, "Miracast", "Cast")
        {
        }

        public bool LANEnabled
        {
            get => !PlayerSettings.MiracastDirectConnect;
            set
            {
                if (value == LANEnabled)
                    return;
                PlayerSettings.MiracastDirectConnect = !value;
                ServiceManager.Windows.SetMiracastDirectConnect(PlayerSettings.MiracastDirectConnect);
                this.RaisePropertyChanged(nameof(LANEnabled));
                this.RaisePropertyChanged(nameof(DirectConnectEnabled));
            }
        }

        public bool DirectConnectEnabled
        {
            get => PlayerSettings.MiracastDirectConnect;
            set
            {
                if (value == DirectConnectEnabled)
                    return;
                PlayerSettings.MiracastDirectConnect = value;
                ServiceManager.Windows.SetMiracastDirectConnect(PlayerSettings.MiracastDirectConnect);
                this.RaisePropertyChanged(nameof(LANEnabled));
                this.RaisePropertyChanged(nameof(DirectConnectEnabled));
            }
        }
    }
}
