/*
 * Code-behind for the About window. After loading its markup, the window sizes itself to its
 * content, and the install button hands off to the shared update service to run the installer.
 */
using System.Windows;
using Fennedor.Services.Tools.Internal.Common;

namespace Fennedor.Services.TrayApp.Views
{
    /// <summary>
    /// The Reactiv Tray App About window
    /// </summary>
    public partial class AboutView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AboutView"/> class.
        /// </summary>
        public AboutView()
        {
            InitializeComponent();
            // Set after InitializeComponent so it takes effect over any size given in the markup.
            SizeToContent = SizeToContent.WidthAndHeight;
        }

        /// <summary>
        /// Launch the installer
        /// </summary>
        private void StartInstallerButton_Click(object sender, RoutedEventArgs e)
        {
            AppUpdateService.Instance.RunReactivInstaller();
        }
    }
}
