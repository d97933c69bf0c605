/*
 * Code-behind for a user control over StartScreenRecDialogViewModel that has no popup wrapper.
 * ViewModel lives in a dependency property and is copied into DataContext as it changes. On every
 * activation the preset toggles are reset, and the one matching ScreenRecConfig.LastSelectedPreset
 * is checked.
 */
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Dialogs;

namespace Fennedor.Reactiv.Controls.Views.Dialogs
{
	public partial class StartScreenRecDialogView : UserControl, IViewFor<StartScreenRecDialogViewModel>
	{
		public static readonly DependencyProperty ViewModelProperty =
			DependencyProperty.Register(nameof(ViewModel), typeof(StartScreenRecDialogViewModel), typeof(StartScreenRecDialogView), new PropertyMetadata());
		public StartScreenRecDialogViewModel ViewModel
		{
			get => (StartScreenRecDialogViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}
		object IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (StartScreenRecDialogViewModel)value;
		}

		private CompositeDisposable disposables = new CompositeDisposable();
		public StartScreenRecDialogView()
		{
			InitializeComponent();
			// The first emission is the current ViewModel, so DataContext starts null until a view
			// model is assigned.
			this.WhenAnyValue(x => x.ViewModel)
				.BindTo(this, x => x.DataContext)
				.DisposeWith(disposables);

			// InitializeComponent runs before this, so the named preset toggles are already
			// created when the activation handler touches them.
			this.WhenActivated((waDisposables) =>
			{
				if (ViewModel != null && ViewModel?.ScreenRecConfig != null)
				{
					// Clearing before the switch means only the matching toggle ends checked; for
					// example, SocialMedia leaves Custom and Email false, and an unlisted preset
					// leaves all three unchecked.
					Custom.IsChecked = false;
					Email.IsChecked = false;
					SocialMedia.IsChecked = false;

					switch (ViewModel.ScreenRecConfig.LastSelectedPreset)
					{
						case ScreenRecPreset.Custom:
							Custom.IsChecked = true;
							break;
						case ScreenRecPreset.Email:
							Email.IsChecked = true;
							break;
						case ScreenRecPreset.SocialMedia:
							SocialMedia.IsChecked = true;
							break;
					}
				}

				Disposable.Create(delegate { }).DisposeWith(waDisposables);
			});
		}

		private void Custom_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{

		}
	}
}
