using System.Diagnostics;
using System.Threading.Tasks;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services;

namespace Fennedor.Reactiv.Services.Licensing
{
    /// <summary>
    /// The purchase side of the licence: the freemium popup that a gated feature shows, and the
    /// purchase page it leads to.
    /// </summary>
    public partial class LicensingService
    {
        /// <summary>
        /// Where the purchase page is opened (BuyNow_SendToBrowser).
        /// </summary>
        public const string BuyNowUrl = "https://licensing.example/buy/";

        /// <summary>
        /// Opens the purchase page in the default browser.
        /// </summary>
        public void BuyNow_SendToBrowser()
        {
            Process.Start(new ProcessStartInfo(BuyNowUrl) { UseShellExecute = true });
        }

        /// <summary>
        /// Tells the user that a feature needs a licence (the text names it; none gives the general
        /// freemium text) and offers the purchase page. Returns how the popup was closed.
        /// </summary>
        public Task<StandardMessageBoxResult> ShowFreemiumPopup(string popupText = null)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                var vm = new FreemiumPopupViewModel
                {
                    PopupText = popupText ?? LocalizationProviderHelper.GetLocalizedValue<string>("FreemiumMode")
                };
                return Locator.Current.GetService<IDialogHostService>().ShowDialogAsync<StandardMessageBoxResult>(vm);
            });
        }
    }
}
