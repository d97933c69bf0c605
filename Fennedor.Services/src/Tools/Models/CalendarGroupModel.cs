/*
 * Names a calendar group and holds its calendars, with identity based mainly on ID. Equals also
 * requires an equal Name, while == and != compare only ID. So two groups with the same ID but
 * different names are == yet not Equals.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Fennedor.Services.Tools.Models
{
    public class CalendarGroupModel
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public List<CalendarModel> Calendars { get; set; } = new List<CalendarModel>();
        public override bool Equals(object obj)
        {
            return obj is CalendarGroupModel item && ID == item.ID && Name == item.Name;
        }
        public static bool operator ==(CalendarGroupModel obj1, CalendarGroupModel obj2)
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

            // Both sides are non-null by this point; a null ID on obj1 throws.
            return obj1.ID.Equals(obj2.ID);
        }
        public static bool operator !=(CalendarGroupModel obj1, CalendarGroupModel obj2)
        {
            return !(obj1 == obj2);
        }
        /// <summary>
        /// Hashing ID alone stays consistent with Equals, since objects that are Equals share an
        /// ID; a null ID throws here.
        /// </summary>
        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }
        public override string ToString()
        {
            return Name;
        }
    }
}
