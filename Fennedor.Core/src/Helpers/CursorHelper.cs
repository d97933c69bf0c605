using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fennedor.Helpers
{
    /// <summary>
    /// Makes mouse cursors from WPF elements.
    /// </summary>
    public static class CursorHelper
    {
        /// <summary>
        /// Renders the element at the given size (device-independent units, 96 dpi) into a cursor
        /// whose hot spot is (hotSpotX, hotSpotY) pixels from its top left corner. The element is
        /// measured and arranged here, so it need not be shown.
        /// </summary>
        public static Cursor CreateCursor(FrameworkElement element, int hotSpotX, int hotSpotY, double width, double height)
        {
            int pixelWidth = Math.Max(1, Math.Min(256, (int)Math.Ceiling(width)));
            int pixelHeight = Math.Max(1, Math.Min(256, (int)Math.Ceiling(height)));

            element.Measure(new Size(width, height));
            element.Arrange(new Rect(0, 0, width, height));
            element.UpdateLayout();

            var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(element);

            byte[] png;
            using (var pngStream = new MemoryStream())
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                encoder.Save(pngStream);
                png = pngStream.ToArray();
            }

            // A .cur file with one PNG image: ICONDIR (type 2 = cursor), one ICONDIRENTRY whose
            // planes/bit count fields hold the hot spot, then the image data.
            var cursorStream = new MemoryStream();
            var writer = new BinaryWriter(cursorStream);
            writer.Write((ushort)0);
            writer.Write((ushort)2);
            writer.Write((ushort)1);
            writer.Write((byte)(pixelWidth >= 256 ? 0 : pixelWidth));
            writer.Write((byte)(pixelHeight >= 256 ? 0 : pixelHeight));
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((ushort)Math.Max(0, Math.Min(pixelWidth - 1, hotSpotX)));
            writer.Write((ushort)Math.Max(0, Math.Min(pixelHeight - 1, hotSpotY)));
            writer.Write(png.Length);
            writer.Write(6 + 16);
            writer.Write(png);
            writer.Flush();
            cursorStream.Position = 0;
            return new Cursor(cursorStream, true);
        }
    }
}
