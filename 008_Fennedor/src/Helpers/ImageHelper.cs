using System;
using System.IO;
using System.Windows;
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
    }

}
