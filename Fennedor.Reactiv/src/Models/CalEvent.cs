using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using Microsoft.Graph;
using ReactiveUI;
using Fennedor.Reactiv.Enums;

namespace Fennedor.Reactiv.Models
{
    /// <summary>
    /// One meeting of the room calendar (O365CalendarViewModel.EventList): the Graph event, its
    /// decoded subject and times, and the join link and icon of the video service found in it.
    /// Events order by start, then end.
    /// </summary>
    public class CalEvent : ReactiveObject, IComparable<CalEvent>
    {
        public Event MSEvent { get; set; }

        public string Subject { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        /// <summary>
        /// True when the Graph dates could not be read and Start/End are placeholder slots.
        /// </summary>
        public bool HasError { get; set; }

        private MeetingTypeEnum _MeetingType = MeetingTypeEnum.OutlookMeeting;

        public MeetingTypeEnum MeetingType
        {
            get => _MeetingType;
            set => this.RaiseAndSetIfChanged(ref _MeetingType, value);
        }

        private string _MeetingUrl;

        public string MeetingUrl
        {
            get => _MeetingUrl;
            set => this.RaiseAndSetIfChanged(ref _MeetingUrl, value);
        }

        private ImageSource _Image;

        public ImageSource Image
        {
            get => _Image;
            set => this.RaiseAndSetIfChanged(ref _Image, value);
        }

        public int CompareTo(CalEvent other)
        {
            if (other == null)
            {
                return 1;
            }

            int byStart = Start.CompareTo(other.Start);
            return byStart != 0 ? byStart : End.CompareTo(other.End);
        }
    }

    /// <summary>
    /// One day of the room calendar with its meetings.
    /// </summary>
    public class CalDay
    {
        public DateTime Day { get; set; }

        public ObservableCollection<CalEvent> Events { get; set; } = new ObservableCollection<CalEvent>();
    }

    public static class CalEventListExtensions
    {
        /// <summary>
        /// Sorts the list in place by CalEvent order (start, then end).
        /// </summary>
        public static void Sort(this ObservableCollection<CalEvent> list)
        {
            List<CalEvent> sorted = list.OrderBy(x => x).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                int oldIndex = list.IndexOf(sorted[i]);
                if (oldIndex != i)
                {
                    list.Move(oldIndex, i);
                }
            }
        }
    }
}
