/*
 * Simulates a left click on a WPF element through user32 calls. It finds a point inside the
 * element, converts it to screen coordinates, and holds the system cursor there. It then sends a
 * button press and release and returns the cursor to where it was.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace Fennedor.Reactiv.Controls.Services
{
    public class MouseController
    {
        /// <summary>
        /// Sequential layout matches the native POINT of two 32-bit integers that GetCursorPos
        /// writes into.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;

            /// <summary>
            /// Lets GetMousePosition return the native struct as a WPF Point.
            /// </summary>
            public static implicit operator Point(POINT point)
            {
                return new Point(point.X, point.Y);
            }
        }

        [DllImport("user32.dll", EntryPoint = "SetCursorPos")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetCursorPos(int X, int Y);

        [DllImport("user32.dll", EntryPoint = "mouse_event", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern void MouseEvent(uint dwFlags, uint dx, uint dy, uint cButtons, uint dwExtraInfo);

        private const int MOUSEEVENTF_LEFTDOWN = 0x02;
        private const int MOUSEEVENTF_LEFTUP = 0x04;

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out POINT lpPoint);

        public static void ClickControl(FrameworkElement control)
        {
            try
            {
                var window = Window.GetWindow(control);
                var rootPos = control.TransformToAncestor(window).Transform(new Point(0, 0));
                // The target is centred horizontally and about 30% down from the top; a 200×60
                // element at (10,20) in its window gives (110, about 38).
                var mouseOffset = new Point(
                    rootPos.X + control.ActualWidth / 2.0,
                    rootPos.Y + control.ActualHeight / 3.333);

                // SetCursorPos takes screen coordinates, so the window-relative point is converted
                // first.
                var screenPos = window.PointToScreen(mouseOffset);

                // Saved so the cursor can be put back after the click.
                var currentMouseCoords = GetMousePosition();
                var currentCursor = control.Cursor;

                //(hide the cursor)
                Mouse.SetCursor(Cursors.None);
                var sw = Stopwatch.StartNew();

                // The do-while sets the position at least once, then keeps setting it for about
                // 250 ms, blocking the calling thread.
                do
                {
                    //(move the mouse)
                    SetCursorPos((int)screenPos.X, (int)screenPos.Y);

                } while (sw.ElapsedMilliseconds <= 250);

                //(now click)
                LeftClick((int)screenPos.X, (int)screenPos.Y);
                SetCursorPos((int)currentMouseCoords.X, (int)currentMouseCoords.Y);

                control.Cursor = currentCursor;
            }
            catch (Exception e) { }
        }


        public static void LeftClick(int x, int y)
        {
            // Both flags in one call produce a press followed by a release.
            MouseEvent(MOUSEEVENTF_LEFTDOWN | MOUSEEVENTF_LEFTUP, (uint)x, (uint)y, 0, 0);
        }

        public static Point GetMousePosition()
        {
            MouseController.GetCursorPos(out var p);
            return p;
        }
    }
}
