/*
 * View-model state behind an embedded Chromium browser panel: bindable flags and text for the
 * view, commands, and bookmark and history collections. The constructor wires everything up. It
 * mirrors the PlayerSettings on-screen-keyboard flag, the full-screen service and settings events
 * into properties, and ties each command to the shared disposables bag. When WebBrowserService
 * signals a history clear, History and Address are reset. Unless cookies are to be kept, cookies
 * are then deleted, or expired through the nested CookieVisitor, before the browser reloads.
 * Navigation requests and help-menu openings leave the class through two subjects exposed as
 * observables.
 */
using CefSharp;
using CefSharp.Wpf;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Models.Huddle;
using Fennedor.Reactiv.Services;
using Fennedor.Services.Tools;

namespace Fennedor.Reactiv.ViewModels.Huddle
{
    public class LauncherWebControlViewModel : ReactiveObject, IWebViewModel, IDisposable
    {
        private string title;
        private string address;
        private string addressText;
        private string updatedAddress;
        private bool leftGestureActive;

        private bool isTextDeleteEnabled;
        /// <summary>
        /// Mouse mode, Collapsed and WebBrowserEnabled start true, and the volume icon starts at
        /// VolumeHigh.
        /// </summary>
        private bool isMouseMode = true;
        private bool rightGestureActive;
        private bool forwardEnabled;
        private bool backEnabled;
        private bool collapsed = true;
        private bool isBookmarksVisible;
        private bool showNoBookMarksText;
        private bool enableWebImport;
        private bool isImportingURL;
        private bool keyboardEnabled;
        private bool keyboardMode;
        private bool webBrowserEnabled = true;
        private bool isMuted;
        private PackIconKind volumeIcon = PackIconKind.VolumeHigh;
        private bool isBusy;
        /// <summary>
        /// Emits each URL passed to ForceNavigationToURL; this class only publishes it, and
        /// subscribers do the navigating.
        /// </summary>
        public IObservable<string> GoToURLObservable => goToUrl;
        /// <summary>
        /// Emits once per HelpCommand run, before the help service is called.
        /// </summary>
        public IObservable<Unit> HelpMenuOpenedObservable => helpMenuOpenedObservable;

        #region Commands
        public ReactiveCommand<Unit, Unit> ShowSettingsCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> RefreshCommand { get; set; }
        public ReactiveCommand<Unit, Unit> GoBackCommand { get; set; }
        public ReactiveCommand<Unit, Unit> GoForwardCommand { get; set; }
        public ReactiveCommand<Unit, Unit> ToggleBookmarksCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> ToggleFavouriteCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> ImportURLCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> HelpCommand { get; private set; }
        #endregion

