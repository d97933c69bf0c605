/*
 * Holds the app's settings as change-notifying properties and moves them between this object and a
 * JSON file. Load creates an instance whose field initializers are the defaults, then lets
 * Newtonsoft.Json overwrite only the members present in the file. Save and SaveAsync write every
 * opted-in member back to the same FilePath under a lock. Each stored property follows one
 * pattern: a private field holding the default, and a setter that raises PropertyChanged through
 * RaiseAndSetIfChanged only when the value differs. Other services read the shared instance; for
 * example, ScreenMirrorService checks AllowChromecast before starting that receiver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Fennedor.Controls;
using Fennedor.Interfaces;
using Fennedor.Reactiv.Models.Settings;
using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// The app's settings, read from and written to reactivsettings.json (the Bootstrapper loads it
    /// once and registers the one instance as PlayerSettings and IUIScaler). Only members marked
    /// [JsonProperty] are stored; a missing file or member keeps the default below.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public partial class PlayerSettings : ReactiveObject, IUIScaler
    {
        /// <summary>
        /// Update channels that ApplicationUpdateAzurePath may name.
        /// </summary>
        public static class UpdateServer
        {
            /// <summary>
            /// These are plain strings. ApplicationUpdateAzurePath is not checked against them, so
            /// any other string in the file loads unchanged.
            /// </summary>
            public const string FileServerReactiv = "reactiv";
            public const string FileServerNewline = "newline";
        }

        /// <summary>
        /// Replace makes every object or list read from the file a new instance assigned to the
        /// property, instead of being merged into the default one. So "StandardPenSizes": [2, 4]
        /// yields exactly those two entries, and a nested object such as DefaultFolders falls back
        /// to its own class defaults for members the file lacks. Include means a null in the file
        /// sets the property to null, overriding a non-null default, and Save writes null members
        /// out as null.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Include
        };

        /// <summary>
        /// SaveAsync runs Save on pool threads, so two saves can overlap; the lock keeps one save's
        /// serialization and file write from interleaving with another's. It does not stop the
        /// properties from changing while they are being serialized.
        /// </summary>
        private readonly object saveLock = new object();

        /// <summary>
        /// The file this instance was loaded from and is saved to.
        /// </summary>
        public string FilePath { get; private set; }

        /// <summary>
        /// Reads the settings file. A missing or empty file gives the defaults (written out on the
        /// first Save); a file that cannot be read as JSON is left as it is and the defaults are used.
        /// </summary>
        public static PlayerSettings Load(string path)
        {
            // The fresh instance carries every field initializer, so a member missing from the
            // file keeps its default. For example, a file holding only {"FullScreen": false} gives
            // FullScreen false and UIScaleFactor 1.0.
            var settings = new PlayerSettings();
            try
            {
                // File.Exists is false for a missing file and for a null path, and reading is then
                // skipped. I/O failures, such as a locked or unreadable file, are not caught and
                // leave Load as exceptions.
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    // Content that is empty or only whitespace is treated like a missing file.
                    if (!string.IsNullOrWhiteSpace(json))
                        JsonConvert.PopulateObject(json, settings, JsonSettings);
                }
            }
            catch (JsonException)
            {
                // PopulateObject may have set some members before reaching the bad JSON, so a new
                // instance is taken to return all defaults rather than a mix.
                settings = new PlayerSettings();
            }
            // FilePath is set even after a parse failure, so the next Save replaces the unreadable
            // file with the current values.
            settings.FilePath = path;
            return settings;
        }

        /// <summary>
        /// Writes every stored member to FilePath.
        /// </summary>
        public void Save()
        {
            // An instance created with new, or loaded with a null or empty path, never writes
            // anything.
            if (string.IsNullOrEmpty(FilePath))
                return;
            lock (saveLock)
            {
                // Because of MemberSerialization.OptIn, only [JsonProperty] members are written;
                // FilePath, IsInPresentation and UIScale are not.
                string json = JsonConvert.SerializeObject(this, JsonSettings);
                // For a bare file name the directory part is empty, so nothing is created and the
                // file is written relative to the current directory.
                string dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // The whole file is replaced on each save. A failed write throws out of Save and
                // faults the task from SaveAsync.
                File.WriteAllText(FilePath, json);
            }
        }

        /// <summary>
        /// Save on a worker thread; true when the file was written (false when there is no FilePath).
        /// </summary>
        public Task<bool> SaveAsync()
        {
            return Task.Run(() =>
            {
                Save();
                // Reflects only FilePath: true means Save got past its early return, since a
                // failed write faults the task instead of returning false.
                return !string.IsNullOrEmpty(FilePath);
            });
        }

        /// <summary>
        /// IUIScaler: the scale the user chose.
        /// </summary>
        public double UIScale => UIScaleFactor;

        /// <summary>
        /// Runtime state only: it has no [JsonProperty], so every Load starts it at false and Save
        /// never writes it.
        /// </summary>
        private bool _IsInPresentation;

        /// <summary>
        /// Set while a workspace is presented; not stored.
        /// </summary>
        public bool IsInPresentation
        {
            get => _IsInPresentation;
            set => this.RaiseAndSetIfChanged(ref _IsInPresentation, value);
        }

        /// <summary>
        /// The only source of UIScale. Setting UIScaleFactor raises change notification under that
        /// name; UIScale has no notification of its own.
        /// </summary>
        private double _UIScaleFactor = 1.0;

        [JsonProperty]
        public double UIScaleFactor
        {
            get => _UIScaleFactor;
            set => this.RaiseAndSetIfChanged(ref _UIScaleFactor, value);
        }

        /// <summary>
        /// Defaults to true, so an instance from a missing or empty file starts full screen.
        /// </summary>
        private bool _FullScreen = true;

        [JsonProperty]
        public bool FullScreen
        {
            get => _FullScreen;
            set => this.RaiseAndSetIfChanged(ref _FullScreen, value);
        }

        private bool _UseCleanUI = false;

        [JsonProperty]
        public bool UseCleanUI
        {
            get => _UseCleanUI;
            set => this.RaiseAndSetIfChanged(ref _UseCleanUI, value);
        }

        private bool _IsDarkTheme = false;

        [JsonProperty]
        public bool IsDarkTheme
        {
            get => _IsDarkTheme;
            set => this.RaiseAndSetIfChanged(ref _IsDarkTheme, value);
        }

        /// <summary>
        /// "en-US" holds only while the file lacks the member; "Language": null in the file leaves
        /// it null, because nulls are included on load.
        /// </summary>
        private string _Language = "en-US";

        [JsonProperty]
        public string Language
        {
            get => _Language;
            set => this.RaiseAndSetIfChanged(ref _Language, value);
        }

        /// <summary>
        /// AccentColor and AccentColorHexValue are stored separately and both start null; nothing
        /// in this class keeps one in step with the other.
        /// </summary>
        private string _AccentColor = null;

        [JsonProperty]
        public string AccentColor
        {
            get => _AccentColor;
            set => this.RaiseAndSetIfChanged(ref _AccentColor, value);
        }

        private string _AccentColorHexValue = null;

        [JsonProperty]
        public string AccentColorHexValue
        {
            get => _AccentColorHexValue;
            set => this.RaiseAndSetIfChanged(ref _AccentColorHexValue, value);
        }

        /// <summary>
        /// UseAutoSignOut and SignedInNoInteractionTimeout are stored independently; the timeout
        /// keeps its value whether or not auto sign-out is on.
        /// </summary>
        private bool _UseAutoSignOut = false;

        [JsonProperty]
        public bool UseAutoSignOut
        {
            get => _UseAutoSignOut;
            set => this.RaiseAndSetIfChanged(ref _UseAutoSignOut, value);
        }

        /// <summary>
        /// Defaults to 10. The setter accepts any int, so a stored 0 or a negative value loads
        /// unchanged.
        /// </summary>
        private int _SignedInNoInteractionTimeout = 10;

        [JsonProperty]
        public int SignedInNoInteractionTimeout
        {
            get => _SignedInNoInteractionTimeout;
            set => this.RaiseAndSetIfChanged(ref _SignedInNoInteractionTimeout, value);
        }

        private bool _HideStylusCursor = false;

        [JsonProperty]
        public bool HideStylusCursor
        {
            get => _HideStylusCursor;
            set => this.RaiseAndSetIfChanged(ref _HideStylusCursor, value);
        }

        private bool _EnableOnScreenKeyboard = true;

        [JsonProperty]
        public bool EnableOnScreenKeyboard
        {
            get => _EnableOnScreenKeyboard;
            set => this.RaiseAndSetIfChanged(ref _EnableOnScreenKeyboard, value);
        }

        /// <summary>
        /// Defaults to 1.0 and is not clamped; the file's number is taken as it is.
        /// </summary>
        private double _OnScreenKeyboardSizeMultiplier = 1.0;

        [JsonProperty]
        public double OnScreenKeyboardSizeMultiplier
        {
            get => _OnScreenKeyboardSizeMultiplier;
            set => this.RaiseAndSetIfChanged(ref _OnScreenKeyboardSizeMultiplier, value);
        }

        private bool _IsStartWizardCompleted = false;

        [JsonProperty]
        public bool IsStartWizardCompleted
        {
            get => _IsStartWizardCompleted;
            set => this.RaiseAndSetIfChanged(ref _IsStartWizardCompleted, value);
        }

        /// <summary>
        /// Nullable with a default of true, so the file can hold true, false or null, and a stored
        /// null is kept as null.
        /// </summary>
        private bool? _ShowHomeHelpVideoAtStart = true;

        [JsonProperty]
        public bool? ShowHomeHelpVideoAtStart
        {
            get => _ShowHomeHelpVideoAtStart;
            set => this.RaiseAndSetIfChanged(ref _ShowHomeHelpVideoAtStart, value);
        }

        private bool _ShowDebugStartUpTime = false;

        [JsonProperty]
        public bool ShowDebugStartUpTime
        {
            get => _ShowDebugStartUpTime;
            set => this.RaiseAndSetIfChanged(ref _ShowDebugStartUpTime, value);
        }

        private string _LauncherBackground = null;

        [JsonProperty]
        public string LauncherBackground
        {
            get => _LauncherBackground;
            set => this.RaiseAndSetIfChanged(ref _LauncherBackground, value);
        }

        /// <summary>
        /// Defaults to 0.5; the setter does not clamp, so values outside 0 to 1 load as stored.
        /// </summary>
        private double _LeftSideNavVerticalPositionPercent = 0.5;

        [JsonProperty]
        public double LeftSideNavVerticalPositionPercent
        {
            get => _LeftSideNavVerticalPositionPercent;
            set => this.RaiseAndSetIfChanged(ref _LeftSideNavVerticalPositionPercent, value);
        }

        private double _ToolbarOffset = 0;

        [JsonProperty]
        public double ToolbarOffset
        {
            get => _ToolbarOffset;
            set => this.RaiseAndSetIfChanged(ref _ToolbarOffset, value);
        }

        /// <summary>
        /// DefaultHomePage, DefaultSearchEngine and DefaultSearchEngineFormat all start null, so
        /// each reader needs its own fallback for an unset value.
        /// </summary>
        private string _DefaultHomePage = null;

        [JsonProperty]
        public string DefaultHomePage
        {
            get => _DefaultHomePage;
            set => this.RaiseAndSetIfChanged(ref _DefaultHomePage, value);
        }

        private string _DefaultSearchEngine = null;

        [JsonProperty]
        public string DefaultSearchEngine
        {
            get => _DefaultSearchEngine;
            set => this.RaiseAndSetIfChanged(ref _DefaultSearchEngine, value);
        }

        private string _DefaultSearchEngineFormat = null;

        [JsonProperty]
        public string DefaultSearchEngineFormat
        {
            get => _DefaultSearchEngineFormat;
            set => this.RaiseAndSetIfChanged(ref _DefaultSearchEngineFormat, value);
        }

        /// <summary>
        /// SaveBrowserCookies and PersistCEFCookies are two separate stored flags, both defaulting
        /// to true; setting one leaves the other as it is.
        /// </summary>
        private bool _SaveBrowserCookies = true;

        [JsonProperty]
        public bool SaveBrowserCookies
        {
            get => _SaveBrowserCookies;
            set => this.RaiseAndSetIfChanged(ref _SaveBrowserCookies, value);
        }

        private bool _OpenSentWebLinks = false;

        [JsonProperty]
        public bool OpenSentWebLinks
        {
            get => _OpenSentWebLinks;
            set => this.RaiseAndSetIfChanged(ref _OpenSentWebLinks, value);
        }

        private bool _BypassInternetChecksOnMenuEntry = false;

        [JsonProperty]
        public bool BypassInternetChecksOnMenuEntry
        {
            get => _BypassInternetChecksOnMenuEntry;
            set => this.RaiseAndSetIfChanged(ref _BypassInternetChecksOnMenuEntry, value);
        }

        /// <summary>
        /// Null unless the file sets a string; an empty string in the file is stored as empty, not
        /// as null.
        /// </summary>
        private string _CEFUserAgentOverride = null;

        [JsonProperty]
        public string CEFUserAgentOverride
        {
            get => _CEFUserAgentOverride;
            set => this.RaiseAndSetIfChanged(ref _CEFUserAgentOverride, value);
        }

        private bool _BypassCEFBrowserInit = false;

        [JsonProperty]
        public bool BypassCEFBrowserInit
        {
            get => _BypassCEFBrowserInit;
            set => this.RaiseAndSetIfChanged(ref _BypassCEFBrowserInit, value);
        }

        private bool _UseCEFSystemProxy = false;

        [JsonProperty]
        public bool UseCEFSystemProxy
        {
            get => _UseCEFSystemProxy;
            set => this.RaiseAndSetIfChanged(ref _UseCEFSystemProxy, value);
        }

        private bool _UseCEFSystemCertificates = false;

        [JsonProperty]
        public bool UseCEFSystemCertificates
        {
            get => _UseCEFSystemCertificates;
            set => this.RaiseAndSetIfChanged(ref _UseCEFSystemCertificates, value);
        }

        private bool _PersistCEFCookies = true;

        [JsonProperty]
        public bool PersistCEFCookies
        {
            get => _PersistCEFCookies;
            set => this.RaiseAndSetIfChanged(ref _PersistCEFCookies, value);
        }

        /// <summary>
        /// Defaults to true, so a missing member keeps it on.
        /// </summary>
        private bool _EnableGPU = true;

        [JsonProperty]
        public bool EnableGPU
        {
            get => _EnableGPU;
            set => this.RaiseAndSetIfChanged(ref _EnableGPU, value);
        }

        /// <summary>
        /// Nullable with a default of true; a stored null is kept as null rather than falling back
        /// to true.
        /// </summary>
        private bool? _IsAutoUpdate = true;

        [JsonProperty]
        public bool? IsAutoUpdate
        {
            get => _IsAutoUpdate;
            set => this.RaiseAndSetIfChanged(ref _IsAutoUpdate, value);
        }

        /// <summary>
        /// Defaults to 60. Any int is accepted, including 0 and negative values.
        /// </summary>
        private int _CheckForUpdateIntervalInMinutes = 60;

        [JsonProperty]
        public int CheckForUpdateIntervalInMinutes
        {
            get => _CheckForUpdateIntervalInMinutes;
            set => this.RaiseAndSetIfChanged(ref _CheckForUpdateIntervalInMinutes, value);
        }

        /// <summary>
        /// Starts at UpdateServer.FileServerReactiv; FileServerNewline is the other named value the
        /// file may hold.
        /// </summary>
        private string _ApplicationUpdateAzurePath = UpdateServer.FileServerReactiv;

        [JsonProperty]
        public string ApplicationUpdateAzurePath
        {
            get => _ApplicationUpdateAzurePath;
            set => this.RaiseAndSetIfChanged(ref _ApplicationUpdateAzurePath, value);
        }

        private string _LockFilePath = null;

        [JsonProperty]
        public string LockFilePath
        {
            get => _LockFilePath;
            set => this.RaiseAndSetIfChanged(ref _LockFilePath, value);
        }

        /// <summary>
        /// Has no initializer, so it stays null unless the file holds a value, and readers must
        /// allow for null.
        /// </summary>
        private DisplaySettings _PrimaryScreen;

        [JsonProperty]
        public DisplaySettings PrimaryScreen
        {
            get => _PrimaryScreen;
            set => this.RaiseAndSetIfChanged(ref _PrimaryScreen, value);
        }

        /// <summary>
        /// The five CastScreen placements are independent and each is null unless stored; with
        /// Replace, a stored one is a fresh DisplaySettings built from the file alone.
        /// </summary>
        private DisplaySettings _CastScreenLeft;

        [JsonProperty]
        public DisplaySettings CastScreenLeft
        {
            get => _CastScreenLeft;
            set => this.RaiseAndSetIfChanged(ref _CastScreenLeft, value);
        }

        private DisplaySettings _CastScreenTopLeft;

        [JsonProperty]
        public DisplaySettings CastScreenTopLeft
        {
            get => _CastScreenTopLeft;
            set => this.RaiseAndSetIfChanged(ref _CastScreenTopLeft, value);
        }

        private DisplaySettings _CastScreenTop;

        [JsonProperty]
        public DisplaySettings CastScreenTop
        {
            get => _CastScreenTop;
            set => this.RaiseAndSetIfChanged(ref _CastScreenTop, value);
        }

        private DisplaySettings _CastScreenTopRight;

        [JsonProperty]
        public DisplaySettings CastScreenTopRight
        {
            get => _CastScreenTopRight;
            set => this.RaiseAndSetIfChanged(ref _CastScreenTopRight, value);
        }

        private DisplaySettings _CastScreenRight;

        [JsonProperty]
        public DisplaySettings CastScreenRight
        {
            get => _CastScreenRight;
            set => this.RaiseAndSetIfChanged(ref _CastScreenRight, value);
        }

        private bool _EnableHuddleInApplication = false;

        [JsonProperty]
        public bool EnableHuddleInApplication
        {
            get => _EnableHuddleInApplication;
            set => this.RaiseAndSetIfChanged(ref _EnableHuddleInApplication, value);
        }

        /// <summary>
        /// A null default lets readers tell a value that was never set from an explicit false.
        /// </summary>
        private bool? _EnableDisplaySettings = null;

        [JsonProperty]
        public bool? EnableDisplaySettings
        {
            get => _EnableDisplaySettings;
            set => this.RaiseAndSetIfChanged(ref _EnableDisplaySettings, value);
        }

        /// <summary>
        /// Like EnableDisplaySettings, it is nullable and starts null, so an unset value and an
        /// explicit false stay distinct.
        /// </summary>
        private bool? _DisableOwnedWindowTitleBarDoubleClickMaximize = null;

        [JsonProperty]
        public bool? DisableOwnedWindowTitleBarDoubleClickMaximize
        {
            get => _DisableOwnedWindowTitleBarDoubleClickMaximize;
            set => this.RaiseAndSetIfChanged(ref _DisableOwnedWindowTitleBarDoubleClickMaximize, value);
        }

        private bool _EnableAutomationServer = false;

        [JsonProperty]
        public bool EnableAutomationServer
        {
            get => _EnableAutomationServer;
            set => this.RaiseAndSetIfChanged(ref _EnableAutomationServer, value);
        }

        /// <summary>
        /// The JSON key is the property name as spelled, so renaming this property would stop
        /// existing files from loading its value.
        /// </summary>
        private bool _AllowTuioRecieveMessages = false;

        [JsonProperty]
        public bool AllowTuioRecieveMessages
        {
            get => _AllowTuioRecieveMessages;
            set => this.RaiseAndSetIfChanged(ref _AllowTuioRecieveMessages, value);
        }

        /// <summary>
        /// TuioUseUdp and TuioServerIp are stored even when AllowTuioRecieveMessages is false;
        /// TuioServerIp starts null.
        /// </summary>
        private bool _TuioUseUdp = false;

        [JsonProperty]
        public bool TuioUseUdp
        {
            get => _TuioUseUdp;
            set => this.RaiseAndSetIfChanged(ref _TuioUseUdp, value);
        }

        private string _TuioServerIp = null;

        [JsonProperty]
        public string TuioServerIp
        {
            get => _TuioServerIp;
            set => this.RaiseAndSetIfChanged(ref _TuioServerIp, value);
        }

        private bool _AutoPlayVideos = false;

        [JsonProperty]
        public bool AutoPlayVideos
        {
            get => _AutoPlayVideos;
            set => this.RaiseAndSetIfChanged(ref _AutoPlayVideos, value);
        }

        private bool _LoopVideos = false;

        [JsonProperty]
        public bool LoopVideos
        {
            get => _LoopVideos;
            set => this.RaiseAndSetIfChanged(ref _LoopVideos, value);
        }

        private bool _AutoClearQuickStart = false;

        [JsonProperty]
        public bool AutoClearQuickStart
        {
            get => _AutoClearQuickStart;
            set => this.RaiseAndSetIfChanged(ref _AutoClearQuickStart, value);
        }

        private bool _AllowScreenRecord = true;

        [JsonProperty]
        public bool AllowScreenRecord
        {
            get => _AllowScreenRecord;
            set => this.RaiseAndSetIfChanged(ref _AllowScreenRecord, value);
        }

        /// <summary>
        /// ScreenMirrorService.StartServers reads this when it runs, and false skips starting the
        /// Chromecast receiver. Changing it later neither starts nor stops that receiver.
        /// </summary>
        private bool _AllowChromecast = true;

        [JsonProperty]
        public bool AllowChromecast
        {
            get => _AllowChromecast;
            set => this.RaiseAndSetIfChanged(ref _AllowChromecast, value);
        }

        /// <summary>
        /// The four AllowLaunching flags each default to true and are stored independently of one
        /// another.
        /// </summary>
        private bool _AllowLaunchingZoom = true;

        [JsonProperty]
        public bool AllowLaunchingZoom
        {
            get => _AllowLaunchingZoom;
            set => this.RaiseAndSetIfChanged(ref _AllowLaunchingZoom, value);
        }

        private bool _AllowLaunchingTeams = true;

        [JsonProperty]
        public bool AllowLaunchingTeams
        {
            get => _AllowLaunchingTeams;
            set => this.RaiseAndSetIfChanged(ref _AllowLaunchingTeams, value);
        }

        private bool _AllowLaunchingGoogleMeet = true;

        [JsonProperty]
        public bool AllowLaunchingGoogleMeet
        {
            get => _AllowLaunchingGoogleMeet;
            set => this.RaiseAndSetIfChanged(ref _AllowLaunchingGoogleMeet, value);
        }

        private bool _AllowLaunchingCiscoWebex = true;

        [JsonProperty]
        public bool AllowLaunchingCiscoWebex
        {
            get => _AllowLaunchingCiscoWebex;
            set => this.RaiseAndSetIfChanged(ref _AllowLaunchingCiscoWebex, value);
        }

        private bool _UseExternalBrowserForO365Auth = false;

        [JsonProperty]
        public bool UseExternalBrowserForO365Auth
        {
            get => _UseExternalBrowserForO365Auth;
            set => this.RaiseAndSetIfChanged(ref _UseExternalBrowserForO365Auth, value);
        }

        /// <summary>
        /// O365BoardEmail and O365BoardUsername both start null and are saved as null until set.
        /// </summary>
        private string _O365BoardEmail = null;

        [JsonProperty]
        public string O365BoardEmail
        {
            get => _O365BoardEmail;
            set => this.RaiseAndSetIfChanged(ref _O365BoardEmail, value);
        }

        private string _O365BoardUsername = null;

        [JsonProperty]
        public string O365BoardUsername
        {
            get => _O365BoardUsername;
            set => this.RaiseAndSetIfChanged(ref _O365BoardUsername, value);
        }

        private bool _ShowCalendarReminders = true;

        [JsonProperty]
        public bool ShowCalendarReminders
        {
            get => _ShowCalendarReminders;
            set => this.RaiseAndSetIfChanged(ref _ShowCalendarReminders, value);
        }

        /// <summary>
        /// Defaults to 5; any int loads as stored, with no range check.
        /// </summary>
        private int _RemindMinutesBefore = 5;

        [JsonProperty]
        public int RemindMinutesBefore
        {
            get => _RemindMinutesBefore;
            set => this.RaiseAndSetIfChanged(ref _RemindMinutesBefore, value);
        }

        /// <summary>
        /// The three DontShowScreenShareDialogAgain flags are kept one per suffix, and each
        /// defaults to false.
        /// </summary>
        private bool _DontShowScreenShareDialogAgain_STAGE = false;

        [JsonProperty]
        public bool DontShowScreenShareDialogAgain_STAGE
        {
            get => _DontShowScreenShareDialogAgain_STAGE;
            set => this.RaiseAndSetIfChanged(ref _DontShowScreenShareDialogAgain_STAGE, value);
        }

        private bool _DontShowScreenShareDialogAgain_SCRIBBLE = false;

        [JsonProperty]
        public bool DontShowScreenShareDialogAgain_SCRIBBLE
        {
            get => _DontShowScreenShareDialogAgain_SCRIBBLE;
            set => this.RaiseAndSetIfChanged(ref _DontShowScreenShareDialogAgain_SCRIBBLE, value);
        }

        private bool _DontShowScreenShareDialogAgain_PITCH = false;

        [JsonProperty]
        public bool DontShowScreenShareDialogAgain_PITCH
        {
            get => _DontShowScreenShareDialogAgain_PITCH;
            set => this.RaiseAndSetIfChanged(ref _DontShowScreenShareDialogAgain_PITCH, value);
        }

        private bool _ShowNoCamerasConfiguredPopup = true;

        [JsonProperty]
        public bool ShowNoCamerasConfiguredPopup
        {
            get => _ShowNoCamerasConfiguredPopup;
            set => this.RaiseAndSetIfChanged(ref _ShowNoCamerasConfiguredPopup, value);
        }

        /// <summary>
        /// StartMuted and the three per-type StartMuted flags all default to false and are stored
        /// independently; this class does not combine them.
        /// </summary>
        private bool _StartMuted = false;

        [JsonProperty]
        public bool StartMuted
        {
            get => _StartMuted;
            set => this.RaiseAndSetIfChanged(ref _StartMuted, value);
        }

        private bool _StartAirplayMuted = false;

        [JsonProperty]
        public bool StartAirplayMuted
        {
            get => _StartAirplayMuted;
            set => this.RaiseAndSetIfChanged(ref _StartAirplayMuted, value);
        }

        private bool _StartChromecastMuted = false;

        [JsonProperty]
        public bool StartChromecastMuted
        {
            get => _StartChromecastMuted;
            set => this.RaiseAndSetIfChanged(ref _StartChromecastMuted, value);
        }

        private bool _StartMiracastMuted = false;

        [JsonProperty]
        public bool StartMiracastMuted
        {
            get => _StartMiracastMuted;
            set => this.RaiseAndSetIfChanged(ref _StartMiracastMuted, value);
        }

        private bool _UnmuteOnFocus = false;

        [JsonProperty]
        public bool UnmuteOnFocus
        {
            get => _UnmuteOnFocus;
            set => this.RaiseAndSetIfChanged(ref _UnmuteOnFocus, value);
        }

        private double _UnpinDeadBand = 40;

        /// <summary>
        /// How far (device-independent pixels) a held finger may move and still count as a touch
        /// hold; moving a pinned item further cancels a pending unpin.
        /// </summary>
        [JsonProperty]
        public double UnpinDeadBand
        {
            get => _UnpinDeadBand;
            set => this.RaiseAndSetIfChanged(ref _UnpinDeadBand, value);
        }

        /// <summary>
        /// Defaults to 10, with no range check in the setter.
        /// </summary>
        private double _DoubleClickDragCancelThreshold = 10;

        [JsonProperty]
        public double DoubleClickDragCancelThreshold
        {
            get => _DoubleClickDragCancelThreshold;
            set => this.RaiseAndSetIfChanged(ref _DoubleClickDragCancelThreshold, value);
        }

        /// <summary>
        /// Defaults to 2; the underscores are part of the JSON key.
        /// </summary>
        private double _LibraryDragOut_HorizontalDistThreshold_Centimeters = 2;

        [JsonProperty]
        public double LibraryDragOut_HorizontalDistThreshold_Centimeters
        {
            get => _LibraryDragOut_HorizontalDistThreshold_Centimeters;
            set => this.RaiseAndSetIfChanged(ref _LibraryDragOut_HorizontalDistThreshold_Centimeters, value);
        }

        /// <summary>
        /// Defaults to 50. There is no range check, so values below 0 or above 100 load as stored.
        /// </summary>
        private double _MaxPercentageOfThreadsAllowed = 50;

        [JsonProperty]
        public double MaxPercentageOfThreadsAllowed
        {
            get => _MaxPercentageOfThreadsAllowed;
            set => this.RaiseAndSetIfChanged(ref _MaxPercentageOfThreadsAllowed, value);
        }

        /// <summary>
        /// EventLogIndex and ConnectWindowColumns both start at 0 and are stored as plain ints.
        /// </summary>
        private int _EventLogIndex = 0;

        [JsonProperty]
        public int EventLogIndex
        {
            get => _EventLogIndex;
            set => this.RaiseAndSetIfChanged(ref _EventLogIndex, value);
        }

        private int _ConnectWindowColumns = 0;

        [JsonProperty]
        public int ConnectWindowColumns
        {
            get => _ConnectWindowColumns;
            set => this.RaiseAndSetIfChanged(ref _ConnectWindowColumns, value);
        }

        /// <summary>
        /// These Size and Point fields have no initializer, so they start at a width and height of
        /// 0 and at (0,0); that is what a file without the member gives.
        /// </summary>
        private Size _ConnectWindowSize;

        [JsonProperty]
        public Size ConnectWindowSize
        {
            get => _ConnectWindowSize;
            set => this.RaiseAndSetIfChanged(ref _ConnectWindowSize, value);
        }

        private Point _ConnectWindowTopLeft;

        [JsonProperty]
        public Point ConnectWindowTopLeft
        {
            get => _ConnectWindowTopLeft;
            set => this.RaiseAndSetIfChanged(ref _ConnectWindowTopLeft, value);
        }

        private Size _SettingsWindowSize;

        [JsonProperty]
        public Size SettingsWindowSize
        {
            get => _SettingsWindowSize;
            set => this.RaiseAndSetIfChanged(ref _SettingsWindowSize, value);
        }

        private Point _SettingsWindowTopLeft;

        [JsonProperty]
        public Point SettingsWindowTopLeft
        {
            get => _SettingsWindowTopLeft;
            set => this.RaiseAndSetIfChanged(ref _SettingsWindowTopLeft, value);
        }

        private Size _AddNewWindowSize;

        [JsonProperty]
        public Size AddNewWindowSize
        {
            get => _AddNewWindowSize;
            set => this.RaiseAndSetIfChanged(ref _AddNewWindowSize, value);
        }

        private Point _AddNewWindowTopLeft;

        [JsonProperty]
        public Point AddNewWindowTopLeft
        {
            get => _AddNewWindowTopLeft;
            set => this.RaiseAndSetIfChanged(ref _AddNewWindowTopLeft, value);
        }

        private Size _AddPrivateMediaDialogSize;

        [JsonProperty]
        public Size AddPrivateMediaDialogSize
        {
            get => _AddPrivateMediaDialogSize;
            set => this.RaiseAndSetIfChanged(ref _AddPrivateMediaDialogSize, value);
        }

        private Size _AddSharedMediaDialogSize;

        [JsonProperty]
        public Size AddSharedMediaDialogSize
        {
            get => _AddSharedMediaDialogSize;
            set => this.RaiseAndSetIfChanged(ref _AddSharedMediaDialogSize, value);
        }

        private Point _AddSharedMediaDialogLeft;

        [JsonProperty]
        public Point AddSharedMediaDialogLeft
        {
            get => _AddSharedMediaDialogLeft;
            set => this.RaiseAndSetIfChanged(ref _AddSharedMediaDialogLeft, value);
        }

        /// <summary>
        /// The pen, highlighter and laser pointer colours start null, while their sizes default to
        /// 4, 16 and 8.
        /// </summary>
        private string _DefaultPenColorScribble = null;

        [JsonProperty]
        public string DefaultPenColorScribble
        {
            get => _DefaultPenColorScribble;
            set => this.RaiseAndSetIfChanged(ref _DefaultPenColorScribble, value);
        }

        private double _DefaultPenSizeScribble = 4;

        [JsonProperty]
        public double DefaultPenSizeScribble
        {
            get => _DefaultPenSizeScribble;
            set => this.RaiseAndSetIfChanged(ref _DefaultPenSizeScribble, value);
        }

        private string _DefaultHighlighterColorScribble = null;

        [JsonProperty]
        public string DefaultHighlighterColorScribble
        {
            get => _DefaultHighlighterColorScribble;
            set => this.RaiseAndSetIfChanged(ref _DefaultHighlighterColorScribble, value);
        }

        private double _DefaultHighlighterSizeScribble = 16;

        [JsonProperty]
        public double DefaultHighlighterSizeScribble
        {
            get => _DefaultHighlighterSizeScribble;
            set => this.RaiseAndSetIfChanged(ref _DefaultHighlighterSizeScribble, value);
        }

        private string _DefaultLaserPointerColorScribble = null;

        [JsonProperty]
        public string DefaultLaserPointerColorScribble
        {
            get => _DefaultLaserPointerColorScribble;
            set => this.RaiseAndSetIfChanged(ref _DefaultLaserPointerColorScribble, value);
        }

        private double _DefaultLaserPointerSizeScribble = 8;

        [JsonProperty]
        public double DefaultLaserPointerSizeScribble
        {
            get => _DefaultLaserPointerSizeScribble;
            set => this.RaiseAndSetIfChanged(ref _DefaultLaserPointerSizeScribble, value);
        }

        /// <summary>
        /// Defaults to 2000; the setter does not check the range.
        /// </summary>
        private int _DefaultLaserPointerDelayTimerScribble = 2000;

        [JsonProperty]
        public int DefaultLaserPointerDelayTimerScribble
        {
            get => _DefaultLaserPointerDelayTimerScribble;
            set => this.RaiseAndSetIfChanged(ref _DefaultLaserPointerDelayTimerScribble, value);
        }

        /// <summary>
        /// Defaults to 2; any int is accepted, including 0 or negative values.
        /// </summary>
        private int _BezierSteps = 2;

        [JsonProperty]
        public int BezierSteps
        {
            get => _BezierSteps;
            set => this.RaiseAndSetIfChanged(ref _BezierSteps, value);
        }

        /// <summary>
        /// Starts as a new DefaultFolders. A stored object replaces it with one built from the
        /// file, and a stored null leaves it null.
        /// </summary>
        private Fennedor.Reactiv.Infrastructure.DefaultFolders _DefaultFolders = new Fennedor.Reactiv.Infrastructure.DefaultFolders();

        [JsonProperty]
        public Fennedor.Reactiv.Infrastructure.DefaultFolders DefaultFolders
        {
            get => _DefaultFolders;
            set => this.RaiseAndSetIfChanged(ref _DefaultFolders, value);
        }

        /// <summary>
        /// The file's list replaces the default list whole. Adding to or removing from the list in
        /// place raises no change notification; only assigning a new list does.
        /// </summary>
        private List<string> _RecentWorkspaceParentFolders = new List<string>();

        [JsonProperty]
        public List<string> RecentWorkspaceParentFolders
        {
            get => _RecentWorkspaceParentFolders;
            set => this.RaiseAndSetIfChanged(ref _RecentWorkspaceParentFolders, value);
        }

        /// <summary>
        /// StandardPenSizes and StandardHighlighterSizes start empty, so any sizes they hold come
        /// from the file or from later assignment.
        /// </summary>
        private List<double> _StandardPenSizes = new List<double>();

        [JsonProperty]
        public List<double> StandardPenSizes
        {
            get => _StandardPenSizes;
            set => this.RaiseAndSetIfChanged(ref _StandardPenSizes, value);
        }

        private List<double> _StandardHighlighterSizes = new List<double>();

        [JsonProperty]
        public List<double> StandardHighlighterSizes
        {
            get => _StandardHighlighterSizes;
            set => this.RaiseAndSetIfChanged(ref _StandardHighlighterSizes, value);
        }

        /// <summary>
        /// The spelling is the JSON key. With no initializer, it starts at the default value of
        /// SortOption.
        /// </summary>
        private SortOption _DefultSortOption;

        [JsonProperty]
        public SortOption DefultSortOption
        {
            get => _DefultSortOption;
            set => this.RaiseAndSetIfChanged(ref _DefultSortOption, value);
        }

        /// <summary>
        /// SystemUpdateData, ReactivFilePickerUi and WallStyleDialogPlacement start as new
        /// instances; a null in the file replaces any of them with null.
        /// </summary>
        private SystemUpdateModel _SystemUpdateData = new SystemUpdateModel();

        [JsonProperty]
        public SystemUpdateModel SystemUpdateData
        {
            get => _SystemUpdateData;
            set => this.RaiseAndSetIfChanged(ref _SystemUpdateData, value);
        }

        private ReactivFilePickerUiSettings _ReactivFilePickerUi = new ReactivFilePickerUiSettings();

        [JsonProperty]
        public ReactivFilePickerUiSettings ReactivFilePickerUi
        {
            get => _ReactivFilePickerUi;
            set => this.RaiseAndSetIfChanged(ref _ReactivFilePickerUi, value);
        }

        private WallStyleDialogPlacementSettings _WallStyleDialogPlacement = new WallStyleDialogPlacementSettings();

        [JsonProperty]
        public WallStyleDialogPlacementSettings WallStyleDialogPlacement
        {
            get => _WallStyleDialogPlacement;
            set => this.RaiseAndSetIfChanged(ref _WallStyleDialogPlacement, value);
        }
    }
}
