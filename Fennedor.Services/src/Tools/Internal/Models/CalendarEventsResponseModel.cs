/*
 * Holds the result of a calendar event query: a list of Microsoft Graph Event objects, an error
 * message string and a CurrentCalendar value.
 */
using Microsoft.Graph;
using System.Collections.Generic;
using Fennedor.Services.Tools.Models;

namespace Fennedor.Services.Tools.Internal.Models  
{
    internal class CalendarEventsResponseModel
    { 
        public List<Event> Events { get; set; }
        public string ErrorMessage { get; set; }
        public CalendarModel CurrentCalendar { get; set; }
    }
}