        #region Properties
        /// <summary>
        /// Assigned from outside; the cookie-clearing code checks it for null before reloading, so
        /// it may stay unset.
        /// </summary>
        public CefSharp.Wpf.ChromiumWebBrowser CefBrowserObject { get; set; }
        public ObservableCollection<string> BookMarks
        {
            get => bookMarks;
            set => this.RaiseAndSetIfChanged(ref bookMarks, value);
        }
        public ObservableCollection<string> History
        {
            get => history;
            set => this.RaiseAndSetIfChanged(ref history, value);
        }
        /// <summary>
        /// Assigned from outside; while false, a history-clear signal skips all cookie work but
        /// still clears History and Address.
        /// </summary>
        public bool IsBrowserInitialized { get; set; }
        public bool IsMuted
        {
            get => isMuted;
            set => this.RaiseAndSetIfChanged(ref isMuted, value);
        }
        public PackIconKind VolumeIcon
        {
            get => volumeIcon;
            set => this.RaiseAndSetIfChanged(ref volumeIcon, value);
        }
        public bool LeftGestureActive
        {
            get => leftGestureActive;
            set => this.RaiseAndSetIfChanged(ref leftGestureActive, value);
        }
        public bool RightGestureActive
        {
            get => rightGestureActive;
            set => this.RaiseAndSetIfChanged(ref rightGestureActive, value);
        }
        public bool IsMouseMode
        {
            get => isMouseMode;
            set => this.RaiseAndSetIfChanged(ref isMouseMode, value);
        }
        public bool IsTextDeleteEnabled
        {
            get => isTextDeleteEnabled;
            set => this.RaiseAndSetIfChanged(ref isTextDeleteEnabled, value);
        }
        public string Title
        {
            get => title;
            set => this.RaiseAndSetIfChanged(ref title, value);
        }
        /// <summary>
        /// The setter raises no change notification, so bound text follows Address only when the
        /// Title subscription copies it into AddressText and UpdatedAddress.
        /// </summary>
        public string Address
        {
            get => address;
            set => address = value;
        }
        public string AddressText
        {
            get => addressText;
            set => this.RaiseAndSetIfChanged(ref addressText, value);
        }
        public string UpdatedAddress
        {
            get => updatedAddress;
            set => this.RaiseAndSetIfChanged(ref updatedAddress, value);
        }
        public bool ForwardEnabled
        {
            get => forwardEnabled;
            set => this.RaiseAndSetIfChanged(ref forwardEnabled, value);
        }
        public bool BackEnabled
        {
            get => backEnabled;
            set => this.RaiseAndSetIfChanged(ref backEnabled, value);
        }
        public bool Collapsed
        {
            get => collapsed;
            set => this.RaiseAndSetIfChanged(ref collapsed, value);
        }
        public bool ShowNoBookMarksText
        {
            get => showNoBookMarksText;
            set => this.RaiseAndSetIfChanged(ref showNoBookMarksText, value);
        }
        public bool EnableWebImport
        {
            get => enableWebImport;
            set => this.RaiseAndSetIfChanged(ref enableWebImport, value);
        }
        public bool IsImportingURL
        {
            get => isImportingURL;
            set => this.RaiseAndSetIfChanged(ref isImportingURL, value);
        }
        public bool KeyboardEnabled
        {
            get => keyboardEnabled;
            set => this.RaiseAndSetIfChanged(ref keyboardEnabled, value);
        }
        public bool IsBookmarksVisible
        {
            get => isBookmarksVisible;
            set => this.RaiseAndSetIfChanged(ref isBookmarksVisible, value);
        }
        public bool KeyboardMode
        {
            get => keyboardMode;
            set => this.RaiseAndSetIfChanged(ref keyboardMode, value);
        }
        public bool WebBrowserEnabled
        {
            get => webBrowserEnabled;
            set => this.RaiseAndSetIfChanged(ref webBrowserEnabled, value);
        }

        public bool IsBusy
        {
            get => isBusy;
            set => this.RaiseAndSetIfChanged(ref isBusy, value);
        }

        /// <summary>
        /// Resolved once from the Splat locator when the object is built; the constructor and
        /// methods look PlayerSettings up again instead of reading this property.
        /// </summary>
        public PlayerSettings PlayerSettings { get; } = Splat.Locator.Current.GetService<PlayerSettings>();
        public AppInfo AppInfo { get; } = AppInfo.Instance;

    /// <summary>
    /// Starting values for ButtonSize and IconSize.
    /// </summary>
    private double buttonSize = 50;
    private double iconsize = 40;
        #endregion
        #region Member Variables
        private ObservableCollection<string> bookMarks = new ObservableCollection<string>();
        private ObservableCollection<string> history = new ObservableCollection<string>();
        /// <summary>
        /// Collects the constructor's subscriptions and commands so that Dispose can release them
        /// together.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// One instance is reused for every history clear; its CachedUrlList is replaced each time
        /// before cookies are visited.
        /// </summary>
        CookieVisitor cookieVisitorObj = new CookieVisitor();
        private Subject<string> goToUrl = new Subject<string>();
        /// <summary>
        /// Rebuilt from the cached shortcuts in settings on each clear, then handed to the cookie
        /// visitor.
        /// </summary>
        List<string> cachedUrlList = new List<string>();
        #endregion
        #region AppEvents
        private Subject<Unit> helpMenuOpenedObservable = new Subject<Unit>();
    #endregion
    #region Public Properties
        public double ButtonSize
        {
            get => buttonSize;
            set => this.RaiseAndSetIfChanged(ref buttonSize, value);
        }

