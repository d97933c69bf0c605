using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Fennedor.Reactiv.Controls
{
    /// <summary>
    /// Short property animations of the app's views (fades, button scaling, gradient stops).
    /// Durations are milliseconds. An animation keeps holding its end value until it is released;
    /// releasing (ReleaseOpacityAnimator, ReleaseAnimationFromTransform) hands the property back to
    /// its local value.
    /// </summary>
    public static class UIAnimationHelper
    {
        /// <summary>Fade-in time of the settings pages.</summary>
        public const int SETTINGS_FADE_TIME = 250;

        /// <summary>
        /// Animates the element's opacity from its current value to <paramref name="opacity"/>
        /// (by default in the settings fade time); <paramref name="onComplete"/> runs when the
        /// animation has ended.
        /// </summary>
        public static void OpacityToAnimator(UIElement element, double opacity, int durationMs = SETTINGS_FADE_TIME, Action onComplete = null)
        {
            if (element == null) return;
            var animation = new DoubleAnimation(opacity, TimeSpan.FromMilliseconds(durationMs));
            if (onComplete != null)
                animation.Completed += (s, e) => onComplete();
            element.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        /// <summary>
        /// Removes the opacity animation; the element shows its local Opacity again.
        /// </summary>
        public static void ReleaseOpacityAnimator(UIElement element)
        {
            element?.BeginAnimation(UIElement.OpacityProperty, null);
        }

        /// <summary>
        /// Animates the scale transform to the given factors with the easing function (may be null).
        /// </summary>
        public static void ScaleTransformToAnimator(ScaleTransform transform, double scaleX, double scaleY, int durationMs, IEasingFunction ease, Action onComplete = null)
        {
            if (transform == null) return;
            var duration = TimeSpan.FromMilliseconds(durationMs);
            var animationX = new DoubleAnimation(scaleX, duration) { EasingFunction = ease };
            var animationY = new DoubleAnimation(scaleY, duration) { EasingFunction = ease };
            if (onComplete != null)
                animationY.Completed += (s, e) => onComplete();
            transform.BeginAnimation(ScaleTransform.ScaleXProperty, animationX);
            transform.BeginAnimation(ScaleTransform.ScaleYProperty, animationY);
        }

        /// <summary>
        /// Removes the animations from the given transforms (null ones are skipped).
        /// </summary>
        public static void ReleaseAnimationFromTransform(TranslateTransform translate, ScaleTransform scale = null, RotateTransform rotate = null)
        {
            translate?.BeginAnimation(TranslateTransform.XProperty, null);
            translate?.BeginAnimation(TranslateTransform.YProperty, null);
            scale?.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale?.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            rotate?.BeginAnimation(RotateTransform.AngleProperty, null);
        }

        /// <summary>
        /// Animates a double property of the target from <paramref name="from"/> to <paramref name="to"/>.
        /// </summary>
        public static void DependencyPropertyAnimator(IAnimatable target, DependencyProperty property, double from, double to, int durationMs)
        {
            target?.BeginAnimation(property, new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(durationMs)));
        }

        /// <summary>
        /// A storyboard animation of a double property: the target is registered under
        /// <paramref name="name"/> in the name scope (once) and the animation targets it by that name.
        /// </summary>
        public static DoubleAnimation AnimatableDependencyPropertyAnimator(DependencyObject target, DependencyProperty property, double from, double to, int durationMs, string name, INameScope nameScope)
        {
            if (nameScope != null && target != null && nameScope.FindName(name) == null)
                nameScope.RegisterName(name, target);

            var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(durationMs));
            Storyboard.SetTargetName(animation, name);
            Storyboard.SetTargetProperty(animation, new PropertyPath(property));
            return animation;
        }
    }
}
