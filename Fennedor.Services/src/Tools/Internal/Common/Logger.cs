/*
 * Writes entries to the Windows Event Log, each prefixed with the local time and the full type and
 * method name of the code that logged. The nested Config, Network and TrayApp classes each fix an
 * event source: two constant names and TrayAppSettings.EventLogSource. Every write sits in a
 * catch-all, so a logging failure never reaches the caller.
 */
using System;
using System.Diagnostics;
using System.Reflection;

using Fennedor.Services.Tools.Settings;

namespace Fennedor.Services.Tools.Internal.Common
{
    internal class Logger
    {
        internal static void LogMessage(int depth, string message, string source)
        {
            try {
                // depth counts frames up from this method: 1 is the direct caller and 2 is that
                // caller's caller. The nested wrappers pass 2 so the entry names the code that
                // called the wrapper, not the wrapper itself.
                MethodBase method = new StackFrame(depth).GetMethod();
                // A call from Setup.Run produces a prefix like "[<local time> -
                // Namespace.Setup.Run()]", with the time in the current culture's format. If depth
                // runs past the top of the stack, GetMethod returns null and the resulting
                // exception is swallowed, so nothing is logged.
                string timeStamp = $"[{DateTime.Now} - { method.DeclaringType.FullName}.{ method.Name}()]";
                EventLog.WriteEntry(source, $"{ timeStamp} { message}", EventLogEntryType.Information);
            }
            catch { /*Okay for it to not work*/ }
        }

        internal static void LogWarning(int depth, string message, string source)
        {
            try {
                // Uses the same frame lookup and prefix as LogMessage; only the entry type
                // differs.
                MethodBase method = new StackFrame(depth).GetMethod();
                string timeStamp = $"[{DateTime.Now} - { method.DeclaringType.FullName}.{ method.Name}()]";
                EventLog.WriteEntry(source, $"{ timeStamp} { message}", EventLogEntryType.Warning);
            }
            catch { /*Okay for it to not work*/ }
        }

        internal static void LogError(int depth, string error, string source)
        {
            try {
                MethodBase method = new StackFrame(depth).GetMethod();
                string timeStamp = $"[{DateTime.Now} - { method.DeclaringType.FullName}.{ method.Name}()]";
                EventLog.WriteEntry(source, $"{ timeStamp} { error}", EventLogEntryType.Error);
            }
            catch { /*Okay for it to not work*/ }
        }

        internal static void LogError(int depth, Exception ex, string source, bool includeTrace = true)
        {
            try {
                MethodBase method = new StackFrame(depth).GetMethod();
                string timeStamp = $"[{DateTime.Now} - { method.DeclaringType.FullName}.{ method.Name}()]";
                // Only one level of inner exception is included: "Timeout" wrapping "Socket
                // closed" becomes "Timeout [innerException] Socket closed", and deeper causes are
                // dropped.
                string error = ex.InnerException == null ? ex.Message : $"{ ex.Message} [innerException] {ex.InnerException.Message}";
                // The outer exception's stack trace follows "| Trace: ", and it is empty for an
                // exception that was never thrown.
                if (includeTrace) {
                    EventLog.WriteEntry(source, $"{timeStamp} { error}| Trace: {ex.StackTrace}",
                                        EventLogEntryType.Error);
                }
                else {
                    EventLog.WriteEntry(source, $"{timeStamp} { error}", EventLogEntryType.Error);
                }
            }
            catch { /*Okay for it to not work*/ }
        }

        internal class Config
        {
            public static void LogMessage(string message)
            {
                Logger.LogMessage(2, message, "Reactiv - Configuration Service");
            }

            public static void LogError(string error)
            {
                Logger.LogError(2, error, "Reactiv - Configuration Service");
            }

            public static void LogError(Exception ex, bool includeTrace = true)
            {
                // includeTrace defaults to true, so exception entries carry a stack trace unless
                // the caller passes false.
                Logger.LogError(2, ex, "Reactiv - Configuration Service", includeTrace);
            }
        }

        internal class Network
        {
            public static void LogMessage(string message)
            {
                Logger.LogMessage(2, message, "Reactiv - Network Management Service");
            }

            public static void LogWarning(string message)
            {
                Logger.LogWarning(2, message, "Reactiv - Network Management Service");
            }

            public static void LogError(string error)
            {
                Logger.LogError(2, error, "Reactiv - Network Management Service");
            }

            public static void LogError(Exception ex, bool includeTrace = true)
            {
                Logger.LogError(2, ex, "Reactiv - Network Management Service", includeTrace);
            }
        }

        internal class TrayApp
        {
            public static void LogMessage(string message)
            {
                // TrayApp takes its source from TrayAppSettings instead of a fixed name like
                // Config and Network.
                Logger.LogMessage(2, message, TrayAppSettings.EventLogSource);
            }
            public static void LogWarning(string message)
            {
                Logger.LogWarning(2, message, TrayAppSettings.EventLogSource);
            }

            public static void LogError(string error)
            {
                Logger.LogError(2, error, TrayAppSettings.EventLogSource);
            }

            public static void LogError(Exception ex, bool includeTrace = true)
            {
                Logger.LogError(2, ex, TrayAppSettings.EventLogSource, includeTrace);
            }
        }
    }
}
