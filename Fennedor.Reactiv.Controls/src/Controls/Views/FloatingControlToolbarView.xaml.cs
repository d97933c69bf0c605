/*
 * Links the floating control toolbar's ReactiveUI view model to its WPF data context, so XAML
 * bindings resolve against whichever view model is assigned.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls.Views
{
	/// <summary>
	/// Interaction logic for FloatingControlToolbarView
	/// </summary>
	public partial class FloatingControlToolbarView : UserControl, IViewFor<FloatingControlToolbarViewModel>
	{
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(FloatingControlToolbarViewModel), typeof(FloatingControlToolbarView), new PropertyMetadata(null));

		//This is workaround to bind to the correct viewmodel.
		private CompositeDisposable disposables = new CompositeDisposable();

		public FloatingControlToolbarView()
		{
			InitializeComponent();

			// Every ViewModel value, including the initial one and null, is pushed into
			// DataContext. The subscription is held in the disposables field.
			this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);

			this.WhenActivated((CompositeDisposable d) =>
			{
			}).DisposeWith(disposables);
		}

		public FloatingControlToolbarViewModel ViewModel
		{
			get => (FloatingControlToolbarViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		object IViewFor.ViewModel
		{
			get => ViewModel;
			// Assigning through the interface an object that is not a
			// FloatingControlToolbarViewModel throws an InvalidCastException, while null passes
			// through.
			set => ViewModel = (FloatingControlToolbarViewModel)value;
		}
	}
}
