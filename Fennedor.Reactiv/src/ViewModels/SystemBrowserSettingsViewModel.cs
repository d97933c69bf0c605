/*
 * Backs the browser section of the settings screen. Browser preferences are written into
 * PlayerSettings as they change, and two working lists of web shortcuts can be edited, saved,
 * given icons or removed. The constructor copies settings into properties, fills the cached-URL
 * list once and builds every command. The quick-launch list is rebuilt from the main menu's
 * shortcuts each time the view activates. The save commands replace the main menu collection and
 * the settings lists with fresh copies. The cache reset schedules a PowerShell-driven relaunch
 * with repair flags and then shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models.Huddle;
using Fennedor.Reactiv.Resources;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels {
    #region SystemBrowserSettingsViewModel
    public class SystemBrowserSettingsViewModel : SettingsSelectionBase {
        #region Fields
        private bool _SaveCookies;
        private string _HomePageUrl;
        private string _SearchEngine;
        private string _SearchEngineFormat;
        private bool _ClearCookiesOnCacheDelete;

        /// <summary>
        /// Owns every command built in the constructor; Dispose releases them together and then
        /// drops the reference.
        /// </summary>
        private CompositeDisposable disposables = new();

        #region WebAppVariables
        /// <summary>
        /// Working copy of the quick-launch shortcuts. Edits here reach the main menu and
        /// PlayerSettings only when SaveAll runs.
        /// </summary>
        private ObservableCollection<WebAppMenuButtonViewModel> webAppList = new();
        /// <summary>
        /// Filled once in the constructor from PlayerSettings and written back only by
        /// SaveCacheList.
        /// </summary>
        private ObservableCollection<WebAppMenuButtonViewModel> cachedURLList = new();
        /// <summary>
        /// Maps a button to a subscription; RemoveChangesSubscription disposes the entry and
        /// removes it.
        /// </summary>
        private readonly Dictionary<WebAppMenuButtonViewModel, IDisposable> webAppBtnsDisposablesDictionary = new();
        #endregion
        #endregion
        #region Properties
        /// <summary>
        /// Set in the constructor to a WebIcons folder under the application cache. Copied icons
        /// are written here, and GetImageForIcon deletes old thumbnails only if they are inside it.
        /// </summary>
        public string BrowserImagesFolder { get; init; }
        /// <summary>
        /// The write-through to PlayerSettings runs on every assignment. RaiseAndSetIfChanged only
        /// decides whether a change notification is raised.
        /// </summary>
        public bool SaveCookies {
            get => _SaveCookies;
            set {
                this.RaiseAndSetIfChanged(ref _SaveCookies, value);
                PlayerSettings.SaveBrowserCookies = value;
            }
        }
        public string HomePageUrl {
            get => _HomePageUrl;
            set {
                this.RaiseAndSetIfChanged(ref _HomePageUrl, value);
                PlayerSettings.DefaultHomePage = value;
            }
        }
        public string SearchEngine {
            get => _SearchEngine;
            set {
                this.RaiseAndSetIfChanged(ref _SearchEngine, value);
                PlayerSettings.DefaultSearchEngine = value;
            }
        }
        public string SearchEngineFormat {
            get => _SearchEngineFormat;
            set {
                this.RaiseAndSetIfChanged(ref _SearchEngineFormat, value);
                PlayerSettings.DefaultSearchEngineFormat = value;
            }
        }
        /// <summary>
        /// Unlike the other preferences this one is not written to PlayerSettings.
        /// DeleteBrowserCache reads it to decide whether to add the cookie flag and cookie flag
        /// file.
        /// </summary>
        public bool ClearCookiesOnCacheDelete {
            get => _ClearCookiesOnCacheDelete;
            set {
                this.RaiseAndSetIfChanged(ref _ClearCookiesOnCacheDelete, value);
            }
        }
        public LauncherMainMenuViewModel HuddleMainMenuViewModel { get; } = Locator.Current.GetService<LauncherMainMenuViewModel>();
        public AppInfo AppInfo { get; } = AppInfo.Instance;
        #endregion

        #region Methods
        /// <summary>
        /// Used only for design mode formatting, can not create an uninitialized state in production
        /// </summary>
        [Obsolete("Only use for design mode support")]
        public SystemBrowserSettingsViewModel() : this(new PlayerSettings()) { }
        /// <summary>
        /// Migrates an old home page link, loads the preferences and cached URLs, then builds the
        /// commands and the activation handler.
        /// </summary>
        public SystemBrowserSettingsViewModel(PlayerSettings playerSettings) : base(playerSettings, "Browser", "Web", false) {
            // When the stored home page matches a key in OldFennedorLinks, it is replaced with the
            // mapped value. With no match newKey stays null and the setting is left alone.
            AppInfo.Instance.OldFennedorLinks.TryGetValue(PlayerSettings.DefaultHomePage, out string newKey);
            if (newKey != null) {
                PlayerSettings.DefaultHomePage = newKey;
            }

            // These assignments go through the setters, so each value is written back to
            // PlayerSettings, including the migrated home page.
            HomePageUrl = PlayerSettings.DefaultHomePage;
            SearchEngine = playerSettings.DefaultSearchEngine;
            SearchEngineFormat = playerSettings.DefaultSearchEngineFormat;
            SaveCookies = PlayerSettings.SaveBrowserCookies;
            BrowserImagesFolder = Path.Combine(AppInfo.AppCacheFolder, "WebIcons");
            // Creates the icon folder up front so that later icon copies have a destination.
            Unmanaged.CreateDirectory(BrowserImagesFolder);

            // Each saved entry is wrapped in a new button with false as its third argument; the
            // saved details objects are not modified.
            playerSettings.HuddleSettingsModel.CachedURLList.ForEach(x => {
                CachedURLList.Add(new WebAppMenuButtonViewModel(x.ThumbnailImage, x.WebLink, false));
            });

            // Asks for confirmation first. On Yes it builds a relaunch command, writes flag files,
            // starts the relaunch and shuts down. If the relaunch cannot start, it shows a
            // manual-restart message instead.
            DeleteBrowserCache = ReactiveCommand.CreateFromTask(async () => {
                var mbs = Locator.Current.GetService<IStandardMessageBoxService>();
                var svm = Locator.Current.GetService<SettingsViewModel>();

                // The settings window cannot be closed while the dialog is open. Closing is
                // re-enabled at the end, except when the application shuts down for the relaunch.
                svm.SetWindowClosable(false);
                // The dialog defaults to No, so dismissing it leaves the cache untouched.
                if (await mbs.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("ClearCacheRestart_Text"), LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure"), StandardMessageBoxButton.YesNo, StandardMessageBoxImage.Question, StandardMessageBoxResult.No, true) == StandardMessageBoxResult.Yes) {
                    // Build current argument list, remove any existing cef-repair arg, then append fresh flag
                    bool relaunched = false;
                    try {
                        var curProcess = System.Diagnostics.Process.GetCurrentProcess();
                        string exePath = curProcess.MainModule.FileName;
                        string[] args = Environment.GetCommandLineArgs();
                        var filtered = new System.Collections.Generic.List<string>();
                        // Starts at index 1 because index 0 is the executable path. Any existing
                        // --cef-repair is dropped case-insensitively so repeated resets do not
                        // stack it. For example, [exe, "--x", "--CEF-REPAIR"] becomes ["--x",
                        // "--cef-repair"].
                        for (int i = 1; i < args.Length; i++) {
                            if (!string.Equals(args[i], "--cef-repair", StringComparison.OrdinalIgnoreCase)) {
                                filtered.Add(args[i]);
                            }
                        }
                        filtered.Add("--cef-repair");
                        if (ClearCookiesOnCacheDelete) {
                            filtered.Add("--cef-clear-cookies");
                        }

                        // Also write a persistent flag file next to user data so the app can detect the repair request on next start
                        try {
                            var appDataPath = AppInfo.Instance.ApplicationDataPath;
                            // Each flag file holds a UTC round-trip ("o") timestamp. Every write
                            // swallows its own exception, so a failed flag never stops the
                            // relaunch.
                            var flagPath = Path.Combine(appDataPath, "cef_repair.flag");
                            try {
                                System.IO.File.WriteAllText(flagPath, DateTime.UtcNow.ToString("o"));
                            } catch { }

                            if (ClearCookiesOnCacheDelete) {
                                var cookieFlag = Path.Combine(appDataPath, "cef_clear_cookies.flag");
                                try {
                                    System.IO.File.WriteAllText(cookieFlag, DateTime.UtcNow.ToString("o"));
                                } catch { }
                            }
                        } catch { }
                        // Joins the arguments with single spaces and wraps any argument containing
                        // a space in double quotes. For example, "C:\My Files\a.txt" is emitted as
                        // "\"C:\My Files\a.txt\"".
                        var escaped = new StringBuilder();
                        for (int i = 0; i < filtered.Count; i++) {
                            if (i > 0) escaped.Append(' ');
                            string a = filtered[i];
                            if (a.IndexOf(' ') >= 0) {
                                escaped.Append('"').Append(a).Append('"');
                            } else {
                                escaped.Append(a);
                            }
                        }

                        // Use PowerShell to wait for the current process and then start a new instance.
                        var psCmd = new StringBuilder();
                        // The script waits for this process ID to exit before starting the new
                        // instance, so the two copies do not run together. If the process is
                        // already gone, Get-Process returns nothing because of SilentlyContinue,
                        // and the start proceeds immediately.
                        psCmd.Append("$pidToWait=").Append(curProcess.Id).Append("; ");
                        psCmd.Append("$p=Get-Process -Id $pidToWait -ErrorAction SilentlyContinue; ");
                        psCmd.Append("if ($p) { try { $p.WaitForExit() } catch {} } ");
                        // Single quotes are doubled because the path and the argument string are
                        // placed inside PowerShell single-quoted literals, where '' stands for one
                        // quote.
                        psCmd.Append("Start-Process -FilePath '").Append(exePath.Replace("'", "''")).Append("' -ArgumentList '").Append(escaped.ToString().Replace("'", "''")).Append("' -WindowStyle Hidden");
                        // -EncodedCommand takes Base64 of UTF-16LE text, which is what
                        // Encoding.Unicode produces, so the script needs no further command-line
                        // quoting.
                        var encodedCmd = Convert.ToBase64String(Encoding.Unicode.GetBytes(psCmd.ToString()));
                        var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe", "-NoProfile -WindowStyle Hidden -EncodedCommand " + encodedCmd);
                        psi.CreateNoWindow = true;
                        psi.UseShellExecute = false;
                        psi.RedirectStandardOutput = false;
                        psi.RedirectStandardError = false;

                        try {
                            // relaunched becomes true only once the PowerShell process has
                            // started. Any exception earlier in the preparation also leaves it
                            // false.
                            System.Diagnostics.Process.Start(psi);
                            relaunched = true;
                        } catch {
                            relaunched = false;
                        }
                    } catch { }

                    if (relaunched) {
                        // Shutting down lets the waiting script continue. The return skips
                        // re-enabling the window close, since the window is going away.
                        System.Windows.Application.Current.Shutdown();
                        return;
                    } else {
                        try {
                            // Fallback when no relaunch was started. The flag files may already
                            // have been written by this point.
                            await mbs.ShowMessageBoxAsync("Cache reset scheduled. Please close and restart Reactiv to complete the operation.", StandardMessageBoxButton.OK, StandardMessageBoxImage.Information, true);
                        } catch { }
                    }
                }
                svm.SetWindowClosable(true);
            }).DisposeWith(disposables);

            ResetSearchEngine = ReactiveCommand.Create(() => {
                // Writes straight through the setter, so PlayerSettings receives the reset format
                // at once.
                SearchEngineFormat = "https://www.google.ca/search?q=%s";
            }).DisposeWith(disposables);

            SaveWebAppShortcuts = ReactiveCommand.CreateFromTask(async () => {
                await SaveAll();
            }).DisposeWith(disposables);

            SaveCachedURLShortcuts = ReactiveCommand.CreateFromTask(async () => {
                await SaveCacheList(playerSettings);
            }).DisposeWith(disposables);

            AddQuickLaunchShortcut = ReactiveCommand.Create(() => {
                // A blank entry is inserted at the top on the UI thread so it appears first in the
                // bound list.
                UIThreadHelper.Run(() => WebAppList.Insert(0, new WebAppMenuButtonViewModel(null, "", true)));
            }).DisposeWith(disposables);

            AddCachedURLShortcut = ReactiveCommand.Create(() => {
                UIThreadHelper.Run(() => CachedURLList.Insert(0, new WebAppMenuButtonViewModel(null, "", true)));
            }).DisposeWith(disposables);

            DeleteAppShortcut = ReactiveCommand.Create<WebAppMenuButtonViewModel>((x) => {
                // Removes the entry from the working list only; the saved shortcuts stay until
                // SaveAll runs.
                UIThreadHelper.Run(() => WebAppList.Remove(x));
            }).DisposeWith(disposables);

            DeleteURLShortcut = ReactiveCommand.Create<WebAppMenuButtonViewModel>((x) => {
                // Removes the entry from the working cached list only; PlayerSettings changes when
                // SaveCacheList runs.
                UIThreadHelper.Run(() => CachedURLList.Remove(x));
            }).DisposeWith(disposables);

            ChooseIcon = ReactiveCommand.CreateFromTask<WebAppMenuButtonViewModel>(async x => {
                await GetImageForIcon(x);
            }).DisposeWith(disposables);

            // On every activation the working list is rebuilt from fresh copies of the main menu
            // shortcuts. Unsaved edits from an earlier visit are discarded, and edits never touch
            // the main menu's own button objects.
            this.WhenActivated(waDisposables => {
                UIThreadHelper.Run(() => {
                    //Local Webapp button list
                    WebAppList.Clear();
                    //Populate the local WebAppList
                    foreach (WebAppMenuButtonViewModel wab in HuddleMainMenuViewModel.BrowserAppShortcuts) {
                        WebAppMenuButtonViewModel newBtn = new WebAppMenuButtonViewModel(wab.ThumbnailImage, wab.WebLink, false);
                        WebAppList.Add(newBtn);
                    }
                });

                // Sets the scroll bar visibility of the shared SystemSettingsViewModel when this
                // page activates.
                Locator.Current.GetService<SystemSettingsViewModel>().ScrollBarVisibility = ScrollBarVisibility.Auto;
                // An empty disposable tied to the activation scope; there is nothing to undo on
                // deactivation.
                Disposable.Create(() => {
                }).DisposeWith(waDisposables);
            });
        }

        private BitmapImage GetSiteIcon(string path) {
            try {
                var URI = new Uri(path);
                var img = new System.Net.WebClient().DownloadData(@"http://www.google.com/s2/favicons?domain=" + URI.Host);
                return ImageHelper.GetBitmapImage(img);
            } catch {
                return null;
            }
        }

        private void ClearWebAppBtns() {
            WebAppList.Clear();
        }
        /// <summary>
        /// Disposes the stored subscription and removes its entry. A button with no entry is
        /// ignored.
        /// </summary>
        private void RemoveChangesSubscription(WebAppMenuButtonViewModel wab) {
            if (webAppBtnsDisposablesDictionary.ContainsKey(wab)) {
                webAppBtnsDisposablesDictionary[wab].Dispose();
                webAppBtnsDisposablesDictionary[wab] = null;
                webAppBtnsDisposablesDictionary.Remove(wab);
            }
        }
        private WebAppMenuButtonViewModel GetWebAppBtn(string thumbPath, string webLink, bool selected = false) {
            return new WebAppMenuButtonViewModel(thumbPath, webLink, selected);
        }

        /// <summary>
        /// Runs entirely on the UI thread. Every link is checked first, and each button's
        /// IsWebLinkValid is set so the view can mark bad entries. A single invalid link returns
        /// before anything is changed.
        /// </summary>
        private async Task SaveAll() {
            await UIThreadHelper.RunAsync(async () => {
                bool hasInvalidLinks = false;
                foreach (WebAppMenuButtonViewModel btn in webAppList) {
                    // Validity is decided by WebHelper using the current search engine format, so
                    // partial entries may pass if the helper can resolve them.
                    if (!WebHelper.ResolveValidPartialURL(btn.WebLink, PlayerSettings.DefaultSearchEngineFormat).IsValidUrl) {
                        hasInvalidLinks = true;
                        btn.IsWebLinkValid = false;
                    } else {
                        btn.IsWebLinkValid = true;
                    }
                }
                if (hasInvalidLinks) {
                    return;
                }
                // Both targets are cleared and refilled with new objects, so the main menu and the
                // settings never share button instances with this view.
                HuddleMainMenuViewModel.BrowserAppShortcuts.Clear();
                PlayerSettings.HuddleSettingsModel.WebAppList.Clear();
                foreach (var item in WebAppList) {
                    var newBtn = new WebAppMenuButtonViewModel(item.ThumbnailImage, item.WebLink, false);
                    HuddleMainMenuViewModel.BrowserAppShortcuts.Add(newBtn);
                    PlayerSettings.HuddleSettingsModel.WebAppList.Add(new WebAppShortcutDetails() { ThumbnailImage = item.ThumbnailImage, WebLink = item.WebLink });
                }
                // Published after both lists are rebuilt, so listeners receive the complete
                // settings list.
                MessageBus.Current.SendMessage(new WebAppListChangedEvent(PlayerSettings.HuddleSettingsModel.WebAppList));
                var mbs = Locator.Current.GetService<IStandardMessageBoxService>();
                var svm = Locator.Current.GetService<SettingsViewModel>();

                svm.SetWindowClosable(false);
                await mbs.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("SettingsHaveBeenApplied"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Information, true);
                svm.SetWindowClosable(true);
            });
        }

        /// <summary>
        /// Replaces the saved cached-URL list with copies of the working entries, without any link
        /// validation, then shows a confirmation while window closing is disabled.
        /// </summary>
        private async Task SaveCacheList(PlayerSettings playerSettings) {
            await UIThreadHelper.RunAsync(async () => {
                playerSettings.HuddleSettingsModel.CachedURLList.Clear();
                foreach (var item in CachedURLList) {
                    var newBtn = new WebAppShortcutDetails() {
                        ThumbnailImage = item.ThumbnailImage,
                        WebLink = item.WebLink,
                    };
                    playerSettings.HuddleSettingsModel.CachedURLList.Add(newBtn);
                }

                var mbs = Locator.Current.GetService<IStandardMessageBoxService>();
                var svm = Locator.Current.GetService<SettingsViewModel>();

                svm.SetWindowClosable(false);
                await mbs.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("SettingsHaveBeenApplied"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Information, true);
                svm.SetWindowClosable(true);
            });
        }

        /// <summary>
        /// Runs under the active user's impersonation. A null file path means the picker was
        /// cancelled, and the button is left unchanged.
        /// </summary>
        private Task GetImageForIcon(WebAppMenuButtonViewModel button) {
            return AppInfo.Instance.ActiveUser.Impersonate(async () => {
                var filePath = await FileExplorer.SelectFileAsync(this, FileMasks.Images, NonTranslatedStrings.SelectImage);

                if (filePath != null) {
                    // The selected file is copied under a new GUID-based name. If the copy fails,
                    // AddImageAsync returns null and the button's thumbnail is set to null.
                    var image = await AddImageAsync(filePath, Guid.NewGuid());
                    // Stores the chosen file's folder as the user's DefaultDir.
                    AppInfo.Instance.ActiveUser.DefaultDir = Path.GetDirectoryName(filePath);

                    // The old thumbnail is deleted only if it lies in the icon folder and no saved
                    // main menu shortcut or saved cached URL refers to it. The working lists are
                    // not checked.
                    if (button.ThumbnailImage != null && button.ThumbnailImage.StartsWith(BrowserImagesFolder)
                        && !HuddleMainMenuViewModel.BrowserAppShortcuts.Any(s => s.ThumbnailImage == button.ThumbnailImage)
                        && !PlayerSettings.HuddleSettingsModel.CachedURLList.Any(s => s.ThumbnailImage == button.ThumbnailImage)) {
                        //If image belongs to Browser Images Folder and no saved shortcut uses it, delete it
                        Unmanaged.DeleteFile(button.ThumbnailImage);
                    }

                    // Assigned on the UI thread because the thumbnail is bound to the view.
                    await UIThreadHelper.RunAsync(() => {
                        button.ThumbnailImage = image;
                    });
                }
            });
        }

        /// <summary>
        /// Builds the target name from the short form of the GUID plus the source extension, so
        /// "C:\pics\logo.png" becomes "&lt;BrowserImagesFolder&gt;\&lt;shortguid&gt;.png". The copy
        /// overwrites an existing file, and any exception returns null.
        /// </summary>
        private async Task<string> AddImageAsync(string filePath, Guid cameraID) {
            try {
                string cameraIDstring = HashTools.ToShortGuid(cameraID);
                string cacheFilePath = Path.Combine(BrowserImagesFolder, cameraIDstring + Path.GetExtension(filePath));
                await Fennedor.Helpers.IO.File.CopyAsync(filePath, cacheFilePath, true);
                return cacheFilePath;
            } catch {
                return null;
            }
        }
        #endregion

        #region Commands
        #region QuickAccessCommands
        public ReactiveCommand<Unit, Unit> DeleteBrowserCache { get; private set; }
        public ReactiveCommand<Unit, Unit> ResetSearchEngine { get; private set; }
        public ReactiveCommand<Unit, Unit> SaveWebAppShortcuts { get; private set; }
        public ReactiveCommand<Unit, Unit> SaveCachedURLShortcuts { get; private set; }

        public ReactiveCommand<Unit, Unit> AddQuickLaunchShortcut { get; private set; }
        public ReactiveCommand<Unit, Unit> AddCachedURLShortcut { get; private set; }

        public ReactiveCommand<WebAppMenuButtonViewModel, Unit> DeleteAppShortcut { get; private set; }
        public ReactiveCommand<WebAppMenuButtonViewModel, Unit> DeleteURLShortcut { get; private set; }

        public ReactiveCommand<WebAppMenuButtonViewModel, Unit> ChooseIcon { get; private set; }
        #endregion
        #endregion
        #region WebAppProperties
        /// <summary>
        /// Replacing the whole collection raises a change notification; items added or removed
        /// raise the collection's own events.
        /// </summary>
        public ObservableCollection<WebAppMenuButtonViewModel> WebAppList {
            get { return webAppList; }
            set { this.RaiseAndSetIfChanged(ref webAppList, value); }
        }
        public ObservableCollection<WebAppMenuButtonViewModel> CachedURLList {
            get { return cachedURLList; }
            set { this.RaiseAndSetIfChanged(ref cachedURLList, value); }
        }
        #endregion

        #region IDisposable
        private bool disposed;
        /// <summary>
        /// The disposed flag ensures the commands are released only once. The base Dispose is still
        /// called on every invocation.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposed == false) {
                if (disposing) {
                    disposables.Dispose();
                    disposables = null;
                }

                disposed = true;
            }
            base.Dispose(disposing);
        }
        #endregion
    }
    #endregion
}
