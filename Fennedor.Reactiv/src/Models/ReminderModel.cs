/*
 * Holds a meeting reminder's title, start and end times, time-to-meeting text and its source
 * Microsoft Graph Event.
 */
using System;
using Microsoft.Graph;

namespace Fennedor.Reactiv.Models;

public class ReminderModel
{
    public string Title { get; set; }
    public string TimeToMeeting { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public Event TheEvent { get; set; }
    public override string ToString()
    {
        return $"Start: {Start}, End: {End}, Title: {Title}";
    }
}
