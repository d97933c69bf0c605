/*
 * Shows the coupon redemption step of the activation dialog. It only loads its markup and keeps
 * DataContext equal to the ViewModel property; the code-behind adds no handlers of its own.
 */
using System.Windows;
using System.Windows.Controls;

using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading;
using System.Reactive.Threading.Tasks;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using System.Reactive.Disposables;

using Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog;

namespace Fennedor.Reactiv.Controls.Views.Dialogs.ActivationDialog
{
	/// <summary>
	/// Interaction logic for ActivationRedeemCouponView.xaml
	/// </summary>
	public partial class ActivationRedeemCouponView : UserControl, IViewFor<ActivationRedeemCouponViewModel>
	{
		#region IViewFor<ActivationRedeemCouponViewModel>
		/// <summary>
		/// The view model dependency property.
		/// </summary>
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(ActivationRedeemCouponViewModel), typeof(ActivationRedeemCouponView), new PropertyMetadata(null));

		/// <summary>
		/// The ViewModel to display
		/// </summary>
		public ActivationRedeemCouponViewModel ViewModel
		{
			// Backed by the dependency property registered above with a default of null, so
			// ReactiveUI and markup bindings share one value.
			get => (ActivationRedeemCouponViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		/// <summary>
		/// Gets or sets the ViewModel to display
		/// </summary>
		object IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (ActivationRedeemCouponViewModel)value;
		}
		#endregion

		private CompositeDisposable disposables = new CompositeDisposable();
		public ActivationRedeemCouponView()
		{
			InitializeComponent();

			// Runs after InitializeComponent. The first value delivered is the current ViewModel,
			// initially null, and each later assignment replaces DataContext.
			this.WhenAnyValue(x => x.ViewModel)
				.BindTo(this, x => x.DataContext)
				.DisposeWith(this.disposables);


		}
	}
}
