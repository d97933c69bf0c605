using System.Linq;
using System.Windows;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.Controls
{
    public partial class ScatterViewItem
    {
        /// <summary>Aspect ratio (width over height) of a size.</summary>
        private static double Aspect(double width, double height)
        {
            return width / height;
        }

        /// <summary>The first element of type <typeparamref name="T"/> named <paramref name="name"/> in this item's visual tree; null when there is none.</summary>
        private T GetVisualDescendent<T>(string name) where T : FrameworkElement
        {
            return this.VisualTreeDescendants().OfType<T>().FirstOrDefault(x => x.Name == name);
        }
    }
}
