/*
 * Code-behind for a wizard page control that only loads its XAML layout and adds no logic of its
 * own.
 */
using System.Windows.Controls;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for StartWizard_SelectDevicePage.xaml
    /// </summary>
    public partial class StartWizard_SelectDevicePage : UserControl
    {
        public StartWizard_SelectDevicePage()
        {
            InitializeComponent();
        }
    }
}
