using MilaFen.Core.Models;
using MilaFen.Core.Services;

namespace MilaFen.Core.Controllers
{
    public static class ConfigController
    {
        /// <summary>
        /// Reloads the media configuration from the file loaded last
        /// </summary>
        public static ApiResult ReloadConfig()
        {
            if (MediaLookupService.ConfigFilePath == null)
                return ApiResult.ServerError("No configuration file has been loaded");

            if (!MediaLookupService.Reload())
                return ApiResult.ServerError("Configuration could not be parsed; previous configuration kept");

            return ApiResult.Ok(new { Count = MediaLookupService.MediaConfigs.Count }, "Configuration reloaded");
        }

        /// <summary>
        /// Lists the configured media items
        /// </summary>
        public static ApiResult GetConfigItems()
        {
            return ApiResult.Ok(MediaLookupService.MediaConfigs);
        }
    }
}
