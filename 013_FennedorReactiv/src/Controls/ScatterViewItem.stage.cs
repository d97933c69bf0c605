namespace Fennedor.Reactiv.Controls
{
    public partial class ScatterViewItem
    {
        /// <summary>Aspect ratio (width over height) of a size.</summary>
        private static double Aspect(double width, double height)
        {
            return width / height;
        }
    }
}
