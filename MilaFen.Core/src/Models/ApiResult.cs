/*
 * Pairs an HTTP status code with the ApiResponse body the server serializes. The factories fix the
 * common pairings: 200 and 201 carry Success true, while 400, 404 and 500 carry Success false.
 */
namespace MilaFen.Core.Models
{
    public class ApiResult
    {
        public int StatusCode { get; set; }
        /// <summary>
        /// A result built without a factory starts with a success body, so code that sets a failure
        /// status must also replace Response.
        /// </summary>
        public ApiResponse Response { get; set; } = ApiResponse.SuccessResponse();

        public static ApiResult Ok(object? data = null, string message = "OK") =>
            new ApiResult { StatusCode = 200, Response = ApiResponse.SuccessResponse(message, data) };

        public static ApiResult Created(object? data = null, string message = "Created") =>
            new ApiResult { StatusCode = 201, Response = ApiResponse.SuccessResponse(message, data) };

        public static ApiResult BadRequest(string message) =>
            new ApiResult { StatusCode = 400, Response = ApiResponse.ErrorResponse(message) };

        public static ApiResult NotFound(string message) =>
            new ApiResult { StatusCode = 404, Response = ApiResponse.ErrorResponse(message) };

        public static ApiResult ServerError(string message) =>
            new ApiResult { StatusCode = 500, Response = ApiResponse.ErrorResponse(message) };
    }
}
