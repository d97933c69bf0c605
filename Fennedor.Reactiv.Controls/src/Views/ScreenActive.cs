/*
 * Three screen states; Current is the zero value and therefore the default.
 */
namespace Fennedor.Reactiv.Views
{
    public enum ScreenActive
    {
        Current,
        Mirror,
        Off
    }
}
