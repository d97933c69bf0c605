using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Fennedor.Reactiv.Controls
{
    /// <summary>
    /// Follow steps 1a or 1b and then 2 to use this custom control in a XAML file.
    ///
    /// Step 1a) Using this custom control in a XAML file that exists in the current project.
    /// Add this XmlNamespace attribute to the root element of the markup file where it is 
    /// to be used:
    ///
    ///     xmlns:MyNamespace="clr-namespace:Fennedor.Reactiv.Controls"
    ///
    ///
    /// Step 1b) Using this custom control in a XAML file that exists in a different project.
    /// Add this XmlNamespace attribute to the root element of the markup file where it is 
    /// to be used:
    ///
    ///     xmlns:MyNamespace="clr-namespace:Fennedor.Reactiv.Controls"
    ///
    /// You will also need to add a project reference from the project where the XAML file lives
    /// to this project and Rebuild to avoid compilation errors:
    ///
    ///     Right click on the target project in the Solution Explorer and
    ///     "Add Reference"->"Projects"->[Browse to and select this project]
    ///
    ///
    /// Step 2)
    /// Go ahead and use your control in the XAML file.
    ///
    ///     <MyNamespace:CalendarDay/>
    ///
    /// </summary>
    public class CalendarDay : ItemsControl
    {
        /// <summary>
        /// All instances share this counter. Calendar resets it to 0 before its room columns are
        /// regenerated.
        /// </summary>
        public static int RoomIndexCounter = 0;

        /// <summary>
        /// This is the index into Calendar.Views that picks the room for an appointment added in
        /// this column.
        /// </summary>
        public int RoomIndex;

        public static readonly DependencyProperty DivisionsProperty;
        
        static CalendarDay()
        {
            DivisionsProperty =
                DependencyProperty.Register("Divisions", typeof(ObservableCollection<TimeSpan>), typeof(CalendarDay));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(CalendarDay), new FrameworkPropertyMetadata(typeof(CalendarDay)));
        }

        public ObservableCollection<TimeSpan> Divisions
        {
            get { return (ObservableCollection<TimeSpan>)GetValue(DivisionsProperty); }
            set { SetValue(DivisionsProperty, value); }
        }

        public CalendarDay()
        {
            this.Divisions = new ObservableCollection<TimeSpan>();

            // There are 24 hourly slots, from 00:00 to 23:00.
            for (int i = 0; i < 24; i++)
            {
                this.Divisions.Add(new TimeSpan(i, 0, 0));
            }
            RoomIndex = RoomIndexCounter;
            RoomIndexCounter++;
        }

        /// <summary>
        /// Each Appointment is wrapped in a CalendarAppointmentItem whose DataContext is that
        /// appointment. ResizeThumb reads the appointment back through that DataContext.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new CalendarAppointmentItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // Items that already are CalendarAppointmentItem are used as their own containers.
            return item is CalendarAppointmentItem;
        }
    }
}
