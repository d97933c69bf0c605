using System;
using System.IO;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fennedor.Helpers {

    public static class ImageHelper {
        public static BitmapImage LoadBitmapFromFile(string path) {
            var image = new BitmapImage();
            // FileShare.Read lets other readers open the file while it is being loaded.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                using (var weakstream = new WeakReferenceStream(stream)) {
                    image.BeginInit();
                    // OnLoad decodes the whole image during EndInit, so the bitmap keeps no
                    // reference to the stream once it is closed.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = weakstream;
                    image.EndInit();
                    // Freezing makes the bitmap read-only so it can be used from threads other
                    // than the one that loaded it.
                    image.Freeze();
                }
                stream.Close();
            }
            return image;
        }
        public static BitmapImage LoadBitmapFromResource(Uri uri) {
            // Resource streams are disposed just as file streams are, so the same OnLoad rule
            // applies here.
            var streaminfo = Application.GetResourceStream(uri);
            var image = new BitmapImage();

            using (var stream = streaminfo.Stream) {
                using (var weakstream = new WeakReferenceStream(stream)) {
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = weakstream;
                    image.EndInit();
                    image.Freeze();
                }
                stream.Close();
            }
            return image;
        }

        /// <summary>A frozen bitmap of the image file or pack URI.</summary>
        public static BitmapImage GetBitmapImage(string path) =>
            Uri.TryCreate(path, UriKind.Absolute, out var uri) ? GetBitmapImage(uri) : LoadBitmapFromFile(path);

        /// <summary>A frozen bitmap of a pack or file URI.</summary>
        public static BitmapImage GetBitmapImage(Uri uri)
        {
            if (uri.IsAbsoluteUri && uri.IsFile)
                return LoadBitmapFromFile(uri.LocalPath);
            return LoadBitmapFromResource(uri);
        }

        /// <summary>A frozen bitmap of encoded image bytes (PNG, JPEG, ...).</summary>
        public static BitmapImage GetBitmapImage(byte[] data)
        {
            var image = new BitmapImage();
            using (var stream = new MemoryStream(data)) {
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
            }
            return image;
        }

        /// <summary>A frozen bitmap of a GDI+ image, passed on as PNG.</summary>
        public static BitmapImage GetBitmapImage(System.Drawing.Image image)
        {
            using (var stream = new MemoryStream()) {
                image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return GetBitmapImage(stream.ToArray());
            }
        }

        /// <summary>
        /// The clockwise rotation (0, 90, 180 or 270) the file's EXIF orientation asks for; 0 when
        /// the file has none or can't be read.
        /// </summary>
        public static int ReadExifOrientation(string path)
        {
            try {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    var frame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    if (frame.Metadata is BitmapMetadata metadata && metadata.ContainsQuery("System.Photo.Orientation")) {
                        switch (Convert.ToInt32(metadata.GetQuery("System.Photo.Orientation"))) {
                            case 3: return 180;
                            case 6: return 90;
                            case 8: return 270;
                        }
                    }
                }
            }
            catch (Exception) {
            }
            return 0;
        }

        /// <summary>
        /// Saves a GDI+ image to the file in the format its extension names (.jpg/.jpeg, .bmp,
        /// .gif, .tif/.tiff; PNG otherwise).
        /// </summary>
        public static Task SaveAsImageAsync(System.Drawing.Image image, string path)
        {
            return Task.Run(() => {
                System.Drawing.Imaging.ImageFormat format;
                switch (Path.GetExtension(path).ToLowerInvariant()) {
                    case ".jpg":
                    case ".jpeg": format = System.Drawing.Imaging.ImageFormat.Jpeg; break;
                    case ".bmp": format = System.Drawing.Imaging.ImageFormat.Bmp; break;
                    case ".gif": format = System.Drawing.Imaging.ImageFormat.Gif; break;
                    case ".tif":
                    case ".tiff": format = System.Drawing.Imaging.ImageFormat.Tiff; break;
                    default: format = System.Drawing.Imaging.ImageFormat.Png; break;
                }
                lock (image) {
                    image.Save(path, format);
                }
            });
        }

        /// <summary>
        /// Saves the bitmap as PNG, scaled to fit within width x height (aspect kept) when a size is
        /// given; ".png" is added to a path without it.
        /// </summary>
        public static Task SaveAsPngAsync(BitmapSource bitmap, string path, int width = 0, int height = 0)
        {
            BitmapSource source = bitmap;
            if (width > 0 && height > 0 && bitmap.PixelWidth > 0 && bitmap.PixelHeight > 0) {
                double scale = Math.Min((double)width / bitmap.PixelWidth, (double)height / bitmap.PixelHeight);
                source = new TransformedBitmap(bitmap, new ScaleTransform(scale, scale));
            }
            if (source.CanFreeze && !source.IsFrozen)
                source.Freeze();
            var file = PngPath(path);
            return Task.Run(() => WritePng(source, file));
        }

        /// <summary>
        /// Renders the visual (as it is laid out now, at screen resolution) and saves it as PNG;
        /// <paramref name="margin"/> pixels of transparent border are added on every side.
        /// ".png" is added to a path without it. True once written.
        /// </summary>
        public static async Task<bool> SaveAsPngAsync(Visual visual, string path, int margin = 0)
        {
            var bitmap = await TakeSnapshot(visual, margin);
            var file = PngPath(path);
            await Task.Run(() => WritePng(bitmap, file));
            return true;
        }

        /// <summary>
        /// A frozen bitmap of the visual as laid out now, at the resolution of its screen, with
        /// <paramref name="margin"/> pixels of transparent border on every side.
        /// </summary>
        public static Task<BitmapSource> TakeSnapshot(Visual visual, int margin = 0)
        {
            return UIThreadHelper.RunAsync(() => {
                var bounds = VisualTreeHelper.GetDescendantBounds(visual);
                if (visual is UIElement element)
                    bounds = new Rect(element.RenderSize);
                var dpi = VisualTreeHelper.GetDpi(visual);
                int pixelWidth = Math.Max(1, (int)Math.Ceiling(bounds.Width * dpi.DpiScaleX) + 2 * margin);
                int pixelHeight = Math.Max(1, (int)Math.Ceiling(bounds.Height * dpi.DpiScaleY) + 2 * margin);

                var drawing = new DrawingVisual();
                using (var context = drawing.RenderOpen()) {
                    var brush = new VisualBrush(visual) { Stretch = Stretch.Fill, ViewboxUnits = BrushMappingMode.Absolute, Viewbox = bounds };
                    context.DrawRectangle(brush, null, new Rect(margin / dpi.DpiScaleX, margin / dpi.DpiScaleY, bounds.Width, bounds.Height));
                }
                var target = new RenderTargetBitmap(pixelWidth, pixelHeight, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
                target.Render(drawing);
                target.Freeze();
                return (BitmapSource)target;
            });
        }

        /// <summary>
        /// Renders the visual, stretched to <paramref name="outputSize"/> pixels, and writes it to
        /// <paramref name="path"/> in the format named by <paramref name="extension"/> (.jpg/.jpeg,
        /// .bmp, .gif, .tif/.tiff; PNG otherwise).
        /// </summary>
        public static Task SaveAsImage(Visual visual, string path, string extension, Size outputSize)
        {
            var bitmap = UIThreadHelper.Run(() => {
                var bounds = visual is UIElement element ? new Rect(element.RenderSize) : VisualTreeHelper.GetDescendantBounds(visual);
                int width = Math.Max(1, (int)Math.Round(outputSize.Width));
                int height = Math.Max(1, (int)Math.Round(outputSize.Height));
                var drawing = new DrawingVisual();
                using (var context = drawing.RenderOpen()) {
                    var brush = new VisualBrush(visual) { Stretch = Stretch.Fill, ViewboxUnits = BrushMappingMode.Absolute, Viewbox = bounds };
                    context.DrawRectangle(brush, null, new Rect(0, 0, width, height));
                }
                var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                target.Render(drawing);
                target.Freeze();
                return (BitmapSource)target;
            });
            return Task.Run(() => {
                BitmapEncoder encoder = (extension ?? string.Empty).ToLowerInvariant() switch {
                    ".jpg" or ".jpeg" => new JpegBitmapEncoder(),
                    ".bmp" => new BmpBitmapEncoder(),
                    ".gif" => new GifBitmapEncoder(),
                    ".tif" or ".tiff" => new TiffBitmapEncoder(),
                    _ => new PngBitmapEncoder(),
                };
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    encoder.Save(stream);
                }
            });
        }

        private static string PngPath(string path)
            => path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? path : path + ".png";

        private static void WritePng(BitmapSource source, string path)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)) {
                encoder.Save(stream);
            }
        }
    }

}
