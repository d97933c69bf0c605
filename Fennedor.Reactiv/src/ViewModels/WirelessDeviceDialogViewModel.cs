/*
 * Backs a dialog that reports whether any wireless mirroring server is running and closes itself
 * on command. ScreenMirror is resolved once from the Splat locator when the object is built. Each
 * activation reads its three server flags into ServersRunning, which raises a change notification
 * for the view. The close command marshals Session.Close onto the UI thread, so the host must set
 * Session before the command runs.
 */
using Fennedor.Services;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Services;
using Fennedor.Helpers;
using Fennedor.Reactiv.Models;

namespace Fennedor.Reactiv.ViewModels
{
	public class WirelessDeviceDialogViewModel : ReactiveObject<CustomMessageBoxResult>, IWindowHostSessionRequired, IWindowHostCanClose, IWindowHostClosing, IActivatableViewModel, IDisposable
	{
		private bool disposed;
		private bool serversRunning;
		private CompositeDisposable disposables = new CompositeDisposable();

		private BehaviorSubject<bool> canCloseWindow = new BehaviorSubject<bool>(true);

		/// <summary>
		/// The cast passes a null result through, which is why activation checks for null; a
		/// registered service of another type would make the cast throw.
		/// </summary>
		public ScreenMirrorService ScreenMirror { get; } = (ScreenMirrorService)Locator.Current.GetService<IScreenMirrorService>();

		public WirelessDeviceDialogViewModel()
		{
			Activator = new ViewModelActivator();

			this.ServersRunning = false;

			this.CloseCommand = ReactiveCommand.CreateFromTask(ProcessCloseCommand)
				.DisposeWith(this.disposables);

			this.WhenActivated(waDisposables =>
			{
				if (ScreenMirror != null)
				{
					this.ServersRunning = ScreenMirror.AirPlayServerRunning || ScreenMirror.ChromecastServerRunning || ScreenMirror.MiracastServerRunning;
				}

				// An empty disposable is registered with the activation scope, so deactivation has
				// nothing to undo.
				Disposable.Create(() => { }).DisposeWith(waDisposables);
			});
		}

		public ReactiveCommand<Unit, Unit> CloseCommand { get; private set; }

		private async Task ProcessCloseCommand()
		{
			await UIThreadHelper.RunAsync(() => this.Session.Close(StandardMessageBoxResult.OK));
		}

		public bool Closing()
		{
			return true;
		}

		public ViewModelActivator Activator { get; private set; }

		public IWindowHostSession Session { get; set; }

		public bool ServersRunning
		{
			get { return this.serversRunning; }
			set { this.RaiseAndSetIfChanged(ref this.serversRunning, value); }
		}

		public IObservable<bool> CanClose { get { return this.canCloseWindow; } }

		protected virtual void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing)
				{
					this.disposables.Dispose();
					this.disposables = null;
				}

				this.disposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
	}
}
