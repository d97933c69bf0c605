/*
 * Health endpoints. Ping answers without touching any service. GetStatus reports the loaded
 * configuration path, the counts of configured and active media, and the server time.
 */
using System;
using MilaFen.Core.Models;
using MilaFen.Core.Services;

namespace MilaFen.Core.Controllers
{
    public static class StatusController
    {
        public static ApiResult Ping()
        {
            return ApiResult.Ok(message: "pong");
        }

        public static ApiResult GetStatus()
        {
            // The "o" format gives a round-trip ISO 8601 timestamp, and UtcNow makes it UTC.
            return ApiResult.Ok(new
            {
                ConfigFile = MediaLookupService.ConfigFilePath,
                ConfigItems = MediaLookupService.MediaConfigs.Count,
                ActiveMedia = MediaEventService.GetActiveCount(),
                ServerTimeUtc = DateTime.UtcNow.ToString("o")
            }, "Running");
        }
    }
}
