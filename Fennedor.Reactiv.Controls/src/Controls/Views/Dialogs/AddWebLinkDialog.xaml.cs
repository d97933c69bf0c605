using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Fennedor.Controls;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Services;

namespace Fennedor.Reactiv.Controls.Views.Dialogs
{
    /// <summary>
    /// The library's add-link popup: the link form (AddWebLinkDialogView, bound to the
    /// AddWebLinkDialogViewModel set as DataContext) shown next to PlacementTarget, answered
    /// through the popup's own OK and Cancel. ShowAsync is true when the user confirmed the link.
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

        /// <summary>
        /// OK runs the form's check and keeps the popup open until both fields are filled.
        /// </summary>
        private void PopupDialog_PrimaryButtonClick(object sender, PopupDialogClickEventArgs e)
        {
            if (DataContext is AddWebLinkDialogViewModel vm)
            {
                vm.OkButtonCommand.Execute().Subscribe();
                e.Cancel = !vm.IsValidWebLinkName || !vm.IsValidWebLinkUrl;
            }
        }
    }
}
