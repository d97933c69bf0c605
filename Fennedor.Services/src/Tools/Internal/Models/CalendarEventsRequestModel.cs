/*
 * Carries the inputs for a calendar event query: an email address, the chosen calendar, an HWnd
 * value, how many days back and forward to cover, and a UseSystemBrowser flag.
 */
using System;
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.Tools.Models;

namespace Fennedor.Services.Tools.Internal.Models
{
    public class CalendarEventsRequestModel
    { 
        public string EmailAddress { get; set; }
        public CalendarModel Calendar { get; set; }
        public nint HWnd { get; set; }
        public int DaysBack { get; set; }
        public int DaysForward { get; set; }
        public bool UseSystemBrowser { get; set; }
    }
}
