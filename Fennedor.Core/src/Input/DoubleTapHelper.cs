using System;
using System.Windows;
using System.Windows.Input;

namespace Fennedor.Input
{
    /// <summary>
    /// An element that recognises double taps keeps its last tap here.
    /// </summary>
    public interface IDoubleTapHandler
    {
        DoubleTapHelper.TouchInfo lastTap { get; set; }
    }

    /// <summary>
    /// Double tap recognition: a tap is the second of a double tap when it comes within
    /// MaxInterval of the previous one and within MaxDistance (device-independent units) of it.
    /// The second tap is not remembered, so a third tap starts anew.
    /// </summary>
    public static class DoubleTapHelper
    {
        public static readonly TimeSpan MaxInterval = TimeSpan.FromMilliseconds(500);

        public const double MaxDistance = 40;

        public class TouchInfo
        {
            public TouchInfo(int timestamp, Point position)
            {
                Timestamp = timestamp;
                Position = position;
            }

            /// <summary>Input timestamp (milliseconds) of the tap.</summary>
            public int Timestamp { get; }

            /// <summary>Position of the tap on the handler element.</summary>
            public Point Position { get; }
        }

        public static bool IsDoubleTap(this IDoubleTapHandler handler, ReactivPointerArgs e)
        {
            var position = e.GetPosition(handler as IInputElement);
            var last = handler.lastTap;
            bool isDoubleTap = last != null
                && unchecked(e.Timestamp - last.Timestamp) >= 0
                && unchecked(e.Timestamp - last.Timestamp) <= MaxInterval.TotalMilliseconds
                && (position - last.Position).Length <= MaxDistance;

            handler.lastTap = isDoubleTap ? null : new TouchInfo(e.Timestamp, position);
            return isDoubleTap;
        }
    }
}
