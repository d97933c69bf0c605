/*
 * Holds the data behind calendar entries: an observable list of appointments, and an appointment
 * whose properties announce changes so bound views refresh when its canvas, hit-test flag, view ID
 * or times change. Each setter compares before storing, so assigning an equal value raises no
 * notification.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Fennedor.ReactiveUI;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Fennedor.Reactiv.Controls
{
    /// <summary>
    /// Observable list type, so adding or removing items notifies bound item controls; it adds no
    /// members of its own.
    /// </summary>
    public class Appointments : System.Collections.ObjectModel.ObservableCollection<Appointment>
    {
    }

    public class Appointment : BindableObject
    {
        /// <summary>
        /// The element drawn inside the appointment; ResizeThumb sets it to null during a drag and
        /// restores it afterwards, and listeners see both changes.
        /// </summary>
        private FrameworkElement canvas;
        public FrameworkElement Canvas
        {
            get { return this.canvas; }
            set
            {
                if (this.canvas != value)
                {
                    this.canvas = value;
                    RaisePropertyChanged(nameof(Canvas));
                }
            }
        }

        private bool hitTest = false;
        public bool HitTest
        {
            get { return this.hitTest; }
            set
            {
                if (this.hitTest != value)
                {
                    this.hitTest = value;
                    RaisePropertyChanged(nameof(HitTest));
                }
            }
        }

        /// <summary>
        /// Name of the view this appointment belongs to; Calendar compares it with the entries of
        /// its Views list when filtering and creating appointments.
        /// </summary>
        private string viewID;
        public string ViewID
        {
            get { return this.viewID; }
            set
            {
                if (this.viewID != value)
                {
                    this.viewID = value;
                    RaisePropertyChanged(nameof(ViewID));
                }
            }
        }

        private DateTime startTime;
        public DateTime StartTime
        {
            get { return this.startTime; }
            set
            {
                if (this.startTime != value)
                {
                    this.startTime = value;
                    RaisePropertyChanged(nameof(StartTime));
                }
            }
        }

        /// <summary>
        /// Not checked against StartTime here; ResizeThumb derives it as StartTime plus a whole
        /// number of quarter hours, at least 30 minutes.
        /// </summary>
        private DateTime endTime;
        public DateTime EndTime
        {
            get { return this.endTime; }
            set
            {
                if (this.endTime != value)
                {
                    this.endTime = value;
                    RaisePropertyChanged(nameof(EndTime));
                }
            }
        }
    }
}
