/*
 * Builds the library's device tab. Screen-mirror connections come from the mirror service and
 * webcam entries come from the player settings' capture devices. Each source is sorted and bound
 * to its own UI collection, and the two bound collections are merged into one device list. The tab
 * copies CanExecute and Collapsed from the library view model and shows the help button according
 * to SKU and mirror server state. It forwards webcam ref-count messages to the matching
 * thumbnails. Two commands open either the capture-device settings or a wireless-device dialog
 * sized to the screen. Dispose tears down every subscription gathered in the constructor.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using DynamicData;
using DynamicData.Binding;
using Fennedor.Helpers;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Services;
using Fennedor.Services;
using ReactiveUI;
using Splat;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Implementing IActivatableViewModel lets the WhenActivated block in the constructor run
    /// whenever a view activates this tab.
    /// </summary>
    public class LibraryDeviceTabViewModel : LibraryBaseTabViewModel, IActivatableViewModel
    {
        #region Private fields

        /// <summary>
        /// Guards Dispose so its cleanup runs only the first time.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Collects the subscriptions, commands and property helpers made in the constructor, so
        /// Dispose can stop them with one call.
        /// </summary>
        CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Backing helpers for CanExecute and Collapsed, assigned by ToProperty in the constructor.
        /// </summary>
        public ReactiveUI.ObservableAsPropertyHelper<Boolean> canExecute;
        public ReactiveUI.ObservableAsPropertyHelper<Boolean> collapsed;

        /// <summary>
        /// The mirror service's change set materialised as a cache, so the sorted binding below
        /// reads from one shared cache.
        /// </summary>
        private IObservableCache<BaseThumbnailViewModel, string> mirrorCache;
        private ReadOnlyObservableCollection<BaseThumbnailViewModel> mirrorCollection;

        /// <summary>
        /// Webcam thumbnails keyed by capture device Id; also looked up directly when ref-count
        /// messages arrive.
        /// </summary>
        private IObservableCache<WebcamThumbnailViewModel, string> webcamCache;
        private ReadOnlyObservableCollection<WebcamThumbnailViewModel> webcamCollection;

        /// <summary>
        /// Combined mirror and webcam list, built from the two bound collections rather than the
        /// caches.
        /// </summary>
        private ReadOnlyObservableCollection<BaseThumbnailViewModel> deviceCollection;

        private bool showHelpButton = true;
        private bool showSettingsButton = true;
        #endregion

        #region Commands

        public ReactiveCommand<Unit, Unit> SettingsCommand
        {
            get; private set;
        }

        public ReactiveCommand<Unit, Unit> HelpCommand
        {
            get; private set;
        }

        #endregion

        #region Constructor

        [Obsolete("Only use for design mode support")]
        public LibraryDeviceTabViewModel() : this(null)
        {
        }

        /// <summary>
        /// The order of steps matters: Bind(out mirrorCollection) and Bind(out webcamCollection)
        /// assign those fields synchronously, and later steps read MirrorCollection and
        /// WebcamCollection, which would still be null if the steps were reordered.
        /// </summary>
        public LibraryDeviceTabViewModel(LibraryViewModel lvm) : base(LibraryTabEnum.Device, MaterialDesignThemes.Wpf.PackIconKind.Tablet, "LibraryTab_Devices")
        {
            Activator = new ViewModelActivator();
            Library = lvm;

            var MirrorServices = Locator.Current.GetService<IScreenMirrorService>();

            mirrorCache = MirrorServices.ConnectionChangeSet.AsObservableCache();

            // Bind's second argument is DynamicData's reset threshold, so a change set with more
            // than 25 changes resets the collection instead of applying each change. ObserveOn
            // comes first so the UI-bound collection only changes on the main thread.
            mirrorCache.Connect()
                // first sort by type; then by name; finally by Id
                .Sort(SortExpressionComparer<BaseThumbnailViewModel>.Ascending(x => (IComparable)x.ConnectionType)
                    .ThenByAscending(x => x.ConnectionName)
                    .ThenByAscending(x => x.ConnectionId))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Bind(out mirrorCollection, 25)
                .Subscribe()
                .DisposeWith(disposables);

            // Turns the already sorted and bound mirror collection back into a change set keyed by
            // ConnectionId, which feeds the merged device list.
            var mirrorDevices = MirrorCollection.ToObservableChangeSet(combo => combo.ConnectionId);

            var playerSettings = Locator.Current.GetService<PlayerSettings>();

            // AutoRefresh re-runs the HasDevices filter when a combo raises a property change, so
            // entries appear or vanish as their devices come and go. Transform wraps each combo in
            // a thumbnail, and DisposeMany disposes that thumbnail when it leaves the cache.
            webcamCache = playerSettings.CaptureDeviceCollection.ToObservableChangeSet(combo => combo.Id)
                .AutoRefresh()
                .Filter(combo => combo.HasDevices)
                .Transform(combo => new WebcamThumbnailViewModel(combo))
                .DisposeMany()
                .AsObservableCache();

            webcamCache.Connect()
                // first sort by name; then by Id
                .Sort(SortExpressionComparer<WebcamThumbnailViewModel>.Ascending(x => x.ConnectionName)
                    .ThenByAscending(x => x.ConnectionId))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Bind(out webcamCollection, 25)
                .Subscribe()
                .DisposeWith(disposables);

            // Cast up to the base thumbnail type so both change sets have the same item type and
            // can be merged.
            var webcamDevices = WebcamCollection.ToObservableChangeSet(combo => combo.ConnectionId)
                .Cast(webcam => (BaseThumbnailViewModel)webcam);

            // The merged list uses the same type, name, Id comparer as the mirror list, so webcams
            // end up grouped by their ConnectionType among the mirror entries.
            mirrorDevices.Merge(webcamDevices)
                // first sort by type; then by name; finally by Id
                .Sort(SortExpressionComparer<BaseThumbnailViewModel>.Ascending(x => (IComparable)x.ConnectionType)
                    .ThenByAscending(x => x.ConnectionName)
                    .ThenByAscending(x => x.ConnectionId))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Bind(out deviceCollection, 25)
                .Subscribe()
                .DisposeWith(disposables);


            // Republishes the library's CanExecute as this tab's property, with notifications
            // delivered on the main thread.
            lvm.SafeWhenAnyValue(x => x.CanExecute, false).ObserveOn(RxApp.MainThreadScheduler).
              ToProperty(this, x => x.CanExecute, out canExecute).DisposeWith(disposables);

            lvm.SafeWhenAnyValue(x => x.Collapsed, false).ObserveOn(RxApp.MainThreadScheduler).
              ToProperty(this, x => x.Collapsed, out collapsed).DisposeWith(disposables);

            // On non-IWB SKUs the help button is always shown. On IWB it shows only while AirPlay
            // or Miracast is running; for example, AirPlay off and Miracast on gives true.
            MirrorServices
                .WhenAnyValue(x => x.AirPlayServerRunning, x => x.MiracastServerRunning)
                .Subscribe(x =>
                {
                    if (!AppInfo.Instance.IsIwbSku)
                    {
                        ShowHelpButton = true;
                    }
                    else
                    {
                        ShowHelpButton = (x.Item1 || x.Item2) && AppInfo.Instance.IsIwbSku;
                    }

                })
                .DisposeWith(disposables);

            // No canExecute observable is passed, so both commands are always enabled; their work
            // runs in the Process methods below.
            SettingsCommand = ReactiveCommand.CreateFromTask(ProcessSettingsCommand).DisposeWith(disposables);
            HelpCommand = ReactiveCommand.CreateFromTask(ProcessHelpCommand).DisposeWith(disposables);

            // Only Device-type messages are handled. The id is looked up in the webcam cache, and
            // messages for ids not in the cache are ignored. A decrement for which Decrement
            // returns true also clears VideoMuted.
            MessageBus.Current.Listen<ComboDeviceRefCountChange>()
                .Where(c => c.ComboDeviceType == ComboDeviceType.Device)
                .Subscribe(c =>
                {
                    var webcamCombo = webcamCache.Lookup(c.ComboDeviceId);
                    if (webcamCombo.HasValue)
                    {
                        if (c.RefCountType == RefCountType.Increment)
                        {
                            webcamCombo.Value.Increment();
                        }
                        else
                        {
                            if (webcamCombo.Value.Decrement())
                            {
                                webcamCombo.Value.VideoMuted = false;
                            }
                        }
                    }
                })
                .DisposeWith(disposables);

            // On each activation the library's refresh button is hidden; the registered disposable
            // is empty, so nothing restores the button on deactivation.
            this.WhenActivated(d =>
            {
                var library = Locator.Current.GetService<LibraryViewModel>();
                if (library != null)
                    library.ShowRefreshButton = false;
                Disposable.Create(() => {})
                    .DisposeWith(d);
            });
        }

        #endregion

        #region Properties

        public ViewModelActivator Activator { get; }
        public LibraryViewModel Library { get; private set; }

        public ReadOnlyObservableCollection<BaseThumbnailViewModel> MirrorCollection => mirrorCollection;

        public ReadOnlyObservableCollection<WebcamThumbnailViewModel> WebcamCollection => webcamCollection;

        public ReadOnlyObservableCollection<BaseThumbnailViewModel> DeviceCollection => deviceCollection;

        /// <summary>
        /// Read from the ObservableAsPropertyHelper values that the constructor's ToProperty calls
        /// fill.
        /// </summary>
        public bool CanExecute => canExecute.Value;
        public bool Collapsed => collapsed.Value;

        /// <summary>
        /// RaiseAndSetIfChanged raises a change notification only when the value actually differs.
        /// </summary>
        public bool ShowHelpButton
        {
            get { return showHelpButton; }
            set { this.RaiseAndSetIfChanged(ref showHelpButton, value); }
        }

        public bool ShowSettingsButton
        {
            get { return showSettingsButton; }
            set { this.RaiseAndSetIfChanged(ref showSettingsButton, value); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Each read builds a new observable that is true while at least two webcams are bound,
        /// since moving to the next one needs another entry.
        /// </summary>
        public IObservable<bool> CanGetNextWebcamThumbnail =>
            webcamCollection.WhenAnyValue(x => x.Count)
                .Select(cnt => cnt > 1)
                .ObserveOn(RxApp.MainThreadScheduler);

        /// <summary>
        /// Returns the webcam after the one with this ConnectionId, compared ignoring case,
        /// wrapping to the first. Given [A, B, C], "b" yields C and "C" yields A. A null or empty
        /// id, fewer than two webcams, or an unknown id yields null.
        /// </summary>
        public WebcamThumbnailViewModel GetNextWebcamThumbnail(string connectionId)
        {
            if (string.IsNullOrEmpty(connectionId))
            {
                return null;
            }

            // Takes a snapshot so the search works on a fixed array while bindings update the live
            // collection.
            var list = WebcamCollection.ToArray();
            if (list.Length <= 1)
            {
                return null;
            }

            var index = 0;
            for (; index < list.Length; index++)
            {
                if (string.Equals(list[index].ConnectionId, connectionId, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }

            if (index == list.Length)
            {
                return null;
            }

            if (++index < list.Length)
            {
                return list[index];
            }
            return list[0];
        }

        #endregion

        #region Command Implementation

        /// <summary>
        /// Runs on a thread-pool thread. It points the settings view at the device manager and then
        /// at capture-device settings, and only after that sends the open message.
        /// </summary>
        private Task ProcessSettingsCommand()
        {
            return Task.Run(() =>
            {
                var settingsInstance = Locator.Current.GetService<SettingsViewModel>();
                var deviceManagerInstance = Locator.Current.GetService<DeviceManagerViewModel>();
                var captureDeviceSettingsInstance = Locator.Current.GetService<CaptureDeviceSettingsViewModel>();

                settingsInstance.CurrentSettingsView = deviceManagerInstance;
                deviceManagerInstance.CurrentSettingsView = captureDeviceSettingsInstance;

                MessageBus.Current.SendMessage(new ShowSettingsEvent(ShowSettingsState.Open));
            });
        }

        /// <summary>
        /// If the SKU is not IWB and neither AirPlay nor Miracast is running, opens settings at the
        /// remote-connect page. Otherwise it shows the wireless-device dialog.
        /// </summary>
        public Task ProcessHelpCommand()
        {
            return Task.Run(async () =>
            {
                var screenMirrorSvc = Locator.Current.GetService<IScreenMirrorService>();
                if (!AppInfo.Instance.IsIwbSku && !screenMirrorSvc.AirPlayServerRunning && !screenMirrorSvc.MiracastServerRunning)
                {
                    var settingsInstance = Locator.Current.GetService<SettingsViewModel>();
                    var systemInstance = Locator.Current.GetService<SystemSettingsViewModel>();
                    var systemRemInstance = Locator.Current.GetService<SystemRemoteConnectViewModel>();
                    settingsInstance.CurrentSettingsView = systemInstance;
                    systemInstance.CurrentSettingsView = systemRemInstance;

                    MessageBus.Current.SendMessage(new ShowSettingsEvent(ShowSettingsState.Open));
                }
                else
                {
                    var playerSettings = Locator.Current.GetService<PlayerSettings>();
                    var mainTopLeft = playerSettings.ConnectWindowTopLeft;
                    var controlSize = playerSettings.ConnectWindowSize;

                    // Each running server adds dialog columns: AirPlay 1, Chromecast 2, Miracast
                    // 1, so all three give 4.
                    int columns = 0;
                    if (screenMirrorSvc.AirPlayServerRunning)
                    {
                        columns++;
                    }
                    if (screenMirrorSvc.ChromecastServerRunning)
                    {
                        columns += 2;
                    }
                    if (screenMirrorSvc.MiracastServerRunning)
                    {
                        columns++;
                    }

                    // Minimum size scales with the UI factor; a factor of 1.5 gives 1050 by 720.
                    var minWidth = 700 * playerSettings.UIScaleFactor;
                    var minHeight = 480 * playerSettings.UIScaleFactor;
                    // The size is computed through UIThreadHelper because it reads the WPF main
                    // window and its screen.
                    var (width, height) = UIThreadHelper.Run(() =>
                    {
                        var window = Application.Current.MainWindow;
                        var screen = Screen.FromWindow(window);
                        if (screen == null)
                        {
                            return (minWidth, minHeight);
                        }

                        const double diffHeight = 100;
                        // Divides the working area by the DPI scale to get the screen size in the
                        // window's units.
                        var screenWidth = screen.WorkingArea.Width / screen.DpiScale.X;
                        var screenHeight = screen.WorkingArea.Height / screen.DpiScale.Y;

                        var screenBaseWidth = screenWidth;
                        var windowBaseWidth = window.ActualWidth;
                        // On wall SKUs the base width is capped at 16:9 of the height; a 3840 by
                        // 1080 area gives min(3840, 1920) = 1920.
                        if (AppInfo.Instance != null && AppInfo.Instance.IsWallSku)
                        {
                            screenBaseWidth = Math.Min(screenWidth, screenHeight * (16 / 9.0));
                            windowBaseWidth = Math.Min(window.ActualWidth, window.ActualHeight * (16 / 9.0));
                        }

                        // A window that is not Normal sizes from the screen, and a Normal window
                        // sizes from itself: 20% of the base width per column and 60% of the
                        // height. A 1600 by 900 window with 2 columns gives 640 by 540.
                        var (w, h) = window.WindowState != WindowState.Normal
                                    ? (screenBaseWidth * 0.2 * columns, screenHeight * 0.6)
                                    : (windowBaseWidth * 0.2 * columns, window.ActualHeight * 0.6);
                        // If the column count matches the last opening and a saved size exists,
                        // the saved size is reused, floored.
                        if (columns == playerSettings.ConnectWindowColumns && controlSize.Width > 0 && controlSize.Height > 0)
                        {
                            w = Math.Floor(controlSize.Width);
                            h = Math.Floor(controlSize.Height);
                        }

                        // The maximum leaves 100 units of margin unless that would drop below the
                        // minimum, in which case the full screen size is used. The clamp then
                        // lifts 640 to a minimum of 700.
                        var maxWidth = screenBaseWidth - diffHeight;
                        if (maxWidth < minWidth)
                        {
                            maxWidth = screenBaseWidth;
                        }
                        var maxHeight = screenHeight - diffHeight;
                        if (maxHeight < minHeight)
                        {
                            maxHeight = screenHeight;
                        }

                        w = Math.Min(Math.Max(w, minWidth), maxWidth);
                        h = Math.Min(Math.Max(h, minHeight), maxHeight);
                        return (w, h);
                    });

                    // Stored so the next opening can tell whether the saved dialog size still
                    // applies.
                    playerSettings.ConnectWindowColumns = columns;

                    var settings = new WindowHostSettings
                    {
                        ShowMaxRestoreButton = false,
                        ShowMinButton = false,
                        ShowFullScreenButton = false,
                        Height = height,
                        Width = width,
                        MinWidth = minWidth,
                        MinHeight = minHeight,
                        EnableEnhancedTouch = false,
                        DefaultToCenter = false
                    };

                    // Dialog failures are logged rather than rethrown, so the command's task does
                    // not fault.
                    try
                    {
                        await Locator.Current.GetService<IWindowHostService>()
                                                .ShowDialogAsync<CustomMessageBoxResult>(settings, this, Locator.Current.GetService<WirelessDeviceDialogViewModel>())
                                                .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        LogHost.Default.Error(ex, ex.Message, "ProcessHelpCommand");
                    }
                }
            });
        }

        #endregion

        #region Destructor and Dispose Method

        /// <summary>
        /// Disposing the subscriptions first stops pipelines before the fields they feed are
        /// nulled. The webcam cache is disposed separately because it is not in the composite, and
        /// base.Dispose runs on every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();

                    Library = null;
                    webcamCache?.Dispose();
                    webcamCache = null;
                    webcamCollection = null;
                    deviceCollection = null;
                }

                disposed = true;
            }

            base.Dispose(disposing);
        }
        #endregion
    }
}
