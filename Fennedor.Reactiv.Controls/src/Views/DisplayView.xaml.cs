using System.Windows.Controls;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for DisplayView.xaml
    /// </summary>
    public partial class DisplayView : UserControl
    {
        /// <summary>
        /// The matching XAML holds only an empty Grid.
        /// </summary>
        public DisplayView()
        {
            InitializeComponent();
        }
    }
}
