/*
 * Code-behind for the device selection list; its only logic maps the mouse wheel to horizontal
 * scrolling.
 */
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Splat;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fennedor.Interfaces;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.ViewModels.Dialogs.PITCHEnterWorkspaceWizard;

namespace Fennedor.Reactiv.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for DeviceSelect.xaml
    /// </summary>
    public partial class DeviceSelect : UserControl
    {
        public DeviceSelect()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A positive Delta scrolls one line right, and zero or negative one line left; setting
        /// Handled stops the ScrollViewer's own vertical wheel scrolling.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scv = (ScrollViewer)sender;
            if (scv is not null)
            {
                if (e.Delta > 0)
                {
                    scv.LineRight();
                }
                else
                {
                    scv.LineLeft();
                }
                e.Handled = true;
            }
        }
    }
}
