/*
 * Records the active sheet name and a string-keyed map of SheetState entries, both serialized
 * through Json.NET's JsonProperty attribute.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Fennedor.Reactiv
{
    public class WorkbookState
    {
        [JsonProperty]
        public string ActiveSheetName { get; set; }


        [JsonProperty]
        public Dictionary<string, SheetState> Sheets { get; set; }
    }
}
