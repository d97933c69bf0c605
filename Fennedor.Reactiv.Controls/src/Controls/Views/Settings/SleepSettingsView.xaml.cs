/*
 * Shows the sleep settings page: it binds a SleepSettingsViewModel into DataContext, sizes the
 * Viewbox from the UI scale factor in the registered PlayerSettings, and fades the main grid in on
 * each activation. The binding and activation subscriptions are held in one CompositeDisposable
 * that Dispose releases.
 */
using System;
using System.Reactive;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Settings;
using ReactiveUI;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using Splat;

namespace Fennedor.Reactiv.Controls.Views.Settings
{
	/// <summary>
	///		Interaction logic for SleepSettingsView.xaml
	/// </summary>
	public partial class SleepSettingsView : UserControl, IViewFor<SleepSettingsViewModel>, IDisposable
	{
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel",
			typeof(SleepSettingsViewModel), typeof(SleepSettingsView), new PropertyMetadata(null));

		public SleepSettingsViewModel ViewModel
		{
			get { return (SleepSettingsViewModel)GetValue(ViewModelProperty); }
			set { SetValue(ViewModelProperty, value); }
		}

		/// <summary>
		/// Unlike a cast with as, this direct cast throws InvalidCastException when given an object
		/// of another type.
		/// </summary>
		object IViewFor.ViewModel
			{ get => ViewModel; set => ViewModel = (SleepSettingsViewModel)value; }

        private CompositeDisposable disposables = new CompositeDisposable();

        public SleepSettingsView()
		{
			InitializeComponent();

			this.WhenAnyValue(x => x.ViewModel)
				.BindTo(this, x => x.DataContext)
				.DisposeWith(this.disposables);

			// Splat's GetService returns null when no PlayerSettings is registered, which would
			// make the width lines below throw.
			var playerSettings = Locator.Current.GetService<PlayerSettings>();

			// Both width limits grow with the scale factor: at UIScaleFactor 1.5 the range becomes
			// 501 to 1000.5.
			Viewbox.MinWidth = 334 * playerSettings.UIScaleFactor;
			Viewbox.MaxWidth = 667 * playerSettings.UIScaleFactor;

			this.WhenActivated(d =>
			{
				// Any running animation is released so that setting Opacity to 0 takes effect
				// before the ContextIdle fade back to 1.0.
				UIAnimationHelper.ReleaseOpacityAnimator(this.mainGrid);
				this.mainGrid.Opacity = 0.0;

				this.Dispatcher.BeginInvoke(new Action(() =>
				{
					UIAnimationHelper.OpacityToAnimator(this.mainGrid, 1.0, UIAnimationHelper.SETTINGS_FADE_TIME, null);
				}), System.Windows.Threading.DispatcherPriority.ContextIdle);

				Disposable
					.Create(() => { })
					.DisposeWith(d);
			}).DisposeWith(this.disposables);
		}

		/// <summary>
		/// Disposes the subscriptions directly, with no finalizer; CompositeDisposable ignores
		/// repeated Dispose calls.
		/// </summary>
		public void Dispose()
		{
			disposables.Dispose();
		}
	}
}
