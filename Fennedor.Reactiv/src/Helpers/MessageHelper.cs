using System.Threading.Tasks;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.Resources;
using Fennedor.Services;

namespace Fennedor.Reactiv.Helpers
{
    /// <summary>Message boxes several screens show alike.</summary>
    public static class MessageHelper
    {
        /// <summary>
        /// Tells the user the network (or VPN) connection to the workspace's files was lost (an
        /// impersonation for a network folder failed).
        /// </summary>
        public static Task ShowNetworkConnectionLostDialog()
        {
            var messageBoxService = Locator.Current.GetService<IStandardMessageBoxService>();
            if (messageBoxService == null)
                return Task.CompletedTask;
            return UIThreadHelper.RunAsync(() => messageBoxService.ShowMessageBoxAsync(NonTranslatedStrings.NetworkConnectionLost, StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning, true));
        }
    }
}
