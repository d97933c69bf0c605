/*
 * A thumbnail for a screen-mirror client that relays video lifecycle calls to listeners. The Fire
 * methods build event args and pass the handler invocation to UIThreadHelper.Run, while
 * RefireInitalizeVideo pushes args into a subject exposed as InitializeVideo. The constructor
 * registers that subject in the disposables, and Dispose completes it before dropping it along
 * with the server API. The design-time constructor supplies a stub server that does nothing.
 */
using System;
using ReactiveUI;
using Fennedor.Controls;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Events;
using System.Windows.Interop;
using System.Xml.Serialization;
using System.Reactive.Linq;
using System.Windows;
using Fennedor.Helpers;
using System.Windows.Media.Effects;
using Splat;
using System.Reactive.Subjects;
using System.Reactive.Disposables;

namespace Fennedor.Reactiv.ViewModels
{
	public class ScreenMirrorThumbnailViewModel : BaseThumbnailViewModel
	{
		private bool disposed;

		/// <summary>
		/// The server API is required here; SetD3dImage forwards to it with this thumbnail's
		/// ConnectionId.
		/// </summary>
		internal ScreenMirrorThumbnailViewModel(IScreenMirrorServerApi serverApi)
		{
			ServerApi = serverApi;
			HasThumbnail = true;
			// The disposables field initializer runs before this body, so the subject can be
			// registered here.
			initializeVideoSubject = new Subject<ScreenMirrorInitalizeVideoEventArgs>()
				.DisposeWith(disposables);
		}
		/// <summary>
		/// Chains to the main constructor with the private stub, so no real server is touched at
		/// design time.
		/// </summary>
		[Obsolete("Only use for design mode support")]
		public ScreenMirrorThumbnailViewModel() : this(new ScreenMirrorD3DImage())
		{
			this.IconKind = ReactivIconKind.conferencingOn;
		}

		/// <summary>
		/// Every query returns false and every event accessor discards its handler, so subscribers
		/// to this stub are never called.
		/// </summary>
		private class ScreenMirrorD3DImage : IScreenMirrorServerApi
		{
			public bool Running => false;

			public bool StartServer(string serverName)
			{
				return false;
			}

			public void CloseServer()
			{
			}

			public bool ChangeSeverName(string serverName)
			{
				return false;
			}

			public void SetD3dImage(string ClientID, evmenia.managed.sdk.TTD3DImage image)
			{
			}

			public event Action<string, string> ClientConnected { add { } remove { } }

			public event Action<string, int, int> VideoInitialized { add { } remove { } }

			public event Action<string, IntPtr> VideoFrame { add { } remove { } }

			public event Action<string> ClientDisconnected { add { } remove { } }
		}

		/// <summary>
		/// Excluded from XML serialization and reports itself as not serializable.
		/// </summary>
		[XmlIgnore]
		public override bool IsSerializable => false;
		private IScreenMirrorServerApi ServerApi;

		private CompositeDisposable disposables = new CompositeDisposable();
		[XmlIgnore]
		public IObservable<ScreenMirrorInitalizeVideoEventArgs> InitializeVideo => initializeVideoSubject;
		private Subject<ScreenMirrorInitalizeVideoEventArgs> initializeVideoSubject;
		private bool onPITCHCanvas;
		private bool onStageCanvas;
		private bool onScribbleCanvas;
		private bool isMuted;

		public bool OnPITCHCanvas { get => onPITCHCanvas; set => this.RaiseAndSetIfChanged(ref onPITCHCanvas, value); }

		public bool OnStageCanvas { get => onStageCanvas; set => this.RaiseAndSetIfChanged(ref onStageCanvas, value); }

		public bool OnScribbleCanvas { get => onScribbleCanvas; set => this.RaiseAndSetIfChanged(ref onScribbleCanvas, value); }
		public bool IsMuted { get => isMuted; set => this.RaiseAndSetIfChanged(ref isMuted, value); }

		public event EventHandler<ScreenMirrorNotifyEventArgs> Notify;

		public event EventHandler<ScreenMirrorInitalizeVideoEventArgs> InitalizeVideo;

		public event EventHandler<ScreenMirrorReceiveVideoEventArgs> ReceiveVideo;

		/// <summary>
		/// Args are built on the calling thread. Handlers are raised through UIThreadHelper.Run,
		/// not directly.
		/// </summary>
		public void FireNotify(ScreenMirrorNotifyType notifyType)
		{
			var args = new ScreenMirrorNotifyEventArgs(notifyType);
			UIThreadHelper.Run(() => this.Notify?.Invoke(this, args));
		}

		/// <summary>
		/// Height comes before width in the parameters. The values are captured in args before the
		/// invocation is handed to UIThreadHelper.Run.
		/// </summary>
		public void FireInitalizeVideo(int pixelHeight, int pixelWidth, double physicalHeight, double physicalWidth, double screenRotation, double phoneAspect, double phoneRotation)
		{
			var args = new ScreenMirrorInitalizeVideoEventArgs(pixelHeight, pixelWidth, physicalHeight, physicalWidth, screenRotation, phoneAspect, phoneRotation);
			UIThreadHelper.Run(() => this.InitalizeVideo?.Invoke(this, args));
		}

		/// <summary>
		/// Emits on the calling thread, without UIThreadHelper.Run, unlike the Fire methods.
		/// </summary>
		public void RefireInitalizeVideo(ScreenMirrorInitalizeVideoEventArgs args)
		{
			initializeVideoSubject.OnNext(args);
		}


		public void FireReceiveVideo(IntPtr surface)
		{
			var args = new ScreenMirrorReceiveVideoEventArgs(surface);
			UIThreadHelper.Run(() => ReceiveVideo?.Invoke(this, args));
		}

		public override void UpdateMissingFileFlag()
		{
			// Always false for this thumbnail.
			SourceFileMissing = false;
		}

		public void SetD3dImage(evmenia.managed.sdk.TTD3DImage image)
		{
			// Does nothing after disposal, since ServerApi is then null.
			ServerApi?.SetD3dImage(ConnectionId, image);
		}

		protected override void Dispose(bool disposing)
		{
			// Any exception thrown here, including from base.Dispose, is swallowed.
			try
			{
				// A repeated Dispose skips this block but still reaches base.Dispose.
				if (!disposed)
				{
					if (disposing)
					{
						// Completes the subject so subscribers are told before the reference is
						// dropped.
						initializeVideoSubject?.OnCompleted();

						if (disposables is not null && !disposables.IsDisposed)
						{
							disposables.Dispose();
						}

						disposables = null;
						ServerApi = null;
						initializeVideoSubject = null;
					}
					disposed = true;
				}
				base.Dispose(disposing);
			}
			catch (Exception)
			{
				//sometimes disposables have already been disposed
			}
		}
	}
}
