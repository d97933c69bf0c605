/*
 * Holds four edge values of a rectangular mask, starting at Top 0, Left 0, Bottom 100 and Right
 * 100, so a new mask spans 0 to 100 on both axes. Clone returns a separate copy, also through
 * ICloneable.
 */
using System;

namespace ShadowSense.Models
{
    [Serializable]
    public class ScreenMask : ICloneable
    {
        public double Top { get; set; }

        public double Left { get; set; }

        public double Bottom { get; set; } = 100;

        public double Right { get; set; } = 100;

        public ScreenMask Clone ( )
        {
            return new ScreenMask ( )
            {
                Top = this.Top,
                Left = this.Left,
                Bottom = this.Bottom,
                Right = this.Right,
            };
        }

        #region ICloneable Members

        object ICloneable.Clone ( )
        {
            return this.Clone ( );
        }

        #endregion
    }
}
