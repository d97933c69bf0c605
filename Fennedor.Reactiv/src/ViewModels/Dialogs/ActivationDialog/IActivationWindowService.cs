using System.Windows;

namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog
{
    /// <summary>
    /// The activation window (ActivationWindowDialog): shown modally over the main window while
    /// the product is not activated.
    /// </summary>
    public interface IActivationWindowService
    {
        bool? ShowDialog(Window owner);
    }
}
