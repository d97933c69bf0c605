/*
 * Hosts the dealer information step of the activation dialog as a WPF user control that ReactiveUI
 * can give a view model through IViewFor. The constructor loads the markup and then mirrors the
 * ViewModel property into DataContext, so markup bindings resolve against whichever view model is
 * current.
 */
using System.Windows;
using System.Windows.Controls;

using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading;
using System.Reactive.Threading.Tasks;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Subjects;

using Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog;


namespace Fennedor.Reactiv.Controls.Views.Dialogs.ActivationDialog
{
	/// <summary>
	/// Interaction logic for ActivationDealerInfoView.xaml
	/// </summary>
	public partial class ActivationDealerInfoView : UserControl, IViewFor<ActivationDealerInfoViewModel>
	{
		#region IViewFor<ActivationDealerInfoViewModel>
		/// <summary>
		/// The view model dependency property.
		/// </summary>
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(ActivationDealerInfoViewModel), typeof(ActivationDealerInfoView), new PropertyMetadata(null));

		/// <summary>
		/// The ViewModel to display
		/// </summary>
		public ActivationDealerInfoViewModel ViewModel
		{
			// Stored in the dependency property, so it can be set from markup or bindings; null
			// until assigned.
			get => (ActivationDealerInfoViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		/// <summary>
		/// Gets or sets the ViewModel to display
		/// </summary>
		object IViewFor.ViewModel
		{
			get => ViewModel;
			// A non-null value of another type throws InvalidCastException here; null passes
			// through.
			set => ViewModel = (ActivationDealerInfoViewModel)value;
		}
		#endregion

		private CompositeDisposable disposables = new CompositeDisposable();


		public ActivationDealerInfoView()
		{
			this.InitializeComponent();

			this.WhenAnyValue(x => x.ViewModel)
				.BindTo(this, x => x.DataContext)
				.DisposeWith(this.disposables);

		}
	}
}
