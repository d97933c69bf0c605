/*
 * Presents one live webcam or WebRTC stream as a media item, bound to a library thumbnail whose
 * settings it copies and keeps following. Init wires the main pipeline: changes to connection
 * type, moniker, mode or mute are throttled, combined with two retry signals and turned into
 * StartVideoRenderingAsync or StopVideoRenderingAsync calls on the main thread. A start runs on
 * the thread pool through the video render service and leaves a stop action in
 * disposeVideoRendering. A stop clears that set and waits on stopRenderingResult, which the stop
 * action completes through SetResults. Audio input, combo reference counts and subscriptions each
 * live in their own CompositeDisposable, cleared before each change and in Dispose, after which
 * the disposed flag makes the start and stop methods return early.
 */
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using ReactiveUI;
using Splat;
using System.Reactive.Subjects;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Xml.Serialization;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.ViewModels;
using System.Reactive;
using System.Windows.Controls;
using System.Windows;
using Fennedor.Core;
using System.IO;
using Fennedor.Reactiv.Resources;
using System.Windows.Media.Imaging;
using System.Linq;
using Fennedor.Reactiv.ViewModels.Speech;
using System.Reactive.Concurrency;

namespace Fennedor.Reactiv.ViewModels
{
	/// <summary>
	/// Members not declared here, such as AnnotationViewModel, OriginalSize, Width, Height,
	/// LoadedFromFile, SourceFileMissing and CanExecuteIO, are inherited from MediaItemViewModel.
	/// </summary>
	public class WebcamConnectionViewModel : MediaItemViewModel
	{
		/// <summary>
		/// Shape applied to a conference camera: GetMaskSize turns it into a size, and Init maps it
		/// to one of the four *Selected flags.
		/// </summary>
		public enum OpacityMask
		{
			Default = 0,
			Circle = 1,
			Square = 2,
			Rect4_3 = 3
		}

		/// <summary>
		/// Set by Dispose only after the disposable sets are cleared; the start, stop, audio and
		/// combo methods check it and do nothing afterwards.
		/// </summary>
		private bool disposed;
		/// <summary>
		/// Shared by all instances; shown in place of the device snapshot whenever the licensing
		/// service reports that the suite cannot run.
		/// </summary>
		private static Image unlicensedImage = new Image { Source = new BitmapImage(new Uri(@"pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/Logos/ReactivSUITEWithLogoAndTagline_FreemiumDefaultCamThumnail.png")) };
		/// <summary>
		/// Exists only while StopVideoRenderingAsync waits: created before the stop action runs,
		/// completed by SetResults at the end of that action, then reset to null.
		/// </summary>
		private TaskCompletionSource<bool> stopRenderingResult;
        private bool _IsBgCam;

		/// <summary>
		/// One set per concern so each can be torn down alone: audio input stop, video stop action
		/// and combo reference release. Clearing a set disposes its items, which runs the stop code
		/// they wrap.
		/// </summary>
		private readonly CompositeDisposable disposeAudioRendering = new CompositeDisposable();
        private readonly CompositeDisposable disposeVideoRendering = new CompositeDisposable();
        private readonly CompositeDisposable disposeChangeCombo = new CompositeDisposable();
        /// <summary>
        /// cdisposables holds what Init creates and lives until Dispose; sdisposables holds
        /// snapshot and device subscriptions that UpdateWebcamThumbnail replaces on every call.
        /// </summary>
        private readonly CompositeDisposable cdisposables = new CompositeDisposable();
		private readonly CompositeDisposable sdisposables = new CompositeDisposable();

		/// <summary>
		/// Resolves services only; Init must still be called with a thumbnail before the rendering
		/// pipeline and the commands exist.
		/// </summary>
		public WebcamConnectionViewModel()
		{
			ars = Locator.Current.GetService<IAudioRenderService>();
			vrs = Locator.Current.GetService<IVideoRenderService>();
			MuteService = Locator.Current.GetService<ZoomTeamsMuteService>();

			HasThumbnail = true;
		}

		/// <summary>
		/// Same service lookup as the parameterless constructor, then builds everything through
		/// Init.
		/// </summary>
		public WebcamConnectionViewModel(WebcamThumbnailViewModel tbvm) 
		{
			ars = Locator.Current.GetService<IAudioRenderService>();
			vrs = Locator.Current.GetService<IVideoRenderService>();
			MuteService = Locator.Current.GetService<ZoomTeamsMuteService>();
			Init(tbvm);			
		}

