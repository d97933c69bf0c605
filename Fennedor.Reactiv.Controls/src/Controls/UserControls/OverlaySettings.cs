/*
 * A plain settings record for an overlay, with no behaviour of its own.
 */
using System;

namespace Fennedor.Reactiv.Controls.UserControls
{
    public class OverlaySettings
    {
        public string ID { get; set; }
        public double PixelPercentage { get; set; }
        public int MinNoiseValue { get; set; }
        public int MaxNoiseValue { get; set; }
        /// <summary>
        /// As a byte, Alpha is limited to 0 through 255.
        /// </summary>
        public byte Alpha { get; set; }
        public double ColorSaturation { get; set; }
        public double FPS { get; set; }
        public int HorizontalResolution { get; set; }
        public int VerticalResolution { get; set; }
        public DateTime CreationTime { get; set; }
    }
}
