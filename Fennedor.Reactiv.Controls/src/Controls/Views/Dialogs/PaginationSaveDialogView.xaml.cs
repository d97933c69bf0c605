/*
 * Code-behind for a WPF user control over a PaginationSaveDialogViewModel. It keeps the typed
 * ViewModel in a dependency property, serves it to ReactiveUI through the untyped IViewFor member,
 * and mirrors every change into DataContext for the markup's bindings.
 */
using ReactiveUI;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Dialogs;

namespace Fennedor.Reactiv.Controls.Views.Dialogs
{
	public partial class PaginationSaveDialogView : UserControl, IViewFor<PaginationSaveDialogViewModel>
	{
		public static readonly DependencyProperty ViewModelProperty =
			DependencyProperty.Register(nameof(ViewModel), typeof(PaginationSaveDialogViewModel), typeof(PaginationSaveDialogView), new PropertyMetadata());
		public PaginationSaveDialogViewModel ViewModel
		{
			get => (PaginationSaveDialogViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}
		object IViewFor.ViewModel
		{
			get => ViewModel;
			// Assigning a non-null object of another type throws InvalidCastException; null is
			// accepted.
			set => ViewModel = (PaginationSaveDialogViewModel)value;
		}

		private CompositeDisposable disposables = new CompositeDisposable();
		public PaginationSaveDialogView()
		{
			InitializeComponent();
			// The subscription fires immediately with the current ViewModel, so DataContext starts
			// out null and then tracks each later assignment.
			this.WhenAnyValue(x => x.ViewModel)
				.BindTo(this, x => x.DataContext)
				.DisposeWith(disposables);
		}
	}
}
