/*
 * Three states of an adorner scaler; Idle is the zero default.
 */
namespace Fennedor.Reactiv.Controls
{
    public enum AdornerScalerState
    {
        Idle,
        IsResizing,
        WasResizing
    }
}
