/*
 * Hosts the Chromecast settings view. The ViewModel property is mirrored into DataContext, the
 * content width range is scaled by the player's UI scale factor, and each activation fades the
 * main grid in from transparent.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls.Views
{
	public partial class ChromecastSettingsView : IViewFor<ChromecastSettingsViewModel>
	{
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(ChromecastSettingsViewModel), typeof(ChromecastSettingsView), new PropertyMetadata(null));

		//This is workaround to bind to the correct viewmodel.
		private CompositeDisposable disposables = new CompositeDisposable();

		public ChromecastSettingsView()
		{
			InitializeComponent();

			this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);

			var settings = Locator.Current.GetService<PlayerSettings>();
			// For example, a UIScaleFactor of 1.5 lets the Viewbox span from 600 to 1200 units
			// wide.
			Viewbox.MinWidth = 400 * settings.UIScaleFactor;
			Viewbox.MaxWidth = 800 * settings.UIScaleFactor;

			this.WhenActivated((CompositeDisposable d) =>
			{
				// Releasing any running opacity animation before zeroing Opacity lets each
				// activation restart the fade from transparent. Queuing the fade at ContextIdle
				// holds it back until higher-priority dispatcher work such as layout has run.
				UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
				mainGrid.Opacity = 0;
				Dispatcher.BeginInvoke(new System.Action(() =>
				{
					UIAnimationHelper.OpacityToAnimator(mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
				}),
				DispatcherPriority.ContextIdle);

				Disposable.Create(() =>
				{
				}).DisposeWith(d);
			}).DisposeWith(disposables);
		}

		public ChromecastSettingsViewModel ViewModel
		{
			get => (ChromecastSettingsViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		object IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (ChromecastSettingsViewModel)value;
		}
	}
}
