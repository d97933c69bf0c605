using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// Portal timeout: how long (seconds) EventLogHelper waits for the logging/licensing portal;
    /// EventLogHelper clamps it to 5–120.
    /// </summary>
    public partial class PlayerSettings
    {
        private int _ReactvPortalAPI_TimeOut = 60;

        [JsonProperty]
        public int ReactvPortalAPI_TimeOut
        {
            get => _ReactvPortalAPI_TimeOut;
            set => this.RaiseAndSetIfChanged(ref _ReactvPortalAPI_TimeOut, value);
        }
    }
}
