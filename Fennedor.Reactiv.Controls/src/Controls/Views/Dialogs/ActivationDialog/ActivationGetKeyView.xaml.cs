/*
 * Shows the activation key entry step and reformats the key text as the user types. The
 * constructor ties DataContext to the ViewModel property. The TextChanged handler strips dashes,
 * reformats through LicensingTools.FormatKey, trims a trailing dash, caps the length and then
 * restores the caret.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading;
using System.Reactive.Threading.Tasks;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Subjects;

using Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog;

using Fennedor.Reactiv.Services.Licensing;

namespace Fennedor.Reactiv.Controls.Views.Dialogs.ActivationDialog
{
	/// <summary>
	/// Interaction logic for ActivationGetKeyView.xaml
	/// </summary>
	public partial class ActivationGetKeyView : UserControl, IViewFor<ActivationGetKeyViewModel>
	{
		#region IViewFor<ActivationGetKeyViewModel>
		/// <summary>
		/// The view model dependency property.
		/// </summary>
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(ActivationGetKeyViewModel), typeof(ActivationGetKeyView), new PropertyMetadata(null));

		/// <summary>
		/// The ViewModel to display
		/// </summary>
		public ActivationGetKeyViewModel ViewModel
		{
			get => (ActivationGetKeyViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		/// <summary>
		/// Gets or sets the ViewModel to display
		/// </summary>
		object IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (ActivationGetKeyViewModel)value;
		}
		#endregion

		private CompositeDisposable disposables = new CompositeDisposable();

		public ActivationGetKeyView()
		{
			this.InitializeComponent();

			this.WhenAnyValue(x => x.ViewModel)
				.BindTo(this, x => x.DataContext)
				.DisposeWith(this.disposables);

		}

		private void KeyText_TextChanged(object sender, TextChangedEventArgs e)
		{
			UserControls.TextBoxIsValid thisTextbox = (UserControls.TextBoxIsValid)sender;
			// Each edit resets the trial key box's validity flag, whichever box raised the event.
			ProductTrialKeyText.IsValidEntry = true;

			string Key = thisTextbox.Text.Replace("-", "");
			int index = thisTextbox.CaretIndex;

			// Measured against the text before dashes are stripped, so "AB-C" with the caret at 4
			// counts as at the end.
			bool wasAtTheEnd = index == thisTextbox.Text.Length;

			Key = LicensingTools.FormatKey(Key);

			if (Key.Length > 0 && Key[Key.Length - 1] == '-')
				Key = Key.Remove(Key.Length - 1, 1);

			// Keeps at most 34 characters, so a 40-character result is cut to its first 34.
			thisTextbox.Text = Key.Length < 35 ? Key : Key.Substring(0, 34);

			// Typing at the end keeps the caret at the end even when formatting added dashes.
			// Otherwise the caret returns to its old index, which is not shifted for dashes added
			// or removed before it.
			if (wasAtTheEnd)
			{
				thisTextbox.CaretIndex = thisTextbox.Text.Length;
				return;
			}

			thisTextbox.CaretIndex = index;

			if (index > 1 && thisTextbox.Text.Length > 1 && index - 2 < thisTextbox.Text.Length && thisTextbox.Text[index - 2] == '-')
				thisTextbox.CaretIndex = index;
		}
	}
}
