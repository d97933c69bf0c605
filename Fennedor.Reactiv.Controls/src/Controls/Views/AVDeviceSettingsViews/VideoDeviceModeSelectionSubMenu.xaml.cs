/*
 * Code-behind for a video device mode selection submenu that only loads its XAML-defined content
 * and has no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Fennedor.Reactiv.Controls.Views.AVDeviceSettingsViews
{
    /// <summary>
    /// Interaction logic for VideoDeviceModeSelectionSubMenu.xaml
    /// </summary>
    public partial class VideoDeviceModeSelectionSubMenu : UserControl
    {
        public VideoDeviceModeSelectionSubMenu()
        {
            InitializeComponent();
        }
    }
}
