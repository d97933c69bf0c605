using System.Windows.Controls;

namespace Fennedor.Reactiv.Views.Dialogs.ActivationDialog
{
    /// <summary>
    /// Interaction logic for Activation.xaml
    /// </summary>
    public partial class Activation : UserControl
    {
        /// <summary>
        /// Markup-only view; the constructor just loads the XAML.
        /// </summary>
        public Activation()
        {
            InitializeComponent();
        }
    }
}
