/*
 * Serializable lock screen settings: background image path, QR title and message and whether to
 * show the QR image, screen width, height and bits per pixel, and two output paths.
 */
namespace Fennedor.Services.Models
{
    [System.Serializable]
    public class LockScreenModel
    {
        public string BackgroundImagePath { get; set; }
        public string QRMessage { get; set; }
        public string QRTitle { get; set; }
        public bool ShowQrImage { get; set; }
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public int BitsPerPixel { get; set; }
        public string SavePath { get; set; }
        public string WatermarkSavePath { get; set; }
    }
}
