/*
 * Renders one page of a PDF file into a frozen WPF bitmap, optionally cropped to a region and
 * scaled to a requested pixel size. RenderPdfPageAsync gets the document from GetDocumentAsync,
 * which checks a path-keyed dictionary and otherwise loads the file through Windows.Data.Pdf
 * inside Workspace.Impersonate. The page is rendered into an in-memory stream, then decoded on a
 * thread-pool thread with the WPF decoder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Numerics;
using Splat;
using Fennedor.Helpers;
using Windows.Data.Pdf;
using Windows.Devices.Enumeration;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Storage.Streams;
using WMP = System.Windows.Media.PixelFormat;


public static class PdfDocPageZoomHelper
{
    /// <summary>
    /// Keyed by the exact path string, so differently written paths to one file are separate keys.
    /// </summary>
    private static ConcurrentDictionary<string, PdfDocument> _cache = new ConcurrentDictionary<string, PdfDocument>();

    // GetDocumentAsync
    public static async Task<PdfDocument> GetDocumentAsync(string pdfFilePath)
    {
        if (!_cache.TryGetValue(pdfFilePath, out var pdfDocument))
        {
            // pdfDocument is assigned inside the lambda, so if loading throws, the error is only
            // logged and the method returns null.
            await Fennedor.Helpers.IO.Workspace.Impersonate(async () =>
            {
                try
                {
                    var file = await StorageFile.GetFileFromPathAsync(pdfFilePath);
                    // Ensure that the file handle is closed quickly so that no other process is left with file lock
                    using var fileHandle = file.CreateSafeFileHandle(FileAccess.Read, FileShare.Read);

                    pdfDocument = await PdfDocument.LoadFromFileAsync(file);
                }
                catch (Exception e)
                {
                    LogHost.Default.Error(e.Message, nameof(GetDocumentAsync));
                }
            });
        }

        return pdfDocument;
    }

    // returns BitmapSource or null   
    public static async Task<BitmapSource?> RenderPdfPageAsync(
        string pdfFilePath,
        uint pageIndex,
        Windows.Foundation.Rect? sourceRect = null,
        uint? destinationWidth = null,  // destination width will decide the output size
        uint? destinationHeight = null, // destination height
        CancellationToken cancellationToken = default)
    {
        // Every failure, including a null document from GetDocumentAsync failing at PageCount, is
        // swallowed and yields null.
        try
        {
            PdfDocument pdfDocument = await GetDocumentAsync(pdfFilePath);
            if (pageIndex >= pdfDocument.PageCount)
                throw new ArgumentOutOfRangeException("pageIndex", "Page index out of range.");

            using PdfPage pane = pdfDocument.GetPage(pageIndex);

            // sourceRect is based on rendered size, need to calculate correct output size and source rect
            var width = pane.Size.Width;
            var height = pane.Size.Height;
            // Ratio of page units to destination pixels, so sourceRect in output pixels can be
            // mapped back to page units. Example: page width 612 and destinationWidth 1224 give xr
            // 0.5, so a Left of 200 becomes 100. With no destination size the ratio is 1.
            float xr = (float)width / (float)(destinationWidth ?? width);
            float yr = (float)height / (float)(destinationHeight ?? height);

            PdfPageRenderOptions options = new PdfPageRenderOptions();
            if (sourceRect != null)
            {
                var sr = sourceRect.Value;
                options.SourceRect = new Windows.Foundation.Rect(
                    sr.Left * xr,
                    sr.Top * yr,
                    sr.Width * xr,
                    sr.Height * yr
                );
            }
            if (destinationWidth != null)
            {
                options.DestinationWidth = destinationWidth.Value;
            }
            if (destinationHeight != null)
            {
                options.DestinationHeight = destinationHeight.Value;
            }
            using var stream = new InMemoryRandomAccessStream();
            await pane.RenderToStreamAsync(stream, options);

            pane.Dispose();

            // Decoding runs off the calling thread, and the result is frozen so that any thread,
            // such as the UI thread, can use it.
            return await Task.Run(() =>
            {
                using var inputStream = stream.AsStreamForRead();
                // OnLoad reads all pixels during Create, which is why the input stream can be
                // disposed right after.
                var decoder = BitmapDecoder.Create(
                                    inputStream,
                                    BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                                    BitmapCacheOption.OnLoad);

                inputStream.Dispose();

                var frame = decoder.Frames[0];
                frame.Freeze(); // Freeze the BitmapFrame to ensure it is immutable

                // Copies the decoded frame into a new bitmap, which is frozen before it is
                // returned.
                var manipulatedSource = new WriteableBitmap(frame);
                manipulatedSource.Freeze(); // Also freeze the WriteableBitmap if worried about thread safety
                stream.Dispose();

                return manipulatedSource;
            });
        }
        catch (Exception) { return null; }
    }
}
