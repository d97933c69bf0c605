using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Settings page for help: whether the help video is offered at the next start
    /// (PlayerSettings.ShowHomeHelpVideoAtStart, also set again by "take the tour").
    /// </summary>
    public class HelpSettingsViewModel : SettingsSelectionBase
    {
        public HelpSettingsViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "Help", "Help", false)
        {
        }

        public bool ShowHelpAtStart
        {
            get => PlayerSettings.ShowHomeHelpVideoAtStart == true;
            set
            {
                PlayerSettings.ShowHomeHelpVideoAtStart = value;
                PlayerSettings.Save();
                this.RaisePropertyChanged();
            }
        }
    }
}
