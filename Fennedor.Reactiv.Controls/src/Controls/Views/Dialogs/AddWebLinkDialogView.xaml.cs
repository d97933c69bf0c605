/*
 * Code-behind for a WPF user control that presents an AddWebLinkDialogViewModel. The view model is
 * stored in a dependency property, exposed untyped for ReactiveUI, and copied into DataContext so
 * the markup's bindings resolve against it.
 */
using ReactiveUI;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Dialogs;

namespace Fennedor.Reactiv.Controls.Views.Dialogs
{
	public partial class AddWebLinkDialogView : UserControl, IViewFor<AddWebLinkDialogViewModel>
	{
		public static readonly DependencyProperty ViewModelProperty =
			DependencyProperty.Register(nameof(ViewModel), typeof(AddWebLinkDialogViewModel), typeof(AddWebLinkDialogView), new PropertyMetadata());
		public AddWebLinkDialogViewModel ViewModel
		{
			get => (AddWebLinkDialogViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}
		object IViewFor.ViewModel
		{
			get => ViewModel;
			// The cast means assigning an object of any other type throws InvalidCastException,
			// while null passes through and clears the view model.
			set => ViewModel = (AddWebLinkDialogViewModel)value;
		}

		private CompositeDisposable disposables = new CompositeDisposable();
		public AddWebLinkDialogView()
		{
			InitializeComponent();
			// WhenAnyValue emits the current value at once, so DataContext follows ViewModel from
			// construction on and stays null until a view model is assigned.
			this.WhenAnyValue(x => x.ViewModel)
				.BindTo(this, x => x.DataContext)
				.DisposeWith(disposables);

		}
	}
}
