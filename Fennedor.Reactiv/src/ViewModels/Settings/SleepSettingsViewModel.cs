namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Settings page for sleep. Its view binds no value of its own; the page is an entry of the
    /// device manager menu.
    /// </summary>
    public class SleepSettingsViewModel : SettingsSelectionBase
    {
        public SleepSettingsViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "Sleep", "Sleep", false)
        {
        }
    }
}
