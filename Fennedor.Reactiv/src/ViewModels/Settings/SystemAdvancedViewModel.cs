using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels.Settings.Admin
{
    /// <summary>
    /// Administrator page with advanced options (PlayerSettings): graphics acceleration, the
    /// share of processor threads the app may use, skipping the internet check when opening
    /// menus, and the automation server.
    /// </summary>
    public class SystemAdvancedViewModel : SettingsSelectionBase
    {
        public SystemAdvancedViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "Advanced", "Advanced", false)
        {
        }

        public bool EnableGPU
        {
            get => PlayerSettings.EnableGPU;
            set { PlayerSettings.EnableGPU = value; Store(); }
        }

        /// <summary>
        /// Percent, 1 to 100.
        /// </summary>
        public double MaxPercentageOfThreadsAllowed
        {
            get => PlayerSettings.MaxPercentageOfThreadsAllowed;
            set { if (value > 0 && value <= 100) { PlayerSettings.MaxPercentageOfThreadsAllowed = value; Store(); } }
        }

        public bool BypassInternetChecksOnMenuEntry
        {
            get => PlayerSettings.BypassInternetChecksOnMenuEntry;
            set { PlayerSettings.BypassInternetChecksOnMenuEntry = value; Store(); }
        }

        public bool EnableAutomationServer
        {
            get => PlayerSettings.EnableAutomationServer;
            set { PlayerSettings.EnableAutomationServer = value; Store(); }
        }

        private void Store([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PlayerSettings.Save();
            this.RaisePropertyChanged(propertyName);
        }
    }
}
