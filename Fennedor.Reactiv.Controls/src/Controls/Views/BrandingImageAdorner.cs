/*
 * Lets the user move and resize an element placed on a Canvas by dragging it. Four 15×15 corner
 * thumbs change its size and four 7-unit-thick edge thumbs move it. Pressing on the element itself
 * and moving the pointer also moves it, with the moves watched on an ancestor Border named
 * MainBorder. The element is kept inside the canvas, with a 3-unit margin at the right and bottom,
 * and resizing stops at MinWidth/MinHeight. A pointer drag that really shifts the element sets
 * CancelAddBrandingImage on the shared view model, and MainBorder_MouseUp resets it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Documents;
using Splat;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.Controls.Views
{
    public class BrandingImageAdorner : Adorner
    {
        /// <summary>
        /// Where inside the element the press landed, in canvas units, so that moving keeps that
        /// same point under the pointer; set in ChildElement_PreviewMouseDown and read in
        /// MainBorder_PreviewMouseMove.
        /// </summary>
        private double mouseOffsetX;
        private double mouseOffsetY;

        /// <summary>
        /// True from a press on the element until MainBorder sees a preview mouse-up, or the
        /// pointer comes back in with the left button up; pointer moves shift the element only
        /// while it is true.
        /// </summary>
        private bool isDraging = false;

        private double sizeAdornerWidth = 15;
        private double sizeAdornerHeight = 15;

        /// <summary>
        /// Starting length of the edge thumbs; ArrangeOverride replaces it with the element's
        /// desired width or height on every arrange pass.
        /// </summary>
        private double positionAdornerDefaultWidth = StageBackgroundSettingsViewModel.DefaultBrandingImageSize;
        /// <summary>
        /// Thickness of the edge thumbs, and also the gap ArrangeOverride leaves between the
        /// element and the corner thumbs.
        /// </summary>
        private double positionAdornerHeight = 7;

        PlayerSettings settings;

        FrameworkElement childElement;
        Canvas canvas;
        Border mainBorder;
        StageBackgroundSettingsViewModel sbsvm;

        /// <summary>
        /// Holds all eight thumbs, the corners first and then the edges; a thumb not in here is
        /// neither drawn nor hit-tested, because the adorner reports its children through
        /// VisualChildrenCount and GetVisualChild.
        /// </summary>
        VisualCollection visualChildern;

        // Thumbs and adorners
        Thumb topLeft;
        Thumb topRight;
        Thumb bottomLeft;
        Thumb bottomRight;

        Thumb topPositionAdorner;
        Thumb leftPositionAdorner;
        Thumb rightPositionAdorner;
        Thumb bottomPositionAdorner;

        /// <summary>
        /// Needs a FrameworkElement that has a Canvas ancestor and a Border named MainBorder above
        /// it, and needs PlayerSettings and the view model registered in the locator; settings must
        /// be read before any thumb is created, because every thumb takes its accent brush.
        /// </summary>
        public BrandingImageAdorner(UIElement adornedElement) : base(adornedElement)
        {
            visualChildern = new VisualCollection(this);

            childElement = adornedElement as FrameworkElement;

            canvas = childElement.GetVisualAncestor<Canvas>();
            mainBorder = childElement.GetVisualAncestor<Border>("MainBorder");
            settings = Locator.Current.GetService<PlayerSettings>();

            sbsvm = Locator.Current.GetService<StageBackgroundSettingsViewModel>();

            // Create sizing thumbs
            CreateSizeAdorner(ref topLeft);
            // Each corner pairs a horizontal and a vertical resize: the left corners move the left
            // edge (ResizeX), the right corners move only the right edge (ResizeWidth), the top
            // corners use ResizeY and the bottom corners use ResizeHeight.
            topLeft.DragDelta += TopLeft_DragDelta;
            topLeft.MouseEnter += TopLeft_MouseEnter;

            CreateSizeAdorner(ref topRight);
            topRight.DragDelta += TopRight_DragDelta;
            topRight.MouseEnter += TopRight_MouseEnter;

            CreateSizeAdorner(ref bottomLeft);
            bottomLeft.DragDelta += BottomLeft_DragDelta;
            bottomLeft.MouseEnter += BottomLeft_MouseEnter;

            CreateSizeAdorner(ref bottomRight);
            bottomRight.DragDelta += BottomRight_DragDelta;
            bottomRight.MouseEnter += BottomRight_MouseEnter;

            // Create position thumbs
            topPositionAdorner = new Thumb() { 
                Width = positionAdornerDefaultWidth, 
                Height = positionAdornerHeight, 
                Background = settings.AccentColorBrush 
            };

            leftPositionAdorner = new Thumb() { 
                Width = positionAdornerHeight, 
                Height = positionAdornerDefaultWidth, 
                Background = settings.AccentColorBrush 
            };

            rightPositionAdorner = new Thumb() { 
                Width = positionAdornerHeight, 
                Height = positionAdornerDefaultWidth, 
                Background = settings.AccentColorBrush
            };

            bottomPositionAdorner = new Thumb() { 
                Width = positionAdornerDefaultWidth, 
                Height = positionAdornerHeight, 
                Background = settings.AccentColorBrush 
            };

            // All four edge thumbs share one handler, because moving works the same from any side.
            topPositionAdorner.DragDelta += PositionAdorner_DragDelta;
            leftPositionAdorner.DragDelta += PositionAdorner_DragDelta;
            rightPositionAdorner.DragDelta += PositionAdorner_DragDelta;
            bottomPositionAdorner.DragDelta += PositionAdorner_DragDelta;

            topPositionAdorner.MouseEnter += PositionAdorner_MouseEnter;
            leftPositionAdorner.MouseEnter += PositionAdorner_MouseEnter;
            rightPositionAdorner.MouseEnter += PositionAdorner_MouseEnter;
            bottomPositionAdorner.MouseEnter += PositionAdorner_MouseEnter;

            visualChildern.Add(topPositionAdorner);
            visualChildern.Add(leftPositionAdorner);
            visualChildern.Add(rightPositionAdorner);
            visualChildern.Add(bottomPositionAdorner);

            // A press on the element starts a pointer drag; the moves are followed on MainBorder,
            // so the drag goes on while the pointer is anywhere over the border.
            childElement.PreviewMouseDown += ChildElement_PreviewMouseDown;
            childElement.MouseEnter += PositionAdorner_MouseEnter;


            // Preview events tunnel from the ancestor border down, so the border sees each move
            // and release before the element or its children can mark them handled.
            mainBorder.PreviewMouseMove += MainBorder_PreviewMouseMove;
            mainBorder.PreviewMouseUp += MainBorder_PreviewMouseUp;
            mainBorder.MouseUp += MainBorder_MouseUp;
            mainBorder.MouseEnter += MainBorder_MouseEnter;
        }

        /// <summary>
        /// A release outside the border never reaches MainBorder_PreviewMouseUp, so coming back in
        /// with the left button up ends that stale drag.
        /// </summary>
        private void MainBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Released)
            {
                isDraging = false;
            }
        }

        private void MainBorder_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            isDraging = false;
        }

        private void MainBorder_MouseUp(object sender, MouseButtonEventArgs e)
        {
            sbsvm.CancelAddBrandingImage = false;
        }

        /// <summary>
        /// Example: an element at left 100 pressed at canvas x 130 gives an offset of 30; a pointer
        /// at 150 then gives adjustmentX 150 − 100 − 30 = 20, so left becomes 120.
        /// Canvas.GetLeft/GetTop return NaN when unset, so the element needs explicit Canvas
        /// coordinates.
        /// </summary>
        private void MainBorder_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (isDraging)
            {
                double currentTop = Canvas.GetTop(childElement);
                double currentLeft = Canvas.GetLeft(childElement);

                Point mousePosition = e.GetPosition(canvas);

                double adjustmentX = mousePosition.X - currentLeft - mouseOffsetX;
                double adjustmentY = mousePosition.Y - currentTop - mouseOffsetY;

                // Any real shift marks the press as a drag; a press without movement leaves the
                // flag as it was.
                if (Math.Abs(adjustmentX) > 0 || Math.Abs(adjustmentY) > 0)
                {
                    sbsvm.CancelAddBrandingImage = true;
                }

                // The left edge stops at 0 and the right edge at ActualWidth − 3. Example: a
                // canvas 500 wide and an element 80 wide at left 400, with adjustment 30: 400 + 80
                // + 30 = 510 > 497, so the adjustment becomes 500 − 400 − 80 − 3 = 17 and the
                // right edge lands on 497.
                if (currentLeft + adjustmentX < 0)
                {
                    adjustmentX = -currentLeft;
                }
                else if (currentLeft + childElement.Width + adjustmentX > canvas.ActualWidth - 3)
                {
                    adjustmentX = canvas.ActualWidth - currentLeft - childElement.Width - 3;
                }

                if (currentTop + adjustmentY < 0)
                {
                    adjustmentY = -currentTop;
                }
                else if (currentTop + childElement.Height + adjustmentY > canvas.ActualHeight - 3)
                {
                    adjustmentY = canvas.ActualHeight - currentTop - childElement.Height - 3;
                }

                Canvas.SetTop(childElement, currentTop + adjustmentY);
                Canvas.SetLeft(childElement, currentLeft + adjustmentX);
            }
        }

        /// <summary>
        /// Fires for any mouse button, not only the left one.
        /// </summary>
        private void ChildElement_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            double currentTop = Canvas.GetTop(childElement);
            double currentLeft = Canvas.GetLeft(childElement);

            Point mousePosition = e.GetPosition(canvas);

            mouseOffsetX = mousePosition.X - currentLeft;
            mouseOffsetY = mousePosition.Y - currentTop;

            isDraging = true;
        }

        /// <summary>
        /// There are no MouseLeave handlers in this class, so a cursor set here stays until another
        /// thumb or the element is entered.
        /// </summary>
        private void TopLeft_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Cursor = AppInfo.Instance.ResizeTopLeftCursor;
        }

        private void TopRight_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Cursor = AppInfo.Instance.ResizeTopRightCursor;
        }

        private void BottomLeft_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Cursor = AppInfo.Instance.ResizeBtmLeftCursor;
        }

        private void BottomRight_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Cursor = AppInfo.Instance.ResizeBtmRightCursor;
        }

        private void PositionAdorner_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Cursor = AppInfo.Instance.CrossArrowsCursor;
        }

        /// <summary>
        /// The left and top edges move while the right and bottom edges stay fixed; marking the
        /// event handled stops DragDelta from routing further.
        /// </summary>
        private void TopLeft_DragDelta(object sender, DragDeltaEventArgs e)
        {
            ResizeX(e.HorizontalChange);
            ResizeY(e.VerticalChange);
            e.Handled = true;
        }

        private void TopRight_DragDelta(object sender, DragDeltaEventArgs e)
        {
            ResizeWidth(e.HorizontalChange);
            ResizeY(e.VerticalChange);
            e.Handled = true;
        }

        private void BottomLeft_DragDelta(object sender, DragDeltaEventArgs e)
        {
            ResizeX(e.HorizontalChange);
            ResizeHeight(e.VerticalChange);
            e.Handled = true;
        }

        private void BottomRight_DragDelta(object sender, DragDeltaEventArgs e)
        {
            ResizeWidth(e.HorizontalChange);
            ResizeHeight(e.VerticalChange);
            e.Handled = true;
        }

        /// <summary>
        /// Uses the same clamping as MainBorder_PreviewMouseMove but leaves isDraging and
        /// CancelAddBrandingImage untouched. Example: left 5 with a horizontal change of −12 gives
        /// 5 − 12 &lt; 0, so the change becomes −5 and left ends at 0.
        /// </summary>
        private void PositionAdorner_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double currentTop = Canvas.GetTop(childElement);
            double currentLeft = Canvas.GetLeft(childElement);

            double verticalChange = e.VerticalChange;
            double horizontalChange = e.HorizontalChange;

            if (currentLeft + horizontalChange < 0)
            {
                horizontalChange = -currentLeft;
            }
            else if (currentLeft + childElement.Width + horizontalChange > canvas.ActualWidth - 3)
            {
                horizontalChange = canvas.ActualWidth - currentLeft - childElement.Width - 3;
            }

            if (currentTop + verticalChange < 0)
            {
                verticalChange = -currentTop;
            }
            else if (currentTop + childElement.Height + verticalChange > canvas.ActualHeight - 3)
            {
                verticalChange = canvas.ActualHeight - currentTop - childElement.Height - 3;
            }

            Canvas.SetTop(childElement, currentTop + verticalChange);
            Canvas.SetLeft(childElement, currentLeft + horizontalChange);
        }

        /// <summary>
        /// Width and Height stay NaN until they are set, and the move and resize code compares them
        /// and subtracts from them, so they are pinned to the desired size here.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            Rect adornedElementRect = new Rect(AdornedElement.DesiredSize);

            if (double.IsNaN(childElement.Width))
            {
                childElement.Width = adornedElementRect.Width;
            }

            if (double.IsNaN(childElement.Height))
            {
                childElement.Height = adornedElementRect.Height;
            }
        }

        /// <summary>
        /// Passed by ref so the new thumb is stored straight into the corner field that the caller
        /// then wires up.
        /// </summary>
        private void CreateSizeAdorner(ref Thumb dragAdorner)
        {
            dragAdorner = new Thumb()
            {
                Width = sizeAdornerWidth,
                Height = sizeAdornerHeight,
                Background = settings.AccentColorBrush
            };

            visualChildern.Add(dragAdorner);
        }

        /// <summary>
        /// Left grows by the adjustment and Width shrinks by the same amount, so the right edge
        /// stays put. The Min keeps Width at or above MinWidth. Example: ActualWidth 100, MinWidth
        /// 20 and a change of 90 give an adjustment of 80, so Left goes from 50 to 130 and Width
        /// from 100 to 20. When growing, the left edge stops at 0.
        /// </summary>
        private void ResizeX(double horizontalChange)
        {
            double currentLeft = Canvas.GetLeft(childElement);
            double adjustment = Math.Min(horizontalChange, childElement.ActualWidth - childElement.MinWidth);

            if (currentLeft + adjustment < 0)
            {
                adjustment = -currentLeft;
            }

            Canvas.SetLeft(childElement, currentLeft + adjustment);
            childElement.Width -= adjustment;
        }

        /// <summary>
        /// Works as ResizeX does, but for the top edge, bounded by MinHeight and the canvas top.
        /// </summary>
        private void ResizeY(double verticalChange)
        {
            double currentTop = Canvas.GetTop(childElement);
            double adjustment = Math.Min(verticalChange, childElement.ActualHeight - childElement.MinHeight);

            if (currentTop + adjustment < 0)
            {
                adjustment = -currentTop;
            }

            Canvas.SetTop(childElement, currentTop + adjustment);
            childElement.Height -= adjustment;
        }

        /// <summary>
        /// The sign is flipped, so a drag to the right makes a negative adjustment that grows
        /// Width. Example: canvas 500, Left 400, Width 90 and a change of +20: an adjustment of −20
        /// would put the right edge at 510 &gt; 497, so it becomes −500 + 400 + 90 + 3 = −7 and
        /// Width ends at 97.
        /// </summary>
        private void ResizeWidth(double horizontalChange)
        {
            double currentLeft = Canvas.GetLeft(childElement);
            double adjustment = Math.Min(-horizontalChange, childElement.ActualWidth - childElement.MinWidth);

            if (currentLeft + childElement.Width - adjustment > canvas.ActualWidth - 3)
            {
                adjustment = -canvas.ActualWidth + currentLeft + childElement.Width + 3;
            }

            childElement.Width -= adjustment;
        }

        /// <summary>
        /// Works as ResizeWidth does, but for the bottom edge, bounded by MinHeight and
        /// ActualHeight − 3.
        /// </summary>
        private void ResizeHeight(double verticalChange)
        {
            double currentTop = Canvas.GetTop(childElement);
            double adjustment = Math.Min(-verticalChange, childElement.ActualHeight - childElement.MinHeight);

            if (currentTop + childElement.Height - adjustment > canvas.ActualHeight - 3)
            {
                adjustment = -canvas.ActualHeight + currentTop + childElement.Height + 3;
            }
            childElement.Height -= adjustment;
        }

        protected override int VisualChildrenCount => visualChildern.Count;


        /// <summary>
        /// Arrange slots use the adorner's own desired size, and a thumb with a fixed Width and
        /// Height is centred in a larger slot. Shifting each corner slot by half its size puts the
        /// slot's centre 7.5 + 7 = 14.5 outside the element, so the 15-unit thumb spans from 7 to
        /// 22 outside, just beyond the edge thumbs.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            base.ArrangeOverride(finalSize);

            double desiredWidth = AdornedElement.DesiredSize.Width;
            double desiredHeight = AdornedElement.DesiredSize.Height;
            double width = DesiredSize.Width;
            double height = DesiredSize.Height;

            topPositionAdorner.Width = bottomPositionAdorner.Width = desiredWidth;
            leftPositionAdorner.Height = rightPositionAdorner.Height = desiredHeight;

            topPositionAdorner.Arrange(new Rect(0, -positionAdornerHeight, width, positionAdornerHeight));
            leftPositionAdorner.Arrange(new Rect(-positionAdornerHeight, 0, positionAdornerHeight, height));
            rightPositionAdorner.Arrange(new Rect(desiredWidth, 0, positionAdornerHeight, height));
            bottomPositionAdorner.Arrange(new Rect(0, desiredHeight, width, positionAdornerHeight));

            topLeft.Arrange(new Rect(-width / 2 - sizeAdornerWidth / 2 - positionAdornerHeight, 
                -height / 2 - sizeAdornerHeight / 2 - positionAdornerHeight, width, height));

            topRight.Arrange(new Rect(desiredWidth - width / 2 + sizeAdornerWidth / 2 + positionAdornerHeight,
                -height / 2 - sizeAdornerHeight / 2 - positionAdornerHeight, width, height));

            bottomLeft.Arrange(new Rect(-width / 2 - sizeAdornerWidth / 2 - positionAdornerHeight,
                desiredHeight - height / 2 + sizeAdornerHeight / 2 + positionAdornerHeight, width, height));

            bottomRight.Arrange(new Rect(desiredWidth - width / 2 + sizeAdornerWidth / 2 + positionAdornerHeight,
                desiredHeight - height / 2 + sizeAdornerHeight / 2 + positionAdornerHeight, width, height));

            return finalSize;
        }

        /// <summary>
        /// The index follows the order of adding: the corners are 0–3 and the edges 4–7.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            return visualChildern[index];
        }
    }
}
