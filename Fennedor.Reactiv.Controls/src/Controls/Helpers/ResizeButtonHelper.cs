/*
 * Static helpers for an adorner's resize handles. They size and offset the handles against the
 * container's scale and pick each handle's cursor from the rotation. They also turn a manipulation
 * delta on a handle into a single resize amount, and give the fixed anchor point opposite the
 * dragged handle. Cursors come from AppInfo.Instance, whose ResizeRotatedCursors is treated as a
 * ring of eight entries indexed in 45° steps. The UI scale comes from the PlayerSettings service
 * found through the Splat locator.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using Splat;
using Fennedor.Reactiv.Views;

namespace Fennedor.Reactiv.Controls.Helpers
{
    static public class ResizeButtonHelper
    {
        /// <summary>
        /// Size thresholds, each 100 by default. They are public static fields, so any caller can
        /// change them at run time.
        /// </summary>
        static public double MINIMUMSTROKESIZE = 100;
        static public double MINIMUMCLOSEDLOOPSIZE = 100;
        static public double MINIMUMPAGINATIONPAGESIZE = 100;

        /// <summary>
        /// Unscaled handle edge length. CounterScaleResizeButtons multiplies it by the UI scale and
        /// divides it by the container scale.
        /// </summary>
        static public readonly double RESZIEBUTTONBASESIZE = 50;
        /// <summary>
        /// Sets every supplied handle to the same square size and a negative margin, so the handles
        /// sit outside the element's edges.
        /// </summary>
        static public void CounterScaleResizeButtons(FrameworkElement topLeftResizeButton, FrameworkElement topRightResizeButton,
             FrameworkElement bottomLeftResizeButton, FrameworkElement bottomRightResizeButton, double scaleFactor, double marginScale = 1.0,
            FrameworkElement centerLeftResizeButton = null, FrameworkElement centerRightResizeButton = null, FrameworkElement centerTopResizeButton = null, FrameworkElement centerBottomResizeButton = null)
        {
            // If any corner handle is missing, nothing is changed, not even the edge handles that
            // were supplied.
            if (topLeftResizeButton == null || topRightResizeButton == null || bottomLeftResizeButton == null || bottomRightResizeButton == null)
                return;

            // The settings are resolved on each call, so a changed UI scale takes effect the next
            // time this runs.
            PlayerSettings playerSettings = Locator.Current.GetService<PlayerSettings>();
            // Example: with UIScaleFactor 1.5 and scaleFactor 3, the size is 50 × 1.5 / 3 = 25.
            // Drawn inside a container scaled by 3, the handle appears as 75, which is 50 × 1.5.
            double newWidthHeight = RESZIEBUTTONBASESIZE * playerSettings.UIScaleFactor / scaleFactor;
            topLeftResizeButton.Width = newWidthHeight;
            topLeftResizeButton.Height = newWidthHeight;
            // The margin is the negative handle width times marginScale. A width of 25 with
            // marginScale 1 gives -25, which moves the handle fully outward on the sides it
            // touches; a marginScale of 0.5 leaves it half inside.
            double marginVal = -1 * topLeftResizeButton.Width * marginScale;
            topLeftResizeButton.Margin = new Thickness(marginVal, marginVal, 0, 0);


            // Each corner gets the negative margin on the two sides where it sits, mirroring the
            // top-left setup.
            bottomLeftResizeButton.Width = newWidthHeight;
            bottomLeftResizeButton.Height = newWidthHeight;
            bottomLeftResizeButton.Margin = new Thickness(marginVal, 0, 0, marginVal);

            topRightResizeButton.Width = newWidthHeight;
            topRightResizeButton.Height = newWidthHeight;
            topRightResizeButton.Margin = new Thickness(0, marginVal, marginVal, 0);

            bottomRightResizeButton.Width = newWidthHeight;
            bottomRightResizeButton.Height = newWidthHeight;
            bottomRightResizeButton.Margin = new Thickness(0, 0, marginVal, marginVal);

            // The left, right and bottom edge handles are sized only when all three are supplied.
            // The top handle is handled on its own below.
            if (centerLeftResizeButton != null && centerRightResizeButton != null && centerBottomResizeButton != null)
            {
                centerLeftResizeButton.Width = newWidthHeight;
                centerLeftResizeButton.Height = newWidthHeight;
                centerLeftResizeButton.Margin = new Thickness(marginVal, 0, 0, 0);

                centerRightResizeButton.Width = newWidthHeight;
                centerRightResizeButton.Height = newWidthHeight;
                centerRightResizeButton.Margin = new Thickness(0, 0, marginVal, 0);

                centerBottomResizeButton.Width = newWidthHeight;
                centerBottomResizeButton.Height = newWidthHeight;
                centerBottomResizeButton.Margin = new Thickness(0, 0, 0, marginVal);
            }

            if (centerTopResizeButton != null)
            {
                centerTopResizeButton.Width = newWidthHeight;
                centerTopResizeButton.Height = newWidthHeight;
                centerTopResizeButton.Margin = new Thickness(0, marginVal, 0, 0);
            }
        }

        /// <summary>
        /// Assigns cursors from a rotation in degrees. Returns -1 when a corner handle is missing,
        /// 0 for the 0–45° band, and otherwise the ring index used for the top-left handle.
        /// </summary>
        static public int SetResizeButtonCursors(FrameworkElement topLeftResizeButton, FrameworkElement topRightResizeButton, 
            FrameworkElement bottomLeftResizeButton, FrameworkElement bottomRightResizeButton, 
            FrameworkElement CenterLeftResizeButton = null, FrameworkElement CenterRightResizeButton = null, 
            FrameworkElement CenterTopResizeButton = null, FrameworkElement CenterBottomResizeButton = null,
            double rotation = 0
            )
        {
            if (topLeftResizeButton == null || topRightResizeButton == null || bottomLeftResizeButton == null || bottomRightResizeButton == null)
                return -1;

            // Rounding decides the band at the boundary. For example, 45.4 becomes 45 and uses the
            // fixed cursors, while 45.6 becomes 46 and goes through the ring calculation.
            rotation = Math.Round(rotation);
            // In this band each corner gets its dedicated cursor, and the edge handles use the
            // fixed ring entries 7, 3, 5 and 1.
            if (rotation >= 0 && rotation <= 45)
            {
                topLeftResizeButton.Cursor = AppInfo.Instance.ResizeTopLeftCursor;
                bottomLeftResizeButton.Cursor = AppInfo.Instance.ResizeBtmLeftCursor;
                topRightResizeButton.Cursor = AppInfo.Instance.ResizeTopRightCursor;
                bottomRightResizeButton.Cursor = AppInfo.Instance.ResizeBtmRightCursor;

                if (CenterLeftResizeButton != null && CenterRightResizeButton != null && CenterBottomResizeButton != null)
                {
                    CenterLeftResizeButton.Cursor = AppInfo.Instance.ResizeRotatedCursors[7];
                    CenterRightResizeButton.Cursor = AppInfo.Instance.ResizeRotatedCursors[3];
                    CenterBottomResizeButton.Cursor = AppInfo.Instance.ResizeRotatedCursors[5];
                }

                if (CenterTopResizeButton != null)
                    CenterTopResizeButton.Cursor = AppInfo.Instance.ResizeRotatedCursors[1];

                return 0;
            }


            // Adding 360 × (floor(|r| / 360) + 1) lifts any negative rotation above zero while
            // keeping the same angle modulo 360. For example, -30 becomes 330, and 100 becomes
            // 460.
            int delta = (int)(Math.Abs(rotation) / 360.0) + 1;
            rotation += 360 * delta; ;
            // Integer division into eight 45° sectors. For example, 330 gives 7.33, truncated to
            // 7, and 460 % 360 = 100 gives 2.
            int targetResizeBtnIndex = (int)((rotation % 360d) / 45d);


            int indexTopLeftBtn = 0;
                indexTopLeftBtn = targetResizeBtnIndex;

            if (indexTopLeftBtn < 0)
                indexTopLeftBtn = 0;


            // Every other handle's cursor is the top-left index shifted by a fixed offset for that
            // handle, wrapped around the ring.
            int indexTopRightBtn = GetRotatedIndex(ResizeButtonDownState.topRightAdornerIsDown, indexTopLeftBtn);
            int indexBtmRightBtn = GetRotatedIndex(ResizeButtonDownState.bottomRightAdornerIsDown, indexTopLeftBtn);
            int indexBtmLeftBtn = GetRotatedIndex(ResizeButtonDownState.bottomLeftAdornerIsDown, indexTopLeftBtn);

            // Indices range from 0 to 7, so ResizeRotatedCursors needs at least eight entries.
            topLeftResizeButton.Cursor = AppInfo.Instance.ResizeRotatedCursors[indexTopLeftBtn];
            topRightResizeButton.Cursor = AppInfo.Instance.ResizeRotatedCursors[indexTopRightBtn];
            bottomRightResizeButton.Cursor = AppInfo.Instance.ResizeRotatedCursors[indexBtmRightBtn];
            bottomLeftResizeButton.Cursor = AppInfo.Instance.ResizeRotatedCursors[indexBtmLeftBtn];

            if(CenterLeftResizeButton != null && CenterRightResizeButton != null && CenterBottomResizeButton != null)
            {
                int indexCenterLeftBtn = GetRotatedIndex(ResizeButtonDownState.centerLeftAdornerIsDown, indexTopLeftBtn);
                int indexCenterRightBtn = GetRotatedIndex(ResizeButtonDownState.centerRightAdornerIsDown, indexTopLeftBtn);
                int indexCenterBottomBtn = GetRotatedIndex(ResizeButtonDownState.centerBottomAdornerIsDown, indexTopLeftBtn);

                CenterLeftResizeButton.Cursor = AppInfo.Instance.ResizeRotatedCursors[indexCenterLeftBtn];
                CenterRightResizeButton.Cursor = AppInfo.Instance.ResizeRotatedCursors[indexCenterRightBtn];
                CenterBottomResizeButton.Cursor = AppInfo.Instance.ResizeRotatedCursors[indexCenterBottomBtn];
            }

            if(CenterTopResizeButton != null)
            {
                int indexCenterTopBtn = GetRotatedIndex(ResizeButtonDownState.centerTopAdornerIsDown, indexTopLeftBtn);
                CenterTopResizeButton.Cursor = AppInfo.Instance.ResizeRotatedCursors[indexCenterTopBtn];
            }

                return indexTopLeftBtn;
        }

        /// <summary>
        /// Adds the fixed ring offset for the given handle to the top-left index and wraps the
        /// result to 0–7. For example, a top-left index of 7 with the bottom-right handle gives (7
        /// + 4) % 8 = 3.
        /// </summary>
        static public int GetRotatedIndex(ResizeButtonDownState downState,  int topLeftResizeBtnIndex)
        {
            int index = topLeftResizeBtnIndex;

            switch (downState)
            {
                // None returns before the wrap below, so its input comes back unchanged. States
                // with no listed offset fall to default and are only wrapped.
                case ResizeButtonDownState.None:
                    return index;
                case ResizeButtonDownState.topRightAdornerIsDown:
                    index += 2;
                    break;
                case ResizeButtonDownState.bottomRightAdornerIsDown:
                    index += 4;
                    break;
                case ResizeButtonDownState.bottomLeftAdornerIsDown:
                    index += 6;
                    break;
                case ResizeButtonDownState.centerLeftAdornerIsDown:
                    index += 3;
                    break;
                case ResizeButtonDownState.centerRightAdornerIsDown:
                    index += 7;
                    break;
                case ResizeButtonDownState.centerTopAdornerIsDown:
                    index += 1;
                    break;
                case ResizeButtonDownState.centerBottomAdornerIsDown:
                    index += 5;
                    break;
                default:
                    break;
            }

            index = index % 8;
            return index;
        }

        /// <summary>
        /// Reduces a two-axis drag to one signed resize amount. For each corner the signs make a
        /// drag away from that corner positive, and None is treated like the top-left corner.
        /// Example: bottom-right with X = 10, Y = 6 and scaleFactor 2 gives (10 + 6) / 2 = 8.
        /// Unlisted states return 0.
        /// </summary>
        static public double GetResizeTranslation(ManipulationDeltaEventArgs e, ResizeButtonDownState downState, double scaleFactor)
        {
            double result = 0;
            switch (downState)
            {
                case ResizeButtonDownState.None:
                    result = - e.DeltaManipulation.Translation.X - e.DeltaManipulation.Translation.Y;
                    break;
                case ResizeButtonDownState.bottomRightAdornerIsDown:
                    result = e.DeltaManipulation.Translation.X + e.DeltaManipulation.Translation.Y;
                    break;
                case ResizeButtonDownState.topRightAdornerIsDown:
                    result = e.DeltaManipulation.Translation.X - e.DeltaManipulation.Translation.Y;
                    break;
                case ResizeButtonDownState.bottomLeftAdornerIsDown:
                    result = -e.DeltaManipulation.Translation.X + e.DeltaManipulation.Translation.Y;
                    break;
                case ResizeButtonDownState.centerLeftAdornerIsDown:
                    result = -e.DeltaManipulation.Translation.X + e.DeltaManipulation.Translation.Y;
                    break;
                case ResizeButtonDownState.centerRightAdornerIsDown:
                    result = e.DeltaManipulation.Translation.X + e.DeltaManipulation.Translation.Y;
                    break;
                case ResizeButtonDownState.centerTopAdornerIsDown:
                    result = e.DeltaManipulation.Translation.X - e.DeltaManipulation.Translation.Y;
                    break;
                case ResizeButtonDownState.centerBottomAdornerIsDown:
                    result = e.DeltaManipulation.Translation.X + e.DeltaManipulation.Translation.Y;
                    break;
                default:
                    break;
            }

            return result / scaleFactor;
        }

        /// <summary>
        /// Returns the anchor that stays fixed while a handle is dragged, which is the point of the
        /// stroke bounds opposite that handle. None is treated as top-left, so its anchor is the
        /// bottom-right corner.
        /// </summary>
        static public Point GetAdornerStrokeCenterPoint(StrokeCollection strokes, ResizeButtonDownState downState)
        {
            // Null strokes give (0,0), the same result as a handle with no mapping.
            if (strokes == null)
                return new Point(0, 0);

            var strokesBounds = strokes.GetBounds();
            Point origin;
            switch (downState)
            {
                case ResizeButtonDownState.None:
                    origin = strokesBounds.BottomRight;
                    break;
                case ResizeButtonDownState.bottomLeftAdornerIsDown:
                    origin = strokesBounds.TopRight;
                    break;
                case ResizeButtonDownState.topRightAdornerIsDown:
                    origin = strokesBounds.BottomLeft;
                    break;
                case ResizeButtonDownState.bottomRightAdornerIsDown:
                    origin = strokesBounds.TopLeft;
                    break;
                case ResizeButtonDownState.centerLeftAdornerIsDown:
                    origin = new System.Windows.Point(0, 0);;
                    // make it from center
                    origin = strokesBounds.BottomRight;
                    // Half the height up from the bottom-right corner is the midpoint of the right
                    // edge. For example, bounds (0,0,100,40) give (100,20).
                    origin.Y -= strokesBounds.Height * 0.5;
                    break;
                case ResizeButtonDownState.centerRightAdornerIsDown:
                    origin = new System.Windows.Point(0, 0); ;
                    // make it from center
                    origin = strokesBounds.BottomLeft;
                    // Likewise, half the height up from the bottom-left corner is the midpoint of
                    // the left edge.
                    origin.Y -= strokesBounds.Height * 0.5;
                    break;
                // The top and bottom edge handles have no case here, so they get (0,0).
                default:
                    origin = new Point(0, 0);
                    break;
            }
            return origin;
        }

        /// <summary>
        /// Page version of the anchor lookup. It uses the same corner mapping on the rectangle
        /// returned by the page's GetBounds. There are no edge-handle cases, so those handles and a
        /// null page give (0,0).
        /// </summary>
        static public Point GetAdornerPageCenterPoint(PageView page, ResizeButtonDownState downState)
        {
            if (page == null)
                return new Point(0, 0);

            var pageBounds = page.GetBounds();
            Point origin;
            switch (downState)
            {
                case ResizeButtonDownState.None:
                    origin = pageBounds.BottomRight;
                    break;
                case ResizeButtonDownState.bottomLeftAdornerIsDown:
                    origin = pageBounds.TopRight;
                    break;
                case ResizeButtonDownState.topRightAdornerIsDown:
                    origin = pageBounds.BottomLeft;
                    break;
                case ResizeButtonDownState.bottomRightAdornerIsDown:
                    origin = pageBounds.TopLeft;
                    break;
                default:
                    origin = new Point(0, 0);
                    break;
            }
            return origin;
        }
    }
}
