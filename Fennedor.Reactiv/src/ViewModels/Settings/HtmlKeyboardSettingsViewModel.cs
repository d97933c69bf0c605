using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using ReactiveUI;
using Splat;
using Fennedor.Services.WindowsServices;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Settings page of the wireless (phone) keyboard served by the network service: typing text,
    /// web links, file upload and download, each switched in the network service through the
    /// Windows-services facade; the keyboard page's address and its QR code. The switches are
    /// read from the service once (in the background) and written through on change.
    /// DisplayKeyboardDataToUser tells whether the remote-connect button and pop-up are offered.
    /// </summary>
    public class HtmlKeyboardSettingsViewModel : SettingsSelectionBase, IEnableLogger
    {
        public HtmlKeyboardSettingsViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "WirelessKeyboard", "Keyboard", false)
        {
            NetworkChange.NetworkAvailabilityChanged += (s, e) => IsNetworkAvailable = e.IsAvailable;
            isNetworkAvailable = NetworkInterface.GetIsNetworkAvailable();

            ServiceManager.Keyboard.KeyboardUrlChanged += (s, url) =>
            {
                KeyboardUrlPath = url;
                this.RaisePropertyChanged(nameof(QrCodeBitmapImage));
            };

            _ = RefreshAsync();
        }

        /// <summary>
        /// Reads the switches and state from the services again.
        /// </summary>
        public Task RefreshAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    ConfigServiceIsRunning = ServiceManager.ConfigService.IsRunning;
                    KeyboardUrlPath = ServiceManager.Keyboard.HtmlKeyboardUrl;
                    var keyboard = ServiceManager.Keyboard;
                    SetLoaded(ref enableRemoteText, keyboard.EnableRemoteText, nameof(EnableRemoteText));
                    SetLoaded(ref enableWebBrowsing, keyboard.EnableWebBrowsing, nameof(EnableWebBrowsing));
                    SetLoaded(ref enableFileTransfer, keyboard.EnableFileTransfer, nameof(EnableFileTransfer));
                    SetLoaded(ref enableDownload, keyboard.EnableDownload, nameof(EnableDownload));
                }
                catch (Exception e)
                {
                    this.Log().Warn(e, "Wireless keyboard settings could not be read");
                }
            });
        }

        private void SetLoaded(ref bool field, bool value, string propertyName)
        {
            field = value;
            this.RaisePropertyChanged(propertyName);
            this.RaisePropertyChanged(nameof(DisplayKeyboardDataToUser));
        }

        private bool enableRemoteText;
        public bool EnableRemoteText
        {
            get => enableRemoteText;
            set { if (enableRemoteText != value) { ServiceManager.Keyboard.EnableRemoteText = value; SetLoaded(ref enableRemoteText, value, nameof(EnableRemoteText)); } }
        }

        private bool enableWebBrowsing;
        public bool EnableWebBrowsing
        {
            get => enableWebBrowsing;
            set { if (enableWebBrowsing != value) { ServiceManager.Keyboard.EnableWebBrowsing = value; SetLoaded(ref enableWebBrowsing, value, nameof(EnableWebBrowsing)); } }
        }

        private bool enableFileTransfer;
        public bool EnableFileTransfer
        {
            get => enableFileTransfer;
            set { if (enableFileTransfer != value) { ServiceManager.Keyboard.EnableFileTransfer = value; SetLoaded(ref enableFileTransfer, value, nameof(EnableFileTransfer)); } }
        }

        private bool enableDownload;
        public bool EnableDownload
        {
            get => enableDownload;
            set { if (enableDownload != value) { ServiceManager.Keyboard.EnableDownload = value; SetLoaded(ref enableDownload, value, nameof(EnableDownload)); } }
        }

        private bool isNetworkAvailable;
        public bool IsNetworkAvailable
        {
            get => isNetworkAvailable;
            set { this.RaiseAndSetIfChanged(ref isNetworkAvailable, value); this.RaisePropertyChanged(nameof(DisplayKeyboardDataToUser)); }
        }

        private bool configServiceIsRunning;
        public bool ConfigServiceIsRunning
        {
            get => configServiceIsRunning;
            set { this.RaiseAndSetIfChanged(ref configServiceIsRunning, value); this.RaisePropertyChanged(nameof(DisplayKeyboardDataToUser)); }
        }

        /// <summary>
        /// The remote services are offered when the config service runs, the network is up and at
        /// least one of them is switched on.
        /// </summary>
        public bool DisplayKeyboardDataToUser =>
            ConfigServiceIsRunning && IsNetworkAvailable &&
            (EnableRemoteText || EnableWebBrowsing || EnableFileTransfer || EnableDownload);

        private string keyboardUrlPath;
        public string KeyboardUrlPath
        {
            get => keyboardUrlPath;
            private set => this.RaiseAndSetIfChanged(ref keyboardUrlPath, value);
        }

        public BitmapImage QrCodeBitmapImage => string.IsNullOrEmpty(KeyboardUrlPath) ? null : ServiceManager.Keyboard.QRCodeImage;
    }
}
