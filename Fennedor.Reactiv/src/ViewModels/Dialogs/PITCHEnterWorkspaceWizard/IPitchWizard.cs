using System;
using System.Windows;
using Fennedor.Reactiv.ViewModels.Dialogs.WizardBase;

namespace Fennedor.Reactiv.ViewModels.Dialogs.PITCHEnterWorkspaceWizard
{
    /// <summary>
    /// The PITCH device/camera wizard window (registered in the Bootstrapper): it reports its
    /// result through Completed, once, however it is closed.
    /// </summary>
    public interface IPitchWizard
    {
        event EventHandler<CompleteEventArgs> Completed;

        /// <summary>
        /// True starts in the device step, false in the camera step.
        /// </summary>
        bool IsDeviceSelect { get; set; }

        Window Owner { get; set; }

        /// <summary>
        /// Shows the wizard modally; with replaceContent the device step finishes it.
        /// </summary>
        bool? ShowDialog(bool replaceContent);
    }
}
