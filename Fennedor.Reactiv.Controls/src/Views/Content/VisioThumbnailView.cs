using System.Windows.Controls;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// A content view that ScatterViewItem's content handler looks for (PART_Content's visual child).
    /// Nothing in these sources creates one yet, so the handler's branch for it does not run.
    /// </summary>
    public class VisioThumbnailView : UserControl
    {
    }
}
