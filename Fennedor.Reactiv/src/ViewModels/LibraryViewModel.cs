#region Using Directives

// Standard library
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Xml.Serialization;

// Third-party
using DynamicData;
using DynamicData.Binding;
using ICSharpCode.SharpZipLib.Zip;
using ReactiveUI;
using SimpleImpersonation;
using Splat;

using Fennedor.Controls;
using Fennedor.Events;
using Fennedor.Helpers;
using Fennedor.Services;
using Fennedor.Services.Events;
using Fennedor.Services.Tools.Models;
using Fennedor.Services.WindowsServices;

// Reactiv
using Fennedor.Reactiv;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Reactiv.ViewModels.Speech;

#endregion


namespace Fennedor.Reactiv.ViewModels {
    /// <summary>
    /// Serialized by XmlSerializer under the root element "Library". Members marked [XmlIgnore] are
    /// skipped; the USBMode, Rows and ShowName attributes and the Folders and Items arrays are
    /// written. XmlSerializer calls the parameterless constructor first, so all of its reactive
    /// wiring is in place before the serialized values arrive through the property setters.
    /// </summary>
    [XmlRoot("Library")]
    public class LibraryViewModel : MediaItemViewModel, IActivatableViewModel, IEnableLogger {
        /// <summary>
        /// Builds an instance with none of the parameterless constructor's wiring. No tabs,
        /// commands, layouts or subscriptions are created and LIBRARY_COUNT is left unchanged, so
        /// members such as MediaTab and Tabs stay null.
        /// </summary>
        public LibraryViewModel(bool a) { }

        /// <summary>
        /// Wires the whole view model in one pass: the fixed layout choices, the tab list, the
        /// flags that depend on the current app, the commands and the message-bus listeners. Every
        /// subscription goes into disposables. WhenActivated is registered last, after every member
        /// that OnActivated uses has been assigned.
        /// </summary>
        public LibraryViewModel() {
            // The counter is static and shared by every instance. It counts runs of this
            // constructor only; the bool-taking constructor does not touch it.
            LIBRARY_COUNT += 1;

            // The activator must exist before WhenActivated, at the end of this constructor,
            // registers OnActivated with it.
            this.Activator = new();

            // Eight layout entries are added in a fixed order, which is the order a view bound to
            // PitchLayoutList shows them in. AlignType is the key that is later matched against
            // the saved RecentSpeechAlignment.
            this.PitchLayoutList.Add(new PITCH_LayoutObj {
                AlignType = SpeechAlignType.CameraTopLeft,
                LayoutIcon = ReactivIconKind.ALIGN_COLLAGE_TOP_LEFT,
                Height = 50,
                Margin = new Thickness(-20),
            });

            this.PitchLayoutList.Add(new PITCH_LayoutObj {
                AlignType = SpeechAlignType.CameraBottomLeft,
                LayoutIcon = ReactivIconKind.ALIGN_COLLAGE_BOTTOM_LEFT,
                Height = 50,
                Margin = new Thickness(-20),
            });

            this.PitchLayoutList.Add(new PITCH_LayoutObj {
                AlignType = SpeechAlignType.CameraBGBottomLeft,
                LayoutIcon = ReactivIconKind.ALIGN_COLLAGE_BACKGROUND_BOTTOM_LEFT,
                Height = 50,
                Margin = new Thickness(-20),
            });

            // The camera-only entry is the one item with a smaller Height (35) and Margin (-10);
            // every other entry uses 50 and -20.
            this.PitchLayoutList.Add(new PITCH_LayoutObj {
                AlignType = SpeechAlignType.CameraOnly,
                LayoutIcon = ReactivIconKind.ALIGN_COLLAGE_CUTOUT,
                Height = 35,
                Margin = new Thickness(-10),
            });

            this.PitchLayoutList.Add(new PITCH_LayoutObj {
                AlignType = SpeechAlignType.CameraTopRight,
                LayoutIcon = ReactivIconKind.ALIGN_COLLAGE_TOP_RIGHT,
                Height = 50,
                Margin = new Thickness(-20),
            });

            this.PitchLayoutList.Add(new PITCH_LayoutObj {
                AlignType = SpeechAlignType.CameraBottomRight,
                LayoutIcon = ReactivIconKind.ALIGN_COLLAGE_BOTTOM_RIGHT,
                Height = 50,
                Margin = new Thickness(-20),
            });

            this.PitchLayoutList.Add(new PITCH_LayoutObj {
                AlignType = SpeechAlignType.CameraBGBottomRight,
                LayoutIcon = ReactivIconKind.ALIGN_COLLAGE_BACKGROUND_BOTTOM_RIGHT,
                Height = 50,
                Margin = new Thickness(-20),
            });

            this.PitchLayoutList.Add(new PITCH_LayoutObj {
                AlignType = SpeechAlignType.MediaOnly,
                LayoutIcon = ReactivIconKind.ALIGN_COLLAGE_SLIDE,
                Height = 50,
                Margin = new Thickness(-20),
            });

            // Both services are resolved once and captured by the lambdas below, so these
            // subscriptions keep using these instances.
            var avdeviceService = Locator.Current.GetService<IAudioVideoDeviceService>();
            var settings = Locator.Current.GetService<PlayerSettings>();

            // The user's chosen microphone wins and the system default is the fallback. With a
            // null Device and a default microphone D, ScreenRecordMicrophone becomes D, and it
            // follows any later change of either source. CombineLatest emits only after both
            // sources have produced a value, which WhenAnyValue does at once on subscription.
            disposables.Add(
                settings.WhenAnyValue(x => x.RecordConfig.Microphone.Device)
                .CombineLatest(
                    avdeviceService.WhenAnyValue(x => x.DefaultMicrophone),
                    (usr, sys) => usr ?? sys)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(m => ScreenRecordMicrophone = m));

            // Copies ReactivSuite.SupportedFiles into a set. FileUploadedAsync passes this set to
            // FileHelper when it checks and lists uploaded files.
            this.fileMask = new HashSet<string>(ReactivSuite.SupportedFiles);

            this.Settings = Locator.Current.GetService<PlayerSettings>();

            disposables.Add(this.Settings
                .WhenAnyValue(x => x.ShowWallLibraryUtilityButtons)
                .Select(_ => false)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.ShowWallLibraryUtilityButtons, out this.showWallLibraryUtilityButtons));

            // Each tab gets this library as its parent and is disposed together with the library's
            // subscriptions.
            this.MediaTab = new LibraryMediaTabViewModel(this).DisposeWith(disposables);
            this.SharedMediaTab = new LibrarySharedMediaTabViewModel(this).DisposeWith(disposables);
            this.DeviceTab = new LibraryDeviceTabViewModel(this).DisposeWith(disposables);
            this.ConferenceTab = new LibraryConferenceTabViewModel(this).DisposeWith(disposables);

            // tabsSource holds all four tabs for the life of the library. What the view sees is
            // the filtered and sorted projection that is bound into tabsCollection below.
            this.tabsSource = new SourceList<LibraryBaseTabViewModel>().DisposeWith(disposables);

            this.tabsSource.Add(this.MediaTab);
            this.tabsSource.Add(this.SharedMediaTab);
            this.tabsSource.Add(this.DeviceTab);
            this.tabsSource.Add(this.ConferenceTab);

            // Rebuilds the filter whenever LibraryTabs changes. A tab is kept only when every bit
            // of its LibraryTab value is set in LibraryTabs. Clearing the device tab's flag
            // removes that tab from Tabs on the next change set, while tabsSource keeps it.
            IObservable<Func<LibraryBaseTabViewModel, bool>>? tabsPredicate = this.WhenAnyValue(x => x.LibraryTabs)
                .Select(tabs => new Func<LibraryBaseTabViewModel, bool>(tab => tabs.HasFlag(tab.LibraryTab)));

            // Sorting by the LibraryTab enum value fixes the display order whatever the insertion
            // order. Bind assigns tabsCollection at once, but its contents arrive only when the
            // main-thread scheduler delivers the first change set, so Tabs is empty until then.
            disposables.Add(this.tabsSource.Connect()
                .Filter(tabsPredicate)
                .Sort(SortExpressionComparer<LibraryBaseTabViewModel>.Ascending(x => x.LibraryTab))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Bind(out this.tabsCollection)
                .Subscribe());

            // The media tab is the first selection. This also makes the SelectedTab subscription
            // further down turn SortVisible on.
            this.SelectedTab = this.MediaTab;

            // Four read-only flags follow the current app, and each is true for exactly one AppID
            // value. ToProperty raises property-changed for them, so bindings update when the app
            // switches.
            disposables.Add(ReactivSuite.AppInfo.WhenAnyValue(x => x.CurrentApp)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(id => id == AppID.Stage)
                .ToProperty(this, x => x.ShowStageControls, out this.showStageControls));

            disposables.Add(ReactivSuite.AppInfo.WhenAnyValue(x => x.CurrentApp)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(id => id == AppID.Scribble)
                .ToProperty(this, x => x.ShowScribbleControls, out this.showScribbleControls));

            disposables.Add(ReactivSuite.AppInfo.WhenAnyValue(x => x.CurrentApp)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(id => id == AppID.Huddle)
                .ToProperty(this, x => x.ShowHuddleControls, out this.showHuddleControls));

            disposables.Add(ReactivSuite.AppInfo.WhenAnyValue(x => x.CurrentApp)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(id => id == AppID.Speech)
                .ToProperty(this, x => x.ShowSpeechControls, out this.showSpeechControls));

            // When the speech controls become visible, the refresh button is hidden. This
            // subscription never sets it back to true.
            disposables.Add(
                this.WhenAnyValue(x => x.ShowSpeechControls)
                .Subscribe(showRefreshBtn => {
                    if (showRefreshBtn)
                        this.ShowRefreshButton = false;
                }));

            // The sticky-note button is hidden for Speech and Huddle and shown for every other
            // app.
            disposables.Add(ReactivSuite.AppInfo.WhenAnyValue(x => x.CurrentApp)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(id => id != AppID.Speech && id != AppID.Huddle)
                .ToProperty(this, x => x.IsStickyNoteButtonVisible, out this.isStickyNoteButtonVisible));

            // Only Stage and Scribble show the z-order lock button. This is a plain property write
            // rather than an ObservableAsPropertyHelper, so other code can also set
            // ShowLockZOrderButton.
            disposables.Add(ReactivSuite.AppInfo.WhenAnyValue(x => x.CurrentApp)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x => this.ShowLockZOrderButton = (x == AppID.Stage || x == AppID.Scribble))
                );

            this.ZIndex = 100;

            // Opens the tutorial page for the current app. For Huddle, or any app other than
            // Speech, Stage and Scribble, the command completes without doing anything.
            this.HelpVideoCommand_Workspace = ReactiveCommand.CreateFromTask(async () => {
                var _ = Locator.Current.GetService<TourDialogViewModel>();
                var webHelpLaunchService = Locator.Current.GetService<WebHelpLaunchService>();

                if (ReactivSuite.AppInfo.CurrentApp == AppID.Speech) {
                    await webHelpLaunchService.ShowHelp(WebpageTutorialURLs.PITCH_Workspace);
                }
                else if (ReactivSuite.AppInfo.CurrentApp == AppID.Stage) {
                    await webHelpLaunchService.ShowHelp(WebpageTutorialURLs.STAGE_Workspace);
                }
                else if (ReactivSuite.AppInfo.CurrentApp == AppID.Scribble) {
                    await webHelpLaunchService.ShowHelp(WebpageTutorialURLs.SCRIBBLE_Workspace);
                }
            }).DisposeWith(disposables);

            // The command does no work itself. It publishes a LibraryButtonEvent carrying the
            // requested on/off state and the current recentScreenCastContract, and whatever
            // listens on the message bus does the mirroring.
            this.MirrorScreenCommand = ReactiveCommand.Create<bool>(turnOn => {
                MessageBus.Current.SendMessage(new LibraryButtonEvent(
                    LibraryCommands.MirrorScreen,
                    new LibraryButtonEvent.ScreenMirrorInfo(turnOn, this.recentScreenCastContract)));
            }).DisposeWith(disposables);

