using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.Controls.Events;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.ViewModels.Controls;

namespace Fennedor.Reactiv.Controls.Views.Controls
{
    /// <summary>
    /// One day of the room calendar board (O365CalendarView): lists the meetings of Day from
    /// Events, ordered by start, and raises EventSelected when one is tapped. Time and ShowTimeMark
    /// hold the current time and whether this day is today.
    /// </summary>
    public partial class O365CalendarDayView : UserControl, IViewFor<O365CalendarDayViewModel>
    {
        public event Action<CalendaeEventArgs> EventSelected;

        public O365CalendarDayView()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(O365CalendarDayViewModel), typeof(O365CalendarDayView));

        public O365CalendarDayViewModel ViewModel
        {
            get => (O365CalendarDayViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as O365CalendarDayViewModel;
        }

        public string Title { get; set; }

        private DateTime day;

        public DateTime Day
        {
            get => day;
            set { day = value; UpdateEvents(); }
        }

        private ObservableCollection<CalEvent> events;

        public ObservableCollection<CalEvent> Events
        {
            get => events;
            set { events = value; UpdateEvents(); }
        }

        private DateTime time;

        public DateTime Time
        {
            get => time;
            set { time = value; }
        }

        private bool showTimeMark;

        public bool ShowTimeMark
        {
            get => showTimeMark;
            set { showTimeMark = value; }
        }

        private void UpdateEvents()
        {
            if (events == null)
            {
                EventItems.ItemsSource = null;
                return;
            }

            // A meeting belongs to every day it overlaps, so one running past midnight shows on
            // both days.
            var dayStart = day.Date;
            var dayEnd = dayStart.AddDays(1);
            EventItems.ItemsSource = events
                .Where(x => x.Start < dayEnd && x.End > dayStart)
                .OrderBy(x => x)
                .ToList();
        }

        private void Event_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is CalEvent meeting)
            {
                EventSelected?.Invoke(new CalendaeEventArgs { Meeting = meeting });
            }
        }
    }
}
