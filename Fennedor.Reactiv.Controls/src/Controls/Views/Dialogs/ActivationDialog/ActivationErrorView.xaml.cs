using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog;

namespace Fennedor.Reactiv.Controls.Views.Dialogs.ActivationDialog
{
	/// <summary>
	/// Interaction logic for ActivationErrorView.xaml: the activation wizard's error popup.
	/// </summary>
	public partial class ActivationErrorView : UserControl, IViewFor<ActivationErrorViewModel>
	{
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(ActivationErrorViewModel), typeof(ActivationErrorView), new PropertyMetadata(null));

		public ActivationErrorViewModel ViewModel
		{
			get => (ActivationErrorViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		object IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (ActivationErrorViewModel)value;
		}

		private CompositeDisposable disposables = new CompositeDisposable();

		public ActivationErrorView()
		{
			this.InitializeComponent();

			this.WhenAnyValue(x => x.ViewModel)
				.BindTo(this, x => x.DataContext)
				.DisposeWith(this.disposables);

			// The link line shows only when the view model names a URL.
			this.WhenAnyValue(x => x.ViewModel.ErrorURL)
				.Subscribe(url => ErrorLink.Visibility = string.IsNullOrWhiteSpace(url) ? Visibility.Collapsed : Visibility.Visible)
				.DisposeWith(this.disposables);
		}

		private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
			e.Handled = true;
		}
	}
}
