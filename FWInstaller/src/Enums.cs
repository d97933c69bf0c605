using System.Threading.Tasks;

namespace FWInstaller
{
    /// <summary>
    /// Where the profile step asks for the hardware rescan after applying settings: External runs
    /// UsbUninstaller.exe as its own (elevated) program, Internal does it in this process.
    /// </summary>
    public enum ApplySettingsRescanMode
    {
        External,
        Internal,
    }

    internal static class TaskExtensions
    {
        /// <summary>
        /// Lets a task run on without awaiting it; a fault is observed so it does not surface as
        /// an unobserved exception.
        /// </summary>
        public static void Forget(this Task task)
        {
            task?.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}

namespace FWInstaller.ViewModels
{
    public enum WizardState
    {
        Initial,
        Start,
        TouchFrameSelect,
        FirmwareFileSelect,
        SensorBarSelect,
        ShowProgress,
        SelectProfile,
        SaveProfile,
        ShowResults,
        Exit,
    }

    public enum WizardTrigger
    {
        Back,
        Next,
        Exit,
    }

    public enum FirmwareFileStatus
    {
        Initial,
        Opening,
        Success,
        Failure,
    }

    public enum SensorBarScanStatus
    {
        Initial,
        Scanning,
        Success,
        Failure,
    }

    public enum ResultType
    {
        None,
        Success,
        Warning,
        Error,
    }
}