		/// <summary>
		/// Connects this item to a thumbnail and builds every subscription and command. tbvm is
		/// dereferenced at once, so it must not be null here, unlike in UpdateWebcamThumbnail.
		/// </summary>
		public void Init(WebcamThumbnailViewModel tbvm)
		{
			// Capture devices never mirror. Conference cameras take the mirror flag from broadcast
			// messages for their CamMoniker and, at start, from their combo in the conference
			// settings.
			if (tbvm.IsCaptureDevice)
			{
				IsMirrorImage = false;
			}
			else
			{
				MessageBus.Current.Listen<VideoDeviceMirrorStateChanged>().ObserveOn(RxApp.MainThreadScheduler).Subscribe(x =>
				{
					if (x.Moniker == CamMoniker)
						IsMirrorImage = x.Mirrored;
				}).DisposeWith(cdisposables);
                // Both lookups are null-conditional, so a missing settings service or combo leaves
                // IsMirrorImage unchanged.
                var combos = Locator.Current.GetService<ConferenceDeviceSettingsViewModel>()?.Combos;
                var combo = combos?.FirstOrDefault(x => x.Video.Moniker == tbvm.ConnectionMoniker);
                if (combo != null)
                    IsMirrorImage = combo.IsMirrored;
            }
            AnnotationViewModel.Parent = this;
            AnnotationViewModel.IsCameraSettingsSupported = true;

			// This call clears sdisposables, so the snapshot subscriptions added further down must
			// come after it to survive.
			UpdateWebcamThumbnail(tbvm);

            // The immediate signal comes from RetryCommand; the delayed one is sent after a failed
            // start or a device disposal and fires three seconds later. StartWith gives each an
            // initial value, because CombineLatest emits nothing until every source has produced
            // one.
            immediateRetryRequest = new Subject<Unit>().DisposeWith(cdisposables);
            var immediateRetry = immediateRetryRequest.AsObservable().StartWith(Unit.Default);

			delayedRetryRequest = new Subject<Unit>().DisposeWith(cdisposables);
            var delayedRetry = delayedRetryRequest.AsObservable().Delay(TimeSpan.FromSeconds(3)).StartWith(Unit.Default);

			// Throttle folds a burst of property changes, such as the ones UpdateWebcamThumbnail
			// makes one after another, into a single tuple after 50 ms of quiet. Each retry signal
			// makes CombineLatest emit the last tuple again, so a retry repeats the same start
			// attempt.
			this.WhenAnyValue
			(
				x => x.ConnectionType,
				x => x.ConnectionMoniker,
				x => x.ConnectionMode,
				x => x.VideoMuted,
				(type, moniker, mode, muted) => (type: type, moniker: moniker, mode: mode, muted: muted)
			)
			.Throttle(TimeSpan.FromMilliseconds(50))
			.CombineLatest(immediateRetry, delayedRetry, (c, i, d) => c)
			.ObserveOn(RxApp.MainThreadScheduler)
			.Subscribe(async x =>
			{
                // Rendering is wanted only while unmuted with a nonblank moniker; any other tuple
                // stops the current rendering.
                if (!x.muted && !string.IsNullOrWhiteSpace(x.moniker))
                {
                    // A differing connection is stopped before the new start, so only one stop
                    // action sits in disposeVideoRendering at a time.
                    if (VideoRendering)
                    {
                        if (SameVideoConnection(x.type, x.moniker, x.mode))
                            return;			// no need to change, update was triggered by more than one property change
						await StopVideoRenderingAsync();
					}					
					// Example: a camera in use makes the start fail, the delayed retry fires three
					// seconds later and this handler runs again with the same tuple, and it keeps
					// doing so while starts fail.
					var started = await StartVideoRenderingAsync(x.type, x.moniker, x.mode);
                    if (!started)
						this.SignalForDelayedRetry();
                }
				else
				{
					await StopVideoRenderingAsync();
				}
			}).DisposeWith(cdisposables);

			// Follows the device snapshot only until the next UpdateWebcamThumbnail call, which
			// clears sdisposables and adds its own snapshot subscription. Without a license the
			// fixed image replaces the device's.
			this.WhenAnyValue(x => x.Video.Device.SnapshotImage)
			.ObserveOn(RxApp.MainThreadScheduler)
			.Subscribe(
				(Image image) =>
				{
					if (!Locator.Current.GetService<LicensingService>().CanRunSuite)
					{
						RenderOptions.SetBitmapScalingMode(unlicensedImage, BitmapScalingMode.HighQuality);
						this.SnapshotImage = unlicensedImage;
					}
					else
					{
						this.SnapshotImage = image;
					}
					
					// Visibility is recomputed only while muted, because only the muted state
					// shows a snapshot.
					if (this.VideoMuted)
					{
						UpdateThumbnailVisibilityState();
					}
				}).DisposeWith(sdisposables);

			this.WhenAnyValue(x => x.Video.Device.SnapshotVideoPath)
			.ObserveOn(RxApp.MainThreadScheduler)
			.Subscribe(
				(string path) =>
				{
					this.SnapshotVideoPath = path;
					if (this.VideoMuted)
					{
						UpdateThumbnailVisibilityState();
					}
				}).DisposeWith(sdisposables);

			// Mute changes broadcast for the same combo, including those sent by ToggleVideoMute
			// on any instance, set VideoMuted, which in turn feeds the rendering pipeline above.
			MessageBus.Current.Listen<ComboDeviceVideoMuteChanged>()
				.Where(x => SameComboDevice(x.ComboDeviceType, x.ComboDeviceId))
				.ObserveOn(RxApp.MainThreadScheduler)
				.Subscribe(x => this.VideoMuted = x.VideoMuted).DisposeWith(cdisposables);

            // Re-localizes the current error text whenever the culture changes.
            LocalizationProviderHelper.Instance.CurrentCultureObservable
				.ObserveOn(RxApp.MainThreadScheduler)
				.Subscribe(x => CameraErrorText = GetErrorText(CameraErrorType)).DisposeWith(cdisposables);

			// When the device now rendering is disposed, stopping with NotFound records that error
			// through updateError, and the delayed retry tries a new start three seconds later.
			// Thumbnail subscriptions are dropped whether or not video was muted.
			MessageBus.Current.Listen<VideoDeviceDisposedEvent>()
				.Where(x => x.Moniker == VideoMoniker)
				.ObserveOn(RxApp.MainThreadScheduler)
				.Subscribe(async (x) =>
				{
					if (!this.VideoMuted)
					{
						await this.StopVideoRenderingAsync(CameraError.NotFound);						
						this.SignalForDelayedRetry();
					}
					this.thumbnailSubscriptionsDisposable.Clear();
				}).DisposeWith(cdisposables);

            // Keeps the annotation layer's mask flag in step with the popup.
            this.WhenAnyValue(x => x.OpacityMaskPopupEnabled)
				.ObserveOn(RxApp.MainThreadScheduler)
				.Subscribe(x => this.AnnotationViewModel.ConferenceCamMaskEnabled = x).DisposeWith(cdisposables);

            // Disabling controls hides them and closes the mask popup; enabling only shows them
            // again.
            this.WhenAnyValue(x => x.DisableControls)
				.ObserveOn(RxApp.MainThreadScheduler)
				.Subscribe((hide) =>
				{
					ShowControls = !hide;
					if (hide)
					{
						OpacityMaskPopupEnabled = false;
					}
				}).DisposeWith(cdisposables);

			// Each ConnectionId change moves this item's reference from the old combo to the new
			// one through ChangeComboAsync.
			this.WhenAnyValue(x => x.ConnectionId).Subscribe(async (id) =>
			{
				await ChangeComboAsync(id);
            }).DisposeWith(cdisposables);

            // Each microphone device change restarts audio input through
            // ChangeAudioRenderingAsync.
            this.WhenAnyValue(x => x.Microphone.Device).Subscribe(async (d) =>
            {
				await ChangeAudioRenderingAsync(d);
            }).DisposeWith(cdisposables);

			this.ToggleVideoMuteCommand = ReactiveCommand.Create(ToggleVideoMute).DisposeWith(cdisposables);

			// Retry is disabled while ConnectionMoniker is blank, since the pipeline would only
			// stop rendering for such a tuple.
			IObservable<bool> canChange = this.WhenAnyValue(x => x.ConnectionMoniker, (moniker) => !string.IsNullOrWhiteSpace(moniker)).ObserveOn(RxApp.MainThreadScheduler);
			RetryCommand = ReactiveCommand.Create(() => SignalForImmediateRetry(), canChange).DisposeWith(cdisposables);

			var lService = Locator.Current.GetService<LicensingService>();
			HasThumbnail = true;

            // Conference cameras: the settings command edits the combo with this ConnectionId and
            // copies the chosen device, mode, mirror, mask and zoom back onto this item.
            if (!IsCaptureDevice)
            {
				var confCamSettings = Locator.Current.GetService<ConferenceCamSettingsViewModel>();
				var confDeviceSettings = Locator.Current.GetService<ConferenceDeviceSettingsViewModel>();
				OpenComfCamSettings = ReactiveCommand.CreateFromTask(async () =>
				{
					var combo = confDeviceSettings.Combos.FirstOrDefault(item => item.Id == this.ConnectionId);
					if (combo == null) return false;
					// The values are copied whatever the dialog returned; the result is only
					// passed on to the caller.
					bool result = await confCamSettings.ShowDialog(this, combo);
					UIThreadHelper.Run(() =>
					{
						this.Video = combo.Video;
						this.CamMoniker = combo.Video.Moniker;
						this.ConnectionMoniker = combo.Video.Moniker;
						this.ConnectionMode = combo.Video.ModeIndex;
						this.IsMirrorImage = confCamSettings.IsMirrorImage;
						this.ConferenceCamMask = confCamSettings.GetMask();
						this.ZoomScale = confCamSettings.CameraZoomFactor;
						// The dialog gives a normalized zoom center, scaled here to this item's
						// size; for example 0.5 with a width of 1280 gives 640.
						this.ZoomCenterX = confCamSettings.CameraNormalizedZoomCenter.X * this.Width;
						this.ZoomCenterY = confCamSettings.CameraNormalizedZoomCenter.Y * this.Height;
					});

					// Announces the mirror flag so every other instance listening for this
					// moniker, as set up at the start of Init, adopts it.
					MessageBus.Current.SendMessage(new VideoDeviceMirrorStateChanged(this.CamMoniker, this.IsMirrorImage));
					return result;
				}).DisposeWith(cdisposables);

				// Zoom comes from the combo's stored defaults, or from identity values when no
				// combo matches, but only for items not restored from a file or a layout, which
				// keep their saved zoom.
				var combo1 = confDeviceSettings.Combos.FirstOrDefault(item => item.Id == this.ConnectionId);
				if (combo1 != null)
				{
					if (!LoadedFromFile && !LoadedFromLayouts)
					{
						this.ZoomScale = combo1.DefaultZoomScale;
						this.ZoomCenterX = combo1.DefaultZoomCenterX;
						this.ZoomCenterY = combo1.DefaultZoomCenterY;
					}
				}
				else
				{
					if (!LoadedFromFile && !LoadedFromLayouts)
					{
						this.ZoomScale = 1.0;
						this.ZoomCenterX = 0.0;
						this.ZoomCenterY = 0.0;
					}
				}

				// Example: a scale of 1.5 marks the item zoomed, while 1.0 does not.
				this.Zoomed = ZoomScale > 1.0;

			}
			else
			{
				
				// Capture devices use their own settings services and also copy the microphone,
				// but not mirror, mask or zoom.
				var captureCamSettings = Locator.Current.GetService<CaptureCamSettingsViewModel>();
				var captureDeviceSettings = Locator.Current.GetService<CaptureDeviceSettingsViewModel>();
				OpenComfCamSettings = ReactiveCommand.CreateFromTask(async () =>
				{
					var combo = captureDeviceSettings.Combos.FirstOrDefault(item => item.Id == this.ConnectionId);
					if (combo == null) return false;
					bool result = await captureCamSettings.ShowDialog(this, combo);
					UIThreadHelper.Run(() =>
					{
						this.Video = combo.Video;
						this.Microphone = combo.Microphone;
						this.CamMoniker = combo.Video.Moniker;
						this.ConnectionMoniker = combo.Video.Moniker;
						this.ConnectionMode = combo.Video.ModeIndex;
					});
					return result;
				}).DisposeWith(cdisposables);
			}

			// ChangeComboCommand steps to the next thumbnail of the matching library tab and
			// rebinds this item to it; when there is none it returns null and changes nothing, and
			// the tab's observable decides when it can run.
			if (IsCaptureDevice)
			{
				var deviceTab = Locator.Current.GetService<LibraryDeviceTabViewModel>();
				ChangeComboCommand = ReactiveCommand.Create(() =>
				{
					var next = deviceTab.GetNextWebcamThumbnail(this.ConnectionId);
					if (next != null)
					{
						this.UpdateWebcamThumbnail(next);
					}
					return next;
				}, deviceTab.CanGetNextWebcamThumbnail).DisposeWith(cdisposables);
			}
			else
			{
				// Licensed conference cameras select the option that matches ConferenceCamMask,
				// with unknown values treated as Default; without a license the circle mask is
				// forced.
				if(lService.CanRunSuite)
				{
					switch (this.ConferenceCamMask)
					{
						case OpacityMask.Circle:
							this.CircleSelected = true;
							break;
						case OpacityMask.Square:
							this.SquareSelected = true;
							break;
						case OpacityMask.Rect4_3:
							this.RectSelected = true;
							break;
						case OpacityMask.Default:
						default:
							this.DefaultSelected = true;
							break;
					}
				}
				else
				{
					this.CircleSelected = true;
					this.ConferenceCamMask = OpacityMask.Circle;
				}

				this.IsAnnotatable = false;

				// Unlicensed items show fixed branding at full opacity. Licensed items copy the
				// thumbnail's branding, showing the image only if its file exists and the text
				// only if either title is nonblank.
				if(tbvm != null && tbvm.ConfCamBranding != null )
                {
					this.BrandingImagePosition = tbvm.ConfCamBranding.BrandingImagePosition;
					this.BrandingTextPosition = tbvm.ConfCamBranding.BrandingTitlePosition;

					if (!Locator.Current.GetService<LicensingService>().CanRunSuite)
					{
						this.VendorBrandImage = @"pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/ReactivSymbol_OnBlack.png";
						this.VendorBrandText1 = "Powered By";
						this.VendorBrandText2 = "Reactiv SUITE";
						this.ShowBrandingImage = true;
						this.ShowBrandingText = true;
						this.VendorBrandOpacity = 1.0;
                    }
					else
                    {
						this.VendorBrandImage = tbvm.ConfCamBranding.BrandingImagePath;
						this.VendorBrandText1 = tbvm.ConfCamBranding.BrandingImageTitle1;
						this.VendorBrandText2 = tbvm.ConfCamBranding.BrandingImageTitle2;
						this.ShowBrandingImage = File.Exists(tbvm.ConfCamBranding.BrandingImagePath);
						this.VendorBrandOpacity = tbvm.ConfCamBranding.BrandingImageOpacity;
						this.ShowBrandingText = !string.IsNullOrWhiteSpace(tbvm.ConfCamBranding.BrandingImageTitle1) || !string.IsNullOrWhiteSpace(tbvm.ConfCamBranding.BrandingImageTitle2);
					}
						
				}

				var cameraTab = Locator.Current.GetService<LibraryConferenceTabViewModel>();
				ChangeComboCommand = ReactiveCommand.Create(() =>
					{
						var next = cameraTab.GetNextWebcamThumbnail(this.ConnectionId);
						if (next != null)
						{
							this.UpdateWebcamThumbnail(next);
						}
						return next;
					}, cameraTab.CanGetNextWebcamThumbnail).DisposeWith(cdisposables);

				// Branding is hidden while any camera error is set and restored by the same rules
				// as above when the error returns to None; with no thumbnail branding, a licensed
				// item keeps its flags as they were.
				this.WhenAnyValue(x => x.CameraErrorType).Subscribe(x => 
				{
					if (x == CameraError.None)
                    {
						if (!Locator.Current.GetService<LicensingService>().CanRunSuite)
						{
							this.ShowBrandingImage = true;
							this.ShowBrandingText = true;
						}
						else if (tbvm != null && tbvm.ConfCamBranding != null)
                        {
							this.ShowBrandingImage = File.Exists(tbvm.ConfCamBranding.BrandingImagePath);
							this.ShowBrandingText = !string.IsNullOrWhiteSpace(tbvm.ConfCamBranding.BrandingImageTitle1) || !string.IsNullOrWhiteSpace(tbvm.ConfCamBranding.BrandingImageTitle2);
						}
					}
					else
                    {
						this.ShowBrandingImage = false;
						this.ShowBrandingText = false;
					}

				}).DisposeWith(cdisposables);
			}

			// For capture devices, the annotation layer's settings command forwards to this item's
			// own OpenComfCamSettings.
			if (IsCaptureDevice)
			{
				this.AnnotationViewModel.OpenComfCamSettings.Subscribe(async (x) =>
				{
					await this.OpenComfCamSettings.Execute();
				}).DisposeWith(cdisposables);
			}
		}

