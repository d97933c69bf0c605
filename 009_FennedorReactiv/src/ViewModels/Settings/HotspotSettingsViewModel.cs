namespace Fennedor.Reactiv.ViewModels.Settings.HuddleSettings
{
    /// <summary>
    /// Settings page for the mobile hotspot. Its view binds no value; the hotspot itself is run by
    /// the configuration service.
    /// </summary>
    public class HotspotSettingsViewModel : SettingsSelectionBase
    {
        public HotspotSettingsViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "Hotspot", "HotspotIcon", true)
        {
        }
    }
}
