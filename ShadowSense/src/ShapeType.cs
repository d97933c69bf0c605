/*
 * Undefined is 0, so an unset shape reads as Undefined; 1 to 4 name shapes.
 */
namespace ShadowSense
{
    public enum ShapeType : byte
    {
        Undefined = 0, //touch>>surface_undefined
        Circle = 1, //touch_>>size_is_circle
        Square = 2, //touch_>>size_is_square
        Triangle = 3, //touch_>>size_is_triangle
        Quadrilateral = 4, //touch>>size_is_quadrilateral
    };
}
