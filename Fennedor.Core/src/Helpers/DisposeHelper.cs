using System;
using Splat;

namespace Fennedor.Helpers
{
    public static class DisposeHelper
    {
        /// <summary>
        /// Disposes and make null object
        /// If disposal is throw an exception then logs the message
        /// returns bool to routine checks
        /// </summary>
        /// <typeparam name="TClass"></typeparam>
        /// <typeparam name="TObject"></typeparam>
        /// <param name="this">TClass instance</param>
        /// <param name="obj">TObject disposable</param>
        /// <returns></returns>
        public static bool SafeDispose<TClass, TObject>(this TClass This, ref TObject obj) where TClass : IEnableLogger where TObject : class, IDisposable
        {
            try
            {
                obj?.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                // A failed disposal is logged at Info level through Splat on the owning class.
                This.Log().Info(ex, ex.Message);
                return false;
            }
            finally
            {
                obj = null;
            }
        }
    }
}
