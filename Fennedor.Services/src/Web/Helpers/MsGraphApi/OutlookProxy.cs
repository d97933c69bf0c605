/*
 * Holds a Graph client and its owning user proxy; beyond storing them, it defines no members.
 */
using Microsoft.Graph;

namespace Fennedor.Services.Web.Helpers.MsGraphApi
{
    public class OutlookProxy
    {
        private GraphServiceClient client;
        private MicrosoftUserProxy userProxy;

        internal OutlookProxy(GraphServiceClient client, MicrosoftUserProxy userProxy)
        {
            this.client = client;
            this.userProxy = userProxy;
        }
    }
}
