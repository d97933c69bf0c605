/*
 * Describes single touch points and frames of them, with deep copies so a snapshot can be kept
 * while the live objects change.
 */
using System;
using System.Collections.Generic;

namespace ShadowSense
{
    /// <summary>
    /// Structure defining a single touch point.
    /// </summary>
    public class ShadowSenseTouch
    {
        public StylusMode Mode { get; set; }
        public TouchType Type {get; set;}
        public int Id { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public TouchState State { get; set; }
        public bool Hover { get; set; }
        public int SyncId { get; set; }
        public int Debug1 { get; set; }
        public int Debug2 { get; set; }
        public int Tick { get; set; }
        public int RawWidth { get; set; }

        /// <summary>
        /// Copies all fourteen properties into a new instance. A property added later must also be
        /// added here, or clones will carry its default value.
        /// </summary>
        public ShadowSenseTouch Clone()
        {
            return new ShadowSenseTouch()
            {
                Id = Id,
                X = X,
                Y = Y,
                Width = Width,
                Height = Height,
                State = State,
                Mode = Mode,
                Type = Type,
                Hover = Hover,
                SyncId = SyncId,
                Debug1 = Debug1,
                Debug2 = Debug2,
                Tick = Tick,
                RawWidth = RawWidth,
            };
        }

        /// <summary>
        /// Shows only Id, Mode, Type, position and State; the size, hover, sync and debug fields
        /// are left out.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Touch: {0} Mode:{1}, Type:{2}, Position: {3},{4} State:{5}", Id, Mode, Type, X, Y, State);
        }
    }

    public class ShadowSenseTouchFrame : List<ShadowSenseTouch>
    {
        public ShadowSenseTouchFrame()
            : base()
        {
        }

        /// <summary>
        /// Copies references only, so the new frame shares its touch objects with the source; use
        /// Clone for independent copies.
        /// </summary>
        public ShadowSenseTouchFrame(IEnumerable<ShadowSenseTouch> collection)
            : base(collection)
        {
        }

        /// <summary>
        /// Clones each touch in order, so changes to the copy never reach the original's touches.
        /// </summary>
        public ShadowSenseTouchFrame Clone()
        {
            var cloned = new ShadowSenseTouchFrame();
            foreach (var t in this)
            {
                cloned.Add(t.Clone());
            }
            return cloned;
        }
    }
}
