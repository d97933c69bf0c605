using System;
using System.Collections.Concurrent;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Streams stage content into an annotation sheet: one streamer per sheet (by the sheet's
    /// ScribbleID) holding the latest frame; the streaming calls go to the streamer made last.
    /// </summary>
    public class ScribbleSheetStreamerManager
    {
        private readonly ConcurrentDictionary<Guid, ScribbleSheetStreamer> streamers = new ConcurrentDictionary<Guid, ScribbleSheetStreamer>();
        private ScribbleSheetStreamer current;

        public static ScribbleSheetStreamerManager Instance { get; } = new ScribbleSheetStreamerManager();

        public ScribbleSheetStreamer GetOrCreateStreamer(Guid scribbleId)
        {
            current = streamers.GetOrAdd(scribbleId, id => new ScribbleSheetStreamer(id));
            return current;
        }

        /// <summary>Sends a picture of the media item's view, as the stage shows it now.</summary>
        public void StreamMediaItemInScribble(FrameworkElement view, StageViewModel stage)
        {
            if (current == null || view.ActualWidth < 1 || view.ActualHeight < 1)
                return;
            var dpi = VisualTreeHelper.GetDpi(view);
            var bitmap = new RenderTargetBitmap((int)(view.ActualWidth * dpi.DpiScaleX), (int)(view.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bitmap.Render(view);
            bitmap.Freeze();
            current.Frames.OnNext(bitmap);
        }

        /// <summary>Sends the mirrored screen's current image.</summary>
        public void StreamBitmapSourceInScribble(IScreenMirrorService service, BitmapSource bitmapSource, StageViewModel stage)
        {
            if (current == null || bitmapSource == null)
                return;
            current.Frames.OnNext(bitmapSource);
        }
    }

    /// <summary>The frames streamed into one annotation sheet; a new subscriber gets the latest at once.</summary>
    public class ScribbleSheetStreamer
    {
        public ScribbleSheetStreamer(Guid scribbleId)
        {
            ScribbleID = scribbleId;
        }

        public Guid ScribbleID { get; }

        public BehaviorSubject<BitmapSource> Frames { get; } = new BehaviorSubject<BitmapSource>(null);
    }
}
