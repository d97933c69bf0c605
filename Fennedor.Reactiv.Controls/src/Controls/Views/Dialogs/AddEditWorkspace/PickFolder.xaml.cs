/*
 * Focuses the workspace label text box when the control first loads, then moves its caret to the
 * end of any existing text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Reactive.Disposables;
using ReactiveUI;

using Fennedor.Reactiv.ViewModels.Dialogs.AddEditWorkspace;


namespace Fennedor.Reactiv.Controls.Views.Dialogs.AddEditWorkspace
{
	/// <summary>
	/// Interaction logic for PickFolder.xaml
	/// </summary>
	public partial class PickFolder : UserControl
	{
		public PickFolder()
		{
			InitializeComponent();

			Loaded += PickFolder_Loaded;
		}
		private async void PickFolder_Loaded(object sender, RoutedEventArgs e)
		{
			// Unhooks itself so that a later reload of the control does not refocus the box.
			Loaded -= PickFolder_Loaded;

			WorkspaceLabelTextBox.Focus();
			await Task.Delay(100);
			if(!string.IsNullOrWhiteSpace(WorkspaceLabelTextBox.Text))
			{
				WorkspaceLabelTextBox.CaretIndex = WorkspaceLabelTextBox.Text.Length;
			}
		}
	}
}
