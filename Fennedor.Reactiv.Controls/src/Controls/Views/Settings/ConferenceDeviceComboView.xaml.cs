/*
 * Binds a ConferenceDeviceCombo view model to this control and replays a fade-in of the main grid
 * each time the view is activated. WhenAnyValue mirrors the ViewModel dependency property into
 * DataContext, and that subscription and the activation hook are both collected in a
 * CompositeDisposable that Dispose releases.
 */
using ReactiveUI;
using System;
using System.Windows;
using Fennedor.Reactiv.ViewModels;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using Splat;

namespace Fennedor.Reactiv.Controls.Views.Settings
{
	/// <summary>
	///		Interaction logic for ConferenceDeviceComboView.xaml
	/// </summary>
	public partial class ConferenceDeviceComboView : System.Windows.Controls.UserControl, IViewFor<ConferenceDeviceCombo>, IDisposable
	{

        /// <summary>
        /// Identifies the <see cref="ViewModel"/> dependency property.
        /// </summary>
        /// <returns>Id of the ViewModel property.</returns>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel",
			typeof(ConferenceDeviceCombo), typeof(ConferenceDeviceComboView));

		public ConferenceDeviceCombo ViewModel
		{
			get { return (ConferenceDeviceCombo)GetValue(ViewModelProperty); }
			set { SetValue(ViewModelProperty, value); }
		}

		/// <summary>
		/// Assigning a value of the wrong type through the untyped interface stores null, because
		/// the setter uses as.
		/// </summary>
		object IViewFor.ViewModel
			{ get => ViewModel; set => ViewModel = value as ConferenceDeviceCombo; }

        private CompositeDisposable disposables = new CompositeDisposable();

        public ConferenceDeviceComboView()
		{
			InitializeComponent();

			this.WhenAnyValue(x => x.ViewModel)
				.BindTo(this, x => x.DataContext)
				.DisposeWith(this.disposables);

			this.WhenActivated(d =>
			{
				// Releasing any running animator first is required, since an active animation
				// overrides the local Opacity about to be set to 0.
				UIAnimationHelper.ReleaseOpacityAnimator(this.mainGrid);
				this.mainGrid.Opacity = 0.0;
				// Called on every activation; ViewModel must be non-null at that point, or a
				// NullReferenceException is thrown.
				this.ViewModel.SetDeleteButton();
                // Queued at ContextIdle so the fade to 1.0 starts only after higher-priority work
                // such as layout and rendering.
                this.Dispatcher.BeginInvoke(new Action(() =>
				{
					UIAnimationHelper.OpacityToAnimator(this.mainGrid, 1.0, UIAnimationHelper.SETTINGS_FADE_TIME, null);
				}), System.Windows.Threading.DispatcherPriority.ContextIdle);

				Disposable
					.Create(() => { })
					.DisposeWith(d);
			}).DisposeWith(this.disposables);
		}





		#region IDisposable pattern
		private bool disposed = false;

		/// <summary>
		/// The disposed flag makes repeat calls no-ops; managed subscriptions are released only
		/// when disposing is true.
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

		~ConferenceDeviceComboView()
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
