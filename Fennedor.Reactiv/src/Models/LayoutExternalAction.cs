/*
 * Plain settings object read and written with Newtonsoft.Json, holding an action Type plus process
 * and HTTP request fields, each with a default used when the JSON omits it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Fennedor.Reactiv.Models
{
    public class LayoutExternalAction
    {
        /// <summary>
        /// StringEnumConverter writes Type as its name, such as "WebApi", instead of its number.
        /// </summary>
        [JsonProperty]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ExternalActionType Type { get; set; } = ExternalActionType.Executable;

        [JsonProperty]
        public string ExePath { get; set; }

        [JsonProperty]
        public string Arguments { get; set; }

        [JsonProperty]
        public bool WaitForExit { get; set; } = false;

        /// <summary>
        /// Default 30000 milliseconds is 30 seconds.
        /// </summary>
        [JsonProperty]
        public int WaitTimeoutMs { get; set; } = 30000;

        [JsonProperty]
        public string Url { get; set; }

        [JsonProperty]
        public Dictionary<string, string> Headers { get; set; }

        [JsonProperty]
        public string Body { get; set; }

        [JsonProperty]
        public string HttpMethod { get; set; } = "GET";

        [JsonProperty]
        public int TimeoutSeconds { get; set; } = 10;

        public enum ExternalActionType
        {
            Executable = 0,
            WebApi = 1
        }
    }
}
