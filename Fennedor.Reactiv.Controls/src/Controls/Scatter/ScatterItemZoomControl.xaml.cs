/*
 * Code-behind for a zoom control that tells its MediaItemViewModel DataContext when the zoom
 * slider is in use. A touch down sets IsUsingZoomSlider, and the mouse and touch release handlers
 * clear it again. Every handler does nothing when the DataContext is not a MediaItemViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.ViewModels;
using System.Windows.Input;

namespace Fennedor.Reactiv.Controls.Scatter
{
    /// <summary>
    /// Interaction logic for Scatteritemzoomcontrol.xaml
    /// </summary>
    public partial class ScatterItemZoomControl : UserControl
    {
        public ScatterItemZoomControl()
        {
            InitializeComponent();
        }

        private void ZoomSliderTouchDown(object sender, TouchEventArgs e)
        {
            var viewModel = this.DataContext as MediaItemViewModel;
            if (viewModel != null)
                viewModel.IsUsingZoomSlider = true;
        }
        private void ZoomControlLostMouseFocus(object sender, MouseEventArgs e) // on mouse up 
        {
            ResetZoomsliderProperty();
        }

        private void ZoomControlLostTouchFocus(object sender, TouchEventArgs e) // on touch up
        {
            ResetZoomsliderProperty();
        }

        /// <summary>
        /// Shared by both release handlers, so mouse and touch clear the flag the same way.
        /// </summary>
        private void ResetZoomsliderProperty()
        {
            var viewModel = this.DataContext as MediaItemViewModel;
            if (viewModel != null)
                viewModel.IsUsingZoomSlider = false;
        }
    }
}
