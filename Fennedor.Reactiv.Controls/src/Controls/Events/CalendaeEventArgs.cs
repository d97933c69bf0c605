/*
 * Carries one CalEvent, exposed as Meeting, as an event payload.
 */
using System.Windows;
using System.Windows.Media.Effects;
using Fennedor.Reactiv.Models;

namespace Fennedor.Reactiv.Controls.Events
{
    public class CalendaeEventArgs
    {
        public CalEvent Meeting { get; set; }
    }
}
