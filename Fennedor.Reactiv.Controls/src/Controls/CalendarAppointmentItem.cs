using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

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
    ///     xmlns:MyNamespace="clr-namespace:Fennedor.Reactiv.Controls;assembly=Fennedor.Reactiv.Controls"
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
    ///     <MyNamespace:CalendarAppointmentItem/>
    ///
    /// </summary>
    public class CalendarAppointmentItem : Control
    {
        public static readonly DependencyProperty StartTimeProperty;
        public static readonly DependencyProperty EndTimeProperty;
        public static readonly DependencyProperty CanvasProperty;

        /// <summary>
        /// AddOwner reuses TimeslotPanel's property identifiers, so a value set through either
        /// owner type is the same property.
        /// </summary>
        static CalendarAppointmentItem()
        {
            CalendarAppointmentItem.StartTimeProperty = TimeslotPanel.StartTimeProperty.AddOwner(typeof(CalendarAppointmentItem));
            CalendarAppointmentItem.EndTimeProperty = TimeslotPanel.EndTimeProperty.AddOwner(typeof(CalendarAppointmentItem));
            CalendarAppointmentItem.CanvasProperty = TimeslotPanel.CanvasProperty.AddOwner(typeof(CalendarAppointmentItem));

            // The template comes from the theme style keyed on this type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CalendarAppointmentItem), new FrameworkPropertyMetadata(typeof(CalendarAppointmentItem)));
        }
        public bool StartTime
        {
            get { return (bool)this.GetValue(StartTimeProperty); }
            set { this.SetValue(StartTimeProperty, value); }
        }

        public bool EndTime
        {
            get { return (bool)this.GetValue(EndTimeProperty); }
            set { this.SetValue(EndTimeProperty, value); }
        }

        public bool Canvas
        {
            get { return (bool)this.GetValue(CanvasProperty); }
            set { this.SetValue(CanvasProperty, value); }
        }
    }
}
