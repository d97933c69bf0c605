/*
 * Gives the button a press effect: pressing a mouse button asks UIAnimationHelper to shrink
 * ButtonScale to 95% on both axes, and releasing restores it to full size. Both use a 250 ms
 * animation with the same BackEase.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Reactive.Linq;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Controls;

namespace Fennedor.Reactiv.Buttons
{
    /// <summary>
    /// Interaction logic for ChromeMenuButton.xaml
    /// </summary>
    public partial class ChromeMenuButton : UserControl
    {
        public ChromeMenuButton()
        {
            InitializeComponent();
            MouseDown += HuddleMenuButton_MouseDown;
            MouseUp += HuddleMenuButton_MouseUp;
            Loaded += HuddleMenuButton_Loaded;
        }
        System.Windows.Media.Animation.BackEase ease;

        private void HuddleMenuButton_Loaded(object sender, RoutedEventArgs e)
        {
            // The ease is created on the first load and kept after that. Until then, ease is null,
            // and the press handlers pass that null on.
            if (ease == null) ease = new BackEase();
        }

        protected virtual void HuddleMenuButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            double scale = 0.95;
            UIAnimationHelper.ScaleTransformToAnimator(ButtonScale, scale, scale, 250, ease);
        }

        /// <summary>
        /// Release uses the same 250 ms timing as press, so a full click shrinks the button and
        /// then springs it back.
        /// </summary>
        protected virtual void HuddleMenuButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            double scale = 1.0;
            UIAnimationHelper.ScaleTransformToAnimator(ButtonScale, scale, scale, 250, ease);
        }
    }
}
