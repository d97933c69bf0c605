/*
 * Code-behind for a multi-day calendar that shows one day view at a time. The constructor builds
 * DisplayedDays day views and subscribes to Events. On each change it labels the days from today
 * plus StartDateOfset, gives every day the same event list and refreshes the title. A one-minute
 * timer updates each day's time mark and, through ResetBoard, returns to the first day after
 * enough ticks away from it. The Previous and Next buttons move weekIndex through the days, and
 * EventSelected from any day view is raised again by this control.
 */
using System;
using Splat;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ReactiveUI;
using Fennedor.Helpers;
using Fennedor.Reactiv.Controls.Events;
using Fennedor.Reactiv.Models;

namespace Fennedor.Reactiv.Controls.Views.Controls
{
    public partial class O365CalendarView : UserControl, IDisposable
    {
        /// <summary>
        /// Built once by SetupWeekCalendar, from DisplayedDays as read during construction.
        /// </summary>
        private ObservableCollection<O365CalendarDayView> Week;
        /// <summary>
        /// Index of the day view being shown, from 0 to Week.Count - 1; index 0 is the day titled
        /// "Today".
        /// </summary>
        private int weekIndex;
        /// <summary>
        /// Counts timer ticks while a day after the first is shown; ResetBoard uses it to return to
        /// day 0.
        /// </summary>
        private int resetTimeCounter;
        private bool disposedValue;
        public event Action<CalendaeEventArgs> EventSelected;
        private CompositeDisposable Disposables { get; } = new CompositeDisposable();

        public PlayerSettings PlayerSettings { get; } = Splat.Locator.Current.GetService<PlayerSettings>();