            // Hides the library while a scatter item is full screen. The full-screen state is also
            // stored, so the app-switch handler below can decide visibility without waiting for a
            // new full-screen event.
            disposables.Add(Locator.Current.GetService<FullScreenService>().IsScatterItemFullScreenObservable.Subscribe(x => {
                this.LibraryVis = !x.IsFullScreen;
                this.isStageItemFullScreen = x.IsFullScreen;
            }));

            // While an item is still full screen, switching to Scribble shows the library and
            // switching to Stage hides it. When nothing is full screen, an app switch leaves
            // LibraryVis as it is.
            disposables.Add(ReactivSuite.AppInfo.WhenAnyValue(x => x.CurrentApp).Subscribe(x => {
                if (x == AppID.Scribble && this.isStageItemFullScreen)
                    this.LibraryVis = true;
                else if (x == AppID.Stage && this.isStageItemFullScreen)
                    this.LibraryVis = false;
            }));

            // Every change of MirrorScreenActive runs MirrorScreenCommand and so publishes a
            // mirror message. This includes the initial false that WhenAnyValue emits during
            // construction.
            disposables.Add(this.WhenAnyValue(x => x.MirrorScreenActive).Subscribe(async x => await this.MirrorScreenCommand.Execute(x)));
            // Sorting is offered only on the media tab. The shared-media tab's sort flag is also
            // refreshed here, on the UI thread, and stays off while that tab is in its root
            // folder.
            disposables.Add(this.WhenAnyValue(x => x.SelectedTab).Subscribe(x => {
                SortVisible = (x is LibraryMediaTabViewModel);
                UIThreadHelper.Run(() => { SharedMediaTab.IsSortEnabled = !SharedMediaTab.IsInRootFolder; });
            }));

            // Refresh re-syncs the media tab's current folder. The path is re-applied,
            // DidInitialSync is cleared so the folder counts as not yet synced, and SelectFolder
            // reloads it. With no current folder the command does nothing.
            this.RefreshCommand = ReactiveCommand.CreateFromTask(async () => {
                var lmtvm = this.MediaTab;
                var folder = lmtvm?.CurrentFolder;
                if (folder != null) {
                    folder.SetAbsolutePath(folder.AbsolutePath);
                    folder.DidInitialSync = false;
                    await lmtvm.SelectFolder(folder, false);
                }
            }).DisposeWith(disposables);

            this.GridAlignCommand = ReactiveCommand.Create(()
                => MessageBus.Current.SendMessage(new GridAlignEvent(true))).DisposeWith(disposables);

            // Together with the next subscription, this keeps ShowSpeechLayoutPopUp and the popup
            // layer's ShowPopup in step in both directions. The round trip stops because
            // RaiseAndSetIfChanged on this property ignores a value that hasn't changed.
            disposables.Add(Locator.Current.GetService<CustomPopupLayerService>().WhenAnyValue(x => x.ShowPopup).Subscribe(x => ShowSpeechLayoutPopUp = x));

            // Opening installs the SpeechLayoutPopupViewModel as the layer's current popup before
            // ShowPopup is set, so the layer already has content when it shows. Closing only
            // clears ShowPopup and leaves CurrentPopup in place.
            disposables.Add(this.WhenAnyValue(x => x.ShowSpeechLayoutPopUp).Subscribe(x => {
                if (x) {
                    var CurrentPopup = Locator.Current.GetService<Speech.SpeechLayoutPopupViewModel>();
                    Locator.Current.GetService<CustomPopupLayerService>().CurrentPopup = CurrentPopup;
                    Locator.Current.GetService<CustomPopupLayerService>().ShowPopup = true;
                }
                else
                    Locator.Current.GetService<CustomPopupLayerService>().ShowPopup = false;
            }));

            // Restores the saved alignment as the selected layout. An alignment with no matching
            // entry selects null, which the selection handler below ignores.
            disposables.Add(settings.WhenAnyValue(x => x.RecentSpeechAlignment).Subscribe(x => {
                var layout = PitchLayoutList.FirstOrDefault(item => item.AlignType == x);
                PITCHLayoutSelected = layout;
            }));

            // Each of the three popup flags reports its open state on the message bus, starting
            // with its initial false value during construction.
            disposables.Add(this.WhenAnyValue(x => x.PITCH_ShowLayouts).Subscribe(x => MessageBus.Current.SendMessage(new WindowDialogOpenStateEvent(x))));

            disposables.Add(this.WhenAnyValue(x => x.ShowPITCHFileSwapPopup).Subscribe(x => MessageBus.Current.SendMessage(new WindowDialogOpenStateEvent(x))));

            disposables.Add(this.WhenAnyValue(x => x.ShowGridLayoutsPopup).Subscribe(x => MessageBus.Current.SendMessage(new WindowDialogOpenStateEvent(x))));

            // Selecting a layout records it as the last choice, saves its alignment to settings
            // and broadcasts a SpeechAlignEvent. A null selection does nothing, and the selection
            // is reset to null 250 ms after each SpeechAlignEvent, so selecting works as a
            // one-shot trigger.
            disposables.Add(this.WhenAnyValue(x => x.PITCHLayoutSelected).ObserveOn(RxApp.MainThreadScheduler).Subscribe(x => {

                if (x != null) {
                    PITCHLayoutLast = x;

                    settings.RecentSpeechAlignment = x.AlignType;

                    MessageBus.Current.SendMessage(new SpeechAlignEvent(x.AlignType));
                }
            }));

            // A broadcast webcam view model becomes PITCHWebCamVM only under Speech branding;
            // other brandings ignore it. OnActivated's teardown clears it again.
            disposables.Add(MessageBus.Current.Listen<WebcamConnectionViewModel>().Subscribe(x => {
                if (ReactivSuite.AppInfo.CurrentAppBranding == AppID.Speech)
                    this.PITCHWebCamVM = x;
            }));

