/*
 * Hosts the Miracast settings view. It mirrors ViewModel into DataContext, scales the content
 * width range by the UI scale factor, fades the main grid in on each activation, and disables
 * itself in a secondary instance. Its two radio button click handlers switch the view model's
 * connection mode.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls.Views
{
	/// <summary>
	/// Interaction logic for MiracastSettingsView.xaml
	/// </summary>
	public partial class MiracastSettingsView : IViewFor<MiracastSettingsViewModel>
	{
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(MiracastSettingsViewModel), typeof(MiracastSettingsView), new PropertyMetadata(null));

		//This is workaround to bind to the correct viewmodel.
		private CompositeDisposable disposables = new CompositeDisposable();

		public MiracastSettingsView()
		{
			InitializeComponent();

			this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);

			var settings = Locator.Current.GetService<PlayerSettings>();
			Viewbox.MinWidth = 400 * settings.UIScaleFactor;
			Viewbox.MaxWidth = 800 * settings.UIScaleFactor;

			this.WhenActivated((CompositeDisposable d) =>
			{
				// The previous opacity animation is released so the fade restarts from zero on
				// every activation. ContextIdle priority delays the fade until pending layout work
				// is done.
				UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
				mainGrid.Opacity = 0;
				Dispatcher.BeginInvoke(new System.Action(() =>
				{
					UIAnimationHelper.OpacityToAnimator(mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
				}),
				System.Windows.Threading.DispatcherPriority.ContextIdle);

				Disposable.Create(() =>
				{
				}).DisposeWith(d);
			}).DisposeWith(disposables);

			// Disable the view when not the primary instance.
			try
			{
				// If reading the instance flag throws, the empty catch swallows the exception and
				// the view stays enabled.
				if (AppInfo.Instance.IsSecondaryInstance)
				{
					IsEnabled = false;
				}
			}
			catch { } // Ignore
		}

		public MiracastSettingsViewModel ViewModel
		{
			get => (MiracastSettingsViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		object IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (MiracastSettingsViewModel)value;
		}

		private void LANRadioButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Clicks that arrive before a view model is assigned are ignored.
			if (ViewModel is not null)
			{
				ViewModel.LANEnabled = true;
			}
		}

		private void DirectConnectRadioButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			if (ViewModel is not null)
			{
				ViewModel.DirectConnectEnabled = true;
			}
		}
	}
}