		/// <summary>
		/// Stores the zoom as the defaults of the conference combo with this ConnectionId, which
		/// Init reads for items created later. A combo with that id must exist, since the lookup
		/// result is used without a null check.
		/// </summary>
		public void SetComboProps(double scale, double centerX, double centerY)
		{
			var combo = Locator.Current.GetService<ConferenceDeviceSettingsViewModel>().Combos.FirstOrDefault(item => item.Id == ConnectionId);
			combo.DefaultZoomScale = scale;
			combo.DefaultZoomCenterX = centerX;
			combo.DefaultZoomCenterY = centerY;
		}

		[XmlIgnore]
		[JsonProperty]
		public bool IsBgCamMode
        {
			get { return _IsBgCam; }
			set { this.RaiseAndSetIfChanged(ref _IsBgCam, value); }
        }

		[XmlIgnore]
		public ZoomTeamsMuteService MuteService
		{
			get { return muteService; }
			private set { this.RaiseAndSetIfChanged(ref muteService, value); }
		}

		[XmlIgnore]
		public WebcamThumbnailViewModel WebcamThumbnail
		{
			get { return webcamThumbVM; }
			internal set { this.RaiseAndSetIfChanged(ref webcamThumbVM, value); }
		}

		[XmlIgnore]
		public VideoDevice Video
		{
			get { return video; }
			internal set { this.RaiseAndSetIfChanged(ref video, value); }
		}

		[XmlIgnore]
		public MicrophoneDevice Microphone
		{
			get { return microphone; }
			internal set { this.RaiseAndSetIfChanged(ref microphone, value); }
		}		

		/// <summary>
		/// Only capture device items are saved; conference camera items report themselves as not
		/// serializable.
		/// </summary>
		[XmlIgnore]
		public override bool IsSerializable => this.IsCaptureDevice;

		[XmlIgnore]
		public string ConnectionId { get { return connectionId; } internal set { this.RaiseAndSetIfChanged(ref connectionId, value); } }

		/// <summary>
		/// CamMoniker and ConnectionMoniker are both set from the video device's moniker; the
		/// rendering pipeline reacts only to ConnectionMoniker, while the mirror listener compares
		/// against CamMoniker.
		/// </summary>
		[Newtonsoft.Json.JsonProperty]
		public string CamMoniker { get { return camMoniker; } internal set { this.RaiseAndSetIfChanged(ref camMoniker, value); } }

		[XmlIgnore]
		public string AudioNameGuidString { get { return audioNameGuidString; } internal set { this.RaiseAndSetIfChanged(ref audioNameGuidString, value); } }

		[Newtonsoft.Json.JsonProperty]
		public string ConnectionMoniker { get { return connectionMoniker; } internal set { this.RaiseAndSetIfChanged(ref connectionMoniker, value); } }

		[Newtonsoft.Json.JsonProperty]
		public string ConnectionName { get { return connectionName; } internal set { this.RaiseAndSetIfChanged(ref connectionName, value); } }

		[XmlIgnore]
		public string ConnectionAddress { get { return connectionAddress; } internal set { this.RaiseAndSetIfChanged(ref connectionAddress, value); } }

		/// <summary>
		/// Together with ConnectionMoniker, ConnectionMode and VideoMuted, a change here restarts
		/// or stops rendering through the pipeline in Init.
		/// </summary>
		[JsonIgnore]
		[XmlIgnore]
		public ScreenMirrorConnectionType ConnectionType { get { return connectionType; } internal set { this.RaiseAndSetIfChanged(ref connectionType, value); } }

		/// <summary>
		/// Index into the camera's rendering modes; a value outside the list, such as -1, makes
		/// StartCameraAsync fall back to a default mode.
		/// </summary>
		[JsonIgnore]
		[XmlIgnore]
		public int ConnectionMode { get { return connectionMode; } internal set { this.RaiseAndSetIfChanged(ref connectionMode, value); } }

