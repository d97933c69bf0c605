/*
 * Holds one huddle screen's data: its meetings, teams and all team members. The constructor
 * creates each list empty, so callers can add to them without null checks.
 */
using System.Collections.Generic;

namespace Fennedor.Reactiv.Models.Huddle
{
    public class HuddleMeetingsModel
    {
        public HuddleMeetingsModel()
        {
            this.Meetings = new List<Meeting>();
            this.Teams = new List<MeetingTeam>();
            this.AllTeamMembers = new List<TeamMember>();
        }
        public List<Meeting> Meetings { get; set; }
        public List<MeetingTeam> Teams { get; set; }
        public List<TeamMember> AllTeamMembers { get; set; }
    }
}
