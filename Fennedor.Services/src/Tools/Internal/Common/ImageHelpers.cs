using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using Fennedor.Services.Models;

namespace Fennedor.Services.Tools.Internal.Common
{
    /// <summary>
    /// Converts, scales, and crops lock-screen images, and builds rounded-rectangle paths.
    /// </summary>
    class ImageHelpers
    {
        /// <summary>
        /// Returns .jpg and .jpeg paths unchanged. Other files are saved as a JPEG next to the
        /// source: "photo.png" becomes "photo.jpg", or "photo_1.jpg", "photo_2.jpg" and so on if
        /// the earlier names can't be freed. The source file is left in place.
        /// </summary>
        public static string ConvertToJpg(string imagePath)
        {
            FileInfo imgInfo = new FileInfo(imagePath);
            if (imgInfo.Extension.ToLower() == ".jpg" || imgInfo.Extension.ToLower() == ".jpeg")
                return imagePath;

            // The image is written to this fixed temp name first, so a failed save never leaves a
            // half-written file under the final name.
            string tempFile = Path.Combine(imgInfo.Directory.FullName, "Temp_Data_File.jpg");
            string newName = imgInfo.Name.Substring(0, imgInfo.Name.IndexOf(imgInfo.Extension));

            string jpegPath = Path.Combine(imgInfo.Directory.FullName, $"{newName}.jpg");
            using (Image tempImage = Image.FromFile(imagePath))
                tempImage.Save(tempFile, ImageFormat.Jpeg);

            try
            {
                // if one is on the path, try to remove it. will fail if its locked, so fall back to rename
                if (File.Exists(jpegPath))
                    File.Delete(jpegPath);
            }
            catch { }

            // if one is on the path, rename it so we dont loose it, but also dont get locked off
            if (File.Exists(jpegPath))
            {
                int i = 1;
                while (File.Exists(jpegPath))
                {
                    jpegPath = Path.Combine(imgInfo.Directory.FullName, $"{newName}_{i++}.jpg");
                }
                File.Move(tempFile, jpegPath);
            }
            else
            {
                File.Move(tempFile, jpegPath);
            }
            return jpegPath;
        }

        /// <summary>
        /// Zero width, height or resolution fall back to the image's own values, and those values
        /// are written back into info. BitsPerPixel ends up used as the DPI in CropImage.
        /// </summary>
        public static Image ResizeAndClipImage(LockScreenModel info)
        {
            using (Image img = Image.FromFile(info.BackgroundImagePath))
            {
                info.ScreenWidth = info.ScreenWidth == 0 ? img.Width : info.ScreenWidth;
                info.ScreenHeight = info.ScreenHeight == 0 ? img.Height : info.ScreenHeight;
                info.BitsPerPixel = info.BitsPerPixel == 0 ? (int)img.HorizontalResolution : info.BitsPerPixel;

                return HardResizeImage(img, info.ScreenWidth, info.ScreenHeight, info.BitsPerPixel);
            }
        }

