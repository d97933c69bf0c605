/*
 * Shows a popup that toggles mute in Zoom or Teams through a ZoomTeamsMuteService resolved from
 * the Splat locator, which also acts as the data context. ShowAsync opens the popup. One shared
 * click handler picks the app from the clicked button's name, runs that app's toggle command only
 * when its window was found, and then closes the popup with OK.
 */
using Microsoft.Graph;
using Splat;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.Controls.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for TransferCameraDialog.xaml
    /// </summary>
    public partial class TransferCameraDialog : UserControl
    {
        public TransferCameraDialog()
        {
            InitializeComponent();
            // If the service is not registered, DataContext is null, and the click handler returns
            // without doing anything.
            this.DataContext = Locator.Current.GetService<ZoomTeamsMuteService>();
        }

        public async Task ShowAsync()
        {
            await this.PopupDialog.ShowAsync();
        }

        private async void StartCamera_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button senderButton) return;
            if (this.DataContext is not ZoomTeamsMuteService viewModel) return;
            // The cases use nameof on the generated fields, so they match the x:Name values
            // declared in the XAML.
            switch (senderButton.Name)
            {
                case nameof(this.StartZoomVideoBtn):
                    // When the window was not found, no command runs and the popup stays open.
                    if (viewModel.FoundZoomWindow)
                    {
                        // Awaits the command's result before closing, so the popup stays visible
                        // while the toggle runs.
                        _ = await viewModel.ToggleZoomMuteCommand.Execute();
                        this.PopupDialog.Close(Fennedor.Services.StandardMessageBoxResult.OK);
                    }
                    break;
                case nameof(this.StartTeamsVideoBtn):
                    if (viewModel.FoundTeamsWindow)
                    {
                        _ = await viewModel.ToggleTeamsMuteCommand.Execute();
                        this.PopupDialog.Close(Fennedor.Services.StandardMessageBoxResult.OK);
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
