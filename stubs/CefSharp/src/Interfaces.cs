// Stand-in for CefSharp: the browser, frame, request and handler interfaces the app's code uses or implements
// (members as the app's callers and implementations give them).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace CefSharp
{
    /// <summary>
    /// Has only these three members; CefSharp's IWebBrowser also declares Load, the loading and
    /// console events and more.
    /// </summary>
    public interface IWebBrowser : IDisposable
    {
        string Address { get; }
        bool IsBrowserInitialized { get; }
        IBrowser GetBrowser();
    }

    public interface IBrowser : IDisposable
    {
        bool IsDisposed { get; }
        bool CanGoBack { get; }
        bool CanGoForward { get; }
        void GoBack();
        void GoForward();
        void Reload(bool ignoreCache = false);
        void StopLoad();
        void CloseBrowser(bool forceClose);
        IBrowserHost GetHost();
        IFrame MainFrame { get; }
    }

    public interface IBrowserHost : IDisposable
    {
        bool IsDisposed { get; }
        void SendTouchEvent(TouchEvent evt);
        void SendMouseMoveEvent(int x, int y, bool mouseLeave, CefEventFlags modifiers);
        void SendMouseClickEvent(int x, int y, MouseButtonType mouseButtonType, bool mouseUp, int clickCount, CefEventFlags modifiers);
        void SendMouseWheelEvent(int x, int y, int deltaX, int deltaY, CefEventFlags modifiers);
        void SendMouseWheelEvent(MouseEvent mouseEvent, int deltaX, int deltaY);
        void SendFocusEvent(bool setFocus);
        void SetAudioMuted(bool mute);
        bool IsAudioMuted { get; }
    }

    public interface IFrame : IDisposable
    {
        bool IsDisposed { get; }
        bool IsMain { get; }
        string Url { get; }
        void LoadUrl(string url);
        void LoadHtml(string html, bool base64Encode);
    }

    public interface IRequest
    {
        string Url { get; set; }
        string Method { get; set; }
        NameValueCollection Headers { get; set; }
    }

    public interface IRequestCallback : IDisposable
    {
        bool IsDisposed { get; }
        void Continue(bool allow);
        void Cancel();
    }

    public interface IMenuModel
    {
        int Count { get; }
        bool Clear();
    }

    /// <summary>
    /// Empty here, while CefSharp's IContextMenuParams carries the click position, link URL and
    /// selection text; IWindowInfo, IPopupFeatures, IBrowserSettings and ISslInfo below are empty
    /// in the same way, unlike the library's.
    /// </summary>
    public interface IContextMenuParams
    {
    }

    public interface IRunContextMenuCallback : IDisposable
    {
    }

    public interface IWindowInfo
    {
    }

    public interface IPopupFeatures
    {
    }

    public interface IBrowserSettings
    {
    }

    public interface ISslInfo
    {
    }

    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName,
            WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo,
            IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);
        void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser);
        bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters,
            CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model,
            IRunContextMenuCallback callback);
    }

    public interface IDisplayHandler
    {
        void OnAddressChanged(IWebBrowser chromiumWebBrowser, AddressChangedEventArgs addressChangedArgs);
        bool OnAutoResize(IWebBrowser chromiumWebBrowser, IBrowser browser, CefSharp.Structs.Size newSize);
        bool OnCursorChange(IWebBrowser chromiumWebBrowser, IBrowser browser, IntPtr cursor, CefSharp.Enums.CursorType type,
            CefSharp.Structs.CursorInfo customCursorInfo);
        void OnTitleChanged(IWebBrowser chromiumWebBrowser, TitleChangedEventArgs titleChangedArgs);
        void OnFaviconUrlChange(IWebBrowser chromiumWebBrowser, IBrowser browser, IList<string> urls);
        void OnFullscreenModeChange(IWebBrowser chromiumWebBrowser, IBrowser browser, bool fullscreen);
        void OnLoadingProgressChange(IWebBrowser chromiumWebBrowser, IBrowser browser, double progress);
        bool OnTooltipChanged(IWebBrowser chromiumWebBrowser, ref string text);
        void OnStatusMessage(IWebBrowser chromiumWebBrowser, StatusMessageEventArgs statusMessageArgs);
        bool OnConsoleMessage(IWebBrowser chromiumWebBrowser, ConsoleMessageEventArgs consoleMessageArgs);
    }

    public interface ILoadHandler
    {
        void OnLoadingStateChange(IWebBrowser chromiumWebBrowser, LoadingStateChangedEventArgs loadingStateChangedArgs);
        void OnFrameLoadStart(IWebBrowser chromiumWebBrowser, FrameLoadStartEventArgs frameLoadStartArgs);
        void OnFrameLoadEnd(IWebBrowser chromiumWebBrowser, FrameLoadEndEventArgs frameLoadEndArgs);
        void OnLoadError(IWebBrowser chromiumWebBrowser, LoadErrorEventArgs loadErrorArgs);
    }

    /// <summary>
    /// Declares only two of the request callbacks; CefSharp's IRequestHandler also declares
    /// OnBeforeBrowse, GetAuthCredentials, OnRenderProcessTerminated and others.
    /// </summary>
    public interface IRequestHandler
    {
        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request,
            bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
        bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo,
            IRequestCallback callback);
    }

    /// <summary>
    /// Declares only OnBeforeResourceLoad; CefSharp's IResourceRequestHandler also declares
    /// GetResourceHandler, OnResourceRedirect, OnResourceResponse and others.
    /// </summary>
    public interface IResourceRequestHandler : IDisposable
    {
        CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback);
    }

    public interface ICookieVisitor : IDisposable
    {
        bool Visit(Cookie cookie, int count, int total, ref bool deleteCookie);
    }

    /// <summary>
    /// SetCookie and DeleteCookies take no callback here; CefSharp's take an optional callback as
    /// their last argument.
    /// </summary>
    public interface ICookieManager
    {
        bool VisitAllCookies(ICookieVisitor visitor);
        bool DeleteCookies(string url = null, string name = null);
        bool SetCookie(string url, Cookie cookie);
    }
}
