/*
 * Shows the conference camera settings page: it binds a ConferenceDeviceSettingsViewModel into
 * DataContext, fades the main grid in on each activation and handles scrolling, touch feedback and
 * clicks on the camera list. Handlers take the view model from DataContext, not from ViewModel. A
 * mouse-up on the grid stores the selected camera in lastSelected and then clears the selection; a
 * later double-click opens that stored camera's settings, so the double-click handler relies on
 * the mouse-up having run first. Dispose releases the CompositeDisposable that holds the bindings.
 */
using ReactiveUI;
using System;
using System.Windows;
using Fennedor.Reactiv.ViewModels;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using Fennedor.Helpers;

using Splat;

namespace Fennedor.Reactiv.Controls.Views.Settings
{
	/// <summary>
	///		Interaction logic for ConferenceDeviceSettingsView.xaml
	/// </summary>
	public partial class ConferenceDeviceSettingsView : UserControl, IViewFor<ConferenceDeviceSettingsViewModel>, IDisposable
	{
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel",
			typeof(ConferenceDeviceSettingsViewModel), typeof(ConferenceDeviceSettingsView));

		public ConferenceDeviceSettingsViewModel ViewModel
		{
			get { return (ConferenceDeviceSettingsViewModel)GetValue(ViewModelProperty); }
			set { SetValue(ViewModelProperty, value); }
		}
		
        object IViewFor.ViewModel
			{ get => ViewModel; set => ViewModel = value as ConferenceDeviceSettingsViewModel; }

        private CompositeDisposable disposables = new CompositeDisposable();

        public ConferenceDeviceSettingsView()
		{
			InitializeComponent();

			// DataContext follows ViewModel, becoming null when ViewModel does, so XAML bindings
			// and the DataContext casts below always see the same view model.
			this.WhenAnyValue(x => x.ViewModel)
				.BindTo(this, x => x.DataContext)
				.DisposeWith(this.disposables);


			var playerSettings = Locator.Current.GetService<PlayerSettings>();



			this.WhenActivated(d =>
			{
				// An animation still holding Opacity would override the local value, so it is
				// released before opacity is reset to 0.
				UIAnimationHelper.ReleaseOpacityAnimator(this.mainGrid);
				this.mainGrid.Opacity = 0.0;

				// At ContextIdle priority the fade to 1.0 over SETTINGS_FADE_TIME waits for layout
				// and rendering to be processed.
				this.Dispatcher.BeginInvoke(new Action(() =>
				{
					UIAnimationHelper.OpacityToAnimator(this.mainGrid, 1.0, UIAnimationHelper.SETTINGS_FADE_TIME, null);
				}), System.Windows.Threading.DispatcherPriority.ContextIdle);

				Disposable
					.Create(() => { })
					.DisposeWith(d);
			}).DisposeWith(this.disposables);
        }

        private void ResolutionComboBox_Loaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Finds the ScrollViewer for the element under the pointer through Util.FindParent and
        /// scrolls it; horizontal scrolling wins whenever the viewer can scroll sideways.
        /// </summary>
        private void Root_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;
            if (source == null)
            {
                return;
            }
            var viewer = Util.FindParent<ScrollViewer>(source);
            if (viewer != null)
            {
                // Horizontal scrolling applies when the bar is visible or the extent is wider than
                // the viewport.
                if (viewer.ComputedHorizontalScrollBarVisibility == System.Windows.Visibility.Visible || (viewer.ExtentWidth > viewer.ViewportWidth))
                {
                    // Positive delta moves one line right; zero or negative moves one line left.
                    if (e.Delta > 0)
                    {
                        viewer.LineRight();
                    }
                    else
                    {
                        viewer.LineLeft();
                    }
                    e.Handled = true;
                }
                else if (viewer.ComputedVerticalScrollBarVisibility == System.Windows.Visibility.Visible || (viewer.ExtentHeight > viewer.ViewportHeight))
                {
                    // The wheel delta is divided by three: VerticalOffset 200 with Delta 120 gives
                    // 200 - 40 = 160, and Delta -240 gives 280.
                    var d = viewer.VerticalOffset - e.Delta / 3D;
                    viewer.ScrollToVerticalOffset(d);
                    e.Handled = true;
                }
            }

        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Handling the event stops WPF from moving the window as feedback when a touch pan
            // hits the scroll boundary.
            e.Handled = true;
        }

        /// <summary>
        /// Camera captured by mainGrid_MouseUp before it nulls SelectedConferenceCam; the
        /// double-click handler reads this instead of the cleared selection.
        /// </summary>
        ConferenceDeviceCombo lastSelected;
        private void CameraList_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {

            var vm = DataContext as ConferenceDeviceSettingsViewModel;
            var c = lastSelected;
            // Subscribing is what runs the command, and the empty error callback stops a failing
            // command from raising an unhandled error.
            if (vm != null && c != null)
                vm.OpenConfCamSettings?.Execute(c).Subscribe(_ => { }, _ => { });
        }

		private void mainGrid_MouseUp(object sender, MouseButtonEventArgs e)
		{
            var vm = DataContext as ConferenceDeviceSettingsViewModel;
            if (vm != null)
			{
				// Each mouse-up closes context menus, remembers the selected camera and then
				// deselects it, so clicking the same camera again raises a fresh selection.
				vm.CloseAllContextMenus();
				this.lastSelected = vm.SelectedConferenceCam;
                vm.SelectedConferenceCam = null;
            }
		}


		#region IDisposable pattern
		private bool disposed = false;

		/// <summary>
		/// Later calls do nothing; the finalizer only sets the flag, leaving the subscriptions to
		/// explicit Dispose.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing)
				{
					this.disposables.Dispose();
					this.disposables = null;
				}
				disposed = true;
			}
		}

		~ConferenceDeviceSettingsView()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
        #endregion
    }
}
