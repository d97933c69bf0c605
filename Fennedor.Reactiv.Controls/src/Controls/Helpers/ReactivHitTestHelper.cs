/*
 * Finds which direct child of a panel lies under a point. The point is hit-tested against the
 * panel, and the method climbs from the topmost visual hit to its nearest ancestor of type T. That
 * ancestor counts only if it is a direct child of the panel. CheckCanvasChildHit reports whether
 * such a child exists, and GetCanvasChildHit returns it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Fennedor.Reactiv.Controls.Helpers
{
    public class ReactivHitTestHelper
    {
        static public bool CheckCanvasChildHit<T>(Point inputPt, Panel canvas)
        {
            foreach (var child in canvas.Children)
            {
                // The hit test does not depend on child, so in effect the loop asks whether the T
                // ancestor is any one of the panel's children. An empty panel yields false without
                // hit-testing at all.
                HitTestResult result = VisualTreeHelper.HitTest(canvas, inputPt);
                if (result == null)
                    continue;

                DependencyObject dep = (DependencyObject)result.VisualHit;
                // Walk up to the nearest element of type T.
                while (dep != null && !(dep is T))
                {
                    dep = VisualTreeHelper.GetParent(dep);
                }

                if (dep != null && dep == child)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Same search, but returns the matching child cast to T, or default(T) when nothing
        /// matches.
        /// </summary>
        static public T GetCanvasChildHit<T>(Point inputPt, Panel canvas)
        {
            foreach (var child in canvas.Children)
            {
                HitTestResult result = VisualTreeHelper.HitTest(canvas, inputPt);
                if (result == null)
                    continue;

                DependencyObject dep = (DependencyObject)result.VisualHit;
                // Walk up to the nearest element of type T.
                while (dep != null && !(dep is T))
                {
                    dep = VisualTreeHelper.GetParent(dep);
                }

                if (dep != null && dep == child)
                {
                    return (T)child;
                }
            }

            return default;
        }
    }
}
