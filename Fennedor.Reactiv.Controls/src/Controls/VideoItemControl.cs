/*
 * Plays one video file inside a scatter-view item and drives its overlay bar of play/pause, seek
 * slider, volume, speed and loop controls, plus PNG snapshots of the control for ink saving.
 * OnApplyTemplate finds the template parts and subscribes to transform, full-screen and slider
 * streams; the constructor keeps ViewModel and DataContext in step and, on activation, hooks
 * MediaElement events and calls RefreshMedia to pick the source. When the media opens,
 * PART_MediaElementMediaOpened sizes the view model, chooses a playback state from saved layout
 * data or player settings, and Update turns that state into calls on the MediaElement. The
 * dependency-property callbacks push Volume, IsMuted and SpeedRatio to the player on the
 * dispatcher and mirror them into the view model, while VideoPlaybackState, VideoSeekPosition and
 * unloadedVideoTime carry playback across unloads. Dispose either just records the position, while
 * the item stays in the workspace, or tears everything down once.
 */
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Fennedor.Controls;
using Fennedor.Core;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Input;
using Fennedor.Input.Utility;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Resources.Dialogs;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Views;
using Fennedor.Reactiv.Watcher;
using Fennedor.Services;
using Microsoft.WindowsAPICodePack.Shell;
using ReactiveUI;
using Splat;
using Util = Fennedor.Helpers.Util;

namespace Fennedor.Reactiv.Controls
{
	[TemplatePart(Name = CONTROLSACTIVATOR, Type = typeof(Grid))]
	[TemplatePart(Name = INKCANVAS, Type = typeof(ReactivInkCanvas))]	
	[TemplatePart(Name = MEDIAELEMENT, Type = typeof(MediaElement))]
	[TemplatePart(Name = PLAYPAUSEIMAGE, Type = typeof(UIElement))]
	[TemplatePart(Name = VIDEOCONTROLS, Type = typeof(Control))]
	[TemplatePart(Name = SEEKSLIDER, Type = typeof(VideoItemSlider))]
	[TemplatePart(Name = SEEKTRACK, Type = typeof(Track))]
	public partial class VideoItemControl : UserControl, ICounterScalable, IViewFor<VideoItemViewModel>
	{
		
		#region Private Constants
		/// <summary>
		/// Names the control template must use; PLAYPAUSEIMAGE and SEEKSLIDER are looked up inside
		/// the nested VideoControls template and SEEKTRACK inside the seek slider's own template,
		/// so they must match those templates rather than this control's.
		/// </summary>
		private const string CONTROLSACTIVATOR = "PART_OverlayControlKA";
		private const string INKCANVAS = "PART_InkCanvas";
		private const string PLAYPAUSEIMAGE = "PART_PlayPauseImage";
		private const string VIDEOCONTROLS = "PART_VideoControls";
		private const string CONTROLSVIEWBOX = "PART_ControlsViewBox";
		private const string MEDIAELEMENT = "PART_MediaElement";
		private const string SEEKSLIDER = "PART_SeekSlider";
		private const string SEEKTRACK = "PART_Track";


		/// <summary>
		/// SEEKELAPSED is the 100 ms seek-timer interval and also the factor that turns a 0 to 1
		/// volume into the percent text after a swipe, so 0.4 gives "40". The seek times are the
		/// seconds added or taken by SeekForward and SeekBackward and shown in their labels, "+10
		/// Sec" and "-5 Sec".
		/// </summary>
		private const double SEEKELAPSED = 100;
		private const double CONTROLSELAPSED = 5000;
		private const int VIDEO_FORWARD_SEEK_TIME = 10;
		private const int VIDEO_REVERSE_SEEK_TIME = 5;

		#endregion

		#region Private Members
		private ReactivInkCanvas inkCanvas;
		/// <summary>
		/// The DataContext as a MediaItemViewModel, captured in OnApplyTemplate; pinning, zoom,
		/// swipe flags, full-screen handling and the saved timestamp go through it, and the
		/// full-screen, swipe and timestamp-mirroring paths skip their work while it is null.
		/// </summary>
		private MediaItemViewModel mivm;
		/// <summary>
		/// Dialog session captured by OpenedEventHandler; the ink-save path closes it on success or
		/// swaps its content for an error message on failure.
		/// </summary>
		private DialogSession session;
		/// <summary>
		/// One-way binding from the view model's VideoSeekPosition onto this control, built when a
		/// VideoItemViewModel arrives as DataContext and disposed in Dispose.
		/// </summary>
		private IReactiveBinding<VideoItemControl, TimeSpan> seekPositionBinding;
		/// <summary>
		/// Guards the one-time event hookup and source loading in the activation block, so a later
		/// activation does not hook the MediaElement events a second time.
		/// </summary>
		private bool initComplete = false;
		/// <summary>
		/// The control-bar part from the template; ForceShow and ForceHide fade it, and the
		/// ink-save path collapses it while the snapshot is rendered.
		/// </summary>
		public Control VideoControls = null;
		private Grid controlsGrid;
		private ScaleTransform controlsTransform;
		/// <summary>
		/// False until the MediaElement's first Loaded event; later Loaded events only restore the
		/// remembered position.
		/// </summary>
		private bool mediaElementInitComplete = false;
		private ScatterViewItem scatterViewItem;
		private VideoItemSlider seekSlider;
		private Track seekTrack;
		private Grid controlsActivator;
		private UIElement playPauseImage;
		private ToggleButton VolumeToggleButton;
		private ToggleButton SpeedToggleButton;
		private DispatcherTimer seekTimer;
		private TouchPoint startThumbTouchPoint;
		int counts;
		/// <summary>
		/// Set when entering full screen paused a playing video, so leaving full screen resumes
		/// only the playback that this handler paused.
		/// </summary>
		private bool fromFullScreenVideoState = false;
		/// <summary>
		/// While true, the seek timer stops copying the player position to the slider; MediaOpened
		/// resets it to false.
		/// </summary>
		private bool isSeeking = false;
		/// <summary>
		/// Position to return to after the player unloads; written on Unloaded, by Dispose while
		/// still in the workspace and from layout data in Loaded, and read in Loaded and
		/// MediaOpened.
		/// </summary>
		private TimeSpan unloadedVideoTime;
		private ScatterView scatterView;
		private ScribbleSheet scribbleSheet;
		// Using a DependencyProperty as the backing store for Thumbnail.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty ThumbnailProperty =
			 DependencyProperty.Register("Thumbnail",
				  typeof(BitmapSource),
				  typeof(VideoItemControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ThumbnailChanged));

