/*
 * Code-behind that only loads the flyout's XAML-defined content on construction.
 */
using System.Windows.Controls;

namespace Fennedor.Reactiv.Views
{
    public partial class ShellFlyoutView : UserControl
    {
        public ShellFlyoutView()
        {
         

            InitializeComponent();
        }
    }
}
