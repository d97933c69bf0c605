// Stand-in for the ZetaIpc server (package not served): an HttpListener on http://127.0.0.1:<port>/
// that raises ReceivedRequest for each POSTed string and answers with the handler's Response.
// Only the members the suite calls.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ZetaIpc.Runtime.Server
{
    public class ReceivedRequestEventArgs : EventArgs
    {
        public ReceivedRequestEventArgs(string request)
        {
            Request = request;
        }

        public string Request { get; }

        public string Response { get; set; }

        public bool Handled { get; set; }
    }

    public class IpcServer : IDisposable
    {
        private HttpListener _listener;
        private Thread _thread;

        public event EventHandler<ReceivedRequestEventArgs> ReceivedRequest;

        public int Port { get; private set; }

        public void Start(int port)
        {
            Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            _listener = listener;
            Port = port;
            _thread = new Thread(() => Listen(listener)) { IsBackground = true, Name = "IpcServer:" + port };
            _thread.Start();
        }

        public void Stop()
        {
            var listener = _listener;
            _listener = null;
            if (listener != null)
            {
                try { listener.Stop(); } catch (ObjectDisposedException) { }
                try { listener.Close(); } catch (ObjectDisposedException) { }
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                string request;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    request = reader.ReadToEnd();
                }

                var args = new ReceivedRequestEventArgs(request);
                string error = null;
                try
                {
                    ReceivedRequest?.Invoke(this, args);
                }
                catch (Exception e)
                {
                    error = e.Message;
                }

                var body = Encoding.UTF8.GetBytes(args.Response ?? string.Empty);
                context.Response.StatusCode = error == null ? 200 : 500;
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.OutputStream.Close();
            }
            catch (Exception)
            {
                try { context.Response.Abort(); } catch (Exception) { }
            }
        }
    }
}
