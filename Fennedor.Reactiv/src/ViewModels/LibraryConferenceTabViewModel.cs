/*
 * Gathers webcam thumbnails from two sources into one keyed cache: local conference devices that
 * have devices, and remote streams from the video render service. The cache is sorted and bound to
 * WebcamCollection on the main thread. CanExecute and Collapsed mirror the matching properties of
 * the library view model. Camera ref-count messages from the message bus adjust the thumbnails in
 * the cache. The lookup methods search a snapshot of the sorted collection, and every subscription
 * is held in one CompositeDisposable that Dispose releases.
 */
using System;
using ReactiveUI;
using System.Linq;
using MaterialDesignThemes.Wpf;
using Fennedor.Reactiv.Enums;
using System.Reactive.Linq;
using Fennedor.Controls;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Events;
using System.Threading.Tasks;
using Splat;
using DynamicData;
using DynamicData.Binding;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using Fennedor.Helpers;
using System.Reactive.Disposables;

namespace Fennedor.Reactiv.ViewModels
{
	public class LibraryConferenceTabViewModel : LibraryBaseTabViewModel, IActivatableViewModel
	{
		private bool disposed;
		public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SettingsCommand { get; private set; }
		public ReactiveUI.ViewModelActivator Activator { get; private set; }
		public LibraryViewModel Library { get; private set; }
		public ObservableAsPropertyHelper<bool> canExecute;
		public ObservableAsPropertyHelper<bool> collapsed;
		private CompositeDisposable disposables = new CompositeDisposable();
		private bool showSettingsButton = true;
		private IObservableCache<WebcamThumbnailViewModel, string> webcamCache;
		private ReadOnlyObservableCollection<WebcamThumbnailViewModel> webcamCollection;
		public ReadOnlyObservableCollection<WebcamThumbnailViewModel> WebcamCollection => webcamCollection;
		public bool CanExecute => canExecute.Value;
		public bool Collapsed => collapsed.Value;
		/// <summary>
		/// Emits true only while more than one thumbnail is bound, which matches the case where
		/// GetNextWebcamThumbnail can return something.
		/// </summary>
		public IObservable<bool> CanGetNextWebcamThumbnail => webcamCollection.WhenAnyValue(x => x.Count, (cnt) => cnt > 1).ObserveOn(RxApp.MainThreadScheduler);

		[Obsolete("Only use for design mode support")]
		public LibraryConferenceTabViewModel() : this(null)
		{
		}

		public LibraryConferenceTabViewModel(LibraryViewModel lvm) : base(LibraryTabEnum.Conference, PackIconKind.Camera, "LibraryTab_Cameras")
		{
			Activator = new ViewModelActivator();
			Library = lvm;
			// AutoRefresh re-runs the HasDevices filter when a combo raises a property change, so
			// a combo that later gains devices still appears. DisposeMany disposes each thumbnail
			// when it leaves the set.
			var localObservable = Locator.Current.GetService<PlayerSettings>().ConferenceDeviceCollection.ToObservableChangeSet(combo => combo.Id)
				.AutoRefresh()
				.Filter(combo => combo.HasDevices)
				.Transform(combo => new WebcamThumbnailViewModel(combo))
				.DisposeMany();
			var remoteObservable = Locator.Current.GetService<IVideoRenderService>().StreamChangeSet
				.Transform(combo => new WebcamThumbnailViewModel(combo))
				.DisposeMany();
			// Merging both sources into one string-keyed cache lets the message-bus handler find
			// local and remote thumbnails through the same Lookup.
			webcamCache = localObservable.Merge(remoteObservable).AsObservableCache()
				.DisposeWith(disposables);
			// The sort order (type, then name, then id) fixes what "next" means in
			// GetNextWebcamThumbnail.
			webcamCache
				.Connect()
				.Sort(SortExpressionComparer<WebcamThumbnailViewModel>.Ascending(x => x.ConnectionType)
					.ThenByAscending(x => x.ConnectionName)
					.ThenByAscending(x => x.ConnectionId))
				.ObserveOn(RxApp.MainThreadScheduler)
				.Bind(out webcamCollection)
				.Subscribe()
				.DisposeWith(disposables);
			// Until the library emits, CanExecute and Collapsed read false because of
			// initialValue.
			lvm
				.SafeWhenAnyValue<LibraryViewModel, bool>(x => x.CanExecute)
				.ObserveOn(RxApp.MainThreadScheduler)
				.ToProperty(this, x => x.CanExecute, out canExecute, initialValue: false)
				.DisposeWith(disposables);
			lvm
				.SafeWhenAnyValue<LibraryViewModel, bool>(x => x.Collapsed)
				.ObserveOn(RxApp.MainThreadScheduler)
				.ToProperty(this, x => x.Collapsed, out collapsed, initialValue: false)
				.DisposeWith(disposables);
			SettingsCommand = ReactiveCommand.CreateFromTask(() => ProcessSettingsCommand())
				.DisposeWith(disposables);


			// Ids that are not in the cache are ignored. When Decrement returns true, the
			// thumbnail's video is unmuted.
			MessageBus.Current.Listen<ComboDeviceRefCountChange>()
				.Where(c => c.ComboDeviceType == ComboDeviceType.Camera)
				.Subscribe(c =>
				{
					var webcamStream = webcamCache.Lookup(c.ComboDeviceId);
					if (webcamStream.HasValue)
					{
						if (c.RefCountType == RefCountType.Increment)
						{
							webcamStream.Value.Increment();
						}
						else
						{
							var hasFinallyDecremented = webcamStream.Value.Decrement();
							if(hasFinallyDecremented)
                            {
								webcamStream.Value.VideoMuted = false;
							}
						}
					}
				})
				.DisposeWith(disposables);
			// On each activation this hides the refresh button on the LibraryViewModel taken from
			// the locator, not on the lvm passed to the constructor.
			this.WhenActivated((CompositeDisposable d) =>
			{
				var vm = Locator.Current.GetService<LibraryViewModel>();
				if (vm is not null)
				{
					vm.ShowRefreshButton = false;
				}
				Disposable.Create(() =>
				{

				}).DisposeWith(d);
			});

		}

