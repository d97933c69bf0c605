namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Launches outside applications for the app. The Bootstrapper registers it as a lazy
    /// singleton; no code resolves it or calls a member of it, so it has none.
    /// </summary>
    public class ExternalAppLaunchService
    {
    }
}
