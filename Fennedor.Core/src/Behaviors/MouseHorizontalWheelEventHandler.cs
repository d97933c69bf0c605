/*
 * Declares the handler type for horizontal mouse wheel events.
 */
namespace Fennedor.Behaviors
{
    public delegate void MouseHorizontalWheelEventHandler(object sender, MouseHorizontalWheelEventArgs e);
}
