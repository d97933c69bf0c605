/*
 * Runs WPF animations on an element as awaitable tasks and measures menu text. FadeAsync builds an
 * opacity key-frame animation and hands it to RunAsync, which creates the animation inside the
 * delegate passed to UIThreadHelper.RunAsync, wraps it in a Storyboard targeting the element, and
 * completes its task when the storyboard's Completed event fires. MeasureStringMenu lays out a
 * string with the shared menu font fields, and CalculateFinalMenuWidth pads the measured width.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WPFLocalizeExtension.Engine;

namespace Fennedor.Helpers
{
    public static class AnimationHelper
    {
        public static Task FadeAsync(this FrameworkElement element, double from, double to, TimeSpan duration)
        {
            return element.RunAsync(delegate
            {
                // Two key frames with no easing function interpolate linearly from 'from' at time
                // zero to 'to' at 'duration'; for example 0 to 1 over 300 ms reaches 0.5 at 150
                // ms.
                DoubleAnimationUsingKeyFrames animation = new DoubleAnimationUsingKeyFrames
                {
                    KeyFrames = new DoubleKeyFrameCollection
                    {
                        new EasingDoubleKeyFrame
                        {
                            KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero),
                            Value = from
                        },
                        new EasingDoubleKeyFrame
                        {
                            KeyTime = KeyTime.FromTimeSpan(duration),
                            Value = to
                        }
                    }
                };
                // Only the property is set here; the target element is attached in RunAsync with
                // Storyboard.SetTarget.
                Storyboard.SetTargetProperty(animation, new PropertyPath("(UIElement.Opacity)"));
                return animation;
            });
        }

        public static Task RunAsync<TAnimation>(this FrameworkElement element, Func<TAnimation> createAnimation) where TAnimation : Timeline
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }
            if (createAnimation == null)
            {
                throw new ArgumentNullException(nameof(createAnimation));
            }
            return Task.Run(async () =>
            {
                TaskCompletionSource<Unit> tcs = new TaskCompletionSource<Unit>();
                await UIThreadHelper.RunAsync(delegate
                {
                    TAnimation animation = createAnimation();
                    Storyboard storyboard = new Storyboard
                    {
                        Children = new TimelineCollection { animation }
                    };
                    EventHandler handler = null;
                    // The handler removes itself before completing tcs, so a second Completed
                    // event cannot call SetResult on an already completed source.
                    handler = delegate
                    {
                        storyboard.Completed -= handler;
                        tcs.SetResult(default(Unit));
                    };
                    storyboard.Completed += handler;
                    storyboard.Children.Add(animation);
                    Storyboard.SetTarget(animation, element);
                    storyboard.Begin();
                });
                // Awaiting tcs keeps the returned task running until the animation ends, not just
                // until it has started.
                return await tcs.Task;
            });
        }
        /// <summary>
        /// Menu font settings are public mutable statics; changing them changes every later
        /// MeasureStringMenu result.
        /// </summary>
        public static System.Windows.Media.FontFamily MenuFontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/"), "/Fennedor.Reactiv.Resources;component/Fonts/#Roboto");
        public static System.Windows.FontStyle MenuFontStyle = System.Windows.FontStyles.Normal;
        public static System.Windows.FontWeight MenuFontWeight = System.Windows.FontWeights.Normal;
        public static System.Windows.FontStretch MenuFontStretch = System.Windows.FontStretches.Normal;
        public static double MenuFontSize = 18;
        public static System.Windows.Size MeasureStringMenu(string candidate)
        {
            var culture = LocalizeDictionary.Instance.Culture;
            // Uses the culture from the localization engine and a pixels-per-dip value of 1
            // whatever the monitor's DPI.
            var formattedText = new FormattedText(
                candidate,
                culture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(MenuFontFamily, MenuFontStyle, MenuFontWeight, MenuFontStretch),
                MenuFontSize,
                Brushes.Black,
                new NumberSubstitution(),
                1);
            return new System.Windows.Size(formattedText.Width, formattedText.Height);
        }
        public static double CalculateFinalMenuWidth(double TextWidth)
        {
            // Adds a fixed 30 units of padding: measured text 120 wide gives a menu width of 150.
            return TextWidth + 30;
        }
    }
}
