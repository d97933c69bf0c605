namespace Fennedor.Reactiv.Controls.Views.Speech
{
    /// <summary>
    /// An entry of the PitchMainView background lists: a BackgroundItem with its image path, or
    /// the BackgroundSelectBtn entry.
    /// </summary>
    public interface IBackgroundItem
    {
    }
}
