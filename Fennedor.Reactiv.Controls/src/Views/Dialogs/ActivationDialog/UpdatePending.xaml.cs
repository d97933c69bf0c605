/*
 * Only loads its XAML; any behaviour is defined in markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Fennedor.Reactiv.Views.Dialogs.ActivationDialog
{
    public partial class UpdatePending : UserControl
    {
        public UpdatePending()
        {
            InitializeComponent();
        }
        
    }
}
