/*
 * Shows the reminder list, with its DataContext set to the ReminderViewModel resolved from the
 * Splat locator. After a touch on the list, the selection is cleared.
 */
using System;
using Splat;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
	/// <summary>
	/// Interaction logic for ReminderView.xaml
	/// </summary>
	public partial class ReminderView : UserControl
	{
		public ReminderView()
		{
			InitializeComponent();
			Splat.Locator.Current.GetService<ReminderViewModel>();
			// The view model comes from the locator, not from a parent binding.
			DataContext = Splat.Locator.Current.GetService<ReminderViewModel>();

		}

		private async void ReminderList_TouchDown(object sender, System.Windows.Input.TouchEventArgs e)
		{
			// The reset waits 150 ms before setting the index to -1, which means no item is
			// selected.
			await System.Threading.Tasks.Task.Delay(150);
			ReminderList.SelectedIndex = -1;
		}
	}
}
