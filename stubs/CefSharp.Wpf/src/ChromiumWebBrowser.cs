// Stand-in for CefSharp.Wpf: the ChromiumWebBrowser control. There is no Chromium engine behind it, so it draws
// no page. It keeps what a browser control reports: the address (bindable both ways), a title (the address, as
// for a page without one), back/forward history, initialization once loaded, and it runs the app's handlers for
// each navigation (request handler first, which may cancel it; then load start/end, address and title changes).
// Scripts have no engine to run in: ExecuteScriptAsync does nothing and EvaluateScriptAsync answers unsuccessful.
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control, IWebBrowser, INotifyPropertyChanged
    {
        public static readonly DependencyProperty AddressProperty = DependencyProperty.Register(
            nameof(Address), typeof(string), typeof(ChromiumWebBrowser),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnAddressChanged));

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(ChromiumWebBrowser),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPlainPropertyChanged));

        private static readonly DependencyPropertyKey IsBrowserInitializedPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(IsBrowserInitialized), typeof(bool), typeof(ChromiumWebBrowser), new PropertyMetadata(false, OnIsBrowserInitializedChanged));

        public static readonly DependencyProperty IsBrowserInitializedProperty = IsBrowserInitializedPropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey CanGoBackPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(CanGoBack), typeof(bool), typeof(ChromiumWebBrowser), new PropertyMetadata(false, OnPlainPropertyChanged));

        public static readonly DependencyProperty CanGoBackProperty = CanGoBackPropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey CanGoForwardPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(CanGoForward), typeof(bool), typeof(ChromiumWebBrowser), new PropertyMetadata(false, OnPlainPropertyChanged));

        public static readonly DependencyProperty CanGoForwardProperty = CanGoForwardPropertyKey.DependencyProperty;

        private readonly BrowserCore core = new BrowserCore();
        private bool settingAddressFromBrowser;
        private bool disposed;

        public ChromiumWebBrowser()
        {
            core.BeforeNavigate = RunRequestHandler;
            core.Navigated += url => RunOnUiThread(() => AfterNavigation(url));
            StopCommand = new RelayCommand(() => core.StopLoad());
            CleanupCommand = new RelayCommand(Dispose);
            Loaded += (s, e) =>
            {
                if (!IsBrowserInitialized && !disposed)
                {
                    SetValue(IsBrowserInitializedPropertyKey, true);
                    LifeSpanHandler?.OnAfterCreated(this, core);
                    if (!string.IsNullOrEmpty(Address))
                    {
                        core.Navigate(Address);
                    }
                }
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<LoadErrorEventArgs> LoadError;

        public string Address
        {
            get => (string)GetValue(AddressProperty);
            set => SetValue(AddressProperty, value);
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public bool IsBrowserInitialized => (bool)GetValue(IsBrowserInitializedProperty);
        public bool CanGoBack => (bool)GetValue(CanGoBackProperty);
        public bool CanGoForward => (bool)GetValue(CanGoForwardProperty);

        /// <summary>No script engine: nothing can run in the main frame.</summary>
        public bool CanExecuteJavascriptInMainFrame => false;

        public double ZoomLevel { get; private set; }

        public IContextMenuHandler MenuHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public ILoadHandler LoadHandler { get; set; }
        public IDisplayHandler DisplayHandler { get; set; }
        public IRequestHandler RequestHandler { get; set; }

        public ICommand StopCommand { get; }
        public ICommand CleanupCommand { get; }

        public IBrowser GetBrowser() => core;

        public IBrowserHost GetBrowserHost() => core.GetHost();

        public void Load(string url)
        {
            Address = url;
            if (IsBrowserInitialized && url == core.CurrentUrl)
            {
                core.Reload();
            }
        }

        /// <summary>Shows the markup as the document at the given URL.</summary>
        public void LoadHtml(string html, string url)
        {
            // The html argument is ignored and only url is navigated; real CefSharp serves the
            // given markup as the document at url.
            Load(url);
        }

        public void Back() => core.GoBack();

        public void Forward() => core.GoForward();

        public void Reload() => core.Reload();

        public void Reload(bool ignoreCache) => core.Reload(ignoreCache);

        public void SetZoomLevel(double zoomLevel)
        {
            ZoomLevel = zoomLevel;
        }

        public void ExecuteScriptAsync(string script)
        {
        }

        public Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            return Task.FromResult(new JavascriptResponse { Success = false, Message = "No script engine in this browser.", Result = null });
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            if (LifeSpanHandler == null || !LifeSpanHandler.DoClose(this, core))
            {
                LifeSpanHandler?.OnBeforeClose(this, core);
            }

            core.Dispose();
            MenuHandler = null;
            LifeSpanHandler = null;
            LoadHandler = null;
            DisplayHandler = null;
            RequestHandler = null;
        }

        private bool RunRequestHandler(string url)
        {
            var handler = RequestHandler;
            if (handler == null)
            {
                return true;
            }

            var request = new Request { Url = url };
            var disableDefault = false;
            var resourceHandler = handler.GetResourceRequestHandler(this, core, core.MainFrame, request, true, false, null, ref disableDefault);
            if (resourceHandler == null)
            {
                return true;
            }

            using (resourceHandler)
            using (var callback = new RequestCallback())
            {
                var answer = resourceHandler.OnBeforeResourceLoad(this, core, core.MainFrame, request, callback);
                var allowed = answer == CefReturnValue.Continue || (answer == CefReturnValue.ContinueAsync && callback.Answer != false);
                if (!allowed)
                {
                    RunOnUiThread(() => RaiseLoadError(url, CefErrorCode.Aborted, "The request was cancelled."));
                }

                return allowed;
            }
        }

        private void AfterNavigation(string url)
        {
            if (disposed)
            {
                return;
            }

            settingAddressFromBrowser = true;
            try
            {
                Address = url;
            }
            finally
            {
                settingAddressFromBrowser = false;
            }

            SetValue(CanGoBackPropertyKey, core.CanGoBack);
            SetValue(CanGoForwardPropertyKey, core.CanGoForward);

            LoadHandler?.OnLoadingStateChange(this, new LoadingStateChangedEventArgs(core, core.CanGoBack, core.CanGoForward, true));
            LoadHandler?.OnFrameLoadStart(this, new FrameLoadStartEventArgs(core, core.MainFrame));
            DisplayHandler?.OnAddressChanged(this, new AddressChangedEventArgs(core, url));

            Title = url;
            DisplayHandler?.OnTitleChanged(this, new TitleChangedEventArgs(core, url));

            // Every load here ends with HTTP status 200, since no request is made; real CefSharp
            // reports the status code of the actual response.
            var loadEnd = new FrameLoadEndEventArgs(core, core.MainFrame, 200);
            LoadHandler?.OnFrameLoadEnd(this, loadEnd);
            FrameLoadEnd?.Invoke(this, loadEnd);
            LoadHandler?.OnLoadingStateChange(this, new LoadingStateChangedEventArgs(core, core.CanGoBack, core.CanGoForward, false));
        }

        private void RaiseLoadError(string url, CefErrorCode code, string text)
        {
            var args = new LoadErrorEventArgs(core, core.MainFrame, code, text, url);
            LoadHandler?.OnLoadError(this, args);
            LoadError?.Invoke(this, args);
        }

        private void RunOnUiThread(Action action)
        {
            // Notifications arrive after the call that caused them, as they would from a browser process.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
        }

        private static void OnAddressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var browser = (ChromiumWebBrowser)d;
            browser.PropertyChanged?.Invoke(browser, new PropertyChangedEventArgs(e.Property.Name));
            if (!browser.settingAddressFromBrowser && browser.IsBrowserInitialized && e.NewValue is string url && url.Length > 0)
            {
                browser.core.Navigate(url);
            }
        }

        private static void OnIsBrowserInitializedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var browser = (ChromiumWebBrowser)d;
            browser.PropertyChanged?.Invoke(browser, new PropertyChangedEventArgs(e.Property.Name));
            browser.IsBrowserInitializedChanged?.Invoke(browser, e);
        }

        private static void OnPlainPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var browser = (ChromiumWebBrowser)d;
            browser.PropertyChanged?.Invoke(browser, new PropertyChangedEventArgs(e.Property.Name));
        }

        private sealed class RelayCommand : ICommand
        {
            private readonly Action action;

            public RelayCommand(Action action)
            {
                this.action = action;
            }

            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter) => action();
        }
    }
}
