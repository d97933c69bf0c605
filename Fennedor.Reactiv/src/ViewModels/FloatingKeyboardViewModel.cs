/*
 * Holds the state of the floating keyboard pop-out: visibility, the active tab, the texts of the
 * remote keyboard and file upload info, and a size factor. The size factor is read from
 * PlayerSettings at construction and saved back whenever it changes. Setting KeyboardUrlPath
 * rebuilds QrCodeImage through CreateQrCode, which gives null for a blank address or when encoding
 * fails. All other properties are plain change-notifying values bound by the view.
 */
using System;
using System.Reactive.Linq;
using System.Windows.Media;
using Fennedor.Helpers;
using QRCoder;
using ReactiveUI;
using Splat;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// State of the floating keyboard pop-out: whether it shows, which tab (on-screen keyboard or
    /// remote keyboard / file upload info), its size, and the texts and QR code of the info tab.
    /// The size is the stored OnScreenKeyboardSizeMultiplier setting.
    /// </summary>
    public class FloatingKeyboardViewModel : ReactiveObject
    {
        /// <summary>
        /// Size presets. LargeSizeMult is also the fallback when no settings are registered.
        /// </summary>
        public const double SmallSizeMult = 0.75;
        public const double LargeSizeMult = 1.0;

        private readonly PlayerSettings playerSettings;

        public FloatingKeyboardViewModel()
        {
            playerSettings = Locator.Current.GetService<PlayerSettings>();
            // Written to the field rather than the property, so construction does not save the
            // settings.
            keyboardSizeMult = playerSettings?.OnScreenKeyboardSizeMultiplier ?? LargeSizeMult;

            // The QR code on the remote keyboard tab encodes the keyboard page address.
            this.WhenAnyValue(x => x.KeyboardUrlPath)
                .Subscribe(url => QrCodeImage = CreateQrCode(url));
        }

        private bool showPopOutKeyboard;
        public bool ShowPopOutKeyboard
        {
            get => showPopOutKeyboard;
            set => this.RaiseAndSetIfChanged(ref showPopOutKeyboard, value);
        }

        private bool showOnScreenKeyboardTab;
        public bool ShowOnScreenKeyboardTab
        {
            get => showOnScreenKeyboardTab;
            set => this.RaiseAndSetIfChanged(ref showOnScreenKeyboardTab, value);
        }

        private bool showRemoteKeyboardInfo;
        public bool ShowRemoteKeyboardInfo
        {
            get => showRemoteKeyboardInfo;
            set => this.RaiseAndSetIfChanged(ref showRemoteKeyboardInfo, value);
        }

        private double keyboardSizeMult;
        public double KeyboardSizeMult
        {
            get => keyboardSizeMult;
            set
            {
                this.RaiseAndSetIfChanged(ref keyboardSizeMult, value);
                // Saves only when the stored value differs. Example: going from 1.0 to 0.75 stores
                // 0.75 and saves once, and setting 0.75 again writes nothing.
                if (playerSettings != null && playerSettings.OnScreenKeyboardSizeMultiplier != value)
                {
                    playerSettings.OnScreenKeyboardSizeMultiplier = value;
                    playerSettings.Save();
                }
            }
        }

        private string keyboardUrlPath;
        public string KeyboardUrlPath
        {
            get => keyboardUrlPath;
            set => this.RaiseAndSetIfChanged(ref keyboardUrlPath, value);
        }

        private ImageSource qrCodeImage;
        public ImageSource QrCodeImage
        {
            get => qrCodeImage;
            // Only the KeyboardUrlPath subscription sets this.
            private set => this.RaiseAndSetIfChanged(ref qrCodeImage, value);
        }

        private string keyboardTitleText;
        public string KeyboardTitleText
        {
            get => keyboardTitleText;
            set => this.RaiseAndSetIfChanged(ref keyboardTitleText, value);
        }

        private string keyboardInfoText;
        public string KeyboardInfoText
        {
            get => keyboardInfoText;
            set => this.RaiseAndSetIfChanged(ref keyboardInfoText, value);
        }

        private string keyboardStatusText;
        public string KeyboardStatusText
        {
            get => keyboardStatusText;
            set => this.RaiseAndSetIfChanged(ref keyboardStatusText, value);
        }

        private bool showKeyboardStatusText;
        public bool ShowKeyboardStatusText
        {
            get => showKeyboardStatusText;
            set => this.RaiseAndSetIfChanged(ref showKeyboardStatusText, value);
        }

        private string fileUploadTitleText;
        public string FileUploadTitleText
        {
            get => fileUploadTitleText;
            set => this.RaiseAndSetIfChanged(ref fileUploadTitleText, value);
        }

        private string fileUploadInfoText;
        public string FileUploadInfoText
        {
            get => fileUploadInfoText;
            set => this.RaiseAndSetIfChanged(ref fileUploadInfoText, value);
        }

        private string fileUploadStatusText;
        public string FileUploadStatusText
        {
            get => fileUploadStatusText;
            set => this.RaiseAndSetIfChanged(ref fileUploadStatusText, value);
        }

        private bool showFileUploadStatusText;
        public bool ShowFileUploadStatusText
        {
            get => showFileUploadStatusText;
            set => this.RaiseAndSetIfChanged(ref showFileUploadStatusText, value);
        }

        private static ImageSource CreateQrCode(string text)
        {
            // A null or blank address clears the image instead of encoding it.
            if (string.IsNullOrWhiteSpace(text))
                return null;

            try
            {
                // Error correction level Q lets a code be read with about a quarter of its modules
                // damaged.
                using (var generator = new QRCodeGenerator())
                using (var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q))
                {
                    // Each module is drawn 10 pixels square as PNG bytes, which ImageHelper turns
                    // into an image.
                    return ImageHelper.GetBitmapImage(new PngByteQRCode(data).GetGraphic(10));
                }
            }
            catch (Exception e)
            {
                // Failures are logged and give no image, so a bad address does not throw out of
                // the URL subscription.
                LogHost.Default.Error(e, "QR code for the keyboard address could not be made");
                return null;
            }
        }
    }
}
