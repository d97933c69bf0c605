/*
 * Shows or hides the HUDDLE button from the shared AppInfo flag UseHuddle, checking on each Loaded
 * event rather than once at construction.
 */
using System.Windows;
using System.Windows.Controls;

namespace Fennedor.Reactiv.Controls.Views.Home
{
    public partial class HomeAppButtons: UserControl
    {
        public HomeAppButtons()
        {
            InitializeComponent();

            // check what apps should be shown on the Main Window buttons 
            this.Loaded += HomeAppButtons_Loaded;

        }

        private void HomeAppButtons_Loaded(object sender, RoutedEventArgs e)
        {
            if (AppInfo.Instance.UseHuddle)
            {
                HUDDLEBtn.Visibility = Visibility.Visible;
            }
            else
            {
                // Collapsed, not Hidden, so the hidden button also gives up its layout space.
                HUDDLEBtn.Visibility = Visibility.Collapsed;
            }
        }
    }
}
