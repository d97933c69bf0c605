/*
 * Runs the HTTP side of the remote keyboard as a process-wide singleton: an HttpListener on the
 * preferred IP and on localhost feeds requests one at a time from a background loop into a
 * path-based router. The router serves embedded images and text, a cached keyboard page and ping
 * replies, forwards text and link input to ShadowSenseTools, hands uploads and downloads to
 * FileManager, and lets UserManager record who is connected. Feature switches and display settings
 * are saved to the stored settings and, when changed, rebuild the cached page; feature switches
 * and the IP also restart the listener. StartAsync, Stop and the loop coordinate through IsRunning
 * and httpListener, and Stop must abort the listener to release the loop blocked in GetContext.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Helpers.Internal;
using Fennedor.Services.NetworkServices.Helpers;

namespace Fennedor.Services.NetworkServices.Services
{
    internal class HtmlKeyboardServer : IDisposable
    {
        // Create and expose a static singleton instance.
        public static HtmlKeyboardServer Instance { get; } = new HtmlKeyboardServer();

        #region Local Private Variables

        /// <summary>
        /// Cached rendered keyboard page, rebuilt by every setter that changes what ResourceHelper
        /// writes into it, and served as it is for requests without a userName.
        /// </summary>
        private byte[] keyboardPage;
        /// <summary>
        /// Current listener, null while stopped; replaced on each start and disposed by Stop.
        /// </summary>
        private HttpListener httpListener;

        /// <summary>
        /// Backing fields start from the stored settings, so the getters are valid before the
        /// constructor body runs.
        /// </summary>
        private bool _EnableRemoteText = RegestryServicePaths.Keyboard.EnableRemoteText;
        private bool _EnableFileTransfer = RegestryServicePaths.Keyboard.EnableFileTransfer;
        private bool _EnableWebBrowsing = RegestryServicePaths.Keyboard.EnableWebBrowsing;
        private bool _EnableDownload = RegestryServicePaths.Keyboard.EnableDownload;

        private string _Title = RegestryServicePaths.Keyboard.Title;
        private string _PreferredIP = RegestryServicePaths.Keyboard.PreferredIP;
        private string _CustomDisplayHostname = RegestryServicePaths.Keyboard.CustomDisplayHostname;
        /// <summary>
        /// Assumed Available until RefreshShadowSenseStatus queries the device.
        /// </summary>
        private ShadowSenseEnum _ShadowSenseStatus = ShadowSenseEnum.Available;

        #endregion

        private HtmlKeyboardServer()
        {
            // Created first because every setter below may call HtmlHelper.GetWebPage.
            HtmlHelper = new ResourceHelper(this);

            // The setters act only on a change and the fields already hold these stored values, so
            // these assignments normally neither save nor restart anything.
            EnableRemoteText = RegestryServicePaths.Keyboard.EnableRemoteText;
            EnableFileTransfer = RegestryServicePaths.Keyboard.EnableFileTransfer;
            EnableWebBrowsing = RegestryServicePaths.Keyboard.EnableWebBrowsing;
            EnableDownload = RegestryServicePaths.Keyboard.EnableDownload;
        }

        #region Local Properties

        private ResourceHelper HtmlHelper { get; }

        public bool IsRunning { get; private set; }

        public string FileDownloadPath { get; set; } = string.Empty;

        public string FileDownloadJson { get; set; } = string.Empty;

        /// <summary>
        /// Each feature switch saves the new value and updates its field before RestartServices, so
        /// the rebuilt page sees it; an unchanged value does nothing.
        /// </summary>
        public bool EnableRemoteText
        {
            get => _EnableRemoteText;
            set
            {
                if (_EnableRemoteText != value)
                {
                    RegestryServicePaths.Keyboard.EnableRemoteText = value;
                    _EnableRemoteText = value;
                    RestartServices();
                }
            }
        }

        public bool EnableFileTransfer
        {
            get => _EnableFileTransfer;
            set
            {
                if (_EnableFileTransfer != value)
                {
                    RegestryServicePaths.Keyboard.EnableFileTransfer = value;
                    _EnableFileTransfer = value;
                    RestartServices();
                }
            }
        }

        public bool EnableWebBrowsing
        {
            get => _EnableWebBrowsing;
            set
            {
                if (_EnableWebBrowsing != value)
                {
                    RegestryServicePaths.Keyboard.EnableWebBrowsing = value;
                    _EnableWebBrowsing = value;
                    RestartServices();
                }
            }
        }

        public bool EnableDownload
        {
            get => _EnableDownload;
            set
            {
                if (_EnableDownload != value)
                {
                    RegestryServicePaths.Keyboard.EnableDownload = value;
                    _EnableDownload = value;
                    RestartServices();
                }
            }
        }

        /// <summary>
        /// Checked for every request in the listener loop; when false, requests are closed with no
        /// body while the listener keeps running.
        /// </summary>
        public bool EnableRemoteService { get; set; } = true;

        /// <summary>
        /// Rebuilds the page, stops everything and starts again only if at least one feature is
        /// enabled; with all four off the server stays stopped.
        /// </summary>
        private void RestartServices()
        {
            keyboardPage = HtmlHelper.GetWebPage("Keyboard.html");

            Stop();
            if (EnableRemoteText || EnableFileTransfer || EnableWebBrowsing || EnableDownload)
            {
                StartAsync();
            }
        }

        /// <summary>
        /// Title, CustomDisplayHostname and ShadowSenseStatus change only page content, so they
        /// rebuild the cached page without restarting the listener.
        /// </summary>
        public string Title
        {
            get => _Title;
            set
            {
                if (_Title != value)
                {
                    RegestryServicePaths.Keyboard.Title = value;
                    _Title = value;
                    keyboardPage = HtmlHelper.GetWebPage("Keyboard.html");
                }
            }
        }

        public string PreferredIP
        {
            get => _PreferredIP;
            set
            {
                // Null or empty values are ignored. A new IP needs new listener prefixes, so the
                // listener is always restarted; StartAsync then declines to start if the IP is not
                // valid.
                if (_PreferredIP != value && !string.IsNullOrEmpty(value))
                {
                    RegestryServicePaths.Keyboard.PreferredIP = value;
                    _PreferredIP = value;
                    keyboardPage = HtmlHelper.GetWebPage("Keyboard.html");
                    Stop();
                    StartAsync();
                }
            }
        }

        public string CustomDisplayHostname
        {
            get => _CustomDisplayHostname;
            set
            {
                if (_CustomDisplayHostname != value)
                {
                    RegestryServicePaths.Keyboard.CustomDisplayHostname = value;
                    _CustomDisplayHostname = value;
                    keyboardPage = HtmlHelper.GetWebPage("Keyboard.html");
                }
            }
        }

        /// <summary>
        /// A non-blank custom hostname takes priority over PreferredIP, and the URL is always plain
        /// http. It is used both in the page template and as the redirect target.
        /// </summary>
        public string HtmlKeyboardUrl
        {
            get
            {
                var hostInUse = string.IsNullOrWhiteSpace(_CustomDisplayHostname)
                    ? PreferredIP
                    : _CustomDisplayHostname;

                return HtmlHelper.GetKeyboardUrlFromIp(hostInUse);
            }
        }

        public ShadowSenseEnum ShadowSenseStatus
        {
            get => _ShadowSenseStatus;
            set
            {
                if (_ShadowSenseStatus != value)
                {
                    _ShadowSenseStatus = value;
                    keyboardPage = HtmlHelper.GetWebPage("Keyboard.html");
                }
            }
        }

        #endregion

        /// <summary>
        /// Runs synchronously despite its name; only the listener loop and the user purge run in
        /// background tasks. It does nothing while already running or when PreferredIP is not a
        /// valid address.
        /// </summary>
        public void StartAsync()
        {
            try
            {
                if (!IsRunning && NetworkHelper.IsValidIP(PreferredIP))
                {
                    // Set before the work below because the loop in RunServiceAsync runs only
                    // while IsRunning is true.
                    IsRunning = true;

                    // Status is read before the page is built so the text input tab is shown or
                    // hidden correctly.
                    RefreshShadowSenseStatus();

                    keyboardPage = HtmlHelper.GetWebPage("Keyboard.html");

                    UserManager.Instance.StartAsync();

                    RunServiceAsync(PreferredIP);
                }
            }
            catch (Exception ex)
            {
                Logger.Config.LogError("HtmlKeyboardServer.StartAsync() - \n" + ex.Message);
            }
        }

        /// <summary>
        /// Clearing IsRunning ends both background loops, and aborting the listener makes a blocked
        /// GetContext throw, which the loop takes as its signal to exit.
        /// </summary>
        public void Stop()
        {
            IsRunning = false;

            UserManager.Instance.Stop();

            // Skipped when no listener exists, so Stop can be called repeatedly or before any
            // start.
            if (httpListener is object)
            {
                httpListener.Abort();
                ((IDisposable)httpListener).Dispose();
                httpListener = null;
            }
        }

        /// <summary>
        /// Reads the ShadowSense status. A query that throws is logged and counts as NotAvailable.
        /// </summary>
        private void RefreshShadowSenseStatus()
        {
            try
            {
                ShadowSenseStatus = ShadowSenseTools.GetStatus();
            }
            catch (Exception ex)
            {
                ShadowSenseStatus = ShadowSenseEnum.NotAvailable;
                Logger.Config.LogError("ShadowSenseTools.GetStatus() - \n" + ex.Message);
            }
        }

        /// <summary>
        /// Registers two prefixes so the same port answers on the chosen IP and on localhost. A
        /// failure in Start is logged and the loop task is then never started.
        /// </summary>
        private void RunServiceAsync(string ipaddress)
        {
            try
            {
                httpListener = new HttpListener();
                httpListener.Prefixes.Add(HtmlHelper.GetKeyboardUrlFromIp(ipaddress));
                httpListener.Prefixes.Add(HtmlHelper.GetKeyboardUrlFromIp("localhost"));
                httpListener.Start();

                Task.Run(() =>
                {
                    try
                    {
                        RefreshShadowSenseStatus();

                        // Local copy, so Stop setting the field to null does not affect the loop,
                        // which instead leaves through the exception that Abort causes.
                        var httpListener = this.httpListener;
                        while (IsRunning && httpListener != null)
                        {
                            HttpListenerContext context;
                            try
                            {
                                // Blocks until a request arrives; requests are handled one after
                                // another on this thread.
                                context = httpListener.GetContext();
                            }
                            catch (ObjectDisposedException)
                            {
                                // Any of these three exceptions means the listener was aborted,
                                // disposed or stopped, so the loop ends.
                                break;
                            }
                            catch (InvalidOperationException)
                            {
                                break;
                            }
                            catch (HttpListenerException)
                            {
                                break;
                            }
                            if (EnableRemoteService)
                            {
                                // HandleWebRequest is async void and returns at its first await,
                                // so only the file-request download continues off this thread.
                                HandleWebRequest(context);
                            }
                            else
                            {
                                try
                                {
                                    context.Response.Close();
                                }
                                catch { }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Network.LogError(ex, true);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Network.LogError(ex, true);
            }
        }

        /// <summary>
        /// Routes by the lowercased local path, reading the query string separately. The finally
        /// block always closes the response, after any awaited download has finished.
        /// </summary>
        private async void HandleWebRequest(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.LocalPath.ToLowerInvariant();
                HttpListenerResponse response = context.Response;
                HttpListenerRequest request = context.Request;

                // CORS headers and content type are set before any body is written, since
                // HttpListener sends headers with the first write.
                SetResponseType(path, response);

                if (path.StartsWith("/reactiv/ping"))
                {
                    byte[] content = System.Text.Encoding.ASCII.GetBytes("Pinged");
                    response.ContentLength64 = content.Length;
                    response.OutputStream.Write(content, 0, content.Length);
                }
                else if (path.StartsWith("/reactiv/images"))
                {
                    // The rest of the path after the prefix is looked up by case-insensitive
                    // suffix match in ResourceHelper, so only the trailing resource name has to
                    // match.
                    var content = HtmlHelper.GetBinaryResource(path.Substring(17));
                    response.ContentLength64 = content.Length;
                    response.OutputStream.Write(content, 0, content.Length);
                }
                else if (path.StartsWith("/reactiv/resources"))
                {
                    var content = HtmlHelper.GetTextResource(path.Substring(20));
                    response.ContentLength64 = content.Length;
                    response.OutputStream.Write(content, 0, content.Length);
                }
                else
                {
                    // Status is re-read on every page or API request, and a change rebuilds the
                    // cached page before it is served.
                    RefreshShadowSenseStatus();
                    var userName = context.Request.QueryString["userName"];

                    // Any request without a userName gets the keyboard page, whatever its path.
                    if (string.IsNullOrWhiteSpace(userName?.ToLower()))
                    {
                        response.OutputStream.Write(keyboardPage, 0, keyboardPage.Length);
                    }
                    else if (path.StartsWith("/reactiv/signin"))
                    {
                        UserManager.Instance.LogUserRequestAsync(userName, context);
                    }
                    else if (path.StartsWith("/reactiv/api"))
                    {
                        UserManager.Instance.LogUserRequestAsync(userName, context);

                        // t and c are both typed as plain text; w is treated as a web link.
                        string T = context.Request.QueryString["t"];
                        if (T != null) ShadowSenseTools.SendText(T, userName, false);

                        string C = context.Request.QueryString["c"];
                        if (C != null) ShadowSenseTools.SendText(C, userName, false);

                        string W = context.Request.QueryString["w"];
                        if (W != null)
                        {
                            // Line breaks become spaces and one pass collapses double spaces, so
                            // four spaces become two, not one.
                            W = W.Trim().Replace('\n', ' ').Replace('\r', ' ').Replace("  ", " ");
                            ShadowSenseTools.SendText(W, userName, true);
                        }
                    }
                    else if (path.StartsWith("/reactiv/upload/files"))
                    {
                        UserManager.Instance.LogUserRequestAsync(userName, context);
                        // A request without a body is only recorded as user activity.
                        if (request.HasEntityBody) FileManager.Instance.SaveFile(request, userName);
                    }
                    else if (path.StartsWith("/reactiv/download/"))
                    {
                        if (path.StartsWith("/reactiv/download/filelist.json"))
                        {
                            // Returns whatever FileDownloadJson currently holds, which starts out
                            // empty.
                            var outbuffer = System.Text.Encoding.UTF8.GetBytes(FileDownloadJson);
                            response.ContentLength64 = outbuffer.Length;
                            response.OutputStream.Write(outbuffer, 0, outbuffer.Length);
                        }
                        else if (path.StartsWith("/reactiv/download/filerequest.txt"))
                        {
                            await FileManager.Instance.RequestFileDownload(request, response, userName);
                        }
                        else if (path.StartsWith("/reactiv/download/downloadfiles"))
                        {
                            // f is passed on unparsed; FileManager interprets the list.
                            string fileList = context.Request.QueryString["f"];
                            FileManager.Instance.ServeFiles(request, response, fileList);
                        }
                    }
                    else
                    {
                        // Only the exact path /reactiv serves the page with user logging. Any
                        // other path is redirected to HtmlKeyboardUrl, which carries no query
                        // string, so the follow-up request takes the no-userName branch above and
                        // gets the page.
                        if (path.Equals("/reactiv"))
                        {
                            UserManager.Instance.LogUserRequestAsync(userName, context);
                            response.OutputStream.Write(keyboardPage, 0, keyboardPage.Length);
                        }
                        else
                        {
                            response.Redirect(HtmlKeyboardUrl);
                        }
                    }
                }
            }
            catch (HttpListenerException ex)
            {
                Logger.Network.LogError(ex, true);
            }
            catch (Exception ex)
            {
                Logger.Network.LogError(ex, true);
            }
            finally
            {
                try
                {
                    context?.Response.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Adds CORS headers allowing any origin, then picks a content type from the last dot in
        /// the path; /reactiv/resources/site.css gives text/css. Unknown extensions and paths
        /// without a dot fall back to text/html. LocalPath excludes the query, so dots there are
        /// not considered.
        /// </summary>
        private void SetResponseType(string path, HttpListenerResponse response)
        {
            response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Accept, X-Requested-With");
            response.AddHeader("Access-Control-Allow-Methods", "GET,POST");
            response.AddHeader("Access-Control-Allow-Origin", "*");

            int dotPosition = path.LastIndexOf('.');
            if (dotPosition > 0)
            {
                string fileExtension = path.Substring(dotPosition).ToLower();
                switch (fileExtension)
                {
                    case ".css":
                        response.ContentType = "text/css";
                        break;

                    case ".html":
                        response.ContentType = "text/html";
                        break;

                    case ".js":
                        response.ContentType = "text/javascript";
                        break;

                    case ".rtf":
                        response.ContentType = "text/richtext";
                        break;

                    case ".txt":
                        response.ContentType = "text/plain";
                        break;

                    case ".xml":
                        response.ContentType = "text/xml";
                        break;

                    case ".gif":
                        response.ContentType = "image/gif";
                        break;

                    case ".jpg":
                        response.ContentType = "image/jpeg";
                        break;

                    case ".png":
                        response.ContentType = "image/png";
                        break;

                    case ".tiff":
                        response.ContentType = "image/tiff";
                        break;

                    case ".json":
                        response.ContentType = "application/json";
                        break;

                    case ".zip":
                        response.ContentType = "application/zip";
                        break;

                    default:
                        response.ContentType = "text/html";
                        break;
                }
                response.StatusCode = (int)HttpStatusCode.OK;
            }
            else
            {
                response.ContentType = "text/html";
            }
        }

        #region IDisposable Support

        private bool disposedValue; // To detect redundant calls
        /// <summary>
        /// Stops the server on the first call; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Stop();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
