namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>A slide show used as a stage/screen-saver background (&lt;SlideShow&gt; in the workspace file).</summary>
    public class SlideShowViewModel : MediaItemViewModel
    {
    }
}
