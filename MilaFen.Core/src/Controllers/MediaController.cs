/*
 * Turns media requests into ApiResult responses, showing or hiding media through
 * MediaEventService. MediaLookupService is used only to explain why a show failed. Each method
 * that takes a request rejects a null request, or an Id of zero or below, with BadRequest before
 * any service is called.
 */
using MilaFen.Core.Models;
using MilaFen.Core.Services;

namespace MilaFen.Core.Controllers
{
    public static class MediaController
    {
        /// <summary>
        /// Shows a configured media ID (optionally one of its sub-IDs)
        /// </summary>
        public static ApiResult AddMedia(MediaRequest request)
        {
            if (request == null || request.Id <= 0)
                return ApiResult.BadRequest("A media Id greater than 0 is required");

            if (!MediaEventService.AddMedia(request.Id, request.SubId))
            {
                // A false result is explained by checking the ID on its own: if the ID is
                // configured, the sub-ID must be the missing part. For example, Id 5 configured
                // with SubId 3 gives "Sub-ID 3 is not configured for media ID 5"; an unconfigured
                // Id 7 gives "Media ID 7 is not configured".
                return MediaLookupService.IsValidId(request.Id)
                    ? ApiResult.NotFound($"Sub-ID {request.SubId} is not configured for media ID {request.Id}")
                    : ApiResult.NotFound($"Media ID {request.Id} is not configured");
            }

            // The request is echoed back as the payload.
            return ApiResult.Ok(request, $"Media {request.Id} added");
        }

        /// <summary>
        /// Hides an active media ID
        /// </summary>
        public static ApiResult RemoveMedia(MediaRequest request)
        {
            if (request == null || request.Id <= 0)
                return ApiResult.BadRequest("A media Id greater than 0 is required");

            // False here means the ID was not active, so the answer is NotFound rather than a
            // server error.
            if (!MediaEventService.RemoveMedia(request.Id))
                return ApiResult.NotFound($"Media ID {request.Id} is not active");

            return ApiResult.Ok(request, $"Media {request.Id} removed");
        }

        /// <summary>
        /// Hides all active media
        /// </summary>
        public static ApiResult ClearAll()
        {
            MediaEventService.ClearAll();
            return ApiResult.Ok(message: "All media cleared");
        }

        /// <summary>
        /// Lists the active media
        /// </summary>
        public static ApiResult GetActiveMedia()
        {
            return ApiResult.Ok(MediaEventService.GetActiveMedia());
        }
    }
}
