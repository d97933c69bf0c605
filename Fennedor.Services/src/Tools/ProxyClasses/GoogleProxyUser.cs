/*
 * An eagerly created singleton whose only member is a CalendarClass holding a back-reference to
 * it. The private constructor limits creation to the static Instance field, which is public and
 * can be reassigned.
 */
using ReactiveUI;
using Fennedor.Services.Tools.Web_Proxy;
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.Web.Enums;
using Fennedor.Services.Web.Models;

namespace Fennedor.Services.Tools.ProxyClasses
{
    internal class GoogleProxyUser
    {
        private GoogleProxyUser()
        {
            Calendar = new CalendarClass(this);
        }
        public static GoogleProxyUser Instance = new GoogleProxyUser();
        public class CalendarClass
        {
            private GoogleProxyUser parent;
            internal CalendarClass(GoogleProxyUser parent)
            {
                this.parent = parent;
            }
        }
        public CalendarClass Calendar { get; }
    }
}
