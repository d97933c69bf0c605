/*
 * Turns plain-text files into a PDF and then into a thumbnail of that PDF's first page.
 * CreateDocumentAsync reads the file, lays the text out on a new Spire.Pdf document with the
 * shared static font, brush, spacing and layout, and saves it to dst. CreateThumbnailImageAsync
 * first calls CreateDocumentAsync to build the PDF at the source's .pdf cache path. It then
 * renders page 0 with PdfiumViewer at a size that keeps the page's aspect ratio, converts the
 * result to a frozen WPF bitmap and saves it as the PNG at dst. Every outcome is reported as a
 * status rather than thrown.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Spire.Pdf;
using Spire.Pdf.Graphics;
using Fennedor.Helpers;
using System.Drawing;
using PdfiumViewer;
using Fennedor.Reactiv.Helpers;
using Splat;

namespace Fennedor.Reactiv.Cache
{
    public class ReactivCacheCreatorText : ReactivCacheCreatorPdf
    {
        /// <summary>
        /// These settings are shared by every conversion: 11-point Times Roman in black, text that
        /// breaks at the page end and paginates onto new pages, and a line spacing of 20.
        /// </summary>
        public readonly static PdfFont TEXTFILEFONT = new PdfFont(PdfFontFamily.TimesRoman, 11);
        public readonly static PdfBrush TEXTFILEBRUSH = PdfBrushes.Black;
        public readonly static PdfTextLayout TEXTFILELAYOUT = new PdfTextLayout { Break = PdfLayoutBreakType.FitPage, Layout = PdfLayoutType.Paginate };
        public readonly static PdfStringFormat TEXTFILESTRINGLAYOUT = new PdfStringFormat { LineSpacing = 20 };


        public ReactivCacheCreatorText()
            : base()
        {
        }
        public override string[] FileExtensions
        {
            get
            {
                return ReactivSuite.TextFiles;
            }
        }
        public override int GCWeight
        {
            get
            {
                return 1;
            }
        }
        public override Task<ReactivCacheStatus> CreateDocumentAsync(string src, string dst, CancellationToken cancellationToken, IProgress<double> progress = null)
        {
            return ComTask.Run(async () =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The whole file is read into one string before any layout starts.
                    var txt = Fennedor.Helpers.IO.File.ReadAllText(src);

                    Spire.Pdf.PdfDocument doc = new Spire.Pdf.PdfDocument();

                    // Add a page
                    PdfPageBase page = doc.Sections.Add().Pages.Add();

                    // One widget holds all of the text. Because the layout uses FitPage with
                    // Paginate, long text flows past the first page onto pages the library adds.
                    PdfTextWidget widget = new PdfTextWidget(txt, TEXTFILEFONT, TEXTFILEBRUSH);
                    float y = 0f;
                    // The bounds start at the top-left corner (y = 0) and cover the page's full
                    // client area.
                    RectangleF bounds = new RectangleF(new PointF(0, y), page.Canvas.ClientSize);
                    widget.StringFormat = TEXTFILESTRINGLAYOUT;
                    // The layout result is discarded; only the drawn document is used afterwards.
                    _ = widget.Draw(page, bounds, TEXTFILELAYOUT);

                    // The save is awaited before Dispose, so the document is still live while it
                    // is written.
                    await IODocHelper.SaveToFileAsync(doc, dst);
                    doc.Dispose();
                    return ReactivCacheStatus.Success;
                }
                catch (OperationCanceledException)
                {
                    return ReactivCacheStatus.Canceled;
                }
                catch (Exception e)
                {
                    this.Log().Info(e, "Error creating xps document " + src);
                    return ReactivCacheStatus.Failed;
                }
            });
        }
        public override Task<ReactivCacheResult> CreateThumbnailImageAsync(string src, string dst, System.Windows.Size thumb, CancellationToken cancellationToken, IProgress<double> progress)
        {
            return ComTask.Run(async () =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The intermediate PDF goes to the source's cache path with a .pdf extension,
                    // kept apart from dst, which receives the PNG.
                    var pdf = ReactivSuite.GetCacheFilePath(src, ".pdf");

                    // The nested conversion is waited on through Result. Any non-Success status,
                    // such as Canceled or Failed, is passed straight back with no image.
                    var pdfStatus = CreateDocumentAsync(src, pdf, cancellationToken, progress).Result;
                    if (pdfStatus != ReactivCacheStatus.Success)
                    {
                        return new ReactivCacheResult(pdfStatus, null, ReactivCacheOperation.Create);
                    }

                    //use PdfiumViewer which requires the Pdfium dlls to be on the computer
                    using (PdfiumViewer.PdfDocument pdfDoc = PdfiumViewer.PdfDocument.Load(pdf))
                    {
                        //https://stackoverflow.com/questions/1940581/c-sharp-image-resizing-to-different-size-while-preserving-aspect-ratio
                        var imgSize = pdfDoc.PageSizes[0];

                        // resize the image, maintaining the aspect ratio
                        var asp = imgSize.Width / imgSize.Height;

                        // calculate width and height for ratio to work
                        var imageRatio = thumb.Width / thumb.Height;
                        // The size is fitted to the thumbnail box by its constraining side. For a
                        // box of 200 by 100 (ratio 2) and a portrait page with asp 0.75, the ratio
                        // exceeds asp, so width is 200 and height is 200 / 0.75 ≈ 266.7. For a
                        // wide page with asp 3, height stays 100 and width becomes 300.
                        var newWidth = (imageRatio > asp ? thumb.Width : thumb.Height * asp);
                        var newHeight = imageRatio > asp ? thumb.Width / asp : thumb.Height;
                        BitmapSource bs = null;

                        // Page 0 is rendered at the computed size, with both dimensions truncated
                        // to int.
                        using (Image img = pdfDoc.Render(0, (int)newWidth, (int)newHeight, dpiX: 1, dpiY: 1, forPrinting: false))
                        {
                            //https://stackoverflow.com/a/22285976
                            //Create WPF BitmapSource directly, was causing problems with the image not being freed and DevEx complaining the file was being used by another process
                            if (img != null)
                            {
                                // GetHbitmap creates a GDI handle from which the WPF copy is
                                // built. The handle is released with DeleteObject as soon as the
                                // copy exists. Freeze then makes the copy usable from other
                                // threads.
                                var bmp = ((Bitmap)img).GetHbitmap();
                                bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(bmp, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                                NativeMethods.DeleteObject(bmp); //delete the Bitmap
                                bs.Freeze();

                                //Save Bitmap as .png image to cache
                                await ImageHelper.SaveAsImageAsync(img, dst);
                            }
                        }

                        // If Render returned null, bs is still null here and no PNG has been
                        // written, but the status is Success.
                        return new ReactivCacheResult(ReactivCacheStatus.Success, bs, ReactivCacheOperation.Create);
                    }
                }
                catch (ArgumentException)
                {
                    //File probably locked or previously rendered and being accessed by another process
                    return new ReactivCacheResult(ReactivCacheStatus.Locked, null, ReactivCacheOperation.Create);
                }
                catch (OperationCanceledException)
                {
                    return new ReactivCacheResult(ReactivCacheStatus.Canceled, null, ReactivCacheOperation.Create);
                }
                catch (Exception e)
                {
                    // An ArgumentException is caught earlier and reported as Locked, so only the
                    // remaining exceptions are logged and reported as Failed.
                    this.Log().Info(e, "Error creating image for " + src);
                    return new ReactivCacheResult(ReactivCacheStatus.Failed, null, ReactivCacheOperation.Create);
                }
            });
        }
    }
}
