/*
 * Flattens an exception and its inner exceptions into a list of plain records. GetExceptionInfo
 * runs InternalProcessor.DoProcess on a new thread whose UI culture is en-US, then blocks in
 * GetResults until that thread signals completion; the using block disposes the wait handle after
 * the results come back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Fennedor.Helpers
{
    /// <summary>
    /// Plain settable record for one exception level; StackTrace holds the trace split into lines.
    /// </summary>
    public class ExceptionInfo : IExceptionInfo
    {
        public string Source { get; set; }
        public string Message { get; set; }
        public string Type { get; set; }
        public string HelpLink { get; set; }

        public int HResult { get; set; }
        public string[] StackTrace { get; set; }
    }

    public static class ExceptionHelper
    {
        public static IEnumerable<ExceptionInfo> GetExceptionInfo(Exception e)
        {
            return GetExceptionInfo<ExceptionInfo>(e);
        }

        public static IEnumerable<TExceptionInfo> GetExceptionInfo<TExceptionInfo>(Exception e)
            where TExceptionInfo : IExceptionInfo, new()
        {
            using (InternalProcessor<TExceptionInfo> p = new InternalProcessor<TExceptionInfo>(e))
            {
                new Thread(p.DoProcess)
                {
                    CurrentUICulture = new CultureInfo("en-US")
                }.Start();

                return p.GetResults();
            }
        }

        /// <summary>
        /// Its list and exception fields are shared between the worker thread that fills them and
        /// the caller waiting in GetResults, with the manual-reset event as the only
        /// synchronization.
        /// </summary>
        class InternalProcessor<TExceptionInfo> : IDisposable where TExceptionInfo : IExceptionInfo, new()
        {
            System.Threading.EventWaitHandle complete;
            List<TExceptionInfo> list;
            Exception exception;

            public InternalProcessor(Exception ex)
            {
                complete = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);
                list = new List<TExceptionInfo>();
                exception = ex;
            }

            public void DoProcess()
            {
                try
                {
                    // Walks from outer to inner and stops after five levels: a chain of seven
                    // nested exceptions yields five entries, outermost first.
                    for (int i = 0; exception != null && i < 5; i++)
                    {
                        list.Add(new TExceptionInfo
                        {
                            Source = exception.Source,
                            Message = exception.Message,
                            Type = exception.GetType().FullName,
                            HResult = exception.HResult,
                            HelpLink = exception.HelpLink,
                            StackTrace = ConvertStringTrace(exception.StackTrace)
                        });

                        exception = exception.InnerException;
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Set in finally so that a throw while reading an exception's properties still
                    // releases GetResults, which then returns whatever entries were added.
                    complete.Set();
                }
            }

            public IEnumerable<TExceptionInfo> GetResults()
            {
                complete.WaitOne();
                return list;
            }

            static string[] ConvertStringTrace(string value)
            {
                // Splits on CR and LF separately and drops empty pieces, so CRLF breaks make no
                // blank lines; a null trace gives an empty array.
                return value == null
                    ? new string[] { }
                    : value.Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            }

            public void Dispose()
            {
                complete.Dispose();
            }
        }
    }
}
