namespace Fennedor.Reactiv.GhostscriptSharp.Settings
{
    /// <summary>
    /// Ghostscript output device of a render (GhostscriptSettings.Device); UNDEFINED until one
    /// is chosen.
    /// </summary>
    public enum GhostscriptDevices
    {
        UNDEFINED
    }

    /// <summary>
    /// Named Ghostscript page size (GhostscriptPageSize.Native); UNDEFINED while a manual size
    /// is used.
    /// </summary>
    public enum GhostscriptPageSizes
    {
        UNDEFINED
    }
}
