/*
 * The payload of the media events and the JSON body of add and remove requests. Timestamp is the
 * UTC creation time, and ToString gives, for example, "ID:3 SubId:1", or "ID:3" when SubId is
 * null.
 */
using System;

namespace MilaFen.Core.Models
{
    public class MediaEvent
    {
        public int Id { get; set; }
        public int? SubId { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public string Description { get; set; } = string.Empty;
        
        /// <summary>
        /// Returns string representation of the event
        /// </summary>
        public override string ToString()
        {
            if (SubId.HasValue)
            {
                return $"ID:{Id} SubId:{SubId.Value}";
            }
            return $"ID:{Id}";
        }
    }

    public class MediaRequest
    {
        public int Id { get; set; }
        public int? SubId { get; set; }  // optional
    }
}
