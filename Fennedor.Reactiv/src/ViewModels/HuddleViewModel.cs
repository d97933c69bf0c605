/*
 * Holds a reactive view model with no state of its own beyond an empty CompositeDisposable.
 * Dispose(true) releases that collection once, while the finalizer path passes false and skips it.
 */
using System;
using System.Reactive.Disposables;
using ReactiveUI;
using Fennedor.Services;
using Microsoft.Win32;

namespace Fennedor.Reactiv.ViewModels
{
	public class HuddleViewModel : ReactiveObject, IDisposable
	{
		private CompositeDisposable disposables = new CompositeDisposable();

		#region Constructors

		public HuddleViewModel( )
		{

		}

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

		~HuddleViewModel()
		{
			this.Dispose(false);
		}

		public void Dispose()
		{
			// Calling SuppressFinalize after disposing stops the finalizer from running a second,
			// redundant pass.
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
