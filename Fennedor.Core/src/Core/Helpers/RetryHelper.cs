/*
 * Runs a delegate up to five times, catching every exception and sleeping 100 ms on the calling
 * thread after each failure, so a call that never succeeds blocks for about 500 ms.
 */
using System;
using System.Threading;

namespace Fennedor.Core.Helpers
{
    public static class RetryHelper
    {
        public static T Retry<T>(Func<T> func)
        {
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    return func();
                }
                catch
                {
                    Thread.Sleep(100);
                }
            }
            // Reached only after five failures; the caught exceptions are discarded.
            return default;
        }
        public static bool Retry(Action action)
        {
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    action();
                    return true;
                }
                catch
                {
                    Thread.Sleep(100);
                }
            }
            return false;
        }
    }
}
