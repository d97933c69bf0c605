// Stand-in for the Microsoft Graph 4.x object model (package cannot be restored here): plain data
// classes with only the members the suite reads or writes.
using System.Collections.Generic;

namespace Microsoft.Graph
{
    public class Entity
    {
        public string Id { get; set; }
        public IDictionary<string, object> AdditionalData { get; set; }
    }

    public class User : Entity
    {
        public string DisplayName { get; set; }
        public string Mail { get; set; }
        public string UserPrincipalName { get; set; }
    }

    public class ItemBody
    {
        public string Content { get; set; }
    }

    public class DateTimeTimeZone
    {
        public string DateTime { get; set; }
        public string TimeZone { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    public class OnlineMeetingInfo
    {
        public string JoinUrl { get; set; }
    }

    public enum OnlineMeetingProviderType
    {
        Unknown,
        SkypeForBusiness,
        SkypeForConsumer,
        TeamsForBusiness,
    }

    public class Event : Entity
    {
        public string Subject { get; set; }
        public ItemBody Body { get; set; }
        public DateTimeTimeZone Start { get; set; }
        public DateTimeTimeZone End { get; set; }
        public Location Location { get; set; }
        public bool? IsOnlineMeeting { get; set; }
        public OnlineMeetingProviderType? OnlineMeetingProvider { get; set; }
        public OnlineMeetingInfo OnlineMeeting { get; set; }
        public string OnlineMeetingUrl { get; set; }
    }

    public class Calendar : Entity
    {
        public string Name { get; set; }
    }

    public class CalendarGroup : Entity
    {
        public string Name { get; set; }
    }

    public class Drive : Entity
    {
        public string Name { get; set; }
        public string DriveType { get; set; }
    }

    public class FileFacet
    {
        public string MimeType { get; set; }
    }

    public class FolderFacet
    {
        public int? ChildCount { get; set; }
    }

    public class DriveItem : Entity
    {
        public string Name { get; set; }
        public FileFacet File { get; set; }
        public FolderFacet Folder { get; set; }
    }
}
