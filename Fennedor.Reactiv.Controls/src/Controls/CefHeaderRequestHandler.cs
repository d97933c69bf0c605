/*
 * Adds default Accept-Language and client-hint headers to HTTP requests made by a CEF browser, and
 * sends certificate errors to an optional asynchronous prompt. The request handler reads the
 * Chrome major version from a configured user-agent override when it is built, composes the brand
 * list once, and gives the precomputed strings to a new resource handler on each request. On a
 * certificate error it either rejects at once when no prompt is set, or runs the prompt on a
 * background task and completes the callback on the CEF UI thread. The callback is disposed after
 * it is completed.
 */
using System;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Handler;
using Splat;

namespace Fennedor.Reactiv.Controls
{
    internal sealed class CefHeaderRequestHandler : RequestHandler
    {
        /// <summary>
        /// Receives the error code and URL and resolves to true to accept the certificate; when
        /// null, every certificate error is rejected.
        /// </summary>
        private readonly Func<CefErrorCode, string, Task<bool>> certificatePromptHandler;

        private readonly string acceptLanguage;
        private readonly string clientHintBrands;
        private readonly string clientHintPlatform;

        public CefHeaderRequestHandler(PlayerSettings settings, Func<CefErrorCode, string, Task<bool>> certificatePromptHandler = null)
        {
            this.certificatePromptHandler = certificatePromptHandler;
            acceptLanguage = "en-US,en;q=0.9";
            clientHintPlatform = "\"Windows\"";

            // Kept when there is no override, or when the override has no "Chrome/" followed by at
            // least one digit.
            var majorVersion = "120";

            if (settings != null && !string.IsNullOrWhiteSpace(settings.CEFUserAgentOverride))
            {
                var userAgent = settings.CEFUserAgentOverride;

                var chromeToken = "Chrome/";
                // Example: an override containing "Chrome/119.0.6045.105" gives "119", because the
                // scan stops at the first non-digit after the token; "Chrome/x" leaves end equal
                // to chromeIndex, so the default stays.
                var chromeIndex = userAgent.IndexOf(chromeToken, StringComparison.OrdinalIgnoreCase);
                if (chromeIndex >= 0)
                {
                    chromeIndex += chromeToken.Length;
                    var end = chromeIndex;
                    while (end < userAgent.Length && char.IsDigit(userAgent[end]))
                    {
                        end += 1;
                    }

                    if (end > chromeIndex)
                    {
                        majorVersion = userAgent.Substring(chromeIndex, end - chromeIndex);
                    }
                }
            }

            // Composed once here so that every per-request handler reuses the same string.
            clientHintBrands = $"\"Not_A Brand\";v=\"8\", \"Chromium\";v=\"{majorVersion}\", \"Google Chrome\";v=\"{majorVersion}\"";
        }

        protected override IResourceRequestHandler GetResourceRequestHandler(
            IWebBrowser chromiumWebBrowser,
            IBrowser browser,
            IFrame frame,
            IRequest request,
            bool isNavigation,
            bool isDownload,
            string requestInitiator,
            ref bool disableDefaultHandling)
        {
            // A new handler is made for each request, but all of them share the strings computed
            // in the constructor.
            return new CefHeaderResourceRequestHandler(acceptLanguage, clientHintBrands, clientHintPlatform);
        }

        protected override bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            // With no callback the decision can't be delivered later, so returning false leaves
            // the error to CEF's default handling.
            if (callback == null)
            {
                return false;
            }

            var promptHandler = certificatePromptHandler;
            if (promptHandler == null)
            {
                CompleteCertificateCallback(callback, false);
                return true;
            }

            // The prompt runs off the CEF thread so that awaiting user input doesn't block it;
            // returning true below keeps the request pending until the callback is completed.
            Task.Run(async () =>
            {
                var allow = false;

                try
                {
                    allow = await promptHandler(errorCode, requestUrl).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A prompt that throws counts as a rejection.
                    LogHost.Default.Warn(ex, ex.Message, nameof(OnCertificateError));
                    allow = false;
                }

                try
                {
                    // Continue is marshalled back onto the CEF UI thread.
                    await Cef.UIThreadTaskFactory.StartNew(() => CompleteCertificateCallback(callback, allow)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LogHost.Default.Warn(ex, ex.Message, nameof(OnCertificateError));
                    // If scheduling on the UI thread fails, the request is rejected directly from
                    // this background task.
                    CompleteCertificateCallback(callback, false);
                }
            });

            return true;
        }

        /// <summary>
        /// Continues only if the callback isn't disposed, then always disposes it, so each callback
        /// is completed at most once; exceptions from Continue are logged and not rethrown.
        /// </summary>
        private static void CompleteCertificateCallback(IRequestCallback callback, bool allow)
        {
            if (callback == null)
            {
                return;
            }

            try
            {
                if (!callback.IsDisposed)
                {
                    callback.Continue(allow);
                }
            }
            catch (Exception ex)
            {
                LogHost.Default.Warn(ex, ex.Message, nameof(CompleteCertificateCallback));
            }
            finally
            {
                callback.Dispose();
            }
        }
    }

    internal sealed class CefHeaderResourceRequestHandler : ResourceRequestHandler
    {
        private readonly string acceptLanguage;
        private readonly string clientHintBrands;
        private readonly string clientHintPlatform;

        public CefHeaderResourceRequestHandler(string acceptLanguage, string clientHintBrands, string clientHintPlatform)
        {
            this.acceptLanguage = acceptLanguage;
            this.clientHintBrands = clientHintBrands;
            this.clientHintPlatform = clientHintPlatform;
        }

        protected override CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.Url))
            {
                return CefReturnValue.Continue;
            }

            // This lets http and https URLs through; any other scheme is passed on with its
            // headers unchanged.
            if (!request.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                return CefReturnValue.Continue;
            }

            var headers = request.Headers;

            // Headers that are missing or blank are filled; values already set on the request are
            // kept.
            if (string.IsNullOrWhiteSpace(headers["Accept-Language"]))
            {
                headers["Accept-Language"] = acceptLanguage;
            }

            if (string.IsNullOrWhiteSpace(headers["Sec-CH-UA"]))
            {
                headers["Sec-CH-UA"] = clientHintBrands;
            }

            if (string.IsNullOrWhiteSpace(headers["Sec-CH-UA-Mobile"]))
            {
                // "?0" is the structured-header boolean false, which reports a non-mobile client.
                headers["Sec-CH-UA-Mobile"] = "?0";
            }

            if (string.IsNullOrWhiteSpace(headers["Sec-CH-UA-Platform"]))
            {
                headers["Sec-CH-UA-Platform"] = clientHintPlatform;
            }

            // Writing the collection back applies the filled-in values to the outgoing request.
            request.Headers = headers;

            return CefReturnValue.Continue;
        }
    }
}
