using System.Windows.Controls;

namespace Fennedor.Reactiv.Controls.Views
{
	/// <summary>
	/// Interaction logic for ScreenCastThrowItem.xaml
	/// </summary>
	public partial class ScreenCastThrowItem : UserControl
	{
		/// <summary>
		/// Has no view model binding; it only loads its XAML.
		/// </summary>
		public ScreenCastThrowItem()
		{
			InitializeComponent();
		}
	}
}