		// Using a DependencyProperty as the backing store for VideoPlaybackState.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty VideoPlaybackStateProperty =
			 DependencyProperty.Register("VideoPlaybackState",
				  typeof(MediaPlayerStatus),
				  typeof(VideoItemControl), new FrameworkPropertyMetadata(MediaPlayerStatus.Stop, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		// Using a DependencyProperty as the backing store for VideoSeekPosition.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty VideoSeekPositionProperty =
			 DependencyProperty.Register("VideoSeekPosition",
				  typeof(TimeSpan),
				  typeof(VideoItemControl), new FrameworkPropertyMetadata(new TimeSpan(), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, VideoSeekPositionChanged));

		// Using a DependencyProperty as the backing store for VideoTotalDuration.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty VideoTotalDurationProperty =
			 DependencyProperty.Register("VideoTotalDuration",
				  typeof(TimeSpan),
				  typeof(VideoItemControl), new FrameworkPropertyMetadata(new TimeSpan(), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		// Using a DependencyProperty as the backing store for Loop.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty LoopProperty =
			 DependencyProperty.Register("Loop",
				  typeof(Boolean),
				  typeof(VideoItemControl), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, VideoLoopStateChanged));

		/// <summary>
		/// When it changes, VideoShowControlsStateChanged collapses or shows the control bar;
		/// Update with ForceShow sets it to true on both the control and the view model.
		/// </summary>
		public static readonly DependencyProperty ShowControlsProperty =
			 DependencyProperty.Register("ShowControls",
				  typeof(Boolean),
				  typeof(VideoItemControl), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, VideoShowControlsStateChanged));

		// Using a DependencyProperty as the backing store for Source.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty SourceProperty =
			 DependencyProperty.Register("Source",
				  typeof(String),
				  typeof(VideoItemControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, VideoSourceStateChanged));

		// Using a DependencyProperty as the backing store for ViewModelProperty.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty ViewModelProperty =
			 DependencyProperty.Register("ViewModel",
				  typeof(VideoItemViewModel),
				  typeof(VideoItemControl));

		
		#endregion

		#region IViewFor<VideoItemViewModel> Member
		/// <summary>
		/// Non-generic access for ReactiveUI; the setter casts, so assigning any non-null object
		/// that is not a VideoItemViewModel throws InvalidCastException.
		/// </summary>
		object IViewFor.ViewModel
		{
			get { return ViewModel; }
			set { ViewModel = (VideoItemViewModel)value; }
		}

		/// <summary>
		/// Kept equal to DataContext: the constructor binds ViewModel onto DataContext, and a
		/// VideoItemViewModel set directly as DataContext is copied back here.
		/// </summary>
		public VideoItemViewModel ViewModel 
		{
			get { return (VideoItemViewModel)this.GetValue(VideoItemControl.ViewModelProperty); }
			set { this.SetValue(VideoItemControl.ViewModelProperty, value); }
		}
		#endregion

		/// <summary>
		/// The actual player is here
		/// </summary>
		public MediaElement MediaPlayer { get; private set; }

		/// <summary>
		/// Null until OnApplyTemplate finds the "ControlsTransform" element in the template.
		/// </summary>
		public ScaleTransform BottomScaleTransform
		{
			get
			{
				return this.controlsTransform;
			}
		}

		public BitmapSource Thumbnail
		{
			get { return (BitmapSource)GetValue(VideoItemControl.ThumbnailProperty); }
			set { SetValue(VideoItemControl.ThumbnailProperty, value); }
		}

		/// <summary>
		/// A non-empty value is handed to the player as a new Uri by VideoSourceStateChanged, so it
		/// must be an absolute URI or full file path or the Uri constructor throws; null or empty
		/// leaves the current source alone.
		/// </summary>
		public String Source
		{
			get { return (String)GetValue(VideoItemControl.SourceProperty); }
			set { SetValue(VideoItemControl.SourceProperty, value); }
		}		
		
		public Boolean ShowControls
		{
			get { return (Boolean)GetValue(VideoItemControl.ShowControlsProperty); }
			set { SetValue(VideoItemControl.ShowControlsProperty, value); }
		}
		/// <summary>
		/// Read when playback ends: false stops and pauses, true only rewinds. Its callback updates
		/// LoopIcon and copies the value to the view model.
		/// </summary>
		public Boolean Loop
		{
			get { return (Boolean)GetValue(VideoItemControl.LoopProperty); }
			set { SetValue(VideoItemControl.LoopProperty, value); }
		}
		/// <summary>
		/// Logical state only; setting it does not move the player. Update(VideoPlaybackState) or
		/// PlayPauseVideo must follow to play, pause or stop the MediaElement.
		/// </summary>
		public MediaPlayerStatus VideoPlaybackState
		{
			get { return (MediaPlayerStatus)GetValue(VideoItemControl.VideoPlaybackStateProperty); }
			set { SetValue(VideoItemControl.VideoPlaybackStateProperty, value); }
		}
		public TimeSpan VideoTotalDuration
		{
			get { return (TimeSpan)GetValue(VideoItemControl.VideoTotalDurationProperty); }
			set { SetValue(VideoItemControl.VideoTotalDurationProperty, value); }
		}
		/// <summary>
		/// Copied to the slider in milliseconds and into the media item's CurrentVideoTimeStamp by
		/// VideoSeekPositionChanged; the seek timer refreshes it from the player every 100 ms while
		/// playing.
		/// </summary>
		public TimeSpan VideoSeekPosition
		{
			get { return (TimeSpan)GetValue(VideoItemControl.VideoSeekPositionProperty); }
			set { SetValue(VideoItemControl.VideoSeekPositionProperty, value); }
		}
		/// <summary>
		/// Range 0 to 1; 0 also sets IsMuted, and VolumeChanged sets the icon, the percent text,
		/// the player volume and the view model's value.
		/// </summary>
		public double Volume
		{
			get { return (double)GetValue(VideoItemControl.VolumeProperty); }
			set { SetValue(VideoItemControl.VolumeProperty, value); }
		}
		/// <summary>
		/// Playback rate; SpeedChanged raises values below 0.1 to 0.1 and formats SpeedText.
		/// </summary>
		public double SpeedRatio
		{
			get { return (double)GetValue(VideoItemControl.SpeedRatioProperty); }
			set { SetValue(VideoItemControl.SpeedRatioProperty, value); }
		}
		/// <summary>
		/// Its callback switches the icon and pushes the flag to the player and view model on the
		/// dispatcher.
		/// </summary>
		public bool IsMuted
		{
			get { return (bool)GetValue(VideoItemControl.IsMutedProperty); }
			set { SetValue(VideoItemControl.IsMutedProperty, value); }
		}
		public PackIconKind VolumeIcon
		{
			get { return (PackIconKind)GetValue(VideoItemControl.VolumeIconProperty); }
			set { SetValue(VideoItemControl.VolumeIconProperty, value); }
		}
		public PackIconKind LoopIcon
		{
			get { return (PackIconKind)GetValue(VideoItemControl.LoopIconProperty); }
			set { SetValue(VideoItemControl.LoopIconProperty, value); }
		}
		/// <summary>
		/// Short feedback label set by seeks and swipe volume steps, such as "+10 Sec" or "70".
		/// </summary>
		public String IconText
		{
			get { return (String)GetValue(VideoItemControl.IconTextProperty); }
			set { SetValue(VideoItemControl.IconTextProperty, value); }
		}
		public string VolumeText
		{
			get { return (string)GetValue(VideoItemControl.VolumeTextProperty); }
			set { SetValue(VideoItemControl.VolumeTextProperty, value); }
		}
		public string SpeedText
		{
			get { return (string)GetValue(VideoItemControl.SpeedTextProperty); }
			set { SetValue(VideoItemControl.SpeedTextProperty, value); }
		}

		#region Properties
		/// <summary>
		/// True once the player has a layout size above 0.001 in either width or height; false
		/// while no player is set.
		/// </summary>
		private bool MediaElementHasVideo 
			{ get { return MediaPlayer != null && (Math.Abs(MediaPlayer.ActualWidth - 0) > 0.001 || Math.Abs(MediaPlayer.ActualHeight - 0) > 0.001); } }
		#endregion

		/// <summary>
		/// Subscriptions from OnApplyTemplate and RefreshMedia; the full teardown in Dispose
		/// disposes them and sets the list to null, which also marks the control as torn down so a
		/// later Dispose returns at once.
		/// </summary>
		private List<IDisposable> disposables = new List<IDisposable>();

		/// <summary>
		/// Points the default style key at this type so the theme's style and template for
		/// VideoItemControl are applied.
		/// </summary>
		static VideoItemControl()
		{
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(VideoItemControl), new FrameworkPropertyMetadata(typeof(VideoItemControl)));
		}

		public VideoItemControl()
		{
			counts++;
			InitializeComponent();
			
			// ViewModel flows into DataContext here, and the handler below copies a
			// VideoItemViewModel DataContext back into ViewModel; the round trip stops because a
			// dependency property set to the value it already holds raises no change.
			disposables.Add(this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext));
			disposables.Add(this.Events().DataContextChanged.Subscribe(x =>
			{
				if (x.NewValue is VideoItemViewModel vm)
				{
					ViewModel = vm;
					this.seekPositionBinding =
							 this.OneWayBind(ViewModel,
											 seek => seek.VideoSeekPosition,
											 v => v.VideoSeekPosition);

					// One-time copy of the view model's display settings; setting Volume here also
					// runs VolumeChanged, which writes the value back to the view model.
					this.ShowControls = ViewModel.ShowControls;
					this.Volume = ViewModel.Volume;
					this.Thumbnail = ViewModel.Thumbnail;
					this.Loop = ViewModel.Loop;
				}
			}));


			// Moves SpeedRatio off its 0.0 default to normal speed; SpeedChanged runs for this
			// change and produces the same "1.0X" label.
			this.SpeedRatio = 1;
			this.SpeedText = "1.0X";

			this.WhenActivated(waDisposables =>
			{
				var vm = this.ViewModel;
				// Activation stops here without a view model, so nothing below is hooked until one
				// is present when the control activates.
				if (vm is null) return;

				// Leaving the workspace runs Dispose on the UI thread; Dispose then decides from
				// WasRemoved and the shell's InWorkspace flag whether to tear down or only record
				// the position.
				var messageBus = MessageBus.Current;
				messageBus.Listen<LeavingWorkspaceEvent>()
						  .ObserveOn(RxApp.MainThreadScheduler)
						  .Subscribe(x =>
						  {
							  Dispose();
						  })
							  .DisposeWith(waDisposables);


				// Runs on the first activation only. The MediaElement events, the workspace file
				// watcher and the source load are hooked only if OnApplyTemplate has already found
				// the player; initComplete becomes true either way, so a later activation will not
				// retry them.
				if (!initComplete)
				{
					initComplete = true;
					ViewModel.ResolveRelativePath();
					if (MediaPlayer != null)
					{
						MediaPlayer.MediaOpened += PART_MediaElementMediaOpened;
						MediaPlayer.Loaded += PART_MediaElementLoaded;
						MediaPlayer.MediaFailed += MediaElementMediaFailed;
						MediaPlayer.MediaEnded += MediaElementMediaEnded;
						MediaPlayer.Unloaded += MediaElementUnloaded;
						this.UpdateLayout();
						AppInfo.Instance.WorkspaceFileUpdated += WorkspaceFileUpdated;
						RefreshMedia(vm);
					}

					// Forces the control bar visible at start; with no player Update does nothing.
					Update(MediaPlayerStatus.ForceShow);
				}

				// WhenAnyValue also emits the current value on subscription, so the bar is shown
				// or hidden to match DisableControls as soon as the view is activated.
				vm.WhenAnyValue(x => x.DisableControls).Subscribe(x =>
				{
					if (x)
						Update(MediaPlayerStatus.ForceHide);
					else
						Update(MediaPlayerStatus.ForceShow);
				}).DisposeWith(waDisposables);

				var playerSettings = Locator.Current.GetService<PlayerSettings>();
				if (playerSettings != null)
				{
					// With UnmuteOnFocus on, a focused item plays sound and an unfocused one is
					// muted; with it off, IsMuted is left as it is. CombineLatest waits for both
					// sources, and each WhenAnyValue emits at once, so this also applies on
					// activation.
					Observable.CombineLatest(
						playerSettings.WhenAnyValue(y => y.UnmuteOnFocus),
						vm.WhenAnyValue(y => y.IsFocused),
						(unmuteOnFocus, isFocused) => new {unmuteOnFocus, isFocused})
						.ObserveOn(RxApp.MainThreadScheduler).Subscribe(x =>
						{
							if (!x.unmuteOnFocus) return;
							IsMuted = !x.isFocused;
						}).DisposeWith(waDisposables);
				}


				// Cleanup stuff
				this.KeyDown += VideoItemControl_KeyDown;
				// Passes the host's keyboard focus on to this control for as long as the view
				// stays activated.
				InitializeFocus().DisposeWith(waDisposables);
				// On deactivation the key handler is removed and Dispose runs, which keeps
				// playback state while the item is still in the workspace.
				Disposable
					.Create(() =>
					{
						this.KeyDown -= VideoItemControl_KeyDown;
						Dispose();
					})
					.DisposeWith(waDisposables);
			});
		}


