using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// Whether USB drives may be used in the lobby (IWB): the lobby shows removable drives in the
    /// folder picker while this is on and a drive is connected. Off by default.
    /// </summary>
    public partial class PlayerSettings
    {
        private bool _AllowUsb;

        [JsonProperty]
        public bool AllowUsb
        {
            get => _AllowUsb;
            set => this.RaiseAndSetIfChanged(ref _AllowUsb, value);
        }
    }
}
