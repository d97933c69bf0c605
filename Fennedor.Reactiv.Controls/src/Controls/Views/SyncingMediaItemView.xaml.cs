/*
 * Shows a syncing media item, mirroring ViewModel into DataContext and owning that subscription
 * through the standard dispose pattern.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls.Views
{
	public partial class SyncingMediaItemView : IViewFor<SyncingMediaItemViewModel>, IDisposable
	{
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(SyncingMediaItemViewModel), typeof(SyncingMediaItemView));
		private bool disposed;
		private CompositeDisposable disposables = new CompositeDisposable();

		public SyncingMediaItemView()
		{
			InitializeComponent();

			// Bind ViewModel.
			this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);

			this.WhenActivated((CompositeDisposable d) =>
			{
				Disposable.Create(() =>
				{
				}).DisposeWith(d);
			}).DisposeWith(disposables);
		}

		public SyncingMediaItemViewModel ViewModel
		{
			get => (SyncingMediaItemViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		object IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (SyncingMediaItemViewModel)value;
		}

		/// <summary>
		/// The disposed flag turns repeated calls into no-ops. Only an explicit Dispose (disposing
		/// true) releases the subscriptions and nulls the field, while the finalizer path only
		/// marks the view as disposed.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					disposables.Dispose();
					disposables = null;
				}

				disposed = true;
			}
		}

		~SyncingMediaItemView()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			// Finalization is suppressed because the managed subscriptions have already been
			// released.
			GC.SuppressFinalize(this);
		}
	}
}
