using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Fennedor.Helpers
{
    /// <summary>
    /// Visual tree, input and small math helpers of the app's views.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// The nearest parent of type T (visual parent, or logical parent where there is no visual
        /// one, as for content elements); null when there is none.
        /// </summary>
        public static T FindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            var current = GetParent(child);
            while (current != null)
            {
                if (current is T found)
                    return found;
                current = GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// The nearest visual ancestor of type T, and when <paramref name="name"/> is given, the
        /// nearest one with that Name; null when there is none.
        /// </summary>
        public static T GetVisualAncestor<T>(this DependencyObject element, string name = null) where T : class
        {
            var current = GetParent(element);
            while (current != null)
            {
                if (current is T found && (name == null || (current is FrameworkElement fe && fe.Name == name)))
                    return found;
                current = GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// The DataContext of the nearest visual ancestor whose DataContext is a T.
        /// </summary>
        public static T GetViewModelFromVisualAncestor<T>(this DependencyObject element) where T : class
        {
            var current = GetParent(element);
            while (current != null)
            {
                if (current is FrameworkElement fe && fe.DataContext is T vm)
                    return vm;
                current = GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// The element's bounds in the coordinates of <paramref name="relativeTo"/>.
        /// </summary>
        public static Rect BoundsRelativeTo(this UIElement element, Visual relativeTo)
        {
            return element.TransformToVisual(relativeTo).TransformBounds(new Rect(element.RenderSize));
        }

        /// <summary>
        /// <paramref name="count"/> values going evenly from <paramref name="from"/> to
        /// <paramref name="to"/>, both included (a single value is <paramref name="to"/>).
        /// </summary>
        public static float[] LerpArray(float from, float to, int count)
        {
            var result = new float[Math.Max(count, 0)];
            for (int i = 0; i < result.Length; i++)
            {
                float t = result.Length == 1 ? 1f : (float)i / (result.Length - 1);
                result[i] = from + (to - from) * t;
            }
            return result;
        }

        /// <summary>
        /// True when <paramref name="key"/> is the only key held down.
        /// </summary>
        public static bool IsOnlyKeyDown(Key key)
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k == Key.None || k == key)
                    continue;
                if (Keyboard.IsKeyDown(k))
                    return false;
            }
            return Keyboard.IsKeyDown(key);
        }

        /// <summary>
        /// Waits while the element is pressed (touch, stylus or mouse): true when the press is
        /// still held after <paramref name="duration"/>, false as soon as it is released.
        /// </summary>
        public static Task<bool> TouchHold(FrameworkElement element, TimeSpan duration) => Hold(element, duration, false);

        /// <summary>
        /// As TouchHold, but leaving the element also ends the hold with false.
        /// </summary>
        public static Task<bool> TouchHoldWithTouchLeave(FrameworkElement element, TimeSpan duration) => Hold(element, duration, true);

        private static Task<bool> Hold(FrameworkElement element, TimeSpan duration, bool endOnLeave)
        {
            if (element == null)
                return Task.FromResult(false);

            var tcs = new TaskCompletionSource<bool>();
            var timer = new DispatcherTimer(DispatcherPriority.Input, element.Dispatcher) { Interval = duration };

            void Released(object sender, EventArgs e) => Finish(false);
            void Elapsed(object sender, EventArgs e) => Finish(true);

            void Finish(bool held)
            {
                timer.Stop();
                timer.Tick -= Elapsed;
                element.PreviewTouchUp -= Released;
                element.PreviewStylusUp -= Released;
                element.PreviewMouseUp -= Released;
                if (endOnLeave)
                {
                    element.TouchLeave -= Released;
                    element.StylusLeave -= Released;
                    element.MouseLeave -= Released;
                }
                tcs.TrySetResult(held);
            }

            element.PreviewTouchUp += Released;
            element.PreviewStylusUp += Released;
            element.PreviewMouseUp += Released;
            if (endOnLeave)
            {
                element.TouchLeave += Released;
                element.StylusLeave += Released;
                element.MouseLeave += Released;
            }
            timer.Tick += Elapsed;
            timer.Start();
            return tcs.Task;
        }

        private static DependencyObject GetParent(DependencyObject child)
        {
            if (child == null)
                return null;
            if (child is Visual || child is System.Windows.Media.Media3D.Visual3D)
            {
                var parent = VisualTreeHelper.GetParent(child);
                if (parent != null)
                    return parent;
            }
            return LogicalTreeHelper.GetParent(child);
        }
    }
}
