/*
 * Edits one ConferenceDeviceCombo in a dialog. ShowDialog hands the combo in on the UI thread and
 * opens the window. Activation then copies the combo's name, mirror and zoom into the view model's
 * own properties and looks up its camera in the cache, and the user steps through four tabs. The
 * camera list runs from the audio/video service's video change set into a keyed cache, and from
 * there, sorted, into a collection bound on the main thread. Camera, name type, mask and (for
 * Custom names) the label are written into the combo as they change, but mirror and zoom reach it
 * only in CloseCommand. A close from the window frame goes through Closing, which turns it into
 * the discard prompt unless allowWindowClose is set.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Services;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The conference camera dialog: pick the camera, its label (preset or custom), the overlay
    /// mask and the thumbnail. Done keeps the changes (SaveCameraSettings), Cancel asks before
    /// discarding them. A new camera's dialog can only be left through Done or Cancel.
    /// </summary>
    public class ConferenceCamSettingsViewModel : ReactiveObject, IWindowHostSessionRequired, IWindowHostCanClose, IWindowHostClosing, IWindowHostClosed, IActivatableViewModel, IDisposable, IReactiveObject<bool>
    {
        /// <summary>
        /// Owns every subscription and command made in the constructor; Dispose releases them
        /// together, once.
        /// </summary>
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private readonly BehaviorSubject<bool> canCloseWindow = new BehaviorSubject<bool>(true);
        /// <summary>
        /// Activation looks cameras up here by moniker, so entries are found by the key the
        /// service's change set uses.
        /// </summary>
        private readonly IObservableCache<CameraInformation, string> cameraCache;
        private ReadOnlyObservableCollection<CameraInformation> cameraCollection;
        private CameraInformation cameraCurrent;
        private ConferenceDeviceCombo deviceCombo;
        private string customLabel = string.Empty;
        /// <summary>
        /// Exactly one of the four tab flags is true at a time; the tab commands and activation
        /// keep it that way.
        /// </summary>
        private bool cameraSelected = true;
        private bool nameSelected;
        private bool overlaysSelected;
        private bool thumbnailSelected;
        private bool saveCameraSettings;
        /// <summary>
        /// When false, Closing refuses a frame close and shows the discard prompt instead. Done and
        /// a confirmed Cancel set it true just before closing the session, so their own close gets
        /// through.
        /// </summary>
        private bool allowWindowClose = true;
        private bool isMirrorImage;
        /// <summary>
        /// The defaults mean the whole picture, centred; activation replaces them with the combo's
        /// stored values.
        /// </summary>
        private double cameraZoomFactor = 1.0;
        private Point cameraNormalizedZoomCenter = new Point(0.5, 0.5);
        private bool disposed;

        public ConferenceCamSettingsViewModel()
        {
            Activator = new ViewModelActivator();
            PlayerSettings = Locator.Current.GetService<PlayerSettings>();
            AVService = Locator.Current.GetService<IAudioVideoDeviceService>();

            // Each service device becomes a CameraInformation with its id, moniker and name; the
            // cache lives until Dispose.
            cameraCache = AVService.VideoChangeSet
                .Transform(device => new CameraInformation(device.Id, device.Moniker, device.Name))
                .AsObservableCache()
                .DisposeWith(disposables);
            // Sorted by name, then moniker, so two cameras both named "USB Camera" still have a
            // stable order. It is bound on the main thread because the view reads the collection.
            cameraCache.Connect()
                .Sort(SortExpressionComparer<CameraInformation>.Ascending(c => c.Name).ThenByAscending(c => c.Moniker))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Bind(out cameraCollection)
                .Subscribe()
                .DisposeWith(disposables);

            // Choosing a camera puts it on the combo; the label follows the camera name while it
            // is blank or still the previous camera's name.
            this.WhenAnyValue(x => x.CameraCurrent)
                .PairWithPrevious((a, b) => (previous: a, current: b))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    // CameraCurrent is null after deactivation clears it, and in that case the
                    // combo is left alone.
                    if (x.current == null || DeviceCombo == null)
                        return;
                    // Example: with label "Cam A", previous camera "Cam A" and new camera "Cam B",
                    // the label becomes "Cam B". A typed label such as "Podium" stays.
                    if (string.IsNullOrWhiteSpace(CustomLabel) || string.Equals(CustomLabel, x.previous?.Name))
                        CustomLabel = x.current.Name;
                    // A new VideoDevice is built only when the moniker differs, so reselecting the
                    // combo's own camera at activation keeps its existing device.
                    if (DeviceCombo.Video?.Moniker != x.current.Moniker)
                        DeviceCombo.Video = new VideoDevice(AVService, x.current.Id, x.current.Moniker, x.current.Name);
                })
                .DisposeWith(disposables);

            // Advances camera → name → overlays → thumbnail and does nothing on the thumbnail tab.
            // Each flag is cleared before the next is set.
            NextTabCommand = ReactiveCommand.Create(() =>
            {
                if (CameraSelected) { CameraSelected = false; NameSelected = true; }
                else if (NameSelected) { NameSelected = false; OverlaysSelected = true; }
                else if (OverlaysSelected) { OverlaysSelected = false; ThumbnailSelected = true; }
            }).DisposeWith(disposables);

            // The reverse walk, stopping at the camera tab.
            PreviousTabCommand = ReactiveCommand.Create(() =>
            {
                if (ThumbnailSelected) { ThumbnailSelected = false; OverlaysSelected = true; }
                else if (OverlaysSelected) { OverlaysSelected = false; NameSelected = true; }
                else if (NameSelected) { NameSelected = false; CameraSelected = true; }
            }).DisposeWith(disposables);

            SelectNameTypeCommand = ReactiveCommand.Create<ConfCamNameType>(type =>
            {
                if (DeviceCombo == null)
                    return;
                // A preset type only changes NameType. The combo's Name is overwritten only for
                // Custom, from the current label.
                DeviceCombo.NameType = type;
                if (type == ConfCamNameType.Custom)
                {
                    DeviceCombo.Name = CustomLabel;
                    DeviceCombo.CustomName = true;
                }
                // NameType is read from the combo rather than a backing field, so its change has
                // to be raised by hand.
                this.RaisePropertyChanged(nameof(NameType));
            }).DisposeWith(disposables);

            // The parameter is the mask's name ("Circle"), as the overlay buttons pass it.
            SelectMaskCommand = ReactiveCommand.Create<string>(name =>
            {
                // Enum.TryParse here is case-sensitive; an unknown or misspelt name changes
                // nothing.
                if (DeviceCombo == null || !Enum.TryParse(name, out WebcamConnectionViewModel.OpacityMask mask))
                    return;
                DeviceCombo.Mask = mask;
                // Mask, like NameType, is computed from the combo and needs a manual notification.
                this.RaisePropertyChanged(nameof(Mask));
            }).DisposeWith(disposables);

            // Copies every label edit into the combo's Name, but only while the name type is
            // Custom. With a preset type, the label stays in the view model only.
            this.WhenAnyValue(x => x.CustomLabel)
                .Where(_ => DeviceCombo != null && DeviceCombo.NameType == ConfCamNameType.Custom)
                .Subscribe(label => DeviceCombo.Name = label)
                .DisposeWith(disposables);

            GetThumbnailFromFile = ReactiveCommand.CreateFromTask(async () =>
            {
                // Needs the combo's live video device; without one the command does nothing.
                var device = DeviceCombo?.Video?.Device;
                if (device == null)
                    return;
                var filePath = await FileExplorer.SelectFileAsync(this, null, FileMasks.ImagesAndVideos, NonTranslatedStrings.SelectMedia);
                // A cancelled picker gives a blank path and stops here.
                if (string.IsNullOrWhiteSpace(filePath))
                    return;
                // The file's kind chooses between SetImage and SetVideo; a file that is neither is
                // ignored.
                if (ReactivSuite.IsImageFile(filePath))
                    await device.SetImage(filePath);
                else if (ReactivSuite.IsVideoFile(filePath))
                    await device.SetVideo(filePath);
            }).DisposeWith(disposables);

            DeleteThumbnailImage = ReactiveCommand.CreateFromTask(async () =>
            {
                var device = DeviceCombo?.Video?.Device;
                if (device != null)
                    await device.ResetImage();
            }).DisposeWith(disposables);

            CloseCommand = ReactiveCommand.Create(() =>
            {
                // Mirror and zoom are written to the combo only here, so Cancel leaves them as
                // they were. Camera, name type and mask were already applied live.
                if (DeviceCombo != null)
                {
                    DeviceCombo.IsMirrored = IsMirrorImage;
                    DeviceCombo.DefaultZoomScale = CameraZoomFactor;
                    DeviceCombo.DefaultNormalizedZoomCenterX = CameraNormalizedZoomCenter.X;
                    DeviceCombo.DefaultNormalizedZoomCenterY = CameraNormalizedZoomCenter.Y;
                }
                allowWindowClose = true;
                SaveCameraSettings = true;
                // The true passed here is what ShowDialog returns.
                Session?.Close(true);
            }).DisposeWith(disposables);

            CancelCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                var result = await Locator.Current.GetService<IStandardMessageBoxService>()
                    .ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure"),
                        LocalizationProviderHelper.GetLocalizedValue<string>("DiscardChanges"), StandardMessageBoxButton.YesNo, true);
                // Only Yes closes, with false. No leaves the dialog open and allowWindowClose
                // unchanged.
                if (result == StandardMessageBoxResult.Yes)
                {
                    allowWindowClose = true;
                    Session?.Close(false);
                }
            }).DisposeWith(disposables);

            // Every opening starts on the camera tab with nothing saved yet.
            this.WhenActivated(d =>
            {
                CameraSelected = true;
                NameSelected = false;
                OverlaysSelected = false;
                ThumbnailSelected = false;
                SaveCameraSettings = false;
                // The working copies are seeded from the combo, or from the defaults when there is
                // no combo.
                CustomLabel = DeviceCombo?.Name ?? string.Empty;
                IsMirrorImage = DeviceCombo?.IsMirrored ?? false;
                CameraZoomFactor = DeviceCombo?.DefaultZoomScale ?? 1.0;
                CameraNormalizedZoomCenter = DeviceCombo == null
                    ? new Point(0.5, 0.5)
                    : new Point(DeviceCombo.DefaultNormalizedZoomCenterX, DeviceCombo.DefaultNormalizedZoomCenterY);
                // A camera no longer in the cache gives null. Setting CameraCurrent also runs the
                // camera subscription above; with no previous camera, that replaces the label only
                // if it is blank.
                CameraCurrent = DeviceCombo?.Video?.Moniker == null ? null : cameraCache.Lookup(DeviceCombo.Video.Moniker).ValueOrDefault();

                // Clearing on deactivation makes the next activation's lookup count as a change,
                // because RaiseAndSetIfChanged skips equal values. Without it, reopening with the
                // same camera would not run the camera subscription.
                Disposable.Create(() => CameraCurrent = null).DisposeWith(d);
            });
        }

        public ViewModelActivator Activator { get; }

        public PlayerSettings PlayerSettings { get; }

        public IAudioVideoDeviceService AVService { get; }

        public IWindowHostSession Session { get; set; }

        public IObservable<bool> CanClose => canCloseWindow;

        public ReadOnlyObservableCollection<CameraInformation> CameraCollection => cameraCollection;

        public CameraInformation CameraCurrent { get => cameraCurrent; set => this.RaiseAndSetIfChanged(ref cameraCurrent, value); }

        public ConferenceDeviceCombo DeviceCombo { get => deviceCombo; set => this.RaiseAndSetIfChanged(ref deviceCombo, value); }

        public string CustomLabel { get => customLabel; set => this.RaiseAndSetIfChanged(ref customLabel, value); }

        public bool CameraSelected { get => cameraSelected; set => this.RaiseAndSetIfChanged(ref cameraSelected, value); }

        public bool NameSelected { get => nameSelected; set => this.RaiseAndSetIfChanged(ref nameSelected, value); }

        public bool OverlaysSelected { get => overlaysSelected; set => this.RaiseAndSetIfChanged(ref overlaysSelected, value); }

        public bool ThumbnailSelected { get => thumbnailSelected; set => this.RaiseAndSetIfChanged(ref thumbnailSelected, value); }

        /// <summary>
        /// True when the dialog was left through Done, so the caller keeps the changes.
        /// </summary>
        public bool SaveCameraSettings { get => saveCameraSettings; set => this.RaiseAndSetIfChanged(ref saveCameraSettings, value); }

        public bool IsMirrorImage { get => isMirrorImage; set => this.RaiseAndSetIfChanged(ref isMirrorImage, value); }

        /// <summary>
        /// The zoom set in the preview (1 is the whole picture).
        /// </summary>
        public double CameraZoomFactor { get => cameraZoomFactor; set => this.RaiseAndSetIfChanged(ref cameraZoomFactor, value); }

        /// <summary>
        /// The zoom center in the preview, 0..1 across and down.
        /// </summary>
        public Point CameraNormalizedZoomCenter { get => cameraNormalizedZoomCenter; set => this.RaiseAndSetIfChanged(ref cameraNormalizedZoomCenter, value); }

        public WebcamConnectionViewModel.OpacityMask GetMask() => Mask;

        /// <summary>
        /// Custom is the answer when no combo is set.
        /// </summary>
        public ConfCamNameType NameType => DeviceCombo?.NameType ?? ConfCamNameType.Custom;

        public WebcamConnectionViewModel.OpacityMask Mask => DeviceCombo?.Mask ?? WebcamConnectionViewModel.OpacityMask.Default;

        public ReactiveCommand<Unit, Unit> NextTabCommand { get; }

        public ReactiveCommand<Unit, Unit> PreviousTabCommand { get; }

        public ReactiveCommand<ConfCamNameType, Unit> SelectNameTypeCommand { get; }

        public ReactiveCommand<string, Unit> SelectMaskCommand { get; }

        public ReactiveCommand<Unit, Unit> GetThumbnailFromFile { get; }

        public ReactiveCommand<Unit, Unit> DeleteThumbnailImage { get; }

        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        /// <summary>
        /// A closeable dialog can be closed from its window frame; otherwise closing goes through
        /// the discard prompt.
        /// </summary>
        public void SetWindowCloseable(bool closeable)
        {
            // Activation does not reset this; it keeps its value until the next call, or until
            // Done or a confirmed Cancel set it true.
            allowWindowClose = closeable;
        }

        /// <summary>
        /// Opens the dialog for the combo; true when it was left through Done.
        /// </summary>
        public Task<bool> ShowDialog(ReactiveObject ownerViewModel, ConferenceDeviceCombo combo)
        {
            // Runs on a pool thread, so DeviceCombo is assigned through UIThreadHelper before the
            // fixed 950×650 window opens centred on its owner.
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
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                UIThreadHelper.Run(() => DeviceCombo = combo);

                try
                {
                    // Resolves to the value given to Session.Close: true from Done, false from a
                    // confirmed Cancel.
                    return await Locator.Current.GetService<IWindowHostService>().ShowDialogAsync<bool>(settings, ownerViewModel, this);
                }
                catch (Exception e)
                {
                    LogHost.Default.Error(e, e.Message);
                    // Any failure from the window host is logged and reported as not saved.
                    return false;
                }
            });
        }

        public bool Closing()
        {
            if (!allowWindowClose)
            {
                // The prompt runs asynchronously. This call returns false at once, and the window
                // closes later only if the user answers Yes.
                CancelCommand.Execute().Subscribe();
            }

            return allowWindowClose;
        }

        public void Closed()
        {
            // When the dialog is gone, the current window handle goes back to the main window's
            // handle.
            AppInfo.Instance.CurrentWindowHandle = AppInfo.Instance.ReactivWindowHandle;
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first.
            if (disposed)
                return;
            disposed = true;
            disposables.Dispose();
        }
    }
}
