namespace Fennedor.Reactiv.Events
{
    /// <summary>What opened a panel in the clean UI; the other panels close for it.</summary>
    public enum CleanUIOpenedSource
    {
        Library,
        NAVBAR,
    }
}
