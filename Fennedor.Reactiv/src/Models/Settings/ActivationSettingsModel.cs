using Newtonsoft.Json;

namespace Fennedor.Reactiv.Models.Settings
{
    /// <summary>
    /// What the activation wizard keeps in the settings file: the details the user entered, so a
    /// later activation starts with them filled in.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ActivationSettingsModel
    {
        [JsonProperty]
        public ActivationContactData Data { get; set; } = new ActivationContactData();
    }

    /// <summary>
    /// The licensee's contact details as stored (ActivationSettingsModel.Data).
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ActivationContactData
    {
        [JsonProperty]
        public string ContactFirstName { get; set; } = string.Empty;

        [JsonProperty]
        public string ContactLastName { get; set; } = string.Empty;

        [JsonProperty]
        public string ContactEmail { get; set; } = string.Empty;

        [JsonProperty]
        public string ContactPhone { get; set; } = string.Empty;

        [JsonProperty]
        public string ContactAddress { get; set; } = string.Empty;

        [JsonProperty]
        public string CompanyName { get; set; } = string.Empty;

        [JsonProperty]
        public string CompanyAddress { get; set; } = string.Empty;

        [JsonProperty]
        public string IPAddress { get; set; } = string.Empty;

        [JsonProperty]
        public string ComputerID { get; set; } = string.Empty;
    }
}
