/*
 * Runs a small JSON HTTP API on HttpListener that lets outside tools add, remove and clear media
 * and query status and configuration. Start loads the media configuration and starts its file
 * watcher, then begins a background loop that accepts connections and hands each request to its
 * own task. StopAsync tears this down in reverse order. Each request gets CORS headers, an
 * optional API key check, routing by method and path to a controller, and a JSON response. An
 * OnRequestHandled event describing the outcome is raised last. The listener, cancellation source
 * and loop task are set and taken together under one lock.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using MilaFen.Core.Controllers;
using MilaFen.Core.Models;
using MilaFen.Core.Services;

namespace MilaFen.Core.Hosting
{
    public sealed class AutomationHttpServer : IDisposable
{
    /// <summary>
    /// Guards the listener, cancellation source and loop task so that Start and StopAsync swap them
    /// as a group.
    /// </summary>
    private readonly object _syncRoot = new();
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _listenTask;
    private bool _disposed;

    public event EventHandler<AutomationRequestEvent>? OnRequestHandled;
    public event EventHandler<string>? OnLog;

    /// <summary>
    /// True only while a listener exists and is accepting. StopAsync clears the field before
    /// stopping, so this turns false as soon as a stop begins.
    /// </summary>
    public bool IsRunning => _listener?.IsListening == true;

    public void Start(AutomationServerOptions options)
    {
        lock (_syncRoot)
        {
            // A second Start while listening is logged and ignored, and the new options are not
            // applied.
            if (IsRunning)
            {
                Log("Server is already running");
                return;
            }

            // Null options fall back to the default port, config file name and all-interface
            // binding. The null options are still passed on to each request, and the key checks
            // treat that as no key configured.
            var port = options?.Port ?? AutomationDefaults.Port;
            var configFile = options?.ConfigFile ?? "mediaConfig.json";
            var listenOnAll = options?.ListenOnAllInterfaces ?? true;

            // Load media lookup configuration
            MediaLookupService.LoadFromFile(configFile);
            
            // Start file watcher for hot-reload
            MediaLookupService.StartFileWatcher(configFile);

            var listener = new HttpListener();
            
            // If listenOnAll is true, use wildcard to bind to all network interfaces
            // Otherwise, bind to localhost only
            if (listenOnAll)
            {
                // The "+" wildcard matches any host name on the port. On Windows this binding
                // usually needs administrator rights or a URL reservation, while the localhost
                // prefixes do not.
                listener.Prefixes.Add($"http://+:{port}/");
            }
            else
            {
                // Both the name and the loopback address are registered, so a request that uses
                // either one in its Host header is matched.
                listener.Prefixes.Add($"http://localhost:{port}/");
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            }
            
            try
            {
                listener.Start();
            }
            catch (HttpListenerException ex)
            {
                // On failure the listener is closed and the exception is rethrown before any field
                // is assigned, so IsRunning stays false and a later Start can try again.
                Log($"Failed to start server: {ex.Message}");
                listener.Close();
                throw;
            }

            _listener = listener;
            _cts = new CancellationTokenSource();
            // The loop runs on the thread pool, so Start returns without waiting for any request.
            _listenTask = Task.Run(() => ListenLoopAsync(listener, _cts.Token, options));
            Log(listenOnAll 
                ? $"Server started on port {port} (all interfaces)"
                : $"Server started on port {port} (localhost only)");
        }
    }

    public async Task StopAsync()
    {
        HttpListener? listenerToStop;
        CancellationTokenSource? cts;
        Task? listenTask;

        lock (_syncRoot)
        {
            // Calling this when not started, or a second time, returns without doing anything.
            if (_listener == null) return;

            // The fields are taken and cleared under the lock, then shut down outside it, so the
            // await below does not run while the lock is held.
            listenerToStop = _listener;
            cts = _cts;
            listenTask = _listenTask;

            _listener = null;
            _cts = null;
            _listenTask = null;
        }

        try
        {
            // Cancelling first makes the loop's while check fail. Stop then makes the pending
            // GetContextAsync throw, so the loop wakes up and exits.
            cts?.Cancel();
            listenerToStop?.Stop();
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            // Close runs even if Stop threw, which releases the listener.
            listenerToStop?.Close();
        }

        if (listenTask != null)
        {
            try
            {
                // Any exception from the loop is swallowed, because stopping only needs to wait
                // for the loop to end. Requests already handed to their own tasks are not awaited.
                await listenTask.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        // The watcher is stopped only after the loop has ended.
        MediaLookupService.StopFileWatcher();
        Log("Server stopped");
    }

    private async Task ListenLoopAsync(HttpListener listener, CancellationToken token,
        AutomationServerOptions options)
    {
        // Each accepted context is handed off without being awaited, so a slow request does not
        // hold up the next accept.
        while (!token.IsCancellationRequested)
        {
            HttpListenerContext? context = null;

            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (HttpListenerException)
            {
                // An HttpListenerException while still listening leaves the context null, and the
                // loop goes round to accept again. Once the listener has stopped, the loop exits.
                if (!listener.IsListening) break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }

            if (context == null)
                continue;

            // The token only keeps a queued task from starting after cancellation. Processing that
            // has already begun is not cancelled.
            _ = Task.Run(() => ProcessRequestAsync(context, options), token);
        }
    }

    private async Task ProcessRequestAsync(HttpListenerContext context, AutomationServerOptions options)
    {
        try
        {
            var request = context.Request;
            var response = context.Response;
            // CORS headers are added to every response, including preflight, so browser pages on
            // other origins can call the API.
            AddCorsHeaders(response);

            // Preflight OPTIONS requests are answered with 200 and an empty body, and they skip
            // the API key check.
            if (request.HttpMethod.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                response.StatusCode = (int) HttpStatusCode.OK;
                response.Close();
                return;
            }

            // Trailing slashes are dropped, so "/api/ping/" routes the same as "/api/ping". The
            // root "/" trims to empty and is set back to "/". Route matching below is
            // case-sensitive.
            var path = request.Url?.AbsolutePath?.TrimEnd('/') ?? "/";
            if (string.IsNullOrWhiteSpace(path)) path = "/";

            // Only POST bodies are read, and every other method gets an empty body.
            var body = request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase)
                ? await ReadRequestBodyAsync(request).ConfigureAwait(false)
                : string.Empty;

            var result = await RouteRequestAsync(request, path, options, body).ConfigureAwait(false);

            await WriteResponseAsync(response, result).ConfigureAwait(false);
            // The event is raised only after the response has been written, so subscribers don't
            // delay the client.
            PublishRequestHandled(path, request.HttpMethod, result, body);
        }
        catch (Exception ex)
        {
            // The server first tries to send a 500 JSON error. If the response can no longer be
            // written, the connection is aborted instead.
            Log($"Request error: {ex.Message}");

            try
            {
                await WriteResponseAsync(context.Response, ApiResult.ServerError("Internal server error"))
                    .ConfigureAwait(false);
            }
            catch
            {
                context.Response.Abort();
            }
        }
    }

    private static bool IsApiKeyRequired(HttpListenerRequest request, AutomationServerOptions options)
    {
        // A key is demanded only when one is configured and the flag for this request's method is
        // set. With both flags false, as by default, a configured key is never checked.
        if (options == null || string.IsNullOrWhiteSpace(options.ApiKey))
            return false;

        var isPost = request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase);
        var isGet = request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase);

        if (isPost && options.RequireApiKeyOnPosts) return true;
        if (isGet && options.RequireApiKeyOnGets) return true;
        return false;
    }

    private static bool IsApiKeyValid(HttpListenerRequest request, AutomationServerOptions options)
    {
        // The X-Api-Key header must match the key exactly, case included. A missing header is null
        // and fails whenever a key is configured.
        if (options == null || string.IsNullOrWhiteSpace(options.ApiKey))
            return true;

        var key = request.Headers["X-Api-Key"];
        return string.Equals(key, options.ApiKey, StringComparison.Ordinal);
    }

    private static async Task<ApiResult> RouteRequestAsync(
        HttpListenerRequest request,
        string path,
        AutomationServerOptions options,
        string body)
    {
        // Authorization runs before routing, so an unknown path sent without a valid key gets 401
        // rather than 404.
        if (IsApiKeyRequired(request, options) && !IsApiKeyValid(request, options))
        {
            return new ApiResult
            {
                StatusCode = 401,
                Response = ApiResponse.ErrorResponse("Unauthorized")
            };
        }

        // Methods other than POST and GET get 404.
        return request.HttpMethod.ToUpperInvariant() switch
        {
            "POST" => await HandlePostAsync(request, path, body).ConfigureAwait(false),
            "GET" => HandleGet(path),
            _ => ApiResult.NotFound("Endpoint not found")
        };
    }

    private static async Task<ApiResult> HandlePostAsync(HttpListenerRequest request, string path, string body)
    {
        // A missing or unparsable body is passed on as a default MediaRequest (Id 0, no SubId)
        // instead of being rejected here.
        return path switch
        {
            "/api/media/add" => MediaController.AddMedia(
                DeserializeBody<MediaRequest>(body) ?? new MediaRequest()),
            "/api/media/remove" => MediaController.RemoveMedia(
                DeserializeBody<MediaRequest>(body) ?? new MediaRequest()),
            "/api/media/clear" => MediaController.ClearAll(),
            "/api/config/reload" => ConfigController.ReloadConfig(),
            _ => ApiResult.NotFound("Endpoint not found")
        };
    }

    private static ApiResult HandleGet(string path)
    {
        return path switch
        {
            "/api/media/active" => MediaController.GetActiveMedia(),
            "/api/ping" => StatusController.Ping(),
            "/api/status" => StatusController.GetStatus(),
            "/api/config/items" => ConfigController.GetConfigItems(),
            _ => ApiResult.NotFound("Endpoint not found")
        };
    }

    private static async Task<string> ReadRequestBodyAsync(HttpListenerRequest request)
    {
        // Decodes with the request's declared charset and falls back to UTF-8. Disposing the
        // reader also closes the request input stream.
        if (!request.HasEntityBody) return string.Empty;

        using var reader = new StreamReader(
            request.InputStream,
            request.ContentEncoding ?? Encoding.UTF8);

        return await reader.ReadToEndAsync().ConfigureAwait(false);
    }

    private static T? DeserializeBody<T>(string body)
    {
        // A blank body or malformed JSON returns default (null for classes) instead of throwing,
        // so bad input does not turn into a 500.
        if (string.IsNullOrWhiteSpace(body))
            return default;

        try
        {
            return JsonConvert.DeserializeObject<T>(body);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static async Task WriteResponseAsync(HttpListenerResponse response, ApiResult result)
    {
        try
        {
            // Only the ApiResponse is serialized, and the status code travels in the HTTP status
            // line. ContentLength64 is the UTF-8 byte count, not the character count.
            response.ContentType = "application/json";
            response.StatusCode = result.StatusCode;

            var payload = JsonConvert.SerializeObject(result.Response);
            var buffer = Encoding.UTF8.GetBytes(payload);
            response.ContentLength64 = buffer.Length;
            await response.OutputStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
        }
        finally
        {
            // Closing the output stream ends the response, even when writing failed.
            response.OutputStream.Close();
        }
    }

    private static void AddCorsHeaders(HttpListenerResponse response)
    {
        // Any origin may call the API, and X-Api-Key is listed so that browsers allow the key
        // header on cross-origin requests.
        response.Headers["Access-Control-Allow-Origin"] = "*";
        response.Headers["Access-Control-Allow-Methods"] = "GET,POST,OPTIONS";
        response.Headers["Access-Control-Allow-Headers"] = "Content-Type, X-Api-Key";
    }

    private void Log(string message)
    {
        OnLog?.Invoke(this, message);
    }

    private void PublishRequestHandled(string path, string method, ApiResult result, string body)
    {
        var response = result.Response;

        // Success comes from the response body when there is one, otherwise from the status being
        // in the 2xx range, for example 201 gives true and 404 gives false.
        var evt = new AutomationRequestEvent
        {
            Path = path,
            Method = method,
            StatusCode = result.StatusCode,
            Success = response?.Success ?? result.StatusCode >= 200 && result.StatusCode < 300,
            Message = response?.Message ?? string.Empty,
            TimestampUtc = DateTime.UtcNow.ToString("o")
        };

        // Try to extract Id and SubId from add/remove requests
        if (method.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
            (path.Equals("/api/media/add", StringComparison.OrdinalIgnoreCase) ||
             path.Equals("/api/media/remove", StringComparison.OrdinalIgnoreCase)))
        {
            // The body is parsed again here. A body that fails to parse leaves Id and SubId null
            // on the event.
            var mediaRequest = DeserializeBody<MediaRequest>(body);
            if (mediaRequest != null)
            {
                evt.Id = mediaRequest.Id;
                evt.SubId = mediaRequest.SubId;
            }
        }

        OnRequestHandled?.Invoke(this, evt);
    }

    public void Dispose()
    {
        // The flag makes repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;

        try
        {
            // Blocks until StopAsync finishes and swallows any error it throws.
            StopAsync().GetAwaiter().GetResult();
        }
        catch
        {
        }
    }
}
}
