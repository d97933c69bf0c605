namespace Fennedor.Services.WindowsServices.Enums
{
    /// <summary>
    /// State of the network (keyboard) service as KeyboardService.Status reads it from the service
    /// controller; Unknown means it stayed in a pending state for the whole wait.
    /// </summary>
    public enum KeyboardServiceStatusEnum
    {
        Unknown,
        Uninstalled,
        Stopped,
        Paused,
        Running,
    }
}