		IDisposable InitializeFocus()
		{
			// When the direct logical parent is the view-model host, each time the host gains
			// keyboard focus that focus is moved to this control so the key shortcuts reach
			// VideoItemControl_KeyDown; any other parent gets an empty disposable.
			if (LogicalTreeHelper.GetParent(this) is Fennedor.Controls.ViewModelViewHost host)
			{
				return host.WhenAnyValue(x => x.IsKeyboardFocused)
					.Where(x => x)
					.Subscribe(x => this.Focus());
			}

			return Disposable.Empty;
		}

		private void VideoItemControl_KeyDown(object sender, KeyEventArgs e)
		{
			// Key presses are left unhandled here while a dialog is open, so they neither seek nor
			// toggle the video.
			if (Locator.Current.GetService<Fennedor.Services.IDialogHostService>().DialogOpen)
				return;

			var vm = ViewModel;
			if (vm is null) return;
			switch (e.Key)
			{
				case Key.Right:
					SeekForward();
					// Setting and then clearing the flag lets observers of SwipeRight see a swipe
					// while the flag ends false; the left arrow does the same with SwipeLeft.
					vm.SwipeRight = true;
					vm.SwipeRight = false;
					e.Handled = true;
					break;
				case Key.Left:
					SeekBackward();
					vm.SwipeLeft = true;
					vm.SwipeLeft = false;
					e.Handled = true;
					break;
				case Key.Space:
					// Auto-repeat from a held space bar is ignored, so holding the key toggles
					// once; the key is marked handled either way.
					if (!e.IsRepeat)
					{
						PlayPauseVideo();
						scatterViewItem?.ShowControls(true);
					}
					e.Handled= true;
					break;
				case Key.M:
					// Only Ctrl alone matches; Ctrl+Shift+M and plain M fall through unhandled.
					if (Keyboard.Modifiers == ModifierKeys.Control)
					{
						IsMuted = !IsMuted;
						vm.VolumeWasMutedShowUI = IsMuted;
						scatterViewItem?.ShowControls(true);
                        e.Handled = true;
                    }
					break;
			}
		}

		protected override void OnPreviewGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnPreviewGotKeyboardFocus(e);
			// Whenever focus is about to land on anything inside this control other than the
			// control itself, the move is cancelled and the control takes focus, so the key
			// shortcuts arrive here; the nested Focus call targets this control and so does not
			// pass this check again.
			if (e.NewFocus != this)
			{
				e.Handled = true;
				this.Focus();
			}
		}

		/// <summary>
		/// Lets media cached in memory get the new correct updated values, if needed
		/// </summary>
		private async void WorkspaceFileUpdated(object sender, ReactivWatcherChange args)
		{
			// Handler from the workspace file watcher; the work is queued on the dispatcher at
			// ContextIdle priority, below background work.
			await this.Dispatcher.BeginInvoke(new Action(() =>
			{
				// For a rename the view model still holds the old path; for other changes the file
				// keeps its path.
				var oldPath = args.ChangeType == ReactivWatcherChangeType.Renamed
					? args.OldFilePath
					: args.FilePath;

				if (ViewModel != null && oldPath == ViewModel.AbsolutePath)
				{
					ViewModel.AbsolutePath = args.FilePath;
					// The relative path is whatever follows the length of the first root project
					// path: a root of 7 characters and a new path "C:\Work\clip.mp4" gives
					// "\clip.mp4". The new path must be at least that long or Substring throws.
					var cachedPathLength = AppInfo.Instance.CurrentPresentation.RootProjectPaths[0].Length;
					ViewModel.RelativePath = ViewModel.AbsolutePath.Substring(cachedPathLength);
					ViewModel.SourceFileMissing = !File.Exists(ViewModel.AbsolutePath);
					// Reloads the player from the renamed or changed file.
					if (DataContext is VideoItemViewModel vm)
						RefreshMedia(vm);
				}

			}), DispatcherPriority.ContextIdle);
		}
		// Screensaver has this code
		private void ReadVideoOrientation()
		{
			// Compares the shell thumbnail's orientation with the MediaElement's natural frame
			// size, under workspace impersonation. The video counts as portrait if either is
			// taller than wide. A portrait thumbnail over a landscape frame marks the video as
			// rotated 90 degrees, and if the cached thumbnail file exists its pixel size gives the
			// aspect ratio and translation. Any exception inside is swallowed, leaving whatever
			// view-model values were already set.
			Fennedor.Helpers.IO.Workspace.Impersonate(() =>
			{
				if (ViewModel is null)
					return;

				if (!File.Exists(ViewModel.Source))
					return;

				MediaElement mediaElem = MediaPlayer;
				if (mediaElem is null)
					return;

				ShellFile shellFile = null;
				try
				{

					shellFile = ShellFile.FromFilePath(ViewModel.Source);
					BitmapSource bitImage = shellFile.Thumbnail.BitmapSource;
					if (bitImage != null)
					{
						bool bTwisted = false;
						// bTwisted is the thumbnail being taller than wide; bRealTwisted is the
						// decoded frame being taller than wide.
						bTwisted = bitImage.Height > bitImage.Width;

						bool bRealTwisted = mediaElem.NaturalVideoHeight > mediaElem.NaturalVideoWidth;

						ViewModel.IsPortrait = bTwisted || bRealTwisted;

						if (bTwisted && !bRealTwisted)
						{
							var fi = ReactivSuite.GetThumbnailFileInfo(ViewModel.AbsolutePath);
							if (File.Exists(fi.FullName))
							{
								using (System.IO.FileStream thumbnailFileStream = System.IO.File.OpenRead(fi.FullName))
								{
									var decoder = BitmapDecoder.Create(thumbnailFileStream,
										BitmapCreateOptions.IgnoreColorProfile,
										BitmapCacheOption.Default);

									int pixelHeight = decoder.Frames[0].PixelHeight;
									int pixelWidth = decoder.Frames[0].PixelWidth;
									// A zero-height frame leaves the previous X ratio in place
									// rather than dividing by zero; Y then copies whatever X
									// holds.
									if (pixelHeight > 0d)
									{
										// multiplier
										ViewModel.PortaitAspectRatioX = pixelWidth / (double)pixelHeight;
									}

									ViewModel.PortaitAspectRatioY = ViewModel.PortaitAspectRatioX;
									// divide by 2 since rotated anchor point is at the midpoint
									var portraitWidth = mediaElem.NaturalVideoHeight * ViewModel.PortaitAspectRatioX / 2;
									// Example: a cached thumbnail of 1080×1920 gives a ratio of
									// 0.5625; with a 1920×1080 natural frame the half width is
									// 1080 × 0.5625 / 2 = 303.75 and the translation is 303.75 +
									// 960 = 1263.75.
									ViewModel.PortaitTranslateX = portraitWidth + (mediaElem.NaturalVideoWidth / 2);
								}
							}

							// Rotation is set even when no cached thumbnail file exists, in which
							// case the ratio and translation keep their earlier values.
							ViewModel.IsPortraitAndRotated = true;
							ViewModel.PortaitRotation = 90;
						}
					}
				}
				catch (Exception)
				{
				}
				finally
				{
					// The shell file is released whether or not reading succeeded.
					if (shellFile != null)
					{
						shellFile.Dispose();
					}
				}
			});
		}

