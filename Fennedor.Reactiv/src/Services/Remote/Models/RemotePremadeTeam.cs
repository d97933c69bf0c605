using System.Collections.Generic;
using Fennedor.Reactiv.Models.Huddle;

namespace Fennedor.Reactiv.Services.Remote.Models
{
    /// <summary>
    /// A ready-made meeting team offered in the meeting editor (AddEditMeetingView): its name and
    /// members. Choosing it adds its members to the meeting's team.
    /// </summary>
    public class RemotePremadeTeam
    {
        public string TeamName { get; set; }

        public List<TeamMember> TeamMembers { get; set; } = new List<TeamMember>();

        public override string ToString()
        {
            return TeamName;
        }
    }
}
