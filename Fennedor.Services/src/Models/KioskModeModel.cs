/*
 * Serializable pair of a file path and a kiosk-mode on/off flag.
 */
namespace Fennedor.Services.Models
{
    [System.Serializable]
    public class KioskModeModel
    {
        public string ReactivFilePath { get; set; }
        public bool KioskMode { get; set; }
    }
}
