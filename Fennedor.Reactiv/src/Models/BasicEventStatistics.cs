/*
 * Records one event's time span and the set of presentations seen during it. The constructor
 * stamps the start time and adds the current presentation. Update stamps the end time. Only the
 * presentation IDs and the formatted Start and End strings are written to JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.Models
{
    public class BasicEventStatistics
    {
        [JsonProperty]
        public HashSet<Guid> PresentationIDs { get; } = new HashSet<Guid>();

        public BasicEventStatistics()
        {
            StartDate = DateTime.Now;


            AddPresentation();

            
        }

        public void Update()
        {

            EndDate = DateTime.Now;
            
        }
        
        public void AddPresentation()
        {
            // This does nothing when no presentation statistics exist. The HashSet ignores a
            // repeated ID, so one presentation added several times keeps a single entry.
            if (AppInfo.Instance.PresentationStats != null)
            {
                PresentationIDs.Add(AppInfo.Instance.PresentationStats.PresentationID);
            }
        }
        


        [JsonIgnore]
        public DateTime StartDate { get; private set; }

        /// <summary>
        /// EndDate stays at default(DateTime) until Update is first called, so End serializes that
        /// default before then.
        /// </summary>
        [JsonIgnore]
        public DateTime EndDate { get; private set; }

        [JsonProperty]
        public string Start => ExtensionsHelper.ToUniversalString(StartDate, "dd/MM/yyyy HH:mm:ss");

        [JsonProperty]
        public string End => ExtensionsHelper.ToUniversalString(EndDate, "dd/MM/yyyy HH:mm:ss");
 
 
    }
}
