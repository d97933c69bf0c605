namespace Fennedor.Reactiv.Events
{
    /// <summary>
    /// What a ShowSettingsEvent asks of the settings panel.
    /// </summary>
    public enum ShowSettingsState
    {
        Off,
        Open,
        Close,
        UserClosing
    }
}
