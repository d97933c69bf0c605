/*
 * Holds the application's shared runtime state in one lazily created ReactiveObject singleton
 * reached through Instance. This covers app identity and branding, signed-in users, folder paths,
 * cursors, plan and SKU flags and UI settings, and each setter raises ReactiveUI change
 * notifications so views can bind to them. Init must be called once after construction: it seeds
 * the guest user, clears the temporary project folder, and wires subscriptions that recompute
 * branding and data folder paths whenever CurrentApp, CompanyName, ApplicationSuiteName or
 * OverridenApplicationDataPath change. Those subscriptions and the derived VersionAsStr live in
 * one CompositeDisposable released by Dispose. Two subjects broadcast close requests, an event
 * relays workspace file changes, and a static stopwatch times load steps apart from the instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ReactiveUI;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Reactiv.ProxyClasses;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Watcher;
using Fennedor.Services.WindowsServices;
using System.Windows.Media;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// Derives from ReactiveObject, so every setter built on RaiseAndSetIfChanged stores the value
    /// and notifies only when it differs from the stored one. IDisposable releases the
    /// subscriptions that Init creates.
    /// </summary>
    public class AppInfo : ReactiveObject, IDisposable
    {
        public const string BLANK_PROJECT_TITLE = "Quick Start Project";
        
        /// <summary>
        /// Static scale factor kept apart from the instance GlobalScaleFactor property; nothing in
        /// this class copies one into the other.
        /// </summary>
        public static double GLOBAL_SCALEFACTOR = 1.0;

        /// <summary>
        /// Shared by every caller of SET_STOPWATCH_OUTPUT and measures the time since the previous
        /// call to that method. It starts unstarted, so it reads zero until the first call starts
        /// it.
        /// </summary>
        private static Stopwatch STOPWATCH = new Stopwatch();

        /// <summary>
        /// Number of steps timed since the stopwatch was last stopped; incremented on each non-stop
        /// call and set back to zero on a stop.
        /// </summary>
        public static int LOAD_ORDER = 0;

        /// <summary>
        /// Running sum, in milliseconds, of the intervals recorded since the last stop.
        /// </summary>
        public static long TOTAL_TIME = 0;

        public static int GlobalTouchCount { get; set; } = 0;

        private double _GlobalScaleFactor = 1.0;

        /// <summary>
        /// Instance counterpart of GLOBAL_SCALEFACTOR that raises change notifications; starts at
        /// 1.0.
        /// </summary>
        public double GlobalScaleFactor {
            get { return _GlobalScaleFactor; }
            set { this.RaiseAndSetIfChanged(ref _GlobalScaleFactor, value); }
        }

        /// <summary>
        /// Records one timing step. On a normal call the interval since the previous call is added
        /// to TOTAL_TIME, LOAD_ORDER goes up by one and the stopwatch restarts from zero, so the
        /// next call measures only the next step. For example, calls 1500 ms and then 400 ms apart
        /// leave LOAD_ORDER at 2 and TOTAL_TIME at 1900. With stop set, the stopwatch is cleared
        /// and halted and both counters return to zero. Because a stopped, cleared stopwatch reads
        /// zero, the first call after a stop adds nothing and only starts timing.
        /// </summary>
        public static void SET_STOPWATCH_OUTPUT(string message, bool stop = false)
        {
            // Read before any Reset, so the interval that just ended is captured before the
            // stopwatch is cleared.
            long elapsedMilliseconds = STOPWATCH.ElapsedMilliseconds;
            var time = TimeSpan.FromMilliseconds(elapsedMilliseconds).TotalSeconds;

            bool isnull = string.IsNullOrWhiteSpace(message);

            if (stop)
            {
                // Reset both clears and halts the stopwatch, and the Stop that follows leaves it
                // halted until the next non-stop call.
                STOPWATCH.Reset();
                STOPWATCH.Stop();

                // Counters are cleared together with the stopwatch, so a new sequence of steps
                // starts counting from zero.
                LOAD_ORDER = 0;
                TOTAL_TIME = 0;

            }
            else
            {
                // Counts this step and adds its interval to the total.
                LOAD_ORDER++;
                TOTAL_TIME += elapsedMilliseconds;

                // Reset followed by Start begins timing the next step from zero.
                STOPWATCH.Reset();
                STOPWATCH.Start();
            }
        }

        /// <summary>
        /// ExecutionAndPublication lets only one thread run the factory, so concurrent first reads
        /// of Instance all receive the same object. The constructor is protected, so outside code
        /// cannot make another instance except through a subclass.
        /// </summary>
        private static readonly Lazy<AppInfo> appInfo = new Lazy<AppInfo>(() => new AppInfo(), LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Exposed only as an IObservable through CloseAllWindowsObservable, so listeners can react
        /// to close requests but cannot raise them; only CloseAllOpenWindowsAndDialogs pushes into
        /// it.
        /// </summary>
        private Subject<Unit> closeAllWindows = new Subject<Unit>();

        /// <summary>
        /// Pushed by both CloseAllDialogs and CloseAllOpenWindowsAndDialogs, so dialog listeners
        /// also hear requests that are meant for windows.
        /// </summary>
        private Subject<Unit> closeAllDialogs = new Subject<Unit>();

        /// <summary>
        /// Owns every subscription made in Init. Disposing it stops the branding, path,
        /// version-string and admin-message updates.
        /// </summary>
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        private bool isPortable;

        /// <summary>
        /// Default first folder segment under the common application data folder. CompanyName has a
        /// private setter, so the common-path subscription in Init sees this value unless code in
        /// this class changes it.
        /// </summary>
        private string companyName = "Fennedor";

        private string deviceName = string.Empty;

        /// <summary>
        /// Starts as Stage, so the branding subscription's first run in Init sets the Stage name
        /// and logos.
        /// </summary>
        private AppID currentApp = AppID.Stage;

        /// <summary>
        /// Separate from currentApp; nothing in this class links branding to the running app.
        /// </summary>
        private AppID currentAppBranding = AppID.Suite;

        private string applicationSuiteName;

        private AppID rootApplication;

        private string applicationName = string.Empty;

        private string applicationWhiteLogo = string.Empty;

        private string applicationBlackLogo = string.Empty;

        /// <summary>
        /// Created only by ToProperty in Init and null before that.
        /// </summary>
        private ObservableAsPropertyHelper<string> versionAsStr;

        /// <summary>
        /// An empty Version is 0.0; Init replaces it with the entry assembly's version when that
        /// version can be read.
        /// </summary>
        private Version version = new Version();

        /// <summary>
        /// Empty or blank means the local application data folder is used as the base; see the
        /// second path subscription in Init.
        /// </summary>
        private string overridenApplicationDataPath = string.Empty;

        private string activePresentationPath = string.Empty;

        private string applicationDataPath;

        private string applicationCommonDataPath;

        private string blobCachePath;

        private string logFilePath;

        private string browserCachePath;

        private string screenshotsPath;

        private string marketplaceDownloads;

        private string marketplaceDownloadedPresentationsPath;

        private string updateDownloads;

        private int officeVersion;

        private bool hasOffice;

        /// <summary>
        /// Default of 25, changeable through FileLimit.
        /// </summary>
        private int fileLimit = 25;

        /// <summary>
        /// Backs DefaultScribblePenColor and holds an opaque grey with all three channels at 200.
        /// </summary>
        private Color defaultLightScribblePenColor = new Color() { R = 200, G = 200, B = 200, A = 255 };

        /// <summary>
        /// Backs DefaultDarkScribblePenColor and holds opaque black.
        /// </summary>
        private Color defaultDarkScribblePenColor = new Color() { R = 0, G = 0, B = 0, A = 255 };

        private bool startInDebugProject = false;

        private string debugProjectPath;

        private bool hasBlueJeans = false;

        private bool useBlueJeans = false;

        private Cursor defaultCursor;

        private Cursor handCursor;

        private Cursor crossArrowsCursor;

        private Cursor penCursor;

        private Cursor eraserCursor;

        private Cursor markerCursor;

        private Cursor laserPointerCursor;

        private string huddleMeetingID;

        private string huddleMeetingName;

        private string huddleMeetingEmail;

        private string huddleMeetingPhone;

        private string huddleMeetingPassword;

        private string launcherBackgroundPath;

        private string launcherVideoBackgroundPath;

        /// <summary>
        /// Pack URI into the resources assembly, used as the initial value of BrandingImagePath.
        /// </summary>
        private string brandingImagePath = "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/ReactivSymbol.png";

        private string defaultWorkspacePreviewImagePath = "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/presentation_preview_default.png";

        private string defaultWorkspaceName = "EmptyReactivProject";

        private string defaultScreenRecordPath;

        private string defaultScreenRecordName = "ReactivScreenRecordings";

        private string defaultWebLinkPath;

        private string defaultWebLinkName = "ReactivWebLinks";

        public const int IOWaitTimeout = 10000;

        private bool _IsSecondaryInstance;

        private ZoHoPlan _ZohoPlan;

        private bool _ZohoPlanCancelled = false;

        private string _AppTitle;

        private string _AppCacheFolder;

        private string _PublicProjectsRootFolder;

        private Cursor _LassoCursor;

        private Cursor _ResizeBtmLeftCursor;

        private Cursor _ResizeBtmRightCursor;

        private Cursor _ResizeTopLeftCursor;

        private Cursor _ResizeTopRightCursor;

        /// <summary>
        /// Eight slots, all null until a caller fills them or replaces the array through
        /// ResizeRotatedCursors.
        /// </summary>
        private Cursor[] _ResizeRotatedCursors = new Cursor[8];

        private IntPtr _CurrentWindowPtr;

        private IntPtr _ReactivHwnd;

        private FolderViewModel _CurrentFolder;

        private double _LibraryControlHeight;

        private string currentFennedorWeblink = "https://help.example/user-directory/";

        /// <summary>
        /// Maps older link roots to their current replacements. The constructor fills it, so the
        /// mapping exists even before Init runs.
        /// </summary>
        public Dictionary<string, string> OldFennedorLinks { get; set; } = new Dictionary<string, string>();

        private BaseUser _SignedInUser;

        private BaseUser _ActiveUser;

        private WorkspaceTabEnum _CurrentWorkspaceTab;

        private LibraryTabEnum _CurrentLibraryTab;

        private ZoHoPlanType _ZohoPlanType = ZoHoPlanType.Undefined;

        private PresentationStatistics _PresentationStats;

        private BasicEventStatistics _HuddleStats;

        private BasicEventStatistics _ScreenRecordStats;

        private bool isLowRes = false;

        private bool _IsInLobby = false;

        private bool _CanSignIn;

        private bool _CanOrHasSignedIn;

        /// <summary>
        /// Null means no presentation is open; RaiseWorkspaceFileUpdatedEvent uses this to decide
        /// whether to raise the event.
        /// </summary>
        private PresentationModel _CurrentPresentation;

        private MappedDriveType _CurrentWorkspaceCheckinStatus;

        private bool _SharePointCheckInRequired = false;

        private LibraryViewModel _CurrentLibraryVM = null;

        private bool _IsTestSku = false;

        private bool _UseHuddle;

        private bool _useMultiMon = false;

        private Fennedor.Reactiv.Enums.ProductSku _productSku;

        /// <summary>
        /// The four brand flags from here down are independent booleans with their own setters.
        /// Nothing in this class keeps them exclusive of each other or in step with ProductSku.
        /// </summary>
        private bool _IsRicohSku = false;

        private bool _IsFTISku = false;

        private bool _IsNewlineSku = false;

        private bool _IsRalvirixSku = false;

        private ObservableCollection<BaseFSModel> _CurrentRootDrives;

        /// <summary>
        /// Guards only _CurrentIOOperations; no other field is read or written under this lock.
        /// </summary>
        private readonly object CurrentIOOperationsLock = new object();

        private bool _IsInUserProject = false;

        private string _TempProjectRootFolder;

        private bool _IsInKioskMode = false;

        /// <summary>
        /// Unsigned, so it never holds a negative count. In an unchecked context, subtracting one
        /// from zero wraps to uint.MaxValue.
        /// </summary>
        private uint _CurrentIOOperations;

        private bool _IsAdminUnlocked;

        private string _AdminLockMessage;

        private Brush _AdminLockColor;

        /// <summary>
        /// Fills OldFennedorLinks before any subscription exists. Duplicate keys would make Add
        /// throw, so each old root appears only once.
        /// </summary>
        protected AppInfo()
        {
            OldFennedorLinks.Add("https://help.example/", currentFennedorWeblink);
            OldFennedorLinks.Add("https://help.example/tutorials/", "https://help.example/docs/tutorials/reactiv-suite/");
        }

        /// <summary>
        /// The first read runs the lazy factory, and every later read returns the same object.
        /// </summary>
        public static AppInfo Instance
        {
            get { return appInfo.Value; }
        }

        /// <summary>
        /// Subscribers are told through this stream when every window should close. It carries only
        /// Unit, so there is no payload to inspect.
        /// </summary>
        public IObservable<Unit> CloseAllWindowsObservable { get { return closeAllWindows; } }

        /// <summary>
        /// Stream of close requests for dialogs, raised alone by CloseAllDialogs and ahead of the
        /// window stream by CloseAllOpenWindowsAndDialogs.
        /// </summary>
        public IObservable<Unit> CloseAllDialogsObservable { get { return closeAllDialogs; } }

        /// <summary>
        /// Indicates if this instance is primary (normal mode = true) or
        /// it was created by a secondary process (child process producing toolbar)
        /// </summary>
        public bool IsSecondaryInstance
        {
            get { return _IsSecondaryInstance; }
            set { this.RaiseAndSetIfChanged(ref _IsSecondaryInstance, value); }
        }

        public ZoHoPlan ZohoPlan
        {
            get { return _ZohoPlan; }
            set { this.RaiseAndSetIfChanged(ref _ZohoPlan, value); }
        }

        public ZoHoPlanType ZohoPlanType
        {
            get { return _ZohoPlanType; }
            set { this.RaiseAndSetIfChanged(ref _ZohoPlanType, value); }
        }

        public bool ZohoPlanCancelled
        {
            get { return _ZohoPlanCancelled; }
            set { this.RaiseAndSetIfChanged(ref _ZohoPlanCancelled, value); }
        }

        /// <summary>
        /// Set only inside Init, from the presence of a marker file; false before Init runs.
        /// </summary>
        public bool IsPortable
        {
            get { return isPortable; }
            private set { this.RaiseAndSetIfChanged(ref isPortable, value); }
        }

        public string CompanyName
        {
            get { return companyName; }
            private set { this.RaiseAndSetIfChanged(ref companyName, value); }
        }

        public string DeviceName
        {
            get { return deviceName; }
            set { this.RaiseAndSetIfChanged(ref deviceName, value); }
        }

        public string ApplicationSuiteName
        {
            get { return applicationSuiteName; }
            set { this.RaiseAndSetIfChanged(ref applicationSuiteName, value); }
        }

        public AppID RootApplication
        {
            get { return rootApplication; }
            set { this.RaiseAndSetIfChanged(ref rootApplication, value); }
        }

        public string AppTitle
        {
            get { return _AppTitle; }
            set { this.RaiseAndSetIfChanged(ref _AppTitle, value); }
        }

        /// <summary>
        /// Update receives the app being left, because it is called before the field changes. It
        /// also runs when the new value equals the current one, even though no change notification
        /// follows in that case. The notification that does follow drives the branding switch in
        /// Init.
        /// </summary>
        public AppID CurrentApp
        {
            get { return currentApp; }
            set
            {
                if (PresentationStats != null)
                {
                    PresentationStats.Update(CurrentApp);
                }
                this.RaiseAndSetIfChanged(ref currentApp, value);
            }
        }

        public AppID CurrentAppBranding
        {
            get { return currentAppBranding; }
            set { this.RaiseAndSetIfChanged(ref currentAppBranding, value); }
        }

        /// <summary>
        /// Despite the name, this property reads and writes the light pen colour field, grey by
        /// default, while DefaultDarkScribblePenColor holds black.
        /// </summary>
        public Color DefaultScribblePenColor
        {
            get { return defaultLightScribblePenColor; }
            set { this.RaiseAndSetIfChanged(ref defaultLightScribblePenColor, value); }
        }

        public Color DefaultDarkScribblePenColor
        {
            get { return defaultDarkScribblePenColor; }
            set { this.RaiseAndSetIfChanged(ref defaultDarkScribblePenColor, value); }
        }

        public string ApplicationName
        {
            get { return applicationName; }
            set { this.RaiseAndSetIfChanged(ref applicationName, value); }
        }

        public string ApplicationWhiteLogo
        {
            get { return applicationWhiteLogo; }
            private set { this.RaiseAndSetIfChanged(ref applicationWhiteLogo, value); }
        }

        public string ApplicationBlackLogo
        {
            get { return applicationBlackLogo; }
            private set { this.RaiseAndSetIfChanged(ref applicationBlackLogo, value); }
        }

        /// <summary>
        /// Setting this reruns the second path subscription in Init, which moves
        /// ApplicationDataPath and every folder derived from it.
        /// </summary>
        public string OverridenApplicationDataPath
        {
            get { return overridenApplicationDataPath; }
            set { this.RaiseAndSetIfChanged(ref overridenApplicationDataPath, value); }
        }

        public string ActivePresentationPath
        {
            get { return activePresentationPath; }
            set { this.RaiseAndSetIfChanged(ref activePresentationPath, value); }
        }

        /// <summary>
        /// Set only by the second path subscription in Init and null until then. BlobCachePath,
        /// BrowserCachePath, ScreenshotsPath and PublicProjectsRootFolder are all derived from it.
        /// </summary>
        public string ApplicationDataPath
        {
            get { return applicationDataPath; }
            private set { this.RaiseAndSetIfChanged(ref applicationDataPath, value); }
        }

        /// <summary>
        /// Lives under ApplicationCommonDataPath rather than ApplicationDataPath, and is the only
        /// derived folder that Init creates on disk.
        /// </summary>
        public string AppCacheFolder
        {
            get { return _AppCacheFolder; }
            private set { this.RaiseAndSetIfChanged(ref _AppCacheFolder, value); }
        }

        /// <summary>
        /// Set on the UI thread by the common-path subscription in Init. LogFilePath,
        /// MarketplaceDownloads, UpdateDownloads and MarketplaceDownloadedPresentationsPath are
        /// derived from it.
        /// </summary>
        public string ApplicationCommonDataPath
        {
            get { return applicationCommonDataPath; }
            private set { this.RaiseAndSetIfChanged(ref applicationCommonDataPath, value); }
        }

        public string BlobCachePath
        {
            get { return blobCachePath; }
            private set { this.RaiseAndSetIfChanged(ref blobCachePath, value); }
        }

        public string LogFilePath
        {
            get { return logFilePath; }
            private set { this.RaiseAndSetIfChanged(ref logFilePath, value); }
        }

        public string BrowserCachePath
        {
            get { return browserCachePath; }
            private set { this.RaiseAndSetIfChanged(ref browserCachePath, value); }
        }

        public string ScreenshotsPath
        {
            get { return screenshotsPath; }
            private set { this.RaiseAndSetIfChanged(ref screenshotsPath, value); }
        }

        /// <summary>
        /// Always set to the same folder as MarketplaceDownloads by Init.
        /// </summary>
        public string MarketplaceDownloadedPresentationsPath
        {
            get { return marketplaceDownloadedPresentationsPath; }
            private set { this.RaiseAndSetIfChanged(ref marketplaceDownloadedPresentationsPath, value); }
        }

        public string MarketplaceDownloads
        {
            get { return marketplaceDownloads; }
            private set { this.RaiseAndSetIfChanged(ref marketplaceDownloads, value); }
        }

        public string PublicProjectsRootFolder
        {
            get { return _PublicProjectsRootFolder; }
            set { this.RaiseAndSetIfChanged(ref _PublicProjectsRootFolder, value); }
        }

        public string UpdateDownloads
        {
            get { return updateDownloads; }
            private set { this.RaiseAndSetIfChanged(ref updateDownloads, value); }
        }

        public Version Version
        {
            get { return version; }
            private set { this.RaiseAndSetIfChanged(ref version, value); }
        }

        /// <summary>
        /// Reads the ToProperty helper created in Init. Reading before Init throws because the
        /// helper is still null. After Init it returns null until both the version and the culture
        /// stream have produced a value.
        /// </summary>
        public string VersionAsStr
        {
            get { return versionAsStr.Value; }
        }

        /// <summary>
        /// Set from the detection thread started in Init, so it can change after Init has returned.
        /// </summary>
        public int OfficeVersion
        {
            get { return officeVersion; }
            private set { this.RaiseAndSetIfChanged(ref officeVersion, value); }
        }

        /// <summary>
        /// True when OfficeVersion is above zero; set on the same background thread as
        /// OfficeVersion.
        /// </summary>
        public bool HasOffice
        {
            get { return hasOffice; }
            private set { this.RaiseAndSetIfChanged(ref hasOffice, value); }
        }

        public int FileLimit
        {
            get { return fileLimit; }
            set { this.RaiseAndSetIfChanged(ref fileLimit, value); }
        }

        public bool StartInDebugProject
        {
            get { return startInDebugProject; }
            set { this.RaiseAndSetIfChanged(ref startInDebugProject, value); }
        }

        public string DebugProjectPath
        {
            get { return debugProjectPath; }
            set { this.RaiseAndSetIfChanged(ref debugProjectPath, value); }
        }

        public bool HasBlueJeans
        {
            get { return hasBlueJeans; }
            set { this.RaiseAndSetIfChanged(ref hasBlueJeans, value); }
        }

        public bool UseBlueJeans
        {
            get { return useBlueJeans; }
            set { this.RaiseAndSetIfChanged(ref useBlueJeans, value); }
        }

        public string LauncherBackgroundPath
        {
            get { return launcherBackgroundPath; }
            set { this.RaiseAndSetIfChanged(ref launcherBackgroundPath, value); }
        }

        public string LauncherVideoBackgroundPath
        {
            get { return launcherVideoBackgroundPath; }
            set { this.RaiseAndSetIfChanged(ref launcherVideoBackgroundPath, value); }
        }

        public string BrandingImagePath
        {
            get { return brandingImagePath; }
            set { this.RaiseAndSetIfChanged(ref brandingImagePath, value); }
        }

        public string DefaultWorkspacePreviewImagePath
        {
            get { return defaultWorkspacePreviewImagePath; }
            private set { this.RaiseAndSetIfChanged(ref defaultWorkspacePreviewImagePath, value); }
        }

        public string DefaultWorkspaceName
        {
            get { return defaultWorkspaceName; }
            private set { this.RaiseAndSetIfChanged(ref defaultWorkspaceName, value); }
        }

        public string DefaultScreenRecordName
        {
            get { return defaultScreenRecordName; }
            private set { this.RaiseAndSetIfChanged(ref defaultScreenRecordName, value); }
        }

        public string DefaultScreenRecordPath
        {
            get { return defaultScreenRecordPath; }
            private set { this.RaiseAndSetIfChanged(ref defaultScreenRecordPath, value); }
        }

        public string DefaultWebLinkName
        {
            get { return defaultWebLinkName; }
            private set { this.RaiseAndSetIfChanged(ref defaultWebLinkName, value); }
        }

        public string DefaultWebLinkPath
        {
            get { return defaultWebLinkPath; }
            private set { this.RaiseAndSetIfChanged(ref defaultWebLinkPath, value); }
        }

        public string CurrentFennedorWeblink
        {
            get { return currentFennedorWeblink; }
            private set { this.RaiseAndSetIfChanged(ref currentFennedorWeblink, value); }
        }

        public Cursor DefaultCursor
        {
            get { return defaultCursor; }
            set { this.RaiseAndSetIfChanged(ref defaultCursor, value); }
        }

        public Cursor HandCursor
        {
            get { return handCursor; }
            set { this.RaiseAndSetIfChanged(ref handCursor, value); }
        }

        public Cursor CrossArrowsCursor
        {
            get { return crossArrowsCursor; }
            set { this.RaiseAndSetIfChanged(ref crossArrowsCursor, value); }
        }

        public Cursor PenCursor
        {
            get { return penCursor; }
            set { this.RaiseAndSetIfChanged(ref penCursor, value); }
        }

        public Cursor EraserCursor
        {
            get { return eraserCursor; }
            set { this.RaiseAndSetIfChanged(ref eraserCursor, value); }
        }

        public Cursor MarkerCursor
        {
            get { return markerCursor; }
            set { this.RaiseAndSetIfChanged(ref markerCursor, value); }
        }

        public Cursor LaserPointerCursor
        {
            get { return laserPointerCursor; }
            set { this.RaiseAndSetIfChanged(ref laserPointerCursor, value); }
        }

        public Cursor LassoCursor
        {
            get { return _LassoCursor; }
            set { this.RaiseAndSetIfChanged(ref _LassoCursor, value); }
        }

        public Cursor ResizeBtmLeftCursor
        {
            get { return _ResizeBtmLeftCursor; }
            set { this.RaiseAndSetIfChanged(ref _ResizeBtmLeftCursor, value); }
        }

        public Cursor ResizeBtmRightCursor
        {
            get { return _ResizeBtmRightCursor; }
            set { this.RaiseAndSetIfChanged(ref _ResizeBtmRightCursor, value); }
        }

        public Cursor ResizeTopLeftCursor
        {
            get { return _ResizeTopLeftCursor; }
            set { this.RaiseAndSetIfChanged(ref _ResizeTopLeftCursor, value); }
        }

        public Cursor ResizeTopRightCursor
        {
            get { return _ResizeTopRightCursor; }
            set { this.RaiseAndSetIfChanged(ref _ResizeTopRightCursor, value); }
        }

        /// <summary>
        /// Setting replaces the whole array. Changing one element in place raises no notification.
        /// </summary>
        public Cursor[] ResizeRotatedCursors
        {
            get { return _ResizeRotatedCursors; }
            set { this.RaiseAndSetIfChanged(ref _ResizeRotatedCursors, value); }
        }

        public string HuddleMeetingID
        {
            get { return huddleMeetingID; }
            set { this.RaiseAndSetIfChanged(ref huddleMeetingID, value); }
        }

        public string HuddleMeetingName
        {
            get { return huddleMeetingName; }
            set { this.RaiseAndSetIfChanged(ref huddleMeetingName, value); }
        }

        public string HuddleMeetingEmail
        {
            get { return huddleMeetingEmail; }
            set { this.RaiseAndSetIfChanged(ref huddleMeetingEmail, value); }
        }

        public string HuddleMeetingPhone
        {
            get { return huddleMeetingPhone; }
            set { this.RaiseAndSetIfChanged(ref huddleMeetingPhone, value); }
        }

        public string HuddleMeetingPassword
        {
            get { return huddleMeetingPassword; }
            set { this.RaiseAndSetIfChanged(ref huddleMeetingPassword, value); }
        }

        public bool UsePhantomStrokeRemoval { get; set; }

        /// <summary>
        /// Guest starts with a GuestUser instance and the other account types start with null. Init
        /// reads the Guest entry directly, so that key must stay present and hold a GuestUser.
        /// </summary>
        public Dictionary<UserTypeEnum, BaseUser> SignedInUsers { get; } = new Dictionary<UserTypeEnum, BaseUser>()
        {
            { UserTypeEnum.Guest, new GuestUser() },
            { UserTypeEnum.Dropbox, null },
            { UserTypeEnum.Google, null },
            { UserTypeEnum.Microsoft, null },
            { UserTypeEnum.Network, null }
        };

        /// <summary>
        /// Also copies the handle into ServiceManager.CurrentWindowPtr, even when the value has not
        /// changed. ReactivWindowHandle writes to the same target, so whichever of the two was set
        /// last decides the value held there.
        /// </summary>
        public IntPtr CurrentWindowHandle
        {
            get { return _CurrentWindowPtr; }
            set
            {
                this.RaiseAndSetIfChanged(ref _CurrentWindowPtr, value);
                ServiceManager.CurrentWindowPtr = value;
            }
        }

        /// <summary>
        /// Stores the main window handle and, like CurrentWindowHandle, overwrites
        /// ServiceManager.CurrentWindowPtr.
        /// </summary>
        public IntPtr ReactivWindowHandle
        {
            get { return _ReactivHwnd; }
            set
            {
                this.RaiseAndSetIfChanged(ref _ReactivHwnd, value);
                ServiceManager.CurrentWindowPtr = value;
            }
        }

        public bool TrayAppRunning { get; set; }

        public PlayerSettings PlayerSettings { get; set; }

        public FolderViewModel CurrentFolder
        {
            get { return _CurrentFolder; }
            set { this.RaiseAndSetIfChanged(ref _CurrentFolder, value); }
        }

        public Size DocCacheResolution { get; set; }

        public double LibraryControlHeight
        {
            get { return _LibraryControlHeight; }
            set { this.RaiseAndSetIfChanged(ref _LibraryControlHeight, value); }
        }
        /// <summary>
        /// IsGuestUser is computed from this property, so its change is raised by hand here.
        /// CanOrHasSignedIn becomes true for any user that is not a GuestUser, including null, and
        /// for a guest only when CanSignIn is true. For example, a guest with CanSignIn false gives
        /// false, while any other account gives true whatever CanSignIn holds.
        /// </summary>
        public BaseUser SignedInUser
        {
            get { return _SignedInUser; }
            set
            {
                this.RaiseAndSetIfChanged(ref _SignedInUser, value);

                // needs to alert IsGuestUser...
                this.RaisePropertyChanged(nameof(IsGuestUser));
                // because guest user also has the flag for production
                CanOrHasSignedIn = !(value is GuestUser) || CanSignIn; ;
            }
        }

        public BaseUser ActiveUser
        {
            get { return _ActiveUser; }
            set { this.RaiseAndSetIfChanged(ref _ActiveUser, value); }
        }

        public WorkspaceTabEnum CurrentWorkspaceTab
        {
            get { return _CurrentWorkspaceTab; }
            set { this.RaiseAndSetIfChanged(ref _CurrentWorkspaceTab, value); }
        }

        public LibraryTabEnum CurrentLibraryTab
        {
            get { return _CurrentLibraryTab; }
            set { this.RaiseAndSetIfChanged(ref _CurrentLibraryTab, value); }
        }

        /// <summary>
        /// CurrentApp's setter reports to this object when it is not null. While it is null, app
        /// switches are not recorded anywhere.
        /// </summary>
        public PresentationStatistics PresentationStats
        {
            get { return _PresentationStats; }
            set { this.RaiseAndSetIfChanged(ref _PresentationStats, value); }
        }

        public BasicEventStatistics HuddleStats
        {
            get { return _HuddleStats; }
            set { this.RaiseAndSetIfChanged(ref _HuddleStats, value); }
        }

        public BasicEventStatistics ScreenRecordStats
        {
            get { return _ScreenRecordStats; }
            set { this.RaiseAndSetIfChanged(ref _ScreenRecordStats, value); }
        }

        public bool IsLowRes
        {
            get { return isLowRes; }
            set { this.RaiseAndSetIfChanged(ref isLowRes, value); }
        }

        /// <summary>
        /// True only for a GuestUser instance; a null SignedInUser counts as not a guest. The
        /// change is raised from the SignedInUser setter because this property has no setter of its
        /// own.
        /// </summary>
        public bool IsGuestUser
        {
            get
            {
                return SignedInUser is GuestUser;
            }
        }

        public bool IsInLobby
        {
            get { return _IsInLobby; }
            set { this.RaiseAndSetIfChanged(ref _IsInLobby, value); }
        }


        /// <summary>
        /// Recomputes CanOrHasSignedIn with the same rule as the SignedInUser setter, so the flag
        /// stays consistent whichever of the two is set last. The non-short-circuit | gives the
        /// same result as || here.
        /// </summary>
        public bool CanSignIn
        {
            get { return _CanSignIn; }
            set
            {
                this.RaiseAndSetIfChanged(ref _CanSignIn, value);
                CanOrHasSignedIn = !(SignedInUser is GuestUser) | value;
            }
        }

        /// <summary>
        /// Written by the SignedInUser and CanSignIn setters. A direct write holds only until
        /// either of those setters runs again.
        /// </summary>
        public bool CanOrHasSignedIn
        {
            get { return _CanOrHasSignedIn; }
            set { this.RaiseAndSetIfChanged(ref _CanOrHasSignedIn, value); }
        }

        public PresentationModel CurrentPresentation
        {
            get { return _CurrentPresentation; }
            set { this.RaiseAndSetIfChanged(ref _CurrentPresentation, value); }
        }

        public MappedDriveType CurrentWorkspaceCheckinStatus
        {
            get { return _CurrentWorkspaceCheckinStatus; }
            set { this.RaiseAndSetIfChanged(ref _CurrentWorkspaceCheckinStatus, value); }
        }

        public bool SharePointCheckInRequired
        {
            get { return _SharePointCheckInRequired; }
            set { this.RaiseAndSetIfChanged(ref _SharePointCheckInRequired, value); }
        }

        public LibraryViewModel CurrentLibraryVM
        {
            get { return _CurrentLibraryVM; }
            set { this.RaiseAndSetIfChanged(ref _CurrentLibraryVM, value); }
        }

        public bool IsTestSku
        {
            get { return _IsTestSku; }
            set { this.RaiseAndSetIfChanged(ref _IsTestSku, value); }
        }

        public bool UseHuddle
        {
            get { return _UseHuddle; }
            set { this.RaiseAndSetIfChanged(ref _UseHuddle, value); }
        }

        public bool UseMultiMon
        {
            get { return _useMultiMon; }
            set { this.RaiseAndSetIfChanged(ref _useMultiMon, value); }
        }

        /// <summary>
        /// IsIwbSku is computed from this value, so its change is raised here. IsProSku and
        /// IsWallSku are computed too and raise no notification of their own.
        /// </summary>
        public Fennedor.Reactiv.Enums.ProductSku ProductSku
        {
            get { return _productSku; }
            set
            {
                this.RaiseAndSetIfChanged(ref _productSku, value);
                this.RaisePropertyChanged(nameof(IsIwbSku));
            }
        }

        /// <summary>
        /// Reads true for both IWB and WALL. Writing true always selects IWB and writing false
        /// always selects PRO, so writing back the true read under WALL turns the SKU into IWB.
        /// </summary>
        [Obsolete("Use ProductSku property instead. This property is maintained for backward compatibility.")]
        public bool IsIwbSku
        {
            get { return ProductSku == Fennedor.Reactiv.Enums.ProductSku.IWB || ProductSku == Fennedor.Reactiv.Enums.ProductSku.WALL; }
            set { ProductSku = value ? Fennedor.Reactiv.Enums.ProductSku.IWB : Fennedor.Reactiv.Enums.ProductSku.PRO; }
        }

        public bool IsProSku => ProductSku == Fennedor.Reactiv.Enums.ProductSku.PRO;
        public bool IsWallSku => ProductSku == Fennedor.Reactiv.Enums.ProductSku.WALL;

        public bool IsRicohSku
        {
            get { return _IsRicohSku; }
            set { this.RaiseAndSetIfChanged(ref _IsRicohSku, value); }
        }

        public bool IsFTISku
        {
            get { return _IsFTISku; }
            set { this.RaiseAndSetIfChanged(ref _IsFTISku, value); }
        }

        public bool IsNewlineSku
        {
            get { return _IsNewlineSku; }
            set { this.RaiseAndSetIfChanged(ref _IsNewlineSku, value); }
        }

        public bool IsRalvirixSku
        {
            get { return _IsRalvirixSku; }
            set { this.RaiseAndSetIfChanged(ref _IsRalvirixSku, value); }
        }

        public ObservableCollection<BaseFSModel> CurrentRootDrives
        {
            get { return _CurrentRootDrives; }
            set { this.RaiseAndSetIfChanged(ref _CurrentRootDrives, value); }
        }

        public bool IsInUserProject
        {
            get { return _IsInUserProject; }
            set { this.RaiseAndSetIfChanged(ref _IsInUserProject, value); }
        }

        public string TempProjectRootFolder
        {
            get { return _TempProjectRootFolder; }
            set { this.RaiseAndSetIfChanged(ref _TempProjectRootFolder, value); }
        }

        public bool IsInKioskMode
        {
            get { return _IsInKioskMode; }
            set { this.RaiseAndSetIfChanged(ref _IsInKioskMode, value); }
        }

        /// <summary>
        /// Each read and each write takes CurrentIOOperationsLock on its own. The setter raises its
        /// change notification while it still holds the lock.
        /// </summary>
        public uint CurrentIOOperations
        {
            get
            {
                lock (CurrentIOOperationsLock)
                    return _CurrentIOOperations;
            }
            set
            {
                lock (CurrentIOOperationsLock)
                    this.RaiseAndSetIfChanged(ref _CurrentIOOperations, value);
            }
        }

        /// <summary>
        /// Every set refreshes the localized lock message and picks white for unlocked and grey for
        /// locked, even when the flag did not change. Init's culture subscription later rewrites
        /// only the message when the language changes.
        /// </summary>
        public bool IsAdminUnlocked
        {
            get { return _IsAdminUnlocked; }
            set
            {
                this.RaiseAndSetIfChanged(ref _IsAdminUnlocked, value);

                AdminLockMessage = value ? LocalizationProviderHelper.GetLocalizedValue<string>("System_SignIn_SettingsAreUnlocked") : LocalizationProviderHelper.GetLocalizedValue<string>("System_SignIn_SettingsAreLocked");
                AdminLockColor = value ? Brushes.White : Brushes.Gray;
            }
        }

        public string AdminLockMessage
        {
            get { return _AdminLockMessage; }
            set { this.RaiseAndSetIfChanged(ref _AdminLockMessage, value); }
        }

        public Brush AdminLockColor
        {
            get { return _AdminLockColor; }
            set { this.RaiseAndSetIfChanged(ref _AdminLockColor, value); }
        }

        /// <summary>
        /// Must run once before VersionAsStr is read and before the branding and path properties
        /// hold values. WhenAnyValue emits the current values as soon as it is subscribed, so each
        /// subscription below runs at once with the defaults and again whenever a watched property
        /// changes.
        /// </summary>
        public void Init()
        {
            // Assignment runs right to left, so ActiveUser is set first and then SignedInUser,
            // both to the preset guest; the SignedInUser setter then recomputes CanOrHasSignedIn.
            SignedInUser = ActiveUser = SignedInUsers[UserTypeEnum.Guest];
            (SignedInUsers[UserTypeEnum.Guest] as GuestUser).InitializePaths();
            IsInUserProject = false;

            // Unlocked when no admin password is configured or the current Windows account is a
            // local administrator. The setter also fills the lock message and colour.
            IsAdminUnlocked = ServiceManager.Reactiv.AdminPassword == string.Empty || ServiceManager.Windows.IsLocalAdmin;

            // Shared temporary folder under the common application data folder. It is deleted on
            // every Init, so anything a previous run left there is discarded before use.
            TempProjectRootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fennedor", "TempProjectFolder");
            ServiceManager.FileIO.DeleteFolder(TempProjectRootFolder);

            // ObserveOn delivers each CurrentApp change on the main-thread scheduler before the
            // name and logo properties are updated.
            this.WhenAnyValue(x => x.CurrentApp)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(appId =>
            {
                // Stage, Scribble, Suite and Huddle set the name and both logos, and Suite uses
                // the Huddle logos. Speech and Browser change only the name and keep whatever
                // logos were set before. Test and Settings change nothing.
                switch (appId)
                {
                    case AppID.Stage:
                        ApplicationName = "Stage";
                        ApplicationWhiteLogo = "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/ReactivStageLogoWhiteText.png";
                        ApplicationBlackLogo = "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/ReactivStageLogoBlackText.png";
                        break;
                    case AppID.Scribble:
                        ApplicationName = "Scribble";
                        ApplicationWhiteLogo = "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/ReactivScribbleLogoWhiteText.png";
                        ApplicationBlackLogo = "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/ReactivScribbleLogoBlackText.png";
                        break;
                    case AppID.Suite:
                        ApplicationName = "Suite";
                        ApplicationWhiteLogo = "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/ReactivHuddleLogoWhiteText.png";
                        ApplicationBlackLogo = "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/ReactivHuddleLogoBlackText.png";
                        break;
                    case AppID.Huddle:
                        ApplicationName = "Huddle";
                        ApplicationWhiteLogo = "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/ReactivHuddleLogoWhiteText.png";
                        ApplicationBlackLogo = "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/ReactivHuddleLogoBlackText.png";
                        break;
                    case AppID.Speech:
                        ApplicationName = "Speech";
                        break;
                    case AppID.Browser:
                        ApplicationName = "Browser";
                        break;
                    case AppID.Test:
                        break;
                    case AppID.Settings:
                        break;
                    default:
                        // Reached only by an AppID value not listed above, for example an integer
                        // cast to AppID.
                        throw new IndexOutOfRangeException(nameof(appId));
                }
            }).DisposeWith(disposables);

            // Builds the common data folder from CommonApplicationData plus CompanyName and then
            // ApplicationSuiteName, skipping either segment when it is blank. For example, suite
            // name X gives CommonApplicationData, then the company folder, then X. The
            // subscription reruns whenever either property changes.
            this.WhenAnyValue(x => x.CompanyName,
                x => x.ApplicationSuiteName,
                (compName, appName) => new { CommonPath = compName, SuiteName = appName })
                .Subscribe(x =>
                {
                    string basePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                    if (!string.IsNullOrWhiteSpace(x.CommonPath))
                        basePath = Path.Combine(basePath, x.CommonPath);

                    if (!string.IsNullOrWhiteSpace(x.SuiteName))
                        basePath = Path.Combine(basePath, x.SuiteName);

                    try
                    {
                        // The marker file records that permissions were already applied to this
                        // folder, so later runs skip the recursive permission pass.
                        string marker = Path.Combine(basePath, ".acl_applied");

                        // Apply ACL recursively (safe, idempotent) only if marker not present
                        if (!System.IO.File.Exists(marker))
                        {
                            // The marker is written only when SetFullPermissions reports success,
                            // so a failed pass is tried again next time. Its content is just the
                            // current UTC time in round-trip format, and a failure to write it is
                            // ignored.
                            if (ServiceManager.FileIO.SetFullPermissions(basePath))
                            {
                                try { System.IO.File.WriteAllText(marker, DateTime.UtcNow.ToString("o")); } catch { }
                            }
                        }
                    }
                    catch
                    {
                    }

                    // The derived paths are assigned through UIThreadHelper.Run so their change
                    // notifications come from the UI thread. Any failure in the permission step
                    // above has already been swallowed, so these assignments run either way.
                    UIThreadHelper.Run(() =>
                    {
                        ApplicationCommonDataPath = basePath;
                        LogFilePath = Path.Combine(ApplicationCommonDataPath, "Log.txt");
                        MarketplaceDownloads = Path.Combine(ApplicationCommonDataPath, "Marketplace");
                        UpdateDownloads = Path.Combine(ApplicationCommonDataPath, "Updates");
                        MarketplaceDownloadedPresentationsPath = MarketplaceDownloads;
                    });
                }).DisposeWith(disposables);

            // OverridenApplicationDataPath replaces LocalApplicationData as the base when it is
            // not blank, and the suite name is appended when present. For example, override
            // D:\Data with suite X gives D:\Data\X, with BlobCache, ReactivBrowserCache and
            // Screenshots beneath it.
            this.WhenAnyValue(x => x.OverridenApplicationDataPath,
                x => x.ApplicationSuiteName,
                (compName, appName) => new { CommonPath = compName, SuiteName = appName })
                .Subscribe(x =>
                {
                    string localApplicationData;

                    if (string.IsNullOrWhiteSpace(x.CommonPath))
                        localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    else
                        localApplicationData = x.CommonPath;

                    if (!string.IsNullOrWhiteSpace(x.SuiteName))
                        localApplicationData = Path.Combine(localApplicationData, x.SuiteName);

                    ApplicationDataPath = localApplicationData;
                    // Depends on ApplicationCommonDataPath, which the common-path subscription
                    // above assigns, so that subscription is registered first. Unlike the other
                    // folders here, this one is created on disk.
                    AppCacheFolder = Path.Combine(Instance.ApplicationCommonDataPath, "AppCache");
                    Unmanaged.CreateDirectory(AppCacheFolder);
                    BlobCachePath = Path.Combine(ApplicationDataPath, "BlobCache");

                    BrowserCachePath = Path.Combine(ApplicationDataPath, "ReactivBrowserCache");
                    ScreenshotsPath = Path.Combine(ApplicationDataPath, "Screenshots");

                    // The public projects root is the same folder as ApplicationDataPath.
                    PublicProjectsRootFolder = ApplicationDataPath;
                    // The permission pass runs on a thread-pool task, so this subscription does
                    // not wait for it. The task reads PublicProjectsRootFolder when it runs,
                    // follows the same marker rule as the common folder, and swallows every error.
                    Task.Run(() =>
                    {
                        try
                        {
                            string marker = Path.Combine(PublicProjectsRootFolder, ".acl_applied");
                            if (!System.IO.File.Exists(marker))
                            {
                                if (ServiceManager.FileIO.SetFullPermissions(PublicProjectsRootFolder))
                                {
                                    try { System.IO.File.WriteAllText(marker, DateTime.UtcNow.ToString("o")); } catch { }
                                }
                            }
                        }
                        catch { }
                    });

                }).DisposeWith(disposables);

            // Personal is the user's Documents folder. Only the web link path is set here;
            // DefaultScreenRecordPath comes from SetDefaultScreenRecPath.
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            DefaultWebLinkPath = Path.Combine(docs, DefaultWebLinkName);

            // Office detection runs on its own single-threaded-apartment thread, so Init does not
            // wait for it. OfficeVersion and HasOffice are set from that thread when it finishes.
            Thread t = new Thread(() =>
            {
                OfficeVersion = Office.Version;
                HasOffice = OfficeVersion > 0;
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();

            try
            {
                // Portable mode is on when a file named PORTABLE sits in the parent of the
                // application's base folder.
                DirectoryInfo dirInfo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

                // Any exception on the way, including a base folder with no parent, leaves
                // portable mode off.
                IsPortable = Fennedor.Helpers.IO.File.Exists(Path.Combine(dirInfo.Parent.FullName, "PORTABLE"));
            }
            catch (Exception) { IsPortable = false; }

            // If the entry assembly's version cannot be read, for instance when GetEntryAssembly
            // returns null, Version falls back to an empty Version.
            try { Version = Assembly.GetEntryAssembly().GetName().Version; }
            catch (Exception) { Version = new Version(); }

            // CombineLatest recomputes the string whenever either the version or the culture
            // changes, but produces nothing until both have emitted at least once.
            this.WhenAnyValue(x => x.Version)
                .CombineLatest(
                    LocalizationProviderHelper.Instance.CurrentCultureObservable,
                    (ver, cult) =>
                    {
                        var sep = (cult?.NumberFormat.CurrencyDecimalSeparator ?? ".");

                        if (ver.Revision > 0)
                            return $"{ver.Major}{sep}{ver.Minor}{sep}{ver.Build}{sep}{ver.Revision}";
                        else
                            return $"{ver.Major}{sep}{ver.Minor}{sep}{ver.Build}";
                    })
                .SubscribeOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.VersionAsStr, out versionAsStr)
                .DisposeWith(disposables);

            // Rewrites only the lock message when the culture changes, so it appears in the new
            // language; the colour does not depend on culture. SubscribeOn moves only the act of
            // subscribing to the main-thread scheduler, not the thread on which values arrive.
            LocalizationProviderHelper.Instance.CurrentCultureObservable
                .SubscribeOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    if (IsAdminUnlocked)
                        AdminLockMessage = LocalizationProviderHelper.GetLocalizedValue<string>("System_SignIn_SettingsAreUnlocked");
                    else
                        AdminLockMessage = LocalizationProviderHelper.GetLocalizedValue<string>("System_SignIn_SettingsAreLocked");
                }).DisposeWith(disposables);
        }

        /// <summary>
        /// The only public way to set DefaultScreenRecordPath, whose setter is private. The path is
        /// stored as given, with no check or folder creation.
        /// </summary>
        public void SetDefaultScreenRecPath(string path)
        {
            DefaultScreenRecordPath = path;
        }

        /// <summary>
        /// True only while CurrentApp is Stage or Speech.
        /// </summary>
        public bool IsStageOrSpeech()
        {
            return CurrentApp == AppID.Stage || CurrentApp == AppID.Speech;
        }

        /// <summary>
        /// Both pushes go through Subject.OnNext, which calls observers synchronously, so every
        /// dialog listener has run before any window listener is notified.
        /// </summary>
        public void CloseAllOpenWindowsAndDialogs()
        {
            closeAllDialogs.OnNext(default); // Dialogs need to be closed first - wherever they're called from
            closeAllWindows.OnNext(default); // Windows can then be closed - wherever they're called from
        }

        /// <summary>
        /// Notifies only the dialog stream; window listeners are not told.
        /// </summary>
        public void CloseAllDialogs()
        {
            closeAllDialogs.OnNext(default);
        }

        /// <summary>
        /// Event when external processes have changed any part of the current workspace
        /// </summary>
        public event EventHandler<ReactivWatcherChange> WorkspaceFileUpdated;

        /// <summary>
        /// Updates the state if there is a workspace to update, then raises potential event handlers
        /// </summary>
        /// <param name="args">Watcher event args to handle</param>
        public void RaiseWorkspaceFileUpdatedEvent(ReactivWatcherChange args)
        {
            // Bail out if watcher or presentation change somehow happens when there's no any presentation open 
            if (CurrentPresentation != null)
            {
                // The sender is passed as null, so handlers must take everything they need from
                // args.
                WorkspaceFileUpdated?.Invoke(null, args);
            }
        }



        /// <summary>
        /// Releases the Init subscriptions only on an explicit Dispose; the finalizer path just
        /// marks the object as disposed. The disposed flag makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, and releases no managed resources.
        /// </summary>
        ~AppInfo()
        {
            Dispose(false);
        }

        /// <summary>
        /// Set on the first Dispose(bool) call and checked on every later one.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Runs the managed cleanup, then suppresses finalization because nothing is left for the
        /// finalizer to do.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
