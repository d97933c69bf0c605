/*
 * Replaces the process-wide Console.Out and Console.Error with writers that gather characters into
 * a line. Each finished line goes to the Splat log. Initialize does the swap once, and each writer
 * guards its own line buffer with a lock.
 */
using System;
using System.IO;
using System.Text;
using Splat;

namespace Fennedor.Helpers
{
    /// <summary>
    /// Sends what the process writes to Console.Out / Console.Error (the app's own and its
    /// libraries') to the log, one log entry per line: Out as Info, Error as Error.
    /// </summary>
    public static class ConsoleRedirector
    {
        private static readonly object Sync = new object();
        private static bool initialized;

        /// <summary>Idempotent.</summary>
        public static void Initialize()
        {
            lock (Sync)
            {
                // The flag makes later calls return early, so the writers are installed only once.
                if (initialized)
                    return;
                initialized = true;
                Console.SetOut(new LogLineWriter(line => LogHost.Default.Info(line)));
                Console.SetError(new LogLineWriter(line => LogHost.Default.Error(line)));
            }
        }

        private sealed class LogLineWriter : TextWriter
        {
            private readonly Action<string> writeLine;
            private readonly StringBuilder line = new StringBuilder();

            public LogLineWriter(Action<string> writeLine)
            {
                this.writeLine = writeLine;
            }

            public override Encoding Encoding => Encoding.UTF8;

            /// <summary>
            /// Only this overload is overridden, and TextWriter's other Write and WriteLine
            /// overloads come down to it. So "ab\r\n" logs "ab": the carriage return is dropped and
            /// the line feed ends the line.
            /// </summary>
            public override void Write(char value)
            {
                lock (line)
                {
                    if (value == '\n')
                    {
                        Flush();
                    }
                    else if (value != '\r')
                    {
                        line.Append(value);
                    }
                }
            }

            public override void Flush()
            {
                string text;
                lock (line)
                {
                    // An empty buffer logs nothing, so blank lines never reach the log. An
                    // explicit Flush logs an unfinished line as its own entry.
                    if (line.Length == 0)
                        return;
                    text = line.ToString();
                    line.Clear();
                }
                // Exceptions from the logger are swallowed, so a failing log call never makes a
                // Console write throw.
                try { writeLine(text); } catch { }
            }
        }
    }
}
