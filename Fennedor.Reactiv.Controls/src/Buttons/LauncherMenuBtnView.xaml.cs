/*
 * Drives a launcher menu tile. On load it attaches the press animations and fills the bound
 * LauncherMenuBtnViewModel from the signed-in user's avatar, keeping it in step as the user
 * changes. It also starts a timer that cycles the marquee text with fades. Unload reverses this:
 * it detaches the mouse handlers, drops the ease and disposes the user subscription and the timer,
 * so each reload starts fresh. A click plays a shrink-and-restore animation and only then calls
 * Select on the view model, with Enabled cleared first so repeat clicks are ignored during the
 * sequence.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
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
    /// Interaction logic for LauncherMenuBtnView.xaml
    /// </summary>
    public partial class LauncherMenuBtnView : UserControl
    {
        public LauncherMenuBtnView()
        {
            InitializeComponent();
            Loaded += LauncherMenuButton_Loaded;
            Unloaded += LauncherMenuBtnView_Unloaded;
        }

        /// <summary>
        /// Loaded subscribes the mouse handlers every time it fires. Unsubscribing here mirrors
        /// that, so the handlers do not stack up across unload and reload cycles.
        /// </summary>
        private void LauncherMenuBtnView_Unloaded(object sender, RoutedEventArgs e)
        {
            MouseDown -= LauncherMenuButton_MouseDown;
            MouseUp -= LauncherMenuButton_MouseUp;
            MouseLeave -= LauncherMenuBtnView_MouseLeave;
            ease = null;
            timerDispose?.Dispose();
            signedInSub?.Dispose();
        }

        System.Windows.Media.Animation.BackEase ease;
        System.IDisposable timerDispose;
        System.IDisposable signedInSub;

        private void LauncherMenuButton_Loaded(object sender, RoutedEventArgs e)
        {
            MouseDown += LauncherMenuButton_MouseDown;
            MouseUp += LauncherMenuButton_MouseUp;
            MouseLeave += LauncherMenuBtnView_MouseLeave;

            if (ease == null) ease = new BackEase();
            
            var viewModel =DataContext as LauncherMenuBtnViewModel;
            // Without a LauncherMenuBtnViewModel as DataContext, the avatar and marquee setup is
            // skipped, but the mouse handlers attached above stay in place.
            if (viewModel == null) return;

            var signedInUser = AppInfo.Instance.SignedInUser;

            // A signed-in user turns the tile into a circle. Avatar fields are copied only when an
            // avatar exists; otherwise the view model keeps whatever it already holds.
            if (signedInUser != null)
            {
                viewModel.IsCircleButton = true;

                if (signedInUser.Avatar != null)
                {
                    viewModel.AppIconImage = AppInfo.Instance.SignedInUser.Avatar.Image;
                    viewModel.TextToShow = AppInfo.Instance.SignedInUser.Avatar.Initials;
                    viewModel.Background = AppInfo.Instance.SignedInUser.Avatar.Background;
                    viewModel.Foreground = AppInfo.Instance.SignedInUser.Avatar.Foreground;

                }
            }

            // WhenAnyValue emits the current SignedInUser on subscribe and then again on each
            // change. ObserveOn moves the view-model writes onto the UI scheduler. A change to
            // null leaves the previous avatar values in place.
            signedInSub = AppInfo.Instance.WhenAnyValue(x => x.SignedInUser).ObserveOn(RxApp.MainThreadScheduler).Subscribe((user) =>
            {
                if (user != null)
                {
                    if (viewModel != null)
                    {
                        viewModel.IsCircleButton = true;

                        if (user.Avatar != null)
                        {
                            viewModel.AppIconImage = user.Avatar.Image;
                            viewModel.TextToShow = user.Avatar.Initials;
                            viewModel.Background = user.Avatar.Background;
                            viewModel.Foreground = user.Avatar.Foreground;

                        }
                    }
                }
            });

            Marquee.Opacity = 1;

            // The timer callback captures currentIndex, so it persists between ticks. It starts at
            // 0 because that item is shown right away.
            int currentIndex = 0;
            int fadeDuration = 500; // milliseconds
            int intervalSeconds = 4;
            // Set initial text
            if (viewModel.MarqueeTextList != null)
                Marquee.Text = viewModel.MarqueeTextList.Count == 0 ? null : viewModel.MarqueeTextList[currentIndex];

            // Each 4 s Interval tick is shifted by MarqueeDelayStart seconds. With a delay of 2,
            // the first text change comes at about 6 s and then every 4 s after that.
            timerDispose = Observable.Interval(TimeSpan.FromSeconds(intervalSeconds)).Delay(TimeSpan.FromSeconds(viewModel.MarqueeDelayStart)).ObserveOn(RxApp.MainThreadScheduler).Subscribe(async (x) =>
            {
                if (Marquee != null && viewModel != null && viewModel.MarqueeTextList != null && viewModel.MarqueeTextList.Count > 1)
                {
                    currentIndex++;
                    // Wraps the index: with three texts, the sequence is 0, 1, 2, 0, and so on.
                    if (currentIndex >= viewModel.MarqueeTextList.Count)
                        currentIndex = 0;

                    // Fade out
                    UIAnimationHelper.ReleaseOpacityAnimator(Marquee);
                    // Any running opacity animation is released and opacity is reset to 1, so the
                    // fade-out always starts fully visible. The wait matches the 500 ms fade, so
                    // the text swaps while it is invisible.
                    Marquee.Opacity = 1;

                    UIAnimationHelper.OpacityToAnimator(Marquee, 0, fadeDuration);

                    await Task.Delay(fadeDuration);

                    // Update text
                    Marquee.Text = viewModel.MarqueeTextList[currentIndex];
                    
                    // Fade in
                    UIAnimationHelper.ReleaseOpacityAnimator(Marquee);
                    // Same reset, but from 0, so the new text fades in from hidden.
                    Marquee.Opacity = 0;

                    UIAnimationHelper.OpacityToAnimator(Marquee, 1, fadeDuration);
                }
                else
                {
                    // If only one item, stay visible
                    Marquee.Opacity = 1;
                }
            });
        }

        /// <summary>
        /// Pressing shrinks the button faster (150 ms) than the release or leave animations.
        /// </summary>
        protected virtual void LauncherMenuButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            int duration = 150;

            double scale = 0.95;
            UIAnimationHelper.ScaleTransformToAnimator(ButtonScale, scale, scale, duration, ease);
        }

        /// <summary>
        /// Leaving the control restores full size over 250 ms, so a press dragged off the button
        /// does not stay shrunk.
        /// </summary>
        void LauncherMenuBtnView_MouseLeave(object sender, MouseEventArgs e)
        {
            int duration = 250;

            double scale = 1.0;
            UIAnimationHelper.ScaleTransformToAnimator(ButtonScale, scale, scale, duration, ease);
        }

        protected virtual async void LauncherMenuButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var dc = DataContext as LauncherMenuBtnViewModel;
            if (dc != null && dc.Enabled)
            {
                // Enabled is cleared before the awaits, so clicks during the sequence fail the
                // Enabled check. This handler does not set it back.
                dc.Enabled = false;

                // ease and ButtonScale are copied to locals so the animation keeps its targets
                // even if Unloaded clears ease during the awaits.
                var _ease = ease;
                var btnScaler = ButtonScale;
                int duration = 150;

                double scale = 0.95;
                UIAnimationHelper.ScaleTransformToAnimator(btnScaler, scale, scale, 250, _ease);

                // Timeline: shrink to 0.95 over 250 ms, wait 150 ms, restore to 1.0 over 150 ms,
                // wait 150 ms, then Select. Select therefore runs about 300 ms after the release.
                await Task.Delay(duration);

                scale = 1.0;
                if (ButtonScale != null)
                {
                    UIAnimationHelper.ScaleTransformToAnimator(btnScaler, scale, scale, duration, _ease);
                    await Task.Delay(duration);

                    dc.Select();
                }
            }
        }
    }
}
