/*
 * Identifies one calendar and the group it belongs to. Equals needs matching ID and Name, == and
 * != need only a matching ID, and the hash uses ID, which must not be null for hashing or ==.
 */
using System;
using Fennedor.Services.Web.Helpers;

namespace Fennedor.Services.Tools.Models
{
    public class CalendarModel
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public string GroupName { get; set; }
        public string GroupID { get; set; }
        public override bool Equals(object obj)
        {
            return obj is CalendarModel item && ID == item.ID && Name == item.Name;
        }
        public static bool operator ==(CalendarModel obj1, CalendarModel obj2)
        {
            if (ReferenceEquals(obj1, obj2))
            {
                return true;
            }

            if (ReferenceEquals(obj1, null))
            {
                return false;
            }
            if (ReferenceEquals(obj2, null))
            {
                return false;
            }

            return obj1.ID.Equals(obj2.ID);
        }
        public static bool operator !=(CalendarModel obj1, CalendarModel obj2)
        {
            return !(obj1 == obj2);
        }
        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        /// <summary>
        /// Shows the group and the calendar together; for example, GroupName "Work" and Name "Team"
        /// give "Work - Team".
        /// </summary>
        public override string ToString()
        {
            return $"{GroupName} - {Name}";
        }
    }
}
