/*
 * Lets a touch drag draw a dashed, translucent selection rectangle on the canvas while
 * PaginateActive is true. Touch down clears the previous rectangle and anchors a new one at the
 * contact point. Touch move stretches it between that anchor and the current point. Touch up drops
 * the reference, so later moves stop changing it. The tools view model comes from the Splat
 * locator on load and is read on touch down.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Fennedor.Input;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.ViewModels;
using Splat;

namespace Fennedor.Reactiv.Views
{
    public class PaginationCanvas : Canvas
    {
        private Point startPoint;
        private Rectangle rect;
        private ToolsViewModel tools = null;
        private System.Reactive.Disposables.CompositeDisposable compositeDisposable = new System.Reactive.Disposables.CompositeDisposable();

        public bool PaginateActive { get; private set; } = false;
        public PaginationCanvas()
        {
            this.Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            tools = Splat.Locator.Current.GetService<ToolsViewModel>();
        }

        protected override void OnTouchDown(TouchEventArgs e)
        {
            var args = e.Device.GetEventArgs();
            if (args is null)
            {
                return;
            }

            // Goes on unless the pointer is a pen while FauxPenMode is true, so pen touches in
            // that mode never start a rectangle.
            if ((args.PointerType == Fennedor.Input.NativeMethods.User32.POINTER_INPUT_TYPE.PT_PEN && tools.FauxPenMode) == false)
            {
                if (PaginateActive)
                {
                    e.Handled = true;
                    if (Children.Count > 0)
                    {
                        // Clears the child at index 0 before adding the new one. On an empty
                        // canvas nothing is removed.
                        Children.RemoveAt(0);
                    }
                    var p = e.TouchDevice.GetTouchPoint(this);
                    if (p is null)
                    {
                        return;
                    }
                    startPoint = p.Position;
                    rect = new Rectangle
                    {
                        Stroke = Brushes.LightBlue,
                        StrokeDashArray = new DoubleCollection { 2, 2 },
                        StrokeThickness = 5,
                        Fill = new SolidColorBrush(Color.FromArgb(50, 0, 0, 0))
                    };
                    // The new rectangle has no Width or Height yet, so it shows no area until the
                    // first move sizes it.
                    SetLeft(rect, startPoint.X);
                    SetTop(rect, startPoint.Y);
                    Children.Add(rect);
                }
            }
        }


        protected override void OnTouchMove(TouchEventArgs e)
        {
            if (e.Device.GetEventArgs() is null)
            {
                return;
            }
            if (PaginateActive && rect != null)
            {
                var p = e.TouchDevice.GetTouchPoint(this);
                if (p is null)
                {
                    return;
                }
                var pos = p.Position;

                // Dragging left or up still gives a positive size. For example, a start of
                // (100,50) and a current point of (40,80) give x=40, y=50, w=60 and h=30.
                var x = Math.Min(pos.X, startPoint.X);
                var y = Math.Min(pos.Y, startPoint.Y);

                var w = Math.Max(pos.X, startPoint.X) - x;
                var h = Math.Max(pos.Y, startPoint.Y) - y;

                rect.Width = w;
                rect.Height = h;


                SetLeft(rect, x);
                SetTop(rect, y);
            }
        }

        protected override void OnTouchUp(TouchEventArgs e)
        {
            // Only the reference is cleared. The rectangle stays drawn until the next touch down
            // removes it.
            rect = null;
        }

        /// <summary>
        /// Releases the view model reference and disposes the composite container.
        /// </summary>
        public void Dispose()
        {
            tools = null;
            compositeDisposable.Dispose();
        }
    }
}
