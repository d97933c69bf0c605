/*
 * Lets the user drag an appointment's bottom edge to change its end time in quarter-hour steps,
 * where 196 height units stand for 60 minutes. On drag start the appointment's canvas is detached
 * and scroll mode is switched on. On completion the canvas is put back, its height is set from the
 * new duration with a floor of 100 units, and scroll mode is switched off.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Fennedor.Reactiv.Controls
{
    public class ResizeThumb : Thumb
    {
        /// <summary>
        /// Holds the detached canvas between drag start and completion.
        /// </summary>
        FrameworkElement canvasHold;
        /// <summary>
        /// Duration from the latest drag step; DragCompleted reads it to size the canvas.
        /// </summary>
        TimeSpan deltaTime;

        public ResizeThumb()
        {
            DragStarted += new DragStartedEventHandler(ResizeThumb_DragStarted);
            DragDelta += new DragDeltaEventHandler(ResizeThumb_DragDelta);
            DragCompleted += new DragCompletedEventHandler(ResizeThumb_DragCompleted);
        }

        void ResizeThumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            CalendarAppointmentItem ret = this.DataContext as CalendarAppointmentItem;
            Appointment apmt = ret.DataContext as Appointment;
            canvasHold = apmt.Canvas;
            apmt.Canvas = null;
            ScrollModeClass.Instance.CurrentMode = true;
        }

        void ResizeThumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            CalendarAppointmentItem ret = this.DataContext as CalendarAppointmentItem;
            Appointment apmt = ret.DataContext as Appointment;
            apmt.Canvas = canvasHold;
            // Example: 90 minutes gives 196*90/60 = 294 units; 30 minutes gives 98, which is
            // raised to 100.
            double a = Math.Max((196.0 * deltaTime.TotalMinutes / 60), 100);
            apmt.Canvas.Height = a;
            ScrollModeClass.Instance.CurrentMode = false;
        }

        void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            CalendarAppointmentItem ret = this.DataContext as CalendarAppointmentItem;
            Appointment apmt = ret.DataContext as Appointment;

            double deltaHeight;

            //for resizing, height = 196 correspond for 60 min

            if (ret != null)
            {
                if (this.VerticalAlignment == System.Windows.VerticalAlignment.Bottom)
                {
                    deltaTime = apmt.EndTime - apmt.StartTime;            
                    // Example: a 60-minute appointment dragged down 49 units gains 49/196*60 = 15
                    // minutes, giving 75, already a multiple of 15; any result under 30 is raised
                    // to 30 before rounding.
                    deltaHeight = Math.Max(deltaTime.TotalMinutes + ((e.VerticalChange / 196.0) * 60), 30);
                    deltaHeight = Math.Round(deltaHeight / 15) * 15;
                    apmt.EndTime = apmt.StartTime.AddMinutes(deltaHeight);
                    deltaTime = apmt.EndTime - apmt.StartTime;
                }
            }
            e.Handled = true;            
        }
    }
}
