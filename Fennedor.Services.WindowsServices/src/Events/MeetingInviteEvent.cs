using System;
using System.Collections.Generic;
using Fennedor.Services.Tools.Enums;
using Microsoft.Graph;

namespace Fennedor.Services.WindowsServices.Events
{
    /// <summary>
    /// Raised by O365BoardServices.MeetingsUpdated after each calendar refresh; Events is null when
    /// the refresh failed.
    /// </summary>
    public class MeetingInviteEvent : EventArgs
    {
        public List<Event> Events { get; set; }
        public string ErrorMessage { get; set; }
        public RefreshStatusEnum Status { get; set; }
    }
}
