/*
 * Shows the offline activation step and lets the user dismiss its help panel. The constructor
 * keeps DataContext equal to the ViewModel property. The help close button clears the view model's
 * IsOfflineActivationHelpVisible flag.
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
	/// Interaction logic for ActivationOfflineView.xaml
	/// </summary>
	public partial class ActivationOfflineView : UserControl, IViewFor<ActivationOfflineViewModel>
	{
		#region IViewFor<ActivationOfflineViewModel>
		/// <summary>
		/// The view model dependency property.
		/// </summary>
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(ActivationOfflineViewModel), typeof(ActivationOfflineView), new PropertyMetadata(null));

		/// <summary>
		/// The ViewModel to display
		/// </summary>
		public ActivationOfflineViewModel ViewModel
		{
			get => (ActivationOfflineViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		/// <summary>
		/// Gets or sets the ViewModel to display
		/// </summary>
		object IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (ActivationOfflineViewModel)value;
		}
		#endregion

		/// <summary>
		/// Holds the subscription that copies ViewModel into DataContext.
		/// </summary>
		private CompositeDisposable disposables = new CompositeDisposable();

		public ActivationOfflineView()
		{
			this.InitializeComponent();

			// WhenAnyValue emits the current ViewModel at once, null included, and then each new
			// one, so DataContext follows every reassignment.
			this.WhenAnyValue(x => x.ViewModel)
				.BindTo(this, x => x.DataContext)
				.DisposeWith(this.disposables);
		}

		private void HelpCloseButton_Click(object sender, RoutedEventArgs e)
		{
			// The pattern match skips the click when no view model is set; the local name shadows
			// the ViewModel property.
			if (this.ViewModel is ActivationOfflineViewModel ViewModel)
			{
				ViewModel.IsOfflineActivationHelpVisible = false;
			}
		}
	}
}
