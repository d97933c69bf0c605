/*
 * Code-behind for a control that only loads its XAML-defined content and holds no state or logic
 * of its own.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Helpers;
using ReactiveUI;
using Splat;

namespace Fennedor.Reactiv.Views
{
	public partial class EditPresentationBackgroundView : UserControl
	{

		#region Constructor

		public EditPresentationBackgroundView()
		{
			InitializeComponent();
		}
		#endregion
	}
}
