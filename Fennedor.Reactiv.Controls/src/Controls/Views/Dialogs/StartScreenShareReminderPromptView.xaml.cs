/*
 * Code-behind for a user control bound to a StartScreenShareReminderPromptViewModel. Its only
 * behaviour is keeping DataContext equal to the dependency-property ViewModel, so the markup binds
 * straight to the view model's members.
 */
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Dialogs;

namespace Fennedor.Reactiv.Controls.Views.Dialogs
{
	public partial class StartScreenShareReminderPromptView : UserControl, IViewFor<StartScreenShareReminderPromptViewModel>
	{
		public static readonly DependencyProperty ViewModelProperty =
			DependencyProperty.Register(nameof(ViewModel), typeof(StartScreenShareReminderPromptViewModel), typeof(StartScreenShareReminderPromptView), new PropertyMetadata());
		public StartScreenShareReminderPromptViewModel ViewModel
		{
			get => (StartScreenShareReminderPromptViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}
		object IViewFor.ViewModel
		{
			get => ViewModel;
			// A non-null value of another type throws InvalidCastException here, while null clears
			// the view model and, through the binding below, the DataContext.
			set => ViewModel = (StartScreenShareReminderPromptViewModel)value;
		}

		private CompositeDisposable disposables = new CompositeDisposable();
		public StartScreenShareReminderPromptView()
		{
			InitializeComponent();
			// BindTo pushes the current value right away and again on every change; the
			// subscription is held in disposables.
			this.WhenAnyValue(x => x.ViewModel)
				.BindTo(this, x => x.DataContext)
				.DisposeWith(disposables);
		}
	}
}