		/// <summary>
		/// Wires the ink-save and screen-saver commands, then points the player at either a bundled
		/// placeholder clip, when the source file is missing, or a locally cached copy of the
		/// source. Any exception is logged and swallowed, so the player can keep its previous
		/// source. It runs on first activation and again after each matching workspace file change.
		/// </summary>
		private void RefreshMedia(VideoItemViewModel vm)
		{
			try
			{
				// Ink saving is wired only when the licensing service allows the suite; the
				// screen-saver command below is wired regardless.
				if (Locator.Current.GetService<LicensingService>().CanRunSuite)
				{
					if (ViewModel.InkSaveCommand != null)
					{
						disposables.Add(
							ViewModel.InkSaveCommand.Subscribe(
								async x =>
								{
									// Item2 carries the target file name; a null value or an empty
									// name means nothing to save, so IO is re-enabled and the
									// snapshot is skipped.
									if (x == null)
									{
										if (ViewModel != null)
										{
											ViewModel.CanExecuteIO = true;
										}
										return;
									}
									else if (string.IsNullOrEmpty(x.Item2))
									{
										if (ViewModel != null)
										{
											ViewModel.CanExecuteIO = true;
										}
										return;
									}

									// The control bar is collapsed and the time-stamp overlay
									// shown so the PNG rendered from this control carries the time
									// and not the controls; laser strokes are cleared just before
									// rendering for the same reason.
									VideoControls.Visibility = Visibility.Collapsed;
									var timeStamp = VisualUtility.FindChild(this,
										"VideoScreenShotTextBox") as Viewbox;
									timeStamp.Visibility = Visibility.Visible;
									try
									{
										inkCanvas?.ClearLaserStrokes();
										// Has to be done here or when a file is fresh, we'll miss being in the right impersonation.
										await AppInfo.Instance.ActiveUser.Impersonate(async () =>
										{
											// Write the file to disk.
											var filePath = System.IO.Path.Combine(await ViewModel.GetDirectory(),
												System.IO.Path.GetFileName(x.Item2));
											// Only the file-name part of Item2 is kept and joined
											// to the view model's directory, so "D:\tmp\shot.png"
											// is written as shot.png in that directory.
											await ImageHelper.SaveAsPngAsync(this, filePath);
										});

										// Success closes the progress dialog; a failure below
										// replaces its content with the localized error instead.
										if (session != null)
											session.Close();
									}
									catch
									{
										var dialog = new MessageDialog
										{
											Message =
												LocalizationProviderHelper.GetLocalizedValue<string>(
													"ErrorWhileSaving")
										};

										session?.UpdateContent(dialog);
									}
									finally
									{
										// CanExecuteIO is restored whether the save succeeded or
										// failed.
										if (ViewModel != null)
										{
											ViewModel.CanExecuteIO = true;
										}
									}

									// The bar comes back after a one-second delay, while the time
									// stamp is hidden at once.
									DelayedEnableVideoControls();
									timeStamp.Visibility = Visibility.Hidden;
								}));
					}

					// Assuming licensed
					if (vm.AnnotationViewModel != null) // Null if not in decorator
					{
						ViewModel.AnnotationViewModel.IsInkSaveSupported = true;
					}
				}

				if (ViewModel.ScreenSaverCommand != null)
				{
					disposables.Add(
						ViewModel.ScreenSaverCommand.Subscribe(x =>
						{
							// True from the command plays and false pauses, updating both the
							// logical state and the player.
							VideoPlaybackState = x ? MediaPlayerStatus.Play : MediaPlayerStatus.Pause;
							Update(VideoPlaybackState);
						}));
				}


				if (ViewModel.SourceFileMissing)
				{
					// FAILSAFE
					var safeSource = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
						@"Content/SourceMissing.mp4");
					// Placeholder clip resolved relative to the folder of the executing assembly.
					MediaPlayer.Source = new Uri(safeSource);
				}
				else
				{
					Workspace.Impersonate(() =>
					{
						// Having trouble with animations and SMB path on MediaElement.
						// To play from displayElement.Source get the UIPath or a local path to the media.
						// This will copy the file to AppData or return the AppData path if is already cached there.
						string realSource = Workspace.GetCachedDocumentPath(ViewModel.Source, true);
						// The cached path must be absolute for the Uri constructor; a failure
						// lands in the outer catch and is logged.
						MediaPlayer.Source = new Uri(realSource);
					});
				}
			}
			catch (Exception ex)
			{
				LogHost.Default.Error(ex, ex.Message, nameof(RefreshMedia));
			}

		}

		#region Event Handlers

		private void ClosedSaveInkProgressDialogEventHandler(object sender, DialogClosingEventArgs eventArgs)
		{
			// Re-enables IO when the save progress dialog closes, whether or not the save
			// finished.
			if (ViewModel != null)
			{
				ViewModel.CanExecuteIO = true;
			}
		}

		// This method is called when this control is resized by the scatterview itself.
		public void UpdateCounterScaleControls()
		{
			// Needs the template parts, a parent scatter item and a finite item scale; otherwise
			// the bar keeps its current scale.
			if (VideoControls == null || scatterViewItem == null || controlsGrid == null || double.IsInfinity(scatterViewItem.ScaleX))
				return;

			// Base scale is 0.75 times the view model's threshold value, then divided by the
			// scribble sheet zoom so the bar keeps its on-screen size: a threshold of 1.2 gives
			// 0.9, and a sheet zoom of 2 brings it to 0.45. Both axes use ScaleX so the bar is not
			// distorted.
			if (ViewModel != null)
				controlsTransform.ScaleX = controlsTransform.ScaleY = CONTROLBAR_DEFAULT_SCALE * ViewModel.ToolbarVertSizeThresholdValue;

			if (scatterViewItem.ScribbleSheet != null)
			{
				controlsTransform.ScaleX /= scatterViewItem.ScribbleSheet.Scale.ScaleX;
				controlsTransform.ScaleY /= scatterViewItem.ScribbleSheet.Scale.ScaleX;
			}
		}

		/// <summary>
		/// After three seconds, renders the player at 96 DPI into a w×h bitmap and adds it at half
		/// that size to the top-left of the controls-activator grid; FindChild must return that
		/// grid or adding the image throws.
		/// </summary>
		private async void DrawBMP(int w, int h)
		{
			await Task.Delay(3000);

			var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);

			bmp.Render(MediaPlayer);

			var img = new Image { Source = bmp };

			var Grid = VisualUtility.FindChild(this, CONTROLSACTIVATOR) as Grid;
			Grid.Children.Add(img);

			img.HorizontalAlignment = HorizontalAlignment.Left;
			img.VerticalAlignment = System.Windows.VerticalAlignment.Top;

			img.Width = w / 2;
			img.Height = h / 2;

			Grid.UpdateLayout();

		}

		private void OpenedEventHandler(object sender, DialogOpenedEventArgs eventargs)
		{
			// Keeps the session of the opened dialog so the ink-save path can close it or show an
			// error in it.
			session = eventargs.Session;
		}

		/// <summary>
		/// The continuation after the one-second delay resumes on the calling UI thread's context,
		/// where changing Visibility is allowed.
		/// </summary>
		private async void DelayedEnableVideoControls()
		{
			await Task.Delay(TimeSpan.FromSeconds(1));
			VideoControls.Visibility = Visibility.Visible;
		}
		#endregion Events

		#region Methods

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			this.inkCanvas = this.Template.FindName(INKCANVAS, this) as ReactivInkCanvas;
			this.controlsActivator = this.Template.FindName(CONTROLSACTIVATOR, this) as Grid;
			this.MediaPlayer = this.Template.FindName(MEDIAELEMENT, this) as MediaElement;
			this.VideoControls = this.Template.FindName(VIDEOCONTROLS, this) as Control;
			this.controlsGrid = this.Template.FindName(CONTROLSVIEWBOX, this) as Grid;
			this.controlsTransform = this.Template.FindName("ControlsTransform", this) as ScaleTransform;
			this.scatterViewItem = Util.FindParent<ScatterViewItem>(this);
			// The nested control-bar template must be applied before its parts can be found by
			// name; PART_VideoControls must exist or this call throws.
			this.VideoControls.ApplyTemplate();
			this.playPauseImage = this.VideoControls.Template.FindName(PLAYPAUSEIMAGE, this.VideoControls) as UIElement;
			this.seekSlider = this.VideoControls.Template.FindName(SEEKSLIDER, this.VideoControls) as VideoItemSlider;
			this.VolumeToggleButton = this.VideoControls.Template.FindName("VolumeToggleButton", this.VideoControls) as ToggleButton;
			this.SpeedToggleButton = this.VideoControls.Template.FindName("SpeedToggleButton", this.VideoControls) as ToggleButton;
			// Captured here; if DataContext is set after the template is applied, mivm stays null
			// until the template is applied again.
			this.mivm = this.DataContext as MediaItemViewModel;

			if (scatterViewItem != null && mivm != null)
			{
				// The scatter item's content transform goes on the player and ink canvas, while
				// its inverse goes on the controls activator so the overlay is not transformed
				// along with the video.
				disposables.Add(scatterViewItem.ContentTransformChanged.Subscribe(x =>
				{
					if (x != null)
					{
						if (MediaPlayer != null)
							MediaPlayer.RenderTransform = x;
						if (controlsActivator != null)
							controlsActivator.RenderTransform = x.Inverse as Transform;
						if (inkCanvas != null)
							inkCanvas.RenderTransform = x;
					}
				}));
			}

			// Entering full screen pauses a playing video and remembers that; leaving resumes only
			// when this handler did the pausing. Both paths are skipped when annotation full
			// screen is enabled or the item is being cast, and nothing happens without a media
			// item or annotation view model.
			var fullScreenService = Locator.Current.GetService<FullScreenService>();
			disposables.Add(fullScreenService.IsScatterItemFullScreenObservable.Subscribe(x =>
			{
				if (mivm == null)
					return;

				if (mivm.AnnotationViewModel == null)
					return;

				// Can only pause the video since pointer may not drag it out of full screen before back into scatterview
				if (x.IsFullScreen && !mivm.AnnotationViewModel.FullScreenEnabled &&
					!scatterViewItem.IsBeingCast) // This signal is erroneously coming through for casting
				{
					if (VideoPlaybackState == MediaPlayerStatus.Play)
					{
						Update(MediaPlayerStatus.Pause);
						VideoPlaybackState = MediaPlayerStatus.Pause;
						fromFullScreenVideoState = true;
					}
				}
				else if (!x.IsFullScreen && !mivm.AnnotationViewModel.FullScreenEnabled &&
						 fromFullScreenVideoState && !scatterViewItem.IsBeingCast) // This signal is erroneously coming through for casting
				{
					Update(MediaPlayerStatus.Play);
					VideoPlaybackState = MediaPlayerStatus.Play;
					fromFullScreenVideoState = false;
				}
			}));

			if (this.seekSlider != null)
			{
				this.seekSlider.ApplyTemplate();
				// Sample passes on only the latest slider value in each 200 ms window, so a drag
				// that fires a dozen events in that time causes one seek, to the last value;
				// windows with no new value emit nothing. Results are moved to the dispatcher
				// before SeekTo touches the player.
				disposables.Add(Observable
					.FromEventPattern<double>(this.seekSlider, "SliderPositionChanged")
					.Sample(TimeSpan.FromSeconds(0.2))
					.ObserveOnDispatcher()
					.Subscribe(x => SeekTo(x.EventArgs)));
				this.seekTrack = this.seekSlider.Template.FindName(SEEKTRACK, this.seekSlider) as Track;
			}

			// Adding here because MediaElement is part of the ControlsActivator. The InkCanvas is above the ControlsActivator, so this control on the surface gets the event first.
			if (this.inkCanvas != null)
			{
				// The manipulation handler goes on whichever surface is on top: the ink canvas
				// when it is not collapsed, otherwise the controls activator. With no ink canvas
				// part neither is hooked.
				if (this.inkCanvas.Visibility != Visibility.Collapsed)
				{
					this.inkCanvas.ManipulationCompleted +=
						new System.EventHandler<System.Windows.Input.ManipulationCompletedEventArgs>(this.VideoControlOverlayManipCompleted);
				}
				else
				{
					this.controlsActivator.ManipulationCompleted +=
						new System.EventHandler<System.Windows.Input.ManipulationCompletedEventArgs>(this.VideoControlOverlayManipCompleted);
				}
			}

			if (this.playPauseImage != null)
			{
				// Mouse and stylus have their own handler pairs; the mouse pair skips events
				// promoted from stylus or touch, so one tap toggles only once.
				this.playPauseImage.PreviewMouseDown += PlayPauseImage_PreviewMouseDown;
				this.playPauseImage.PreviewMouseUp += PlayPauseImage_PreviewMouseUp;
				this.playPauseImage.PreviewStylusDown += PlayPauseImage_PreviewStylusDown;
				this.playPauseImage.PreviewStylusUp += PlayPauseImage_PreviewStylusUp;
			}
			if (this.ShowControls)
			{
				// Creates a fade in effect when first opened
				this.VideoControls.Visibility = Visibility.Visible;
			}

		}

		private void PlayPauseImage_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Mouse events promoted from stylus or touch are left to the stylus handlers.
			if (InputHelpers.IsStylus(e.StylusDevice) || InputHelpers.IsTouch(e.StylusDevice))
				return;

			var vm = ViewModel;
			if (vm is null) return;

			var av = vm.AnnotationViewModel;
			if (av is null)
				return;

			av.OverAdditionalControls = true;
			vm.IsBeingPinned = false;
			// Capturing the mouse pairs the coming release with this press even if the pointer
			// leaves the image; marking it handled stops the press from routing further.
			this.playPauseImage.CaptureMouse();
			e.Handled = true;
		}

		private void PlayPauseImage_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Toggles only for a release that follows this element's capture with the pointer
			// still over the image, so dragging off the image cancels; capture is released in
			// either case.
			if (e.MouseDevice.Captured == this.playPauseImage)
			{
				if (this.playPauseImage.IsMouseOver)
				{
					ViewModel.IsBeingPinned = false;
					PlayPauseVideo();
				}
				e.MouseDevice.Capture(null);
				e.Handled = true;
			}
		}

		private void PlayPauseImage_PreviewStylusDown(object sender, StylusDownEventArgs e)
		{
			var vm = ViewModel;
			if (vm is null) return;

			var av = vm.AnnotationViewModel;
			if (av is null)
				return;

			// Same flags as the mouse press, without capture; the toggle happens on stylus up.
			av.OverAdditionalControls = true;
			vm.IsBeingPinned = false;
		}

		private void PlayPauseImage_PreviewStylusUp(object sender, StylusEventArgs e)
		{
			// Unlike the mouse path, stylus up toggles without checking that the pen is still over
			// the image, and it needs a view model.
			ViewModel.IsBeingPinned = false;
			PlayPauseVideo();
		}


		private void VideoControlOverlayManipCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
		{
		   

			// Completed gestures on the overlay act only on a pinned, unzoomed media item outside
			// annotation edit mode. The media item's swipe flags choose the action: right or left
			// seek, up or down step the volume by 0.1.
			if (this.mivm != null)
			{
				// Prevent it from toggling play while all shield stuff is happening
				if (mivm.AnnotationViewModel?.EditMode ?? false)
					return;

				if (!this.mivm.IsPinned)
					return;

				if (this.mivm.Zoomed)
					return;

				if (this.mivm.SwipeRight)
				{
					SeekForward();
					return;
				}
				else if (this.mivm.SwipeLeft)
				{
					SeekBackward();
					return;
				}
				else if (this.mivm.SwipeUp)
				{
					// Up: 0.95 becomes 1.05, which is capped at 1.0 and unmutes; a step that stays
					// at or below 1.0 leaves IsMuted alone. The cast truncates, so 0.55 shows
					// "55".
					this.Volume += 0.1;
					if (this.Volume > 1.0)
					{
						this.Volume = 1.0;
						this.IsMuted = false;
					}
					this.IconText = ((int)(this.Volume * SEEKELAPSED)).ToString();
				}
				else if (this.mivm.SwipeDown)
				{
					// Down: 0.05 becomes -0.05, floored to 0 and muted; the label is built the
					// same way as for the up swipe.
					this.Volume -= 0.1;
					if (this.Volume < 0)
						this.Volume = 0.0;
					if (this.Volume == 0)
						this.IsMuted = true;
					this.IconText = ((int)(this.Volume * SEEKELAPSED)).ToString();
				}
			}
		}

		private void SeekBackward()
		{
			// The label is set even without a player. The position is clamped at the start: from 3
			// s, 3 − 5 = −2 s becomes 0, and VideoSeekPosition is read back from the player after
			// the move.
			IconText = "-" + VIDEO_REVERSE_SEEK_TIME + " Sec";

			var currentVideo = MediaPlayer;
			if (currentVideo is null)
				return;

			var newPosition = currentVideo.Position - TimeSpan.FromSeconds(VIDEO_REVERSE_SEEK_TIME);
			if (newPosition < TimeSpan.Zero)
				newPosition = TimeSpan.Zero;
			currentVideo.Position = newPosition;
			VideoSeekPosition = currentVideo.Position;
		}

		private void SeekForward()
		{
			// Clamped to the length when it is known: at 55 s of a 60 s clip, 65 s becomes 60 s;
			// with no known length the position is not capped.
			IconText = "+" + VIDEO_FORWARD_SEEK_TIME + " Sec";

			var currentVideo = MediaPlayer;
			if (currentVideo is null)
				return;

			var newPosition = currentVideo.Position + TimeSpan.FromSeconds(VIDEO_FORWARD_SEEK_TIME);
			if (currentVideo.NaturalDuration.HasTimeSpan)
				if (newPosition > currentVideo.NaturalDuration.TimeSpan)
					newPosition = MediaPlayer.NaturalDuration.TimeSpan;
			currentVideo.Position = newPosition;
			VideoSeekPosition = currentVideo.Position;
		}

		private void SeekTo(double timeInMilleconds)
		{
			// Slider values are milliseconds; nothing happens until the player knows the length.
			// The value is clamped to 0 through the length, so −50 becomes 0 and 90000 on a 60 s
			// clip becomes 60000.
			var currentVideo = MediaPlayer;
			if (currentVideo is null)
				return;

			if (!currentVideo.NaturalDuration.HasTimeSpan)
				return;
			var newTime =
				TimeSpan.FromMilliseconds(Math.Min(Math.Max(0, timeInMilleconds),
					currentVideo.NaturalDuration.TimeSpan.TotalMilliseconds));
			currentVideo.Position = newTime;
			VideoSeekPosition = newTime;

		}

		private void Update(MediaPlayerStatus state)
		{
			// Every case, including ForceShow and ForceHide, is a no-op without a player. The
			// NoUIUpdate states and any state without a case, such as Uninitialized, change
			// nothing.
			if (MediaPlayer != null)
			{
				switch (state)
				{
					case MediaPlayerStatus.PauseNoUIUpdate:
					case MediaPlayerStatus.PlayNoUIUpdate:
						break;
					case MediaPlayerStatus.Stop:
						MediaPlayer.Stop();
						if (seekTimer != null)
						{
							seekTimer.Stop();
						}
						// Stopping resets both the shown position and the shown length to zero.
						this.VideoSeekPosition = new TimeSpan();
						this.VideoTotalDuration = new TimeSpan();
							break;
					case MediaPlayerStatus.Play:
						MediaPlayer.Play();
						if (seekTimer != null)
						{
							seekTimer.Start();
						}
						// A pending hide from an earlier Play is cancelled before a new one is
						// scheduled, so repeated Play calls leave only one. The Interval
						// subscription disposes itself on its first tick, making it a one-shot
						// that, 250 ms later, hides the controls through the scatter item if the
						// video is still playing.
						killPlayWaitDisp?.Dispose();
						this.killPlayWaitDisp = Observable.Interval(TimeSpan.FromMilliseconds(250))
							.ObserveOn(RxApp.MainThreadScheduler)
							.Subscribe(x =>
							{
								killPlayWaitDisp?.Dispose();
								if (VideoPlaybackState == MediaPlayerStatus.Play && scatterViewItem != null)
								{
									scatterViewItem.ShowControls(false, false, true);
								}
							});
						break;
					case MediaPlayerStatus.Pause:
						MediaPlayer.Pause();
						if (seekTimer != null)
						{
							seekTimer.Stop();
						}
						break;
					case MediaPlayerStatus.ForceHide:
						// Closes open speed and volume popups, stops hit testing and fades the bar
						// to zero opacity; its Visibility is left unchanged.
						var speedButton = SpeedToggleButton;
						if (speedButton != null && speedButton.IsChecked == true)
							speedButton.IsChecked = false;
						var volumeButton = VolumeToggleButton;
						if (volumeButton != null && volumeButton.IsChecked == true)
							volumeButton.IsChecked = false;
						VideoControls.IsHitTestVisible = false;
						UIAnimationHelper.OpacityToAnimator(this.VideoControls, 0);
						break;
					case MediaPlayerStatus.ForceShow:
						// Needs a view model; ShowControls is set true on both sides before the
						// fade-in, and hit testing resumes.
						if (VideoControls != null && ViewModel != null)
						{
							ViewModel.ShowControls = ShowControls = true;
							// Creates a fade in effect when first opened
							UIAnimationHelper.OpacityToAnimator(this.VideoControls, 1);
							VideoControls.IsHitTestVisible = true;
						}

						break;
				}
			}
		}

		private void PlayPauseVideo()
		{
			// Stop goes to Pause rather than Play, so from stopped the first toggle only pauses;
			// Pause and Play swap; any other state stays as it is, and Update then applies the
			// result.
			switch (VideoPlaybackState)
			{
				case MediaPlayerStatus.Stop:
					VideoPlaybackState = MediaPlayerStatus.Pause;
					break;
				case MediaPlayerStatus.Pause:
					VideoPlaybackState = MediaPlayerStatus.Play;
					break;
				case MediaPlayerStatus.Play:
					VideoPlaybackState = MediaPlayerStatus.Pause;
					break;
			}
			Update(VideoPlaybackState);
		}
		#endregion Methods

		#region EvenHandlers
		private void MediaElementUnloaded(object sender, RoutedEventArgs e)
		{
			// Remembers the view model's position so the next Loaded or MediaOpened can seek back
			// to it.
			unloadedVideoTime = ViewModel.VideoSeekPosition;
		}

		private void MediaElementMediaEnded(object sender, RoutedEventArgs e)
		{
			// Without looping the player is stopped and PlayPauseVideo turns a Play state into
			// Pause; with looping only the rewind below runs.
			if (Loop == false)
			{
				MediaPlayer.Stop();
				PlayPauseVideo();
			}
			// Rewinds to 1 ms rather than zero and copies that into VideoSeekPosition.
			VideoSeekPosition = MediaPlayer.Position = System.TimeSpan.FromMilliseconds(1);
		}

		private void MediaElementMediaFailed(object sender, ExceptionRoutedEventArgs e)
		{
			// The message box call is not awaited, so the scatter item is removed without waiting
			// for the user to close the warning.
			Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(
				LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"),
				StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning);

			var scatterViewItem = Util.FindParent<ScatterViewItem>(this);
			if (scatterViewItem != null)
				scatterViewItem.Remove();
		}

		private void PART_MediaElementLoaded(object sender, RoutedEventArgs e)
		{
			// Every Loaded after the first only restores the remembered position.
			if (this.mediaElementInitComplete)
			{
				VideoSeekPosition = unloadedVideoTime;
				return;
			}

			this.mediaElementInitComplete = true;
			// First load: the player gets the current volume and is started then paused at once,
			// leaving it paused.
			MediaPlayer.Volume = Volume;
			MediaPlayer.Play();
			MediaPlayer.Pause();

			// Needed to remove grey box behind image when pinned video set to autofade text
			// seems to only be needed when video has already been opened already and pay back works from pause state
			// Videos will still get loaded when in autoplay.
			if (VideoSeekPosition.TotalMilliseconds > 0)
				MediaPlayer.Visibility = Visibility.Visible;

			// Needs the media item captured in OnApplyTemplate; its stored timestamp becomes the
			// view model's position, which reaches VideoSeekPosition through the one-way binding.
			ViewModel.VideoSeekPosition = mivm.CurrentVideoTimeStamp;

			// For items loaded from layouts a non-zero saved position becomes the seek target used
			// by MediaOpened.
			if (ViewModel.LoadedFromLayouts)
			{
				var temp = ViewModel.VideoSeekPosition;
				if (temp != default)
					unloadedVideoTime = ViewModel.VideoSeekPosition;
			}

			if (ViewModel.SourceFileMissing)
			{
				// A saved size wins; a missing source with no saved size falls back to 1200×1200,
				// and an existing source without one keeps its current size.
				if (ViewModel.Width > 0 && ViewModel.Height > 0)
				{
					this.Width = ViewModel.Width;
					this.Height = ViewModel.Height;
				}
				else
				{
					// Should never get here since we no longer save with default sizes.
					this.Width = 1200;
					this.Height = 1200;
				}
			}

			else if (ViewModel.Width > 0 && ViewModel.Height > 0)
			{
				this.Width = ViewModel.Width;
				this.Height = ViewModel.Height;
			}

			// The size may have changed, so the control bar is counter-scaled again.
			UpdateCounterScaleControls();

			scatterView = VisualUtility.FindVisualParent<ScatterView>(this);
			scribbleSheet = Util.GetVisualAncestor<ScribbleSheet>(this);
			// For a layout item saved as playing or paused, PlayPauseVideo toggles the control's
			// current state once; the direction depends on VideoPlaybackState at this moment, not
			// on the saved status.
			if (ViewModel?.LoadedFromLayouts == true && (ViewModel.MediaPlayerStatus == MediaPlayerStatus.Play ||
				ViewModel.MediaPlayerStatus == MediaPlayerStatus.Pause))
			{
				PlayPauseVideo();
			}
		}

		private void PART_MediaElementMediaOpened(object sender, RoutedEventArgs e)
		{
			// Everything but the final length update needs the seek slider and a known length;
			// media without a known length skips it.
			if (this.seekSlider != null && MediaPlayer != null)
			{
				if (MediaPlayer.NaturalDuration.HasTimeSpan)
				{
					// A new 100 ms timer is created on each open; Update starts it on Play and
					// stops it on Pause or Stop.
					this.seekTimer = new DispatcherTimer()
					{
						Interval = TimeSpan.FromMilliseconds(SEEKELAPSED)
					};
					this.seekTimer.Tick += SeekTimerElapsed;
					// The slider runs in milliseconds: a 90 s clip gives a maximum of 90000.
					this.seekSlider.Maximum = MediaPlayer.NaturalDuration.TimeSpan.TotalMilliseconds;
					this.seekSlider.Value = VideoSeekPosition.TotalMilliseconds;
					this.isSeeking = false;
					ReadVideoOrientation();

					// Portrait frames store the view model size with width and height swapped: a
					// natural 1080×1920 frame gives Width 1920, Height 1080 and Uniform stretch.
					if (MediaPlayer.NaturalVideoHeight > MediaPlayer.NaturalVideoWidth)
					{
						ViewModel.Width = MediaPlayer.NaturalVideoHeight;
						ViewModel.Height = MediaPlayer.NaturalVideoWidth;
						ViewModel.OriginalSize = new System.Windows.Size(MediaPlayer.NaturalVideoHeight, MediaPlayer.NaturalVideoWidth);
						ViewModel.MediaPlayerStretch = System.Windows.Media.Stretch.Uniform;
					}
					else
					{
						ViewModel.Width = MediaPlayer.NaturalVideoWidth;
						ViewModel.Height = MediaPlayer.NaturalVideoHeight;
						ViewModel.OriginalSize = new System.Windows.Size(MediaPlayer.NaturalVideoWidth, MediaPlayer.NaturalVideoHeight);
					}

					this.controlsActivator.Visibility = Visibility.Visible;

					// Video Position Logic
					switch (VideoPlaybackState)
					{
						case MediaPlayerStatus.Uninitialized:
							// Initial load from workspace file, set position to saved position and pause
							MediaPlayer.Position = this.VideoSeekPosition;
							VideoPlaybackState = MediaPlayerStatus.Pause;
							break;
						case MediaPlayerStatus.Play:
							// When switching pages, seeking the position stock MediaPlayer
							// Binding it doesn't work, so...
							MediaPlayer.Position = unloadedVideoTime;
							break;
						default:
							// Pause and seek to the position
							VideoPlaybackState = MediaPlayerStatus.Pause;
							MediaPlayer.Position = unloadedVideoTime;
							break;
					}

					// Set settings from Locator.Current
					PlayerSettings playerSettings = Locator.Current.GetService<PlayerSettings>();
					// Layout items restore their saved volume, mute and loop; new items take mute
					// and loop from the player settings. The PlayerSettings service must be
					// registered, since it is read below without a null check.
					if (ViewModel != null && ViewModel.LoadedFromLayouts)
					{
						Volume = ViewModel.Volume;
						IsMuted = ViewModel.IsMuted;
						Loop = ViewModel.Loop;
					}
					else
					{
						IsMuted = playerSettings.StartMuted;
						Loop = playerSettings.LoopVideos;
					}

					// UnmuteOnFocus overrides the mute chosen above with the focus state.
					if (playerSettings.UnmuteOnFocus)
					{
						if (ViewModel != null)
							IsMuted = !ViewModel.IsFocused;
					}

					// Auto-play applies only to items not loaded from layouts, so a saved layout
					// keeps the state chosen above.
					if (playerSettings.AutoPlayVideos)
					{
						if (ViewModel == null || ViewModel.LoadedFromLayouts == false)
							VideoPlaybackState = MediaPlayerStatus.Play;
					}
						

					// Applies the chosen state to the player, then hides the bar if ShowControls
					// is off.
					Update(VideoPlaybackState);

					if (!ShowControls)
					{
						Update(MediaPlayerStatus.ForceHide);
						ShowControls = ViewModel.ShowControls = false;
					}
				}
			}
			// The length is published outside the slider check, so it is also set when there is no
			// slider.
			if (MediaPlayer.NaturalDuration.HasTimeSpan)
			{
				VideoTotalDuration = MediaPlayer.NaturalDuration.TimeSpan;
			}
		

		}


		private void SeekTimerElapsed(object sender, EventArgs e)
		{
			// Each tick copies the player position to VideoSeekPosition and the slider and
			// refreshes the length; it is skipped during a seek, without a player or slider, and
			// once the application object is gone.
			if (this.seekSlider != null
				&& this.MediaPlayer != null
				&& System.Windows.Application.Current != null
				&& this.isSeeking == false)
			{
				VideoSeekPosition = MediaPlayer.Position;
				this.seekSlider.Value = VideoSeekPosition.TotalMilliseconds;
				if (MediaPlayer.NaturalDuration.HasTimeSpan)
				{
					VideoTotalDuration = MediaPlayer.NaturalDuration.TimeSpan;
				}
			}
		}


		#endregion EventHandlers

		public void Dispose()
		{
			// A control that has already been torn down returns at once.
			if (disposables == null)
				return;

			var shellContentViewModel = Locator.Current.GetService<IShellContentViewModel>();
			// While the item has not been removed and the shell is still in the workspace, only
			// the position is recorded; subscriptions, events and the player stay in place so the
			// control keeps working. This check needs a view model and a registered
			// IShellContentViewModel.
			if (!ViewModel.WasRemoved && shellContentViewModel.InWorkspace)
			{
				// Still in the workspace, only remember where playback was
				unloadedVideoTime = MediaPlayer.Position;
				return;
			}

			// Full teardown: each subscription, the timer and every event hook are released, the
			// player is stopped and its source cleared, and references are dropped.
			AppInfo.Instance.WorkspaceFileUpdated -= WorkspaceFileUpdated;
			foreach (var disposable in disposables)
				disposable.Dispose();
			disposables = null;
			seekPositionBinding?.Dispose();
			this.Visibility = Visibility.Collapsed;

			if (seekTimer != null)
			{
				seekTimer.Stop();
				seekTimer.Tick -= SeekTimerElapsed;
			}

			if (MediaPlayer != null)
			{
				try
				{
					// A NullReferenceException from Stop is swallowed so the rest of the teardown
					// still runs.
					MediaPlayer.Stop();
				}
				catch (NullReferenceException)
				{
				}
				MediaPlayer.Source = null;
				MediaPlayer.MediaOpened -= PART_MediaElementMediaOpened;
				MediaPlayer.Loaded -= PART_MediaElementLoaded;
				MediaPlayer.MediaFailed -= MediaElementMediaFailed;
				MediaPlayer.MediaEnded -= MediaElementMediaEnded;
				MediaPlayer.Unloaded -= MediaElementUnloaded;
				MediaPlayer = null;
			}

			scatterViewItem = null;
			scatterView = null;

			if (inkCanvas != null)
			{
				inkCanvas.ManipulationCompleted -= VideoControlOverlayManipCompleted;
				inkCanvas = null;
			}

			if (playPauseImage != null)
			{
				playPauseImage.PreviewMouseDown -= PlayPauseImage_PreviewMouseDown;
				playPauseImage.PreviewMouseUp -= PlayPauseImage_PreviewMouseUp;
				playPauseImage.PreviewStylusDown -= PlayPauseImage_PreviewStylusDown;
				playPauseImage.PreviewStylusUp -= PlayPauseImage_PreviewStylusUp;
			}

			Thumbnail = null;
			mivm = null;
			session = null;
			// Cleared last so the steps above can still read it.
			ViewModel = null;
		}

		private static void VideoSeekPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var videoItemControl = (VideoItemControl)d;
			// Mirrored only once the slider exists: 1 min 5 s becomes a slider value of 65000 and
			// is stored as the media item's timestamp.
			if (videoItemControl.seekSlider != null)
			{
				videoItemControl.seekSlider.Value = ((TimeSpan)e.NewValue).TotalMilliseconds;
				if (videoItemControl.mivm != null)
					videoItemControl.mivm.CurrentVideoTimeStamp = (TimeSpan) e.NewValue;
			}
		}

		private static void VideoLoopStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var videoItemControl = (VideoItemControl)d;
			// Assigning the new value back to Loop raises no further change, since it already
			// holds that value.
			videoItemControl.Loop = (bool)e.NewValue;

			if (videoItemControl.Loop)
				videoItemControl.LoopIcon = PackIconKind.Sync;
			else
				videoItemControl.LoopIcon = PackIconKind.SyncOff;

			if (videoItemControl.ViewModel != null)
				videoItemControl.ViewModel.Loop = videoItemControl.Loop;
		}

		private static void SpeedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var videoItemControl = (VideoItemControl)d;
			// Values under 0.1 are raised to 0.1: setting 0.05 re-enters this callback with 0.1f
			// widened to double, which passes the check, so there is just one nested call.
			// SpeedText uses one decimal, so 1.5 gives "1.5X" and 2 gives "2.0X".
			videoItemControl.SpeedRatio = (double)e.NewValue;
			if (videoItemControl.SpeedRatio < 0.1f)
				videoItemControl.SpeedRatio = 0.1f;

			videoItemControl.SpeedText = videoItemControl.SpeedRatio.ToString("0.0") + "X";

			// The player is updated later at Background priority; if the player has been cleared
			// by then, the update is skipped.
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
				new Action(() =>
				{
					if (videoItemControl != null && videoItemControl.MediaPlayer != null)
						videoItemControl.MediaPlayer.SpeedRatio = videoItemControl.SpeedRatio;
				}));
		}

		private static void VolumeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var videoItemControl = (VideoItemControl)d;
			// Volume 0 also mutes. The percent text is rounded, so 0.456 gives "46".
			videoItemControl.Volume = (double)e.NewValue;
			if (videoItemControl.Volume == 0)
				videoItemControl.IsMuted = true;

			SetVolumeIcon(videoItemControl);

			videoItemControl.VolumeText = String.Format("{0:N0}", videoItemControl.Volume * 100);

			// At Background priority the player gets the volume and is muted when IsMuted is set
			// or the volume is 0 or less, and the view model's Volume follows.
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
				new Action(() =>
				{
					if (videoItemControl != null)
					{
						if (videoItemControl.MediaPlayer != null)
						{
							videoItemControl.MediaPlayer.Volume = videoItemControl.Volume;
							videoItemControl.MediaPlayer.IsMuted = videoItemControl.IsMuted || videoItemControl.Volume <= 0;
						}

						if (videoItemControl.ViewModel != null)
						{
							videoItemControl.ViewModel.Volume = videoItemControl.Volume;
						}

					}
				}));
		}

		private static void IsMutedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var videoItemControl = (VideoItemControl)d;
			videoItemControl.IsMuted = (bool)e.NewValue;


			// Muting shows the off icon; unmuting picks the icon from the current volume level.
			if (videoItemControl.IsMuted == true)
				videoItemControl.VolumeIcon = PackIconKind.VolumeOff;
			else
				SetVolumeIcon(videoItemControl);

			// The mute flag reaches the player and the view model later, at Background priority.
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
				new Action(() =>
				{
					MediaElement mediaPlayer = videoItemControl.MediaPlayer;
					if (mediaPlayer != null)
					{
						mediaPlayer.IsMuted = videoItemControl.IsMuted;
					}
					if (videoItemControl.ViewModel != null)
					{
						videoItemControl.ViewModel.IsMuted = videoItemControl.IsMuted;
					}
				}));
		}

		/// <summary>
		/// Bands: up to 0.3 low, above 0.3 and below 0.75 medium, 0.75 and up high; exactly 0 is
		/// checked last and replaces low with off. So 0.3 is low, 0.5 medium and 0.75 high.
		/// </summary>
		static void SetVolumeIcon(VideoItemControl control)
		{
			if (control.Volume <= 0.3)
				control.VolumeIcon = PackIconKind.VolumeLow;
			if (control.Volume > 0.3 && control.Volume < 0.75)
				control.VolumeIcon = PackIconKind.VolumeMedium;
			if (control.Volume >= 0.75)
				control.VolumeIcon = PackIconKind.VolumeHigh;
			if (control.Volume == 0)
				control.VolumeIcon = PackIconKind.VolumeOff;
		}


		/// <summary>
		/// Writing the new value back leaves nothing to change; the loop-icon and icon-text
		/// callbacks below work the same way.
		/// </summary>
		private static void VolumeIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var videoItemControl = (VideoItemControl)d;
			videoItemControl.VolumeIcon = (PackIconKind)e.NewValue;
		}

		private static void LoopIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var videoItemControl = (VideoItemControl)d;
			videoItemControl.LoopIcon = (PackIconKind)e.NewValue;
		}
		private static void IconTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var videoItemControl = (VideoItemControl)d;
			videoItemControl.IconText = (String)e.NewValue;
		}


		private static void VideoShowControlsStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var videoItemControl = (VideoItemControl)d;
			videoItemControl.ShowControls = (Boolean)e.NewValue;
			// Collapses rather than fades the bar; before the template is applied only the value
			// changes.
			if (videoItemControl.VideoControls != null)
				videoItemControl.VideoControls.Visibility = videoItemControl.ShowControls ? Visibility.Visible : Visibility.Collapsed;
		}

		private static void VideoSourceStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var videoItemControl = (VideoItemControl)d;
			// Null or empty sources leave the player's current source in place; any other value is
			// used as an absolute URI.
			if (videoItemControl.MediaPlayer != null && !string.IsNullOrEmpty((String)e.NewValue))
				videoItemControl.MediaPlayer.Source = new Uri((String)e.NewValue);
		}

		private static void ThumbnailChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var videoItemControl = (VideoItemControl)d;
			videoItemControl.Thumbnail = (BitmapSource)e.NewValue;
		}

		/// <summary>
		/// The player itself, null before the template is applied and after a full Dispose.
		/// </summary>
		public Visual MediaElementContainer
		{
			get { return MediaPlayer; }
		}

		/// <summary>
		/// Public and writable; UpdateCounterScaleControls multiplies it by the view model's
		/// threshold value.
		/// </summary>
		public static double CONTROLBAR_DEFAULT_SCALE = .75;

		// Using a DependencyProperty as the backing store for Volume.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty VolumeProperty =
			DependencyProperty.Register("Volume", typeof(double), typeof(VideoItemControl), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, VolumeChanged));

		// Using a DependencyProperty as the backing store for Speed.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty SpeedRatioProperty =
			DependencyProperty.Register("SpeedRatio", typeof(double), typeof(VideoItemControl), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, SpeedChanged));

		public static readonly DependencyProperty OriginalSizeProperty;

		// Using a DependencyProperty as the backing store for IconText.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty IconTextProperty =
			DependencyProperty.Register("IconText", typeof(String), typeof(VideoItemControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, IconTextChanged));

		// Using a DependencyProperty as the backing store for IsMuted.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty IsMutedProperty =
			DependencyProperty.Register("IsMuted", typeof(bool), typeof(VideoItemControl), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, IsMutedChanged));

		// Using a DependencyProperty as the backing store for VolumeIcon.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty VolumeIconProperty =
			DependencyProperty.Register("VolumeIcon", typeof(PackIconKind), typeof(VideoItemControl), new FrameworkPropertyMetadata(PackIconKind.VolumeHigh, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, VolumeIconChanged));

		// Using a DependencyProperty as the backing store for VolumeText.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty VolumeTextProperty =
			DependencyProperty.Register("VolumeText", typeof(string), typeof(VideoItemControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		// Using a DependencyProperty as the backing store for LoopIcon.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty LoopIconProperty =
			DependencyProperty.Register("LoopIcon", typeof(PackIconKind), typeof(VideoItemControl), new FrameworkPropertyMetadata(PackIconKind.SyncOff, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, LoopIconChanged));

		// Using a DependencyProperty as the backing store for SpeedText.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty SpeedTextProperty =
			DependencyProperty.Register("SpeedText", typeof(string), typeof(VideoItemControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		/// <summary>
		/// Pending one-shot hide scheduled by Update(Play); replaced on each Play.
		/// </summary>
		private IDisposable killPlayWaitDisp;

		private void VolumeClick(object sender, RoutedEventArgs e)
		{
			// Clears IsBeingPinned and toggles mute; IsMutedChanged then updates the icon, player
			// and view model.
			ViewModel.IsBeingPinned = false;
			IsMuted = !IsMuted;
		}

		private void OtherButtons_TouchDown(object sender, TouchEventArgs e)
		{
			// Needs the media item; tells the annotation layer the pointer is over the extra
			// controls and clears IsBeingPinned.
			if (mivm.AnnotationViewModel != null)
			{
				mivm.AnnotationViewModel.OverAdditionalControls = true;
			}

			ViewModel.IsBeingPinned = false;
		}

		private void UserControl_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
		{
			// Re-applies the counter-scale while the control is being manipulated.
			UpdateCounterScaleControls();
		}

		protected override void OnPreviewTouchDown(TouchEventArgs e)
		{
			var control = VideoControls;
			var vm = ViewModel;

			if (control == null || vm is null)
				return;

			// Touch point relative to the control bar, so the hit test below checks the bar's own
			// visuals.
			var point = e.GetTouchPoint(control);

			// TouchPoints are null if the control moves, so get new point since the direction of VM property changed was too late.
			// Save in VM so we don't send a multi-touch point to the ScatterView touch processor for workspace interaction, the VC will process our MT events here for this element instead.

			if (point == null)
			{
				UpdateCounterScaleControls();
				this.UpdateLayout();
				point = e.GetTouchPoint(control);
			}
			if (point != null)
			{
				// Any visual hit at the touch position counts as a touch on the bar; the flag
				// stays set until the next touch up.
				var result = VisualTreeHelper.HitTest(control, point.Position);
				vm.ControlBarHasTouchDown = result != null;
			}
		}

		protected override void OnPreviewTouchUp(TouchEventArgs e)
		{
			// Any touch up clears the flag.
			if (ViewModel != null)
				ViewModel.ControlBarHasTouchDown = false;
		}

		// Handling TouchUp to get the same effect as Volume
		private void LoopToggleButton_TouchUp(object sender, TouchEventArgs e)
		{
			// Only touches not reported by a MouseTouchDevice are handled here, the rest being
			// left to the normal click. The check state is flipped by hand, the view model's Loop
			// follows, and the volume and speed popups are closed; marking the event handled stops
			// further routing.
			if (!(e.Device is MouseTouchDevice))
			{
				((ToggleButton)sender).IsChecked = !((ToggleButton)sender).IsChecked;
				if (DataContext is VideoItemViewModel vm)
				{
					vm.Loop = ((ToggleButton)sender).IsChecked.Value;
				}
				if (VolumeToggleButton != null)
				{
					if (VolumeToggleButton.IsChecked == true)
						VolumeToggleButton.IsChecked = false;
				}
				if (SpeedToggleButton != null)
				{
					if (SpeedToggleButton.IsChecked == true)
						SpeedToggleButton.IsChecked = false;

				}
				e.Handled = true;
			}
		}

		// Handling TouchUp to get the same effect as Volume
		private void SpeedToggleButton_TouchUp(object sender, TouchEventArgs e)
		{
			// Same pattern for the speed button, closing only the volume popup.
			if (!(e.Device is MouseTouchDevice))
			{
				((ToggleButton)sender).IsChecked = !((ToggleButton)sender).IsChecked;
				if (VolumeToggleButton != null)
				{
					if (VolumeToggleButton.IsChecked == true)
						VolumeToggleButton.IsChecked = false;
				}

				e.Handled = true;
			}
		}

		// Handling TouchUp to prevent Thumb being dragged at the same time as clicking on the button.
		// The button seems to miss the TouchUp event when the thumb is being dragged.
		// The reason we want to take that route instead of disabling as a whole is because we need the bar between clicks 
		// to get the mouse choosing thumb into place.
		private void VolumeToggleButton_TouchUp(object sender, TouchEventArgs e)
		{
			// Same pattern for the volume button, closing only the speed popup.
			if (!(e.Device is MouseTouchDevice))
			{
				((ToggleButton)sender).IsChecked = !((ToggleButton)sender).IsChecked;
				if (SpeedToggleButton != null)
				{
					if (SpeedToggleButton.IsChecked == true)
						SpeedToggleButton.IsChecked = false;
				}

				e.Handled = true;
			}
		}

		private void VolumePopup_ClickAway(object sender, RoutedEventArgs e)
		{
			// Unchecks the volume toggle when the user clicks away from its popup.
			if (VolumeToggleButton != null)
			{
				if (VolumeToggleButton.IsChecked == true)
					VolumeToggleButton.IsChecked = false;
			}
		}

		private void SpeedPopup_ClickAway(object sender, RoutedEventArgs e)
		{
			// Unchecks the speed toggle when the user clicks away from its popup.
			if (SpeedToggleButton != null)
			{
				if (SpeedToggleButton.IsChecked == true)
					SpeedToggleButton.IsChecked = false;
			}
		}

		private void PART_SeekSlider_TouchDown(object sender, TouchEventArgs e)
		{
			// Touch input from a MouseTouchDevice is marked handled so it does not reach the seek
			// slider; other touches pass through.
			if (e.Device is MouseTouchDevice)
				e.Handled = true;
		}
	}
}
