/*
 * Scribble workspace view that signals when loading is done and releases any held library media
 * item on touch. Activation raises the shell's busy indicator keyed by this view, hooks the touch
 * handler and refreshes media item activity status. After a 250 ms pause it clears the busy
 * indicator and broadcasts a workspace-load-completed message. Deactivation and loss of visibility
 * unhook the touch handler. Disposal follows the same pattern as the other views.
 */
using Fennedor.Reactiv.ViewModels;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using ReactiveUI;
using Newtonsoft.Json.Linq;
using Splat;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using ListBox = System.Windows.Controls.ListBox;
using TextBox = System.Windows.Controls.TextBox;
using FileAttributes = System.IO.FileAttributes;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Fennedor.Reactiv.Views
{
	public partial class ScribbleView : UserControl, IViewFor<ScribbleViewModel>, IDisposable
	{
		private bool disposed;

		public ScribbleView()
		{
			InitializeComponent();
			this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(this.disposables);

			// The activation callback is async, so everything after the await runs 250 ms later,
			// including registration of the touch-unhook cleanup.
			this.WhenActivated(async d =>
			{
				IShellContentViewModel shellContentVM = Locator.Current.GetService<IShellContentViewModel>();
				// The busy indicator is queued with this view as its key, so the later
				// DeQueueIsBusy call with the same view removes it.
				shellContentVM.QueueIsBusy(this);
				this.TouchDown += ScribbleView_TouchDown;
				shellContentVM.UpdateActivityStatusOnLibraryMediaItems();
				await Task.Delay(250);
				shellContentVM.DeQueueIsBusy(this);
				MessageBus.Current.SendMessage(new Events.WorkspaceLoadCompletedEvent());
				Disposable.Create(() =>
				{
                    this.TouchDown -= ScribbleView_TouchDown;
				}).DisposeWith(d);
			}).DisposeWith(this.disposables);
		}

	    private void ScribbleView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
	        // Visible hooks the touch handler. Hidden or Collapsed unhooks it, and removing a
	        // handler that isn't attached does nothing.
	        if ((Visibility)this.GetValue(VisibilityProperty) == Visibility.Visible) {
	            this.TouchDown += ScribbleView_TouchDown;
	        } else {
	            this.TouchDown -= ScribbleView_TouchDown;
	        }
	    }

	    private void ScribbleView_TouchDown(object sender, System.Windows.Input.TouchEventArgs e)
		{
			// The library view model comes from the app-wide AppInfo instance and may be null.
			LibraryViewModel libraryViewModel = AppInfo.Instance.CurrentLibraryVM;

			if(libraryViewModel != null && libraryViewModel.CurrentHeldMediaItem != null)
			{
                // A touch anywhere on the view releases the held media item.
                libraryViewModel.CurrentHeldMediaItem.IsHeld = false;
            }
		}

		private void ScribbleView_SizeChanged(object sender, SizeChangedEventArgs e)
		{
		}

		public ScribbleViewModel ViewModel
		{
			get { return (ScribbleViewModel)GetValue(ViewModelProperty); }
			set { SetValue(ViewModelProperty, value); }
		}

		object IViewFor.ViewModel
		{
			get { return this.ViewModel; }
			set { this.ViewModel = (ScribbleViewModel)value; }
		}

		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(ScribbleViewModel), typeof(ScribbleView));

		/// <summary>
		/// Passing true releases the subscriptions once. The finalizer's false call skips managed
		/// objects, and the disposed flag makes repeat calls no-ops.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					this.disposables.Dispose();
					this.disposables = null;
				}
				disposed = true;
			}
		}

		~ScribbleView()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private CompositeDisposable disposables = new CompositeDisposable();
	}
}
