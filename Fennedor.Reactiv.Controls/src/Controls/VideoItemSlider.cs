/*
 * A WPF slider that moves its value to wherever the pointer is over its track, driven by stylus or
 * mouse. A press captures the device, and later moves and the release recompute Value from the
 * pointer's position over the template's track. Each update raises SliderPositionChanged with the
 * new value. Mouse handlers ignore events that come from touch or stylus devices.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Fennedor.Reactiv.ViewModels;
using Splat;
using Fennedor.Input;

namespace Fennedor.Reactiv.Controls
{
    public class VideoItemSlider : System.Windows.Controls.Slider
    {
        /// <summary>
        /// Raised only from UpdateValueFromPoint, so setting Value in code does not fire it.
        /// </summary>
        public event EventHandler<double> SliderPositionChanged;
        private Track Track { get; set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // If the template has no PART_Track, Track stays null and every pointer handler skips
            // value updates.
            Track = GetTemplateChild("PART_Track") as Track;
        }

        private void RaiseSliderPositionChanged()
        {
            SliderPositionChanged?.Invoke(this, Value);
        }

        private void UpdateValueFromPoint(Point position)
        {
            if (Track == null) return;
            var newValue = Track.ValueFromPoint(position);
            // With TickFrequency 5 and a raw value of 12.6, 12.6 / 5 = 2.52 rounds to 3, giving
            // 15. The epsilon check stops a division by a zero frequency.
            if (IsSnapToTickEnabled && TickFrequency > double.Epsilon)
                newValue = Math.Round(newValue / TickFrequency) * TickFrequency;
            Value = newValue;
            RaiseSliderPositionChanged();
        }

        protected override void OnPreviewStylusDown( System.Windows.Input.StylusDownEventArgs e)
        {
            if (Track == null) return;

            // Returning here leaves the event unhandled and uncaptured, so it keeps routing.
            if (AppInfo.Instance.CurrentApp == AppID.ReactiV)
            {
                if (InputHelpers.IsStylus(e.StylusDevice))
                    return;

                if (Locator.Current.GetService<ToolsViewModel>().FauxPenMode)
                    return;
            }


            UpdateValueFromPoint(e.GetPosition(Track));

            e.Handled = true;
            // Capture keeps move and up events arriving even after the stylus leaves the slider.
            CaptureStylus();
        }

        protected override void OnPreviewStylusMove( StylusEventArgs e)
        {
            if (IsStylusCaptured)
            {
                if (Track != null)
                { 
                    UpdateValueFromPoint(e.GetPosition(Track));
                }
                e.Handled = true;
            }
        }

        protected override void OnPreviewStylusUp(StylusEventArgs e)
        {
            if (IsStylusCaptured)
            {
                if (Track != null)
                {
                    UpdateValueFromPoint(e.GetPosition(Track));
                }
                // Unlike the mouse release, this does not mark the event handled.
                ReleaseStylusCapture();
            }
        }

        protected override void OnPreviewMouseLeftButtonDown( MouseButtonEventArgs e)
        {
            // Skips touch and stylus input here, so it can't also act as a mouse press.
            if (InputHelpers.IsTouch(e.StylusDevice) || InputHelpers.IsStylus(e.StylusDevice))
                return;

            // A mouse press only captures without setting Value, so the first update comes on move
            // or release.
            e.Handled = true;
            CaptureMouse();
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            if (InputHelpers.IsTouch(e.StylusDevice) || InputHelpers.IsStylus(e.StylusDevice))
                return;

            if ( IsMouseCaptured)
            {
                if (Track != null)
                { 
                    UpdateValueFromPoint(e.GetPosition(Track));
                }
                e.Handled = true;
            }
        }

        protected override void OnPreviewMouseLeftButtonUp( MouseButtonEventArgs e)
        {
            if (InputHelpers.IsTouch(e.StylusDevice) || InputHelpers.IsStylus(e.StylusDevice))
                return;

            if (IsMouseCaptured)
            {
                if (Track != null)
                {
                    UpdateValueFromPoint(e.GetPosition(Track));
                }
                ReleaseMouseCapture();
                e.Handled = true;
            }
        }
    }
}
