/*
 * Describes a scheduled meeting, its team and team members. A Meeting takes the device identity
 * from the SystemIdentityViewModel registered in Splat's service locator at construction, and it
 * starts with an empty team.
 */
using System;
using Splat;
using System.Collections.Generic;



namespace Fennedor.Reactiv.Models.Huddle
{
    public class Meeting
    {
        public Meeting(string meetingName, DateTime meetingTime, DateTime meetingDay)
        {
            MeetingName = meetingName;
            MeetingTime = meetingTime;
            MeetingDate = meetingDay;

            // Splat returns null when no SystemIdentityViewModel is registered, and the next line
            // would then throw. The view model must therefore be registered before any Meeting is
            // created.
            var settingsViewModel = Splat.Locator.Current.GetService<ViewModels.SystemIdentityViewModel>();
            // This copies the reference, so MeetingDevice is the same MeetingRoomID object the
            // view model held at that moment.
            MeetingDevice = settingsViewModel.MeetingRoomID;

            MeetingTeam = new MeetingTeam();
           
        }
        public string MeetingName { get; set; }
        public DateTime MeetingTime { get; set; }
        public DateTime MeetingDate { get; set; }
        public MeetingRoomID MeetingDevice { get; set; }
        public MeetingTeam MeetingTeam { get; set; }

    }

    public class MeetingTeam
    {
        public List<TeamMember> TeamMembers { get; set; }
        public string TeamName { get; set; }

        public MeetingTeam()
        {
            TeamMembers = new List<TeamMember>();
        }

        /// <summary>
        /// TeamName is not set by the constructor, so this returns null until a name is assigned.
        /// </summary>
        public override string ToString()
        {
            return TeamName;
        }
    }

    public class TeamMember
    {
        public string Name { get; set; }
        public string Email { get; set; }
        
        public TeamMember(string teamMemberName, string teamMemberEmail)
        {
            Name = teamMemberName;
            Email = teamMemberEmail;
        }

        public override string ToString()
        {
            // This joins the two fields with " , ", so a member named "A" with email "a@b" prints
            // as "A , a@b".
            return $"{Name} , {Email}";
        }
    }
}
