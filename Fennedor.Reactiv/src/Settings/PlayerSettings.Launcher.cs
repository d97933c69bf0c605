using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// Launcher (lobby start screen) settings read by LauncherViewModel: the IWB video background
    /// file, whether the start-up tour was shown (cleared when the tour is restarted) and whether
    /// the freemium banner/buy-now buttons are hidden. Licence checks are not affected.
    /// </summary>
    public partial class PlayerSettings
    {
        private string _LauncherVideoBackground;

        [JsonProperty]
        public string LauncherVideoBackground
        {
            get => _LauncherVideoBackground;
            set => this.RaiseAndSetIfChanged(ref _LauncherVideoBackground, value);
        }

        private bool _StartupState;

        [JsonProperty]
        public bool StartupState
        {
            get => _StartupState;
            set => this.RaiseAndSetIfChanged(ref _StartupState, value);
        }

        private bool _SuppressNebula;

        [JsonProperty]
        public bool SuppressNebula
        {
            get => _SuppressNebula;
            set => this.RaiseAndSetIfChanged(ref _SuppressNebula, value);
        }
    }
}
