/*
 * Code-behind for a popup-style dialog over StartScreenRecDialogViewModel. The constructor mirrors
 * ViewModel into DataContext and, on each activation, checks the preset toggle that matches the
 * configuration's last selected preset. A set of placement dependency properties with popup
 * placement types is registered with defaults. ShowAsync awaits the inner PopupDialog and turns
 * its result into a bool, while the two button handlers cancel a click whenever the view model
 * reports that it cannot close.
 */
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using Fennedor.Controls;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Dialogs;

namespace Fennedor.Reactiv.Controls.Views.Dialogs
{
	public partial class StartScreenRecDialog : UserControl, IViewFor<StartScreenRecDialogViewModel>
	{
		public static readonly DependencyProperty ViewModelProperty =
			DependencyProperty.Register(nameof(ViewModel), typeof(StartScreenRecDialogViewModel), typeof(StartScreenRecDialog), new PropertyMetadata());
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

		/// <summary>
		/// Defaults to PlacementMode.Center; the other placement properties default to an empty
		/// Rect, zero horizontal and vertical offsets, and a null callback.
		/// </summary>
		public static readonly DependencyProperty PlacementProperty =
			DependencyProperty.Register("Placement", typeof(PlacementMode), typeof(StartScreenRecDialog),
				new FrameworkPropertyMetadata(PlacementMode.Center));

		public PlacementMode Placement
		{
			get => (PlacementMode)GetValue(PlacementProperty);
			set
			{
				SetValue(PlacementProperty, value);
			}
		}

		public static readonly DependencyProperty PlacementTargetProperty =
			DependencyProperty.Register("PlacementTarget", typeof(UIElement), typeof(StartScreenRecDialog),
				new FrameworkPropertyMetadata());

		public UIElement PlacementTarget
		{
			get => (UIElement)GetValue(PlacementTargetProperty);
			set
			{
				SetValue(PlacementTargetProperty, value);
			}
		}

		public static readonly DependencyProperty PlacementRectangleProperty =
			DependencyProperty.Register("PlacementRectangle", typeof(Rect), typeof(StartScreenRecDialog),
				new FrameworkPropertyMetadata(Rect.Empty));

		public Rect PlacementRectangle
		{
			get => (Rect)GetValue(PlacementRectangleProperty);
			set { SetValue(PlacementRectangleProperty, value); }
		}
		public static readonly DependencyProperty HorizontalOffsetProperty =
	  DependencyProperty.Register("HorizontalOffset", typeof(double), typeof(StartScreenRecDialog),
		  new FrameworkPropertyMetadata((double)0.0));

		public double HorizontalOffset
		{
			get => (double)GetValue(HorizontalOffsetProperty);
			set { SetValue(HorizontalOffsetProperty, value); }
		}

		public static readonly DependencyProperty VerticalOffsetProperty =
			DependencyProperty.Register("VerticalOffset", typeof(double), typeof(StartScreenRecDialog),
				new FrameworkPropertyMetadata((double)0.0));

		public double VerticalOffset
		{
			get => (double)GetValue(VerticalOffsetProperty);
			set { SetValue(VerticalOffsetProperty, value); }
		}

		public static readonly DependencyProperty
		  CustomPopupPlacementCallbackProperty =
		  DependencyProperty.Register("CustomPopupPlacementCallback", typeof(CustomPopupPlacementCallback),
			  typeof(StartScreenRecDialog), new FrameworkPropertyMetadata(null));


		/// <summary>
		/// These attributes only describe the property to designers, as layout-related and not
		/// bindable; the value is still stored as an ordinary dependency property.
		/// </summary>
		[System.ComponentModel.Category("Layout")]
		[System.ComponentModel.Bindable(false)]
		public CustomPopupPlacementCallback CustomPopupPlacementCallback
		{
			get => (CustomPopupPlacementCallback)GetValue(CustomPopupPlacementCallbackProperty);
			set { SetValue(CustomPopupPlacementCallbackProperty, value); }
		}

		private CompositeDisposable disposables = new CompositeDisposable();
		public StartScreenRecDialog()
		{
			InitializeComponent();
			this.WhenAnyValue(x => x.ViewModel)
				.BindTo(this, x => x.DataContext)
				.DisposeWith(disposables);

			// Runs each time ReactiveUI activates the view. InitializeComponent has already run,
			// so the named Custom, Email and SocialMedia elements exist here.
			this.WhenActivated((waDisposables) =>
			{
				// With no view model or no ScreenRecConfig, the check states are left as the
				// markup set them.
				if (ViewModel != null && ViewModel?.ScreenRecConfig != null)
				{
					// All three are cleared first so a reactivation never leaves an earlier choice
					// checked; for example, LastSelectedPreset Email ends with only Email checked,
					// and a preset outside the three cases leaves none checked.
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

		/// <summary>
		/// Returns true only for StandardMessageBoxResult.OK; any other result from
		/// PopupDialog.ShowAsync gives false.
		/// </summary>
		public async Task<bool> ShowAsync()
		{
			var res = await PopupDialog.ShowAsync();
			return res == Fennedor.Services.StandardMessageBoxResult.OK;
		}

		/// <summary>
		/// Sets e.Cancel only when a view model exists and its CanClose is false; without a view
		/// model the click proceeds unchanged.
		/// </summary>
		private void PopupDialog_PrimaryButtonClick(object sender, PopupDialogClickEventArgs e)
		{
			var vm = ViewModel;
			if(vm!=null && vm.CanClose==false)
			{

				e.Cancel = true;
			}
		}

		/// <summary>
		/// Follows the same rule as the primary button, so neither button gets past a view model
		/// whose CanClose is false.
		/// </summary>
		private void PopupDialog_CloseButtonClick(object sender, PopupDialogClickEventArgs e)
		{
			var vm = ViewModel;
			if(vm!=null && vm.CanClose==false)
			{
				e.Cancel = true;
			}
		}
	}
}
