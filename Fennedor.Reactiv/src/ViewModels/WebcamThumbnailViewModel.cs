/*
 * Exposes a camera or video stream as a library thumbnail, with one constructor each for a
 * capture-device combo, a conference-camera combo and a WebRTC render stream. Each constructor
 * copies the source's name, moniker, video and snapshot state, then keeps them in sync through
 * ReactiveUI subscriptions held in one CompositeDisposable. A reference count of canvas uses
 * drives InstanceActiveOnCanvas, which is published on the MessageBus. Only the capture-device
 * constructor ties activation to live rendering. While active, changes to connection type,
 * moniker, mode, mute and preview flag are throttled, combined with retry signals, and turned into
 * StartVideoRenderingAsync or StopVideoRenderingAsync calls. A started camera is held as one
 * IAsyncDisposable whose disposal stops it and resets the rendering state on the UI thread.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using FM.LiveSwitch;
using ReactiveUI;
using Splat;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Services.Tools;
using Window = System.Windows.Window;

namespace Fennedor.Reactiv.ViewModels
{
    public class WebcamThumbnailViewModel : BaseThumbnailViewModel, IActivatableViewModel
    {
        /// <summary>
        /// Set once by Dispose; the rendering and camera methods check it first and return early,
        /// with false or, in StartCameraAsync, a NotFound result.
        /// </summary>
        private bool disposed;
        private MicrophoneDevice microphone;
        private VideoDevice video;
        private bool isMirrorImage;

        private bool isCaptureDevice;

        private bool opacityMaskPopupEnabled;

        private double connectionDefaultX;
        private double connectionDefaultY;
        private double connectionDefaultScale;
        private double connectionZoomScale;
        private double connectionZoomCenterX;
        private double connectionZoomCenterY;

        /// <summary>
        /// Number of canvas uses, changed only under lock in Increment and Decrement; any value
        /// above zero makes InstanceActiveOnCanvas true.
        /// </summary>
        private int refCount;

        private bool videoMuted;

        private ConfCamBranding confCamBranding;
        private readonly IVideoRenderService vrs;

        public new ViewModelActivator Activator { get; }
        private readonly ZoomTeamsMuteService muteService;

        /// <summary>
        /// Each OnNext re-triggers the rendering pipeline after a three-second delay; see
        /// SignalForDelayedRetry.
        /// </summary>
        private Subject<Unit> delayedRetryRequest;
        /// <summary>
        /// An OnNext here re-triggers the rendering pipeline without delay.
        /// </summary>
        private Subject<Unit> immediateRetryRequest;
        /// <summary>
        /// Error handed to StopVideoRenderingAsync and read by the disposal action built in
        /// StartVideoRenderingAsync, which writes it to CameraErrorType after the camera stops;
        /// null there means CameraError.None.
        /// </summary>
        private CameraError? updateError;
        /// <summary>
        /// Stop action for the running camera: assigned after a successful start and cleared by
        /// StopVideoRenderingAsync once the stop has completed; accessed through the locked
        /// VideoRenderingAsyncDisp property.
        /// </summary>
        private IAsyncDisposable videoRenderingAsyncDisp;
        private int connectionMode;
        private bool videoRendering;
        private string videoMoniker;
        private int videoMode;
        private ScreenMirrorConnectionType videoType;
        private CameraError cameraErrorType;
        private System.Windows.Controls.Image snapshotImage;
        private bool showDefaultImage;
        private bool showSnapshotImage;
        private string snapshotVideoPath;
        private bool showSnapshotVideo;
        /// <summary>
        /// Holds the constructor-level subscriptions and the retry subjects, and is disposed and
        /// nulled in Dispose; activation-scoped subscriptions go to the activation's own disposable
        /// instead.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        private WebcamConnectionViewModel.OpacityMask connectionMask = WebcamConnectionViewModel.OpacityMask.Circle;
        /// <summary>
        /// Guards only the read and write of the VideoRenderingAsyncDisp reference.
        /// </summary>
        private object videoRenderLockObj = new object();

        //Added to handle Video when Camera is not in use and Mode is None
        private bool showLivePreview = true;



        /// <summary>
        /// Builds the thumbnail for a capture-device combo; it is the only constructor that
        /// resolves the render and mute services and registers the activation logic that starts and
        /// stops live camera rendering.
        /// </summary>
        public WebcamThumbnailViewModel(CaptureDeviceCombo deviceCombo)
        {
            Activator = new ViewModelActivator();

            vrs = Locator.Current.GetService<IVideoRenderService>();
            muteService = Locator.Current.GetService<ZoomTeamsMuteService>();

            IconKind = ReactivIconKind.ImageMoneyOutline;
            IsCaptureDevice = true;
            IsMirrorImage = false;

            ConnectionMask = WebcamConnectionViewModel.OpacityMask.Default;

            OpacityMaskPopupEnabled = false;


            HasThumbnail = true;
            ConnectionType = ScreenMirrorConnectionType.Webcam;
            ConnectionId = deviceCombo.Id;
            ConnectionMoniker = deviceCombo.Video?.Device?.Moniker;
            ConnectionName = deviceCombo.Name;
            ConnectionMode = deviceCombo.Video.ModeIndex;

            Video = deviceCombo.Video;

            Microphone = deviceCombo.Microphone;


            SnapshotImage = deviceCombo.Video?.Device?.SnapshotImage;

            SnapshotVideoPath = deviceCombo.Video?.Device?.SnapshotVideoPath;

            // ShowSnapshotImage has not been assigned yet and still holds false, so
            // ShowDefaultImage here depends only on the snapshot video; activation recomputes all
            // three flags.
            ShowSnapshotVideo = !string.IsNullOrWhiteSpace(SnapshotVideoPath);
            ShowDefaultImage = !ShowSnapshotImage && !ShowSnapshotVideo;


            AbsolutePath = deviceCombo.Id;

            // WhenAnyValue emits the current value on subscribe; Skip(1) drops it because the
            // constructor has already copied that value, so only later changes are applied,
            // marshalled to the UI thread. The same pattern repeats for each source property
            // below.
            disposables.Add(deviceCombo.WhenAnyValue(x => x.Video.Device.Moniker).Skip(1).ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(moniker =>
                {
                    this.ConnectionMoniker = moniker;
                }
            ));

            disposables.Add(deviceCombo.WhenAnyValue(x => x.Name).Skip(1).ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(name =>
                {
                    this.ConnectionName = name;
                }
            ));

            disposables.Add(deviceCombo.WhenAnyValue(x => x.Video).Skip(1).ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(v =>
                {
                    Video = v;
                }
            ));

            disposables.Add(deviceCombo.WhenAnyValue(x => x.Microphone).Skip(1).ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(m =>
                {
                    Microphone = m;
                }
            ));

            // A non-null snapshot image turns ShowSnapshotImage on; the default image shows only
            // when neither an image nor a video is shown.
            disposables.Add(
                deviceCombo.WhenAnyValue(x => x.Video.Device.SnapshotImage).Skip(1).ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(v =>
                    {
                        SnapshotImage = v;
                        ShowSnapshotImage = v is not null;

                        ShowDefaultImage = !ShowSnapshotImage && !ShowSnapshotVideo;
                    })
            );

            // A snapshot video takes priority over the image: with HasSnapshotVideo true,
            // ShowSnapshotImage becomes false even when an image exists.
            disposables.Add(
                deviceCombo.WhenAnyValue(x => x.Video.Device.SnapshotVideoPath, x => x.Video.Device.HasSnapshotVideo)
                    .Skip(1).ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(x =>
                    {
                        SnapshotVideoPath = x.Item1;
                        ShowSnapshotVideo = x.Item2;

                        ShowSnapshotImage = !ShowSnapshotVideo && SnapshotImage is not null;
                        ShowDefaultImage = !ShowSnapshotImage && !ShowSnapshotVideo;
                    })
            );

            disposables.Add(
                deviceCombo.WhenAnyValue(x => x.Video.ModeIndex).Skip(1).ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(x =>
                    {
                        ConnectionMode = x;
                    })
            );



            // RefCount maps to InstanceActiveOnCanvas: Increment from 0 to 1 makes it true, and
            // Decrement back to 0 makes it false.
            disposables.Add(this.WhenAnyValue(x => x.RefCount,
                    cnt =>
                    {
                        return cnt > 0;
                    })
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(b => { InstanceActiveOnCanvas = b; }));

            // Every value of InstanceActiveOnCanvas, including the initial one, is published as a
            // VideoDeviceOnCanvasEvent carrying the ConnectionMoniker current at that moment.
            disposables.Add(
                this.WhenAnyValue(x => x.InstanceActiveOnCanvas)
                    .Subscribe(x => { MessageBus.Current.SendMessage(new VideoDeviceOnCanvasEvent(x, ConnectionMoniker)); })
            );

            // Delay holds each retry for three seconds; StartWith supplies a first value so the
            // CombineLatest below can emit before any retry has been requested.
            delayedRetryRequest = new Subject<Unit>().DisposeWith(disposables);
            var delayedRetryRequestObs = delayedRetryRequest.Delay(TimeSpan.FromSeconds(3)).StartWith(Unit.Default);

            // Same shape as the delayed stream, but without a delay.
            immediateRetryRequest = new Subject<Unit>().DisposeWith(disposables);
            var immediateRetryRequestObs = immediateRetryRequest.StartWith(Unit.Default);

            // Only mute changes for a Device whose id equals ConnectionId update VideoMuted, while
            // Stream and Mirror messages are ignored; the new VideoMuted value then flows into the
            // rendering pipeline below.
            disposables.Add(
                MessageBus.Current.Listen<ComboDeviceVideoMuteChanged>()
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(x =>
                    {
                        switch (x.ComboDeviceType)
                        {
                            case ComboDeviceType.Device:
                                if (x.ComboDeviceId == ConnectionId)
                                    VideoMuted = x.VideoMuted;
                                break;
                            case ComboDeviceType.Stream:
                            case ComboDeviceType.Mirror:
                                break;
                        }
                    }
                    )
            );



            // Runs on each activation; everything registered with d is disposed on deactivation.
            this.WhenActivated(async d =>
            {
                // Stops any rendering left over from an earlier activation before the
                // subscriptions are rebuilt.
                if (VideoRenderingAsyncDisp is not null)
                    await StopVideoRenderingAsync();

                // With ShowLivePreview false, the combined pipeline below only stops rendering; a
                // camera starts only after ShowLivePreview is set back to true.
                ShowLivePreview = false;

                // Picks one visual by priority: a live ScreenVisual hides every placeholder, then
                // a snapshot video path, then a snapshot image, otherwise the default image. For
                // example, with no ScreenVisual but both a video path and an image, only
                // ShowSnapshotVideo is true.
                this.WhenAnyValue(x => x.SnapshotImage, x => x.ScreenVisual, x => x.SnapshotVideoPath)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(_ =>
                    {
                        if (ScreenVisual is not null)
                        {
                            ShowDefaultImage = false;
                            ShowSnapshotImage = false;
                            ShowSnapshotVideo = false;
                        }
                        else
                        {
                            if (!string.IsNullOrWhiteSpace(SnapshotVideoPath))
                            {
                                ShowSnapshotVideo = true;
                                ShowSnapshotImage = false;
                                ShowDefaultImage = false;
                            }
                            else if (SnapshotImage is not null)
                            {
                                ShowSnapshotImage = true;
                                ShowSnapshotVideo = false;
                                ShowDefaultImage = false;
                            }
                            else
                            {
                                ShowSnapshotImage = false;
                                ShowSnapshotVideo = false;
                                ShowDefaultImage = true;
                            }
                        }
                    })
                    .DisposeWith(d);

                // When the device currently rendering, matched by VideoMoniker, is reported
                // disposed, rendering stops with CameraError.NotFound, which the disposal action
                // writes to CameraErrorType, and a retry is scheduled three seconds later.
                MessageBus.Current.Listen<VideoDeviceDisposedEvent>()
                    .Where(x => x.Moniker == VideoMoniker)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(async x =>
                    {
                        if (VideoRendering)
                        {
                            await StopVideoRenderingAsync(CameraError.NotFound);

                            SignalForDelayedRetry(); //A little delay to allow the camera to be fully released from other processes
                        }
                    })
                    .DisposeWith(d);

                //Combine Retries
                this.WhenAnyValue(x => x.ConnectionType, x => x.ConnectionMoniker, x => x.ConnectionMode,
                        x => x.VideoMuted, x => x.ShowLivePreview,
                        (type, moniker, mode, muted, livePreview) =>
                            (type, moniker, mode, muted, livePreview)
                    )
                    .Throttle(TimeSpan.FromMilliseconds(50))
                    .CombineLatest(immediateRetryRequestObs, delayedRetryRequestObs, (c, i, b) => c)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(async x =>
                    {
                        // Tuple items: Item1 type, Item2 moniker, Item3 mode, Item4 muted, Item5
                        // live preview. Changes are throttled by 50 ms, so a burst of property
                        // updates yields one attempt, and CombineLatest re-emits the latest tuple
                        // whenever either retry stream fires. Rendering stops when the preview is
                        // off, the video is muted or the moniker is blank.
                        if (!x.Item5 || x.Item4 || string.IsNullOrWhiteSpace(x.Item2))
                        {
                            await StopVideoRenderingAsync();
                        }
                        else
                        {
                            // If the same type, mode and moniker (ignoring case) is already
                            // rendering, there is nothing to do; any other connection is stopped
                            // first, so one thumbnail runs one camera.
                            if (VideoRendering)
                            {
                                if (SameVideoConnection(x.Item1, x.Item2, x.Item3))
                                    return;

                                await StopVideoRenderingAsync();
                            }

                            // On failure the delayed retry re-emits the last tuple after three
                            // seconds, so a busy camera is tried again until it starts or the
                            // inputs change to a stop case.
                            var success = await StartVideoRenderingAsync(x.Item1, x.Item2, x.Item3);

                            if (!success)
                            {
                                SignalForDelayedRetry(); //A little delay to allow the camera to be fully released from other processes
                                return;
                            }
                        }
                    }).DisposeWith(d);

                // On deactivation a running camera is stopped; the async lambda runs as async
                // void, so disposal returns before the stop finishes.
                Disposable.Create(async () =>
                {
                    if (VideoRendering)
                        await StopVideoRenderingAsync();
                }).DisposeWith(d);
            });
        }


        /// <summary>
        /// Builds the thumbnail for a conference camera: mirroring, mask, default position, scale,
        /// zoom and branding come from the combo, and the microphone is a placeholder with
        /// SpecialMoniker.None. This constructor registers no activation rendering logic.
        /// </summary>
        public WebcamThumbnailViewModel(ConferenceDeviceCombo deviceCombo)
        {
            Activator = new ViewModelActivator();

            IconKind = ReactivIconKind.Webcam;
            IsCaptureDevice = false;
            IsMirrorImage = deviceCombo.IsMirrored;


            OpacityMaskPopupEnabled = false;

            HasThumbnail = true;
            ConnectionType = ScreenMirrorConnectionType.Webcam;
            ConnectionId = deviceCombo.Id;
            ConnectionMoniker = deviceCombo.Video?.Device?.Moniker;
            ConnectionName = deviceCombo.Name;


            // Without the suite license the mask is forced to Circle on both this thumbnail and
            // the combo, so the combo's own mask is overwritten too.
            if (Locator.Current.GetService<LicensingService>().CanRunSuite)
                ConnectionMask = deviceCombo.Mask;
            else
                ConnectionMask = deviceCombo.Mask = WebcamConnectionViewModel.OpacityMask.Circle;

            Video = deviceCombo.Video;

            Microphone = new MicrophoneDevice(string.Empty, SpecialMoniker.None, string.Empty);

            SnapshotImage = deviceCombo.Video?.Device?.SnapshotImage;

            SnapshotVideoPath = deviceCombo.Video?.Device?.SnapshotVideoPath;

            ShowSnapshotVideo = !string.IsNullOrWhiteSpace(SnapshotVideoPath);
            ShowSnapshotImage = SnapshotImage is not null && !ShowSnapshotVideo;
            ShowDefaultImage = !ShowSnapshotImage && !ShowSnapshotVideo;



            AbsolutePath = deviceCombo.Id;

            // Scale starts at the combo's default scale, which is also kept as
            // ConnectionDefaultScale.
            this.Scale = deviceCombo.DefaultScale;

            this.ConnectionDefaultX = deviceCombo.DefaultX;
            this.ConnectionDefaultY = deviceCombo.DefaultY;
            this.ConnectionDefaultScale = deviceCombo.DefaultScale;
            this.ConnectionZoomScale = deviceCombo.DefaultZoomScale;
            this.ConnectionZoomCenterX = deviceCombo.DefaultZoomCenterX;
            this.ConnectionZoomCenterY = deviceCombo.DefaultZoomCenterY;
            this.ConfCamBranding = deviceCombo.ConfCamBranding;


            #region Update Live Events
            disposables.Add(deviceCombo.WhenAnyValue(x => x.Video.Device.Moniker).Skip(1).ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(moniker =>
                {
                    this.ConnectionMoniker = moniker;
                }
            ));

            disposables.Add(deviceCombo.WhenAnyValue(x => x.Name).Skip(1).ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(name =>
                {
                    this.ConnectionName = name;
                }
            ));

            disposables.Add(deviceCombo.WhenAnyValue(x => x.Video).Skip(1).ObserveOn(RxApp.MainThreadScheduler)
                 .Subscribe(v =>
                 {
                     Video = v;
                 }
                 ));

            disposables.Add(
                deviceCombo.WhenAnyValue(x => x.Video.Device.SnapshotImage).Skip(1).ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(v =>
                    {
                        SnapshotImage = v;
                        ShowSnapshotImage = SnapshotImage is not null && !ShowSnapshotVideo;
                        ShowDefaultImage = !ShowSnapshotImage && !ShowSnapshotVideo;
                    })
            );

            disposables.Add(
                deviceCombo.WhenAnyValue(x => x.Video.Device.SnapshotVideoPath, x => x.Video.Device.HasSnapshotVideo)
                    .Skip(1).ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(x =>
                    {
                        SnapshotVideoPath = x.Item1;
                        ShowSnapshotVideo = x.Item2;

                        ShowSnapshotImage = !ShowSnapshotVideo && SnapshotImage is not null;
                        ShowDefaultImage = !ShowSnapshotImage && !ShowSnapshotVideo;
                    })
            );

            // Each later change to a branding property on the combo's ConfCamBranding is written
            // into this thumbnail's ConfCamBranding, one subscription per property.
            disposables.Add(deviceCombo.ConfCamBranding.WhenAnyValue(x => x.BrandingImagePosition)
            .Skip(1).ObserveOn(RxApp.MainThreadScheduler)
               .Subscribe(
                   x =>
                   {
                       this.ConfCamBranding.BrandingImagePosition = x;
                   }));

            disposables.Add(deviceCombo.ConfCamBranding.WhenAnyValue(x => x.BrandingImageOpacity)
            .Skip(1).ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(
                  x =>
                  {
                      this.ConfCamBranding.BrandingImageOpacity = x;
                  }));

            disposables.Add(deviceCombo.ConfCamBranding.WhenAnyValue(x => x.BrandingTitlePosition)
            .Skip(1).ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(
                  x =>
                  {
                      this.ConfCamBranding.BrandingTitlePosition = x;
                  }));

            disposables.Add(deviceCombo.ConfCamBranding.WhenAnyValue(x => x.BrandingImagePath)
            .Skip(1).ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(
                  x =>
                  {
                      this.ConfCamBranding.BrandingImagePath = x;
                  }));

            disposables.Add(deviceCombo.ConfCamBranding.WhenAnyValue(x => x.BrandingImageTitle1)
            .Skip(1).ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(
                  x =>
                  {
                      this.ConfCamBranding.BrandingImageTitle1 = x;
                  }));

            disposables.Add(deviceCombo.ConfCamBranding.WhenAnyValue(x => x.BrandingImageTitle2)
            .Skip(1).ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(
                  x =>
                  {
                      this.ConfCamBranding.BrandingImageTitle2 = x;
                  }));

            // Later mask changes on the combo replace ConnectionMask directly, without the license
            // check applied at construction.
            disposables.Add(deviceCombo.WhenAnyValue(x => x.Mask).Skip(1).ObserveOn(RxApp.MainThreadScheduler)
                 .Subscribe(mask =>
                 {
                     this.ConnectionMask = mask;
                 }
            ));
            #endregion 

            // Counts the playlist items already showing this camera: each
            // WebcamConnectionViewModel whose VideoMoniker equals ConnectionMoniker adds one, so
            // two matching items give RefCount 2. If no shell content service is registered, the
            // count stays 0.
            var playList = Locator.Current.GetService<IShellContentViewModel>();
            if (playList is not null)
            {
                foreach (var mediaItem in playList.Items)
                {
                    if (mediaItem is WebcamConnectionViewModel webcamConnection)
                    {
                        if (webcamConnection.VideoMoniker == ConnectionMoniker)
                        {
                            Increment();
                            this.InstanceActiveOnCanvas = true;
                        }
                    }
                }
            }

            // Subscribed after the playlist scan, so its first emission reflects the count found
            // there.
            disposables.Add(
this.WhenAnyValue(x => x.RefCount,
       cnt =>
       {
           return cnt > 0;
       })
   .ObserveOn(RxApp.MainThreadScheduler)
   .Subscribe(b => { InstanceActiveOnCanvas = b; }));

            disposables.Add(
                this.WhenAnyValue(x => x.InstanceActiveOnCanvas)
                    .Subscribe(x => { MessageBus.Current.SendMessage(new VideoDeviceOnCanvasEvent(x, ConnectionMoniker)); })
            );
        }

        /// <summary>
        /// Builds the thumbnail for a WebRTC render stream: id, moniker and absolute path all use
        /// the stream's moniker, the stream's Image becomes ScreenVisual, and video and microphone
        /// are empty device objects. Only the name is kept in sync afterwards.
        /// </summary>
        public WebcamThumbnailViewModel(IVideoRenderStreamBase deviceCombo)
        {
            Activator = new ViewModelActivator();
            ShowDefaultImage = true;
            IconKind = ReactivIconKind.MonitorEye;
            IsCaptureDevice = false;
            IsMirrorImage = false;

            OpacityMaskPopupEnabled = false;

            HasThumbnail = true;
            ConnectionType = ScreenMirrorConnectionType.WebRtcStream;
            ConnectionId = deviceCombo.Moniker;
            ConnectionMoniker = deviceCombo.Moniker;
            ConnectionName = deviceCombo.Name;

            Video = new VideoDevice();

            Microphone = new MicrophoneDevice();

            ScreenVisual = deviceCombo.Image;

            AbsolutePath = deviceCombo.Moniker;


            disposables.Add(deviceCombo.WhenAnyValue(x => x.Name).Skip(1).ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(name =>
                {
                    this.ConnectionName = name;
                }
            ));


            disposables.Add(this.WhenAnyValue(x => x.RefCount,
                           cnt =>
                           {
                               return cnt > 0;
                           })
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(b => { InstanceActiveOnCanvas = b; }));

            disposables.Add(
                this.WhenAnyValue(x => x.InstanceActiveOnCanvas)
                    .Subscribe(x => { MessageBus.Current.SendMessage(new VideoDeviceOnCanvasEvent(x, ConnectionMoniker)); })
            );
        }



        [XmlIgnore]
        public override bool IsSerializable => false;
        [XmlIgnore]
        public bool IsBgCamMode { get; set; }

        /// <summary>
        /// Private setter: changed only by the constructors and the combo subscription; Dispose
        /// clears the backing field directly.
        /// </summary>
        [XmlIgnore]
        public VideoDevice Video
        {
            get => video;
            private set => this.RaiseAndSetIfChanged(ref video, value);
        }

        [XmlIgnore]
        public MicrophoneDevice Microphone
        {
            get => microphone;
            private set => this.RaiseAndSetIfChanged(ref microphone, value);
        }

        /// <summary>
        /// Index into the camera's mode list; StartCameraAsync treats any value outside 0 to count
        /// minus 1 as a request for the default mode.
        /// </summary>
        [XmlIgnore]
        public int ConnectionMode
        {
            get => connectionMode;
            internal set => this.RaiseAndSetIfChanged(ref connectionMode, value);
        }


        [XmlIgnore]
        public bool IsMirrorImage
        {
            get => isMirrorImage;
            set => this.RaiseAndSetIfChanged(ref isMirrorImage, value);
        }

        [XmlIgnore]
        public bool OpacityMaskPopupEnabled
        {
            get => opacityMaskPopupEnabled;
            set => this.RaiseAndSetIfChanged(ref opacityMaskPopupEnabled, value);
        }

        private bool enabledInLibrary = true;

        /// <summary>
        /// Set by LibraryViewModel: while one instance of a camera is on the canvas, only that one
        /// stays enabled in the library.
        /// </summary>
        [XmlIgnore]
        public bool EnabledInLibrary
        {
            get => enabledInLibrary;
            set => this.RaiseAndSetIfChanged(ref enabledInLibrary, value);
        }

        [XmlIgnore]
        public bool IsCaptureDevice
        {
            get => isCaptureDevice;
            set => this.RaiseAndSetIfChanged(ref isCaptureDevice, value);
        }

        [XmlIgnore]
        public WebcamConnectionViewModel.OpacityMask ConnectionMask
        {
            get => connectionMask;
            set => this.RaiseAndSetIfChanged(ref connectionMask, value);
        }

        [XmlIgnore]
        public double ConnectionDefaultX
        {
            get => connectionDefaultX;
            set => this.RaiseAndSetIfChanged(ref connectionDefaultX, value);
        }
        [XmlIgnore]
        public double ConnectionDefaultY
        {
            get => connectionDefaultY;
            set => this.RaiseAndSetIfChanged(ref connectionDefaultY, value);
        }
        [XmlIgnore]
        public double ConnectionDefaultScale
        {
            get => connectionDefaultScale;
            set => this.RaiseAndSetIfChanged(ref connectionDefaultScale, value);
        }

        [XmlIgnore]
        public double ConnectionZoomScale
        {
            get => connectionZoomScale;
            set => this.RaiseAndSetIfChanged(ref connectionZoomScale, value);
        }
        [XmlIgnore]
        public double ConnectionZoomCenterX
        {
            get => connectionZoomCenterX;
            set => this.RaiseAndSetIfChanged(ref connectionZoomCenterX, value);
        }

        [XmlIgnore]
        public double ConnectionZoomCenterY
        {
            get => connectionZoomCenterY;
            set => this.RaiseAndSetIfChanged(ref connectionZoomCenterY, value);
        }


        /// <summary>
        /// Set from ComboDeviceVideoMuteChanged messages; true makes the rendering pipeline stop
        /// the camera.
        /// </summary>
        [XmlIgnore]
        public bool VideoMuted
        {
            get => videoMuted;
            set => this.RaiseAndSetIfChanged(ref videoMuted, value);
        }

        /// <summary>
        /// A private property rather than a bare field so that RaiseAndSetIfChanged notifies the
        /// WhenAnyValue that derives InstanceActiveOnCanvas.
        /// </summary>
        [XmlIgnore]
        private int RefCount
        {
            get => refCount;
            set => this.RaiseAndSetIfChanged(ref refCount, value);
        }

        [XmlIgnore]
        public ConfCamBranding ConfCamBranding
        {
            get => this.confCamBranding;
            set => this.RaiseAndSetIfChanged(ref this.confCamBranding, value);
        }


        /// <summary>
        /// The lock makes each read or write of the reference atomic across Task.Run threads and
        /// the UI thread; it does not span the start or stop operations themselves.
        /// </summary>
        [XmlIgnore]
        private IAsyncDisposable VideoRenderingAsyncDisp
        {
            get { lock (this.videoRenderLockObj) { return this.videoRenderingAsyncDisp; } }
            set { lock (this.videoRenderLockObj) { this.videoRenderingAsyncDisp = value; } }
        }


        /// <summary>
        /// Set true on the UI thread only after a successful start; the disposal action and a
        /// failed start set it back to false.
        /// </summary>
        [XmlIgnore]
        public bool VideoRendering
        {
            get => videoRendering;
            private set => this.RaiseAndSetIfChanged(ref videoRendering, value);
        }

        /// <summary>
        /// Moniker of the camera actually rendering, null when stopped; matched against
        /// VideoDeviceDisposedEvent and compared in SameVideoConnection.
        /// </summary>
        [XmlIgnore]
        public string VideoMoniker
        {
            get => videoMoniker;
            set => this.RaiseAndSetIfChanged(ref videoMoniker, value);
        }

        /// <summary>
        /// Mode index passed to the last successful start, 0 when stopped; the raw index is stored
        /// even when it was out of range and a default mode was used.
        /// </summary>
        [XmlIgnore]
        public int VideoMode
        {
            get => videoMode;
            set => this.RaiseAndSetIfChanged(ref videoMode, value);
        }

        [XmlIgnore]
        public ScreenMirrorConnectionType VideoType
        {
            get => videoType;
            internal set => this.RaiseAndSetIfChanged(ref videoType, value);
        }

        /// <summary>
        /// Error from the last failed start or the one passed to a stop; None after a successful
        /// start or a stop without an error.
        /// </summary>
        [XmlIgnore]
        public CameraError CameraErrorType
        {
            get => this.cameraErrorType;
            set => this.RaiseAndSetIfChanged(ref this.cameraErrorType, value);
        }
        [XmlIgnore]
        public System.Windows.Controls.Image SnapshotImage
        {
            get => this.snapshotImage;
            internal set => this.RaiseAndSetIfChanged(ref this.snapshotImage, value);
        }

        /// <summary>
        /// Shown when neither a snapshot image nor a snapshot video is shown; during activation a
        /// live ScreenVisual hides it.
        /// </summary>
        public bool ShowDefaultImage
        {
            get => this.showDefaultImage;
            set => this.RaiseAndSetIfChanged(ref this.showDefaultImage, value);
        }

        public bool ShowSnapshotImage
        {
            get => this.showSnapshotImage;
            set => this.RaiseAndSetIfChanged(ref this.showSnapshotImage, value);
        }

        /// <summary>
        /// Path of the device's snapshot video; during activation a non-blank value selects the
        /// video placeholder over the image.
        /// </summary>
        [XmlIgnore]
        public string SnapshotVideoPath
        {
            get => this.snapshotVideoPath;
            set => this.RaiseAndSetIfChanged(ref this.snapshotVideoPath, value);
        }

        [XmlIgnore]
        public bool ShowSnapshotVideo
        {
            get => this.showSnapshotVideo;
            set => this.RaiseAndSetIfChanged(ref this.showSnapshotVideo, value);
        }

        [XmlIgnore]
        public bool ShowLivePreview
        {
            get => showLivePreview;
            set => this.RaiseAndSetIfChanged(ref showLivePreview, value);
        }


        /// <summary>
        /// Locks on the instance so concurrent calls don't lose counts; the change notification
        /// raised by RefCount leads to InstanceActiveOnCanvas being updated on the UI thread.
        /// </summary>
        public void Increment()
        {
            lock (this)
            {
                RefCount++;
            }
        }

        /// <summary>
        /// Never goes below zero and returns true when no canvas uses remain: from 1 it drops to 0
        /// and returns true, from 0 it stays 0 and also returns true, and from 2 it returns false.
        /// </summary>
        public bool Decrement()
        {
            lock (this)
            {
                if (RefCount > 0)
                    RefCount--;

                return RefCount == 0;
            }
        }

        /// <summary>
        /// A device or stream thumbnail has no source file, so the flag is always cleared.
        /// </summary>
        public override void UpdateMissingFileFlag()
        {
            SourceFileMissing = false;
        }


        /// <summary>
        /// Compares a requested connection with the one currently rendering; monikers match
        /// ignoring case, so a differently cased moniker for the same camera does not cause a
        /// restart.
        /// </summary>
        private bool SameVideoConnection(ScreenMirrorConnectionType videoType, string videoMoniker, int videoMode)
        {
            return videoType == this.VideoType
                && videoMode == this.VideoMode
                && String.Equals(videoMoniker, this.VideoMoniker, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the combo device type fits this thumbnail's kind (Device for capture devices,
        /// any other type otherwise) and the id equals ConnectionId.
        /// </summary>
        private bool SameComboDevice(ComboDeviceType deviceType, string deviceId)
        {
            return ((deviceType == ComboDeviceType.Device) == this.IsCaptureDevice) && (deviceId == this.ConnectionId);
        }



        /// <summary>
        /// Starts a webcam on a pool thread and returns whether it succeeded. State bound to the UI
        /// is updated through UIThreadHelper, and on success the stop logic is captured in
        /// VideoRenderingAsyncDisp for StopVideoRenderingAsync to run later. Any type other than
        /// Webcam throws ArgumentNullException naming type.
        /// </summary>
        public Task<bool> StartVideoRenderingAsync(ScreenMirrorConnectionType type, string moniker, int mode)
        {
            if (type == ScreenMirrorConnectionType.Webcam)
            {
                return Task.Run(async () =>
                {
                    if (disposed)
                        return false;

                    // Keep in local variable (to prevent other threads from messing with this)
                    var start = await StartCameraAsync(moniker, mode);

                    // On failure all rendering state is cleared and the error is kept; on success
                    // the new visual and the connection used become current, and
                    // SameVideoConnection later compares against them.
                    UIThreadHelper.Run(() =>
                    {
                        if (start.Failed)
                        {
                            VideoRendering = false;
                            this.CameraErrorType = start.Error;
                            ScreenVisual = null;
                            VideoType = ScreenMirrorConnectionType.Unknown;
                            VideoMoniker = null;
                            VideoMode = 0;
                            VideoRendering = false;
                        }
                        else
                        {
                            this.CameraErrorType = CameraError.None;
                            ScreenVisual = start.Visual;
                            VideoType = ScreenMirrorConnectionType.Webcam;
                            VideoMoniker = moniker;
                            VideoMode = mode;
                            VideoRendering = true;
                        }

                        SourceFileMissing = false;
                        CanExecuteIO = true;
                    });

                    if (start.Successful)
                    {
                        // The closure captures this start's moniker, so the stop releases the
                        // camera that was started even if properties change later.
                        VideoRenderingAsyncDisp = AsyncDisposable.Create(async () =>
                        {
                            await StopCameraAsync(moniker);

                            UIThreadHelper.Run(() =>
                            {
                                VideoRendering = false;

                                // Reports the error passed to StopVideoRenderingAsync, or None for
                                // a stop without one.
                                if (updateError is not null)
                                    this.CameraErrorType = updateError.Value;
                                else
                                    this.CameraErrorType = CameraError.None;

                                ScreenVisual = null;
                                VideoMoniker = null;
                                VideoType = ScreenMirrorConnectionType.Unknown;
                                VideoMode = 0;
                            });
                        });
                    }

                    return start.Successful;
                });
            }
            throw new ArgumentNullException(nameof(type));
        }

        /// <summary>
        /// Returns false once disposed, and true when nothing is running or after the stop has
        /// finished. The cameraError is stored in updateError before disposing, so the disposal
        /// action reports it: passing NotFound leaves CameraErrorType as NotFound after the stop.
        /// </summary>
        public Task<bool> StopVideoRenderingAsync(CameraError? cameraError = null)
        {
            return Task.Run(async () =>
            {
                if (disposed)
                    return false;

                var disp = VideoRenderingAsyncDisp;
                if (disp is null)
                    return true;

                // Store the cameraError so it can be handled in the async RasyncDispose Action
                updateError = cameraError;

                await disp.DisposeAsync().ConfigureAwait(false);

                // Cleared after the stop completes, so the next check sees no running camera.
                VideoRenderingAsyncDisp = null;

                return true;
            });
        }

        /// <summary>
        /// Resolves a render mode, then starts the camera through the video render service. Every
        /// failure is returned as a WebcamConnectionStartResult carrying an error rather than an
        /// exception: a disposed instance or blank moniker gives NotFound, and a thrown exception
        /// gives FailedToStart.
        /// </summary>
        private Task<WebcamConnectionStartResult> StartCameraAsync(string moniker, int modeIndex)
        {
            return Task.Run(async () =>
            {
                if (disposed)
                    return new WebcamConnectionStartResult(CameraError.NotFound);

                if (string.IsNullOrWhiteSpace(moniker))
                    return new WebcamConnectionStartResult(CameraError.NotFound);

                // Determine rendering mode

                VideoRenderCameraModesResult modesResult;
                VideoRenderCameraMode renderCameraMode;

                try
                {
                    // Determine rendering mode
                    modesResult = await vrs.GetCameraRenderingModesAsync(moniker);

                    if (modesResult.Failed)
                        return new WebcamConnectionStartResult(modesResult);

                    // An out-of-range index, such as -1 or one equal to the mode count, asks the
                    // service for a default mode instead: capture devices target 1920x1080 with
                    // the AV capture settings, conference cameras 1280x720 with the conference
                    // settings, each at those settings' DefaultFPS.
                    if (modeIndex < 0 || modeIndex >= modesResult.Modes.Count)
                    {
                        // We need to determine the default mode

                        var playerSettings = Locator.Current.GetService<PlayerSettings>();
                        VideoRenderCameraDefaultModeResult defaultModeResult;


                        if (IsCaptureDevice)
                        {
                            defaultModeResult = await vrs.GetCameraRenderingDefaultModeAsync(moniker,
                                playerSettings.AVCaptureCameraModes,
                                1920, 1080, playerSettings.AVCaptureCameraModes.DefaultFPS);
                        }
                        else
                        {
                            defaultModeResult = await vrs.GetCameraRenderingDefaultModeAsync(moniker,
                                playerSettings.ConferenceCameraModes,
                                1280, 720, playerSettings.ConferenceCameraModes.DefaultFPS);
                        }

                        if (defaultModeResult.Failed)
                            return new WebcamConnectionStartResult(defaultModeResult);

                        renderCameraMode = defaultModeResult.DefaultMode;
                    }
                    else
                    {
                        renderCameraMode = modesResult.Modes[modeIndex];
                    }
                }
                catch (Exception ex)
                {
                    return new WebcamConnectionStartResult(CameraError.FailedToStart);
                }

                // Start the camera
                VideoRenderCameraStartResult result;
                //To handle the situation when device remains in Muted State
                try
                {
                    result = await vrs.StartCameraRenderingAsync(moniker, renderCameraMode);
                }
                catch (Exception ex)
                {
                    return new WebcamConnectionStartResult(CameraError.FailedToStart);
                }

                // When the camera is reported in use, the mute service's scan command runs with
                // this thumbnail; any other result, success or another error, runs its reset
                // command. Either way the start result is returned unchanged.
                if (result.Error == VideoRenderCameraError.InUse)
                {
                    // Let's signal to unmute all
                    await this.muteService.ScanCommand.Execute(this);
                }
                else
                {
                    // Reset
                    await this.muteService.ResetCommand.Execute(this);
                }

                return new WebcamConnectionStartResult(result);
            });
        }

        /// <summary>
        /// Returns false without calling the service when disposed or when the moniker is empty;
        /// otherwise it stops rendering, runs the mute reset and returns the service's success
        /// flag.
        /// </summary>
        private Task<bool> StopCameraAsync(string moniker)
        {
            return Task.Run(async () =>
            {
                if (disposed)
                    return false;

                if (string.IsNullOrEmpty(moniker))
                    return false;

                var stopResult = await vrs.StopCameraRenderingAsync(moniker);

                // Reset
                await this.muteService.ResetCommand.Execute();

                return stopResult.Successful;
            });
        }


        /// <summary>
        /// Feeds the delayed retry stream, so after three seconds the combined pipeline
        /// re-evaluates its latest inputs. After the subject is disposed, Rx throws
        /// ObjectDisposedException from OnNext, which the catch absorbs.
        /// </summary>
        public void SignalForDelayedRetry()
        {
            try
            {
                this.delayedRetryRequest?.OnNext(Unit.Default);
            }
            catch (Exception) { }
        }


        #region IDisposable support

        /// <summary>
        /// As async void, the caller returns at the first await, and the remaining steps, including
        /// base.Dispose, run after the stop completes. The stop runs before disposed is set because
        /// StopVideoRenderingAsync returns early once disposed is true. Exceptions inside the try
        /// are swallowed, so base.Dispose still runs.
        /// </summary>
        protected override async void Dispose(bool disposing)
        {
            try
            {
                if (!disposed)
                {
                    if (disposing)
                    {

                        if (VideoRenderingAsyncDisp is not null)
                        {
                            await StopVideoRenderingAsync();
                        }
                        if (disposables is not null)
                        {
                            disposables.Dispose();
                            disposables = null;
                        }

                        video = null;
                        microphone = null;
                    }
                    disposed = true;
                }
            }
            catch (Exception) { }

            base.Dispose(disposing);
        }

        #endregion
    }

}
