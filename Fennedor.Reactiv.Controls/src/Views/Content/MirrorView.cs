using System.Windows;
using System.Windows.Controls;
using Fennedor.Input.Utility;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// A mirrored screen shown as an image, as ScatterViewItem's content handler looks for it (PART_Content's
    /// visual child). Nothing in these sources creates one yet, so the handler's branch for it does not run.
    /// </summary>
    public class MirrorView : UserControl
    {
        /// <summary>The first element of type T inside the view.</summary>
        public T GetVisualChild<T>() where T : DependencyObject => this.FindChild<T>();
    }
}
