using System;
using System.Windows;
using System.Windows.Controls;
using System.Reactive.Disposables;
using ReactiveUI;

using Fennedor.Reactiv.ViewModels.Dialogs.AddEditWorkspace;

using Fennedor.Reactiv.Controls.Views.Dialogs;

namespace Fennedor.Reactiv.Controls.Views.Dialogs.AddEditWorkspace
{
	/// <summary>
	/// Interaction logic for AddNewOrExistingFolderChoiceView.xaml
	/// </summary>
	public partial class AddNewOrExistingFolderChoiceView : UserControl, IViewFor<AddNewOrExistingFolderChoiceViewModel>, IDisposable
	{
		/// <summary>
		/// Set once by the first Dispose call; later calls run no cleanup.
		/// </summary>
		private bool disposedValue;

		/// <summary>
		/// Guarded by disposedValue so repeated calls do their work only once, whether or not
		/// disposing is true.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				disposedValue = true;
			}
		}

		public void Dispose()
		{
			// Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		#region IViewFor<AddNewOrExistingFolderChoiceViewModel>
		/// <summary>
		/// The view model dependency property.
		/// </summary>
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(AddNewOrExistingFolderChoiceViewModel), typeof(AddNewOrExistingFolderChoiceView), new PropertyMetadata(null));

		/// <summary>
		/// The ViewModel to display
		/// </summary>
		public AddNewOrExistingFolderChoiceViewModel ViewModel
		{
			get => (AddNewOrExistingFolderChoiceViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		/// <summary>
		/// Gets or sets the ViewModel to display
		/// </summary>
		object IViewFor.ViewModel
		{
			get => ViewModel;
			// The cast accepts null but throws InvalidCastException for any other view model type.
			set => ViewModel = (AddNewOrExistingFolderChoiceViewModel)value;
		}
		#endregion
		private readonly CompositeDisposable disposables = new CompositeDisposable();
		public AddNewOrExistingFolderChoiceView()
		{
			InitializeComponent();

			// Mirrors ViewModel into DataContext so XAML bindings resolve against the same object;
			// setting ViewModel to null clears DataContext as well.
			this.WhenAnyValue(x => x.ViewModel)
				.BindTo(this, x => x.DataContext)
				.DisposeWith(this.disposables);

			// WhenActivated runs each time the view is activated; anything added to waDisposables
			// is disposed when it is deactivated.
			this.WhenActivated((CompositeDisposable waDisposables) =>
			{

				Disposable.Create(() =>
				{

				}).DisposeWith(waDisposables);
			});

		}

	}
}
