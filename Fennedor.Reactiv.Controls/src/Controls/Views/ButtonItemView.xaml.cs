/*
 * Presents a ButtonItemViewModel as a ReactiveUI view that takes its view model from whatever
 * DataContext it is given, instead of pushing the view model into DataContext.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls.Views
{
	public partial class ButtonItemView : IViewFor<ButtonItemViewModel>
	{
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(ButtonItemViewModel), typeof(ButtonItemView));
		public ButtonItemViewModel ViewModel
		{
			get => (ButtonItemViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		object IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (ButtonItemViewModel)value;
		}
		public ButtonItemView()
		{
			InitializeComponent();
			// Only DataContext values of type ButtonItemViewModel are copied into ViewModel. Any
			// other value, including null, leaves the previous view model in place.
			this.Events().DataContextChanged.Subscribe(x =>
			{
				if (x.NewValue is ButtonItemViewModel vm)
					ViewModel = vm;
			});

			this.WhenActivated(waDisposables =>
			{
				// handle activation here, use waDisposables to register any Disposables you need to be tied to activation / deactivation.
				Disposable.Create(() => { }).DisposeWith(waDisposables);
			});
		}

	}
}
