/*
 * Code-behind for the camera selection list in the wizard. Clicks on list entries go through
 * SelectedItemDoubleClickManager, which decides whether a press and release pair finishes a double
 * click. A single click sets the view model's selected conference camera, and a double click
 * advances the wizard. The manager is set up on Loaded and cleaned up on Unloaded, so item clicks
 * are handled only while the control is loaded.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fennedor.Reactiv.Resources;
using CameraItem = Fennedor.Reactiv.ViewModels.ConferenceDeviceCombo;
using Splat;
using Fennedor.Reactiv.ViewModels;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Fennedor.Services.Tools;
using Fennedor.Reactiv.ViewModels.Dialogs.PITCHEnterWorkspaceWizard;
using System.Reactive.Disposables;
using ReactiveUI;
using Fennedor.Input;

namespace Fennedor.Reactiv.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for CameraSelect.xaml
    /// </summary>
    public partial class CameraSelect : UserControl
    {
        private PlayerSettings playerSettings;

        public CameraSelect()
        {
            InitializeComponent();
            Loaded += DeviceSelect_Loaded;
            Unloaded += CameraSelect_Unloaded;
        }

        private void DeviceSelect_Loaded(object sender, RoutedEventArgs e)
        {
            // Resolved from the Splat locator on each load, not in the constructor.
            playerSettings = Locator.Current.GetService<PlayerSettings>();
            
            // Initialize the helper (using the CameraItem data type and the IsOurItem method)
            SelectedItemDoubleClickManager.Initialize(this, IsOurItem);
        }

        private void CameraSelect_Unloaded(object sender, RoutedEventArgs e)
        {
            // Cleanup the helper
            SelectedItemDoubleClickManager.Cleanup();
        }

        /// <summary>
        /// Filter passed to the click manager. It returns true only for a ConferenceDeviceCombo
        /// found in the current view model's Combos. A null Combos or a different DataContext gives
        /// false.
        /// </summary>
        private bool IsOurItem(object item)
        {
            if (item is CameraItem camItem)
            {
                if (DataContext is CameraSelectViewModel vm)
                {
                    return vm.Combos?.Contains(camItem) == true;
                }
                return false;
            }
            else
            {
                return false;
            }
        }

        private void CameraItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if(sender is FrameworkElement el)
            {
                if(el.DataContext is CameraItem itm)
                {
                    // Records the press; the matching release below decides whether it completed a
                    // double click.
                    SelectedItemDoubleClickManager.HandleItemMouseDown(itm);
                }
            }
        }

        private void CameraItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement el)
            {
                if (el.DataContext is CameraItem itm)
                {
                    var isDoubleClick = SelectedItemDoubleClickManager.HandleItemMouseUp(itm);
                    if (isDoubleClick)
                    {
                        if(DataContext is CameraSelectViewModel vm)
                        {
                            // The wizard advances only when the navigation base has a second
                            // button command; otherwise a double click does nothing and does not
                            // select the camera.
                            if (vm.WizardNavigationBase != null && vm.WizardNavigationBase.Btn2Command != null)
                            {
                                (vm.WizardNavigationBase as PITCHEnterWorkspaceWizardViewModel).Advance();
                            }
                        }
                    }
                    else
                    {
                        if (DataContext is CameraSelectViewModel vm)
                        {
                            vm.SelectedConferenceCam = itm;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns the vertical wheel into horizontal scrolling of the camera strip. A positive Delta
        /// scrolls one line right and anything else one line left. Handled stops the ScrollViewer's
        /// own vertical wheel scrolling.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scv = (ScrollViewer)sender;
            if (scv is not null)
            {
                if(e.Delta > 0)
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
