/*
 * Pairs a web user, of any BaseWebUser subtype, with the status of the request that produced it.
 */
using Fennedor.Services.Web.Enums;
using Fennedor.Services.Web.Helpers;

namespace Fennedor.Services.Web.Models
{
    public class UserResult
    {
        public BaseWebUser User { get; set; }
        public WebRequestResult Result { get; set; }
    }
}
