/*
 * Sends diagnostic messages to an NLog logger chosen by scanning the call stack, or else to
 * Splat's default log host with a "[ScreenMirror]" prefix. WriteLine asks
 * DetermineEvmeniaLoggerName for a name and uses NLog only when one comes back.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Splat;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Lightweight logging shim for the screen mirroring components. Messages go to the
    /// Miracast or AirPlay NLog logger, depending on the caller, and otherwise to the Splat log host.
    /// </summary>
    internal class DebugConsole
    {
        public static void WriteLine(string message)
        {
            // Any exception from the lookup or from NLog is swallowed, so the message falls
            // through to Splat instead of reaching the caller.
            try
            {
                var loggerName = DetermineEvmeniaLoggerName();
                if (loggerName != null)
                {
                    NLog.LogManager.GetLogger(loggerName).Info(message);
                    return;
                }
            }
            catch
            {
            }

            Splat.LogHost.Default.Info("[ScreenMirror] " + message, nameof(WriteLine));
        }

        private static string DetermineEvmeniaLoggerName()
        {
            try
            {
                // Skipping one frame leaves out this method, so the scan starts at WriteLine and
                // moves outward; false skips file and line info.
                var st = new StackTrace(1, false);
                for (int i = 0; i < st.FrameCount; i++)
                {
                    var frame = st.GetFrame(i);
                    var declaringType = frame.GetMethod()?.DeclaringType;
                    var fullName = declaringType?.FullName ?? string.Empty;
                    var asmName = declaringType?.Assembly?.GetName()?.Name ?? string.Empty;

                    var typeUpper = fullName.ToUpperInvariant();
                    var asmUpper = asmName.ToUpperInvariant();

                    // The first matching frame wins, and the Miracast test runs first, so a frame
                    // matching both sets gives "EvmeniaMiracast".
                    if (typeUpper.Contains("MIRACASTSERVER") ||
                        asmUpper.Contains("MIRAMIRROR") ||
                        asmUpper.Contains("BRIROVIA") ||
                        asmUpper.Contains("MIRACAST"))
                    {
                        return "EvmeniaMiracast";
                    }

                    if (typeUpper.Contains("AIRPLAYSERVER") ||
                        asmUpper.Contains("AIRMIRROR") ||
                        asmUpper.Contains("TATVIKAIRMIRRORMANAGED") ||
                        asmUpper.Contains("AIRPLAY"))
                    {
                        return "EvmeniaAirplay";
                    }
                }
            }
            catch
            {
            }

            // Null means no frame matched or the stack walk failed.
            return null;
        }
    }
}
