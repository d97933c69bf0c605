/*
 * Three drop outcomes; CanDrop is the zero value, so default(DropState) means CanDrop.
 */
namespace Fennedor.Reactiv.Controls
{
    public enum DropState
    {
        CanDrop,
        CannotDrop,
        Invalid
    }
}
