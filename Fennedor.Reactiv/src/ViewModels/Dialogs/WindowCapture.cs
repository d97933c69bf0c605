using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    /// <summary>
    /// One window the screen recording can capture (StartScreenRecDialogViewModel.AvailableWindows):
    /// its shown name and the recording source it stands for.
    /// </summary>
    public class WindowCapture
    {
        public string WindowName { get; set; }

        public ScreenRecSourceType SourceType { get; set; }

        public override string ToString()
        {
            return WindowName;
        }
    }
}
