using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Settings page for the Huddle feature: whether Huddle is offered in the application
    /// (PlayerSettings.EnableHuddleInApplication).
    /// </summary>
    public class HuddleFeatureSettingsViewModel : SettingsSelectionBase
    {
        public HuddleFeatureSettingsViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "Huddle", "Huddle", false)
        {
        }

        public bool EnableHuddleInApplication
        {
            get => PlayerSettings.EnableHuddleInApplication;
            set
            {
                PlayerSettings.EnableHuddleInApplication = value;
                PlayerSettings.Save();
                this.RaisePropertyChanged();
            }
        }
    }
}
