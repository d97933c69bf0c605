/*
 * Lays children out left to right in wrapped rows, then places each row's children according to
 * their horizontal alignment. MeasureOverride and ArrangeOverride walk the children the same way
 * over DesiredSize. A child that would push the running row width past the available width starts
 * a new row. A child wider than the whole width gets a row to itself. ArrangeOverride hands each
 * finished row's child index range and height to ArrangeLine, which sorts the row into left,
 * center and right groups and places them in that order. ArrangeOverride reads the DesiredSize
 * values left by the measure pass, so measuring must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Fennedor.Reactiv.Controls.Views.Controls
{
    public class AlignableWrapPanel : Panel
    {
        public System.Windows.HorizontalAlignment HorizontalContentAlignment
        {
            get { return (System.Windows.HorizontalAlignment)GetValue(HorizontalContentAlignmentProperty); }
            set { SetValue(HorizontalContentAlignmentProperty, value); }
        }

        /// <summary>
        /// Defaults to Left and is read only for children that are not FrameworkElements.
        /// AffectsArrange reruns only arranging, because alignment never changes where rows break.
        /// </summary>
        public static readonly DependencyProperty HorizontalContentAlignmentProperty =
          DependencyProperty.Register("HorizontalContentAlignment",
            typeof(System.Windows.HorizontalAlignment), typeof(AlignableWrapPanel),
          new FrameworkPropertyMetadata(System.Windows.HorizontalAlignment.Left,
            FrameworkPropertyMetadataOptions.AffectsArrange));

        protected override Size MeasureOverride(System.Windows.Size constraint)
        {
            var curLineSize = new System.Windows.Size();
            var panelSize = new System.Windows.Size();

            var children = InternalChildren;
            for (var i = 0; i < children.Count; i++)
            {
                var child = children[i];
                // Each child is measured against the full constraint rather than the width left in
                // the row.
                child.Measure(constraint);
                var sz = child.DesiredSize;

                // Example with width 100 and children of width 40, 50 and 30: 40+50=90 fits,
                // 90+30=120 breaks, giving rows [40,50] and [30], so the panel is 90 wide.
                if (curLineSize.Width + sz.Width > constraint.Width) //need to switch to another line
                {
                    panelSize.Width = Math.Max(curLineSize.Width, panelSize.Width);
                    panelSize.Height += curLineSize.Height;
                    curLineSize = sz;

                    // The oversized child's height is counted at once and the running row is
                    // emptied, so the next child opens a fresh row.
                    if (sz.Width > constraint.Width) // if the element is wider then the constraint - give it a separate line
                    {
                        panelSize.Width = Math.Max(sz.Width, panelSize.Width);
                        panelSize.Height += sz.Height;
                        curLineSize = new System.Windows.Size();
                    }
                }
                else //continue to accumulate a line
                {
                    curLineSize.Width += sz.Width;
                    curLineSize.Height = Math.Max(sz.Height, curLineSize.Height);
                }
            }

            // Closes the last open row; with no children the result is 0 by 0.
            panelSize.Width = Math.Max(curLineSize.Width, panelSize.Width);
            panelSize.Height += curLineSize.Height;
            return panelSize;
        }

        protected override Size ArrangeOverride(System.Windows.Size arrangeBounds)
        {
            var firstInLine = 0;
            var lineSize = new System.Windows.Size();
            var accumulatedHeight = 0.0;

            var children = InternalChildren;
            for (var i = 0; i < children.Count; i++)
            {
                var sz = children[i].DesiredSize;

                if (lineSize.Width + sz.Width > arrangeBounds.Width) //need to switch to another line
                {
                    // The finished row covers children from firstInLine up to, but not including,
                    // i.
                    ArrangeLine(accumulatedHeight, lineSize, arrangeBounds.Width, firstInLine, i);
                    accumulatedHeight += lineSize.Height;
                    lineSize = sz;

                    if (sz.Width > arrangeBounds.Width) // if the element is wider then the constraint - give it a separate line                        
                    {
                        // The oversized child is arranged alone as the range [i, i+1), and
                        // continue skips the firstInLine = i assignment below.
                        ArrangeLine(accumulatedHeight, sz, arrangeBounds.Width, i, i + 1);
                        accumulatedHeight += sz.Height;
                        lineSize = new System.Windows.Size();
                        firstInLine = i + 1;
                        continue;
                    }
                    firstInLine = i;
                }
                else //continue to accumulate a line
                {
                    lineSize.Width += sz.Width;
                    lineSize.Height = Math.Max(sz.Height, lineSize.Height);
                }
            }

            // Skipped when there are no children, or when the last child was oversized and already
            // moved firstInLine past the end.
            if (firstInLine < children.Count)
                ArrangeLine(accumulatedHeight, lineSize,
                  arrangeBounds.Width, firstInLine, children.Count);

            // Claims the whole offered size whatever the content measures.
            return arrangeBounds;
        }

        private void ArrangeLine(double y, System.Windows.Size lineSize, double boundsWidth, int start, int end)
        {
            var children = InternalChildren;
            var panels = new Dictionary<System.Windows.HorizontalAlignment, List<UIElement>>
            {
                {System.Windows.HorizontalAlignment.Left, new List<UIElement>()},
                {System.Windows.HorizontalAlignment.Center, new List<UIElement>()},
                {System.Windows.HorizontalAlignment.Right, new List<UIElement>()}
            };

            for (var i = start; i < end; i++)
            {
                var el = children[i];

                var horizontalAlignment = HorizontalContentAlignment;
                if (el is FrameworkElement fe)
                {
                    horizontalAlignment = fe.HorizontalAlignment;
                }

                // Stretch is placed as Center, and no child is ever widened beyond its
                // DesiredSize.
                if (horizontalAlignment == System.Windows.HorizontalAlignment.Stretch)
                {
                    horizontalAlignment = System.Windows.HorizontalAlignment.Center;
                }

                panels[horizontalAlignment].Add(el);
            }

            // Half of the row's free width; for example, bounds of 200 and a row width of 120 give
            // 40.
            var centerShift = (boundsWidth - lineSize.Width) / 2.0;

            var x = 0.0;
            foreach (var alignment in new[] { System.Windows.HorizontalAlignment.Left, System.Windows.HorizontalAlignment.Center, System.Windows.HorizontalAlignment.Right })
            {
                foreach (var el in panels[alignment])
                {
                    // Every child's slot is its own desired width and the full row height.
                    el.Arrange(new Rect(x, y, el.DesiredSize.Width, lineSize.Height));
                    x += el.DesiredSize.Width;
                }

                // After the left group, x jumps by the half-gap, pushing the center group right.
                // With the 200/120 example and a 30-wide left child, the center group starts at
                // 70.
                x += centerShift;
            }
        }
    }
}
