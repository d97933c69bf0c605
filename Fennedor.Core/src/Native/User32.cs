/*
 * Declares the user32 window-geometry functions and the sequential-layout RECT and POINT structs
 * they marshal. Callers read a window's outer or client rectangle, map client points to the
 * screen, and move or resize the window. RECT converts to a WPF Rect for use in layout code.
 */
using System;
using System.Runtime.InteropServices;

namespace Fennedor.Native
{
    /// <summary>
    /// user32 calls and structures used by the controls.
    /// </summary>
    public static class User32
    {
        /// <summary>
        /// Marshalling follows declaration order, so Left, Top, Right, Bottom must stay in this
        /// order to match the native RECT.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            /// <summary>
            /// Width and Height are not clamped and come out negative when Right &lt; Left or
            /// Bottom &lt; Top.
            /// </summary>
            public int Width => Right - Left;

            public int Height => Bottom - Top;

            /// <summary>
            /// Negative sizes are clamped to zero because a WPF Rect cannot have a negative width
            /// or height: Left 100 with Right 80 gives width 0.
            /// </summary>
            public static explicit operator System.Windows.Rect(RECT r)
                => new System.Windows.Rect(r.Left, r.Top, Math.Max(0, r.Right - r.Left), Math.Max(0, r.Bottom - r.Top));
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;

            public POINT(int x, int y)
            {
                X = x;
                Y = y;
            }
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a call returned false.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool MoveWindow(IntPtr hWnd, int x, int y, int nWidth, int nHeight, [MarshalAs(UnmanagedType.Bool)] bool bRepaint);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, ref RECT lpRect);

        /// <summary>
        /// The client rectangle is in client coordinates, so Left and Top are zero and Right and
        /// Bottom give the size.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// The point is converted in place: pass client coordinates in and read screen coordinates
        /// back.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);
    }
}
