/*
 * Shows a tour dialog whose pages come from TourDialogViewModel, embedding a WebView2 for web
 * video and a media element for local video. Each activation ensures a WebView2 exists, puts it in
 * BrowserHost and subscribes so that the view model's refresh command reloads it, WebVideoAddress
 * changes navigate it, and IsFinalPage picks the next button's icon. Deactivation stops the local
 * video, disposes and drops the WebView2 and disposes the view's own subscriptions. The next and
 * previous handlers clear the media flags before stepping TourIndex. A nested CefSharp life-span
 * handler cancels pop-up windows.
 */
using System;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CefSharp;
using ReactiveUI;
using Splat;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Microsoft.Web.WebView2.Wpf;

namespace Fennedor.Reactiv.Controls.Views.Dialogs
{
    public partial class TourDialogView : UserControl, IViewFor<TourDialogViewModel>, IDisposable
    {
        /// <summary>
        /// Builds the view and fixes the header and navigation row heights. Each activation
        /// without a WebView2 (the first, or one after a deactivation released it) creates one and
        /// places it in BrowserHost.
        /// </summary>
        public TourDialogView()
        {
            InitializeComponent();
            // Lets XAML bindings see the view model; the subscription sits in disposables, so
            // Dispose ends it.
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);

            var settings = Locator.Current.GetService<PlayerSettings>();
            TourMainGrid.RowDefinitions[0].Height = new GridLength(120.0);
            ContentGrid.RowDefinitions[1].Height = new GridLength(80.0);
            Header.FontSize = 24;
            this.WhenActivated(d =>
            {
                // The subscriptions below dereference vm, so ViewModel must be set before the view
                // activates.
                var vm = ViewModel;
                if (webView == null)
                {
                    webView = new WebView2();
                    // A new instance gets exactly one NavigationCompleted handler, because a
                    // disposed instance is discarded.
                    webView.NavigationCompleted += WebView_NavigationCompleted;
                }
                BrowserHost.Content = webView;
                // Each refresh command emission reloads whatever page the WebView2 currently
                // shows; the subscription ends with this activation.
                vm.RefreshContentCommand.Subscribe(x =>
                    {
                        webView.Reload();
                    }).DisposeWith(d);
                // WhenAnyValue emits the current address at once, so the WebView2 navigates on
                // activation; new Uri throws on a null or relative string.
                vm.WhenAnyValue(x => x.WebVideoAddress).Subscribe(x =>
                    {
                        webView.Source = new Uri(x);
                    }).DisposeWith(d);
                // True shows the check icon, false the close icon.
                vm.WhenAnyValue(x => x.IsFinalPage).Subscribe(lastPage =>
                    {
                        if (lastPage)
                        {
                            NextSectionButtonIcon.Kind = ReactivIconKind.CheckBold;
                        }
                        else
                        {
                            NextSectionButtonIcon.Kind = ReactivIconKind.CloseThick;
                        }
                    }).DisposeWith(d);
                // GetWindow returns null when the view is not yet inside a window; then no closing
                // hook is added.
                var window = Window.GetWindow(this);
                if (window != null)
                {
                    window.Closing += HostWindow_Closing;
                }
                // Runs when the activation scope is disposed, that is on deactivation.
                Disposable.Create(() =>
                {
                    TourVideo.Stop();
                    webView?.Dispose();
                    // Cleared so the next activation builds a fresh WebView2 instead of reusing
                    // the disposed one.
                    webView = null;
                    Dispose();
                    // Handle view destruction
                }).DisposeWith(d);
            });
        }

