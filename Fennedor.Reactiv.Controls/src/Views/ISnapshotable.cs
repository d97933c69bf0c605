namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Marks a window or element whose visual can be captured as a snapshot (the shell window;
    /// LibraryView3 looks for the nearest such ancestor).
    /// </summary>
    public interface ISnapshotable
    {
    }
}
