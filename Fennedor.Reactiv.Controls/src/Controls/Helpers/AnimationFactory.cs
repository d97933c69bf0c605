/*
 * Builds a WPF storyboard that slides a target horizontally by animating its translate X offset
 * from one value to another. The motion runs over 400 ms with an exponential ease-out. The caller
 * starts the storyboard.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;

namespace Fennedor.Reactiv.Controls.Helpers
{
    public class AnimationFactory
    {
        /// <summary>
        /// Each read returns a new factory, so no state is shared between callers.
        /// </summary>
        public static AnimationFactory Instance => new AnimationFactory();

        /// <summary>
        /// The parameter order is to first, then from; the animation starts at from.
        /// </summary>
        public Storyboard GetAnimation(DependencyObject target, double to, double from)
        {
            Storyboard storyboard = new Storyboard();

            // The path only resolves when the target's RenderTransform is a TranslateTransform.
            Storyboard.SetTargetProperty(storyboard, new PropertyPath("(Panel.RenderTransform).(TranslateTransform.X)"));
            Storyboard.SetTarget(storyboard, target);

            DoubleAnimationUsingKeyFrames animation = new DoubleAnimationUsingKeyFrames();
            EasingDoubleKeyFrame f1 = new EasingDoubleKeyFrame(from);
            f1.EasingFunction = new ExponentialEase() { EasingMode = EasingMode.EaseOut };
            f1.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0));

            EasingDoubleKeyFrame f2 = new EasingDoubleKeyFrame(to);
            f2.EasingFunction = new ExponentialEase() { EasingMode = EasingMode.EaseOut };
            // The second key frame is where the value reaches to; its ease shapes the 0–400 ms
            // stretch.
            f2.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(400));

            animation.KeyFrames.Add(f1);
            animation.KeyFrames.Add(f2);

            storyboard.Children.Add(animation);

            return storyboard;
        }
    }
}
