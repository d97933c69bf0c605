/*
 * Works on a SpeechMenuViewModel taken from DataContext rather than through a ViewModel property.
 * It opens the selected recent speech on Return, or on a double click on that same item. It also
 * halves mouse-wheel scrolling and flags the recent list as scrolled. Releasing a mouse button
 * over the main grid hides the overlays on every user and default background image.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Fennedor.Reactiv.ViewModels.Speech;
using Fennedor.Reactiv.ViewModels;
using NLog;
using ReactiveUI;
using Fennedor.Reactiv.Models;
using static Fennedor.Reactiv.ViewModels.Speech.SpeechMenuViewModel;

namespace Fennedor.Reactiv.Controls.Views.Speech
{
    /// <summary>
    /// Interaction logic for SpeechMainView.xaml
    /// </summary>
    public partial class SpeechMainView : UserControl
    {
        public SpeechMainView()
        {
            InitializeComponent();
        }

        private void RecentSpeeches_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            var vm = this.DataContext as SpeechMenuViewModel;
            if (vm != null)
            {
                // Empty handlers for both outcomes start the command and swallow any error it
                // reports, so a failure does not surface from the key handler.
                vm.SelectRecentSpeechCommand.Execute().Subscribe(_ => { }, _ => { });
            }
        }

        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = sender as ScrollViewer;

            if (scrollViewer != null)
            {
                // Delta is divided as an int, so one notch up (+120) lowers the offset by 60, half
                // the raw delta. Marking the event handled stops the ScrollViewer's own wheel
                // scrolling from adding to it.
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta / 2);
                e.Handled = true;
            }
        }

        private void RecentSpeeches_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var vm = this.DataContext as SpeechMenuViewModel;
            if (vm != null)
            {
                //way to avoid scrolling while a click is happening.
                //This is needed when clicking on Titles, without actually scrolling, 
                //the highlithed visualized Title needs to be corrected.
                vm.RecentListWasScrolled = true;
            }
        }

        private void RecentSpeeches_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var vm = this.DataContext as SpeechMenuViewModel;
            // The item comes from the element actually clicked, so the speech opens only if the
            // double click lands on a row whose data is the already selected speech. A click
            // elsewhere gives a DataContext that is not a speech, and nothing runs.
            var item = (e.OriginalSource as FrameworkElement).DataContext as Fennedor.Reactiv.Models.SpeechModel;
            if (item != null && vm != null)
            {
                if (item == vm.SelectedRecentSpeech)
                    vm.SelectRecentSpeechCommand.Execute().Subscribe(_ => { }, _ => { });
            }
        }
        private void MainGrid_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            var vm = this.DataContext as SpeechMenuViewModel;

            // Both lists are reset so that no image keeps its overlays after a release anywhere in
            // the grid.
            foreach (BackgroundImage item in vm.UserBackgroundImages)
            {
                item.ShowOverlays = false;
            }
            foreach (BackgroundImage item in vm.DefaultBackgrounds)
            {
                item.ShowOverlays = false;
            }
        }
    }
}