        public double IconSize
        {
            get => iconsize;
            set => this.RaiseAndSetIfChanged(ref iconsize, value);
        }
        #endregion
        public LauncherWebControlViewModel()
        {
            // WhenAnyValue emits the current EnableOnScreenKeyboard value on subscribe, so
            // KeyboardEnabled is in sync from construction and then follows every later change.
            Splat.Locator.Current.GetService<PlayerSettings>().WhenAnyValue(x => x.EnableOnScreenKeyboard).Subscribe(newkeyboardState =>
            {
                KeyboardEnabled = newkeyboardState;
            }).DisposeWith(disposables);

            #region Initialize

            RefreshCommand = ReactiveCommand.Create(() =>
            {
            }).DisposeWith(disposables);

            GoForwardCommand = ReactiveCommand.Create(() =>
            {
            }).DisposeWith(disposables);

            GoBackCommand = ReactiveCommand.Create(() =>
            {
            }).DisposeWith(disposables);

            ToggleBookmarksCommand = ReactiveCommand.Create(() =>
            {
            }).DisposeWith(disposables);

            ToggleFavouriteCommand = ReactiveCommand.Create(() =>
            {
            }).DisposeWith(disposables);

            ImportURLCommand = ReactiveCommand.Create(() =>
            {
            }).DisposeWith(disposables);

            // The published event also reaches this instance's own listener below, which turns
            // KeyboardMode off.
            ShowSettingsCommand = ReactiveCommand.Create(() =>
            {
                MessageBus.Current.SendMessage(new ShowSettingsEvent(ShowSettingsState.Open));
            }).DisposeWith(disposables);

            HelpCommand = ReactiveCommand.Create(() =>
            {
                // Keyboard mode is switched off first. Subscribers of HelpMenuOpenedObservable are
                // told next, and only then is the help service asked to show help.
                KeyboardMode = false;
                helpMenuOpenedObservable.OnNext(Unit.Default);
                Splat.Locator.Current.GetService<WebHelpLaunchService>().ShowHelp("");
            }).DisposeWith(disposables);
            #endregion

            // Any ShowSettingsEvent, whether sent by this view-model or from elsewhere, turns
            // keyboard mode off on the UI thread.
            MessageBus.Current.Listen<ShowSettingsEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(e =>
                {
                    KeyboardMode = false;
                }).DisposeWith(disposables);

            // The first value is skipped, so only later signals clear anything. The handler is
            // async and returns at the delay, so the address reset and cookie work run half a
            // second after History is cleared.
            Splat.Locator.Current.GetService<WebBrowserService>().ClearHistoryObservable
                .ObserveOn(RxApp.MainThreadScheduler)
                .Skip(1)
                .Subscribe(async x =>
                {
                    History.Clear();
                    await Task.Delay(500);
                    Address = string.Empty;
                    PlayerSettings playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();
                    // When cookies are to be kept, nothing beyond History and Address is touched.
                    if (!playerSettings.SaveBrowserCookies)
                    {
                        if (!IsBrowserInitialized)
                        {
                            return;
                        }
                        // On this SKU, cookies whose domain matches a cached shortcut link
                        // survive. Other builds call DeleteCookies on the global cookie manager
                        // instead.
                        if (AppInfo.Instance.IsIwbSku)
                        {
                            cachedUrlList.Clear();
                            foreach (WebAppShortcutDetails shortcut in playerSettings.HuddleSettingsModel.CachedURLList)
                            {
                                cachedUrlList.Add(shortcut.WebLink);
                            }
                            cookieVisitorObj.CachedUrlList = cachedUrlList;
                            // Reload(true) bypasses the cache. It runs only when VisitAllCookies
                            // returns true and a browser object has been assigned.
                            if (Cef.GetGlobalCookieManager().VisitAllCookies(cookieVisitorObj) && CefBrowserObject != null)
                            {
                                CefBrowserObject.GetBrowser().Reload(true);
                            }
                        }
                        else if (Cef.GetGlobalCookieManager().DeleteCookies("", "") && CefBrowserObject != null)
                        {
                            CefBrowserObject.GetBrowser().Reload(true);
                        }
                    }
                });

            // WhenAnyValue also fires once at subscription. After that, each Title change
            // refreshes both address texts from Address.
            this.WhenAnyValue(x => x.Title).Subscribe(x =>
            {
                AddressText = Address;
                UpdatedAddress = Address;
            }).DisposeWith(disposables);

            // Full screen disables the browser and marks the panel busy, and leaving full screen
            // reverses both. Within this handler, IsBusy is therefore always the opposite of
            // WebBrowserEnabled.
            Splat.Locator.Current.GetService<FullScreenService>().IsScatterItemFullScreenObservable.Subscribe(x =>
            {
                WebBrowserEnabled = !x.IsFullScreen;
                if (WebBrowserEnabled)
                {
                    IsBusy = false;
                }
                else
                {
                    IsBusy = true;
                }
            }).DisposeWith(disposables);
        }

