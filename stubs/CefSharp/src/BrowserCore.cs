// Stand-in for CefSharp: the browser object behind a browser control. With no rendering engine it keeps the
// navigation state only: the current frame URL, back/forward history, mute state; input sent to its host is
// dropped because there is no page to receive it.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;

namespace CefSharp
{
    internal sealed class BrowserCore : IBrowser, IBrowserHost
    {
        private readonly List<string> history = new List<string>();
        private int historyIndex = -1;
        private readonly Frame mainFrame;

        public BrowserCore()
        {
            mainFrame = new Frame(this);
        }

        /// <summary>Raised after the main frame changed its URL: the URL and whether it was a history step.</summary>
        public event Action<string> Navigated;

        /// <summary>Asks the owner to load a URL (the owner decides whether the load goes ahead).</summary>
        public Func<string, bool> BeforeNavigate { get; set; }

        public event Action Closed;

        public bool IsDisposed { get; private set; }
        public bool IsClosed { get; private set; }
        public bool IsAudioMuted { get; private set; }
        public IFrame MainFrame => mainFrame;
        public bool CanGoBack => historyIndex > 0;
        public bool CanGoForward => historyIndex >= 0 && historyIndex < history.Count - 1;
        public string CurrentUrl => mainFrame.Url;

        /// <summary>
        /// Unlike CefSharp, where a load runs asynchronously and its events come later, here the
        /// URL and history change and Navigated fires before this method returns.
        /// </summary>
        public void Navigate(string url)
        {
            if (IsClosed || url == null)
            {
                return;
            }

            if (BeforeNavigate != null && !BeforeNavigate(url))
            {
                return;
            }

            if (historyIndex < history.Count - 1)
            {
                history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
            }

            history.Add(url);
            historyIndex = history.Count - 1;
            SetUrl(url);
        }

        public void GoBack()
        {
            if (CanGoBack)
            {
                historyIndex--;
                SetUrl(history[historyIndex]);
            }
        }

        public void GoForward()
        {
            if (CanGoForward)
            {
                historyIndex++;
                SetUrl(history[historyIndex]);
            }
        }

        /// <summary>
        /// The ignoreCache argument has no effect because nothing is fetched; the same URL is set
        /// again and Navigated fires, with no new history entry.
        /// </summary>
        public void Reload(bool ignoreCache = false)
        {
            if (!IsClosed && mainFrame.Url != null)
            {
                SetUrl(mainFrame.Url);
            }
        }

        /// <summary>
        /// The body is empty because no load is ever in progress here, whereas in CefSharp this
        /// stops the page that is loading.
        /// </summary>
        public void StopLoad()
        {
        }

        public void CloseBrowser(bool forceClose)
        {
            if (!IsClosed)
            {
                IsClosed = true;
                Closed?.Invoke();
            }
        }

        public IBrowserHost GetHost() => IsClosed ? null : this;

        private void SetUrl(string url)
        {
            mainFrame.SetUrl(url);
            Navigated?.Invoke(url);
        }

        public void SendTouchEvent(TouchEvent evt)
        {
        }

        public void SendMouseMoveEvent(int x, int y, bool mouseLeave, CefEventFlags modifiers)
        {
        }

        public void SendMouseClickEvent(int x, int y, MouseButtonType mouseButtonType, bool mouseUp, int clickCount, CefEventFlags modifiers)
        {
        }

        public void SendMouseWheelEvent(int x, int y, int deltaX, int deltaY, CefEventFlags modifiers)
        {
        }

        public void SendMouseWheelEvent(MouseEvent mouseEvent, int deltaX, int deltaY)
        {
        }

        public void SendFocusEvent(bool setFocus)
        {
        }

        public void SetAudioMuted(bool mute)
        {
            IsAudioMuted = mute;
        }

        public void Dispose()
        {
            CloseBrowser(true);
            IsDisposed = true;
            mainFrame.Dispose();
        }

        internal sealed class Frame : IFrame
        {
            private readonly BrowserCore owner;

            public Frame(BrowserCore owner)
            {
                this.owner = owner;
            }

            public bool IsDisposed { get; private set; }
            public bool IsMain => true;
            public string Url { get; private set; }

            internal void SetUrl(string url)
            {
                Url = url;
            }

            public void LoadUrl(string url)
            {
                owner.Navigate(url);
            }

            /// <summary>Loads markup as the frame's document: the frame's URL becomes a data URL holding it.</summary>
            public void LoadHtml(string html, bool base64Encode)
            {
                var url = base64Encode
                    ? "data:text/html;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html ?? string.Empty))
                    : "data:text/html," + Uri.EscapeDataString(html ?? string.Empty);
                owner.Navigate(url);
            }

            public void Dispose()
            {
                IsDisposed = true;
            }
        }
    }

    /// <summary>A request as handed to request handlers before a load.</summary>
    internal sealed class Request : IRequest
    {
        public string Url { get; set; }
        public string Method { get; set; } = "GET";
        public NameValueCollection Headers { get; set; } = new NameValueCollection();
    }

    /// <summary>A callback that records its one answer.</summary>
    internal sealed class RequestCallback : IRequestCallback
    {
        public bool? Answer { get; private set; }
        public bool IsDisposed { get; private set; }

        public void Continue(bool allow)
        {
            if (!IsDisposed && Answer == null)
            {
                Answer = allow;
            }
        }

        public void Cancel()
        {
            Continue(false);
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}
