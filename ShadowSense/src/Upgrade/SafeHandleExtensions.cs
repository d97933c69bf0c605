/*
 * Null-tolerant checks on SafeHandle state: a null handle counts as both invalid and closed, so
 * callers need no separate null check.
 */
using System.Runtime.InteropServices;

namespace ShadowSense.Upgrade
{
    internal static class SafeHandleExtensions
    {
        /// <summary>
        /// HandleValid and HandleOpen are the exact negations of HandleInvalid and HandleClosed.
        /// </summary>
        public static bool HandleValid<SafeHandleType>(this SafeHandleType sh) where SafeHandleType : SafeHandle
        {
            return sh != null && !sh.IsInvalid;
        }

        public static bool HandleInvalid<SafeHandleType>(this SafeHandleType sh) where SafeHandleType : SafeHandle
        {
            return sh == null || sh.IsInvalid;
        }

        public static bool HandleOpen<SafeHandleType>(this SafeHandleType sh) where SafeHandleType : SafeHandle
        {
            return sh != null && !sh.IsClosed;
        }

        public static bool HandleClosed<SafeHandleType>(this SafeHandleType sh) where SafeHandleType : SafeHandle
        {
            return sh == null || sh.IsClosed;
        }
    }
}
