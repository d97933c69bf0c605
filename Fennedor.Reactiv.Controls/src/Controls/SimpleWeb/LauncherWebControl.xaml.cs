/*
 * Hosts a CefSharp Chromium browser in a WPF user control, together with an address bar, a
 * draggable touch toolbar and a collapsible bookmarks/history panel, and registers the control
 * itself as the browser's life-span, context-menu, display and load handler. The constructor sizes
 * the surrounding elements from the UI scale factor, and the WhenActivated block connects
 * view-model commands and property streams to browser actions such as navigate, back, forward,
 * mute, refresh and import into the media library. Navigation from the address bar, the lists,
 * popups and message-bus links goes through TryWithBrowser, which skips the action when the
 * browser control is missing or already disposed. Pointer input over the page goes to a WebService
 * built on activation. The toolbar drag handlers share VirtualToolBarPos and VirtualToolBarBotPos,
 * which hold the intended position that the snapping code adjusts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CefSharp;
using CefSharp.Wpf;
using MediaCaptureWPF.Native;
using Splat;
using CefHeaderRequestHandler = Fennedor.Reactiv.Controls.CefHeaderRequestHandler;
using UIThreadHelper = Fennedor.Helpers.UIThreadHelper;
using Fennedor.Services.WindowsServices;
using Fennedor.Services;
using System.Windows.Threading;
using Fennedor.Input.Utility;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using MaterialDesignThemes.Wpf;
using Spire.Pdf;
using Spire.Pdf.Widget;
using Fennedor.Reactiv.ViewModels.Huddle;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Controls.Services;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Events;
using System.IO;
using Fennedor.Input;
using ReactiveUI;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;

namespace Fennedor.Reactiv.Controls.SimpleWeb
{
    /// <summary>
    /// Interaction logic for LauncherWebControl.xaml
    /// </summary>
    public partial class LauncherWebControl : UserControl, IViewFor<LauncherWebControlViewModel>, ILifeSpanHandler, IContextMenuHandler, IDisplayHandler, ILoadHandler
    {
        /// <summary>
        /// Caps the suggested import file name. A 55-character page title is cut to its first 40
        /// characters; a shorter title is kept whole.
        /// </summary>
        private const int MAXURLHEADERLENGTH = 40;
        private const string HEADERJAVASCRIPT = "document.title;";
        /// <summary>
        /// Created in the activation block when the browser control exists and left null otherwise;
        /// the pointer handlers check it for null before forwarding input, and Dispose releases it
        /// and clears it.
        /// </summary>
        private WebService webService;

        /// <summary>
        /// Checks only that the named XAML part exists, not that its native browser is running.
        /// Callers that need a live CEF browser use IsBrowserReady instead.
        /// </summary>
        private bool IsBrowserAlive(out ChromiumWebBrowser browser)
        {
            browser = PART_LauncherWeb;
            return browser != null;
        }

        /// <summary>
        /// Returns false until the CefSharp control reports initialization and its underlying
        /// IBrowser exists and is not disposed. The out value is still set whenever the control
        /// exists, even when the result is false.
        /// </summary>
        private bool IsBrowserReady(out ChromiumWebBrowser browser)
        {
            if (!IsBrowserAlive(out browser))
                return false;

            if (!browser.IsBrowserInitialized)
                return false;

            var cefBrowser = browser.GetBrowser();
            return cefBrowser != null && !cefBrowser.IsDisposed;
        }

        /// <summary>
        /// Runs the action and reports whether it ran. With requireInitialization false only the
        /// control's presence is checked, so setting Address before initialization is allowed; with
        /// true, IsBrowserReady must pass. An ObjectDisposedException from the action turns into
        /// false, so calls made during teardown simply do nothing. Any other exception propagates,
        /// which lets the surrounding try/catch blocks fall back to the error page.
        /// </summary>
        private bool TryWithBrowser(Action<ChromiumWebBrowser> action, bool requireInitialization = false)
        {
            if (!(requireInitialization ? IsBrowserReady(out var browser) : IsBrowserAlive(out browser)))
                return false;

            try
            {
                action(browser);
                return true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Holds the ViewModel-to-DataContext binding created in the constructor. Both Unloaded and
        /// Dispose release it and check IsDisposed first, so a second call does nothing.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        public bool IsDragging { get; private set; } = false;
        /// <summary>
        /// -1 means no finger owns the toolbar. ToolBar_TouchDown claims it only while it is -1,
        /// and Window_PreviewTouchUp frees it only for the same device id, so a second finger
        /// cannot take over a drag in progress.
        /// </summary>
        public int DraggingTouchId { get; private set; } = -1;
        /// <summary>
        /// Computed in PlaceTools as a point 1.5 cm in from the left edge, vertically centred on
        /// the canvas. SetPosition snaps the toolbar here.
        /// </summary>
        public Point DockLeftPos { get; private set; }
        public Point DockRightPos { get; private set; }
        /// <summary>
        /// Set on Loaded to 1.5 cm in device-independent units, about 56.7 at 96 units per inch.
        /// SetPosition snaps to the left dock when the toolbar's top-left corner is closer than
        /// this.
        /// </summary>
        public double ThresholdToolsSnapDist { get; set; }
        /// <summary>
        /// The touch position recorded by CancelSelection when a finger lands on a list, in list
        /// coordinates. Later positions are compared against it to tell a tap, which navigates,
        /// from a swipe, which reveals the delete button.
        /// </summary>
        private Point BookmarkHistoryStartPoint;
        /// <summary>
        /// The furthest left a swiped row may slide. On release, a row that slid less than this (X
        /// greater than -75) springs back to 0, while a row held at exactly -75 stays open with its
        /// delete button showing.
        /// </summary>
        static double DELETEBUTTONWIDTH = -75;
        /// <summary>
        /// The row transform moved by the swipe in progress; on release it becomes
        /// previousTextboxTransform and this field is cleared.
        /// </summary>
        private TranslateTransform currentTextboxTransform;
        /// <summary>
        /// The row left open by the last swipe. It is slid back to 0 when a touch starts on another
        /// row, when a tab is touched, or when the panel collapses.
        /// </summary>
        private TranslateTransform previousTextboxTransform;
        /// <summary>
        /// Set by DeleteBookmarkTouchDown so that CancelSelection, handling the same touch, leaves
        /// the open row in place; it is cleared after one use.
        /// </summary>
        private bool buttonHit = false;
        /// <summary>
        /// The history row index captured during a swipe. DeleteHistoryHandler removes by this
        /// position rather than by text, so with duplicate entries the swiped row is the one
        /// removed.
        /// </summary>
        private int historySelectIndex;
        /// <summary>
        /// Target of the most recent popup request, read back inside the dispatcher callback in
        /// OnBeforePopup.
        /// </summary>
        private string PopUpURL;

        /// <summary>
        /// True while the address bar holds focus. AddressboxGotFocus uses it to select all text
        /// only on the first focus event, and TextBoxPreviewMouseDown sets it when a click gives
        /// the bar focus.
        /// </summary>
        private bool gotFocus = false;

        /// <summary>
        /// Accepts an optional http or https scheme, a host containing at least one dot, then at
        /// least one further URL character. A bare name with no dot does not match.
        /// </summary>
        Regex UrlFilter = new Regex(@"^(?:http(s)?:\/\/)?[\w.-]+(?:\.[\w\.-]+)+[\w\-\._~:/?#[\]@!\$&'\(\)\*\+,;=.%]+$");

        /// <summary>
        /// Taken from the Splat locator in the constructor and read for UIScaleFactor and
        /// DefaultSearchEngineFormat; the constructor dereferences it at once, so the service must
        /// be registered before this control is created.
        /// </summary>
        private PlayerSettings playerSettings;

        public LauncherWebControl()
        {
            InitializeComponent();

            // Whatever view model is assigned flows into DataContext, so the XAML bindings follow
            // it. This subscription lives in the field-level disposables rather than the
            // activation ones, so it survives deactivation until Unloaded.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, view => view.DataContext)
                .DisposeWith(disposables);
            Task.Delay(100);
            // Loaded attaches the toolbar touch handler and the canvas size and touch-up handlers;
            // Unloaded detaches the same ones.
            Loaded += ToolbarView_Loaded;
            Unloaded += ToolbarView_Unloaded;

            // Manipulation is enabled so the toolbar can be dragged with inertia; the four
            // handlers below move it, stop an inertial glide at the canvas bounds and snap it on
            // release.
            ToolBar.IsManipulationEnabled = true;
            ToolBar.ManipulationInertiaStarting += ToolBar_ManipulationInertiaStarting;
            ToolBar.ManipulationStarting += ToolBar_ManipulationStarting;
            ToolBar.ManipulationDelta += ToolBar_ManipulationDelta;
            ToolBar.ManipulationCompleted += ToolBar_ManipulationCompleted;

            playerSettings = Locator.Current.GetService<PlayerSettings>();

            // The control itself implements these CefSharp handler interfaces, so popups, context
            // menus, tooltips, console messages and frame loads call back into the methods at the
            // end of this class.
            PART_LauncherWeb.MenuHandler = this;
            PART_LauncherWeb.LifeSpanHandler = this;
            PART_LauncherWeb.LoadHandler = this;
            PART_LauncherWeb.DisplayHandler = this;

            PART_LauncherWeb.RequestHandler = new CefHeaderRequestHandler(playerSettings);
            // The browser is pushed down by the same height as the address-bar strip. At a scale
            // factor of 1.5 the margin and container are 112.5 tall, the grid 97.5, the bar 90 and
            // its font 37.5.
            PART_LauncherWeb.Margin = new Thickness(0, 75 * playerSettings.UIScaleFactor, 0, 0);
            AddressBarContainer.Height = 75 * playerSettings.UIScaleFactor;
            AddressBarGrid.Height = 65 * playerSettings.UIScaleFactor;
            AddressBarGrid.RowDefinitions[0].Height = new GridLength(60 * playerSettings.UIScaleFactor);
            AddressBar.Height = 60 * playerSettings.UIScaleFactor;
            AddressBar.FontSize = 25 * playerSettings.UIScaleFactor;
            // Multiplies whatever width the XAML gave the toolbar, so the scale is applied once
            // per construction.
            ToolBar.Width *= playerSettings.UIScaleFactor;

            // Runs on each activation. Subscriptions added to waDisposables end on deactivation,
            // and the final Disposable.Create entry also saves bookmarks and closes the browser
            // through Dispose.
            this.WhenActivated(waDisposables =>
            {
                // Hands the browser to the view model so that view-model code, including the
                // initialization wait used below, can reach it.
                ViewModel.CefBrowserObject = PART_LauncherWeb;
                ViewModel.ButtonSize = 50 * playerSettings.UIScaleFactor;
                ViewModel.IconSize = 40 * playerSettings.UIScaleFactor;
                ViewModel.LoadBookmarks();

                // Web import is offered only while the shell reports a workspace; the service is
                // dereferenced directly, so it must be registered.
                var isLib = Locator.Current.GetService<IShellContentViewModel>();
                // Docks the toolbar at the left. If layout has not run yet the sizes read as zero,
                // but Window_SizeChanged calls PlaceTools(true) again once the canvas is sized.
                PlaceTools(true);

                if (!isLib.InWorkspace)
                {
                    ViewModel.EnableWebImport = false;
                }
                else
                {
                    ViewModel.EnableWebImport = true;
                }

                var window = Window.GetWindow(this);
                if (window != null)
                {
                    // Return acts only when the address bar has focus. It waits for browser
                    // initialization and gives up silently if that fails, then checks
                    // connectivity: when offline it shows a localized message, otherwise it
                    // resolves partial text against the search-engine format and navigates. An
                    // exception from the check or the resolution loads the local error page
                    // instead. Focus then moves to the browser whenever initialization succeeded.
                    window.Events().KeyUp.Where(y => y.Key == Key.Return).Subscribe(async _ =>
                    {
                        if (AddressBar.IsFocused)
                        {
                            bool browserReady = await WebService.WaitForBrowserIniitialization(ViewModel);
                            if (!browserReady)
                            {
                                return;
                            }
                            try
                            {
                                bool hasInternet = await ServiceManager.Network.HasInternet();
                                if (!hasInternet)
                                {
                                    await (Locator.Current.GetService<IStandardMessageBoxService>()).ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("NoInternet"), LocalizationProviderHelper.GetLocalizedValue<string>("ConnectionError"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Error, true);
                                }
                                else
                                {
                                    // ResolveValidPartialURL returns a tuple; only its first item,
                                    // the address to load, is used here.
                                    string resolvedUrl = WebHelper.ResolveValidPartialURL(AddressBar.Text, playerSettings.DefaultSearchEngineFormat).Item1;
                                    TryWithBrowser(b => { b.Address = resolvedUrl; });
                                }
                            }
                            catch
                            {
                                string errorPage = "<!DOCTYPE html><html><head></head><body bgcolor=\"#444444\"><img src= \"https://cdn.example/uploads/logo_White-300x65.png\"><h1  style=\"color: White;\" >404 Error!</h1><p style=\"color: White;\" >" + "" + "</p></body></html>";
                                // The error page is loaded under a fixed address rather than under
                                // the address the user typed.
                                TryWithBrowser(b => { b.LoadHtml(errorPage, "http://Reactiv404/"); });
                            }
                            TryWithBrowser(b => { b.Focus(); });
                        }
                    }).DisposeWith(waDisposables);

                    // Ctrl+M toggles mute, except while the import dialog is open or when the key
                    // came from the address bar. Marking it handled stops further processing, and
                    // the IsMuted subscription below applies the new state to the browser.
                    window.Events().PreviewKeyDown.Subscribe(e =>
                    {
                        if (e.Key == Key.M && Keyboard.Modifiers == ModifierKeys.Control)
                        {
                            var browser = ViewModel;
                            if (browser == null)
                                return;

                            if (browser.IsImportingURL || e.OriginalSource == AddressBar)
                                return;

                            browser.IsMuted = !browser.IsMuted;
                            e.Handled = true;
                        }
                    }).DisposeWith(waDisposables);
                }

                // Attached on each activation; Dispose detaches them.
                AddressBar.GotFocus += AddressboxGotFocus;
                AddressBar.LostFocus += AddressboxLostFocus;

                // Keeps the view model's back and forward flags in step with the browser so the
                // buttons enable and disable with its history.
                PART_LauncherWeb.WhenAnyValue(x => x.CanGoForward)
                    .Subscribe(newForwardEnabled =>
                    {
                        ViewModel.ForwardEnabled = newForwardEnabled;
                    })
                    .DisposeWith(waDisposables);

                PART_LauncherWeb.WhenAnyValue(x => x.CanGoBack)
                    .Subscribe(newBackEnabled =>
                    {
                        ViewModel.BackEnabled = newBackEnabled;
                    })
                        .DisposeWith(waDisposables);

                ViewModel.ToggleBookmarksCommand
                         .Subscribe(x => ViewModel.IsBookmarksVisible = !ViewModel.IsBookmarksVisible)
                         .DisposeWith(waDisposables);
                ViewModel.ToggleFavouriteCommand
                         .Subscribe(x => FavouriteToggle())
                         .DisposeWith(waDisposables);
                // Links published on the message bus load only when the browser is fully ready;
                // otherwise TryWithBrowser returns false and the link is dropped. A failure inside
                // the load shows the error page, which also needs a ready browser.
                ReactiveUI.MessageBus.Current.Listen<RemoteWebLinkInBrowserEvent>()
                         .ObserveOn(RxApp.MainThreadScheduler)
                         .Subscribe(e =>
                         {
                             UIThreadHelper.Run(() =>
                             {
                                 try
                                 {
                                     TryWithBrowser(b => { b.Load(e.Link); }, true);
                                 }
                                 catch
                                 {
                                     string errorPage = "<!DOCTYPE html><html><head></head><body bgcolor=\"#444444\"><img src= \"https://cdn.example/uploads/logo_White-300x65.png\"><h1  style=\"color: White;\" >404 Error!</h1><p style=\"color: White;\" >" + "" + "</p></body></html>";
                                     TryWithBrowser(b => { b.LoadHtml(errorPage, "http://Reactiv404/"); }, true);
                                 }
                             });
                         }).DisposeWith(waDisposables);
                // WhenAnyValue also emits the current value on subscription, so this runs once at
                // activation. The bookmark icon is filled only for an exact string match with a
                // saved bookmark. Every non-null address is appended to History, so repeat visits
                // add repeat entries, and the browser is then pointed at the address.
                ViewModel.WhenAnyValue(x => x.UpdatedAddress)
                    .Subscribe(redirectedAddress =>
                    {
                        bool isBookmarked = false;
                        foreach (string bookMark in ViewModel.BookMarks)
                        {
                            if(redirectedAddress == bookMark)
                            {
                                FavouritesIcon.Kind = PackIconKind.Bookmark;
                                isBookmarked = true;
                                break;
                            }
                        }
                        if(!isBookmarked)
                        {
                            FavouritesIcon.Kind = PackIconKind.BookmarkOutline;
                        }
                        if (redirectedAddress != null)
                        {
                            ViewModel.History.Add(redirectedAddress);
                        }
                        TryWithBrowser(b =>
                        {
                            b.Address = redirectedAddress;
                        });
                    }).DisposeWith(waDisposables);
                ViewModel.RefreshCommand.Subscribe(x => RefreshPage())
                    .DisposeWith(waDisposables);
                // Waits for initialization, then mutes or unmutes the CEF browser host and swaps
                // the volume icon. Since WhenAnyValue emits the current value on subscription, the
                // starting mute state is applied once the browser is ready. Any exception,
                // including a host that has gone away, is ignored.
                ViewModel.WhenAnyValue(x => x.IsMuted)
                        .Subscribe(async muteBrowserAudio =>
                        {
                            try
                            {
                                bool browserReady = await WebService.WaitForBrowserIniitialization(ViewModel);
                                if (!browserReady)
                                    return;
                                if (!IsBrowserReady(out var browser))
                                    return;

                                var browserHost = browser.GetBrowserHost();
                                if (browserHost == null)
                                    return;

                                if (muteBrowserAudio)
                                {
                                    ViewModel.VolumeIcon = MaterialDesignThemes.Wpf.PackIconKind.VolumeMute;
                                    browserHost.SetAudioMuted(true);
                                }
                                else
                                {
                                    ViewModel.VolumeIcon = MaterialDesignThemes.Wpf.PackIconKind.VolumeLow;
                                    browserHost.SetAudioMuted(false);
                                }
                            }
                            catch (Exception)
                            {
                            }

                        });
                // Moves forward only when the browser is ready and has forward history.
                // RightGestureActive is set true and straight back to false, so observers of the
                // property see a single true value for each navigation.
                ViewModel.GoForwardCommand.Subscribe(x =>
                {
                    TryWithBrowser(b =>
                    {
                        if (b.CanGoForward)
                        {
                            b.Forward();
                            ViewModel.RightGestureActive = true;
                            ViewModel.RightGestureActive = false;
                        }
                    }, true);
                }).DisposeWith(waDisposables);
                
                // Mirror of the forward handler, using CanGoBack and LeftGestureActive.
                ViewModel.GoBackCommand.Subscribe(x =>

                {
                    TryWithBrowser(b =>
                    {
                        if (b.CanGoBack)
                        {
                            b.Back();
                            ViewModel.LeftGestureActive = true;
                            ViewModel.LeftGestureActive = false;
                        }
                    }, true);
                }).DisposeWith(waDisposables);

                
                // When the panel expands, the active tab gets the theme's PrimaryHueMidBrush and
                // the other tab a transparent background; when it collapses, CollapseTabs clears
                // both.
                ViewModel.WhenAnyValue(x => x.Collapsed)
                    .Subscribe(x =>
                    {
                        if (!x)
                        {
                            if (ViewModel.IsBookmarksVisible)
                            {
                                BookmarkTab.Background = FindResource("PrimaryHueMidBrush") as SolidColorBrush;
                                HistoryTab.Background = Brushes.Transparent;
                            }
                            else
                            {
                                BookmarkTab.Background = Brushes.Transparent;
                                HistoryTab.Background = FindResource("PrimaryHueMidBrush") as SolidColorBrush;
                            }
                        }
                        else
                        {
                            CollapseTabs();
                        }
                    })
                    .DisposeWith(waDisposables);
                // The same highlighting rule driven by the other property, so the tabs stay
                // correct whichever of Collapsed or IsBookmarksVisible changes.
                ViewModel.WhenAnyValue(x => x.IsBookmarksVisible)
                    .Subscribe(x =>
                    {
                        if (!ViewModel.Collapsed)
                        {
                            if (x)
                            {
                                BookmarkTab.Background = FindResource("PrimaryHueMidBrush") as SolidColorBrush;
                                HistoryTab.Background = Brushes.Transparent;
                            }
                            else
                            {
                                BookmarkTab.Background = Brushes.Transparent;
                                HistoryTab.Background = FindResource("PrimaryHueMidBrush") as SolidColorBrush;
                            }
                        }
                        else
                        {
                            CollapseTabs();
                        }
                    })
                    .DisposeWith(waDisposables);
                // Proposes the page title, or a fixed default name, as the import name and shows
                // the dialog. IsImportingURL is true while it is open, which makes Ctrl+M ignored.
                // Any answer other than Yes clears the flag and stops. With an address, the page
                // is added to the media library; then, in the library's current folder, each web
                // item with the same address either has its cached thumbnail deleted, if already
                // permanent, or gets a new snapshot of this control as its thumbnail.
                ViewModel.ImportURLCommand.Subscribe(async x =>

                {
                    string importName = null;
                    bool hasAddress;
                    
                    if (!(string.IsNullOrEmpty(ViewModel.Title)))
                    {
                        importName = ViewModel.Title;

                    }
                    else
                    {
                        importName = "Website_Link";
                    }
                    var dialog = new WebImportDialogViewModel
                    {
                        ImportFileName = importName.Substring(0, Math.Min(importName.Length, MAXURLHEADERLENGTH))
                    };
                    
                    IDialogHostService service = Splat.Locator.Current.GetService<IDialogHostService>();
                    ViewModel.IsImportingURL = true;
                    if (await service.ShowDialogAsync(dialog) != StandardMessageBoxResult.Yes)
                    {
                        ViewModel.IsImportingURL = false;
                        return;
                    }
                    // A blank address skips the library work but still reaches the final line that
                    // clears IsImportingURL.
                    hasAddress = !string.IsNullOrWhiteSpace(ViewModel.Address);
                    if (hasAddress)
                    { 
                        String result = await WebHelper.AddWebViewToMediaLibrary(ViewModel.Address, dialog.ImportFileName);
                        
                        LibraryViewModel libraryViewModel = AppInfo.Instance.CurrentLibraryVM;
                        if (libraryViewModel != null)
                        {
                            String currentPath = LibraryViewModel.GetCurrentFolderOrDefault(libraryViewModel);
                            IStandardMessageBoxService service2 = Splat.Locator.Current.GetService<IStandardMessageBoxService>();
                            if (!String.IsNullOrEmpty(currentPath))
                            {
                                String url = ViewModel.Address;
                                Uri uri = new Uri(url);
                                if (!String.IsNullOrWhiteSpace(result))
                                {
                                    // Every web item in the current folder whose address equals
                                    // the imported one is updated, so duplicates are all handled.
                                    foreach (Object mediaItemObj in libraryViewModel.MediaTab.CurrentItems)
                                    {
                                        MediaItemViewModel newMediaItem = (MediaItemViewModel)mediaItemObj;
                                        if (newMediaItem is WebViewModel && ((WebViewModel)newMediaItem).Address == url)
                                        {
                                            if (((WebViewModel)newMediaItem).HasPermanentThumb)
                                            {
                                                await DeleteCacheImageAsync(newMediaItem);
                                            }
                                            else
                                            {
                                                // The floating toolbar is hidden while the snapshot
                                                // is taken, so it does not appear in the image
                                                // rendered from this control, and is shown again
                                                // afterwards.
                                                ToolBar.Visibility = Visibility.Collapsed;
                                                

                                                await OverwriteThumbImage(newMediaItem);
                                                newMediaItem.HasThumbnail = true;
                                                ((WebViewModel)newMediaItem).HasPermanentThumb = true;
                                                ToolBar.Visibility = Visibility.Visible;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    ViewModel.IsImportingURL = false;
                }).DisposeWith(waDisposables);

                // These keep the empty-list text current; the Disposable.Create entry below and
                // Dispose both remove them again.
                ViewModel.BookMarks.CollectionChanged += BookMarksChanged;
                ViewModel.History.CollectionChanged += HistoryChanged;
                BrowserTouchBorder.ManipulationCompleted += LauncherWebControlManipCompleted;
                // The WebService is built only when the browser control exists; with it null, the
                // pointer handlers ignore input over the page.
                if (IsBrowserAlive(out var web)){
                    webService = new WebService(web, ViewModel);
                    TryWithBrowser(b => { b.Focus(); });
                }   
                else
                    webService = null;

                // The panel starts collapsed with both tabs unhighlighted on each activation.
                CollapseTabs();

                // Navigation requested by the view model needs only the control, not full
                // initialization.
                ViewModel.GoToURLObservable.Subscribe(x =>TryWithBrowser(b => { b.Address = x; }))
                    .DisposeWith(waDisposables);

                ToolBar.StylusSystemGesture += ToolBar_StylusSystemGesture;

                // On deactivation the gesture and collection handlers are removed, then Dispose
                // saves bookmarks, disposes the WebService and closes the CEF browser.
                Disposable.Create(() =>
                    {
                        ToolBar.StylusSystemGesture -= ToolBar_StylusSystemGesture;
                        ViewModel.BookMarks.CollectionChanged -= BookMarksChanged;
                        ViewModel.History.CollectionChanged -= HistoryChanged;
                        Dispose();
                    })
                    .DisposeWith(waDisposables);
            });
        }

        /// <summary>
        /// Handles only touch devices. A tap on a Button runs its command with its parameter
        /// directly, and a tap on a ToggleButton flips it; either way the gesture is marked
        /// handled. A ToggleButton whose IsChecked is null stays null, because negating a null
        /// bool? gives null.
        /// </summary>
        private void ToolBar_StylusSystemGesture(object sender, StylusSystemGestureEventArgs e)
        {
            if (!Fennedor.Input.InputHelpers.IsTouch(e.StylusDevice))
                return;

            if (e.SystemGesture == SystemGesture.Tap)
            {
                if (e.Source is Button button && button.Command != null)
                {
                    button.Command.Execute(button.CommandParameter);
                    e.Handled = true;
                }
                else if (e.Source is ToggleButton toggleButton)
                {
                    toggleButton.IsChecked = !toggleButton.IsChecked;
                    e.Handled = true;
                }
            }
        }

        #region Set-up
        /// <summary>
        /// Backing property for IViewFor; assigning it triggers the WhenAnyValue binding in the
        /// constructor, which copies it into DataContext.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(LauncherWebControlViewModel), typeof(LauncherWebControl), new PropertyMetadata(null));

        public LauncherWebControlViewModel ViewModel
        {
            get { return (LauncherWebControlViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // Assigning an object of another type throws InvalidCastException from this cast.
            set => ViewModel = (LauncherWebControlViewModel)value;
        }

        /// <summary>
        /// Mirrors the browser's initialization flag into the view model; the change is ignored
        /// while no view model is set.
        /// </summary>
        private void PART_LauncherWeb_IsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (ViewModel != null)
                ViewModel.IsBrowserInitialized = (bool)e.NewValue;
        }
        #endregion
        #region ToolbarAndWindow Settings
        private void ToolBar_ManipulationInertiaStarting(object sender, ManipulationInertiaStartingEventArgs e)
        {
            // WPF measures this deceleration in device-independent units per millisecond squared,
            // so 0.01 gives a long glide after a flick.
            e.TranslationBehavior.DesiredDeceleration = 0.01;
        }

        void ToolBar_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            // Manipulation deltas are then reported in this control's coordinates, matching the
            // canvas positions that Canvas.SetLeft and SetTop use.
            e.ManipulationContainer = this;
        }

        void ToolBar_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            // The delta is applied first so the bounds test below sees the projected position.
            SetPosition(e.DeltaManipulation.Translation);

            // Get the bounds for the constrained toolbar within the window. The toolbar is allowed to go 50 units
            // over the right and bottom window edges.
            Rect toolBarBounds = new Rect(new Size(Math.Max(PART_InkCanvas.ActualWidth - 50, 1), Math.Max(PART_InkCanvas.ActualHeight - 50, 1)));

            // Get the bounds for the element as projected in the new location
            Rect virtualBounds = new Rect(VirtualToolBarPos, ToolBar.RenderSize);

            // If the element is completely outside the containing rectangle, then finish the manipulation (with inertia).
            if (e.IsInertial && !toolBarBounds.Contains(virtualBounds))
            {
                e.Complete();
            }
        }
        /// <summary>
        /// Snaps the toolbar on release, applying the checks in sequence so each one sees the
        /// position left by the earlier ones. Near the right edge it pulls in to 120 or 50 from the
        /// edge, the left edge is clamped to 50, and the top and bottom edges are clamped to 50 in
        /// from the canvas. For example, on a 1200 by 800 canvas a toolbar 80 wide and 400 tall
        /// dropped at (1150, 250) has its top inside the 240–560 centre band, so it moves to X =
        /// 1000, and no later check changes it.
        /// </summary>
        void ToolBar_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            // The right-side rules apply only when the left edge is within 100 of the canvas's
            // right edge.
            if (VirtualToolBarPos.X > PART_InkCanvas.ActualWidth - 100)
            {
                // Either the bottom edge or the top edge falling within 160 of the vertical centre
                // places the toolbar 120 in from the right edge.
                if (VirtualToolBarBotPos.Y > (PART_InkCanvas.ActualHeight / 2) - 160 && VirtualToolBarBotPos.Y < (PART_InkCanvas.ActualHeight / 2) + 160)
                {
                    Point fixedTools = new Point(PART_InkCanvas.ActualWidth - ToolBar.ActualWidth - 120, VirtualToolBarPos.Y);

                    Canvas.SetLeft(ToolBar, PART_InkCanvas.ActualWidth - ToolBar.ActualWidth - 120);
                    Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);

                    VirtualToolBarPos = fixedTools;
                    VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                }
                if (VirtualToolBarPos.Y > (PART_InkCanvas.ActualHeight / 2) - 160 && VirtualToolBarPos.Y < (PART_InkCanvas.ActualHeight / 2) + 160)
                {
                    Point fixedTools = new Point(PART_InkCanvas.ActualWidth - ToolBar.ActualWidth - 120, VirtualToolBarPos.Y);

                    Canvas.SetLeft(ToolBar, PART_InkCanvas.ActualWidth - ToolBar.ActualWidth - 120);
                    Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);

                    VirtualToolBarPos = fixedTools;
                    VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                    // end right inner edge snap

                }
                // Applied after the centre-band checks, using the position they left, so a toolbar
                // already moved in by 120 no longer qualifies.
                if (VirtualToolBarPos.X > PART_InkCanvas.ActualWidth - 50)
                {
                    Point fixedTools = new Point(PART_InkCanvas.ActualWidth - ToolBar.ActualWidth - 50, VirtualToolBarPos.Y);

                    Canvas.SetLeft(ToolBar, PART_InkCanvas.ActualWidth - ToolBar.ActualWidth - 50);
                    Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);

                    VirtualToolBarPos = fixedTools;
                    VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                    // end outer right edge snap
                }
            }

            // The left edge is clamped to 50; there is no centre-band rule on this side.
            if (VirtualToolBarPos.X < 50)
            {
                Point fixedTools = new Point(50, VirtualToolBarPos.Y);

                Canvas.SetLeft(ToolBar, 50);
                Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);

                VirtualToolBarPos = fixedTools;
                VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                // end left inner edge snap
            }

            // The top clamp to 50 also shifts X left by 120 in the top-right corner, but only when
            // the toolbar's height plus 60 falls within 160 of the canvas's vertical centre.
            if (VirtualToolBarPos.Y < 50)
            {
                if (VirtualToolBarPos.X > PART_InkCanvas.ActualWidth - 150)
                {
                    if ((ToolBar.ActualHeight + 60) > (PART_InkCanvas.ActualHeight / 2) - 160 && ToolBar.ActualHeight + 60 < (PART_InkCanvas.ActualHeight / 2) + 160)
                    {
                        Point fixedTools = new Point(VirtualToolBarPos.X - 120, 50);

                        Canvas.SetLeft(ToolBar, VirtualToolBarPos.X - 120);
                        Canvas.SetTop(ToolBar, 50);

                        VirtualToolBarPos = fixedTools;
                        VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                        // end top inner edge snap
                    }
                    else
                    {
                        Point fixedTools = new Point(VirtualToolBarPos.X, 50);

                        Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
                        Canvas.SetTop(ToolBar, 50);

                        VirtualToolBarPos = fixedTools;
                        VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                        // end top inner edge snap
                    }
                }
                else
                {
                    Point fixedTools = new Point(VirtualToolBarPos.X, 50);

                    Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
                    Canvas.SetTop(ToolBar, 50);

                    VirtualToolBarPos = fixedTools;
                    VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                    // end top inner edge snap
                }
            }
            // The bottom limit keeps 50 below the toolbar. The stored position uses that limit,
            // while Canvas.Top is set 47 units higher; the next touch-down rereads the Canvas
            // values, so the stored point only matters for the rest of this method.
            if (VirtualToolBarPos.Y > PART_InkCanvas.ActualHeight - (ToolBar.ActualHeight + 50))
            {
                if (VirtualToolBarPos.X > PART_InkCanvas.ActualWidth - 150)
                {
                    if ((ToolBar.ActualHeight + 60) > (PART_InkCanvas.ActualHeight / 2) - 160 && ToolBar.ActualHeight + 60 < (PART_InkCanvas.ActualHeight / 2) + 160)
                    {
                        Point fixedTools = new Point(VirtualToolBarPos.X, PART_InkCanvas.ActualHeight - (ToolBar.ActualHeight + 50));

                        Canvas.SetLeft(ToolBar, VirtualToolBarPos.X - 120);
                        Canvas.SetTop(ToolBar, PART_InkCanvas.ActualHeight - ToolBar.ActualHeight - 97);

                        VirtualToolBarPos = fixedTools;
                        VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                    }
                    else
                    {
                        Point fixedTools = new Point(VirtualToolBarPos.X, PART_InkCanvas.ActualHeight - (ToolBar.ActualHeight + 50));

                        Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
                        Canvas.SetTop(ToolBar, PART_InkCanvas.ActualHeight - ToolBar.ActualHeight - 97);

                        VirtualToolBarPos = fixedTools;
                        VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                    }
                }
                else
                {
                    Point fixedTools = new Point(VirtualToolBarPos.X, PART_InkCanvas.ActualHeight - (ToolBar.ActualHeight + 50));

                    Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
                    Canvas.SetTop(ToolBar, PART_InkCanvas.ActualHeight - ToolBar.ActualHeight - 97);

                    VirtualToolBarPos = fixedTools;
                    VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                }
            }
        }

        private void ToolbarView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaches exactly the handlers attached in ToolbarView_Loaded.
            PART_InkCanvas.SizeChanged -= Window_SizeChanged;
            PART_InkCanvas.PreviewTouchUp -= Window_PreviewTouchUp;
            ToolBar.TouchDown -= ToolBar_TouchDown;

            // This releases the DataContext binding created in the constructor, so after
            // unloading, view-model changes no longer reach DataContext, and Loaded does not
            // recreate it.
            if (disposables != null && !disposables.IsDisposed)
            {
                disposables.Dispose();
            }
        }

        /// <summary>
        /// The toolbar's intended top-left corner on the canvas. It is tracked apart from
        /// Canvas.Left and Top so that SetPosition can show the toolbar at the dock while the drag
        /// continues from the unsnapped point.
        /// </summary>
        Point VirtualToolBarPos;
        /// <summary>
        /// Bottom-left corner of the toolbar: same X, Y plus the toolbar's height. The right-edge
        /// snap tests it against the centre band.
        /// </summary>
        Point VirtualToolBarBotPos;
        Point lastPos;
        Point startDragPos;

        /// <summary>
        /// The 1.5 cm threshold converts to about 56.7 device-independent units.
        /// </summary>
        private void ToolbarView_Loaded(object sender, RoutedEventArgs e)
        {
            ToolBar.TouchDown += ToolBar_TouchDown;
            ThresholdToolsSnapDist = (double)new LengthConverter().ConvertFrom(null, CultureInfo.GetCultureInfo("en"), "1.5cm");
            PART_InkCanvas.SizeChanged += Window_SizeChanged;
            PART_InkCanvas.PreviewTouchUp += Window_PreviewTouchUp;
        }

        /// <summary>
        /// Only a touch that arrives while no finger owns the toolbar starts a drag. The starting
        /// position is read back from Canvas.Left and Top, so it reflects any earlier snap.
        /// </summary>
        private void ToolBar_TouchDown(object sender, TouchEventArgs e)
        {
            if (DraggingTouchId == -1)
            {
                var touchPoint = e.GetTouchPoint(PART_InkCanvas);
                if (touchPoint == null)
                    return;

                DraggingTouchId = e.TouchDevice.Id;
                IsDragging = true;
                lastPos = touchPoint.Position;
                startDragPos = lastPos;

                VirtualToolBarPos = new Point(Canvas.GetLeft(ToolBar), Canvas.GetTop(ToolBar));
            }
        }

        /// <summary>
        /// Only the owning finger's release frees the toolbar; other fingers lifting are ignored.
        /// </summary>
        private void Window_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            if(DraggingTouchId == e.TouchDevice.Id)
            {
                DraggingTouchId = -1;
            }
        }

        /// <summary>
        /// Adds the delta, or nothing when called without one, to the intended position. Near the
        /// left dock the toolbar is drawn at the dock while the intended point keeps moving, so
        /// dragging further pulls it free once the distance exceeds the threshold. With a threshold
        /// of 56.7, a dock at (56.7, 300) and an intended point at (80, 320), the distance is about
        /// 30.7, so the toolbar shows at the dock.
        /// </summary>
        private void SetPosition(Vector? _delta = null)
        {
            var delta = _delta ?? new Vector(0, 0);

            VirtualToolBarPos = new Point(VirtualToolBarPos.X + delta.X, VirtualToolBarPos.Y + delta.Y);
            VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);

            var distToLeftDock = Point.Subtract(VirtualToolBarPos, DockLeftPos).Length;
            var distToRightDock = Point.Subtract(VirtualToolBarPos, DockRightPos).Length;
            var distToLastLoc = Point.Subtract(VirtualToolBarPos, startDragPos).Length;

            if (distToLeftDock < ThresholdToolsSnapDist)
            {
                Canvas.SetLeft(ToolBar, DockLeftPos.X);
                Canvas.SetTop(ToolBar, DockLeftPos.Y);
                return;
            }

            Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
            Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);

        }

        /// <summary>
        /// Each resize repositions the address-bar clear button and redocks the toolbar at the
        /// left, so a toolbar the user moved returns to the dock.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SetDeleteButtonMargin();
            if (PART_InkCanvas != null)
            {
                PlaceTools(true);
            }
        }

        /// <summary>
        /// Recomputes the dock from the current canvas height. With a canvas 900 high, a toolbar
        /// 400 high and a scale of 1.5, Y is 450 − 300 = 150. With placeTools true the toolbar is
        /// moved to the dock; either way SetPosition runs with no delta, which snaps to the dock
        /// when the toolbar is within the threshold.
        /// </summary>
        private void PlaceTools(bool placeTools = false)
        {
            double xInset = (double)new LengthConverter().ConvertFrom(null, CultureInfo.GetCultureInfo("en"), "1.5cm");

            if (PART_InkCanvas != null)
            {
                DockLeftPos = new Point(xInset, PART_InkCanvas.ActualHeight * 0.5 - ToolBar.ActualHeight *  playerSettings.UIScaleFactor * 0.5);

                if (placeTools)
                {
                    VirtualToolBarPos = DockLeftPos;
                    VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight * playerSettings.UIScaleFactor);
                    startDragPos = VirtualToolBarPos;

                    Canvas.SetTop(ToolBar, DockLeftPos.Y);
                    Canvas.SetLeft(ToolBar, DockLeftPos.X);
                }

                SetPosition();
            }

        }

        public void OnLoaded(object sender, RoutedEventArgs e)
        {

        }
        #endregion


        #region Bookmarks Subscription Events
        /// <summary>
        /// Shows the localized empty-bookmarks text only when the list is empty and the bookmarks
        /// tab is showing; otherwise it clears the flag. HistoryChanged writes the same flag, so
        /// whichever runs last decides. The tab handlers call it with null arguments to refresh the
        /// text on a tab switch.
        /// </summary>
        private void BookMarksChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (ViewModel.BookMarks.Count == 0 && ViewModel.IsBookmarksVisible)
            {
                this.BookMarkHistoryTabText.Text = LocalizationProviderHelper.GetLocalizedValue<string>("NoBookmarks");
                ViewModel.ShowNoBookMarksText = true;
            }
            else
                ViewModel.ShowNoBookMarksText = false;
        }

        /// <summary>
        /// Same rule as BookMarksChanged for the history tab, sharing the same text block and flag.
        /// </summary>
        private void HistoryChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (ViewModel.History.Count == 0 && !ViewModel.IsBookmarksVisible)
            {
                this.BookMarkHistoryTabText.Text = LocalizationProviderHelper.GetLocalizedValue<string>("NoHistory");
                ViewModel.ShowNoBookMarksText = true;
            }
            else
                ViewModel.ShowNoBookMarksText = false;
        }

        /// <summary>
        /// Decides by the icon state rather than by searching the list. An outline icon adds the
        /// current address and fills the icon; a filled icon removes the first matching bookmark
        /// and outlines it.
        /// </summary>
        private void FavouriteToggle()
        {
            if (FavouritesIcon.Kind == PackIconKind.BookmarkOutline)
            {
                ViewModel.BookMarks.Add(ViewModel.Address);
                FavouritesIcon.Kind = PackIconKind.Bookmark;
            }
            else
            {
                foreach (string bookMark in ViewModel.BookMarks)
                {
                    if (ViewModel.Address == bookMark)
                    {
                        // The loop stops right after Remove because continuing to enumerate a
                        // collection after changing it throws InvalidOperationException.
                        ViewModel.BookMarks.Remove(bookMark);
                        break;
                    }
                }
                FavouritesIcon.Kind = PackIconKind.BookmarkOutline;
            }
        }

        /// <summary>
        /// Navigates to the touched TextBlock's text; a sender of another type does nothing.
        /// </summary>
        private void GoToBookMarkHandler(object sender, TouchEventArgs e)
        {
            TextBlock bookmark = sender as TextBlock;

            if (bookmark != null)
            {
                TryWithBrowser(b => { b.Address = bookmark.Text; });
            }
        }

        /// <summary>
        /// Closes any open swiped row first. A collapsed panel opens on bookmarks; an open panel
        /// already on bookmarks collapses; an open panel on history switches to bookmarks. After
        /// opening or switching, the empty-list text is refreshed.
        /// </summary>
        private void BookMarkTabTouchUp(object sender, TouchEventArgs e)
        {
            if (previousTextboxTransform != null)
            {
                previousTextboxTransform.X = 0;
            }
            if (ViewModel != null)
            {
                if (ViewModel.Collapsed)
                {
                    ViewModel.Collapsed = !ViewModel.Collapsed;

                    ViewModel.IsBookmarksVisible = true;

                    BookMarksChanged(null, null);
                }
                else
                {
                    if (ViewModel.IsBookmarksVisible)
                    {
                        ViewModel.Collapsed = !ViewModel.Collapsed;
                    }
                    else
                    {
                        ViewModel.IsBookmarksVisible = !ViewModel.IsBookmarksVisible;

                        BookMarksChanged(null, null);
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of BookMarkTabTouchUp for the history tab.
        /// </summary>
        private void HistoryTabTouchUp(object sender, TouchEventArgs e)
        {
            if (previousTextboxTransform != null)
            {
                previousTextboxTransform.X = 0;
            }

            if (ViewModel != null)
            {
                if (ViewModel.Collapsed)
                {
                    ViewModel.Collapsed = !ViewModel.Collapsed;

                    ViewModel.IsBookmarksVisible = false;

                    HistoryChanged(null, null);

                }
                else
                {
                    if (!ViewModel.IsBookmarksVisible)
                    {
                        ViewModel.Collapsed = !ViewModel.Collapsed;
                    }
                    else
                    {
                        ViewModel.IsBookmarksVisible = !ViewModel.IsBookmarksVisible;

                        HistoryChanged(null, null);
                    }
                }
            }
        }





        #endregion
        /// <summary>
        /// Runs when a touch starts on a list. It clears the selection, records the start point for
        /// tap and swipe detection, and closes the previously open row unless the touch landed on
        /// its delete button or on the row being swiped now.
        /// </summary>
        private void CancelSelection(object sender, TouchEventArgs e)
        {
            ListView BookmarksHistoryView = sender as ListView;

            if (BookmarksHistoryView != null)
            {
                var touchPoint = e.GetTouchPoint(BookmarksHistoryView);
                if (touchPoint == null)
                    return;

                BookmarksHistoryView.SelectedItem = null;

                BookmarkHistoryStartPoint = touchPoint.Position;
            }

            if (previousTextboxTransform != null)
            {
                if (buttonHit)
                {
                    buttonHit = false;
                }
                else
                {
                    if (previousTextboxTransform != currentTextboxTransform)
                    {
                        previousTextboxTransform.X = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Runs when the touch lifts. A row not slid the full way springs back and becomes the
        /// previous row. The touch counts as a tap only if it moved at most 100 across and 30 down
        /// or up: from (200, 50) to (150, 60) navigates to the selected address, while from (300,
        /// 50) to (150, 55) does not.
        /// </summary>
        private void GoToLinkHandler(object sender, TouchEventArgs e)
        {
            ListView BookmarksHistoryView = sender as ListView;
            if (BookmarksHistoryView != null)
            {
                var touchPoint = e.GetTouchPoint(BookmarksHistoryView);
                if (touchPoint == null)
                    return;

                Point BookmarkHistoryEndPoint = touchPoint.Position;
                if (currentTextboxTransform != null && currentTextboxTransform.X > DELETEBUTTONWIDTH)
                {
                    currentTextboxTransform.X = 0;
                }
                previousTextboxTransform = currentTextboxTransform;
                currentTextboxTransform = null;

                if (Math.Abs(BookmarkHistoryEndPoint.X - BookmarkHistoryStartPoint.X) > 100)
                {
                    return;
                }
                if (Math.Abs(BookmarkHistoryStartPoint.Y - BookmarkHistoryEndPoint.Y) > 30)
                {
                    return;
                }

                object itemSelected = BookmarksHistoryView.SelectedItem;

                if (itemSelected is string itemAddress)
                {
                    TryWithBrowser(b => { b.Address = itemAddress; });
                }
            }
        }

        /// <summary>
        /// Removes only the first exact match; if the deleted bookmark is the current page, the
        /// icon returns to outline.
        /// </summary>
        private void DeleteBookmark(string BookmarkToDelete)
        {
            foreach (string bookMark in ViewModel.BookMarks)
            {
                if (BookmarkToDelete == bookMark)
                {
                    ViewModel.BookMarks.Remove(bookMark);
                    break;
                }
            }
            if (ViewModel.Address == BookmarkToDelete)
            {
                FavouritesIcon.Kind = PackIconKind.BookmarkOutline;
            }
        }

        /// <summary>
        /// Runs as the active user. The thumbnail path is the cache directory derived from the
        /// item's folder plus the item's file name; the snapshot of this control is saved there on
        /// the UI thread, and the replace event names that path with ".png" appended.
        /// DeleteCacheImageAsync deletes the same path.
        /// </summary>
        public async Task OverwriteThumbImage(MediaItemViewModel item)
        {
            await AppInfo.Instance.ActiveUser.Impersonate<Task>(async () =>
            {
                string cacheName = Fennedor.Helpers.IO.Util.CreateCacheName(Path.GetDirectoryName(item.AbsolutePath.ToString()));
                string fileName = Path.GetFileName(item.AbsolutePath.ToString());

                string thumbFile = Path.Combine(cacheName, fileName);
                bool dirExists = await FileHelper.EnsureCacheDirectoryAsync<MediaItemViewModel>(item, cacheName);
                if (dirExists)
                {
                    await UIThreadHelper.RunAsync(async () =>
                    {
                        await ImageHelper.SaveAsPngAsync(this, thumbFile);
                        ReactiveUI.MessageBus.Current.SendMessage(new ReplaceThumbEvent(thumbFile + ".png", item.AbsolutePath));
                    });
                }
            });
        }



        /// <summary>
        /// Removes only the first history entry with this text.
        /// </summary>
        private void DeleteHistory(string HistoryToDelete)
        {
            foreach (string history in ViewModel.History)
            {
                if (HistoryToDelete == history)
                {
                    ViewModel.History.Remove(history);
                    break;
                }
            }
        }

        /// <summary>
        /// Slides the selected row left to reveal its delete button. It locates the row's TextBlock
        /// and TranslateTransform by the names used for the current tab; if another row is already
        /// being swiped, that row keeps moving instead. Nothing moves until the finger has gone 100
        /// left of the start, then the offset is position − start + 100, clamped at -75. With a
        /// start at X 300: at 230 the offset is 0, at 180 it is -20, and at 100 it is -75.
        /// </summary>
        private void BookmarksHistoryTouchMove(object sender, TouchEventArgs e)
        {
            ListView BookmarksHistoryView = sender as ListView;

            if (BookmarksHistoryView == null)//ensure sender is a list
                return;

            if (BookmarksHistoryView.SelectedIndex < 0)//ensure an item is selected
                return;

            // get the list view item that's selected
            ListViewItem lvi = BookmarksHistoryView.ItemContainerGenerator.ContainerFromIndex(BookmarksHistoryView.SelectedIndex) as ListViewItem;
            if (lvi == null)//The ListViewItem is null for some reason
                return;

            // get the ListViewItem content template
            DataTemplate dt = BookmarksHistoryView.ItemTemplate;
            if (dt == null)//template is null for some reason
                return;

            // get the presenter of the list view item
            ContentPresenter presenter = VisualUtility.FindChild<ContentPresenter>(lvi);
            if (presenter == null)//element doesn't exist (for some reason)
                return;

            TranslateTransform ttransform;
            if (ViewModel.IsBookmarksVisible)
            {
                var textBlock = dt.FindName("BookmarkText", presenter) as TextBlock;
                if (textBlock == null)
                {   
                    return;
                }
                ttransform = textBlock.FindName("BookmarkTransform") as TranslateTransform;


            }
            else
            {
                var textBlock = dt.FindName("HistoryText", presenter) as TextBlock;
                if (textBlock == null)
                {   
                    return;
                }
                ttransform = textBlock.FindName("HistoryTransform") as TranslateTransform;
            }
            if (currentTextboxTransform != ttransform && currentTextboxTransform != null)
            {
                ttransform = currentTextboxTransform;
            }
            else if (HistoryListView.SelectedIndex != -1)
            {
                historySelectIndex = HistoryListView.SelectedIndex;
            }

            var touchPoint = e.GetTouchPoint(BookmarksHistoryView);
            if (touchPoint == null)
                return;

            Point temppoint = touchPoint.Position;

            if (BookmarkHistoryStartPoint.X - temppoint.X < 100)
            {
                ttransform.X = 0;
                return;
            }

            ttransform.X = temppoint.X - BookmarkHistoryStartPoint.X + 100;

            if (ttransform.X < DELETEBUTTONWIDTH)
            {
                ttransform.X = DELETEBUTTONWIDTH;
            }
            currentTextboxTransform = ttransform;
        }

        /// <summary>
        /// Raised before CancelSelection sees the same touch, so the flag keeps the open row from
        /// closing.
        /// </summary>
        private void DeleteBookmarkTouchDown(object sender, TouchEventArgs e)
        {
            buttonHit = true;
        }

        /// <summary>
        /// A button without a parent Grid or text gives null, and DeleteBookmark then matches
        /// nothing unless a null bookmark is stored.
        /// </summary>
        private void DeleteBookmarkHandler(object sender, MouseButtonEventArgs e)
        {
            string Bookmark = GetTextboxText(sender);
            DeleteBookmark(Bookmark);
        }

        /// <summary>
        /// Removes by the index captured during the swipe; -1 means no row was recorded and nothing
        /// is removed.
        /// </summary>
        private void DeleteHistoryHandler(object sender, MouseButtonEventArgs e)
        {
            string History = GetTextboxText(sender);
            if (historySelectIndex != -1)
                ViewModel.History.RemoveAt(historySelectIndex);
        }

        /// <summary>
        /// Mouse-driven counterpart of GoToLinkHandler, using the mouse position with the same 100
        /// and 30 tap limits.
        /// </summary>
        private void BookmarksListView_SelectionChanged(object sender, SelectionChangedEventArgs e)//Handle mobile touch
        {
            ListView BookmarksHistoryView = sender as ListView;

            if(BookmarksHistoryView != null)
            {
                Point BookmarkHistoryEndPoint = Mouse.GetPosition(BookmarksHistoryView);
                if (currentTextboxTransform != null && currentTextboxTransform.X > DELETEBUTTONWIDTH)
                {
                    currentTextboxTransform.X = 0;
                }
                previousTextboxTransform = currentTextboxTransform;
                currentTextboxTransform = null;
                if (Math.Abs(BookmarkHistoryEndPoint.X - BookmarkHistoryStartPoint.X) > 100)
                {
                    return;
                }
                if (Math.Abs(BookmarkHistoryStartPoint.Y - BookmarkHistoryEndPoint.Y) > 30)
                {
                    return;
                }

                object itemSelected = BookmarksHistoryView.SelectedItem;

                if (itemSelected is string itemAddress)
                {
                    TryWithBrowser(b => {b.Address = itemAddress;});
                }
            }
        }

        /// <summary>
        /// Also runs on pointer release and on manipulation completion over the browser, so
        /// touching the page closes the panel and any open row.
        /// </summary>
        public void CollapseTabs()
        {
            if (previousTextboxTransform != null)
            {
                previousTextboxTransform.X = 0;
            }
            previousTextboxTransform = null;
            ViewModel.Collapsed = true;

            BookmarkTab.Background = Brushes.Transparent;
            HistoryTab.Background = Brushes.Transparent;
        }

        /// <summary>
        /// Only the first focus event with non-empty text selects everything, shows the clear
        /// button and widens the right padding to 50 to make room for it.
        /// </summary>
        private void AddressboxGotFocus(object sender, RoutedEventArgs e)
        {
            if(!gotFocus && AddressBar.Text != "")
            {
                ((TextBox)sender).SelectAll();
                SetDeleteButtonMargin();
                ViewModel.IsTextDeleteEnabled = true;
                AddressBar.Padding = new Thickness(5, 0, 50, 0);
            }
            
            gotFocus = true;
        }

        /// <summary>
        /// Skipped while the mouse is over the clear button, so the button stays in place long
        /// enough for the click to reach DeleteAllButton_Click.
        /// </summary>
        private void AddressboxLostFocus(object sender, RoutedEventArgs e)
        {
            gotFocus = false;
            if(!(DeleteAllButton.IsMouseOver))
            {
                SetDeleteButtonMargin();
                ViewModel.IsTextDeleteEnabled = false;
                AddressBar.Padding = new Thickness(5, 0, 0, 0);
            }
        }

        /// <summary>
        /// Places the clear button just after the end of the text, or pinned near the right edge
        /// once the text is too wide. At scale 1 in an 800-wide bar, text 300 wide gives a left
        /// margin of 410; text 700 wide exceeds 685, giving 745. The 115 and 55 are not scaled,
        /// while the offset, button size and top margin are.
        /// </summary>
        private void SetDeleteButtonMargin()
        {
            double buttonXOffset = 110;
            double buttonYOffset = 10;
            double buttonSize = 60;
            Size msgSize = MeasureString(AddressBar.Text);
            double combinedPos = 0;
            if (msgSize.Width > AddressBar.ActualWidth - 115)
            {
                combinedPos = AddressBar.ActualWidth - 55;
            }
            else
            {
                combinedPos = msgSize.Width + (buttonXOffset * playerSettings.UIScaleFactor);
            }

            DeleteAllButtonViewBox.Width = buttonSize * playerSettings.UIScaleFactor;
            DeleteAllButtonViewBox.Height = buttonSize * playerSettings.UIScaleFactor;
            DeleteAllButtonViewBox.Margin = new Thickness(combinedPos, buttonYOffset * playerSettings.UIScaleFactor, 0, 0);
        }

        /// <summary>
        /// A first click on an unfocused, non-empty box focuses it and selects all text, and is
        /// marked handled so the click does not then place the caret. Any other click hides the
        /// clear button.
        /// </summary>
        private void TextBoxPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            TextBox txtSender = (TextBox)sender;
            if (!txtSender.IsKeyboardFocusWithin && txtSender.Text.Length != 0)
            {
                txtSender.Focus();
                e.Handled = true;
                gotFocus = true;
                DeleteAllButton.Visibility = Visibility.Visible;
                ViewModel.IsTextDeleteEnabled = true;
                AddressBar.Padding = new Thickness(5, 0, 50, 0);

                AddressBar.SelectAll();
            }
            else
            {
                DeleteAllButton.Visibility = Visibility.Collapsed;
                AddressBar.Padding = new Thickness(5, 0, 0, 0);
            }
        }

        private void TextBoxTouchUp(object sender, TouchEventArgs e)
        {
        }

        /// <param name="sender"> Sender Object that it is typecasted to a button and the parent is taken.
        /// This is used to click off of delete icon but on the selected bookmark or taskbar to not remove it's contents</param>
        /// <returns>The string content of the bookmark or history</returns>
        private string GetTextboxText(object sender)
        {
            // Uses the Grid found above the button and the first TextBlock found within it; null
            // comes back when either is missing.
            Grid ParentGrid = Fennedor.Helpers.Util.FindParent<Grid>(sender as Button);
            if (ParentGrid == null)
            {
                return null;
            }
            TextBlock ParentsTextBlock = VisualUtility.FindChild<TextBlock>(ParentGrid);
            if (ParentsTextBlock == null)
            {
                return null;
            }

            return ParentsTextBlock.Text;
        }

        /// <summary>
        /// Clears the text box and sets various elements to their default state
        /// </summary>
        private void DeleteAllButton_Click(object sender, RoutedEventArgs e)
        {
            AddressBar.Clear();
            DeleteAllButton.Visibility = Visibility.Collapsed;
            AddressBar.Padding = new Thickness(5, 0, 0, 0);
            AddressBar.Focus();
        }

        /// <summary>
        /// This is used to measure the size of the Address Bar Text
        /// </summary>
        /// <param name="candidate">String from the AddressBar</param>
        /// <returns>Size of the String</returns>
        private Size MeasureString(string candidate)
        {
            // pixelsPerDip is 1, so the width is measured in device-independent units whatever the
            // monitor's DPI.
            var formattedText = new FormattedText(
                candidate,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(AddressBar.FontFamily, AddressBar.FontStyle, AddressBar.FontWeight, AddressBar.FontStretch),
                AddressBar.FontSize,
                Brushes.Black,
                new NumberSubstitution(),
                1);

            return new Size(formattedText.Width, formattedText.Height);
        }

        /// <summary>
        /// Once the text is no longer fully selected, as after typing over a selection, the clear
        /// button is hidden. Empty text compares 0 with 0 and leaves the button unchanged.
        /// </summary>
        private void AddressBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            SetDeleteButtonMargin();
            if (AddressBar.SelectedText.Length < AddressBar.Text.Length)
            {
                DeleteAllButton.Visibility = Visibility.Collapsed;
                AddressBar.Padding = new Thickness(5, 0, 0, 0);
            }
        }

        private void AddressBar_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (AddressBar == null)
                return;

            // The clear button appears only when the whole of a non-empty text is selected.
            if (AddressBar.SelectedText.Length == AddressBar.Text.Length && AddressBar.Text.Length != 0 && AddressBar.SelectedText.Length != 0)
            {
                UIThreadHelper.Run(() =>
                {
                    ViewModel.IsTextDeleteEnabled = true;
                    DeleteAllButton.Visibility = Visibility.Visible;
                    AddressBar.Padding = new Thickness(5, 0, 50, 0);
                });
            }

        }

        /// <summary>
        /// Reloads only when the browser is fully ready; a reload request before that is dropped.
        /// </summary>
        private void RefreshTouchUp(object sender, TouchEventArgs e)
        {
            TryWithBrowser(b =>
            {
                if(b.IsBrowserInitialized)
                {
                    b.GetBrowser()?.Reload();
                }
            }, true);
        }
        /// <summary>
        /// After reloading, the address text is reset to the committed address, discarding anything
        /// typed but not submitted.
        /// </summary>
        private void RefreshPage()
        {
            if (!IsBrowserReady(out var browser))
                return;

            browser.GetBrowser()?.Reload();
            ViewModel.AddressText = ViewModel.Address;
        }

        #region Web Service
        private void BrowserTouchDown(object sender, TouchEventArgs e)
        {
            BrowserPointerDown(new ReactivPointerArgs(e));
        }

        /// <summary>
        /// Records the device type before forwarding; LauncherWebControlManipCompleted later uses
        /// it to decide whether a manipulation came from touch.
        /// </summary>
        private void BrowserPointerDown(ReactivPointerArgs e)
        {
            if (webService == null)
                return;

            webService.lastInputDeviceType = e.PointerType;

            if (e.PointerType == ReactivPointerArgs.EventType.Mouse)
            {
                webService.WebLeftMouseDown(e);
            }

            if (e.PointerType == ReactivPointerArgs.EventType.Touch)
            {
                webService.WebTouchDown(e);
            }
        }

        private void BrowserTouchMove(object sender, TouchEventArgs e)
        {
            BrowserPointerMove(new ReactivPointerArgs(e));
        }

        private void BrowserPointerMove(ReactivPointerArgs e)
        {
            if (e.PointerType == ReactivPointerArgs.EventType.Touch)
            {
                webService?.WebTouchMove(e);
            }
        }

        private void BrowserTouchUp(object sender, TouchEventArgs e)
        {
            BrowserPointerUp(new ReactivPointerArgs(e));
        }

        /// <summary>
        /// Pen releases are ignored while the ink canvas exists. Any other release is forwarded by
        /// type and then collapses the bookmarks panel.
        /// </summary>
        private void BrowserPointerUp(ReactivPointerArgs e)
        {
            if (e.PointerType == ReactivPointerArgs.EventType.Pen && PART_InkCanvas != null)
            {
                return;
            }

            if (e.PointerType == ReactivPointerArgs.EventType.Mouse)
            {
                webService?.WebLeftMouseUp(e);
            }

            if (e.PointerType == ReactivPointerArgs.EventType.Touch)
            {
                webService?.WebTouchUp(e);
            }

            CollapseTabs();
        }

        private void LauncherWebControlManipCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            // Only forwarded when the last pointer down over the browser was touch, so
            // mouse-driven manipulations are not passed on.
            if (webService != null && webService.lastInputDeviceType == ReactivPointerArgs.EventType.Touch)
            {
                webService?.WebManipCompleted(e);
            }
            CollapseTabs();
        }


        private void LauncherWebMouseMove(object sender, MouseEventArgs e)
        {
            webService?.WebMouseMove(new ReactivPointerArgs(e));
        }

        private void LauncherWebMouseScroll(object sender, MouseWheelEventArgs e)
        {
            webService?.WebMouseWheelScroll(e);
        }

        #endregion
        /// <summary>
        /// Returning true cancels the popup window, and the target is loaded in this same browser
        /// instead. The callback arrives off the UI thread; Dispatcher.Invoke waits until the UI
        /// thread has set the address.
        /// </summary>
        bool ILifeSpanHandler.OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            PopUpURL = targetUrl;
            newBrowser = null;
            this.Dispatcher.Invoke(() =>
            {
                TryWithBrowser(b => { b.Address = PopUpURL;});
            });
            return true;
        }

        void ILifeSpanHandler.OnAfterCreated(IWebBrowser browserControl, IBrowser browser)
        {
        }

        bool ILifeSpanHandler.DoClose(IWebBrowser browserControl, IBrowser browser)
        {
            // Returning false lets CEF go on with its normal close.
            return false;
        }

        void ILifeSpanHandler.OnBeforeClose(IWebBrowser browserControl, IBrowser browser)
        {
        }
        /// <summary>
        /// Completes with true if the duration passes before a mouse-up on the element, or with
        /// false on an earlier PreviewMouseUp. With 500 ms, releasing after 300 ms gives false.
        /// </summary>
        public Task<bool> TouchHold(FrameworkElement element, TimeSpan duration)
        {
            DispatcherTimer timer = new DispatcherTimer();
            TaskCompletionSource<bool> task = new TaskCompletionSource<bool>();
            timer.Interval = duration;

            MouseButtonEventHandler touchUpHandler = (a, b) =>
            {
                timer.Stop();
                if (!task.Task.IsCompleted)
                {
                    task.SetResult(false);
                }
            };

            element.PreviewMouseUp += touchUpHandler;

            timer.Tick += (a, b) =>
            {
                element.PreviewMouseUp -= touchUpHandler;
                timer.Stop();
                task.SetResult(true);
            };
            timer.Start();
            return task.Task;

        }

        /// <summary>
        /// Builds the same cache path scheme as OverwriteThumbImage, adds ".png", deletes that file
        /// and returns the cache directory name.
        /// </summary>
        async Task<String> DeleteCacheImageAsync(MediaItemViewModel vm)
        {
            String cacheName = Fennedor.Helpers.IO.Util.CreateCacheName(Path.GetDirectoryName(vm.AbsolutePath));
            String fileName = Path.GetFileName(vm.AbsolutePath);
            String thumbFile = Path.Combine(cacheName, fileName) + ".png";

            await Fennedor.Helpers.IO.File.DeleteAsync(thumbFile);

            return cacheName;
        }

        public void OnLoadingStateChange(IWebBrowser chromiumWebBrowser, LoadingStateChangedEventArgs loadingStateChangedArgs)
        {
        }

        public void OnFrameLoadStart(IWebBrowser chromiumWebBrowser, FrameLoadStartEventArgs frameLoadStartArgs)
        {
        }

        public void OnFrameLoadEnd(IWebBrowser chromiumWebBrowser, FrameLoadEndEventArgs frameLoadEndArgs)
        {
            if (frameLoadEndArgs.Url == "chrome-error://chromewebdata/")
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(async () =>
                {
                    string barURL;
                    bool bWaitForBrowserInit = await WebService.WaitForBrowserIniitialization(ViewModel);
                    if (!bWaitForBrowserInit)
                        return;

                    var currBrowserAddress = chromiumWebBrowser.Address;
                    Regex regexURL = new Regex("^(http|https)://.*$");
                    if (!regexURL.IsMatch(currBrowserAddress)) barURL = "http://" + currBrowserAddress;
                    else barURL = currBrowserAddress;

                    string errorPage = "<!DOCTYPE html><html><head></head><body bgcolor=\"#444444\"><img src= \"https://cdn.example/uploads/logo_White-300x65.png\"><h1  style=\"color: White;\" >404 Error!</h1><p style=\"color: White;\" >" + "" + "</p></body></html>";
                    TryWithBrowser(b => { b.LoadHtml(errorPage, barURL); });
                }));
            }
        }

        public void OnLoadError(IWebBrowser chromiumWebBrowser, LoadErrorEventArgs loadErrorArgs)
        {
        }

        public void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
        }

        /// <summary>
        /// Returning true marks every context-menu command as handled.
        /// </summary>
        public bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            return true;
        }

        public void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
        {
        }

        /// <summary>
        /// Returning true tells CEF this handler runs the menu, and none is shown.
        /// </summary>
        public bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            return true;
        }

        public void OnAddressChanged(IWebBrowser chromiumWebBrowser, AddressChangedEventArgs addressChangedArgs)
        {
        }

        /// <summary>
        /// Returning false leaves auto-resize and cursor changes to the default CEF handling.
        /// </summary>
        public bool OnAutoResize(IWebBrowser chromiumWebBrowser, IBrowser browser, CefSharp.Structs.Size newSize)
        {
            return false;
        }

        public bool OnCursorChange(IWebBrowser chromiumWebBrowser, IBrowser browser, IntPtr cursor, CefSharp.Enums.CursorType type,
                CefSharp.Structs.CursorInfo customCursorInfo)
        {
            return false;
        }

        public void OnTitleChanged(IWebBrowser chromiumWebBrowser, TitleChangedEventArgs titleChangedArgs)
        {
        }

        public void OnFaviconUrlChange(IWebBrowser chromiumWebBrowser, IBrowser browser, IList<string> urls)
        {
        }

        public void OnFullscreenModeChange(IWebBrowser chromiumWebBrowser, IBrowser browser, Boolean fullscreen)
        {
        }

        public void OnLoadingProgressChange(IWebBrowser chromiumWebBrowser, IBrowser browser, double progress)
        {
        }

        /// <summary>
        /// Clearing the text and returning true suppresses page tooltips.
        /// </summary>
        public bool OnTooltipChanged(IWebBrowser chromiumWebBrowser, ref string text)
        {
            text = null;
            return true;
        }

        public void OnStatusMessage(IWebBrowser chromiumWebBrowser, StatusMessageEventArgs statusMessageArgs)
        {
        }

        /// <summary>
        /// Returning true keeps page console messages out of the default log.
        /// </summary>
        public bool OnConsoleMessage(IWebBrowser chromiumWebBrowser, ConsoleMessageEventArgs consoleMessageArgs)
        {
            return true;
        }

        /// <summary>
        /// Saves bookmarks before anything is detached, then removes the handlers, disposes the
        /// WebService, force-closes the CEF browser and releases the field-level disposables.
        /// </summary>
        private void Dispose()
        {
            ViewModel.SaveBookmarks();
            ViewModel.BookMarks.CollectionChanged -= BookMarksChanged;
            ViewModel.History.CollectionChanged -= HistoryChanged;
            BrowserTouchBorder.ManipulationCompleted -= LauncherWebControlManipCompleted;
            BrowserTouchBorder.TouchDown -= BrowserTouchDown;
            PART_LauncherWeb.TouchDown -= BrowserTouchDown;
            AddressBar.GotFocus -= AddressboxGotFocus;
            AddressBar.LostFocus -= AddressboxLostFocus;

            webService.Dispose();
            webService = null;

            PART_LauncherWeb?.GetBrowser()?.CloseBrowser(true);

            if (disposables != null && !disposables.IsDisposed)
            {
                disposables.Dispose();
            }
        }

        
    }

}
