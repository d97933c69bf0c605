/*
 * Drives a one-day calendar with one column per name in Views. Whenever the date or the
 * appointment list is replaced, FilterAppointments rebuilds one list per view and rebinds the
 * items control. A second add event arriving while a one-second timer is still running counts as a
 * double tap; it creates a one-hour appointment at the tapped slot if Filters.ByDateAndTime finds
 * nothing there for that view. The timer handler is attached on load and detached on unload. The
 * static CalendarDay counter is reset on each rebuild so room indexes restart from zero.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Fennedor.ReactiveUI;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Linq;
using Fennedor.Helpers;
using Sessions;

namespace Fennedor.Reactiv.Controls
{
    /// <summary>
    /// Interaction logic for Calendar.xaml
    /// </summary>
    public partial class Calendar : UserControl
    {
        /// <summary>
        /// True from the first tap until the tick that ends the double-tap window.
        /// </summary>
        bool isDoubleTapTimerRunning = false;
        DispatcherTimer doubletap_timer = new DispatcherTimer();
        /// <summary>
        /// One Appointments list per entry in Views, in the same order; cleared and refilled on
        /// every filter pass.
        /// </summary>
        ObservableCollection<Appointments> apmts = new ObservableCollection<Appointments>();
        #region Constants

        public static double SCALE_FACTOR = 0.5;

        #endregion

        #region Dependency Properties

        public static readonly DependencyProperty ViewsProperty =
            DependencyProperty.Register("Views", typeof(ObservableCollection<String>), typeof(Calendar));

        /// <summary>
        /// The default is the time when the metadata was created, not midnight; the add handler
        /// uses CurrentDate.Date, so the time part doesn't shift slots.
        /// </summary>
        public static readonly DependencyProperty CurrentDateProperty =
            DependencyProperty.Register("CurrentDate", typeof(DateTime), typeof(Calendar),
                                        new FrameworkPropertyMetadata(DateTime.Now, OnCurrentDateChanged));

        public static readonly DependencyProperty AppointmentsProperty =
            DependencyProperty.Register("Appointments", typeof(Appointments), typeof(Calendar),
                                        new FrameworkPropertyMetadata(null, OnAppointmentsChanged));

        /// <summary>
        /// Shares the identity of the timeslot's routed event, so handlers added through
        /// AddAppointment listen for that same event.
        /// </summary>
        public static readonly RoutedEvent AddAppointmentEvent =
            CalendarTimeslotItem.AddAppointmentEvent.AddOwner(typeof(CalendarDay));

        #endregion

        #region Constructor

        public Calendar()
        {
            InitializeComponent();

            this.AddAppointment += new RoutedEventHandler(AddAppointmentEvnt);

            Views = new ObservableCollection<String>
            {
                "BoardRoom",
                "LunchRoom",
                "WashRoom",
                "StorageRoom"
            };

            // Views must be set before Appointments: assigning Appointments fires
            // OnAppointmentsChanged, which loops over Views.
            this.itcViewsHeader.ItemsSource = Views;
            Appointments = new Appointments();

            // One-second window in which a second add counts as a double tap.
            doubletap_timer.Interval = TimeSpan.FromMilliseconds(1000);
            doubletap_timer.Tick += doubletap_timer_Tick;
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }

        #endregion

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing first leaves exactly one subscription, even though the constructor already
            // attached one and Loaded can fire more than once.
            doubletap_timer.Tick -= doubletap_timer_Tick;
            doubletap_timer.Tick += doubletap_timer_Tick;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Also drops a half-finished double tap, so after a reload the first tap starts a new
            // window.
            doubletap_timer.Stop();
            isDoubleTapTimerRunning = false;
            doubletap_timer.Tick -= doubletap_timer_Tick;
        }

        #region Properties
        public ObservableCollection<String> Views
        {
            get { return (ObservableCollection<String>)GetValue(ViewsProperty); }
            set { SetValue(ViewsProperty, value); }
        }

        public Appointments Appointments
        {
            get { return (Appointments)GetValue(AppointmentsProperty); }
            set { SetValue(AppointmentsProperty, value); }
        }

        public DateTime CurrentDate
        {
            get { return (DateTime)GetValue(CurrentDateProperty); }
            set { SetValue(CurrentDateProperty, value); }
        }
        #endregion

        #region Methods

        private static void OnAppointmentsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Calendar)d).FilterAppointments();
        }

        private static void OnCurrentDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Calendar)d).FilterAppointments();
        }

        /// <summary>
        /// Asks Filters.ByDate for each view's appointments on CurrentDate, in Views order, and
        /// binds the result; an empty Views list binds an empty list.
        /// </summary>
        public void FilterAppointments()
        {
            DateTime currentDate = CurrentDate;

            apmts.Clear();

            for (int i = 0; i < this.Views.Count(); i++)
            {
                Appointments ApmntsByDateMachine = Filters.ByDate(Appointments, CurrentDate, Views.ElementAt(i));
                apmts.Add(ApmntsByDateMachine);
            }

            // Reset so that CalendarDay instances constructed after this point number from 0
            // again, in step with the Views positions the add handler looks up by RoomIndex.
            CalendarDay.RoomIndexCounter = 0;

            this.itcViews.ItemsSource = apmts;
            // ToString("m") gives the culture's month-and-day pattern, shown after the weekday
            // name.
            this.dayHeader.Text = currentDate.DayOfWeek + ", " + currentDate.ToString("m");
        }
        #endregion

        #region Event Handlers
        protected virtual void PreviousDay_Click(object sender, RoutedEventArgs e)
        {
            // Reassigning CurrentDate triggers OnCurrentDateChanged, which refilters for the new
            // day.
            CurrentDate -= TimeSpan.FromDays(1);
        }

        protected virtual void NextDay_Click(object sender, RoutedEventArgs e)
        {
            CurrentDate += TimeSpan.FromDays(1);
        }

        #endregion

        #region Events
        public event RoutedEventHandler AddAppointment
        {
            add { this.AddHandler(AddAppointmentEvent, value); }
            remove { this.RemoveHandler(AddAppointmentEvent, value); }
        }

        #endregion

        /// <summary>
        /// Ends the double-tap window when a second elapses without a second add.
        /// </summary>
        private void doubletap_timer_Tick(object sender, EventArgs e)
        {
            doubletap_timer.Stop();
            isDoubleTapTimerRunning = false;
        }

        private void AddAppointmentEvnt(Object sender, RoutedEventArgs e)
        {
            // Ignored entirely, and the timer is not armed, while ScrollModeClass disallows
            // clicks.
            if (!ScrollModeClass.Instance.EnableClick) return;

            // The first tap only arms the window. The flag is not cleared on the second tap, so
            // any further tap before the tick also creates an appointment.
            if (!isDoubleTapTimerRunning)
            {
                doubletap_timer.Stop();
                doubletap_timer.Start();
                isDoubleTapTimerRunning = true;
            }
            else
            {
                // The event's original source is cast to the timeslot that raised it; its TimeSpan
                // is added to the day's midnight to give the start time.
                var obj = (CalendarTimeslotItem)e.OriginalSource;
                TimeSpan offset = obj.TimeSpan;
                CalendarDay day = Util.GetVisualAncestor<CalendarDay>(obj);
                Appointment myNewApt;

                // Example: offset 09:00 in the column with RoomIndex 1 checks Views[1] at 09:00 on
                // the current day; if nothing is found, it adds an appointment from 09:00 to
                // 10:00.
                if (Filters.ByDateAndTime(Appointments, CurrentDate.Date.Add(offset), Views.ElementAt(day.RoomIndex)).Count() == 0)
                {
					// Width splits the view area evenly across the views; height 196 matches the
					// 196 units per hour that ResizeThumb uses.
					myNewApt = new Appointment()
					{
						StartTime = CurrentDate.Date.Add(offset),
						EndTime = CurrentDate.Date.Add(offset + new TimeSpan(1, 0, 0)),
						ViewID = Views.ElementAt(day.RoomIndex),
						Canvas = new MultitouchInkCanvas { Width = itcViews.ActualWidth / Views.Count() , Height = 196 },
					};
					((MultitouchInkCanvas)myNewApt.Canvas).SetAnnotationVM(AnnotationCtrl.DataContext);
					this.Appointments.Add(myNewApt);
				}
                // Needed because Appointments.Add doesn't replace the property, so
                // OnAppointmentsChanged won't fire; this runs even when nothing was added.
                FilterAppointments();
            }
        }
    }
}
