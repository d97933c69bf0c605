/*
 * Holds the server's settings and the record published after each request. The option defaults
 * match what Start uses when given null, and the API key stays unchecked unless a key and a
 * per-method flag are both set.
 */
namespace MilaFen.Core.Models
{
    public class AutomationRequestEvent
    {
        public string Path { get; set; } = string.Empty;
        public string Method { get; set; } = string.Empty;
        public int StatusCode { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Set only for add and remove POSTs whose body parses.
        /// </summary>
        public int? Id { get; set; }
        public int? SubId { get; set; }
        public string TimestampUtc { get; set; } = string.Empty;
    }

    public class AutomationServerOptions
    {
        public int Port { get; set; } = 8080;
        public string ConfigFile { get; set; } = "mediaConfig.json";
        public bool ListenOnAllInterfaces { get; set; } = true;
        public string ApiKey { get; set; } = string.Empty;
        public bool RequireApiKeyOnPosts { get; set; } = false;
        public bool RequireApiKeyOnGets { get; set; } = false;
    }
}