		public bool ShowSettingsButton { get => showSettingsButton; set => this.RaiseAndSetIfChanged(ref showSettingsButton, value); }

		public WebcamThumbnailViewModel GetWebcamThumbnail(string connectionId)
		{
			if (string.IsNullOrEmpty(connectionId))
			{
				return null;
			}

			// ToArray takes a snapshot, so the loop is not affected if the bound collection
			// changes while it runs. Ids are matched ignoring case.
			var webcams = WebcamCollection.ToArray();

			if (webcams.Length < 1)
			{
				return null;
			}

			for (int i = 0; i < webcams.Length; i++)
			{
				if (string.Equals(webcams[i].ConnectionId, connectionId, StringComparison.OrdinalIgnoreCase))
				{
					return webcams[i];
				}
			}

			return null;
		}

		/// <summary>
		/// Takes the thumbnail after the match in sort order and wraps around. For [A, B, C] and
		/// "C", index goes from 2 to 3 and A is returned. An unknown id returns null.
		/// </summary>
		public WebcamThumbnailViewModel GetNextWebcamThumbnail(string connectionId)
		{
			if (string.IsNullOrEmpty(connectionId))
			{
				return null;
			}

			var webcams = WebcamCollection.ToArray();

			if (webcams.Length <= 1)
			{
				return null;
			}

			int index = 0;
			for (; index < webcams.Length; index++)
			{
				if (string.Equals(webcams[index].ConnectionId, connectionId, StringComparison.OrdinalIgnoreCase))
				{
					break;
				}
			}

			if (index == webcams.Length)
			{
				return null;
			}

			index = index + 1;

			if (index < webcams.Length)
			{
				return webcams[index];
			}

			return webcams[0];
		}

		/// <summary>
		/// Runs on the thread pool. The flag passed is true when no conference devices are
		/// configured yet.
		/// </summary>
		private Task ProcessSettingsCommand()
		{
			return Task.Run(async () =>
			{
				var vm = Locator.Current.GetService<ConferenceDeviceSettingsViewModel>();
				var playerSettings = Locator.Current.GetService<PlayerSettings>();
				await vm.OpenCamSettingsDirectlyAndAddDevice(playerSettings.ConferenceDeviceCollection.Count == 0);

			});
		}

		/// <summary>
		/// The disposed flag makes later calls skip the cleanup, but base.Dispose is still called
		/// on every call.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					disposables.Dispose();
					disposables = null;
					Library = null;
					webcamCollection = null;
					webcamCache = null;
				}

				disposed = true;
			}

			base.Dispose(disposing);
		}
	}
}
