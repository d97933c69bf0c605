using System.Windows.Controls;

namespace Fennedor.Reactiv.Resources.Dialogs
{
    public partial class SaveMessageDialog : UserControl
    {
        /// <summary>
        /// Has no properties or handlers; the view shows a "saving" text and a running progress bar.
        /// </summary>
        public SaveMessageDialog() => InitializeComponent();
    }
}
