/*
 * Bundles an email string, an IntPtr HWnd and a UseSystemBrowser flag for sign-in.
 */
namespace Fennedor.Services.Tools.Internal.Models
{
    public class CalendarSignInRequest
    {
        public string Email { get; set; }
        public System.IntPtr HWnd { get; set; }
        public bool UseSystemBrowser { get; set; }
    }
}
