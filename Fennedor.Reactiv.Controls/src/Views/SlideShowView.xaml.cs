/*
 * Code-behind for a slide show control; construction only loads the layout defined in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for SlideShowView.xaml
    /// </summary>
    public partial class SlideShowView : UserControl
    {
        public SlideShowView()
        {
          

            InitializeComponent();
        }
    }

}
