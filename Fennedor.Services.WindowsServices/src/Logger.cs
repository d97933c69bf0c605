using System;
using CommonLogger = Fennedor.Services.Tools.Internal.Common.Logger;

namespace Fennedor.Services.WindowsServices
{
    /// <summary>
    /// Writes messages and errors to the shared log under this library's event source.
    /// </summary>
    public class Logger
    {
        /// <summary>
        ///
        /// </summary>
        public static string EventSource { get; } = "Fennedor Reactiv Suite";

        /// <summary>
        /// Logs an informational message.
        /// </summary>
        /// <param name="message"></param>
        public static void LogMessage(string message)
        {
            // All three methods pass the same leading argument 2 and this library's EventSource,
            // so every entry is logged under one source.
            CommonLogger.LogMessage(2, message, EventSource);
        }

        /// <summary>
        /// Logs an error message.
        /// </summary>
        /// <param name="error"></param>
        public static void LogError(string error)
        {
            CommonLogger.LogError(2, error, EventSource);
        }

        /// <summary>
        /// Logs an exception.
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="includeTrace"></param>
        public static void LogError(Exception ex, bool includeTrace = true)
        {
            // includeTrace defaults to true, so the stack trace is logged unless the caller passes
            // false.
            CommonLogger.LogError(2, ex, EventSource, includeTrace);
        }
    }
}
