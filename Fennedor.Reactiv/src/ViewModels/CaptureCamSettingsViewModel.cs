/*
 * View model for a dialog that edits one capture device combo: its camera, camera mode,
 * microphone, display label and thumbnail, laid out as tabs. Available cameras come from the
 * audio/video service's change set, which is cached, sorted and bound to a list. Picking a camera
 * loads its modes and writes a new video device and mode index into the combo. ShowDialog must
 * assign the combo before the window activates, because activation wires the combo-dependent
 * subscriptions and tears them down on deactivation. Closing a new camera's dialog without saving
 * first asks for confirmation through CancelCommand.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels.Dialogs.PITCHEnterWorkspaceWizard;
using Fennedor.Services;
using DynamicData;
using DynamicData.Binding;
using DDKernel = DynamicData.Kernel;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Screen = Fennedor.Helpers.Screen;
using TextBox = System.Windows.Controls.TextBox;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Tab state is five flags (camera, modes, microphone, name, thumbnail) that the tab commands
    /// move one step at a time. Other state lives in the edited DeviceCombo, with only the mode
    /// list and selection kept on VideoModeInfo.
    /// </summary>
    public class CaptureCamSettingsViewModel : ReactiveObject, IWindowHostSessionRequired, IWindowHostCanClose, IWindowHostClosing, IWindowHostClosed, IActivatableViewModel, IDisposable, IReactiveObject<bool>
    {
        /// <summary>
        /// Owns the constructor's subscriptions, every command and VideoModeInfo. Dispose clears
        /// it, which disposes each of them.
        /// </summary>
        CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Set only by Dispose; the screenshot command checks it so it does nothing after teardown.
        /// </summary>
        bool disposed;

        /// <summary>
        /// Built from the service's video change set, keeping the same string key. FindCamera looks
        /// entries up by moniker with this key before it falls back to searching the bound list.
        /// </summary>
        DynamicData.IObservableCache<CameraInformation, string> cameraCache;
        /// <summary>
        /// Filled through Bind on the main thread, so it can lag slightly behind the cache.
        /// </summary>
        ReadOnlyObservableCollection<CameraInformation> cameraCollection;

        CameraInformation cameraCurrent;

        string customLabel = "";
        bool thumbnailSelected;
        bool labelSelected;
        bool hdmiSelected;
        bool documentCamSelected;
        /// <summary>
        /// Starts true, so a combo with no other name type shows the video-source option chosen.
        /// </summary>
        bool videoSourceSelected = true;
        bool customSelected;
        bool showCountdown;

        SpeakerDevice testSpeaker;

        /// <summary>
        /// The combo this dialog edits. ShowDialog sets it on the UI thread, and most handlers
        /// return early while it is null.
        /// </summary>
        CaptureDeviceCombo deviceCombo;
        /// <summary>
        /// Shared with ProxyTakeSnapshotInfo, which resets it to 3 and reads and writes it while a
        /// snapshot runs.
        /// </summary>
        int countdown;
        /// <summary>
        /// Re-entry guard for EnableAllModes, so overlapping calls make only one mode refresh.
        /// </summary>
        bool checking;

        public ViewModelActivator Activator { get; set; }

        public PlayerSettings PlayerSettings { get; set; }

        public IWindowHostSession Session { get; set; }

        public IAudioVideoDeviceService AVService { get; }

        public IVideoRenderService RenderService { get; }

        public ReadOnlyObservableCollection<CameraInformation> CameraCollection => cameraCollection;

        bool _IsNewCamera;
        /// <summary>
        /// Read on activation to decide whether closing needs confirmation, and by positioning to
        /// skip the anchors that look for an existing device.
        /// </summary>
        public bool IsNewCamera { get => _IsNewCamera; set => this.RaiseAndSetIfChanged(ref _IsNewCamera, value); }

        /// <summary>
        /// True only when settings exist and ask for all camera modes. A missing PlayerSettings or
        /// mode settings gives false.
        /// </summary>
        public bool ForceShowAllModes => PlayerSettings?.AVCaptureCameraModes?.ShowAllCamModes == true;

        public CameraInformation CameraCurrent { get => cameraCurrent; set => this.RaiseAndSetIfChanged(ref cameraCurrent, value); }

        public SpeakerDevice TestSpeaker { get => testSpeaker; private set => this.RaiseAndSetIfChanged(ref testSpeaker, value); }

        bool _AllowSavingSettings = true;
        /// <summary>
        /// NextTabCommand sets this back to true when the user reaches the thumbnail tab.
        /// </summary>
        public bool AllowSavingSettings { get => _AllowSavingSettings; set => this.RaiseAndSetIfChanged(ref _AllowSavingSettings, value); }

        ObservableCollection<string> _AvailableMicrophones = new ObservableCollection<string>();
        /// <summary>
        /// Entry 0 is always "None", and entry n shows MicrophoneCollection[n - 1], so list
        /// positions are offset by one from the service collection.
        /// </summary>
        public ObservableCollection<string> AvailableMicrophones { get => _AvailableMicrophones; set => this.RaiseAndSetIfChanged(ref _AvailableMicrophones, value); }

        FloatingKeyboardViewModel _FloatingKeyboardViewModel = new FloatingKeyboardViewModel();
        public FloatingKeyboardViewModel FloatingKeyboardViewModel { get => _FloatingKeyboardViewModel; set => this.RaiseAndSetIfChanged(ref _FloatingKeyboardViewModel, value); }

        bool _SaveCameraSettings;
        /// <summary>
        /// Reset to false on activation and set to true only by CloseCommand, so the caller can
        /// tell a confirmed close from a cancel.
        /// </summary>
        public bool SaveCameraSettings { get => _SaveCameraSettings; set => this.RaiseAndSetIfChanged(ref _SaveCameraSettings, value); }

        VideoModeInfo videoModeInfo;
        public VideoModeInfo VideoModeInfo { get => videoModeInfo; private set => this.RaiseAndSetIfChanged(ref videoModeInfo, value); }

        bool _CameraSelected;
        public bool CameraSelected { get => _CameraSelected; set => this.RaiseAndSetIfChanged(ref _CameraSelected, value); }

        bool _CameraModesSelected;
        public bool CameraModesSelected { get => _CameraModesSelected; set => this.RaiseAndSetIfChanged(ref _CameraModesSelected, value); }

        bool _MicrophoneSelected;
        public bool MicrophoneSelected { get => _MicrophoneSelected; set => this.RaiseAndSetIfChanged(ref _MicrophoneSelected, value); }

        /// <summary>
        /// Backed by the labelSelected field and used as the name tab's flag.
        /// </summary>
        public bool NameSelected { get => labelSelected; set => this.RaiseAndSetIfChanged(ref labelSelected, value); }

        bool _NextButtonEnabled;
        /// <summary>
        /// Recomputed from ThumbnailSelected and CameraCurrent. It is false on the last tab or when
        /// no camera is chosen.
        /// </summary>
        public bool NextButtonEnabled { get => _NextButtonEnabled; set => this.RaiseAndSetIfChanged(ref _NextButtonEnabled, value); }

        public bool ThumbnailSelected { get => thumbnailSelected; set => this.RaiseAndSetIfChanged(ref thumbnailSelected, value); }
        public string CustomLabel { get => customLabel; set => this.RaiseAndSetIfChanged(ref customLabel, value); }
        public bool HDMISelected { get => hdmiSelected; set => this.RaiseAndSetIfChanged(ref hdmiSelected, value); }
        public bool DocumentCamSelected { get => documentCamSelected; set => this.RaiseAndSetIfChanged(ref documentCamSelected, value); }
        public bool VideoSourceSelected { get => videoSourceSelected; set => this.RaiseAndSetIfChanged(ref videoSourceSelected, value); }
        public bool CustomSelected { get => customSelected; set => this.RaiseAndSetIfChanged(ref customSelected, value); }
        public bool ShowCountdown { get => showCountdown; set => this.RaiseAndSetIfChanged(ref showCountdown, value); }
        public CaptureDeviceCombo DeviceCombo { get => deviceCombo; set => this.RaiseAndSetIfChanged(ref deviceCombo, value); }
        public int Countdown { get => countdown; set => this.RaiseAndSetIfChanged(ref countdown, value); }
        int _SelectedMicrophoneIndex;
        /// <summary>
        /// Uses the AvailableMicrophones offset: 0 means no microphone, and n selects
        /// MicrophoneCollection[n - 1].
        /// </summary>
        public int SelectedMicrophoneIndex { get => _SelectedMicrophoneIndex; set => this.RaiseAndSetIfChanged(ref _SelectedMicrophoneIndex, value); }
        public double VideoScale { get; private set; }

        /// <summary>
        /// Starts true and backs CanClose. The per-close decision is made in Closing from
        /// allowWindowClose.
        /// </summary>
        BehaviorSubject<bool> canCloseWindow = new BehaviorSubject<bool>(true);
        public IObservable<bool> CanClose => canCloseWindow;

        /// <summary>
        /// Set false on activation for a new camera. Close, Cancel (on Yes) and a missing combo set
        /// it true just before closing the session.
        /// </summary>
        bool allowWindowClose = true;

        public ReactiveCommand<Unit, Unit> DeleteThumbnailImage { get; private set; }
        public ReactiveCommand<Unit, Unit> RefreshWithAllModesCommand { get; }
        public ReactiveCommand<Unit, Unit> HelpVideoCommand { get; }

        public ReactiveCommand<Unit, Unit> GetThumbnailFromFile { get; private set; }

        public ReactiveCommand<Unit, bool> GetThumbnailFromScreenshot { get; private set; }

        public ReactiveCommand<Unit, Unit> PreviousTabCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> NextTabCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> CloseCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> CancelCommand { get; }



        /// <summary>
        /// Resolves services, builds the camera list and the camera-to-mode pipeline, and creates
        /// the commands. Everything that depends on DeviceCombo waits for WhenActivated, because
        /// the combo is assigned later by ShowDialog.
        /// </summary>
        public CaptureCamSettingsViewModel()
        {
            Activator = new ViewModelActivator();

            // All three come from the Splat locator, so they are whatever the application
            // registered. AVService and RenderService are read-only afterwards.
            PlayerSettings = Locator.Current.GetService<PlayerSettings>();
            AVService = Locator.Current.GetService<IAudioVideoDeviceService>();
            RenderService = Locator.Current.GetService<IVideoRenderService>();

            // Created once and tied to disposables. Later steps clear and refill it rather than
            // replacing it.
            VideoModeInfo = new VideoModeInfo().DisposeWith(disposables);

            VideoDeviceFormatSettings formatSettings = this.PlayerSettings?.AVCaptureCameraModes;
            if (formatSettings != null)
            {
                // The stored mode settings are pushed into the prefilter first. When they ask for
                // all modes, the frame-rate filter is cleared so nothing is hidden.
                VideoModeInfo.PreFilter.UpdateSettings(formatSettings);

                if (formatSettings.ShowAllCamModes)
                {
                    VideoModeInfo.SelectedFps = null;
                    VideoModeInfo.ShowAllModes();
                }
            }

            if (AVService?.VideoChangeSet == null)
            {
                LogHost.Default.Error("AVService.VideoChangeSet is null. No video devices available.");
            }

            // Each device becomes a CameraInformation carrying its Id, Moniker and Name. The cache
            // follows device additions and removals from the service.
            cameraCache = AVService.VideoChangeSet.Transform(device => new CameraInformation(device.Id, device.Moniker, device.Name)).AsObservableCache();

            // Kept for WhenActivated, which uses count changes to retry matching the combo's
            // camera once devices appear.
            var cameraCountChangedObs = cameraCache.CountChanged;
            // Sorted by name and then by moniker, so two devices with the same name keep a stable
            // order. The result is bound on the main thread because the UI reads cameraCollection.
            cameraCache.Connect()
                .Sort(SortExpressionComparer<CameraInformation>.Ascending(c => c.Name).ThenByAscending(c => c.Moniker))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Bind(out cameraCollection)
                .Subscribe()
                .DisposeWith(disposables);

            // Also used on activation, combined with the camera count, to notice when no camera is
            // chosen.
            var cameraCurrentObs = this.WhenAnyValue(x => x.CameraCurrent);

            // Each change of CameraCurrent arrives paired with the one before it: Item1 is the
            // previous camera and Item2 the current one. A non-null current camera loads its modes
            // and writes a new video device into the combo. A null one empties the mode list.
            cameraCurrentObs.PairWithPrevious((a, b) => (a, b)).ObserveOn(RxApp.MainThreadScheduler).Subscribe(async x =>
            {
                if (x.Item2 != null)
                {
                    // With no combo to edit there is nothing to configure, so the dialog closes
                    // with a true result.
                    if (DeviceCombo == null)
                    {
                        allowWindowClose = true;
                        Session.Close(true);
                        return;
                    }

                    if (PlayerSettings.AVCaptureCameraModes == null)
                    {
                        LogHost.Default.Error("PlayerSettings.AVCaptureCameraModes was null!");
                    }

                    // Awaited before Modes and DefaultMode are read below, so they describe the
                    // newly selected camera.
                    await x.Item2.LoadModeSettingsWithRetriesAsync(1280, 720, PlayerSettings.AVCaptureCameraModes, 20, 250);

                    int defaultModeIndex;
                    // Switching from another camera always uses the new camera's default mode. On
                    // the first selection, the combo's saved ModeIndex is kept when it is in
                    // range. Example: a saved index of 5 against 3 modes is out of range, so
                    // DefaultMode.Index is used, and a missing saved index (-1) does the same.
                    if (x.Item1 != null)
                    {
                        defaultModeIndex = x.Item2.DefaultMode.Index;
                    }
                    else
                    {
                        defaultModeIndex = DeviceCombo?.Video?.ModeIndex ?? -1;

                        if (x.Item2.Modes == null)
                        {
                            LogHost.Default.Error("x.current.Modes is null!");
                        }

                        if (defaultModeIndex < 0 || defaultModeIndex >= x.Item2.Modes.Count)
                        {
                            if (x.Item2.DefaultMode == null)
                            {
                                LogHost.Default.Error("x.current.DefaultMode was null! -> x.current here is type - CamerInformation");
                            }
                            defaultModeIndex = x.Item2.DefaultMode.Index;
                        }
                    }

                    // The label follows the camera only while it is empty or still equals the
                    // previous camera's name. Example: moving from "Cam A" to "Cam B" with label
                    // "Cam A" gives "Cam B", while a typed label such as "Lectern" is kept.
                    if (string.IsNullOrWhiteSpace(CustomLabel) || string.Equals(CustomLabel, x.Item1?.Name))
                    {
                        CustomLabel = x.Item2.Name;
                    }

                    if (DeviceCombo == null)
                    {
                        LogHost.Default.Error("DeviceCombo was null!");
                    }

                    // The combo gets a fresh video device for the chosen camera on every switch.
                    // Mode, image and snapshot calls later go through DeviceCombo.Video.
                    DeviceCombo.Video = new VideoDevice(AVService, x.Item2.Id, x.Item2.Moniker, x.Item2.Name);

                    // The previous camera's modes are dropped first, so the list and the default lookup hold only this camera's.
                    VideoModeInfo.ClearModes();
                    VideoModeInfo.AddModeRange(x.Item2.Modes);



                    //Select a default (or the chosen) camera mode.
                    var defaultCamMode = VideoModeInfo.FindCameraMode(defaultModeIndex < 0 ? 0 : defaultModeIndex);
                    // A negative index is looked up as 0. When a mode is found, the combo's
                    // ModeIndex, the frame rate and both previous and selected mode are set
                    // together, so the list shows it selected. PreviousMode is also what later
                    // edits watch to update ModeIndex.
                    if (defaultCamMode != null)
                    {
                        DeviceCombo.Video.ModeIndex = defaultCamMode.Index;
                        VideoModeInfo.SelectedFps = defaultCamMode.FrameRate;
                        VideoModeInfo.PreviousMode = defaultCamMode;
                        VideoModeInfo.SelectedMode = defaultCamMode;
                    }
                }
                else
                {
                    // No camera means no valid modes, so the list and all mode selections are
                    // cleared together.
                    VideoModeInfo.ClearModes();
                    VideoModeInfo.PreviousMode = null;
                    VideoModeInfo.SelectedFps = null;
                    VideoModeInfo.SelectedMode = null;
                }
            }).DisposeWith(disposables);

            // Runs EnableAllModes, which reloads the current camera with every mode shown.
            RefreshWithAllModesCommand = ReactiveCommand.CreateFromTask(EnableAllModes).DisposeWith(disposables);

            // Runs on the UI thread and opens the help page for audio/video device setup through
            // the web help service.
            HelpVideoCommand = ReactiveCommand.CreateFromTask(() => UIThreadHelper.RunAsync(async () =>
            {
                var webLaunchService = Locator.Current.GetService<Fennedor.Reactiv.Services.WebHelpLaunchService>();
                await webLaunchService.ShowHelp(WebpageTutorialURLs.AVDeviceSetup);
            })).DisposeWith(disposables);

            // Lets the user pick an image or video file as the combo's thumbnail. It does nothing
            // without a combo or when the picker returns no path, and it logs any exception
            // instead of passing it on.
            GetThumbnailFromFile = ReactiveCommand.CreateFromTask(async () =>
            {
                if (DeviceCombo == null)
                {
                    return;
                }

                try
                {
                    var locationHelper = new LocationsHelper();
                    // The remembered folder is saved back only when the stored locations loaded,
                    // so a failed load is not written over.
                    var loaded = await locationHelper.Load();

                    var filePath = await FileExplorer.SelectFileAsync(this, locationHelper.LastThumbnailFolder, FileMasks.ImagesAndVideos, NonTranslatedStrings.SelectMedia);
                    if (string.IsNullOrWhiteSpace(filePath))
                    {
                        return;
                    }

                    if (loaded)
                    {
                        // The chosen file path is stored as the last thumbnail folder and is the
                        // start point next time.
                        locationHelper.LastThumbnailFolder = filePath;
                        await locationHelper.Save();
                    }

                    var videoDevice = DeviceCombo?.Video?.Device;
                    if (videoDevice == null)
                    {
                        LogHost.Default.Error("DeviceCombo.Video.Device is null. (CaptureCamSettingsViewModel.GetThumbnailFromFile)");
                    }
                    else if (ReactivSuite.IsImageFile(filePath))
                    {
                        if (!await videoDevice.SetImage(filePath))
                        {
                            await Locator.Current.GetService<Fennedor.Services.IStandardMessageBoxService>()?.ShowMessageBoxAsync(
                                 LocalizationProviderHelper.GetLocalizedValue<string>("ErrorWhileSaving"),
                                 LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"),
                                 Fennedor.Services.StandardMessageBoxButton.OK, Fennedor.Services.StandardMessageBoxImage.Error);
                            return;
                        }
                    }
                    else if (ReactivSuite.IsVideoFile(filePath))
                    {
                        if (!await videoDevice.SetVideo(filePath))
                        {
                            await Locator.Current.GetService<Fennedor.Services.IStandardMessageBoxService>()?.ShowMessageBoxAsync(
                                 LocalizationProviderHelper.GetLocalizedValue<string>("ErrorWhileSaving"),
                                 LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"),
                                 Fennedor.Services.StandardMessageBoxButton.OK, Fennedor.Services.StandardMessageBoxImage.Error);
                            return;
                        }
                    }
                    else
                    {
                        await Locator.Current.GetService<Fennedor.Services.IStandardMessageBoxService>()?.ShowMessageBoxAsync(
                             LocalizationProviderHelper.GetLocalizedValue<string>("SelectedFileFormatNotSupported"),
                             LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"),
                             Fennedor.Services.StandardMessageBoxButton.OK, Fennedor.Services.StandardMessageBoxImage.Error);
                    }
                }
                catch (Exception e)
                {
                    LogHost.Default.Error(e, e.Message);
                }
            }).DisposeWith(disposables);

            // Captures a thumbnail from the live camera and returns whether the snapshot
            // succeeded. Each missing piece (disposed view model, no video, no device, failed mode
            // query, no mode) returns false before any snapshot starts.
            GetThumbnailFromScreenshot = ReactiveCommand.CreateFromTask<bool>(async () =>
            {
                if (disposed)
                {
                    return false;
                }

                var videoDevice = DeviceCombo.Video;
                if (videoDevice == null)
                {
                    return false;
                }

                var device = videoDevice.Device;
                if (device == null)
                {
                    return false;
                }

                // Modes are asked for by the video device's moniker, so the list matches the
                // device now in the combo.
                var modes = await RenderService.GetCameraRenderingModesAsync(videoDevice.Moniker);
                if (!modes.Successful || modes.Modes == null)
                {
                    LogHost.Default.Error("Failed to retrieve camera rendering modes or modes are null. (CaptureCamSettingsViewModel lin 354)");
                }

                if (!modes.Successful)
                {
                    return false;
                }

                VideoRenderCameraMode mode;
                // The combo's ModeIndex is used when it indexes the returned list. Otherwise the
                // render service picks a default mode from the stored mode settings and default
                // frame rate, and a failed lookup returns false.
                if (videoDevice.ModeIndex >= 0 && videoDevice.ModeIndex < modes.Modes.Count)
                {
                    mode = modes.Modes[videoDevice.ModeIndex];
                }
                else
                {
                    var defaultMode = await RenderService.GetCameraRenderingDefaultModeAsync(videoDevice.Moniker, PlayerSettings.AVCaptureCameraModes, 1920, 1080, PlayerSettings.AVCaptureCameraModes.DefaultFPS);
                    if (defaultMode.Failed)
                    {
                        return false;
                    }

                    mode = defaultMode.DefaultMode;
                }

                if (mode == null)
                {
                    return false;
                }

                // The proxy links the snapshot to this view model's countdown and the device's
                // snapshot fields. Its constructor resets Countdown to 3 before the snapshot runs.
                var answer = await device.TakeSnapshotCommand.Execute(new ProxyTakeSnapshotInfo(this, mode));

                // Results are delivered on the main thread, so bound UI can react to the returned
                // flag directly.
                return answer;
            }, outputScheduler: RxApp.MainThreadScheduler).DisposeWith(disposables);

            // Asks the current device to reset its image. The null-conditional chain skips the
            // call when there is no combo, video or device.
            DeleteThumbnailImage = ReactiveCommand.CreateFromTask(async () =>
            {
                await DeviceCombo?.Video?.Device?.ResetImage();
            }).DisposeWith(disposables);

            // Moves back one tab in the order thumbnail, name, microphone, modes, camera. Only the
            // first flag that is set is handled, so one call moves one step, and on the camera tab
            // it does nothing.
            PreviousTabCommand = ReactiveCommand.Create(() =>
            {
                if (ThumbnailSelected)
                {
                    ThumbnailSelected = false;
                    NameSelected = true;
                }
                else if (NameSelected)
                {
                    NameSelected = false;
                    MicrophoneSelected = true;
                }
                else if (MicrophoneSelected)
                {
                    MicrophoneSelected = false;
                    CameraModesSelected = true;
                }
                else if (CameraModesSelected)
                {
                    CameraModesSelected = false;
                    CameraSelected = true;
                }
            }).DisposeWith(disposables);

            // Moves forward one tab in the order camera, modes, microphone, name, thumbnail.
            // Reaching the thumbnail tab also turns saving back on. On the thumbnail tab it does
            // nothing.
            NextTabCommand = ReactiveCommand.Create(() =>
            {
                if (CameraSelected)
                {
                    CameraSelected = false;
                    CameraModesSelected = true;
                }
                else if (CameraModesSelected)
                {
                    CameraModesSelected = false;
                    MicrophoneSelected = true;
                }
                else if (MicrophoneSelected)
                {
                    MicrophoneSelected = false;
                    NameSelected = true;
                }
                else if (NameSelected)
                {
                    NameSelected = false;
                    ThumbnailSelected = true;
                    AllowSavingSettings = true;
                }
            }).DisposeWith(disposables);

            // The confirmed close: it allows the close, marks the settings for saving, then closes
            // the session.
            CloseCommand = ReactiveCommand.Create(() =>
            {
                allowWindowClose = true;
                SaveCameraSettings = true;
                Session.Close();
            }).DisposeWith(disposables);

            // Asks the user to confirm discarding changes. Only Yes allows the close and closes
            // the session with a false result. No leaves allowWindowClose as it was, so the window
            // stays open.
            CancelCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                var result = await Locator.Current.GetService<Fennedor.Services.IStandardMessageBoxService>()
                .ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure"),
                    LocalizationProviderHelper.GetLocalizedValue<string>("DiscardChanges"), StandardMessageBoxButton.YesNo, true);
                if (result == StandardMessageBoxResult.Yes)
                {
                    allowWindowClose = true;
                    Session.Close(false);
                }
            }).DisposeWith(disposables);

            // Follows the service's default speaker on the main thread so the test speaker stays
            // current.
            AVService?.WhenAnyValue(x => x.DefaultSpeaker).ObserveOn(RxApp.MainThreadScheduler).Subscribe(s =>
            {
                TestSpeaker = s;
            }).DisposeWith(disposables);

            // Next is enabled only when a camera is chosen and the thumbnail tab, the last one, is
            // not showing.
            this.WhenAnyValue(x => x.ThumbnailSelected, x => x.CameraCurrent).ObserveOn(RxApp.MainThreadScheduler).Subscribe(x =>
            {
                NextButtonEnabled = !x.Item1 && x.Item2 != null;
            }).DisposeWith(disposables);

            // Runs each time the view activates: it resets the tabs to the camera tab, rebuilds
            // the microphone list and wires the combo handlers. All of these subscriptions go into
            // waDisposables and end on deactivation.
            this.WhenActivated(waDisposables =>
            {
                CameraSelected = true;
                MicrophoneSelected = false;
                NameSelected = false;
                ThumbnailSelected = false;
                SaveCameraSettings = false;
                // A new camera starts with closing blocked, so a plain window close goes through
                // the discard prompt in Closing.
                allowWindowClose = !IsNewCamera;

                // Rebuilds the microphone names whenever the service's collection is replaced. A
                // null collection leaves the current list as it is.
                this.WhenAnyValue(x => x.AVService.MicrophoneCollection).Subscribe(micCollection =>
                {
                    if (micCollection == null)
                    {
                        return;
                    }

                    // Saved before the list is cleared and refilled, then restored below if it
                    // still fits the new list.
                    int selectedIndex = SelectedMicrophoneIndex;

                    if (AvailableMicrophones == null)
                    {
                        LogHost.Default.Error("AvailableMicrophones was null!");
                    }

                    AvailableMicrophones.Clear();
                    AvailableMicrophones.Add("None");

                    foreach (var microphone in micCollection)
                    {
                        // A short suffix tells apart microphones that share a display name. It is
                        // the first three bytes of the SHA-1 of the moniker as six uppercase hex
                        // digits, and a null moniker hashes as an empty string.
                        var id = microphone.Moniker ?? string.Empty;
                        var hash = string.Empty;
                        try
                        {
                            using (var sha1 = SHA1.Create())
                            {
                                var bytes = Encoding.UTF8.GetBytes(id);
                                var hashBytes = sha1.ComputeHash(bytes);
                                var sb = new StringBuilder(capacity: 6);
                                for (int i = 0; i < 3 && i < hashBytes.Length; i++)
                                    sb.Append(hashBytes[i].ToString("X2"));
                                hash = sb.ToString();
                            }
                        }
                        catch { hash = string.Empty; }

                        // If hashing fails the suffix is empty and only the display name is shown.
                        var display = string.IsNullOrEmpty(hash)
                            ? microphone.DisplayName
                            : $"{microphone.DisplayName} ({hash})";

                        AvailableMicrophones.Add(display);
                    }

                    // The saved index is kept when it still fits. Example: with "None" plus two
                    // microphones the count is 3, so a saved 2 stays and a saved 5 falls back to 0
                    // (None).
                    SelectedMicrophoneIndex = selectedIndex < 0 || selectedIndex >= AvailableMicrophones.Count
                                              ? 0
                                              : selectedIndex;
                }).DisposeWith(waDisposables);

                // Everything below needs the combo. Without one, the camera is cleared, which the
                // camera pipeline treats as no selection.
                if (DeviceCombo != null)
                {
                    var vid = DeviceCombo.Video;

                    // Matches the combo's stored video to a known camera by moniker and then by
                    // name. Setting CameraCurrent runs the camera pipeline, which loads that
                    // camera's modes.
                    CameraCurrent = vid != null ? FindCamera(vid.Moniker, vid.Name) : null;

                    // While no camera is matched, each change in the camera count retries the
                    // match. Throttling by 500 ms waits for a burst of device changes to settle
                    // before searching again.
                    cameraCountChangedObs.CombineLatest(cameraCurrentObs, (a, b) => (a, b)).Where(x => x.Item2 == null).Throttle(TimeSpan.FromMilliseconds(500))
                        .ObserveOn(RxApp.MainThreadScheduler).Subscribe(_ =>
                        {
                            CameraCurrent = vid != null ? FindCamera(vid.Moniker, vid.Name) : null;
                        }).DisposeWith(waDisposables);

                    CameraSelected = true;
                    MicrophoneSelected = false;
                    NameSelected = false;
                    ThumbnailSelected = false;

                    // The stored name type chooses the matching option. Only the custom case also
                    // copies the combo's stored name into the label.
                    switch (DeviceCombo.NameType)
                    {
                        case CapCamNameType.HDMIInput:
                            HDMISelected = true;
                            break;
                        case CapCamNameType.DocumentCamera:
                            DocumentCamSelected = true;
                            break;
                        case CapCamNameType.VideoSource:
                            VideoSourceSelected = true;
                            break;
                        default:
                            CustomSelected = true;
                            CustomLabel = DeviceCombo.Name;
                            break;
                    }

                    // When the device name arrives or changes, it fills the label only if the
                    // label is still empty.
                    DeviceCombo.WhenAnyValue(x => x.Video.Device.Name).Subscribe(x =>
                    {
                        if (string.IsNullOrWhiteSpace(CustomLabel))
                        {
                            CustomLabel = x;
                        }
                    }).DisposeWith(waDisposables);

                    // Clearing the label refills it with the device name whenever one is known, so
                    // the label does not stay blank while a name is available.
                    this.WhenAnyValue(x => x.CustomLabel).Subscribe(x =>
                    {
                        if (string.IsNullOrWhiteSpace(x) && DeviceCombo.Video != null && DeviceCombo.Video.Device != null && !string.IsNullOrWhiteSpace(DeviceCombo.Video.Device.Name))
                        {
                            CustomLabel = DeviceCombo.Video.Device.Name;
                        }
                    }).DisposeWith(waDisposables);

                    // Each option below writes its own name type into the combo when it becomes
                    // true. Becoming false writes nothing, because the newly chosen option writes
                    // its own type.
                    this.WhenAnyValue(x => x.HDMISelected).Subscribe(x =>
                    {
                        if (DeviceCombo == null)
                        {
                            return;
                        }

                        if (x)
                        {
                            DeviceCombo.NameType = CapCamNameType.HDMIInput;
                        }
                    }).DisposeWith(waDisposables);

                    this.WhenAnyValue(x => x.DocumentCamSelected).Subscribe(x =>
                    {
                        if (DeviceCombo == null)
                        {
                            return;
                        }

                        if (x)
                        {
                            DeviceCombo.NameType = CapCamNameType.DocumentCamera;
                        }
                    }).DisposeWith(waDisposables);

                    this.WhenAnyValue(x => x.VideoSourceSelected).Subscribe(x =>
                    {
                        if (DeviceCombo == null)
                        {
                            return;
                        }

                        if (x)
                        {
                            DeviceCombo.NameType = CapCamNameType.VideoSource;
                        }
                    }).DisposeWith(waDisposables);

                    // Choosing custom also copies the current label into the combo's name at once.
                    // The label handler below keeps it in step afterwards.
                    this.WhenAnyValue(x => x.CustomSelected).Subscribe(x =>
                    {
                        if (DeviceCombo == null)
                        {
                            return;
                        }

                        if (x)
                        {
                            DeviceCombo.NameType = CapCamNameType.Custom;
                            DeviceCombo.Name = CustomLabel;
                        }
                    }).DisposeWith(waDisposables);

                    // The label reaches the combo's name only while the custom option is chosen.
                    this.WhenAnyValue(x => x.CustomLabel).Subscribe(x =>
                    {
                        if (DeviceCombo == null)
                        {
                            return;
                        }

                        if (CustomSelected)
                        {
                            DeviceCombo.Name = x;
                        }
                    }).DisposeWith(waDisposables);

                    // Turns the list index into the combo's microphone: index n builds a device
                    // from MicrophoneCollection[n - 1], and 0 or less sets none. A negative index
                    // is also reset to 0.
                    this.WhenAnyValue(x => x.SelectedMicrophoneIndex).Subscribe(index =>
                    {
                        if (DeviceCombo != null)
                        {
                            if (index > 0)
                            {
                                if (AVService?.MicrophoneCollection == null)
                                {
                                    LogHost.Default.Error("AVService.MicrophoneCollection is null.");
                                }

                                var microphone = AVService.MicrophoneCollection[index - 1];
                                DeviceCombo.Microphone = new MicrophoneDevice(microphone.Id, microphone.Moniker, microphone.Name);
                            }
                            else
                            {
                                DeviceCombo.Microphone = null;
                                SelectedMicrophoneIndex = 0;
                            }
                        }
                    }).DisposeWith(waDisposables);

                    // Edits to the previous mode flow into the combo's ModeIndex. Null modes are
                    // filtered out first, and Skip(1) then drops the first non-null mode seen
                    // after subscribing.
                    VideoModeInfo.WhenAnyValue(x => x.PreviousMode).Where(mode => mode != null).ObserveOn(RxApp.MainThreadScheduler).Skip(1).Subscribe(mode =>
                    {
                        if (DeviceCombo == null)
                        {
                            return;
                        }

                        DeviceCombo.Video.ModeIndex = mode.Index;
                    }).DisposeWith(waDisposables);
                }
                else
                {
                    CameraCurrent = null;
                }

                // On deactivation the camera is cleared, which empties the mode list, and the
                // label is reset, so the next activation starts fresh.
                Disposable.Create(() =>
                {
                    CameraCurrent = null;
                    CustomLabel = "";
                }).DisposeWith(waDisposables);
            });
        }

        /// <summary>
        /// Sets the microphone index from a combo by matching its microphone Id against the service
        /// collection. A match at position i gives index i + 1 because of the "None" entry. No
        /// microphone or no match gives 0.
        /// </summary>
        public void SetSelectedAudioVideoIndex(CaptureDeviceCombo deviceCombo)
        {
            bool micSetNone = true;

            if (deviceCombo?.Microphone != null)
            {
                for (int i = 0; i < AVService.MicrophoneCollection.Count; i++)
                {
                    if (deviceCombo.Microphone.Id == AVService.MicrophoneCollection[i].Id)
                    {
                        SelectedMicrophoneIndex = i + 1;
                        micSetNone = false;
                        break;
                    }
                }
            }

            if (micSetNone)
            {
                SelectedMicrophoneIndex = 0;
            }
        }

        /// <summary>
        /// Makes the current camera show all modes. CameraCurrent is set to null and then restored,
        /// because setting the same value again would raise no change. Going through null makes the
        /// camera pipeline reload the modes. The work runs on a pool thread, and the checking flag
        /// drops overlapping calls.
        /// </summary>
        public Task EnableAllModes()
        {
            return Task.Run(() =>
            {
                if (checking)
                {
                    return;
                }

                checking = true;

                try
                {
                    var current = CameraCurrent;
                    CameraCurrent = null;
                    VideoModeInfo.SelectedFps = null;
                    VideoModeInfo.ShowAllModes();
                    // Written back into the player settings, so later dialogs also start with all
                    // modes shown.
                    PlayerSettings.AVCaptureCameraModes.ShowAllCamModes = true;
                    CameraCurrent = current;
                }
                finally
                {
                    checking = false;
                }
            });
        }

        /// <summary>
        /// Looks up a camera by moniker alone, with no name fallback.
        /// </summary>
        public CameraInformation FindCamera(string moniker)
        {
            return FindCamera(moniker, null);
        }

        /// <summary>
        /// Finds a camera in three steps: a cache lookup with the moniker as key, then a
        /// case-insensitive moniker match in the bound list, then a case-insensitive name match. It
        /// returns null when nothing matches, when both inputs are blank, or when a lookup throws.
        /// </summary>
        public CameraInformation FindCamera(string moniker, string name)
        {
            try
            {
                if (cameraCache != null && !string.IsNullOrWhiteSpace(moniker))
                {
                    DDKernel.Optional<CameraInformation> cachedCamera = cameraCache.Lookup(moniker);
                    if (cachedCamera.HasValue)
                    {
                        return cachedCamera.Value;
                    }
                }

                if (cameraCollection != null && !string.IsNullOrWhiteSpace(moniker))
                {
                    var foundByMoniker = cameraCollection.FirstOrDefault(x => string.Equals(x.Moniker, moniker, StringComparison.OrdinalIgnoreCase));
                    if (foundByMoniker != null)
                    {
                        return foundByMoniker;
                    }
                }

                if (cameraCollection != null && !string.IsNullOrWhiteSpace(name))
                {
                    var foundByName = cameraCollection.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (foundByName != null)
                    {
                        return foundByName;
                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Passed to a device's snapshot command. It carries the chosen mode and forwards countdown
        /// and snapshot properties to the owning view model and its current device, so the
        /// snapshot's results land on the combo's device.
        /// </summary>
        internal class ProxyTakeSnapshotInfo : ReactiveObject, ITakeSnapshotInfo
        {
            CaptureCamSettingsViewModel This;

            public ProxyTakeSnapshotInfo(CaptureCamSettingsViewModel vm, VideoRenderCameraMode mode)
            {
                This = vm;
                this.Mode = mode;

                // Each snapshot starts its countdown from 3, written to the view model so the
                // bound UI shows it.
                This.Countdown = 3;
            }

            public VideoRenderCameraMode Mode { get; }

            /// <summary>
            /// Read from the combo at the moment it is used, not captured when the proxy is built.
            /// </summary>
            public string ComboId => This.DeviceCombo.Video.Id;

            public bool ShowCountdown
            {
                get { return This.ShowCountdown; }
                set { This.ShowCountdown = value; }
            }

            public int Countdown
            {
                get { return This.Countdown; }
                set { This.Countdown = value; }
            }

            public bool HasSnapshotImage
            {
                get { return This.DeviceCombo.Video.Device.HasSnapshotImage; }
                set { This.DeviceCombo.Video.Device.HasSnapshotImage = value; }
            }

            public System.Windows.Controls.Image SnapshotImage
            {
                get { return This.DeviceCombo.Video.Device.SnapshotImage; }
                set { This.DeviceCombo.Video.Device.SnapshotImage = value; }
            }

            public bool HasSnapshotVideo
            {
                get { return This.DeviceCombo.Video.Device.HasSnapshotVideo; }
                set { This.DeviceCombo.Video.Device.HasSnapshotVideo = value; }
            }

            public string SnapshotVideoPath
            {
                get { return This.DeviceCombo.Video.Device.SnapshotVideoPath; }
                set { This.DeviceCombo.Video.Device.SnapshotVideoPath = value; }
            }
        }

        /// <summary>
        /// Opens this view model as a modal window for a combo and returns the dialog result, or
        /// false if showing it throws. The combo is assigned and the window placed on the UI thread
        /// before the window host activates the view model, because activation reads DeviceCombo.
        /// </summary>
        public Task<bool> ShowDialog(ReactiveObject ownerViewModel, CaptureDeviceCombo combo)
        {
            return Task.Run(async () =>
            {
                var settings = new WindowHostSettings()
                {
                    ShowMaxRestoreButton = false,
                    ShowMinButton = false,
                    ShowFullScreenButton = false,
                    EnableEnhancedTouch = false,
                    Width = 950,
                    Height = 650,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    UseAbsoluteScreenPositioning = true
                };

                UIThreadHelper.Run(() =>
                {
                    DeviceCombo = combo;

                    // The fixed 950 by 650 size is passed along so the window can be placed beside
                    // the element that opened it.
                    PositionDialogNearCaller(ownerViewModel, combo, IsNewCamera, settings, settings.Width, settings.Height);
                });

                bool answer = false;

                try
                {
                    var windowService = Locator.Current.GetService<IWindowHostService>();
                    answer = await windowService.ShowDialogAsync<bool>(settings, ownerViewModel, this);
                }
                catch (Exception e)
                {
                    LogHost.Default.Error(e, e.Message);
                    answer = false;
                }

                return answer;
            });
        }

        /// <summary>
        /// Looks for the on-screen element that opened the dialog and places the window next to it.
        /// The first match wins, in this order: the conference camera settings button, the owner's
        /// settings button for this combo, a list item showing this combo, a device-select button
        /// for it, then an add button. With no match or on any error, the settings keep their
        /// default position.
        /// </summary>
        static void PositionDialogNearCaller(ReactiveObject ownerViewModel, CaptureDeviceCombo combo, bool isNewCamera, WindowHostSettings settings, double width, double height)
        {
            try
            {
                var mainWindow = System.Windows.Application.Current.MainWindow;
                if (mainWindow == null)
                {
                    return;
                }

                // Placement stops when the main window is not on a known screen.
                if (Screen.FromVisual(mainWindow) == null)
                {
                    return;
                }

                FrameworkElement anchorElement = null;

                // A webcam connection owner anchors to its visible button named
                // ConfCamSettingsBtn.
                if (ownerViewModel is WebcamConnectionViewModel)
                {
                    foreach (var fe in mainWindow.FindVisualChildren<FrameworkElement>())
                    {
                        if (fe.Name == "ConfCamSettingsBtn")
                        {
                            if (fe is Button b && b.IsVisible)
                            {
                                anchorElement = b;
                                break;
                            }
                        }
                    }
                }

                // For an existing device owned by a combo, the anchor is a visible button in any
                // window whose data context is that owner, whose command is its open-settings
                // command, and whose parameter is a combo with the same Id, compared
                // case-insensitively.
                if (anchorElement == null && !isNewCamera && combo != null)
                {
                    if (ownerViewModel is CaptureDeviceCombo cd)
                    {
                        foreach (Window w in System.Windows.Application.Current.Windows)
                        {
                            if (w == null)
                            {
                                continue;
                            }

                            foreach (var b in w.FindVisualChildren<Button>())
                            {
                                if (!b.IsVisible)
                                {
                                    continue;
                                }

                                if (b.DataContext != ownerViewModel)
                                {
                                    continue;
                                }

                                if (ReferenceEquals(b.Command, cd.OpenCapCamSettings))
                                {
                                    if (b.CommandParameter is CaptureDeviceCombo settingsCombo &&
                                        string.Equals(settingsCombo.Id, combo.Id, StringComparison.OrdinalIgnoreCase))
                                    {
                                        anchorElement = b;
                                        Screen.FromVisual(w);
                                        break;
                                    }
                                }
                            }

                            if (anchorElement != null)
                            {
                                break;

                            }

                        }
                    }
                }

                // Next, list items showing this combo are tried in each window. A selected item is
                // preferred, and if none is selected any visible item for the combo is taken.
                if (anchorElement == null && !isNewCamera && combo != null)
                {
                    foreach (Window w in System.Windows.Application.Current.Windows)
                    {
                        if (w == null) continue;

                        var listViewItems = w.FindVisualChildren<ListViewItem>();

                        foreach (var li in listViewItems)
                        {
                            if (!li.IsSelected) continue;

                            if (li.DataContext is CaptureDeviceCombo lm && lm.Id == combo.Id && li.IsVisible)
                            {
                                anchorElement = li;
                                Screen.FromVisual(w);
                                break;
                            }
                        }

                        if (anchorElement == null)
                        {
                            foreach (var li in listViewItems)
                            {
                                if (li.DataContext is CaptureDeviceCombo lm && lm.Id == combo.Id && li.IsVisible)
                                {
                                    anchorElement = li;
                                    Screen.FromVisual(w);
                                    break;
                                }
                            }
                        }

                        if (anchorElement != null)
                        {
                            break;
                        }
                    }
                }

                // For a device-select owner, the anchor is a visible button bound to its
                // open-device-settings command whose thumbnail connection id appears within the
                // combo Id, case-insensitively.
                if (anchorElement == null && !isNewCamera && combo != null)
                {
                    if (ownerViewModel is Dialogs.PITCHEnterWorkspaceWizard.DeviceSelectViewModel dvm)
                    {
                        foreach (Window w in System.Windows.Application.Current.Windows)
                        {
                            if (w == null) continue;

                            foreach (var b in w.FindVisualChildren<Button>())
                            {
                                if (!b.IsVisible) continue;

                                if (!ReferenceEquals(b.Command, dvm.OpenAVDeviceSettings)) continue;

                                if (b.CommandParameter is Fennedor.Reactiv.ViewModels.BaseThumbnailViewModel thumb)
                                {
                                    if (!string.IsNullOrWhiteSpace(thumb.ConnectionId) && !string.IsNullOrWhiteSpace(combo.Id))
                                    {
                                        if (combo.Id.IndexOf(thumb.ConnectionId, StringComparison.OrdinalIgnoreCase) >= 0)
                                        {
                                            anchorElement = b;
                                            Screen.FromVisual(w);
                                            break;
                                        }
                                    }
                                }
                            }
                            if (anchorElement != null)
                            {
                                break;
                            }
                        }
                    }
                }

                // Last, an add button of the owner is tried; this step also runs for new cameras.
                // Known owner types give the exact add command to match. Other owners match any of
                // their buttons whose text, upper-cased, contains ADD.
                if (anchorElement == null && ownerViewModel != null)
                {
                    ICommand expectedAddCommand = null;

                    if (ownerViewModel is CaptureDeviceSettingsViewModel vm)
                    {
                        expectedAddCommand = vm.AddNewDevice;
                    }
                    else if (ownerViewModel is Dialogs.PITCHEnterWorkspaceWizard.DeviceSelectViewModel selVm)
                    {
                        expectedAddCommand = selVm.AddDevice;
                    }
                    else if (ownerViewModel is CaptureDeviceCombo deviceCombo)
                    {
                        expectedAddCommand = deviceCombo.AddDeviceCommand;
                    }

                    foreach (Window w in System.Windows.Application.Current.Windows)
                    {
                        if (w == null) continue;

                        foreach (var b in w.FindVisualChildren<Button>())
                        {
                            if (!b.IsVisible) continue;

                            if (expectedAddCommand != null && b.DataContext == ownerViewModel && ReferenceEquals(b.Command, expectedAddCommand))
                            {
                                anchorElement = b;
                                Screen.FromVisual(w);
                                break;
                            }

                            if (expectedAddCommand == null && b.DataContext == ownerViewModel)
                            {
                                foreach (var tb in b.FindVisualChildren<TextBlock>())
                                {
                                    if (tb.Text == null) continue;
                                    if (tb.Text.Contains("ADDNEW") || tb.Text.ToUpperInvariant().Contains("ADD"))
                                    {
                                        anchorElement = b;
                                        Screen.FromVisual(w);
                                        break;
                                    }
                                }
                                if (anchorElement != null) break;
                            }
                        }
                        if (anchorElement != null) break;
                    }
                }

                if (anchorElement != null)
                {
                    // Only a found anchor changes the settings. Otherwise the window host uses its
                    // default position.
                    WindowHelper.PositionDialogNearElement(settings, anchorElement, width, height);
                }
            }
            catch (Exception)
            {
                // ignore positioning failures
            }
        }

        /// <summary>
        /// Called by the window host before closing. When closing is blocked, it starts the discard
        /// prompt and refuses this close. A Yes then allows the close and closes the session again.
        /// The empty handlers keep an error in the prompt from being thrown here.
        /// </summary>
        public bool Closing()
        {
            if (!allowWindowClose)
            {
                CancelCommand.Execute().Subscribe(_ => { }, _ => { });
            }

            return allowWindowClose;
        }

        /// <summary>
        /// Closes the session if one was assigned, with the session's default result.
        /// </summary>
        public void HandleClose()
        {
            Session?.Close();
        }

        /// <summary>
        /// Hands the current window handle back to the main application window once this dialog has
        /// closed.
        /// </summary>
        public void Closed()
        {
            AppInfo.Instance.CurrentWindowHandle = AppInfo.Instance.ReactivWindowHandle;
        }

        /// <summary>
        /// Clearing the disposables disposes every subscription, command and VideoModeInfo made in
        /// the constructor. The command properties and VideoModeInfo are then set to null, and the
        /// disposed flag makes a late screenshot call return false.
        /// </summary>
        public void Dispose()
        {
            disposables.Clear();
            DeleteThumbnailImage = null;
            GetThumbnailFromFile = null;
            GetThumbnailFromScreenshot = null;
            PreviousTabCommand = null;
            NextTabCommand = null;
            CloseCommand = null;
            VideoModeInfo = null;
            disposed = true;
        }
    }
}
