using System;
using System.Runtime.InteropServices;

namespace Fennedor.Helpers
{
    /// <summary>
    /// How long the user has not touched the mouse, keyboard, pen or screen, read from the system
    /// (GetLastInputInfo): the screen saver polls this.
    /// </summary>
    public class IdleTimeInfo
    {
        public DateTime LastInputTime { get; set; }

        public TimeSpan IdleTime { get; set; }
    }

    public static class IdleTimeDetector
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        public static IdleTimeInfo GetIdleTimeInfo()
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            uint idleMilliseconds = 0;
            if (GetLastInputInfo(ref info))
            {
                // Both counts are milliseconds since start-up and wrap together after 49.7 days,
                // so the unsigned difference stays right across the wrap.
                idleMilliseconds = unchecked((uint)Environment.TickCount - info.dwTime);
            }
            var idle = TimeSpan.FromMilliseconds(idleMilliseconds);
            return new IdleTimeInfo
            {
                IdleTime = idle,
                LastInputTime = DateTime.Now - idle
            };
        }
    }
}