        /// <summary>
        /// Stores the current BookMarks collection in PlayerSettings.Bookmarks, where LoadBookmarks
        /// reads it back.
        /// </summary>
        public void SaveBookmarks()
        {
            PlayerSettings playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();
            playerSettings.Bookmarks = this.BookMarks;
          
        }

        /// <summary>
        /// Replaces BookMarks with the collection held by PlayerSettings. The change is raised so
        /// that bound lists pick up the new collection.
        /// </summary>
        public void LoadBookmarks()
        {
            PlayerSettings playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();
            BookMarks = playerSettings.Bookmarks;
        }

        /// <summary>
        /// Pushes the URL to GoToURLObservable subscribers; no check is made on the value.
        /// </summary>
        public void ForceNavigationToURL(string url)
        {
            goToUrl?.OnNext(url);
        }

        /// <summary>
        /// Releases everything in the disposables bag: each command and the constructor
        /// subscriptions that were added to it.
        /// </summary>
        public void Dispose()
        {
            this.disposables.Dispose();
        }
    #region Private Classes

    /// <summary>
    /// Cookie visitor used on a history clear. It keeps cookies tied to cached shortcut links and
    /// expires the rest.
    /// </summary>
    private class CookieVisitor : ICookieVisitor
        {
            public List<string> CachedUrlList { get; set; }

            public void Dispose()
            {
            }
            /// <summary>
            /// Called once per cookie. A cookie is kept when a cached link contains its domain or
            /// its domain contains a cached link, and the first match ends the search. For example,
            /// with cached link "x/app" and cookie domain "x", the link contains the domain, so
            /// deleteCookie becomes false. Otherwise deleteCookie stays true and Expires is set to
            /// now; with an empty list every cookie takes this path. Returning true keeps the visit
            /// going.
            /// </summary>
            public bool Visit(Cookie cookie, int count, int total, ref bool deleteCookie)
            {
                deleteCookie = true;
                foreach (var cahcedUrl in CachedUrlList)
                {
                    if (cahcedUrl.Contains(cookie.Domain) || cookie.Domain.Contains(cahcedUrl))
                    {
                        deleteCookie = false;
                        break;
                    }
                }
                if (deleteCookie)
                {
                    cookie.Expires = DateTime.Now;
                }

                return true;
            }


        }
        #endregion
    }

}
