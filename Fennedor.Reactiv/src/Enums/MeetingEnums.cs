namespace Fennedor.Reactiv.Enums
{
    /// <summary>
    /// The kind of a calendar meeting (CalEvent.MeetingType): a plain Outlook meeting without a
    /// join link, one of the video services whose link was found, or an invite the room sent
    /// itself.
    /// </summary>
    public enum MeetingTypeEnum
    {
        OutlookMeeting,
        Teams,
        Zoom,
        GoogleMeet,
        CiscoWebex,
        SelfInvite
    }
}
