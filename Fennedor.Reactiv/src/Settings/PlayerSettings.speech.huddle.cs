using Newtonsoft.Json;
using ReactiveUI;
using Fennedor.Reactiv.Models.Huddle;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// The Huddle meeting settings (meeting room identity and the meeting defaults).
    /// </summary>
    public partial class PlayerSettings
    {
        private HuddleSettingsModel _HuddleSettingsModel = new HuddleSettingsModel();

        [JsonProperty]
        public HuddleSettingsModel HuddleSettingsModel
        {
            get => _HuddleSettingsModel;
            set => this.RaiseAndSetIfChanged(ref _HuddleSettingsModel, value);
        }
    }
}
