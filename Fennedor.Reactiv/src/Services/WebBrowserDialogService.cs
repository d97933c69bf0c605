namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Registered by the Bootstrapper for the browser dialogs; no caller uses a member of it.
    /// </summary>
    public class WebBrowserDialogService
    {
    }
}