		[XmlIgnore]
		public int PixelHeight { get { return pixelHeight; } internal set { this.RaiseAndSetIfChanged(ref pixelHeight, value); } }

		[XmlIgnore]
		public int PixelWidth { get { return pixelWidth; } internal set { this.RaiseAndSetIfChanged(ref pixelWidth, value); } }

		[XmlIgnore]
		public double PhysicalHeight { get { return physicalHeight; } internal set { this.RaiseAndSetIfChanged(ref physicalHeight, value); } }

		[XmlIgnore]
		public double PhysicalWidth { get { return physicalWidth; } internal set { this.RaiseAndSetIfChanged(ref physicalWidth, value); } }

		[XmlIgnore]
		public double ScreenRotation { get { return screenRotation; } internal set { this.RaiseAndSetIfChanged(ref screenRotation, value); } }

		[XmlIgnore]
		public double FrameRotation { get { return frameRotation; } internal set { this.RaiseAndSetIfChanged(ref frameRotation, value); } }

		[XmlIgnore]
		public double FrameAspect { get { return frameAspect; } internal set { this.RaiseAndSetIfChanged(ref frameAspect, value); } }

		[XmlIgnore]
		public Visual ScreenVisual { get { return screenVisual; } set { this.RaiseAndSetIfChanged(ref screenVisual, value); } }

		[XmlIgnore]
		public PackIconKind VolumeIcon { get { return volumeIcon; } set { this.RaiseAndSetIfChanged(ref volumeIcon, value); } }

		[XmlIgnore]
		public bool IsMuted { get { return isMuted; } set { this.RaiseAndSetIfChanged(ref isMuted, value); } }

		[XmlIgnore]
		public bool ShowControls { get { return showControls; } set { this.RaiseAndSetIfChanged(ref showControls, value); } }

		[XmlIgnore]
		public bool ShowBrandingImage { get { return showBrandingImage; } set { this.RaiseAndSetIfChanged(ref showBrandingImage, value); } }

		[XmlIgnore]
		public bool ShowBrandingText { get { return showBrandingText; } set { this.RaiseAndSetIfChanged(ref showBrandingText, value); } }

		[XmlIgnore]
		public ConfCamBrandingPosition BrandingImagePosition { get { return this.brandingImagePosition; } set { this.RaiseAndSetIfChanged(ref this.brandingImagePosition, value); } }

		[XmlIgnore]
		public ConfCamBrandingPosition BrandingTextPosition { get { return this.brandingTextPosition; } set { this.RaiseAndSetIfChanged(ref this.brandingTextPosition, value); } }

		[XmlIgnore]
		public bool IsMirrorImage { get { return isMirrorImage; } set { this.RaiseAndSetIfChanged(ref isMirrorImage, value); } }

		[XmlIgnore]
		public bool OpacityMaskPopupEnabled { get { return opacityMaskPopupEnabled; } set { this.RaiseAndSetIfChanged(ref opacityMaskPopupEnabled, value); } }

		[JsonProperty]
		[XmlIgnore]
		public bool IsCaptureDevice { get { return isCaptureDevice; } set { this.RaiseAndSetIfChanged(ref isCaptureDevice, value); } }

		[XmlIgnore]
		public OpacityMask ConferenceCamMask { get { return this.conferenceCamMask; } set { this.RaiseAndSetIfChanged(ref this.conferenceCamMask, value); } }

		[XmlIgnore]
		public string VendorBrandImage { get { return vendorBrandImage; } set { this.RaiseAndSetIfChanged(ref vendorBrandImage, value); } }

		[XmlIgnore]
		public string VendorBrandText1 { get { return vendorBrandText1; } set { this.RaiseAndSetIfChanged(ref vendorBrandText1, value); } }

		[XmlIgnore]
		public string VendorBrandText2 { get { return vendorBrandText2; } set { this.RaiseAndSetIfChanged(ref vendorBrandText2, value); } }

		[XmlIgnore]
		public double VendorBrandOpacity { get { return this.vendorBrandOpacity; } set { this.RaiseAndSetIfChanged(ref this.vendorBrandOpacity, value); } }

		[JsonProperty]
		public bool DefaultSelected { get { return this.defaultSelected; } set { this.RaiseAndSetIfChanged(ref this.defaultSelected, value); } }

		[JsonProperty]
		public bool CircleSelected { get { return this.circleSelected; } set { this.RaiseAndSetIfChanged(ref this.circleSelected, value); } }

		[JsonProperty]
		public bool SquareSelected { get { return this.squareSelected; } set { this.RaiseAndSetIfChanged(ref this.squareSelected, value); } }

		[JsonProperty]
		public bool RectSelected { get { return this.rectSelected; } set { this.RaiseAndSetIfChanged(ref this.rectSelected, value); } }

		/// <summary>
		/// Set by failed starts and by stops; while not None it hides branding, and
		/// UpdateThumbnailVisibilityState shows the error panel instead of the live visual.
		/// </summary>
		[XmlIgnore]
		[JsonIgnore]
		public CameraError CameraErrorType
		{
			get { return this.cameraErrorType; }
			set { this.RaiseAndSetIfChanged(ref this.cameraErrorType, value); }
		}

		[XmlIgnore]
		[JsonIgnore]
		public ReactivIconKind CameraErrorIcon
		{
			get { return this.cameraErrorIcon; }
			private set { this.RaiseAndSetIfChanged(ref this.cameraErrorIcon, value); }
		}

		[XmlIgnore]
		[JsonIgnore]
		public string CameraErrorText
		{
			get { return this.cameraErrorText; }
			private set { this.RaiseAndSetIfChanged(ref this.cameraErrorText, value); }
		}

		/// <summary>
		/// True only between a successful start and the end of its stop action.
		/// </summary>
		[XmlIgnore]
		[JsonIgnore]
		public bool VideoRendering
		{
			get { return this.videoRendering; }
			private set { this.RaiseAndSetIfChanged(ref this.videoRendering, value); }
		}

		/// <summary>
		/// VideoType, VideoMoniker and VideoMode describe the connection actually rendering, as
		/// opposed to the requested Connection* values; they are cleared on failure and on stop,
		/// and compared by SameVideoConnection.
		/// </summary>
		[XmlIgnore]
		[JsonIgnore]
		public ScreenMirrorConnectionType VideoType
		{
			get { return this.videoType; }
			internal set { this.RaiseAndSetIfChanged(ref this.videoType, value); }
		}

		[XmlIgnore]
		[JsonIgnore]
		public string VideoMoniker
		{
			get { return this.videoMoniker; }
			set { this.RaiseAndSetIfChanged(ref this.videoMoniker, value); }
		}

		[XmlIgnore]
		[JsonIgnore]
		public int VideoMode
		{
			get { return this.videoMode; }
			set { this.RaiseAndSetIfChanged(ref this.videoMode, value); }
		}

		[XmlIgnore]
		[JsonIgnore]
		public bool VideoMuted
		{
			get { return this.videoMuted; }
			set { this.RaiseAndSetIfChanged(ref this.videoMuted, value); }
		}

		[XmlIgnore]
		[JsonIgnore]
		public Image SnapshotImage
		{
			get { return this.snapshotImage; }
			internal set { this.RaiseAndSetIfChanged(ref this.snapshotImage, value); }
		}

		[XmlIgnore]
		[JsonIgnore]
		public string SnapshotVideoPath
		{
			get { return this.snapshotVideoPath; }
			internal set { this.RaiseAndSetIfChanged(ref this.snapshotVideoPath, value); }
		}

		/// <summary>
		/// Each state this class sets shows exactly one of the five visibility layers below.
		/// </summary>
		[XmlIgnore]
		[JsonIgnore]
		public Visibility SnapshotImageVisibility
		{
			get { return this.snapshotImageVisibility; }
			set { this.RaiseAndSetIfChanged(ref this.snapshotImageVisibility, value); }
		}

		[XmlIgnore]
		[JsonIgnore]
		public Visibility SnapshotVideoVisibility
		{
			get { return this.snapshotVideoVisibility; }
			set { this.RaiseAndSetIfChanged(ref this.snapshotVideoVisibility, value); }
		}

		[XmlIgnore]
		[JsonIgnore]
		public Visibility DefaultImageVisibility
		{
			get { return this.defaultImageVisibility; }
			set { this.RaiseAndSetIfChanged(ref this.defaultImageVisibility, value); }
		}