        public O365CalendarView()
        {
            InitializeComponent();

            SetupWeekCalendar();

            // WhenAnyValue also emits the current value when subscribed, so the days are labelled
            // at construction, while Events is still null.
            this.WhenAnyValue(x => x.Events)
            .Subscribe(eventList =>
            {
                UIThreadHelper.Run(() =>
                {
                    // With StartDateOfset 0 and the default 7 days, day 0 is titled "Today" and
                    // days 1 to 6 get the short dates of today + 1 to today + 6. Only day 0 shows
                    // the time mark.
                    var date = DateTime.Now.Date.AddDays(StartDateOfset);
                    Week[0].Title = LocalizationProviderHelper.GetLocalizedValue<string>("Today");
                    Week[0].Day = date;
                    Week[0].Events = eventList;
                    Week[0].Time = DateTime.Now;
                    Week[0].ShowTimeMark = true;
                    for (int i = 1; i < Week.Count; i++)
                    {
                        date = date.AddDays(1);
                        Week[i].Title = date.ToShortDateString();
                        Week[i].Day = date;
                        Week[i].Events = eventList;
                        Week[i].Time = DateTime.Now;
                        Week[i].ShowTimeMark = false;
                    }

                    // The title follows the day being shown, so a board that has been moved keeps
                    // its place after an update.
                    CalendarTitle = Week[weekIndex].Title.ToUpper();
                });
            })
            .DisposeWith(Disposables);

            // Interval ticks on a background scheduler; UpdateTimeMark moves the work to the
            // dispatcher.
            Observable.Interval(TimeSpan.FromMinutes(1))
            .Subscribe(x =>
            {
                UpdateTimeMark();
            })
            .DisposeWith(Disposables);

            LocalizationProviderHelper.Instance.CurrentCultureObservable
                .SubscribeOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    // Only the first day's title is localized, because the other titles are date
                    // strings.
                    if (Week != null && Week.Count > 0)
                    {
                        Week[0].Title = LocalizationProviderHelper.GetLocalizedValue<string>("Today");
                        CalendarTitle = Week[0].Title.ToUpper();
                    }
                }).DisposeWith(Disposables);
        }





        /// <summary>
        /// Called from the timer thread. Application.Current can be null, and then nothing runs;
        /// Invoke blocks the timer thread until the update finishes.
        /// </summary>
        private void UpdateTimeMark()
        {
            var dispatcher = Application.Current?.Dispatcher;
            dispatcher?.Invoke(() =>
            {
                if (Week == null)
                    return;
                var mCurrentTime = DateTime.Now;

                UIThreadHelper.Run(() =>
                {
                    foreach (var day in Week)
                    {
                        day.Time = mCurrentTime;
                    }
                });

                ResetBoard();
            }

            );
        }

        /// <summary>
        /// With ResetTimeInMinutes 5 and a later day shown, the counter goes 0→5 over five ticks.
        /// On the sixth tick it equals 5, so the board jumps to day 0 and the counter ends at 1.
        /// The next tick sees weekIndex 0 and sets it back to 0.
        /// </summary>
        private void ResetBoard()
        {
            UIThreadHelper.Run(() =>
            {
                if (weekIndex > 0)
                {
                    if (resetTimeCounter == ResetTimeInMinutes)
                    {
                        resetTimeCounter = 0;
                        weekIndex = 0;
                        BoardCalendarContainer.CalendarContainer.Child = Week[weekIndex];
                        CalendarTitle = Week[weekIndex].Title.ToUpper();
                        NextButton.IsEnabled = true;
                        PreviousButton.IsEnabled = false;
                    }
                    resetTimeCounter++;
                }
                else
                {
                    resetTimeCounter = 0;
                }
            });
        }



        /// <summary>
        /// DisplayedDays must be at least 1, because Week[0] is shown right after the loop.
        /// Previous starts disabled because nothing comes before the first day.
        /// </summary>
        private void SetupWeekCalendar()
        {
            Week = new ObservableCollection<O365CalendarDayView>();

            for (int i = 0; i < DisplayedDays; i++)
            {

                var calSource = new O365CalendarDayView();
                // Each day view's selection is forwarded through this control's EventSelected.
                calSource.EventSelected += (CalendaeEventArgs args) =>
                {
                    //Publish to parent
                    EventSelected?.Invoke(args);
                };
                Week.Add(calSource);

            }

            BoardCalendarContainer.CalendarContainer.Child = Week[weekIndex];
            PreviousButton.IsEnabled = false;
        }



        /// <summary>
        /// Registered without default metadata, so Events starts as null.
        /// </summary>
        public static readonly DependencyProperty EventsProperty = DependencyProperty.Register(
                   "Events",
                    typeof(ObservableCollection<CalEvent>),
                    typeof(O365CalendarView)
               );

        public ObservableCollection<CalEvent> Events
        {
            get
            {
                return (ObservableCollection<CalEvent>)GetValue(EventsProperty);
            }
            set
            {
                SetValue(EventsProperty, value);
            }
        }


        public static readonly DependencyProperty CalendarTitleProperty = DependencyProperty.Register(
            "CalendarTitle",
             typeof(string),
             typeof(O365CalendarView)
        );

        /// <summary>
        /// The setter also writes Title.Text directly, so the header follows without a binding.
        /// Only this class can set the title.
        /// </summary>
        public string CalendarTitle
        {
            get
            {
                return (string)GetValue(CalendarTitleProperty);
            }
            private set
            {
                SetValue(CalendarTitleProperty, value);
                Title.Text = value;
            }
        }


        public static readonly DependencyProperty StartDateProperty = DependencyProperty.Register(
            "StartDate",
            typeof(int),
            typeof(O365CalendarView),
            new PropertyMetadata(0)
            );

        /// <summary>
        /// Offset in days from today for the first displayed day; the default 0 starts the board
        /// today.
        /// </summary>
        public int StartDateOfset
        {
            get
            {
                return (int)GetValue(StartDateProperty);
            }
            set
            {
                SetValue(StartDateProperty, value);
            }
        }

        /// <summary>
        /// Defaults to 7 day views.
        /// </summary>
        public static readonly DependencyProperty DisplayedDaysProperty = DependencyProperty.Register(
            "DisplayedDays",
            typeof(int),
            typeof(O365CalendarView),
            new PropertyMetadata(7)
            );

        public int DisplayedDays
        {
            get
            {
                return (int)GetValue(DisplayedDaysProperty);
            }
            set
            {
                SetValue(DisplayedDaysProperty, value);
            }
        }


        /// <summary>
        /// Counted in timer ticks of one minute each; the default is 5.
        /// </summary>
        public static readonly DependencyProperty ResetTimeInMinutesProperty = DependencyProperty.Register(
                    "ResetTimeInMinutes",
                    typeof(int),
                    typeof(O365CalendarView),
                    new PropertyMetadata(5)
                    );

        public int ResetTimeInMinutes
        {
            get
            {
                return (int)GetValue(ResetTimeInMinutesProperty);
            }
            set
            {
                SetValue(ResetTimeInMinutesProperty, value);
            }
        }

        private void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            if (weekIndex > 0)
            {
                weekIndex--;
                BoardCalendarContainer.CalendarContainer.Child = Week[weekIndex];
                CalendarTitle = Week[weekIndex].Title.ToUpper();
            }
            PreviousButton.IsEnabled = weekIndex > 0;
            NextButton.IsEnabled = weekIndex < Week.Count;
        }

        /// <summary>
        /// With 7 days, reaching index 6 disables Next, and any index above 0 enables Previous.
        /// </summary>
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (weekIndex < Week.Count - 1)
            {
                weekIndex++;
                BoardCalendarContainer.CalendarContainer.Child = Week[weekIndex];
                CalendarTitle = Week[weekIndex].Title.ToUpper();
            }
            PreviousButton.IsEnabled = weekIndex > 0;
            NextButton.IsEnabled = weekIndex < Week.Count - 1;
        }

        #region IDisposable Support
        /// <summary>
        /// The disposedValue flag makes a second Dispose call do nothing, so the subscriptions are
        /// released once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Disposables.Dispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion IDisposable Support
    }
}