            // After any SpeechAlignEvent, including the one this class sends, a 250 ms pause
            // passes and then both layout popups close and the selection is cleared.
            disposables.Add(
                MessageBus.Current.Listen<SpeechAlignEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async e => {
                    await Task.Delay(250);
                    this.ShowPITCHFileSwapPopup = false;
                    this.PITCH_ShowLayouts = false;
                    this.PITCHLayoutSelected = null;
                }));

            var canAddWhiteboard = this.WhenAnyValue(x => x.CanAddWhiteboard).ObserveOn(RxApp.MainThreadScheduler);

            var screenRecordEnabled = this.WhenAnyValue(x => x.ScreenRecordEnabled)
                .ObserveOn(RxApp.MainThreadScheduler);

            // The command is enabled only while ScreenRecordEnabled is true.
            // ProcessScreenRecordAsync sets it false while a start or stop runs, so a second click
            // cannot overlap one in progress.
            this.ScreenRecordCommand = ReactiveCommand.CreateFromTask(ProcessScreenRecordAsync, screenRecordEnabled).DisposeWith(disposables);

            this.ShowSettingsCommand = ReactiveCommand.Create(()
                => MessageBus.Current.SendMessage(new ShowSettingsEvent(ShowSettingsState.Close))).DisposeWith(disposables);

            // Asks the shutdown service for the PauseKioskMode state. If no service is registered,
            // nothing happens.
            this.CloseApplicationCommand = ReactiveCommand.Create(() => {
                Locator.Current.GetService<IApplicationShutdownService>()?.RequestShutDown(ShutdownState.PauseKioskMode);
            }, null).DisposeWith(disposables);

            // Switches between two keyboard-panel states. When the pop-out keyboard shows the
            // remote info and not the on-screen tab, both are hidden. In every other state the
            // remote info and the on-screen tab are hidden and the remote-connect popup is
            // requested. With no floating keyboard registered, the command returns at once.
            this.ToggleFileTransferServiceCommand = ReactiveCommand.Create(() => {
                var keyboardstate = Locator.Current.GetService<IShellFloatingKeyboard>()?.FloatingKeyboardViewModel;
                if (keyboardstate == null) return;

                if (keyboardstate.ShowPopOutKeyboard && keyboardstate.ShowRemoteKeyboardInfo && !keyboardstate.ShowOnScreenKeyboardTab) {
                    keyboardstate.ShowPopOutKeyboard = false;
                    keyboardstate.ShowRemoteKeyboardInfo = false;
                }
                else {
                    keyboardstate.ShowRemoteKeyboardInfo = false;
                    keyboardstate.ShowOnScreenKeyboardTab = false;
                    MessageBus.Current.SendMessage(new ShowRemoteConnectPopupEvent(true));
                }
            }, null).DisposeWith(disposables);

            this.HomeCommand = ReactiveCommand.Create(()
                => MessageBus.Current.SendMessage(new LibraryButtonEvent(LibraryCommands.Home))).DisposeWith(disposables);

            // The screenshot request is published only when AppInfo has a current folder and a
            // probe file can be written there as the active user. Otherwise the command ends,
            // showing a message box if the write failed.
            this.ScreenShotCommand = ReactiveCommand.CreateFromTask(async () => {
                var currfolder = GetCurrentFolder();

                if (currfolder == null) return; // should not happen
                if (!await EnsureCanWriteToFolderAsync(LocalizationProviderHelper.GetLocalizedValue<string>("ScreenShot"), currfolder)) return;

                MessageBus.Current.SendMessage(new LibraryButtonEvent(LibraryCommands.Screenshot));
            }).DisposeWith(disposables);

            this.RemoveAllCommand = ReactiveCommand.Create(()
                => MessageBus.Current.SendMessage(new LibraryButtonEvent(LibraryCommands.RemoveAll))).DisposeWith(disposables);

            // LaunchExplorer below is enabled only while the app is not in kiosk mode.
            var cond = ReactivSuite.AppInfo.WhenAnyValue(x => x.IsInKioskMode)
                .Select(x => !x)
                .ObserveOn(RxApp.MainThreadScheduler);

            // The explorer opens under the active user's identity: for Speech at the folder of the
            // selected speech file, otherwise at the media tab's current folder. An
            // ImpersonationException is treated as a lost network connection and reported in a
            // dialog.
            this.LaunchExplorer = ReactiveCommand.CreateFromTask(async () => {
                try {
                    ReactivSuite.AppInfo.ActiveUser.Impersonate(() => {
                        switch (ReactivSuite.AppInfo.CurrentApp) {
                            case AppID.Speech:
                                FileExplorer.ShowExplorerAsync(this, GetSelectedSpeechFolder());
                                break;
                            default:
                                FileExplorer.ShowExplorerAsync(this, this.MediaTab.CurrentFolder.Path);
                                break;
                        }
                    });
                }
                catch (ImpersonationException) {
                    await MessageHelper.ShowNetworkConnectionLostDialog();
                }
            }, cond).DisposeWith(disposables);

            this.EditFileShareCommand = ReactiveCommand.Create<bool>(turnOn => { }).DisposeWith(disposables);

            // Theme and pin state start from the saved settings. The two subscriptions after
            // StartVideoInAppCommand write them back on every change, and their first emission
            // writes the same values back.
            this.IsDarkTheme = this.Settings.IsDarkTheme;
            this.Pinned = this.Settings.LibraryPinned;
            this.CreateStickyNoteCommand = ReactiveCommand.CreateFromTask(async ()
                => await CreateStickyNoteCommandAsync()).DisposeWith(disposables);

            // For either of the two named apps, once the user confirms, the first webcam in the
            // workspace is muted if it isn't already. The mute service then rescans and toggles
            // that app's mute, and the webcam is toggled again if the workspace is still open and
            // the item was not removed. Any other appName does nothing.
            this.StartVideoInAppCommand = ReactiveCommand.CreateFromTask<string>(async appName => {
                var shellContentVm = Locator.Current.GetService<IShellContentViewModel>();

                switch (appName) {
                    case "Teams":
                        // The confirmation interaction is raised on the UI thread and awaited as a
                        // task. A false answer skips the whole sequence.
                        if (await UIThreadHelper.Run(() => this.ConfirmCamToTeamsSwitch.Handle(true)).ToTask()) {
                            var teamsWebcam = shellContentVm.Items.OfType<WebcamConnectionViewModel>().FirstOrDefault();

                            if (teamsWebcam != null) {
                                if (!teamsWebcam.VideoMuted)
                                    teamsWebcam.ToggleVideoMute();

                                await Task.Delay(500);
                                await this.MuteService.ScanCommand.Execute();
                                await this.MuteService.ToggleTeamsMuteCommand.Execute();

                                if (shellContentVm.InWorkspace && !teamsWebcam.WasRemoved) {
                                    teamsWebcam.ToggleVideoMute();
                                }
                            }
                        }
                        break;
                    case "Zoom":
                        if (await UIThreadHelper.Run(() => this.ConfirmCamToZoomSwitch.Handle(true)).ToTask()) {
                            var zoomWebcam = shellContentVm.Items.OfType<WebcamConnectionViewModel>().FirstOrDefault();

                            if (zoomWebcam != null) {
                                if (!zoomWebcam.VideoMuted)
                                    zoomWebcam.ToggleVideoMute();

                                await Task.Delay(500);
                                await this.MuteService.ScanCommand.Execute();
                                await this.MuteService.ToggleZoomMuteCommand.Execute();

                                if (shellContentVm.InWorkspace && !zoomWebcam.WasRemoved) {
                                    zoomWebcam.ToggleVideoMute();
                                }
                            }
                        }
                        break;
                }
            }).DisposeWith(disposables);

            disposables.Add(this.WhenAnyValue(x => x.IsDarkTheme).Subscribe(x => this.Settings.IsDarkTheme = x));
            disposables.Add(this.WhenAnyValue(x => x.Pinned).Subscribe(x => this.Settings.LibraryPinned = x));

            this.DarkLightThemeCommand = ReactiveCommand.Create(() => {
                this.IsDarkTheme = !this.IsDarkTheme;
            }, null).DisposeWith(disposables);

            this.ShowHelpCommand = ReactiveCommand.Create(() => {
            }, null).DisposeWith(disposables);

            // FunctionVisibility is bound only when a LicensingService is registered. It is
            // Visible while the suite may run and Collapsed otherwise.
            var ls = Locator.Current.GetService<LicensingService>();
            if (ls != null) {
                disposables.Add(ls.WhenAnyValue(x => x.CanRunSuite)
                    .Select(canRun => canRun ? Visibility.Visible : Visibility.Collapsed)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .ToProperty(this, x => x.FunctionVisibility, out this.functionVisibility));
            }

            // Fires when Folders.Count changes, and also when Folders is replaced, because the
            // expression follows the property chain. Whiteboards can be added only with exactly
            // one folder; zero or two folders turn it off. If no folder is flagged as scribble
            // storage, the first one is flagged, so after this handler a non-empty Folders always
            // has a flagged folder.
            disposables.Add(this.WhenAnyValue(x => x.Folders.Count).ObserveOn(RxApp.MainThreadScheduler).Subscribe(x => {
                this.CanAddWhiteboard = x <= 1 && x != 0;

                if (this.Folders.Count > 0) {
                    bool noScribbleFolder = true;
                    foreach (var folder in this.Folders) {
                        if (folder.IsScribbleStorageFolder) // only 1 folder can be scribble storage folder
                            noScribbleFolder = false;
                    }

                    if (noScribbleFolder)
                        this.Folders[0].IsScribbleStorageFolder = true;
                }
            }));

            // Any change in the number of device or conference webcams recomputes which of them
            // are enabled in the library.
            disposables.Add(this.DeviceTab.WhenAnyValue(x => x.WebcamCollection.Count).ObserveOn(RxApp.MainThreadScheduler).Subscribe(x => {
                HandleConfCamerasAndAVDevicesOnCanvas();
            }));

            disposables.Add(this.ConferenceTab.WhenAnyValue(x => x.WebcamCollection.Count).ObserveOn(RxApp.MainThreadScheduler).Subscribe(cnt => {
                HandleConfCamerasAndAVDevicesOnCanvas();
            }));

            // On shutdown, OnShutdownAsync stops a running recording.
            Locator.Current.GetService<IApplicationShutdownService>().RegisterShutdownCallbackAsync(this.OnShutdownAsync);

            // OnActivated runs on each activation, and the subscriptions it adds are disposed on
            // deactivation.
            this.WhenActivated(this.OnActivated);
        }

        #region Fields

        /// <summary>
        /// Public field whose value goes into every mirror-screen message as it is, null included.
        /// </summary>
        public string? recentScreenCastContract;

        public static int LIBRARY_HEIGHT = 195;
        private bool showRefreshButton;
        private bool isDarkTheme;
        private bool isStageItemFullScreen;
        private bool sortVisible;
        private MediaItemViewModel? currentHeldMediaItem;
        private bool isFreemiumBannerVisible;
        /// <summary>
        /// Recording length allowed when the licensing service reports that the suite cannot run.
        /// It sets the timer started in ProcessScreenRecordAsync.
        /// </summary>
        private const int FreemiumTimeLimitInMinutes = 5;
        /// <summary>
        /// Built from ReactivSuite.SupportedFiles and passed to FileHelper when uploads are checked
        /// and listed.
        /// </summary>
        private readonly HashSet<string> fileMask;
        private HotKeyService? hotkeys;
        /// <summary>
        /// Holds all four tabs; it is disposed with disposables.
        /// </summary>
        private readonly SourceList<LibraryBaseTabViewModel> tabsSource;
        private ReadOnlyObservableCollection<LibraryBaseTabViewModel> tabsCollection;
        private MicrophoneDevice? screenRecordMicrophone;
        /// <summary>
        /// Proposed final location of the current recording. It is computed at start and offered in
        /// the save dialog at stop.
        /// </summary>
        private string? screenRecordPath;
        /// <summary>
        /// Local temp .mp4 that the recorder writes to; the save dialog receives it as
        /// TempFilePath.
        /// </summary>
        private string? screenRecordTemp;
        private bool enableScreenRecordButton;
        /// <summary>
        /// Re-entry guard for ProcessScreenRecordAsync and the can-execute source of
        /// ScreenRecordCommand. It starts true so the first click runs.
        /// </summary>
        private bool screenRecordEnabled = true;

        [XmlIgnore]
        private WebcamConnectionViewModel? _PITCHWebCamVM;

        [XmlIgnore]
        public ZoomTeamsMuteService MuteService { get; } = Locator.Current.GetService<ZoomTeamsMuteService>();

        [XmlIgnore]
        public AppInfo AppInfo { get; } = ReactivSuite.AppInfo;

        [XmlIgnore]
        public IScreenMirrorService ScreenMirror { get; } = Locator.Current.GetService<IScreenMirrorService>();

        [XmlIgnore]
        private bool _PITCH_ShowLayouts;

        [XmlIgnore]
        private PITCH_LayoutObj? _PITCHLayoutSelected;

        [XmlIgnore]
        private PITCH_LayoutObj? _PITCHLayoutLast;

        [XmlIgnore]
        private ObservableCollection<PITCH_LayoutObj> _PitchLayoutList = new();

        private bool _CleanUI_Collapse = true;
        private double _CleanUI_LibraryYOffset = 170d;

        [XmlIgnore]
        private PlayerSettings? _Settings = Locator.Current.GetService<PlayerSettings>();

        private LibraryBaseTabViewModel selectedTab;

        [XmlIgnore]
        private bool canAddWhiteboard;

        [XmlIgnore]
        ObservableAsPropertyHelper<Visibility> functionVisibility;

        [XmlIgnore]
        private bool screenRecordActive;

        private bool _ShowGridLayoutsPopup;
        private bool _LockZOrder;
        private bool _ShowLockZOrderButton;

        private bool _ShowPITCHFileSwapPopup;
        private bool _EnableZoomBtn;
        private bool _EnableTeamsBtn;
        /// <summary>
        /// Both interactions are answered on the main-thread scheduler. StartVideoInAppCommand
        /// raises them and treats true as confirmation.
        /// </summary>
        private readonly Interaction<bool, bool> _ConfirmCamToZoomSwitch = new(RxApp.MainThreadScheduler);
        private readonly Interaction<bool, bool> _ConfirmCamToTeamsSwitch = new(RxApp.MainThreadScheduler);

        private readonly ObservableAsPropertyHelper<bool>? showWallLibraryUtilityButtons;

        [XmlIgnore]
        private bool showSpeechLayoutPopUp;

        private bool mirrorScreenActive;
        private bool usbMode;
        private bool collapsed;
        private ObservableAsPropertyHelper<bool> showStageControls;
        private ObservableAsPropertyHelper<bool> showScribbleControls;
        private ObservableAsPropertyHelper<bool> showHuddleControls;
        private ObservableAsPropertyHelper<bool> showSpeechControls;
        private ObservableAsPropertyHelper<bool> isStickyNoteButtonVisible;
        private bool canExecute;
        /// <summary>
        /// Subscription of the timer that limits unlicensed recording; StopFreemiumLimitTimer
        /// disposes and clears it.
        /// </summary>
        private IDisposable? freemiumLimitDisposable;
        private bool libraryVis = true;
        private double gridAnimationMin = 40d;
        private double gridAnimationMax = 170d;
        private LibraryTabEnum libraryTabs = LibraryTabEnum.All;
        private bool showSettingsButton = true;
        private int rows = 1;
        private bool showName = true;
        private bool pinned = true;
        private ObservableCollection<FolderViewModel> folders = new ObservableCollection<FolderViewModel>();
        private ObservableCollection<MediaItemViewModel> items = new ObservableCollection<MediaItemViewModel>();

        /// <summary>
        /// Owns every subscription and command created in the constructor.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Subscriptions that belong to the loaded workspace. LoadNewWorkspace hands them to both
        /// tabs, and UnloadWorkspace clears them, which disposes them and leaves the container
        /// ready for the next load.
        /// </summary>
        private readonly CompositeDisposable loadedWorkspaceDispose = new CompositeDisposable();

        #endregion Fields

        [XmlIgnore]
        public LibraryMediaTabViewModel MediaTab { get; private set; }

        [XmlIgnore]
        public LibrarySharedMediaTabViewModel SharedMediaTab { get; private set; }

        [XmlIgnore]
        public LibraryDeviceTabViewModel DeviceTab { get; private set; }

        [XmlIgnore]
        public LibraryConferenceTabViewModel ConferenceTab { get; private set; }

        /// <summary>
        /// Filtered, sorted view of tabsSource; its contents change as LibraryTabs changes.
        /// </summary>
        [XmlIgnore]
        public ReadOnlyObservableCollection<LibraryBaseTabViewModel> Tabs => this.tabsCollection;

        [XmlIgnore]
        public LibraryBaseTabViewModel SelectedTab {
            get => this.selectedTab;
            set => this.RaiseAndSetIfChanged(ref this.selectedTab, value);
        }

        public WebcamConnectionViewModel? PITCHWebCamVM {
            get => this._PITCHWebCamVM;
            set => this.RaiseAndSetIfChanged(ref this._PITCHWebCamVM, value);
        }

        [XmlIgnore]
        public bool PITCH_ShowLayouts { get => this._PITCH_ShowLayouts; set => this.RaiseAndSetIfChanged(ref this._PITCH_ShowLayouts, value); }

        [XmlIgnore]
        public PITCH_LayoutObj? PITCHLayoutSelected { get => this._PITCHLayoutSelected; set => this.RaiseAndSetIfChanged(ref this._PITCHLayoutSelected, value); }

        [XmlIgnore]
        public PITCH_LayoutObj? PITCHLayoutLast { get => this._PITCHLayoutLast; set => this.RaiseAndSetIfChanged(ref this._PITCHLayoutLast, value); }

        [XmlIgnore]
        public ObservableCollection<PITCH_LayoutObj> PitchLayoutList { get => _PitchLayoutList; set => this.RaiseAndSetIfChanged(ref this._PitchLayoutList, value); }

        /// <summary>
        /// The constructor assigns this from the locator. The IsDarkTheme and Pinned subscriptions
        /// write into it.
        /// </summary>
        [XmlIgnore]
        public PlayerSettings? Settings { get => this._Settings; set => this.RaiseAndSetIfChanged(ref this._Settings, value); }

        [XmlIgnore]
        public bool CanAddWhiteboard {
            get => this.canAddWhiteboard;
            set => this.RaiseAndSetIfChanged(ref this.canAddWhiteboard, value);
        }


        /// <summary>
        /// Reads the helper that the constructor bound to the licensing service's CanRunSuite.
        /// </summary>
        [XmlIgnore]
        public Visibility FunctionVisibility => this.functionVisibility.Value;

        [XmlIgnore]
        public ViewModelActivator Activator { get; protected set; }

        [XmlIgnore]
        public MicrophoneDevice? ScreenRecordMicrophone {
            get => this.screenRecordMicrophone;
            private set => this.RaiseAndSetIfChanged(ref this.screenRecordMicrophone, value);
        }

        [XmlIgnore]
        public bool ScreenRecordActive {
            get => this.screenRecordActive;
            private set => this.RaiseAndSetIfChanged(ref this.screenRecordActive, value);
        }

        /// <summary>
        /// Private because only ProcessScreenRecordAsync switches it. The change notification lets
        /// ScreenRecordCommand's can-execute follow it.
        /// </summary>
        [XmlIgnore]
        private bool ScreenRecordEnabled {
            get => this.screenRecordEnabled;
            set => this.RaiseAndSetIfChanged(ref this.screenRecordEnabled, value);
        }

        [XmlIgnore]
        public bool ShowGridLayoutsPopup { get => this._ShowGridLayoutsPopup; set => this.RaiseAndSetIfChanged(ref this._ShowGridLayoutsPopup, value); }

        [XmlIgnore]
        public bool LockZOrder { get => this._LockZOrder; set => this.RaiseAndSetIfChanged(ref this._LockZOrder, value); }

        [XmlIgnore]
        public bool ShowLockZOrderButton { get => this._ShowLockZOrderButton; set => this.RaiseAndSetIfChanged(ref this._ShowLockZOrderButton, value); }

        [XmlIgnore]
        public bool ShowPITCHFileSwapPopup { get => this._ShowPITCHFileSwapPopup; set => this.RaiseAndSetIfChanged(ref this._ShowPITCHFileSwapPopup, value); }

        /// <summary>
        /// Set this to control Speech UI
        /// </summary>
        [XmlIgnore]
        public bool CleanUI_Collapse
        {
            get => this._CleanUI_Collapse;
            set => this.RaiseAndSetIfChanged(ref this._CleanUI_Collapse, value);
        }

        [XmlIgnore]
        public double CleanUI_LibraryYOffset
        {
            get => this._CleanUI_LibraryYOffset;
            set => this.RaiseAndSetIfChanged(ref this._CleanUI_LibraryYOffset, value);
        }

        [XmlIgnore]
        public bool EnableZoomBtn { get => this._EnableZoomBtn; set => this.RaiseAndSetIfChanged(ref this._EnableZoomBtn, value); }

        [XmlIgnore]
        public bool EnableTeamsBtn { get => this._EnableTeamsBtn; set => this.RaiseAndSetIfChanged(ref this._EnableTeamsBtn, value); }
        [XmlIgnore]
        public Interaction<bool, bool> ConfirmCamToZoomSwitch => this._ConfirmCamToZoomSwitch;

        [XmlIgnore]
        public Interaction<bool, bool> ConfirmCamToTeamsSwitch => this._ConfirmCamToTeamsSwitch;

        [XmlIgnore]
        public bool ShowWallLibraryUtilityButtons => this.showWallLibraryUtilityButtons?.Value ?? false;

        #region Properties

        [XmlIgnore]
        public ReactiveCommand<Unit, Unit>? ScreenRecordCommand { get; private set; }

        [XmlIgnore]
        public ReactiveCommand<bool, Unit>? EditFileShareCommand { get; private set; }

        [XmlIgnore]
        public ReactiveCommand<Unit, Unit> HelpVideoCommand_Workspace { get; }

        [XmlIgnore]
        public ReactiveCommand<bool, Unit>? MirrorScreenCommand { get; private set; }

        [XmlIgnore]
        public ReactiveCommand<Unit, bool>? ToggleVideoMuteCommand { get; private set; }

        [XmlIgnore]
        public ReactiveCommand<Unit, Unit>? RefreshCommand { get; private set; }

        [XmlIgnore]
        public ReactiveCommand<Unit, Unit>? GridAlignCommand { get; private set; }

        [XmlIgnore]
        public ReactiveCommand<Unit, Unit>? ShowSettingsCommand { get; private set; }

        [XmlIgnore]
        public ReactiveCommand<Unit, Unit>? LaunchExplorer { get; private set; }

        [XmlIgnore]
        public ReactiveCommand<Unit, Unit>? ToggleFileTransferServiceCommand { get; private set; }

        [XmlIgnore]
        public ReactiveCommand<Unit, Unit>? CloseApplicationCommand { get; private set; }

        [XmlIgnore]
        public ReactiveCommand<Unit, Unit>? CreateStickyNoteCommand { get; private set; }

        [XmlIgnore]
        public ReactiveCommand<Unit, Unit>? DarkLightThemeCommand { get; private set; }

        [XmlIgnore]
        public ReactiveCommand<Unit, Unit>? ShowHelpCommand { get; private set; }

        [XmlIgnore]
        public ReactiveCommand<Unit, Unit>? HomeCommand { get; private set; }

        [XmlIgnore]
        public ReactiveCommand<Unit, Unit>? RemoveAllCommand { get; private set; }

        [XmlIgnore]
        public ReactiveCommand<Unit, Unit>? ScreenShotCommand { get; private set; }

        [XmlIgnore]
        public ReactiveCommand<string, Unit>? StartVideoInAppCommand { get; private set; }

        /// <summary>
        /// Raised on the UI thread with the cloned record config before a recording starts; a false
        /// answer cancels the start.
        /// </summary>
        [XmlIgnore]
        public Interaction<ScreenRecorderServiceConfig, bool> ConfirmStartScreenRecord { get; } = new(RxApp.MainThreadScheduler);

        /// <summary>
        /// Height is based on grid height only
        /// </summary>
        [XmlIgnore]
        public double TotalHeight { get; set; }

        /// <summary>
        /// To show the Speech layout pop up window in library
        /// </summary>
        [XmlIgnore]
        public bool ShowSpeechLayoutPopUp
        {
            get => this.showSpeechLayoutPopUp;
            set => this.RaiseAndSetIfChanged(ref this.showSpeechLayoutPopUp, value);
        }

        /// <summary>
        /// To show the mirror screen button selected in green color
        /// </summary>
        [XmlIgnore]
        public bool MirrorScreenActive
        {
            get => this.mirrorScreenActive;
            set => this.RaiseAndSetIfChanged(ref this.mirrorScreenActive, value);
        }

        [XmlIgnore]
        public bool ShowRefreshButton {
            get => this.showRefreshButton;
            set => this.RaiseAndSetIfChanged(ref this.showRefreshButton, value);
        }

        [XmlIgnore]
        public bool IsDarkTheme {
            get => this.isDarkTheme;
            set => this.RaiseAndSetIfChanged(ref this.isDarkTheme, value);
        }
        [XmlIgnore]
        public bool LibraryVis {
            get => this.libraryVis;
            set => this.RaiseAndSetIfChanged(ref this.libraryVis, value);
        }

        [XmlIgnore]
        public bool SortVisible {
            get => this.sortVisible;
            set => this.RaiseAndSetIfChanged(ref this.sortVisible, value);
        }

        [XmlIgnore]
        public LibraryTabEnum LibraryTabs {
            get => this.libraryTabs;
            set => this.RaiseAndSetIfChanged(ref this.libraryTabs, value);
        }

        [XmlIgnore]
        public bool ShowSettingsButton {
            get => this.showSettingsButton;
            set => this.RaiseAndSetIfChanged(ref this.showSettingsButton, value);
        }

        [XmlIgnore]
        public bool EnableScreenRecordButton {
            get => this.enableScreenRecordButton;
            set => this.RaiseAndSetIfChanged(ref this.enableScreenRecordButton, value);
        }

        [XmlAttribute("USBMode")]
        public bool USBMode {
            get => this.usbMode;
            // Each assignment of true scans the drives and appends one folder per ready removable
            // drive, using its root (for example E:\) as both path and name. Setting false removes
            // nothing.
            set {
                this.RaiseAndSetIfChanged(ref this.usbMode, value);
                if (value) {
                    var logicalDrives = DriveInfo.GetDrives();
                    foreach (var drive in logicalDrives) {
                        if (drive.IsReady && drive.DriveType == DriveType.Removable) {
                            var rem = new FolderViewModel {
                                Path = drive.RootDirectory.Name,
                                Name = drive.RootDirectory.Name
                            };
                            this.Folders.Add(rem);
                        }
                    }
                }
            }
        }

        [XmlAttribute("Rows")]
        public int Rows {
            get => this.rows;
            set => this.RaiseAndSetIfChanged(ref this.rows, value);
        }

        [XmlAttribute("ShowName")]
        public bool ShowName {
            get => this.showName;
            set => this.RaiseAndSetIfChanged(ref this.showName, value);
        }

        [XmlIgnore]
        public bool Collapsed {
            get => this.collapsed;
            set => this.RaiseAndSetIfChanged(ref this.collapsed, value);
        }

        [XmlIgnore]
        public bool Pinned {
            get => this.pinned;
            set => this.RaiseAndSetIfChanged(ref this.pinned, value);
        }

        [XmlIgnore]
        public MediaItemViewModel? CurrentHeldMediaItem {
            get => this.currentHeldMediaItem;
            set => this.RaiseAndSetIfChanged(ref this.currentHeldMediaItem, value);
        }

        [XmlIgnore]
        public double GridAnimationMin {
            get => this.gridAnimationMin;
            set => this.RaiseAndSetIfChanged(ref this.gridAnimationMin, value);
        }

        [XmlIgnore]
        public double GridAnimationMax {
            get => this.gridAnimationMax;
            set => this.RaiseAndSetIfChanged(ref this.gridAnimationMax, value);
        }

        [XmlIgnore]
        public bool IsFreemiumBannerVisible {
            get => this.isFreemiumBannerVisible;
            set => this.RaiseAndSetIfChanged(ref this.isFreemiumBannerVisible, value);
        }

        [XmlIgnore]
        public bool ShowStageControls => this.showStageControls.Value;

        [XmlIgnore]
        public bool ShowScribbleControls => this.showScribbleControls.Value;

        [XmlIgnore]
        public bool ShowHuddleControls => this.showHuddleControls.Value;

        [XmlIgnore]
        public bool ShowSpeechControls => this.showSpeechControls.Value;

        [XmlIgnore]
        public bool IsStickyNoteButtonVisible => this.isStickyNoteButtonVisible.Value;

        [XmlIgnore]
        public bool CanExecute {
            get => this.canExecute;
            set => this.RaiseAndSetIfChanged(ref this.canExecute, value);
        }

        /// <summary>
        /// Serialized as a "Folders" element holding "Folder" items.
        /// </summary>
        [XmlArray("Folders")]
        [XmlArrayItem("Folder", Type = typeof(FolderViewModel))]
        public ObservableCollection<FolderViewModel> Folders {
            get => this.folders;
            set => this.RaiseAndSetIfChanged(ref this.folders, value);
        }

        /// <summary>
        /// The XmlArrayItem attributes map each element name to one concrete item type, so the
        /// serializer writes and reads back each of these five types under its own element name.
        /// </summary>
        [XmlArray("Items")]
        [XmlArrayItem("Button", Type = typeof(ButtonItemViewModel))]
        [XmlArrayItem("Image", Type = typeof(ImageViewModel))]
        [XmlArrayItem("Document", Type = typeof(DocumentViewModel))]
        [XmlArrayItem("Video", Type = typeof(VideoItemViewModel))]
        [XmlArrayItem("Web", Type = typeof(WebViewModel))]
        public ObservableCollection<MediaItemViewModel> Items {
            get => this.items;
            set => this.RaiseAndSetIfChanged(ref this.items, value);
        }
        #endregion Properties

        /// <summary>
        /// Static counter, incremented by the parameterless constructor, shared by all instances
        /// and never reset here.
        /// </summary>
        public static int LIBRARY_COUNT = 0;

        /// <summary>
        /// Based on the current app and the folder contents, collapse or expand the library.
        /// The caller can optionally override the result with a specified state.
        /// </summary>
        public void SetLibraryCollapsedState(bool collapseState = false, bool overrideCollapseState = false)
        {
            // Speech always collapses and ignores both parameters.
            if (ReactivSuite.AppInfo.CurrentAppBranding == AppID.Speech)
            {
                this.Collapsed = true;
                return;
            }

            // For Stage and Scribble the result starts from collapseState, and with the library
            // pinned any top-level folder without content forces a collapse. Example: pinned, two
            // folders, the second empty, collapseState false, so Collapsed becomes true. Apps
            // other than Speech, Stage and Scribble leave Collapsed unchanged.
            if (ReactivSuite.AppInfo.CurrentAppBranding == AppID.Stage ||
                ReactivSuite.AppInfo.CurrentAppBranding == AppID.Scribble)
            {
                // start by defaulting the new state to the user supplied state
                var state = collapseState;

                // When pinned, top level folders check their contents and see if they have any
                // valid media preview items stored.
                if (this.Folders != null && this.Pinned && this.Folders.Count > 0)
                {
                    foreach (FolderViewModel folder in this.Folders)
                    {
                        if (!folder.HasContent)
                        {
                            state = true; // make sure we are collapsed
                            break;
                        }
                    }
                }

                // If this is being overridden by the user then lets just set the state
                if (overrideCollapseState)
                {
                    // When overriding, the folder scan above has no effect and collapseState is
                    // applied as given.
                    this.Collapsed = collapseState;
                    return;
                }

                this.Collapsed = state;
            }
        }

        /// <summary>
        /// Any time our items are shown or hidden we should update our list
        /// to indicate which list items are currently active so we can indicate any changes
        /// </summary>
        public void UpdateActivityStatusOnLibraryMediaItems(IEnumerable<MediaItemViewModel> items)
        {
            var workspaceItems = items;

            // Update the Media tabs
            foreach (var mediaItem in this.MediaTab.CurrentItems)
            {
                // Each item is reset first and then set again if any workspace item has the same
                // AbsolutePath, so items taken off the canvas lose the flag. Every library item is
                // compared with every workspace item.
                mediaItem.InstanceActiveOnCanvas = false;
                foreach (var itemVM in workspaceItems)
                    if (itemVM.AbsolutePath == mediaItem.AbsolutePath)
                        mediaItem.InstanceActiveOnCanvas = true;
            }

            // Mirror devices
            foreach (var mediaItem in this.DeviceTab.MirrorCollection.ToList())
            {
                // Mirror devices get the same reset-then-match by AbsolutePath. That loop runs
                // over a ToList copy of MirrorCollection, so the collection can change without
                // breaking the enumeration.
                mediaItem.InstanceActiveOnCanvas = false;
                foreach (var itemVM in workspaceItems)
                    if (itemVM.AbsolutePath == mediaItem.AbsolutePath)
                        mediaItem.InstanceActiveOnCanvas = true;
            }
        }

        /// <summary>
        /// Safely perform any operations needed to undo the current workspace
        /// </summary>
        public void UnloadWorkspace()
        {
            // Remove all the top-level folders
            foreach (var folder in this.Folders)
                folder.Dispose();

            // Folders are disposed before the collection is cleared. Then the items, the media tab
            // state and the workspace subscriptions are dropped. CompositeDisposable.Clear
            // disposes its contents and keeps the container usable for the next LoadNewWorkspace.
            this.Folders?.Clear();
            this.Items?.Clear();
            this.MediaTab?.Reset();
            this.loadedWorkspaceDispose?.Clear();
        }

        /// <summary>
        /// The shared-media tab loads first, then the folder is added, and the media tab loads
        /// last, after Folders already holds the new folder. Both tabs register their workspace
        /// subscriptions in loadedWorkspaceDispose. A null folder still loads both tabs.
        /// </summary>
        public async Task LoadNewWorkspace(FolderViewModel? folder)
        {
            await this.SharedMediaTab.LoadNewWorkspace(this.loadedWorkspaceDispose);

            if (folder != null) this.Folders.Add(folder);

            await this.MediaTab.LoadNewWorkspace(this.loadedWorkspaceDispose);
        }

        /// <summary>
        /// Same order as the single-folder overload, with all given folders added at once; null
        /// adds nothing.
        /// </summary>
        public async Task LoadNewWorkspace(IList<FolderViewModel>? folders)
        {
            await this.SharedMediaTab.LoadNewWorkspace(this.loadedWorkspaceDispose);

            if (folders != null) this.Folders.AddRange(folders);

            await this.MediaTab.LoadNewWorkspace(this.loadedWorkspaceDispose);
        }

        /// <summary>
        /// Prefers the folder flagged as scribble storage. Otherwise it returns the first folder's
        /// path, or the screenshots path when there are no folders or that path is null.
        /// </summary>
        public static string GetRootFolderPath(LibraryViewModel library)
        {
            foreach (var folder in library.Folders)
            {
                if (folder.IsScribbleStorageFolder)
                    return folder.AbsolutePath;
            }

            return (library.Folders.Count == 0)
                ? ReactivSuite.AppInfo.ScreenshotsPath
                : library.Folders[0].AbsolutePath ?? ReactivSuite.AppInfo.ScreenshotsPath;
        }

        /// <summary>
        /// Reads the app-wide current folder, not this library's media tab; null when none is set.
        /// </summary>
        public static string? GetCurrentFolder() {
            return (ReactivSuite.AppInfo.CurrentFolder != null) ? ReactivSuite.AppInfo.CurrentFolder.AbsolutePath : null;
        }

        /// <summary>
        /// Returns the path of the folder flagged as scribble storage, or null if no folder is
        /// flagged. The media tab's current folder is used only when Folders itself is null. A null
        /// library gives null.
        /// </summary>
        public static string? GetCurrentFolderOrDefault(LibraryViewModel? library) {
            if (library != null) {
                if (library.Folders != null) {
                    foreach (var folder in library.Folders) {
                        if (folder.IsScribbleStorageFolder)
                            return folder.AbsolutePath;
                    }
                }
                else if (library.MediaTab != null && library.MediaTab.CurrentFolder != null && library.MediaTab.CurrentFolder.AbsolutePath != null) {
                    return library.MediaTab.CurrentFolder.AbsolutePath;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Handles one upload batch from a remote device, keyed by its IP. It first prunes stale
        /// and already-imported files from the staging folder. It then either adds the remaining
        /// files to that device's open dialog, or opens a new dialog and copies the approved files
        /// into the current folder. It returns the destination paths of copied files, and an empty
        /// list in every other case. Nothing happens unless the staging folder exists and a
        /// presentation is running.
        /// </summary>
        public async Task<List<string>> FileUploadedAsync(object? sender, FileUploadEventArgs e) {
            List<string> destinations = new List<string>();

            try {
                var rootDir = new DirectoryInfo(e.RootFolder);
                if (rootDir.Exists && Settings.IsInPresentation) {
                    // This set is kept per device across calls, so names imported from an earlier
                    // batch are recognized here.
                    var uploadedFileNames = this.GetProcessedUploadFiles(e.IPAddress);
                    var deletedSelectedFiles = 0;
                    var deletedOldFiles = 0;
                    var latestSeenFromDevice = DateTime.MinValue;
                    // Pruning is measured against the newest write time in the batch, not the
                    // clock. With a 90-second grace, a file written 60 seconds before the newest
                    // one stays and one written 120 seconds before is deleted. Any file whose name
                    // this device uploaded before is deleted whatever its age.
                    var grace = TimeSpan.FromSeconds(90);
                    List<System.IO.FileInfo> files = null;

                    try {
                        files = rootDir.EnumerateFiles("*", System.IO.SearchOption.AllDirectories).ToList();
                        var newfilecount = files.Count();
                        // With no files, latestSeenFromDevice stays MinValue, and the age test
                        // below then deletes nothing.
                        if (files.Count > 0) {
                            latestSeenFromDevice = files.Max(file => file.LastWriteTimeUtc);
                        }

                        foreach (var file in files) {
                            var wasUploadedBefore = uploadedFileNames.Contains(file.Name);
                            var isRecentWithinBatch = latestSeenFromDevice != DateTime.MinValue &&
                                (latestSeenFromDevice - file.LastWriteTimeUtc) <= grace;

                            if (wasUploadedBefore || (!isRecentWithinBatch && latestSeenFromDevice != DateTime.MinValue)) {
                                try {
                                    file.Delete();

                                    if (wasUploadedBefore)
                                        deletedSelectedFiles++;
                                    else
                                        deletedOldFiles++;
                                }
                                catch {
                                    // Ignore per-file cleanup issues and keep the modal flow responsive.
                                }
                            }
                        }
                    }
                    catch {
                        // Ignore enumeration issues and continue with the modal flow.
                    }

                    // If no supported file is left after pruning, the call ends here without a
                    // dialog, and the staging folder is not deleted on this path.
                    if (!FileHelper.ContainsSupportedFiles(e.RootFolder, this.fileMask)) return destinations;

                    FileUploadDialogViewModel fileUploadViewModel;

                    // If this device already has a dialog open, its new files are merged into that
                    // dialog's list on the UI thread and this call returns without copying. The
                    // copy happens when the first call's dialog closes.
                    if (this.UserList.TryGetValue(e.IPAddress, out fileUploadViewModel)) {
                        Application.Current.Dispatcher.Invoke(delegate {
                            var f = fileUploadViewModel.Items;
                            FileHelper.UpdateList(ref f, e.RootFolder, this.fileMask);
                        });
                        return destinations;
                    }

                    fileUploadViewModel = Locator.Current.GetService<FileUploadDialogViewModel>();

                    try {
                        fileUploadViewModel.UserName = e.UserName;
                        fileUploadViewModel.UploadFolder = e.RootFolder;

                        fileUploadViewModel.IsFileUpload = true;

                        // Registering the dialog under the device's IP is what sends later batches
                        // into the branch above.
                        lock (this.userListLock) {
                            this.UserList.Add(e.IPAddress, fileUploadViewModel);
                        }

                        // The remote-connect popup is closed before the upload dialog is shown.
                        MessageBus.Current.SendMessage<ShowRemoteConnectPopupEvent>(new ShowRemoteConnectPopupEvent(false));
                        var result = await Locator.Current.GetService<IDialogHostService>().ShowDialogAsync<FileUploadDialogResult>(fileUploadViewModel);
                        // Only an Ok result copies. Files go to AppInfo's current folder through
                        // GetCurrentFolder, and the copy count is added to the presentation
                        // statistics when they exist.
                        if (result == FileUploadDialogResult.Ok) {
                            var curFolder = GetCurrentFolder();

                            var count = await FileHelper.CopyFilesAsync(fileUploadViewModel.Items, curFolder);

                            if (ReactivSuite.AppInfo.PresentationStats != null)
                                ReactivSuite.AppInfo.PresentationStats.NoFilesUploaded += count;

                            if (count > 0) {
                                // After a successful copy, the selected file names are recorded
                                // for this device, so the pruning step deletes them if the device
                                // sends them again.
                                destinations = FileHelper.GetCopiedDestinationPaths(fileUploadViewModel.Items, curFolder);

                                var uploadedSelectedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                CollectSelectedUploadFileNames(fileUploadViewModel.Items, uploadedSelectedFileNames);

                                lock (this.processedUploadFilesLock) {
                                    uploadedFileNames.UnionWith(uploadedSelectedFileNames);
                                }
                            }
                        }

                        // Delete our root folder
                        ServiceManager.FileIO.DeleteFolder(e.RootFolder);
                    }
                    finally {
                        // The entry is removed whatever the dialog result, also when the dialog or
                        // the copy throws. The next upload from this device then opens a fresh dialog.
                        lock (this.userListLock) {
                            this.UserList.Remove(e.IPAddress);
                        }

                        // Disposal also happens on every path; a dialog instance is never reused
                        // for a later batch.
                        fileUploadViewModel?.Dispose();
                        fileUploadViewModel = null;
                    }
                }
            }
            catch (Exception ex) {
                // Any failure outside the per-file cleanup is logged and the staging folder
                // removed. The method then returns destinations, which is empty unless the failure
                // came after the copied paths were collected.
                Logger.LogError(ex, true);

                // Delete our root folder
                ServiceManager.FileIO.DeleteFolder(e.RootFolder);
            }

            return destinations;
        }

        /// <summary>
        /// Blank or whitespace IPs share the key "unknown". The stored set itself is returned, so
        /// the caller's later additions persist. Creation happens under processedUploadFilesLock,
        /// so concurrent callers receive the same set.
        /// </summary>
        private HashSet<string> GetProcessedUploadFiles(string ipAddress) {
            var key = string.IsNullOrWhiteSpace(ipAddress) ? "unknown" : ipAddress;

            lock (this.processedUploadFilesLock) {
                if (!this.processedUploadFilesByIp.TryGetValue(key, out var processed)) {
                    processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    this.processedUploadFilesByIp[key] = processed;
                }

                return processed;
            }
        }

        /// <summary>
        /// Walks the dialog's tree of upload entries. A selected leaf (null Items) adds its file
        /// name. A branch is descended unless its name is "_$" or its Selected is set and not true,
        /// so a null Selected counts as partly selected. Example: a folder with Selected null
        /// holding a.png (true) and b.png (false) adds only a.png.
        /// </summary>
        private static void CollectSelectedUploadFileNames(
            ObservableCollection<UploadedFilesModel> items,
            HashSet<string> result) {
            if (items == null || result == null)
                return;

            foreach (var item in items) {
                if (item.Items == null && item.Selected == true) {
                    // Only the bare file name is stored, so the same name coming from a different
                    // folder also counts as already imported.
                    var fileName = System.IO.Path.GetFileName(item.FullName);
                    if (string.IsNullOrWhiteSpace(fileName))
                        continue;

                    result.Add(fileName);
                    continue;
                }

                if (item.Name.ToLower().Equals("_$"))
                    continue;

                if (item.Selected != null && item.Selected != true)
                    continue;

                CollectSelectedUploadFileNames(item.Items, result);
            }
        }

        /// <summary>
        /// Copies each entry into the media tab's current folder, overwriting existing files. A
        /// folder is first copied into a fresh temp directory and then moved into the current
        /// folder under its Alias rather than its own name. A null list does nothing.
        /// </summary>
        private async Task CopyContent(List<BaseFSModel> contentList) {
            if (contentList != null) {
                string currPath = this.MediaTab.CurrentFolder.AbsolutePath;

                foreach (BaseFSModel item in contentList) {
                    if (item.IsFile) {
                        await Fennedor.Helpers.IO.File.CopyAsync(item.Path, System.IO.Path.Combine(currPath, System.IO.Path.GetFileName(item.Path)), true);
                    }
                    else {
                        string tempDir = Fennedor.Helpers.IO.Directory.GetTempDirPath(true);
                        await CopyDir(item.Path, tempDir);
                        string dest = System.IO.Path.Combine(currPath, item.Alias);
                        await Fennedor.Helpers.IO.Directory.MoveAsync(tempDir, dest);
                    }
                }
            }
        }

        /// <summary>
        /// Toggles recording: one call starts a recording and the next stops it. The body runs on
        /// the thread pool, so ScreenRecordActive is set through UIThreadHelper.
        /// ScreenRecordEnabled is the re-entry guard: a call arriving while another runs returns at
        /// once, and once past the guard the finally block re-opens it on every exit.
        /// </summary>
        private Task ProcessScreenRecordAsync() {
            return Task.Run(async () => {
                var ls = Locator.Current.GetService<LicensingService>();

                if (!ScreenRecordEnabled) return;
                ScreenRecordEnabled = false;

                try {
                    var service = Locator.Current.GetService<IScreenRecorderService>();
                    if (service == null) return;

                    var _ = Locator.Current.GetService<IShellContentViewModel>();

                    // Stop recording if in progress
                    if (ScreenRecordActive) {
                        // Stop branch: the recorder stops, the end is logged with the session
                        // statistics, and the save dialog runs as the workspace user before
                        // ScreenRecordActive is cleared on the UI thread.
                        await service.StopRecordAsync();
                        await Fennedor.Reactiv.ProxyClasses.EventLogHelper.Instance.LogScreenRecordEndAsync(this.AppInfo.ScreenRecordStats);
                        await Fennedor.Helpers.IO.Workspace.Impersonate(() => ShowScreenRecordSaveDialogAsync());
                        UIThreadHelper.Run(() => { ScreenRecordActive = false; });
                        return;
                    }

                    var recordConfig = Locator.Current.GetService<PlayerSettings>().RecordConfig.Clone();
                    // The proposed save path also decides which folder must exist and be writable
                    // before recording starts.
                    screenRecordPath = GetScreenRecordFilePath();

                    var saveDirectory = System.IO.Path.GetDirectoryName(screenRecordPath);
                    if (saveDirectory == null) return;

                    // If the folder cannot be created, the start ends with an error box naming the
                    // folder.
                    if (!Fennedor.Helpers.IO.Directory.Exists(saveDirectory)) {
                        try {
                            await Fennedor.Helpers.IO.Directory.CreateDirectoryAsync(saveDirectory);
                        }
                        catch (Exception ex) {
                            await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(
                                LocalizationProviderHelper.GetLocalizedValue<string>("CannotCreateFolder") + " : " + saveDirectory + "\n" + ex.Message,
                                LocalizationProviderHelper.GetLocalizedValue<string>("ScreenRecord"),
                                StandardMessageBoxButton.OK,
                                StandardMessageBoxImage.Error,
                                true);
                            return;
                        }
                    }

                    if (!await EnsureCanWriteToFolderAsync(LocalizationProviderHelper.GetLocalizedValue<string>("ScreenRecord"), saveDirectory)) return;

                    // The user confirms on the UI thread, given the cloned config; declining ends
                    // here with nothing recorded.
                    if (!await UIThreadHelper.Run(() => this.ConfirmStartScreenRecord.Handle(recordConfig))) return;

                    // Unlicensed users may only record for a limited time
                    if (!ls.CanRunSuite) {
                        // Without a license, the timer fires once after FreemiumTimeLimitInMinutes
                        // (5 minutes). If recording is still active, it calls this method again,
                        // which takes the stop branch, and then shows the freemium popup. The save
                        // dialog's StopFreemiumLimitTimer disposes this timer.
                        this.freemiumLimitDisposable = Observable.Timer(TimeSpan.FromMinutes(FreemiumTimeLimitInMinutes))
                            .Subscribe(async x => {
                                if (ScreenRecordActive) {
                                    await ProcessScreenRecordAsync();
                                    await ls.ShowFreemiumPopup(LocalizationProviderHelper.GetLocalizedValue<string>("ScreenRecord"));
                                }
                            });
                    }

                    var avdeviceService = Locator.Current.GetService<IAudioVideoDeviceService>();
                    if (avdeviceService == null) return;

                    // The recording targets the screen that holds the main window, which is looked
                    // up on the UI thread.
                    var screen = UIThreadHelper.Run(() => Screen.FromVisual(Application.Current?.MainWindow));
                    if (screen == null) return;

                    // Audio uses the system's default speaker and the microphone from the
                    // constructor's binding, where the user's setting comes first.
                    var speaker = avdeviceService.DefaultSpeaker;
                    var microphone = ScreenRecordMicrophone;

                    screenRecordTemp = Fennedor.Helpers.IO.File.GetLocalTempFilePath(".mp4");

                    var helpOverlay = Locator.Current.GetService<HelpOverlayViewModel>();
                    UIThreadHelper.Run(() => {
                        helpOverlay?.ShowMessage(HelpOverlayVisEnum.ScreenRecording, false, 0d, 0d, 3000, 20d, 1d);
                    });

                    await Task.Delay(3350);

                    recordConfig.OutputFile = screenRecordTemp;
                    // The recorder writes to the temp file. Statistics are reset and
                    // ScreenRecordActive is set only when the start succeeds, so after a failed
                    // start the next click takes the start branch again.
                    if (await service.StartRecordAsync(screen, microphone, speaker, recordConfig)) {
                        ReactivSuite.AppInfo.ScreenRecordStats = new BasicEventStatistics();
                        UIThreadHelper.Run(() => { ScreenRecordActive = true; });
                    }
                }
                catch (Exception ex) {
                    // Exceptions are logged and not rethrown, so the command's task completes
                    // normally.
                    Logger.LogError(ex, true);
                }
                finally {
                    ScreenRecordEnabled = true;
                }
            });
        }

        /// <summary>
        /// Builds the save dialog from the temp recording and the proposed path. The dialog gets
        /// the temp file, the proposed name without extension and its directory, which is created
        /// if missing. With no temp file nothing is shown. The limit timer is stopped before the
        /// dialog opens, and also when building the dialog throws.
        /// </summary>
        private async Task ShowScreenRecordSaveDialogAsync() {
            if (!Fennedor.Helpers.IO.File.Exists(screenRecordTemp)) return;

            try {
                var message = new ScreenRecordDialogViewModel();
                screenRecordPath = System.IO.Path.GetFullPath(screenRecordPath);
                var saveDirectory = System.IO.Path.GetDirectoryName(screenRecordPath);

                // Optimize for already existing folder
                if (!Fennedor.Helpers.IO.Directory.Exists(saveDirectory)) {
                    await Fennedor.Helpers.IO.Directory.CreateDirectoryAsync(saveDirectory);
                }

                var name = System.IO.Path.GetFileNameWithoutExtension(screenRecordPath);

                message.TempFilePath = screenRecordTemp;
                message.SaveFileName = name;
                message.SaveDirectory = saveDirectory;
                message.ErrorMessage = string.Empty;

                var dialogHostService = Locator.Current.GetService<IDialogHostService>();
                StopFreemiumLimitTimer();

                await dialogHostService.ShowDialogAsync<StandardMessageBoxResult>(message);
            }
            catch (Exception) {
                StopFreemiumLimitTimer();
            }
        }

        /// <summary>
        /// A second call finds the field null and does nothing.
        /// </summary>
        private void StopFreemiumLimitTimer() {
            this.freemiumLimitDisposable?.Dispose();
            this.freemiumLimitDisposable = null;
        }

        private Task ProcessScreenRecordOnApplicationExit() {
            if (ScreenRecordActive)
                return this.ProcessScreenRecordAsync();
            else
                return null;
        }

        /// <summary>
        /// Picks the save folder by app, then tries up to maxTries names of the form
        /// ScreenCapture_&lt;timestamp&gt;.mp4 and returns the first that does not exist, or null
        /// when all are taken. Speech guests use RecordConfig.DefaultSaveFolder, or a
        /// DefaultScreenRecordName folder under the personal documents folder. Signed-in Speech
        /// users use their ScreenRecordingFolder. Stage and Scribble use their own configured
        /// folder or the workspace root, and any other app uses the workspace root.
        /// </summary>
        private string? GetScreenRecordFilePath(int maxTries = 6) {
            // Returns the media tab's root folder path, or null when the tab has no root folder.
            string? GetWorkspacePath() {
                var fvm = this.MediaTab.GetRootFolder();
                return fvm?.AbsolutePath;
            }

            // First
            string? folderDestinationPath;

            if (ReactivSuite.AppInfo.CurrentApp == AppID.Speech) {
                if (ReactivSuite.AppInfo.IsGuestUser) {
                    folderDestinationPath = Locator.Current.GetService<PlayerSettings>().RecordConfig.DefaultSaveFolder;

                    // Set it to documents if an invalid Path is specified for Speech Guest User
                    if (string.IsNullOrWhiteSpace(folderDestinationPath))
                        folderDestinationPath = System.IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                            ReactivSuite.AppInfo.DefaultScreenRecordName);
                }
                else {
                    folderDestinationPath = ReactivSuite.AppInfo.ActiveUser.ScreenRecordingFolder;
                }
            }
            else if (ReactivSuite.AppInfo.CurrentApp == AppID.Stage) {
                folderDestinationPath = Locator.Current.GetService<PlayerSettings>().RecordConfig.DefaultSaveFolderSTAGE;

                if (string.IsNullOrWhiteSpace(folderDestinationPath))
                    folderDestinationPath = GetWorkspacePath();
            }
            else if (ReactivSuite.AppInfo.CurrentApp == AppID.Scribble) {
                folderDestinationPath = Locator.Current.GetService<PlayerSettings>().RecordConfig.DefaultSaveFolderSCRIBBLE;

                if (string.IsNullOrWhiteSpace(folderDestinationPath))
                    folderDestinationPath =  GetWorkspacePath();
            }
            else {
                folderDestinationPath = GetWorkspacePath();
            }

            // Second
            var date = Fennedor.Helpers.IO.Util.GetReactivDateTime();

            for (var i = 0; i < maxTries; i++) {
                var file = "ScreenCapture_" + Fennedor.Helpers.IO.Util.GetReactivDateTime() + ".mp4";
                var modifiedPath = System.IO.Path.Combine(folderDestinationPath, file);
                if (!File.Exists(modifiedPath)) return modifiedPath;
                date += TimeSpan.FromSeconds(1);
            }
            return null;
        }

        /// <summary>
        /// Copies a directory tree recursively. Each subfolder is created under destPath and filled
        /// before the files of sourcePath are copied with overwrite. Subfolders whose names are in
        /// ReactivSuite.SpecialFolders are left out, along with everything below them.
        /// </summary>
        private async Task CopyDir(string sourcePath, string destPath) {
            var folderPaths = await Fennedor.Helpers.IO.Directory.EnumerateDirectoriesAsync(sourcePath);
            foreach (var folderPath in folderPaths) {
                var folder = System.IO.Path.GetFileName(folderPath);
                if (ReactivSuite.SpecialFolders.Contains(folder))
                    continue;
                var destDir = System.IO.Path.Combine(destPath, folder);
                await Fennedor.Helpers.IO.Directory.CreateDirectoryAsync(destDir);
                await CopyDir(folderPath, destDir);
            }

            var files = await Fennedor.Helpers.IO.Directory.EnumerateFilesAsync(sourcePath);
            foreach (var filePath in files)
                await Fennedor.Helpers.IO.File.CopyAsync(filePath, System.IO.Path.Combine(destPath, System.IO.Path.GetFileName(filePath)), true);
        }

        /// <summary>
        /// Tests writability by creating and deleting a randomly named .tmp file in folderPath as
        /// the active user. Any exception, whether from impersonation, creation or deletion, shows
        /// an error box titled dlgTitle and returns false. Success returns true with the probe file
        /// removed.
        /// </summary>
        private static async Task<bool> EnsureCanWriteToFolderAsync(string dlgTitle, string folderPath) {
            try {
                ReactivSuite.AppInfo.ActiveUser.Impersonate(() => {
                    var probePath = System.IO.Path.Combine(folderPath, System.IO.Path.GetRandomFileName()) + ".tmp";
                    using (File.Create(probePath)) {
                    }
                    File.Delete(probePath);
                });
                return true;
            }
            catch (Exception) {
                await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(
                    LocalizationProviderHelper.GetLocalizedValue<string>("CantWriteToFolder") + " : " + folderPath,
                    dlgTitle,
                    StandardMessageBoxButton.OK,
                    StandardMessageBoxImage.Error,
                    true);
                return false;
            }
        }

        /// <summary>
        /// Returns the folder of the speech menu's selected file. It returns null when the menu or
        /// its selection is null, and an empty string if GetDirectoryName throws.
        /// </summary>
        internal static string? GetSelectedSpeechFolder() {
            try {
                return System.IO.Path.GetDirectoryName(Locator.Current.GetService<SpeechMenuViewModel>()?.SelectedFile);
            }
            catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// The write check uses the media tab's current folder. Stage and Scribble each create the
        /// note through their own view model, and other apps create none. After a one-second wait,
        /// the shell marks again which library items are on the canvas.
        /// </summary>
        private async Task CreateStickyNoteCommandAsync() {
            var currentPath = this.MediaTab.CurrentFolder.AbsolutePath;
            if (!await EnsureCanWriteToFolderAsync(LocalizationProviderHelper.GetLocalizedValue<string>("StickyNote"), currentPath)) return;

            var shellContentVm = Locator.Current.GetService<IShellContentViewModel>();

            if (ReactivSuite.AppInfo.CurrentApp == AppID.Stage)
                (shellContentVm.CurrentViewModel as StageViewModel).CreateStageStickyNote();
            else if (ReactivSuite.AppInfo.CurrentApp == AppID.Scribble)
                (shellContentVm.CurrentViewModel as ScribbleViewModel)?.Tools.CreateStickyNote.Execute().Subscribe();

            await Task.Delay(1000);
            shellContentVm.UpdateActivityStatusOnLibraryMediaItems();
        }

        /// <summary>
        /// Registered as a shutdown callback. A running recording goes through the normal stop
        /// branch, save dialog included.
        /// </summary>
        private async Task OnShutdownAsync(ShutdownState state) {
            if (ScreenRecordActive) {
                await ProcessScreenRecordAsync();
            }
        }

        /// <summary>
        /// Runs on each activation. Everything added to waDisposables is undone on deactivation,
        /// including the Disposable.Create block near the end that detaches the download handler.
        /// </summary>
        private void OnActivated(CompositeDisposable waDisposables) {
            // Starts from an empty upload staging folder, then listens for remote download
            // requests.
            ServiceManager.FileIO.DeleteFolder(ServiceManager.Keyboard.FileUploadRootFolder); // delete old files if any
            ServiceManager.Keyboard.FileDownloadRequest += new EventHandler<FileDownloadRequestEventArgs>(this.Keyboard_FileDownloadRequest);

            var shellContentVm = Locator.Current.GetService<IShellContentViewModel>();

            // Each time the shell enters a workspace under Speech branding, EnableZoomBtn and
            // EnableTeamsBtn are bound to the mute service's active flags. These bindings last
            // until deactivation.
            shellContentVm.WhenAnyValue(x => x.InWorkspace).Subscribe(inWorkspace => {
                if (inWorkspace && ReactivSuite.AppInfo.CurrentAppBranding == AppID.Speech) {
                    MuteService.WhenAnyValue(x => x.ZoomActive)
                        .Subscribe(x => this.EnableZoomBtn = x)
                        .DisposeWith(waDisposables);

                    MuteService.WhenAnyValue(x => x.TeamsActive)
                        .Subscribe(x => this.EnableTeamsBtn = x)
                        .DisposeWith(waDisposables);
                }
            })
                .DisposeWith(waDisposables);

            // A Save event reloads the media tab's current folder without awaiting it.
            MessageBus.Current.Listen<LibraryEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(e => {
                    if (e.Type == LibraryEventType.Save)
                        this.MediaTab.SelectFolder(this.MediaTab.CurrentFolder, false).Forget();
                })
                .DisposeWith(waDisposables);

            MessageBus.Current.Listen<VideoDeviceOnCanvasEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(e => {
                    HandleConfCamerasAndAVDevicesOnCanvas();
                })
                .DisposeWith(waDisposables);

            // If a setter left Folders or Items null, they are replaced with empty collections on
            // the UI thread, so later code can enumerate them.
            UIThreadHelper.Run(() => {
                if (this.Folders == null)
                    this.Folders = new ObservableCollection<FolderViewModel>();

                if (this.Items == null)
                    this.Items = new ObservableCollection<MediaItemViewModel>();
            });

            // Outside Huddle the button follows AllowScreenRecord alone. In Huddle it needs an
            // open workspace plus either permission or a running recording. With allow false,
            // workspace true and recording true the result is true, so a running recording can
            // still be stopped after permission is withdrawn.
            Observable.CombineLatest(
                    this.Settings.WhenAnyValue(x => x.AllowScreenRecord),
                    shellContentVm.WhenAnyValue(x => x.InWorkspace),
                    this.WhenAnyValue(x => x.ScreenRecordActive),
                    this.WhenAnyValue(x => x.ShowHuddleControls),
                    (allow, workspace, recording, huddle) => huddle
                        ? workspace && (allow || recording)
                        : allow)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(screenRecEnabled => this.EnableScreenRecordButton = screenRecEnabled)
                .DisposeWith(waDisposables);

            // Teardown on deactivation clears the webcam reference, deletes the staging folder and
            // detaches the handler. Removing with a new delegate instance works because delegates
            // compare by target and method.
            Disposable.Create(() => {
                this.PITCHWebCamVM = null;
                ServiceManager.FileIO.DeleteFolder(ServiceManager.Keyboard.FileUploadRootFolder);
                ServiceManager.Keyboard.FileDownloadRequest -= new EventHandler<FileDownloadRequestEventArgs>(this.Keyboard_FileDownloadRequest);
            })
                .DisposeWith(waDisposables);

            this.hotkeys = Locator.Current.GetService<HotKeyService>();

            // F5 runs RefreshCommand only while the refresh button is shown, the shell is in a
            // workspace and the app is Stage or Scribble.
            this.hotkeys.HotKeyUpObservable.Subscribe(x => {
                var shellVm = Locator.Current.GetService<IShellContentViewModel>();

                if (x.Key == Key.F5 && this.ShowRefreshButton && shellVm.InWorkspace) {
                    if (ReactivSuite.AppInfo.CurrentApp == AppID.Stage || ReactivSuite.AppInfo.CurrentApp == AppID.Scribble)
                        RefreshCommand.Execute().Subscribe();
                }
            })
                .DisposeWith(waDisposables);
        }

        /// <summary>
        /// Tracks whether any workspace webcam with this moniker is rendering and unmuted, and sets
        /// EnableZoomBtn to that AND the mute service's ZoomActive. AutoRefresh re-evaluates when a
        /// camera's VideoMuted or VideoRendering changes, not only when items come or go. The
        /// caller owns the returned disposable. An empty moniker watches nothing and returns
        /// Disposable.Empty.
        /// </summary>
        private IDisposable ZoomCameraWatcher(string moniker) {
            if (string.IsNullOrEmpty(moniker))
                return Disposable.Empty;

            var watcherDisposables = new CompositeDisposable();

            // The cast requires the shell's Items to be an
            // ObservableCollection<MediaItemViewModel>, whose change notifications
            // ToObservableChangeSet turns into change sets.
            var anyCameraRendering = ((ObservableCollection<MediaItemViewModel>)Locator.Current.GetService<IShellContentViewModel>().Items)
                .ToObservableChangeSet()
                .Transform(x => x as WebcamConnectionViewModel)
                .Filter(x => x != null && x.CamMoniker == moniker)
                .AutoRefresh(camera => camera.VideoMuted)
                .AutoRefresh(camera => camera.VideoRendering)
                .ToCollection()
                .Select(cameras => cameras.Any(c => c.VideoRendering && !c.VideoMuted));

            this.MuteService.WhenAnyValue(x => x.ZoomActive)
                .CombineLatest(anyCameraRendering, (active, anyRendering) => active && anyRendering)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(show => this.EnableZoomBtn = show)
                .DisposeWith(watcherDisposables);

            return watcherDisposables;
        }

        /// <summary>
        /// Same pipeline as ZoomCameraWatcher, here driving EnableTeamsBtn from TeamsActive.
        /// </summary>
        private IDisposable TeamsCameraWatcher(string moniker) {
            if (string.IsNullOrEmpty(moniker))
                return Disposable.Empty;

            var watcherDisposables = new CompositeDisposable();

            var anyCameraRendering = ((ObservableCollection<MediaItemViewModel>)Locator.Current.GetService<IShellContentViewModel>().Items)
                .ToObservableChangeSet()
                .Transform(x => x as WebcamConnectionViewModel)
                .Filter(x => x != null && x.CamMoniker == moniker)
                .AutoRefresh(camera => camera.VideoMuted)
                .AutoRefresh(camera => camera.VideoRendering)
                .ToCollection()
                .Select(cameras => cameras.Any(c => c.VideoRendering && !c.VideoMuted));

            this.MuteService.WhenAnyValue(x => x.TeamsActive)
                .CombineLatest(anyCameraRendering, (active, anyRendering) => active && anyRendering)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(show => this.EnableTeamsBtn = show)
                .DisposeWith(watcherDisposables);

            return watcherDisposables;
        }

        /// <summary>
        /// Applies one rule to each webcam list separately. When at least one item is on the
        /// canvas, only the on-canvas items stay enabled in the library; when none is, all are
        /// enabled. Example: three conference cameras with only the second on the canvas leaves
        /// just the second enabled. When IsIwbSku is true nothing changes.
        /// </summary>
        private void HandleConfCamerasAndAVDevicesOnCanvas()
        {
            var confCameraCollection =   this.ConferenceTab.WebcamCollection;
            var AVDeviceCollection =    this.DeviceTab.WebcamCollection;
            if (confCameraCollection == null || AVDeviceCollection == null)
                return;

            if (ReactivSuite.AppInfo.IsIwbSku)
                return;

            
            #region Conference Tab
            if (confCameraCollection.Count > 0)
            {

                var haveOneOnCanvasInstance = confCameraCollection.FirstOrDefault(x => x.InstanceActiveOnCanvas == true);
                foreach (var conCamera in confCameraCollection)
                {
                    if (haveOneOnCanvasInstance != null)
                    {
                        if (conCamera.InstanceActiveOnCanvas == true)
                            conCamera.EnabledInLibrary = true;
                        else
                            conCamera.EnabledInLibrary = false;
                    }
                    else
                    {
                        conCamera.EnabledInLibrary = true;
                    }
                }
            }
            #endregion


            #region AVDevice
            if (AVDeviceCollection.Count > 0)
            {
                var haveOneOnCanvasAVDevice = AVDeviceCollection.FirstOrDefault(x => x.InstanceActiveOnCanvas == true);
                
                foreach (var avdevice in AVDeviceCollection)
                {
                    if (haveOneOnCanvasAVDevice != null)
                    {
                        if (avdevice.InstanceActiveOnCanvas == true)
                            avdevice.EnabledInLibrary = true;
                        else
                            avdevice.EnabledInLibrary = false;
                    }
                    else
                    {
                        avdevice.EnabledInLibrary = true;
                    }
                }
            }
            #endregion
        }

        #region File Transfer Behaviors
        /// <summary>
        /// Implement server-sent file notifaction behaviors here inside of non-blocking
        /// MessageBox replacement that will allow gallery and transfer list to remain interactable
        /// </summary>
        private async void Keyboard_FileDownloadRequest(object? sender, FileDownloadRequestEventArgs e) {
            // Every exit path answers the remote side. A decline sends an empty list with copyAll
            // true; an approval sends the list with copyAll false and the path of the zip built
            // from it. The outer try/catch keeps exceptions from the dialog and zip steps inside
            // this async void handler.
            var messageBox = Locator.Current.GetService<IStandardMessageBoxService>();

            // Sends the response and returns true; a send failure is logged and shown to the user,
            // and the helper returns false.
            async Task<bool> PostApprovedFileListAsync(List<FileDownloadModel> approvedList, bool copyAll, string tempFileName = "") {
                try {
                    ServiceManager.Keyboard.PostApprovedFileList(approvedList, copyAll, tempFileName);
                    return true;
                }
                catch (Exception ex) {
                    Splat.LogHost.Default.Error(ex, "Failed to send download approval response.", "Keyboard_FileDownloadRequest");
                    if (messageBox != null) {
                        await messageBox.ShowMessageBoxAsync(
                            "Failed to send the download response.\n" + ex.Message,
                            "Reactiv Remote Connect",
                            StandardMessageBoxButton.OK,
                            StandardMessageBoxImage.Warning);
                    }
                    return false;
                }
            }

            // A request is declined with a warning when no presentation is open, when it carries
            // no files, or when the dialog services are missing.
            if (AppInfo.Instance?.CurrentPresentation == null) {
                if (messageBox != null) {
                    await messageBox.ShowMessageBoxAsync(
                        "Remote file downloads require an active workspace.",
                        "Reactiv Remote Connect",
                        StandardMessageBoxButton.OK,
                        StandardMessageBoxImage.Warning);
                }
                await PostApprovedFileListAsync(new List<FileDownloadModel>(), true);
                return;
            }
            if (e?.Files == null || e.Files.Count == 0) {
                if (messageBox != null) {
                    await messageBox.ShowMessageBoxAsync(
                        "Download request did not include any files.",
                        "Reactiv Remote Connect",
                        StandardMessageBoxButton.OK,
                        StandardMessageBoxImage.Warning);
                }
                await PostApprovedFileListAsync(new List<FileDownloadModel>(), true);
                return;
            }

            var fileDownloadViewModel = Locator.Current.GetService<FileDownloadDialogViewModel>();
            var dialogHostService = Locator.Current.GetService<IDialogHostService>();

            if (fileDownloadViewModel == null || dialogHostService == null) {
                Splat.LogHost.Default.Error("Download approval dialog service is unavailable.", "Keyboard_FileDownloadRequest");
                if (messageBox != null) {
                    await messageBox.ShowMessageBoxAsync(
                        "Unable to show the download approval dialog.",
                        "Reactiv Remote Connect",
                        StandardMessageBoxButton.OK,
                        StandardMessageBoxImage.Warning);
                }
                await PostApprovedFileListAsync(new List<FileDownloadModel>(), true);
                return;
            }

            // The dialog gets its own list holding the same entries, and AcceptRequest starts
            // false, so closing the dialog without accepting declines.
            try {
                fileDownloadViewModel.UserName = e.UserName;
                fileDownloadViewModel.FileList = new List<FileDownloadModel>(e.Files);
                fileDownloadViewModel.AcceptRequest = false;

                await dialogHostService.ShowDialogAsync<bool>(fileDownloadViewModel);

                if (fileDownloadViewModel.AcceptRequest) {
                    // The approved list is the request's own list; CompressFiles skips the entries
                    // whose Selected is false.
                    var approvedList = e.Files;
                    if (approvedList == null || approvedList.Count == 0) {
                        if (messageBox != null) {
                            await messageBox.ShowMessageBoxAsync(
                                "No files were selected for download.",
                                "Reactiv Remote Connect",
                                StandardMessageBoxButton.OK,
                                StandardMessageBoxImage.Warning);
                        }
                        await PostApprovedFileListAsync(new List<FileDownloadModel>(), true);
                        return;
                    }

                    // The archive path is a temp file name with .zip appended.
                    var zipPath = System.IO.Path.GetTempFileName() + ".zip";
                    try {
                        // 9 is the highest level SharpZipLib's SetLevel accepts.
                        var compressionLevel = 9;

                        using (var _outputStream = new ZipOutputStream(File.Create(zipPath))) {
                            _outputStream.SetLevel(compressionLevel);
                            CompressFiles(_outputStream, approvedList, string.Empty);
                            _outputStream.Finish();
                            _outputStream.Close();
                        }
                    }
                    catch (Exception ex) {
                        // A failed archive is deleted if it exists, the user is warned and the
                        // request declined.
                        Splat.LogHost.Default.Error(ex, "Failed to prepare remote download zip.", "Keyboard_FileDownloadRequest");
                        if (File.Exists(zipPath)) {
                            try {
                                File.Delete(zipPath);
                            }
                            catch (Exception deleteEx) {
                                Splat.LogHost.Default.Error(deleteEx, "Failed to delete temp download file.", "Keyboard_FileDownloadRequest");
                            }
                        }
                        if (messageBox != null) {
                            await messageBox.ShowMessageBoxAsync(
                                "Failed to prepare the download file.\n" + ex.Message,
                                "Reactiv Remote Connect",
                                StandardMessageBoxButton.OK,
                                StandardMessageBoxImage.Warning);
                        }
                        await PostApprovedFileListAsync(new List<FileDownloadModel>(), true);
                        return;
                    }

                    if (!File.Exists(zipPath)) {
                        if (messageBox != null) {
                            await messageBox.ShowMessageBoxAsync(
                                "The download file could not be created.",
                                "Reactiv Remote Connect",
                                StandardMessageBoxButton.OK,
                                StandardMessageBoxImage.Warning);
                        }
                        await PostApprovedFileListAsync(new List<FileDownloadModel>(), true);
                        return;
                    }

                    // Only a written archive reaches this line, and this is the only approving
                    // response.
                    await PostApprovedFileListAsync(approvedList, false, zipPath);
                }
                else {
                    await PostApprovedFileListAsync(new List<FileDownloadModel>(), true);
                }
            }
            catch (Exception ex) {
                Splat.LogHost.Default.Error(ex, "Failed to process download request.", "Keyboard_FileDownloadRequest");
                if (messageBox != null) {
                    await messageBox.ShowMessageBoxAsync(
                        "Failed to process the download request.\n" + ex.Message,
                        "Reactiv Remote Connect",
                        StandardMessageBoxButton.OK,
                        StandardMessageBoxImage.Warning);
                }
                await PostApprovedFileListAsync(new List<FileDownloadModel>(), true);
            }
        }

        /// <summary>
        /// Implement server-sent file upload behavior here inside of non-blocking
        /// MessageBox replacement that will allow gallery and transfer list to remain interactable
        /// </summary>
        private Dictionary<string, FileUploadDialogViewModel> UserList { get; } = new Dictionary<string, FileUploadDialogViewModel>();

        /// <summary>
        /// userListLock guards UserList, which holds the per-device upload dialogs.
        /// processedUploadFilesLock guards processedUploadFilesByIp and the sets inside it.
        /// </summary>
        private readonly object userListLock = new object();
        private readonly object processedUploadFilesLock = new object();
        /// <summary>
        /// Per-device record of imported file names, keyed by IP or "unknown" and compared
        /// case-insensitively; nothing here removes entries.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> processedUploadFilesByIp = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Writes the selected entries of a download tree into the zip. A directory with children
        /// is descended with its name and a slash added to path, so b.png inside folder A is stored
        /// as "A/b.png". Anything else is added as a file if it exists. Entries marked unselected,
        /// without a path, or outside the workspace folders are skipped, while a null Selected does
        /// not exclude an entry.
        /// </summary>
        private void CompressFiles(ZipOutputStream outputStream, List<FileDownloadModel> fileList, string path) {
            if (outputStream == null || fileList == null)
                return;

            // One 4096-byte buffer is reused for every file.
            var buffer = new byte[4096];

            foreach (var folderOrFile in fileList) {
                if (folderOrFile != null) {
                    if (folderOrFile.Selected.HasValue) {
                        if (folderOrFile.Selected == null) continue;

                        if (folderOrFile.Selected == false) continue;
                    }
                    if (string.IsNullOrWhiteSpace(folderOrFile.Path))
                        continue;

                    if (!IsInWorkspaceFolder(folderOrFile.Path))
                        continue;

                    var dirInfo = new DirectoryInfo(folderOrFile.Path);
                    if (dirInfo.Exists && folderOrFile.Children != null && folderOrFile.Children.Count > 0) {
                        CompressFiles(outputStream, folderOrFile.Children, path + dirInfo.Name + "/");
                    }
                    else {
                        var fileInfo = new FileInfo(folderOrFile.Path);
                        if (fileInfo.Exists) {
                            // Entries carry the current local time rather than the file's own
                            // time, and IsUnicodeText marks the name as UTF-8.
                            var entry = new ZipEntry(System.IO.Path.Combine(path, fileInfo.Name)) {
                                DateTime = DateTime.Now,
                                IsUnicodeText = true
                            };
                            outputStream.PutNextEntry(entry);

                            // Copies the file in buffer-sized chunks; the last read returns 0,
                            // writes nothing and ends the loop.
                            using (var fs = File.OpenRead(folderOrFile.Path)) {
                                int sourceBytes;
                                do {
                                    sourceBytes = fs.Read(buffer, 0, buffer.Length);
                                    outputStream.Write(buffer, 0, sourceBytes);
                                } while (sourceBytes > 0);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both paths are made absolute and given exactly one trailing separator before the prefix
        /// test, so a root C:\Work matches C:\Work\a.txt but not C:\Workshop\a.txt. The comparison
        /// ignores case, any exception gives false, and the loop runs over a snapshot of Folders.
        /// </summary>
        private bool IsInWorkspaceFolder(string path) {
            try {
                var folders = this.Folders;
                if (folders == null)
                    return false;

                var fullPath = System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;

                foreach (var folder in folders.ToList()) {
                    var root = folder?.AbsolutePath;
                    if (string.IsNullOrWhiteSpace(root))
                        continue;

                    var rootFull = System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                    if (fullPath.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch (Exception) {
                return false;
            }

            return false;
        }
        #endregion

        protected override void Dispose(bool disposing) {
        }
    }
}
