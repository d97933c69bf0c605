/*
 * Groups an email address, an HWnd value and a UseSystemBrowser flag for a calendar request.
 */
using Fennedor.Services.Tools.Models;

namespace Fennedor.Services.Tools.Internal.Models
{
    public class CalendarRequestModel
    {
        public string EmailAddress { get; set; }
        public nint HWnd { get; set; }
        public bool UseSystemBrowser { get; set; }
    }
}
