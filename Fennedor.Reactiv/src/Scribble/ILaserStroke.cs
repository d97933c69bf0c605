namespace Fennedor.Reactiv.Interfaces
{
    /// <summary>
    /// Marks a stroke drawn with the laser pointer: it fades away and is never saved or written
    /// into a document.
    /// </summary>
    public interface ILaserStroke
    {
    }
}