        /// <summary>
        /// Builds a closed path clockwise from the top-left corner. Each flag rounds one corner
        /// with an elliptical arc of the given radii, and straight sides join the arcs. The radii
        /// should be at most half the rectangle's width and height, or the arcs overlap.
        /// </summary>
        public static GraphicsPath MakeRoundedRect(
                RectangleF rect,
                float xradius, float yradius,
                bool round_tl, bool round_tr,
                bool round_br, bool round_bl)
        {
            PointF lineStart;
            PointF lineEnd;
            GraphicsPath path = new GraphicsPath();
            // Top left corner.
            if (round_tl)
            {
                // The arc sweeps 90 degrees starting at 180, which is the left-to-top quarter
                // inside a 2*xradius by 2*yradius box.
                path.AddArc(new RectangleF(rect.X, rect.Y,
                            2 * xradius, 2 * yradius),
                    180, 90);
                lineStart = new PointF(rect.X + xradius, rect.Y);
            }
            else
                lineStart = new PointF(rect.X, rect.Y);

            // Top side.
            if (round_tr)
                lineEnd = new PointF(rect.Right - xradius, rect.Y);
            else
                lineEnd = new PointF(rect.Right, rect.Y);
            path.AddLine(lineStart, lineEnd);

            // Top right corner.
            if (round_tr)
            {
                path.AddArc(new RectangleF(rect.Right - 2 * xradius, rect.Y,
                            2 * xradius, 2 * yradius),
                    270, 90);
                lineStart = new PointF(rect.Right, rect.Y + yradius);
            }
            else
                lineStart = new PointF(rect.Right, rect.Y);

            // Right side.
            if (round_br)
                lineEnd = new PointF(rect.Right, rect.Bottom - yradius);
            else
                lineEnd = new PointF(rect.Right, rect.Bottom);
            path.AddLine(lineStart, lineEnd);

            // Bottom right corner.
            if (round_br)
            {
                path.AddArc(new RectangleF(
                        rect.Right - 2 * xradius, rect.Bottom - 2 * yradius,
                        2 * xradius, 2 * yradius),
                    0, 90);
                lineStart = new PointF(rect.Right - xradius, rect.Bottom);
            }
            else
                lineStart = new PointF(rect.Right, rect.Bottom);

            // Bottom side.
            if (round_bl)
                lineEnd = new PointF(rect.X + xradius, rect.Bottom);
            else
                lineEnd = new PointF(rect.X, rect.Bottom);
            path.AddLine(lineStart, lineEnd);

            // Bottom left corner.
            if (round_bl)
            {
                path.AddArc(new RectangleF(
                        rect.X, rect.Bottom - 2 * yradius,
                        2 * xradius, 2 * yradius),
                    90, 90);
                lineStart = new PointF(rect.X, rect.Bottom - yradius);
            }
            else
                lineStart = new PointF(rect.X, rect.Bottom);

            // Left side.
            if (round_tl)
                lineEnd = new PointF(rect.X, rect.Y + yradius);
            else
                lineEnd = new PointF(rect.X, rect.Y);
            path.AddLine(lineStart, lineEnd);

            // Finish.
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Scales so the image covers newWidth x newHeight, keeping its aspect, then crops the
        /// top-left area. Returns null on failure, after logging.
        /// </summary>
        public static Image HardResizeImage(Image imageToResize, int newWidth, int newHeight, int bitsPerPixel)
        {
            try
            {
                imageToResize.RotateFlip(RotateFlipType.Rotate180FlipX);
                imageToResize.RotateFlip(RotateFlipType.Rotate180FlipX);

                // When the source is larger in both directions, it is scaled by the larger of the
                // width and height ratios, so it covers the target.
                // For example, 3840x2160 to 1920x1080 gives ratio 0.5, so 1920x1080. A taller
                // source ends up with extra height that the crop cuts off.
                if (imageToResize.Width >= newWidth && imageToResize.Height >= newHeight)
                {
                    float ratio = Math.Max(1.0f * newWidth / imageToResize.Width, 1.0f * newHeight / imageToResize.Height);

                    int width = Convert.ToInt32((imageToResize.Width * ratio));
                    int height = Convert.ToInt32((imageToResize.Height * ratio));
                    return CropImage(imageToResize.GetThumbnailImage(width, height, null, IntPtr.Zero), newWidth, newHeight, bitsPerPixel);
                }
                else
                {
                    // Otherwise it first scales up by the aspect ratio, at least 1, and then
                    // raises one side to the target if it is still short. For example, 800x600 to
                    // 1920x1080: ratio 1.333 gives 1067x800, which is too narrow, so ratio 2.4
                    // gives 1920x1440, cropped to 1920x1080.
                    float ratio = 1.0f * imageToResize.Width / imageToResize.Height;
                    // we want landscape
                    if (ratio < 1)
                        ratio = 1.0f * imageToResize.Height / imageToResize.Width;

                    // setting the larger size to fit the one with the problem
                    int width = Convert.ToInt32((imageToResize.Width * ratio));
                    int height = Convert.ToInt32((imageToResize.Height * ratio));
                    if (width < newWidth)
                    {
                        ratio = 1.0f * newWidth / imageToResize.Width;
                        width = Convert.ToInt32((imageToResize.Width * ratio));
                        height = Convert.ToInt32((imageToResize.Height * ratio));
                    }
                    else if (height < newHeight)
                    {
                        ratio = 1.0f * newHeight / imageToResize.Height;
                        width = Convert.ToInt32((imageToResize.Width * ratio));
                        height = Convert.ToInt32((imageToResize.Height * ratio));
                    }


                    return CropImage(imageToResize.GetThumbnailImage(width, height, null, IntPtr.Zero), newWidth, newHeight, bitsPerPixel);
                }
            }
            catch (Exception ex)
            {
                Logger.Config.LogError(ex, true);
                return null;
            }
        }

        /// <summary>
        /// Copies the width x height area starting at (startAtX, startAtY) into a new 24-bit bitmap
        /// and re-encodes it as JPEG. It disposes the input image. The returned image depends on
        /// the MemoryStream, which stays open.
        /// </summary>
        private static Image CropImage(Image image, int width, int height, int bitsPerPixel, int startAtX = 0, int startAtY = 0)
        {
            try
            {
                Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                bmp.SetResolution(bitsPerPixel, bitsPerPixel);
                Graphics g = Graphics.FromImage(bmp);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                g.DrawImage(image, new Rectangle(0, 0, width, height), startAtX, startAtY, width, height, GraphicsUnit.Pixel);
                MemoryStream ms = new MemoryStream();
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                image.Dispose();
                bmp.Dispose();
                g.Dispose();

                return Image.FromStream(ms);
            }
            catch (Exception ex)
            {
                Logger.Config.LogError(ex, true);
                return null;
            }
        }

    }
}
