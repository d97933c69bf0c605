/*
 * Gives each request a timeout in milliseconds, sixty seconds by default or as passed in.
 */
using System;
using System.Net;

namespace Fennedor.Helpers
{
    public class TimeoutWebClient : WebClient
    {
        public int Timeout { get; set; }


        public TimeoutWebClient() => this.Timeout = 60000;
        public TimeoutWebClient(int timeout) => this.Timeout = timeout;

        protected override WebRequest GetWebRequest(
          Uri address)
        {
            WebRequest webRequest = base.GetWebRequest(address);
            // Read per request, so changing Timeout affects later downloads.
            webRequest.Timeout = this.Timeout;
            return webRequest;
        }
    }
}