        /// <summary>
        /// Runs after every WebView2 navigation; only successful ones trigger the page script in
        /// CheckForYoutubeError.
        /// </summary>
        private async void WebView_NavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                var checkForError = await CheckForYoutubeError();
                if (checkForError)
                {
                }
            }
            else
            {
            }
        }

        //For html imports on error
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Starts a process for the link's absolute URI, then marks the event handled so the
            // hyperlink does not navigate itself.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Detaches itself after cleanup, so a single close of the host window triggers it only
        /// once.
        /// </summary>
        private void HostWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            CleanUpBrowserObj();
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.Closing -= HostWindow_Closing;
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// Owned by this view: created on activation, disposed and set to null on deactivation.
        /// </summary>
        private WebView2 webView;

        public TourDialogViewModel ViewModel
        {
            get { return (TourDialogViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (TourDialogViewModel)value; }
        }
        /// <summary>
        /// Backing store for ViewModel, defaulting to null.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(TourDialogViewModel), typeof(TourDialogView), new PropertyMetadata(null));

        /// <summary>
        /// Outlives single activations; holds the ViewModel-to-DataContext binding made in the
        /// constructor.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        public void Dispose()
        {
            disposables?.Dispose();
        }

        /// <summary>
        /// Returning true from OnBeforePopup with a null newBrowser cancels pop-up creation;
        /// DoClose returning false lets a browser close normally.
        /// </summary>
        public class PopUpBlocker : ILifeSpanHandler
        {
            bool ILifeSpanHandler.OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
            {
                newBrowser = null;
                return true;
            }

            void ILifeSpanHandler.OnAfterCreated(IWebBrowser browserControl, IBrowser browser)
            {
            }

            bool ILifeSpanHandler.DoClose(IWebBrowser browserControl, IBrowser browser)
            {
                return false;
            }

            void ILifeSpanHandler.OnBeforeClose(IWebBrowser browserControl, IBrowser browser)
            {
            }

            public bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request,
                bool isRedirect)
            {
                return true;
            }
        }

        /// <summary>
        /// Cleans up the browser object.
        /// </summary>
        private void CleanUpBrowserObj()
        {
        }

        private void LoopVideo(object sender, RoutedEventArgs e)
        {
            // Rewinding to zero before Play restarts playback from the beginning.
            TourVideo.Position = new TimeSpan(0, 0, 0);

            TourVideo.Play();
        }

        private void NextKeyButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears all three media flags, then moves TourIndex forward by one; no bounds check
            // is made here.
            ViewModel.IsImage = false;
            ViewModel.IsVideo = false;
            ViewModel.IsWebVideo = false;
            ViewModel.TourIndex++;
        }

        /// <summary>
        /// Same as the next handler but steps TourIndex back by one, on a touch event.
        /// </summary>
        private void PreviousKeyButton_Click(object sender, System.Windows.Input.TouchEventArgs e)
        {
            ViewModel.IsImage = false;
            ViewModel.IsVideo = false;
            ViewModel.IsWebVideo = false;
            ViewModel.TourIndex--;
        }

        private void BrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue && ViewModel != null)
            {
                // UIThreadHelper.Run wraps the change; IsBusy is set to true only when the view
                // model is not offline.
                UIThreadHelper.Run(() =>
                {
                    if (!ViewModel.IsOffline)
                    {
                        ViewModel.IsBusy = true;
                    }
                });
            }
            else
            {
                UIThreadHelper.Run(() =>
                {
                    if (!ViewModel.IsOffline)
                    {
                        ViewModel.IsBusy = true;
                    }
                });
            }
        }

        private async Task<bool> CheckForYoutubeError()
        {
            // The script inspects the first video element and returns a JSON string with found,
            // currentSrc, playing and time; ExecuteScriptAsync JSON-encodes that result again, so
            // json is a quoted string literal.
            var json = await webView.ExecuteScriptAsync(
  @"(function () {
    const video = document.querySelector('video');
    if (!video) return JSON.stringify({ found: false });
    return JSON.stringify({
      found: true,
      currentSrc: video.currentSrc,
      playing: !video.paused,
      time: video.currentTime
    });
  })();");

            // The result only goes to debug output.
            Debug.WriteLine(json);
            return false;
        }
    }
}
