/*
 * Animates matrices frame by frame and fades the unpin border. RMatrixAnimation turns elapsed time
 * into eased progress and hands the callback a matrix whose six components are each interpolated
 * between the start and end matrices. RAnimator keeps animation and completion pairs, restarts one
 * shared stopwatch in BeginAnimations and, on every render frame, steps each pair with the same
 * elapsed time. Finished pairs are removed and their completion runs; once none remain, it stops
 * listening to frames. AdornerAnimationHelper builds opacity storyboards for the border.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Fennedor.Reactiv.Controls
{
    /// <summary>A matrix animation driven frame by frame: each frame hands the eased in-between matrix to a callback.</summary>
    public class RMatrixAnimation
    {
        private readonly Matrix from;
        private readonly Matrix to;
        private readonly TimeSpan duration;
        private readonly Action<object> onMoveAction;
        private readonly IEasingFunction easingFunction;

        public RMatrixAnimation(Matrix from, Matrix to, TimeSpan duration, Action<object> onMoveAction, IEasingFunction easingFunction)
        {
            this.from = from;
            this.to = to;
            this.duration = duration;
            this.onMoveAction = onMoveAction;
            this.easingFunction = easingFunction;
        }

        /// <summary>Applies the frame for the elapsed time; true once the end matrix was applied.</summary>
        internal bool Step(TimeSpan elapsed)
        {
            // A zero or negative duration ends on the first frame and avoids dividing by zero.
            // With 400 ms, an elapsed 100 ms gives 0.25, and anything past 400 ms is clamped to 1.
            double t = duration.TotalMilliseconds <= 0 ? 1 : Math.Min(1, elapsed.TotalMilliseconds / duration.TotalMilliseconds);
            double p = easingFunction?.Ease(t) ?? t;
            // With progress 0.25, an offset going from 0 to 100 becomes 25.
            double L(double a, double b) => a + (b - a) * p;
            onMoveAction?.Invoke(new Matrix(L(from.M11, to.M11), L(from.M12, to.M12), L(from.M21, to.M21), L(from.M22, to.M22), L(from.OffsetX, to.OffsetX), L(from.OffsetY, to.OffsetY)));
            // Completion follows the raw time fraction, not the eased value.
            return t >= 1;
        }
    }

    /// <summary>Runs added animations on the render clock and calls each one's completion action when it ends.</summary>
    public class RAnimator
    {
        private readonly List<(RMatrixAnimation Animation, Action Completed)> animations = new();
        private readonly Stopwatch clock = new();

        public void Add(RMatrixAnimation animation, Action action)
        {
            animations.Add((animation, action));
        }

        public void BeginAnimations()
        {
            clock.Restart();
            CompositionTarget.Rendering += OnRendering;
        }

        private void OnRendering(object sender, EventArgs e)
        {
            var elapsed = clock.Elapsed;
            // Iterates a copy, because finished items are removed from the list inside the loop.
            foreach (var item in animations.ToList())
            {
                if (item.Animation.Step(elapsed))
                {
                    animations.Remove(item);
                    item.Completed?.Invoke();
                }
            }
            // After this unsubscribe, a later Add only runs after another BeginAnimations, which
            // also restarts the clock.
            if (animations.Count == 0)
            {
                CompositionTarget.Rendering -= OnRendering;
            }
        }
    }

    /// <summary>Storyboards for the unpin border: fades in over the unpin time while an item is being pinned, fades out when it stops.</summary>
    public static class AdornerAnimationHelper
    {
        public static Storyboard CreateStartAdornerAnimations(ScatterViewItem item, System.Windows.Controls.Border unpinBorder, double unpinTime)
        {
            return Create(unpinBorder, 1, unpinTime);
        }

        public static Storyboard CreateStopAdornerAnimations(ScatterViewItem item, System.Windows.Controls.Border unpinBorder, double unpinTime)
        {
            // The fade-out takes a quarter of the unpin time, so 1000 ms gives 250 ms.
            return Create(unpinBorder, 0, unpinTime / 4);
        }

        private static Storyboard Create(System.Windows.Controls.Border unpinBorder, double to, double ms)
        {
            var storyboard = new Storyboard();
            if (unpinBorder != null)
            {
                // With only a To value, the fade starts from the border's current opacity.
                var fade = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms));
                Storyboard.SetTarget(fade, unpinBorder);
                Storyboard.SetTargetProperty(fade, new System.Windows.PropertyPath(System.Windows.UIElement.OpacityProperty));
                storyboard.Children.Add(fade);
            }
            return storyboard;
        }
    }
}
