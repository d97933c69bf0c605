/*
 * Code-behind that only loads the control's XAML content; it holds no view model or logic.
 */
using System.Windows.Controls;

namespace Fennedor.Reactiv.Controls.Views
{
    /// <summary>
    /// Interaction logic for VideoRenderServiceView.xaml
    /// </summary>
    public partial class VideoRenderServiceView: UserControl
    {
        public VideoRenderServiceView()
        {
            InitializeComponent();
        }
    }
}
