using System.Windows.Controls;

namespace Fennedor.Reactiv.Resources.Dialogs
{
    public partial class SaveMessageDialog : UserControl
    {
        /// <summary>
        /// Has no properties or handlers; the view is an empty grid with a 16 margin.
        /// </summary>
        public SaveMessageDialog() => InitializeComponent();
    }
}
