using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Fennedor.Services;

namespace Fennedor.Reactiv.Controls.Views.Dialogs
{
    /// <summary>
    /// The library's add-link popup: the link form (AddWebLinkDialogView, bound to the
    /// AddWebLinkDialogViewModel set as DataContext) shown next to PlacementTarget. ShowAsync is
    /// true when the user confirmed the link.
    /// </summary>
    public partial class AddWebLinkDialog : UserControl
    {
        public AddWebLinkDialog()
        {
            InitializeComponent();
        }

        public PlacementMode Placement { get; set; } = PlacementMode.Center;

        public UIElement PlacementTarget { get; set; }

        public async Task<bool> ShowAsync()
        {
            PopupDialog.Placement = Placement;
            PopupDialog.PlacementTarget = PlacementTarget;

            var result = await PopupDialog.ShowAsync();
            return result == StandardMessageBoxResult.OK;
        }
    }
}
