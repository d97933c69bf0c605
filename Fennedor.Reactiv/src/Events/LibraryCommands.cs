namespace Fennedor.Reactiv.Events
{
    /// <summary>The library bar buttons sent as LibraryButtonEvent (handled by the shell, stage and scribble views).</summary>
    public enum LibraryCommands
    {
        Home,
        Screenshot,
        RemoveAll,
        MirrorScreen,
    }

    /// <summary>What happened to a library item (LibraryEvent): Save re-lists the media tab's current folder.</summary>
    public enum LibraryEventType
    {
        Save,
    }
}
