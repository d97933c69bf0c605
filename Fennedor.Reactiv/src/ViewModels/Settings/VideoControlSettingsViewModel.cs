/*
 * Exposes four video switches of the settings as bindable properties; every set writes the value,
 * saves the settings straight away and then raises the change.
 */
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Settings page for how videos behave on the canvas: play on open, loop, start muted, unmute
    /// when focused (PlayerSettings).
    /// </summary>
    public class VideoControlSettingsViewModel : SettingsSelectionBase
    {
        public VideoControlSettingsViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "Video", "Video", false)
        {
        }

        public bool AutoPlayVideos
        {
            get => PlayerSettings.AutoPlayVideos;
            // There is no check for an unchanged value: setting the same value still saves and
            // notifies.
            set { PlayerSettings.AutoPlayVideos = value; Store(); }
        }

        public bool LoopVideos
        {
            get => PlayerSettings.LoopVideos;
            set { PlayerSettings.LoopVideos = value; Store(); }
        }

        public bool StartMuted
        {
            get => PlayerSettings.StartMuted;
            set { PlayerSettings.StartMuted = value; Store(); }
        }

        public bool UnmuteOnFocus
        {
            get => PlayerSettings.UnmuteOnFocus;
            set { PlayerSettings.UnmuteOnFocus = value; Store(); }
        }

        /// <summary>
        /// Saves before notifying, so listeners see a value that is already stored;
        /// CallerMemberName names the setter, e.g. LoopVideos.
        /// </summary>
        private void Store([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PlayerSettings.Save();
            this.RaisePropertyChanged(propertyName);
        }
    }
}
