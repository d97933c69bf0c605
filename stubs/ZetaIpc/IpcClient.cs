// Stand-in for the ZetaIpc client (package not served): POSTs a string to
// http://127.0.0.1:<port>/ and returns the string the server answers. Only the members the suite calls.
using System;
using System.Net;
using System.Text;

namespace ZetaIpc.Runtime.Client
{
    public class IpcClient
    {
        private int _port;

        /// <summary>Milliseconds a request may take before it fails.</summary>
        public int Timeout { get; set; } = 30000;

        public void Initialize(int port)
        {
            _port = port;
        }

        public string Send(string request)
        {
            if (_port <= 0 || _port > 65535)
            {
                throw new IpcClientException("Invalid port " + _port + ".");
            }

            using (var client = new TimedWebClient(Timeout))
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "text/plain; charset=utf-8";
                return client.UploadString("http://127.0.0.1:" + _port + "/", "POST", request ?? string.Empty);
            }
        }

        private class TimedWebClient : WebClient
        {
            private readonly int _timeout;

            public TimedWebClient(int timeout)
            {
                _timeout = timeout;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);
                request.Timeout = _timeout;
                if (request is HttpWebRequest http)
                {
                    http.ReadWriteTimeout = _timeout;
                    http.Proxy = null;
                    http.KeepAlive = false;
                }
                return request;
            }
        }
    }

    public class IpcClientException : Exception
    {
        public IpcClientException(string message) : base(message)
        {
        }

        public IpcClientException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
