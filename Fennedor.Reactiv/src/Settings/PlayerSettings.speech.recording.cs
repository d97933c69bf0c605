/*
 * Holds the screen recording options of PlayerSettings; both are saved through JsonProperty and
 * notify bindings through RaiseAndSetIfChanged when replaced.
 */
using Newtonsoft.Json;
using ReactiveUI;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// The screen recording settings.
    /// </summary>
    public partial class PlayerSettings
    {
        /// <summary>
        /// Changes made inside the config object raise no change on PlayerSettings; only assigning
        /// a new config does.
        /// </summary>
        private ScreenRecorderServiceConfig _RecordConfig = new ScreenRecorderServiceConfig();

        [JsonProperty]
        public ScreenRecorderServiceConfig RecordConfig
        {
            get => _RecordConfig;
            set => this.RaiseAndSetIfChanged(ref _RecordConfig, value);
        }

        private bool _UseScreenRecLog;

        /// <summary>
        /// Turns on the recording library's own log.
        /// </summary>
        [JsonProperty]
        public bool UseScreenRecLog
        {
            get => _UseScreenRecLog;
            set => this.RaiseAndSetIfChanged(ref _UseScreenRecLog, value);
        }
    }
}
