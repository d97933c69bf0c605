/*
 * A slider whose value jumps straight to the pointer position when pressed and follows it while
 * dragging, rather than moving only through its thumb. Pressing captures the mouse or stylus, and
 * each move under capture converts the pointer position on the template's track into a value.
 * Release applies a final value and drops capture. Mouse events raised for touch or stylus input
 * are ignored, so only the stylus handlers act on them, and when UseTickFrequency is set, values
 * snap to multiples of TickFrequency.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Fennedor.Input;

namespace Fennedor.Controls
{
    public class FennedorSlider : Slider
    {
        #region Fields

        /// <summary>
        /// Defaults to false, leaving dragged values unsnapped.
        /// </summary>
        public static readonly DependencyProperty UseTickFrequencyProperty = DependencyProperty.Register(nameof(UseTickFrequency), typeof(bool), typeof(FennedorSlider), new PropertyMetadata(false));

        private Track track;

        #endregion Fields

        #region Constructors

        public FennedorSlider()
        {
        }

        #endregion Constructors

        #region Properties

        public bool UseTickFrequency
        {
            get { return (bool)this.GetValue(UseTickFrequencyProperty); }
            set { this.SetValue(UseTickFrequencyProperty, value); }
        }

        #endregion Properties

        #region Methods

        public override void OnApplyTemplate()
        {
            // FindResource throws when no resource with this key is in scope; the style it finds
            // replaces any style set on the slider.
            var style = this.FindResource("MaterialDesignDiscreteSlider") as Style;
            this.Style = style;
            // The track maps pointer positions to values, so UpdateValueFromPoint depends on this
            // having found PART_Track.
            this.track = this.Template.FindName("PART_Track", this) as Track;
        }

        private void UpdateValueFromPoint(Point position)
        {
            double value = this.track.ValueFromPoint(position);
            // Example: TickFrequency 5 and a raw 12.6 give 12.6/5 = 2.52, rounded to 3, so 15; a
            // raw 12.5 gives 2.5, which Math.Round takes to the even 2, so 10. Frequencies at or
            // below double.Epsilon skip snapping, avoiding division by zero.
            if (this.UseTickFrequency && this.TickFrequency > double.Epsilon)
            {
                // set the value at the nearest tick
                value = Math.Round(value / this.TickFrequency) * this.TickFrequency;
            }
            this.Value = value;
        }

        #region StylusDevice events

        protected override void OnPreviewStylusDown(StylusDownEventArgs e)
        {
            // event mast be handled, because Track.IsDraggingThumb should be false when slider is used without thumb
            e.Handled = true;
            this.CaptureStylus();
        }

        protected override void OnPreviewStylusMove(StylusEventArgs e)
        {
            if (this.IsStylusCaptured)
            {
                this.UpdateValueFromPoint(e.GetPosition(this.track));
                e.Handled = true;
            }
        }

        protected override void OnPreviewStylusUp(StylusEventArgs e)
        {
            if (this.IsStylusCaptured)
            {
                this.UpdateValueFromPoint(e.GetPosition(this.track));
                this.ReleaseStylusCapture();
            }
        }

        #endregion StylusDevice events

        #region Mouse events

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            // Mouse events promoted from touch or stylus are left to the stylus handlers, which
            // already captured the stylus.
            if (InputHelpers.IsTouch(e.StylusDevice) || InputHelpers.IsStylus(e.StylusDevice))
            {
                return;
            }

            // event mast be handled, because Track.IsDraggingThumb should be false when slider is used without thumb
            e.Handled = true;
            this.CaptureMouse();
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            if (InputHelpers.IsTouch(e.StylusDevice) || InputHelpers.IsStylus(e.StylusDevice))
            {
                return;
            }

            if (this.IsMouseCaptured)
            {
                this.UpdateValueFromPoint(e.GetPosition(this.track));
                e.Handled = true;
            }
        }

        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            if (InputHelpers.IsTouch(e.StylusDevice) || InputHelpers.IsStylus(e.StylusDevice))
            {
                return;
            }

            if (this.IsMouseCaptured)
            {
                this.UpdateValueFromPoint(e.GetPosition(this.track));
                e.Handled = true;
                this.ReleaseMouseCapture();
            }
        }

        #endregion Mouse events

        #endregion Methods
    }
}