		[XmlIgnore]
		[JsonIgnore]
		public Visibility ErrorInformationVisibility
		{
			get { return this.errorInformationVisibility; }
			set { this.RaiseAndSetIfChanged(ref this.errorInformationVisibility, value); }
		}

		[XmlIgnore]
		[JsonIgnore]
		public Visibility ScreenVisualVisibility
		{
			get { return this.screenVisualVisibility; }
			set { this.RaiseAndSetIfChanged(ref this.screenVisualVisibility, value); }
		}

		/// <summary>
		/// Only webcams and WebRTC streams can be rendered here; StartVideoRenderingAsync rejects
		/// every other type.
		/// </summary>
		private static bool ValidConnectionType(ScreenMirrorConnectionType videoType)
		{
			return videoType == ScreenMirrorConnectionType.Webcam ||
					videoType == ScreenMirrorConnectionType.WebRtcStream;
		}

		/// <summary>
		/// Type and mode must match exactly, while the moniker is compared ignoring case; used to
		/// skip restarting a connection that is already running.
		/// </summary>
		private bool SameVideoConnection(ScreenMirrorConnectionType videoType, string videoMoniker , int videoMode)
		{
			return videoType == this.VideoType &&
				videoMode == this.VideoMode &&
				string.Equals(videoMoniker, this.VideoMoniker, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The message type must be Device exactly when this is a capture device, and the ids must
		/// be equal. Example: a conference camera with id A matches (Camera, A) but not (Device,
		/// A).
		/// </summary>
		private bool SameComboDevice(ComboDeviceType deviceType, string deviceId)
		{
			return (deviceType == ComboDeviceType.Device) == this.IsCaptureDevice && deviceId == this.ConnectionId;
		}

		[XmlIgnore]
		public ReactiveCommand<Unit, WebcamThumbnailViewModel> ChangeComboCommand { get; private set; }

		[XmlIgnore]
		public ReactiveCommand<Unit, Unit> RetryCommand { get; private set; }

		/// <summary>
		/// Returns the dialog's result, or false when no combo has this ConnectionId.
		/// </summary>
		[XmlIgnore]
		public ReactiveCommand<Unit, bool> OpenComfCamSettings { get; private set; }

		[XmlIgnore]
		public ReactiveCommand<Unit, Unit> ToggleVideoMuteCommand { get; private set; }

		/// <summary>
		/// InUse and NotFound have their own icons; every other value, None included, gets the
		/// generic one.
		/// </summary>
		private static ReactivIconKind GetErrorIcon(CameraError error) =>
			error switch
			{
				CameraError.InUse => ReactivIconKind.CameraIpuse,
				CameraError.NotFound => ReactivIconKind.Cameraipnotfound,
				_ => ReactivIconKind.Cameraiperror,
			};

		/// <summary>
		/// InUse text is localized for the current culture, NotFound uses a fixed string, and any
		/// other value gives an empty text.
		/// </summary>
		private static string GetErrorText(CameraError error)
		{
			return error switch
			{
				CameraError.InUse => LocalizationProviderHelper.GetLocalizedValue<string>("CameraAVInputsError"),
				CameraError.NotFound => NonTranslatedStrings.CameraAVNotFound,
				_ => string.Empty,
			};
		}

		/// <summary>
		/// Muted: the snapshot video wins over the snapshot image, and the default image shows only
		/// when neither exists. Unmuted without an error: the live visual. Unmuted with an error:
		/// the error panel. Example: muted with a blank video path and an image set shows only the
		/// image.
		/// </summary>
		private void UpdateThumbnailVisibilityState()
		{
			if (this.VideoMuted)
			{
				SnapshotImageVisibility = !string.IsNullOrWhiteSpace(this.SnapshotVideoPath) ? Visibility.Collapsed : (this.SnapshotImage != null ? Visibility.Visible : Visibility.Collapsed);
				SnapshotVideoVisibility = !string.IsNullOrWhiteSpace(this.SnapshotVideoPath) ? Visibility.Visible : Visibility.Collapsed;
				ScreenVisualVisibility = Visibility.Collapsed;
				ErrorInformationVisibility = Visibility.Collapsed;
				DefaultImageVisibility = (this.SnapshotImage != null || !string.IsNullOrWhiteSpace(this.SnapshotVideoPath)) ? Visibility.Collapsed : Visibility.Visible;
			}
			else if (this.CameraErrorType == CameraError.None)
			{
				ErrorInformationVisibility = Visibility.Collapsed;
				SnapshotImageVisibility = Visibility.Collapsed;
				SnapshotVideoVisibility = Visibility.Collapsed;
				DefaultImageVisibility = Visibility.Collapsed;
				ScreenVisualVisibility = Visibility.Visible;
			}
			else
			{
				SnapshotImageVisibility = Visibility.Collapsed;
				SnapshotVideoVisibility = Visibility.Collapsed;
				ScreenVisualVisibility = Visibility.Collapsed;
				DefaultImageVisibility = Visibility.Collapsed;
				ErrorInformationVisibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// Runs on the thread pool and reports a blank moniker or a failed service call as a
		/// WebcamConnectionStartResult.
		/// </summary>
		private Task<WebcamConnectionStartResult> StartCameraAsync(string moniker, int modeIndex)
		{
			return Task.Run(async () =>
			{
				// Each start and stop helper checks disposed and returns a failure result without
				// calling the services. The stop helpers read it when called, before their task runs.
				if (this.disposed)
					return new WebcamConnectionStartResult(CameraError.NotFound);

				if (string.IsNullOrWhiteSpace(moniker))
					return new WebcamConnectionStartResult(CameraError.NotFound);

				var modesResult = await this.vrs.GetCameraRenderingModesAsync(moniker);
				if (modesResult.Failed)
					return new WebcamConnectionStartResult(modesResult);
				var playerSettings = Locator.Current.GetService<PlayerSettings>();

				VideoRenderCameraMode mode;
				// A stored mode index is used only if it falls within the camera's current mode
				// list; otherwise the service picks a default from the player settings, targeting
				// 1920x1080 for capture devices and 1280x720 for conference cameras.
				if (modeIndex >= 0 && modeIndex < modesResult.Modes.Count)
				{
					mode = modesResult.Modes[modeIndex];
				}
				else
				{
					var getDefaultModeResult = this.IsCaptureDevice ?
						 await this.vrs.GetCameraRenderingDefaultModeAsync(moniker, playerSettings.AVCaptureCameraModes, 1920, 1080, playerSettings.AVCaptureCameraModes.DefaultFPS)
						 :
						 await this.vrs.GetCameraRenderingDefaultModeAsync(moniker, playerSettings.ConferenceCameraModes, 1280, 720, playerSettings.ConferenceCameraModes.DefaultFPS);
					if (getDefaultModeResult.Failed)
						return new WebcamConnectionStartResult(getDefaultModeResult);
					mode = getDefaultModeResult.DefaultMode;
				}

				var startResult = await this.vrs.StartCameraRenderingAsync(moniker, mode);

				// The mute service scans when the camera is reported in use and is reset for every
				// other outcome, success included.
				if (startResult.Error == VideoRenderCameraError.InUse)
				{
					await this.MuteService.ScanCommand.Execute(this);
				}
				else
				{
					await this.MuteService.ResetCommand.Execute(this);
				}

				return new WebcamConnectionStartResult(startResult);
			});
		}

		/// <summary>
		/// Returns whether the service stopped the camera; false for a blank moniker or when the
		/// item was already disposed at call time. The mute service is reset after each service
		/// stop call.
		/// </summary>
		private Task<bool> StopCameraAsync(string moniker)
		{
			bool disposedAtCall = this.disposed;
			return Task.Run(async () =>
			{
				if (disposedAtCall)
					return false;
				if (string.IsNullOrEmpty(moniker))
					return false;
				var result = await this.vrs.StopCameraRenderingAsync(moniker);
				await this.MuteService.ResetCommand.Execute();
				return result.Successful;
			});
		}
		/// <summary>
		/// The stream start is a synchronous service call moved onto the thread pool; a blank
		/// moniker or a disposed item yields NotFound.
		/// </summary>
		private Task<WebcamConnectionStartResult> StartStreamAsync(string moniker)
		{
			return Task.Run(() =>
			{
				if (this.disposed)
					return new WebcamConnectionStartResult(CameraError.NotFound);

				if (string.IsNullOrEmpty(moniker))
					return new WebcamConnectionStartResult(CameraError.NotFound);

				return new WebcamConnectionStartResult(this.vrs.StartStreamRendering(moniker));
			});
		}

		/// <summary>
		/// Reports true whenever the service was called, since the stream stop returns no result.
		/// </summary>
		private Task<bool> StopStreamAsync(string moniker)
		{
			bool disposedAtCall = this.disposed;
			return Task.Run(() =>
			{
				if (disposedAtCall)
					return false;

				if (string.IsNullOrEmpty(moniker))
					return false;

				this.vrs.StopStreamRendering(moniker);
				return true;
			});
		}

		/// <summary>
		/// Clears the set first, which stops the previous input, then starts the new one. A stop
		/// action is registered for every start result except DeviceNotFound, so the next change or
		/// Dispose stops it; a null device only stops the previous input.
		/// </summary>
		public Task ChangeAudioRenderingAsync(Fennedor.Reactiv.Services.MicrophoneDevice device)
		{
			return Task.Run(async () =>
			{
				if (this.disposed)
					return;

				this.disposeAudioRendering.Clear();
				if (device != null)
				{
					var result = await this.ars.StartInputAsync(device.Moniker, isFromCaptureDevice: true);
					if (result != AudioRenderStartError.DeviceNotFound)
					{
						Disposable.Create(async () => await this.ars.StopInputAsync(device.Moniker)).DisposeWith(this.disposeAudioRendering);
					}
				}
			});
		}

		/// <summary>
		/// Keeps a per-combo reference count on the message bus: clearing the set sends the
		/// decrement for the previous id, then an increment goes out for the new id and its
		/// decrement is held until the next change or Dispose. Example: A then B sends decrement A,
		/// increment B; a null or empty id only releases the old one.
		/// </summary>
		public Task ChangeComboAsync(string comboId)
		{
			return Task.Run(() =>
			{
				if (this.disposed)
					return;

                this.disposeChangeCombo.Clear();

				if (!string.IsNullOrEmpty(comboId))
				{
					var comboType = IsCaptureDevice ? ComboDeviceType.Device : ComboDeviceType.Camera;
					MessageBus.Current.SendMessage(new ComboDeviceRefCountChange(comboType, comboId, RefCountType.Increment));
					Disposable.Create(() => 
					{
						MessageBus.Current.SendMessage(new ComboDeviceRefCountChange(comboType, comboId, RefCountType.Decrement));
					}).DisposeWith(this.disposeChangeCombo);
				}
			});
		}

		/// <summary>
		/// Throws at call time, before any task starts, for types other than Webcam and
		/// WebRtcStream. Otherwise starts on the thread pool, applies the outcome to the view state
		/// on the UI thread and returns whether the start succeeded.
		/// </summary>
		public Task<bool> StartVideoRenderingAsync(ScreenMirrorConnectionType type, string moniker, int mode)
		{
			if (!ValidConnectionType(type))
				throw new ArgumentNullException(nameof(type));

			return Task.Run(async () =>
			{
				if (disposed)
				{
					return false;
				}

				WebcamConnectionStartResult start;
				if (type == ScreenMirrorConnectionType.Webcam)
				{
					start = await StartCameraAsync(moniker, mode);
				}
				else
				{
					start = await StartStreamAsync(moniker);
				}

                // Failure clears the running-connection fields and shows only the error panel;
                // success records the running connection and shows only the live visual.
                Fennedor.Helpers.UIThreadHelper.Run(() =>
				{
					if (start.Failed)
					{
						VideoRendering = false;
						CameraErrorType = start.Error;
						this.CameraErrorIcon = GetErrorIcon(CameraErrorType);
						this.CameraErrorText = GetErrorText(CameraErrorType);
						ScreenVisual = null;
						VideoType = ScreenMirrorConnectionType.Unknown;
						VideoMoniker = null;
						VideoMode = 0;
						
						this.SnapshotImageVisibility = Visibility.Collapsed;
						this.SnapshotVideoVisibility = Visibility.Collapsed;
						this.ScreenVisualVisibility = Visibility.Collapsed;
						this.DefaultImageVisibility = Visibility.Collapsed;
						this.ErrorInformationVisibility = Visibility.Visible;
						this.VideoRendering = false;
					}
					else
					{
						this.CameraErrorType = CameraError.None;
						this.CameraErrorIcon = ReactivIconKind.Cameraiperror;
						this.CameraErrorText = string.Empty;
						ScreenVisual = start.Visual;
						VideoType = ScreenMirrorConnectionType.Webcam;
						VideoMoniker = moniker;
						VideoMode = mode;
						this.ErrorInformationVisibility = Visibility.Collapsed;
						this.SnapshotImageVisibility = Visibility.Collapsed;
						this.SnapshotVideoVisibility = Visibility.Collapsed;
						this.DefaultImageVisibility = Visibility.Collapsed;
						this.ScreenVisualVisibility = Visibility.Visible;
						VideoRendering = true;
					}

					this.SourceFileMissing = false;
					this.CanExecuteIO = true;
				});
               
				if (start.Successful)
				{
					// Registered only for successful starts, this runs when disposeVideoRendering
					// is cleared by StopVideoRenderingAsync or Dispose. It stops the source,
					// applies updateError (None when null) and completes any pending stop through
					// SetResults.
					Disposable.Create(new Action(async () =>
					{
						bool stopped;
						if (type == ScreenMirrorConnectionType.Webcam)
						{
							stopped = await StopCameraAsync(moniker);
						}
						else
						{
							stopped = await StopStreamAsync(moniker);
						}

						Fennedor.Helpers.UIThreadHelper.Run(() =>
						{
							VideoRendering = false;
							CameraErrorType = updateError ?? CameraError.None;
							this.CameraErrorIcon = GetErrorIcon(CameraErrorType);
							this.CameraErrorText = GetErrorText(CameraErrorType);
							ScreenVisual = null;
							VideoMoniker = null;
							VideoType = ScreenMirrorConnectionType.Unknown;
							VideoMode = 0;
							UpdateThumbnailVisibilityState();
							this.SourceFileMissing = false;
							this.CanExecuteIO = true;
						});

						SetResults(stopped);
					})).DisposeWith(disposeVideoRendering);
				}

				// Branding and mask subscriptions are refreshed only after a successful start.
				if (start.Successful)
				{
					this.UpdateThumbnailSubscriptions();
				}

				return start.Successful;
			});
		}

		/// <summary>
		/// Without a registered stop action, only the layer visibility is refreshed and true is
		/// returned. With one, the error and a fresh completion source are stored before the set is
		/// cleared, because the stop action reads both; the call then waits until SetResults
		/// reports the stop outcome.
		/// </summary>
		public Task<bool> StopVideoRenderingAsync(CameraError? cameraError = null)
		{
			return Task.Run(async () =>
			{
				if (disposed)
				{
					return false;
				}

				if (disposeVideoRendering.Count > 0)
				{
					updateError = cameraError;
					stopRenderingResult = new TaskCompletionSource<bool>();
					disposeVideoRendering.Clear();
					var result = await stopRenderingResult.Task;
					stopRenderingResult = null;
					return result;
				}
				else
				{
					Fennedor.Helpers.UIThreadHelper.Run(() =>
					{
						UpdateThumbnailVisibilityState();
					});
					return true;
				}
			});
		}

		/// <summary>
		/// Flips VideoMuted, mirrors it on the bound thumbnail and broadcasts it so other items of
		/// the same combo follow; the pipeline in Init then stops or restarts rendering.
		/// </summary>
		public void ToggleVideoMute()
		{
			if (disposed)
			{
				return;
			}
			VideoMuted = !VideoMuted;

			if (this.WebcamThumbnail != null)
			{
				this.WebcamThumbnail.VideoMuted = VideoMuted;
			}
			var type = IsCaptureDevice ? ComboDeviceType.Device : ComboDeviceType.Camera;
			MessageBus.Current.SendMessage(new ComboDeviceVideoMuteChanged(type, this.ConnectionId, this.VideoMuted, this.ConnectionMoniker));
		}

		/// <summary>
		/// Setting Collapsed and then Visible raises two change notifications, so bound views see
		/// the live visual removed and added again.
		/// </summary>
		private void RestartVideoRendering()
		{
			ScreenVisualVisibility = Visibility.Collapsed;
			ScreenVisualVisibility = Visibility.Visible;
		}

		/// <summary>
		/// Does nothing for a blank moniker. Otherwise it refreshes every camera in the shell, this
		/// one included, that shows the live visual for this moniker, and it refreshes the pitch
		/// background showing such a camera as video by toggling its background type away and back.
		/// </summary>
		public void RestartVideoAfterSnapshot()
        {
			string moniker = this.ConnectionMoniker;
			if (string.IsNullOrEmpty(moniker))
			{
				return;
            }

			var cams = Locator.Current.GetService<IShellContentViewModel>().GetAllCameras().Where(x => x.ConnectionMoniker == moniker && x.ScreenVisualVisibility == Visibility.Visible).ToList();
            foreach (var cam in cams)
            {
                cam.RestartVideoRendering();
            }
			var pitchBG = Locator.Current.GetService<PitchCameraBackgroundViewModel>();
            var cam1 = pitchBG.WebcamConnection;
            if (pitchBG.BackgroundType == PitchCameraBackgroundType.Video && cam1 is not null && (cam1.ConnectionMoniker == moniker) && cam1.ScreenVisualVisibility is Visibility.Visible)
            {
				pitchBG.BackgroundType = PitchCameraBackgroundType.Empty;
				pitchBG.BackgroundType = PitchCameraBackgroundType.Video;
			}
        }

        /// <summary>
        /// Both signal methods do nothing before Init creates the subjects and swallow exceptions,
        /// such as the one an Rx subject throws once it is disposed.
        /// </summary>
        public void SignalForDelayedRetry()
        {
            try
            {
                this.delayedRetryRequest?.OnNext(Unit.Default);
            }
            catch (Exception) { }
        }

        public void SignalForImmediateRetry()
        {
            try
            {
                this.immediateRetryRequest?.OnNext(Unit.Default);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Completes the waiting StopVideoRenderingAsync, if any; completing the same source a
        /// second time throws, and that exception is swallowed here.
        /// </summary>
        public void SetResults(bool success)
		{
			try
			{
				this.stopRenderingResult?.SetResult(success);
			}
			catch (Exception) { }
		}

		public override Task<string> SaveScreenShotAsync(FrameworkElement elementToScreenshot, string folderpath)
		{
			return base.SaveScreenShotAsync(elementToScreenshot, folderpath);
		}

		/// <summary>
		/// A live device has no source file, so the missing-file flag is always cleared.
		/// </summary>
		public override void UpdateMissingFileFlag()
		{
			SourceFileMissing = false;
		}

		/// <summary>
		/// Skipped while disposed or in an error state. The thumbnail is looked up by ConnectionId
		/// in the conference library tab for both item kinds.
		/// </summary>
		public void UpdateThumbnailSubscriptions()
		{
			if (this.disposed) return;
			if (this.CameraErrorType != CameraError.None) return;

			var vm = Locator.Current.GetService<LibraryConferenceTabViewModel>().GetWebcamThumbnail(this.ConnectionId);
			SetWebcamSubscriptions(vm);
		}

		/// <summary>
		/// Replaces all previous thumbnail subscriptions. The mask subscription is made before the
		/// branding check, so a thumbnail without branding still drives the mask, while a null
		/// thumbnail leaves nothing subscribed.
		/// </summary>
		private void SetWebcamSubscriptions(WebcamThumbnailViewModel wtvm)
		{
			if (this.disposed) return;

			this.thumbnailSubscriptionsDisposable.Clear();

			if (wtvm == null)
			{
				LogHost.Default.Error("Failed to refresh camera subscriptions.", nameof(SetWebcamSubscriptions));
				return;
			}

			wtvm.WhenAnyValue(x => x.ConnectionMask)
				.Subscribe(x => this.ConferenceCamMask = x)
				.DisposeWith(thumbnailSubscriptionsDisposable);

			if (wtvm.ConfCamBranding == null)
			{
				LogHost.Default.Error("Failed to refresh camera branding subscriptions.", nameof(SetWebcamSubscriptions));
				return;
			}

			wtvm.WhenAnyValue(x => x.ConfCamBranding.BrandingImagePosition)
				.Subscribe(x => this.BrandingImagePosition = x)
				.DisposeWith(thumbnailSubscriptionsDisposable);

			wtvm.WhenAnyValue(x => x.ConfCamBranding.BrandingImageOpacity)
				.Subscribe(x => this.VendorBrandOpacity = x)
				.DisposeWith(thumbnailSubscriptionsDisposable);

			wtvm.WhenAnyValue(x => x.ConfCamBranding.BrandingTitlePosition)
				.Subscribe(x => this.BrandingTextPosition = x)
				.DisposeWith(thumbnailSubscriptionsDisposable);

			// Without a license the fixed branding stays visible and the thumbnail's image path is
			// ignored.
			wtvm.WhenAnyValue(x => x.ConfCamBranding.BrandingImagePath)
				.Subscribe(imageBrandingPath =>
				{
					if (!Locator.Current.GetService<LicensingService>().CanRunSuite)
					{
						this.ShowBrandingImage = true;
						this.ShowBrandingText = true;
						return;
					}
					this.ShowBrandingImage = File.Exists(imageBrandingPath);
					this.VendorBrandImage = imageBrandingPath;
				})
				.DisposeWith(thumbnailSubscriptionsDisposable);

			// Each title change recomputes text visibility from both titles, so clearing one title
			// while the other is set keeps the text shown.
			wtvm.WhenAnyValue(x => x.ConfCamBranding.BrandingImageTitle1)
				.Subscribe(x =>
				{
					if (!Locator.Current.GetService<LicensingService>().CanRunSuite)
					{
						this.VendorBrandText1 = "Powered By";
						this.VendorBrandText2 = "Reactiv SUITE";
						this.ShowBrandingText = true;
						return;
					}
					this.VendorBrandText1 = x;
					this.ShowBrandingText = !string.IsNullOrWhiteSpace(wtvm.ConfCamBranding.BrandingImageTitle1) || !string.IsNullOrWhiteSpace(wtvm.ConfCamBranding.BrandingImageTitle2);
				})
				.DisposeWith(thumbnailSubscriptionsDisposable);

			wtvm.WhenAnyValue(x => x.ConfCamBranding.BrandingImageTitle2)
				.Subscribe(x =>
				{
					if (!Locator.Current.GetService<LicensingService>().CanRunSuite)
					{
						this.VendorBrandText1 = "Powered By";
						this.VendorBrandText2 = "Reactiv SUITE";
						this.ShowBrandingText = true;
						return;
					}
					this.VendorBrandText2 = x;
					this.ShowBrandingText = !string.IsNullOrWhiteSpace(wtvm.ConfCamBranding.BrandingImageTitle1) || !string.IsNullOrWhiteSpace(wtvm.ConfCamBranding.BrandingImageTitle2);
				})
				.DisposeWith(thumbnailSubscriptionsDisposable);
		}

		/// <summary>
		/// Rebinds this item to a thumbnail, or puts it into an empty NotFound state when tbvm is
		/// null. sdisposables is cleared first, dropping the snapshot subscriptions from Init and
		/// from any earlier call.
		/// </summary>
		public void UpdateWebcamThumbnail(WebcamThumbnailViewModel tbvm)
		{
			if (this.disposed) return;

			this.sdisposables.Clear();

			UIThreadHelper.Run(() =>
			{
				this.WebcamThumbnail = tbvm;
				if (tbvm != null)
				{
					this.IsCaptureDevice = tbvm.IsCaptureDevice;
					this.Video = tbvm.Video;
					this.Microphone = tbvm.Microphone;
					this.SnapshotImage = tbvm.Video?.Device?.SnapshotImage;
					this.SnapshotVideoPath = tbvm.Video?.Device?.SnapshotVideoPath;
					this.AudioNameGuidString = tbvm.Microphone?.Moniker;
					this.AbsolutePath = tbvm.AbsolutePath;
					this.OriginalPath = tbvm.OriginalPath;
					this.ConnectionId = tbvm.ConnectionId;
					this.CamMoniker = tbvm.Video?.Moniker;
					this.ConnectionName = tbvm.ConnectionName;
					this.ConnectionAddress = tbvm.ConnectionAddress;
					this.ConnectionType = tbvm.ConnectionType;
					this.ConnectionMoniker = tbvm.Video?.Moniker;
					// Example: a webcam whose thumbnail has no Video gets -1, which
					// StartCameraAsync treats as no stored mode; other connection types get 0.
					this.ConnectionMode = this.ConnectionType == ScreenMirrorConnectionType.Webcam ? (tbvm.Video?.ModeIndex ?? -1) : 0;
					this.ConferenceCamMask = tbvm.ConnectionMask;
					this.PixelHeight = tbvm.PixelHeight;
					this.PixelWidth = tbvm.PixelWidth;
					this.PhysicalHeight = tbvm.PhysicalHeight;
					this.PhysicalWidth = tbvm.PhysicalWidth;
					this.ScreenRotation = tbvm.ScreenRotation;
					this.FrameRotation = tbvm.FrameRotation;
					this.FrameAspect = tbvm.FrameAspect;
					this.OpacityMaskPopupEnabled = tbvm.OpacityMaskPopupEnabled;
					this.VideoMuted = tbvm.VideoMuted;

					// The error icon and text stay neutral while muted or when there is no error.
					if (this.VideoMuted || this.CameraErrorType == CameraError.None)
					{
						this.CameraErrorIcon = ReactivIconKind.Cameraiperror;
						this.CameraErrorText = string.Empty;
					}
					else
					{
						this.CameraErrorIcon = GetErrorIcon(this.CameraErrorType);
						this.CameraErrorText = GetErrorText(this.CameraErrorType);
					}

					UpdateThumbnailVisibilityState();
				}
				else
				{
					this.IsCaptureDevice = false;
					this.Video = null;
					this.Microphone = null;
					this.SnapshotImage = null;
					this.SnapshotVideoPath = null;
					this.AudioNameGuidString = null;
					this.AbsolutePath = null;
					this.OriginalPath = null;
					this.ConnectionId = null;
					this.CamMoniker = null;
					this.ConnectionName = null;
					this.ConnectionAddress = null;
					this.ConnectionType = ScreenMirrorConnectionType.Unknown;
					this.ConnectionMoniker = null;
					this.ConnectionMode = 0;
					this.ConferenceCamMask = OpacityMask.Default;
					this.PixelHeight = 0;
					this.PixelWidth = 0;
					this.PhysicalHeight = 0.0;
					this.PhysicalWidth = 0.0;
					this.ScreenRotation = 0.0;
					this.FrameRotation = 0.0;
					this.FrameAspect = 1.0;
					this.OpacityMaskPopupEnabled = false;
					this.VideoMuted = false;
					this.CameraErrorType = CameraError.NotFound;
					this.CameraErrorIcon = GetErrorIcon(this.CameraErrorType);
					this.CameraErrorText = GetErrorText(this.CameraErrorType);
					this.SnapshotImageVisibility = Visibility.Collapsed;
					this.SnapshotVideoVisibility = Visibility.Collapsed;
					this.ScreenVisualVisibility = Visibility.Collapsed;
					this.DefaultImageVisibility = Visibility.Collapsed;
					this.ErrorInformationVisibility = Visibility.Visible;
				}

				this.SourceFileMissing = false;
				this.CanExecuteIO = true;
			});

			if (tbvm != null)
			{
				// Skip(1) drops the value just copied above. The snapshot subscriptions keep their
				// first value, which reapplies the current snapshot and refreshes visibility if
				// muted.
				tbvm.WhenAnyValue(x => x.Video)
					.Skip(1)
					.ObserveOn(RxApp.MainThreadScheduler)
					.Subscribe(v => this.Video = v)
					.DisposeWith(sdisposables);

				tbvm.WhenAnyValue(x => x.Microphone)
					.Skip(1)
					.ObserveOn(RxApp.MainThreadScheduler)
					.Subscribe(m => this.Microphone = m)
					.DisposeWith(sdisposables);

				tbvm.WhenAnyValue(x => x.Video.Device.SnapshotImage)
					.ObserveOn(RxApp.MainThreadScheduler)
					.Subscribe(image =>
					{
						this.SnapshotImage = image;
						if (this.VideoMuted)
						{
							UpdateThumbnailVisibilityState();
						}
					})
					.DisposeWith(sdisposables);

				tbvm.WhenAnyValue(x => x.Video.Device.SnapshotVideoPath)
					.ObserveOn(RxApp.MainThreadScheduler)
					.Subscribe(path =>
					{
						this.SnapshotVideoPath = path;
						if (this.VideoMuted)
						{
							UpdateThumbnailVisibilityState();
						}
					})
					.DisposeWith(sdisposables);
			}
		}

		/// <summary>
		/// Cleared by SetWebcamSubscriptions before it resubscribes, on device disposal, and in
		/// Dispose.
		/// </summary>
		private CompositeDisposable thumbnailSubscriptionsDisposable = new CompositeDisposable();
		private Subject<Unit> delayedRetryRequest;
		private Subject<Unit> immediateRetryRequest;
		private CameraError cameraErrorType;
		private bool videoRendering = false;
		private ScreenMirrorConnectionType videoType;
		private string videoMoniker;
		private int videoMode;
		private string connectionId = string.Empty;
        private string camMoniker = string.Empty;
        private string audioNameGuidString = string.Empty;
        private string connectionMoniker;
		private string connectionName = string.Empty;
		private string connectionAddress = string.Empty;
		private int pixelHeight = 1920;
		private int pixelWidth = 1080;
		private double physicalHeight = 10.4;
		private double physicalWidth = 5.9;
		private ScreenMirrorConnectionType connectionType;
		private int connectionMode;
		/// <summary>
		/// Error to apply when the current stop action runs; StopVideoRenderingAsync writes it just
		/// before clearing disposeVideoRendering, and null means None.
		/// </summary>
		private CameraError? updateError;
		
		private double screenRotation;
		private double frameRotation;
		private double frameAspect = 1;

		private PackIconKind volumeIcon;
		private bool isMuted;
		private bool showControls = false;
		private bool showBrandingImage;
		private bool showBrandingText;
		private bool isMirrorImage;
		private bool opacityMaskPopupEnabled;

		private bool isCaptureDevice;
		private MicrophoneDevice microphone;
		private VideoDevice video;

		private Image snapshotImage;
		private string snapshotVideoPath;
		private Visibility screenVisualVisibility;
		private bool videoMuted;
		private Visual screenVisual;
		/// <summary>
		/// Starts as Circle; UpdateWebcamThumbnail overwrites it from the thumbnail, or resets it
		/// to Default when there is no thumbnail.
		/// </summary>
		private OpacityMask conferenceCamMask = OpacityMask.Circle;
		private bool defaultSelected;
		private bool circleSelected;
		private bool squareSelected;
		private bool rectSelected;

		private string vendorBrandImage;
		private string vendorBrandText1;
		private string vendorBrandText2;
		private double vendorBrandOpacity = 0.7;

		private ConfCamBrandingPosition brandingImagePosition = ConfCamBrandingPosition.BottomLeft;
		private ConfCamBrandingPosition brandingTextPosition = ConfCamBrandingPosition.BottomLeft;

		private ReactivIconKind cameraErrorIcon = ReactivIconKind.Cameraiperror;
		private string cameraErrorText = string.Empty;

		private Visibility snapshotImageVisibility = Visibility.Collapsed;
		private Visibility snapshotVideoVisibility = Visibility.Collapsed;
		private Visibility defaultImageVisibility = Visibility.Collapsed;
		private Visibility errorInformationVisibility = Visibility.Collapsed;

		private WebcamThumbnailViewModel webcamThumbVM;
		private IAudioRenderService ars;
		private IVideoRenderService vrs;
		private ZoomTeamsMuteService muteService;

		#region Disposal
		/// <summary>
		/// Clearing the sets stops audio input, runs the video stop action, releases the combo
		/// reference and drops all subscriptions. disposed is set only afterwards, so the video
		/// stop helpers, which read the flag when called, still stop the source; a repeated call
		/// only reaches the base.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing)
				{
					this.disposeAudioRendering.Clear();
					this.disposeVideoRendering.Clear();
                    this.disposeChangeCombo.Clear();
                    this.sdisposables.Clear();
                    this.cdisposables.Clear();
                    this.thumbnailSubscriptionsDisposable.Clear();
                }

				this.disposed = true;
			}

			base.Dispose(disposing);
		}
		#endregion Disposal
		/// <summary>
		/// Capture devices and the Default mask keep the original size. Other masks keep its height
		/// and set the width, equal to the height for Circle and Square and a fixed 576 for
		/// Rect4_3. Example: 1280x720 with Circle gives 720x720.
		/// </summary>
		public Size GetMaskSize()
		{
			Size size = new Size();

			if(isCaptureDevice || ConferenceCamMask == OpacityMask.Default)
            {
				return this.OriginalSize;
			}

			size.Height = this.OriginalSize.Height;

			if (ConferenceCamMask == OpacityMask.Circle || ConferenceCamMask == OpacityMask.Square)
				size.Width = this.OriginalSize.Height;
			else if (ConferenceCamMask == OpacityMask.Rect4_3)
				size.Width = 576;

			return size;

		}
	}
}
