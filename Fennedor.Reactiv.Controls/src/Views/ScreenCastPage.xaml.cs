using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fennedor.Reactiv.Infrastructure;


namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for ScreenCastPage.xaml
    /// </summary>
	public partial class ScreenCastPage : UserControl
    {
		/// <summary>
		/// Holds one visual for the cast window; a new page is created for every switch so the
		/// transition animates from the old page to the new one.
		/// </summary>
		public ScreenCastPage()
        {
            InitializeComponent();
        }

		/// <summary>
		/// The visual the page draws (through a VisualBrush, so the visual keeps its own parent).
		/// </summary>
		public static readonly DependencyProperty ScreenCastVisualProperty =
			DependencyProperty.Register("ScreenCastVisual", typeof(Visual), typeof(ScreenCastPage),
			new PropertyMetadata(null));

		public Visual ScreenCastVisual
		{
			get { return (Visual)GetValue(ScreenCastVisualProperty); }
			set { SetValue(ScreenCastVisualProperty, value); }
		}
	}
}
