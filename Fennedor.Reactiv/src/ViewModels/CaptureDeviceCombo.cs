/*
 * A view-model that pairs one video device and one microphone under a name, serialized to JSON
 * with the members not marked JsonIgnore. The constructor wires reactive subscriptions: they
 * derive HasSetting, HasDevices and TestSpeaker, push picked devices into combos held by the
 * shared CaptureDeviceSettingsViewModel, and turn NameType into a localized Name. Both commands
 * open the camera settings dialog through the static ProcessOpenConfCamSettingsAsync, which
 * returns whether the user saved. Every subscription and command goes into one
 * CompositeDisposable, which Dispose releases before the devices are cleared.
 */
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Fennedor.Reactiv.Services;
using Splat;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.ViewModels
{
    // Json serialize application state
    [JsonObject]
    public class CaptureDeviceCombo : ReactiveObject, IConfDeviceComboItem, IDisposable
    {
        /// <summary>
        /// Guards Dispose(bool) so that only the first call does any work.
        /// </summary>
        private bool disposed = false;
        private string id;
        private string name;
        private bool customName;
        private VideoDevice video;
        private MicrophoneDevice microphone;
        private bool hasSetting;
        private bool hasDevices;
        private bool isInUse;
        private SpeakerDevice testSpeaker;
        private IAudioVideoDeviceService service;
        private Services.VideoDevice selectedVideoDevice;
        private Services.MicrophoneDevice selectedMicrophoneDevice;
        bool _ShowOverlays;
        /// <summary>
        /// Collects each subscription and command built in the constructor so that Dispose can
        /// release them in one step.
        /// </summary>
        CompositeDisposable disposables = new CompositeDisposable();
        private CapCamNameType nameType = CapCamNameType.Custom;     // By default user can assign their own name.

        /// <summary>
        /// Resolves the device service from the Splat locator, so callers and the JSON deserializer
        /// can build an instance without arguments; it throws if no service is registered.
        /// </summary>
        public CaptureDeviceCombo()
            : this(Locator.Current.GetService<IAudioVideoDeviceService>())
        { }

        /// <summary>
        /// The avds argument feeds the speaker subscription and the VideoDevice built in
        /// AddDeviceCommand, while AVService is read from the locator on its own.
        /// </summary>
        internal CaptureDeviceCombo(IAudioVideoDeviceService avds)
        {
            AVService = Locator.Current.GetService<IAudioVideoDeviceService>();
            if (avds == null)
                throw new ArgumentNullException(nameof(avds));

            // WhenAnyValue watches the whole chain, so replacing Video or Microphone re-evaluates
            // this.
            this
                .WhenAnyValue(
                    x => x.Video.HasSetting,
                    x => x.Microphone.HasSetting,
                    (v, m) => v || m)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(b => HasSetting = b)
                .DisposeWith(disposables);

            // HasDevices follows only the video device; the microphone plays no part in it.
            this
                .WhenAnyValue(
                    x => x.Video.HasDevice)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(b => HasDevices = b)
                .DisposeWith(disposables);

            // TestSpeaker mirrors the service's DefaultSpeaker, with each change marshalled to the
            // main thread.
            avds.WhenAnyValue(x => x.DefaultSpeaker)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(s => TestSpeaker = s)
                .DisposeWith(disposables);

            // A picked video device is written to the last combo in the settings list, not to this
            // one. A null pick is ignored, and an empty list only asks for a blank combo.
            this.WhenAnyValue(x => x.SelectedVideoDevice)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    if (x != null)
                    {
                        var settingsview = Locator.Current.GetService<CaptureDeviceSettingsViewModel>();

                        // Find the last one and apply the new setting
                        // We don't want to add each device but only update the null value.
                        // This could be only one case though
                        if (settingsview.Combos.Count > 0)
                        {
                            // With three combos, Count - 1 is 2, so the third combo gets the new
                            // VideoDevice.
                            var deviceCombo = settingsview.Combos[settingsview.Combos.Count - 1];
                            deviceCombo.Video = new VideoDevice(
                                Locator.Current.GetService<IAudioVideoDeviceService>(),
                                x.Id, x.Moniker, x.Name);

                            // A new combo is added and this combo's settings dialog is opened only
                            // when the new device has a non-blank name.
                            if (!string.IsNullOrWhiteSpace(deviceCombo.Video.Name))
                            {
                                // Subscribing starts the command, and the empty error handler
                                // keeps a failed run from surfacing as an unhandled exception
                                // here.
                                settingsview.AddDeviceCombo.Execute().Subscribe(_ => { }, _ => { });
                                OpenCapCamSettings.Execute(this).Subscribe(_ => { }, _ => { });
                            }
                        }
                        else
                        {
                            settingsview.AddDeviceCombo.Execute();  // Create blank combo
                        }
                    }
                }).DisposeWith(disposables);

            // A picked microphone goes only to the combo whose Id equals this one's; when none
            // matches, nothing changes.
            this.WhenAnyValue(x => x.SelectedMicrophoneDevice)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    if (x != null)
                    {
                        var settingsview = Locator.Current.GetService<CaptureDeviceSettingsViewModel>();
                        CaptureDeviceCombo capCam = null;

                        foreach (var combo in settingsview.Combos)
                        {
                            // Ordinal string equality on Id; the loop stops at the first match.
                            if (combo.Id == this.Id)
                            {
                                capCam = combo;
                                break;
                            }
                        }

                        if (capCam != null)
                        {
                            capCam.Microphone = new MicrophoneDevice(x.Id, x.Moniker, x.Name);
                        }
                    }
                }).DisposeWith(disposables);

            // WhenAnyValue emits the current value on subscribe, so the default Custom sets
            // CustomName true during construction. Each preset overwrites Name with a localized
            // string and clears CustomName, while Custom and any other value keep Name as it is.
            // No ObserveOn is applied, so this runs on whichever thread sets NameType.
            this.WhenAnyValue(x => x.NameType)
                .Subscribe(x =>
                {
                    switch (x)
                    {
                        case CapCamNameType.HDMIInput:
                            Name = LocalizationProviderHelper.GetLocalizedValue<string>("HDMI_Input");
                            CustomName = false;
                            break;
                        case CapCamNameType.DocumentCamera:
                            Name = LocalizationProviderHelper.GetLocalizedValue<string>("Document_Camera");
                            CustomName = false;
                            break;
                        case CapCamNameType.VideoSource:
                            Name = LocalizationProviderHelper.GetLocalizedValue<string>("Video_Source");
                            CustomName = false;
                            break;
                        default:
                            CustomName = true;
                            break;
                    }
                }).DisposeWith(disposables);

            // The combo to edit comes in as the command parameter, with this combo as the dialog
            // owner; the saved flag the dialog returns is discarded.
            this.OpenCapCamSettings = ReactiveCommand.CreateFromTask<CaptureDeviceCombo>(async (combo) =>
            {
                await ProcessOpenConfCamSettingsAsync(this, combo, false);
            })
            .DisposeWith(disposables);

            // Switch to add new combo
            this.AddDeviceCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // Nothing happens when the service lists no video devices. Otherwise a fresh combo
                // gets the first video device, the dialog opens in new-camera mode, and the combo
                // is added only if the user saved.
                if (AVService.VideoCollection.Count > 0)
                {
                    var newDevice = CaptureDeviceCombo.Create();

                    // Find a camera to associate it with when devices #s don't match
                    var newvideo = AVService.VideoCollection[0];

                    newDevice.Video = new VideoDevice(avds, newvideo.Id, newvideo.Moniker, newvideo.Name);

                    var settingsview = Locator.Current.GetService<CaptureDeviceSettingsViewModel>();

                    if (await ProcessOpenConfCamSettingsAsync(this, newDevice, true))
                    {
                        await settingsview.AddDeviceComboAsync(newDevice);
                        // Set after the add completes; SetDeleteButton reads it and then clears
                        // it.
                        newDevice.NewlyAdded = true;
                    }
                }
            })
            .DisposeWith(disposables);
        }

        /// <summary>
        /// Identity of the combo, generated in Create and matched by the microphone subscription.
        /// </summary>
        public string Id { get => id; set => this.RaiseAndSetIfChanged(ref id, value); }

        public string Name { get => name; set => this.RaiseAndSetIfChanged(ref name, value); }

        /// <summary>
        /// Setting Video re-runs the HasSetting and HasDevices subscriptions, because they watch
        /// the whole property chain.
        /// </summary>
        public VideoDevice Video
        {
            get => video;
            set => this.RaiseAndSetIfChangedWithDispose(ref video, value);
        }

        public MicrophoneDevice Microphone
        {
            get => microphone;
            set => this.RaiseAndSetIfChangedWithDispose(ref microphone, value);
        }

        // V2.0.8.8 localized display
        public CapCamNameType NameType
        {
            get => nameType;
            set => this.RaiseAndSetIfChanged(ref nameType, value);
        }

        public bool CustomName
        {
            get => customName;
            set => this.RaiseAndSetIfChanged(ref customName, value);
        }

        /// <summary>
        /// This and the other JsonIgnore members are runtime state that is never written to the
        /// saved file.
        /// </summary>
        [JsonIgnore]
        public bool ShowOverlays
        {
            get => _ShowOverlays;
            set => this.RaiseAndSetIfChanged(ref _ShowOverlays, value);
        }

        [JsonIgnore]
        public bool HasSetting
        {
            // Written only by the constructor's subscription, which ORs the video and microphone
            // HasSetting flags.
            get => hasSetting;
            private set => this.RaiseAndSetIfChanged(ref hasSetting, value);
        }

        [JsonIgnore]
        public bool IsInUse
        {
            // Written only by SetDeleteButton.
            get => isInUse;
            private set => this.RaiseAndSetIfChanged(ref isInUse, value);
        }

        [JsonIgnore]
        public bool HasDevices
        {
            get => hasDevices;
            private set => this.RaiseAndSetIfChanged(ref hasDevices, value);
        }

        [JsonIgnore]
        public SpeakerDevice TestSpeaker
        {
            get => testSpeaker;
            private set => this.RaiseAndSetIfChanged(ref testSpeaker, value);
        }

        [JsonIgnore]
        public IAudioVideoDeviceService AVService
        {
            get => service;
            set => this.RaiseAndSetIfChanged(ref service, value);
        }

        [JsonIgnore]
        public Services.VideoDevice SelectedVideoDevice
        {
            get => selectedVideoDevice;
            set => this.RaiseAndSetIfChanged(ref selectedVideoDevice, value);
        }

        [JsonIgnore]
        public Services.MicrophoneDevice SelectedMicrophoneDevice
        {
            get => selectedMicrophoneDevice;
            set => this.RaiseAndSetIfChanged(ref selectedMicrophoneDevice, value);
        }

        // Used to differentiate between. Newly added will be added to the settings collection but will not take effect
        // until the application is closed.
        [JsonIgnore]
        public bool NewlyAdded { get; set; }

        [JsonIgnore]
        public bool IsAddNew { get; set; }

        // Migrated for Mobile Compatibility
        [JsonIgnore]
        public ReactiveCommand<Unit, Unit> AddDeviceCommand { get; private set; }

        [JsonIgnore]
        public ReactiveCommand<CaptureDeviceCombo, Unit> OpenCapCamSettings { get; private set; }

        /// <summary>
        /// A separate auto-property holding a ConfCamNameType; it is not linked to the class's own
        /// NameType, so setting one leaves the other unchanged.
        /// </summary>
        ConfCamNameType IConfDeviceComboItem.NameType { get; set; }

        public bool IsPlaceholder { get; set; }

        // This is used during startup to create the first combo if the user doesn't have any
        public static CaptureDeviceCombo Create()
        {
            // All the Create overloads funnel into the seven-argument one, passing null for
            // anything not given.
            return Create(null, null, null, null, null, null, null);
        }

        // This is used during startup to create the first combo if the user doesn't have any
        public static CaptureDeviceCombo Create(string name)
        {
            return Create(name, null, null, null, null, null, null);
        }

        // This is used durin app startip to create the capCam combos
        public static CaptureDeviceCombo Create(string name, IVideoDeviceId video, IAudioDeviceId microphone)
        {
            // The null-conditional reads let a null video or microphone pass through as null id,
            // moniker and name.
            return Create(name, video?.Id, video?.Moniker, video?.Name, microphone?.Id, microphone?.Moniker, microphone?.Name);
        }

        // This is used to create capCam combos from a saved file from app start up.
        public static CaptureDeviceCombo Create(string name, string videoId, string videoMoniker, string videoName, string microphoneId, string microphoneMoniker, string microphoneName)
        {
            // The combo gets a new GUID in uppercase braced form. Name is assigned after the
            // constructor's subscriptions exist, and NameType stays Custom.
            var service = Locator.Current.GetService<IAudioVideoDeviceService>();
            return new CaptureDeviceCombo(service)
            {
                Id = Guid.NewGuid().ToString("B").ToUpper(),
                Name = name,
                Video = new VideoDevice(service, videoId, videoMoniker, videoName),
                Microphone = new MicrophoneDevice(service, microphoneId, microphoneMoniker, microphoneName),
            };
        }

        // V3.X
        public void SetDeleteButton()
        {
            // A combo that is not newly added counts as in use when any renderer shares its video
            // moniker. In that case the method returns early and leaves NewlyAdded untouched.
            if (!NewlyAdded)
            {
                foreach (var renderer in Locator.Current.GetService<IVideoRenderService>().RenderCollection)
                {
                    if (((VideoRenderBase)renderer).Moniker == Video.Moniker)
                    {
                        IsInUse = true;
                        return;
                    }
                }
            }

            // Reached when no renderer matched or the combo was newly added. The flag is used up,
            // so the next call checks the renderers.
            NewlyAdded = false;
            IsInUse = false;
        }

        // V3.X might make this static to reduce reliance of CapCam objects
        public static async Task<bool> ProcessOpenConfCamSettingsAsync(ReactiveObject owner, CaptureDeviceCombo deviceCombo, bool isNewCamera)
        {
            // The work runs through UIThreadHelper because the dialog must be shown there.
            return await UIThreadHelper.RunAsync<bool>(async () =>
            {
                var capCamSettings = Locator.Current.GetService<CaptureCamSettingsViewModel>();
                // The settings view-model is a shared instance from the locator, so the mode and
                // selected indices must be set before each ShowDialog call.
                capCamSettings.IsNewCamera = isNewCamera;


                capCamSettings.SetSelectedAudioVideoIndex(deviceCombo);

                await capCamSettings.ShowDialog(owner, deviceCombo);

                // V3.0 new - source from another class
                return capCamSettings.SaveCameraSettings;
            });
        }

        /// <summary>
        /// The subscriptions are released first, so the nulling below cannot re-trigger the
        /// constructor's handlers.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // V3.2
                    disposables.Dispose();

                    // Dispose managed state (managed objects)
                    Video?.Dispose();
                    Video = null;
                    Microphone?.Dispose();
                    Microphone = null;
                    TestSpeaker = null;
                    OpenCapCamSettings = null;
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Passes false so that a finalizer touches no managed objects and only sets the disposed
        /// flag.
        /// </summary>
        ~CaptureDeviceCombo()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(true);
            // Once everything has been disposed explicitly, the finalizer no longer needs to run.
            GC.SuppressFinalize(this);
        }
    }
}
