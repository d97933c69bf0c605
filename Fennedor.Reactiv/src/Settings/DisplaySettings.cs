using Fennedor.Helpers;
using Newtonsoft.Json;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// A monitor as the settings remember it (PlayerSettings.PrimaryScreen, CastScreen*): only what
    /// identifies it; ScreenMatcher finds the present screen that matches.
    /// </summary>
    public class DisplaySettings : IScreenMatcher
    {
        public DisplaySettings()
        {
        }

        public DisplaySettings(IScreenMatcher display)
        {
            Id = display.Id;
            ManufacturerCode = display.ManufacturerCode;
            ModelNumber = display.ModelNumber;
            SerialNumber = display.SerialNumber;
        }

        [JsonProperty]
        public int Id { get; set; }

        [JsonProperty]
        public string ManufacturerCode { get; set; }

        [JsonProperty]
        public string ManufacturerName { get; set; }

        [JsonProperty]
        public string ModelNumber { get; set; }

        [JsonProperty]
        public string SerialNumber { get; set; }
    }
}
