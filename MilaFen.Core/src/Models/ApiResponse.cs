/*
 * A uniform JSON envelope for every API reply: a success flag, a message, optional data and a UTC
 * round-trip timestamp taken when the object is created.
 */
using System;

namespace MilaFen.Core.Models
{
    public class ApiResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public object? Data { get; set; }
        public string Timestamp { get; set; } = DateTime.UtcNow.ToString("o");

        public static ApiResponse SuccessResponse(string message = "OK", object? data = null)
        {
            return new ApiResponse { Success = true, Message = message, Data = data };
        }

        public static ApiResponse ErrorResponse(string message)
        {
            return new ApiResponse { Success = false, Message = message };
        }
    }
}
