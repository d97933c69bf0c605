/*
 * Pairs one video device and one microphone as a view model that Json.NET can serialize, and
 * derives display flags from them. The constructor wires reactive subscriptions and two commands,
 * all owned by one CompositeDisposable that Dispose releases. Choosing a video device writes it
 * into the last combo of the settings view model and then opens the camera settings dialog.
 * Choosing a microphone writes it into the combo whose Id matches. AddDeviceCommand builds a new
 * combo from the first available video device and adds it only if the dialog reports a save. The
 * zoom center is stored on a 1920x1080 basis and also exposed as a 0–1 ratio.
 */
using DynamicData;
using DynamicData.Binding;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Fennedor.Helpers;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.ViewModels
{
    [JsonObject]
    public class ConferenceDeviceCombo : ReactiveObject, IConfDeviceComboItem, IDisposable
    {
        #region Constants
        // 任意にカメラ映像を移動できる仕様の為、画面上の座標形式から変更し、比率の数値形式で扱う
        private const double ZoomCenterBasisX = 1920d;
        /// <summary>
        /// With the X basis, a stored center of (960, 540) reads back as the ratio (0.5, 0.5).
        /// </summary>
        private const double ZoomCenterBasisY = 1080d;
        #endregion

        #region Private Properties
        /// <summary>
        /// Holds every subscription and both commands created in the constructor, so one Dispose
        /// call tears them all down.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Guards Dispose(bool) so a repeated call, or the finalizer after Dispose, does nothing.
        /// </summary>
        private bool disposed = false;
        private VideoDevice video;
        private MicrophoneDevice microphone;

        #endregion

        #region Public Properties

        [Reactive]
        public string Id { get; set; }

        [Reactive]
        public string Name { get; set; }

        /// <summary>
        /// The constructor observes Video.HasSetting and Video.HasDevice through this property, so
        /// the derived flags follow whichever device is assigned here.
        /// </summary>
        public VideoDevice Video
        {
            get => video;
            set => this.RaiseAndSetIfChangedWithDispose(ref video, value, nameof(Video));
        }

        public MicrophoneDevice Microphone
        {
            get => microphone;
            set => this.RaiseAndSetIfChangedWithDispose(ref microphone, value, nameof(Microphone));
        }

        [Reactive]
        public WebcamConnectionViewModel.OpacityMask Mask { get; set; } = WebcamConnectionViewModel.OpacityMask.Circle;

        [Reactive]
        public bool IsMirrored { get; set; } = true;

        [Reactive]
        public double DefaultX { get; set; } = -1.0;

        [Reactive]
        public double DefaultY { get; set; } = -1.0;

        [Reactive]
        public double DefaultScale { get; set; } = 1.0;

        [Reactive]
        public double DefaultZoomScale { get; set; } = 1.0;

        [Reactive]
        public double DefaultZoomCenterX { get; set; } = 0.0;

        [Reactive]
        public double DefaultZoomCenterY { get; set; } = 0.0;

        /// <summary>
        /// The getter divides without clamping, so a stored 2400 reads as 1.25. The setter clamps
        /// to [0, 1] first, so 1.5 stores 1920 and -0.2 stores 0. Only the raw DefaultZoomCenterX
        /// is persisted.
        /// </summary>
        [JsonIgnore]
        public double DefaultNormalizedZoomCenterX { get => DefaultZoomCenterX / ZoomCenterBasisX; set => DefaultZoomCenterX = Math.Min(Math.Max(value, 0.0), 1.0) * ZoomCenterBasisX; }

        /// <summary>
        /// Same scheme on the 1080 basis, so setting 0.5 stores 540.
        /// </summary>
        [JsonIgnore]
        public double DefaultNormalizedZoomCenterY { get => DefaultZoomCenterY / ZoomCenterBasisY; set => DefaultZoomCenterY = Math.Min(Math.Max(value, 0.0), 1.0) * ZoomCenterBasisY; }

        [Reactive]
        public ConfCamBranding ConfCamBranding { get; set; } = new ConfCamBranding();

        [Reactive]
        public ConfCamNameType NameType { get; set; }

        [Reactive]
        public bool CustomName { get; set; }

        /// <summary>
        /// Recomputed by a constructor subscription rather than persisted; it is true when either
        /// the video or the microphone reports a setting.
        /// </summary>
        [Reactive]
        [JsonIgnore]
        public bool HasSetting { get; private set; }

        /// <summary>
        /// Written only by SetDeleteButton.
        /// </summary>
        [Reactive]
        [JsonIgnore]
        public bool IsInUse { get; private set; }

        /// <summary>
        /// Derived from the video device alone; the microphone does not affect it.
        /// </summary>
        [Reactive]
        [JsonIgnore]
        public bool HasDevices { get; private set; }

        [Reactive]
        [JsonIgnore]
        public bool IsPlaceholder { get; set; }

        /// <summary>
        /// Mirrors DefaultSpeaker of the service passed to the constructor.
        /// </summary>
        [Reactive]
        [JsonIgnore]
        public SpeakerDevice TestSpeaker { get; private set; }

        /// <summary>
        /// Assigned from the Splat locator in the constructor, not from the avds argument, so the
        /// two can differ.
        /// </summary>
        [Reactive]
        [JsonIgnore]
        public IAudioVideoDeviceService AVService { get; set; }

        /// <summary>
        /// Assigning a non-null device here triggers the constructor's video handler, which edits
        /// the settings view model's last combo and opens dialogs.
        /// </summary>
        [Reactive]
        [JsonIgnore]
        public Services.VideoDevice SelectedVideoDevice { get; set; }


        /// <summary>
        /// Assigning a non-null device here replaces the microphone of the combo whose Id equals
        /// this combo's Id.
        /// </summary>
        [Reactive]
        [JsonIgnore]
        public Services.MicrophoneDevice SelectedMicrophoneDevice { get; set; }

        [JsonIgnore]
        public bool IsAddNew { get; set; }

        [Reactive]
        [JsonIgnore]
        public bool ShowOverlays { get; set; }

        [JsonIgnore]
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> AddDeviceCommand { get; private set; }

        [JsonIgnore]
        public ReactiveCommand<ConferenceDeviceCombo, System.Reactive.Unit> OpenConfCamSettings { get; private set; }
        #endregion

        #region Constructors

        /// <summary>
        /// Json.NET can use this public parameterless constructor. It resolves the service from the
        /// locator and throws ArgumentNullException if none is registered.
        /// </summary>
        public ConferenceDeviceCombo() : this(Locator.Current.GetService<IAudioVideoDeviceService>())
        {

        }

        internal ConferenceDeviceCombo(IAudioVideoDeviceService avds)
        {
            // Initilize services
            AVService = Locator.Current.GetService<IAudioVideoDeviceService>();


            if (avds == null)
            {
                throw new ArgumentNullException(nameof(avds));
            }

            // ObserveOn marshals each combined result to the main thread before HasSetting is
            // written.
            this.WhenAnyValue(x => x.Video.HasSetting, x => x.Microphone.HasSetting, (v, m) => v == true || m == true)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(b => { HasSetting = b; })
                .DisposeWith(disposables);

            this.WhenAnyValue(x => x.Video.HasDevice)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(b => { HasDevices = b == true; })
                .DisposeWith(disposables);

            // Uses the avds argument, not AVService.
            avds.WhenAnyValue(x => x.DefaultSpeaker).ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(s => { TestSpeaker = s; })
                .DisposeWith(disposables);

            // Writes the selection into the last combo of the settings list as a new VideoDevice
            // built without a service. With a non-blank name, it first adds another combo when the
            // settings screen is active, then opens the dialog for this combo (not the edited
            // one). With a blank name, it only adds a combo.
            this.WhenAnyValue(x => x.SelectedVideoDevice).ObserveOn(RxApp.MainThreadScheduler).Subscribe(async x =>
            {
                if (x != null)
                {
                    var vm = Locator.Current.GetService<ConferenceDeviceSettingsViewModel>();

                    // An empty list leaves combo null, so the selection is ignored.
                    var combo = vm.Combos.Count > 0 ? vm.Combos[vm.Combos.Count - 1] : null;

                    if (combo != null)
                    {
                        combo.Video = new VideoDevice(x.Id, x.Moniker, x.Name);

                        if (!string.IsNullOrWhiteSpace(combo.Video.Name))
                        {
                            if (vm.InSettings)
                            {
                                await vm.AddDeviceCombo.Execute();
                            }

                            await OpenConfCamSettings.Execute(this);
                        }
                        else
                        {
                            await vm.AddDeviceCombo.Execute();
                        }
                    }
                }
            }).DisposeWith(disposables);

            this.WhenAnyValue(x => x.SelectedMicrophoneDevice).ObserveOn(RxApp.MainThreadScheduler).Subscribe(x =>
            {
                if (x != null)
                {
                    var vm = Locator.Current.GetService<ConferenceDeviceSettingsViewModel>();

                    var target = default(ConferenceDeviceCombo);

                    // Takes the first combo with a matching Id. If none matches, the selection
                    // changes nothing.
                    foreach (var combo in vm.Combos)
                    {
                        if (combo.Id == Id)
                        {
                            target = combo;
                            break;
                        }
                    }

                    if (target != null)
                    {
                        target.Microphone = new MicrophoneDevice(x.Id, x.Moniker, x.Name);
                    }
                }

                var confCamVm = Locator.Current.GetService<ConferenceCamSettingsViewModel>();
            }).DisposeWith(disposables);

            // WhenAnyValue emits the current value on subscription, so this runs once at
            // construction. It has no ObserveOn, so it runs on whichever thread sets NameType.
            this.WhenAnyValue(x => x.NameType).Subscribe(x =>
            {
                switch (x)
                {
                    // The three preset types overwrite Name with a localized string and clear
                    // CustomName. Any other value keeps the existing Name and marks it custom.
                    case ConfCamNameType.Presenter:
                        Name = LocalizationProviderHelper.GetLocalizedValue<string>("PresenterCamera");
                        CustomName = false;
                        break;
                    case ConfCamNameType.Room:
                        Name = LocalizationProviderHelper.GetLocalizedValue<string>("RoomCamera");
                        CustomName = false;
                        break;
                    case ConfCamNameType.Audience:
                        Name = LocalizationProviderHelper.GetLocalizedValue<string>("AudienceCamera");
                        CustomName = false;
                        break;
                    default:
                        CustomName = true;
                        break;
                }
            }).DisposeWith(disposables);

            // Opens the dialog in closeable mode and ignores whether the user saved.
            OpenConfCamSettings = ReactiveCommand.CreateFromTask<ConferenceDeviceCombo>(
                async combo =>
                {
                    await ProcessOpenConfCamSettingsAsync(combo, false);
                }).DisposeWith(disposables);

            AddDeviceCommand = ReactiveCommand.CreateFromTask(
                async () =>
                {
                    var confDevicesVM = Locator.Current.GetService<ConferenceDeviceSettingsViewModel>();

                    var combo = default(ConferenceDeviceCombo);

                    // With no video devices, the command completes without doing anything.
                    if (Locator.Current.GetService<IAudioVideoDeviceService>().VideoCollection.Count > 0)
                    {
                        combo = ConferenceDeviceCombo.Create();

                        var video = Locator.Current.GetService<IAudioVideoDeviceService>().VideoCollection[0];

                        combo.Video = new VideoDevice(avds, video.Id, video.Moniker, video.Name);

                        var confCamSettingsViewModel = Locator.Current.GetService<ConferenceDeviceSettingsViewModel>();


                        // The true flag makes the dialog window non-closeable. The new combo
                        // reaches the settings list only when the dialog reports a save.
                        var result = await ProcessOpenConfCamSettingsAsync(combo, true);

                        if (result)
                        {
                            await confDevicesVM.AddDeviceComboAsync(combo);
                        }

                        combo = null;
                        confCamSettingsViewModel = null;
                    }
                }).DisposeWith(disposables);
        }

        #endregion

        #region Public Functions
        /// <summary>
        /// MemberwiseClone copies references, so the clone shares the microphone, the disposables,
        /// the commands and the subscriptions. Those subscriptions still act on the original. Only
        /// the video field gets its own copy, which requires Video to be non-null.
        /// </summary>
        public ConferenceDeviceCombo Clone()
        {
            var comboClone = (this.MemberwiseClone() as ConferenceDeviceCombo);

            comboClone.video = video.Clone();

            return comboClone;
        }

        /// <summary>
        /// Every Create overload funnels into the seven-argument version, passing null for anything
        /// not given.
        /// </summary>
        public static ConferenceDeviceCombo Create()
        {
            return Create(null, null, null, null, null, null, null);
        }

        public static ConferenceDeviceCombo Create(string name)
        {
            return Create(name, null, null, null, null, null, null);
        }

        public static ConferenceDeviceCombo Create(string name, IVideoDeviceId video, IAudioDeviceId microphone)
        {
            // A null video or microphone turns into null id, moniker and name, through the
            // null-conditional operators.
            return Create(name, video?.Id, video?.Moniker, video?.Name, microphone?.Id, microphone?.Moniker, microphone?.Name);
        }

        /// <summary>
        /// Always creates both devices, even when every id is null. The "B" GUID format gives a
        /// braced, hyphenated id that is then upper-cased.
        /// </summary>
        public static ConferenceDeviceCombo Create(string name, string videoId, string videoMoniker, string videoName, string microphoneId, string microphoneMoniker, string microphoneName)
        {
            var avs = Locator.Current.GetService<IAudioVideoDeviceService>();

            return new ConferenceDeviceCombo(avs)
            {
                Id = Guid.NewGuid().ToString("B").ToUpper(),
                Name = name,
                Video = new VideoDevice(avs, videoId, videoMoniker, videoName),
                Microphone = new MicrophoneDevice(avs, microphoneId, microphoneMoniker, microphoneName)
            };
        }

        /// <summary>
        /// Marks the combo in use when any render in the render service has a moniker equal to
        /// Video.Moniker, stopping at the first match. Requires Video to be non-null.
        /// </summary>
        public void SetDeleteButton()
        {
            foreach (VideoRenderBase rendering in Locator.Current.GetService<IVideoRenderService>().RenderCollection)
            {
                if (rendering.Moniker == Video.Moniker)
                {
                    IsInUse = true;

                    return;
                }
            }

            IsInUse = false;
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// The null check throws synchronously, before any UI work is queued.
        /// </summary>
        private Task<bool> ProcessOpenConfCamSettingsAsync(ConferenceDeviceCombo deviceCombo, bool isNewCamera)
        {
            if (deviceCombo == null)
            {
                throw new ArgumentNullException(nameof(deviceCombo));
            }

            // Runs on the UI thread through the helper. The dialog's SaveCameraSettings value is
            // read only after ShowDialog has completed, and becomes the task's result.
            return UIThreadHelper.RunAsync(async () =>
            {
                var confCamSettings = Locator.Current.GetService<ConferenceCamSettingsViewModel>();
                confCamSettings.SetWindowCloseable(!isNewCamera);

                await confCamSettings.ShowDialog(this, deviceCombo);

                return confCamSettings.SaveCameraSettings;
            });
        }

        /// <summary>
        /// Standard dispose pattern: managed cleanup runs only when called from Dispose().
        /// Releasing the subscriptions first means the null assignments below no longer reach the
        /// reactive handlers.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // dispose managed state (managed objects)
                    disposables.Dispose();

                    Video?.Dispose();
                    Video = null;

                    Microphone?.Dispose();
                    Microphone = null;

                    TestSpeaker = null;

                    OpenConfCamSettings = null;
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Passes false, so finalization only sets the disposed flag and touches no other managed
        /// objects.
        /// </summary>
        ~ConferenceDeviceCombo()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            // Cleanup is already done, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
