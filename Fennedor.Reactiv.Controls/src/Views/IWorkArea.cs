/*
 * Contract exposing a work area's ScaleTransform and its size in screen space.
 */
using System.Windows;
using System.Windows.Media;

namespace Fennedor.Reactiv.Views
{
    public interface IWorkArea
    {
        ScaleTransform Scale { get; }
        Size ScreenSpaceDimensions { get; }
    }
}
