/*
 * Supplies shell commands that do nothing. The constructor builds no-op back, stage, scribble and
 * huddle commands, plus a select command that accepts any PresentationModel and returns true. Each
 * command it creates is registered with one CompositeDisposable. Dispose(true) releases them all
 * at once, and a flag makes repeated calls do nothing.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using ReactiveUI;
using Fennedor.Reactiv.Models;

namespace Fennedor.Reactiv.ViewModels
{
	internal class DummyShellCommands : IShellCommon, IDisposable
	{
		private CompositeDisposable disposables = new CompositeDisposable();

		public DummyShellCommands()
		{
			this.BackCommand = ReactiveCommand.Create(() => { })
				.DisposeWith(this.disposables);

			this.SelectCommand = ReactiveCommand.Create<PresentationModel, bool>((PresentationModel p) => true)
				.DisposeWith(this.disposables);

			this.StageCommand = ReactiveCommand.Create(() => { })
				.DisposeWith(this.disposables);

			this.ScribbleCommand = ReactiveCommand.Create(() => { })
				.DisposeWith(this.disposables);

			this.HuddleCommand = ReactiveCommand.Create(() => { })
				.DisposeWith(this.disposables);
		}

		#region Members

		/// <summary>
		/// These are plain auto-properties, so setting IsBusy or its text raises no change
		/// notification, unlike the launcher's flags.
		/// </summary>
		public bool IsBusy { get; set; }

		public string IsBusyProgressText { get; set; }

		public ReactiveCommand<Unit, Unit> BackCommand { get; private set; }

		public ReactiveCommand<PresentationModel, bool> SelectCommand { get; private set; }

		public ReactiveCommand<Unit, Unit> SpeechCommand { get; private set; }

		public ReactiveCommand<Unit, Unit> StageCommand { get; private set; }

		public ReactiveCommand<Unit, Unit> ScribbleCommand { get; private set; }

		public ReactiveCommand<Unit, Unit> HuddleCommand { get; private set; }

		public ThrowToCastController ThrowToCastControl { get; private set; }

		#endregion

		#region Disposal

		private bool disposed = false;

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

		/// <summary>
		/// The finalizer passes false, so the command collection, a managed object, is left to the
		/// garbage collector.
		/// </summary>
		~DummyShellCommands()
		{
			this.Dispose(false);
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
