/*
 * Caches XPS files and renders the first page of each one as a PNG thumbnail.
 * CreateThumbnailImageAsync copies the source to its .xps cache path through CreateDocumentAsync.
 * CreateBitmapSourceFromXpsAsync then opens that copy, renders page 0 at its own size, round-trips
 * the render through PNG encoding into a frozen WriteableBitmap, and saves a scaled PNG to dst.
 * ClearThumbnailImageAsync and RenameThumbnailImageAsync handle the .png and the .xps cache files
 * in that order. Each method returns a status instead of throwing. The collection weight of 4 is
 * higher than the 1 reported by the sticky-note, text, video and web creators.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;
using Fennedor.Helpers;
using System.Windows.Documents;
using Splat;

namespace Fennedor.Reactiv.Cache
{
    public class ReactivCacheCreatorXps : ReactivCacheCreator
    {
        public ReactivCacheCreatorXps()
            : base()
        {
        }
        public override string[] FileExtensions
        {
            get
            {
                return ReactivSuite.XpsFiles;
            }
        }
        public override int GCWeight
        {
            get
            {
                return 4;
            }
        }
        /// <summary>
        /// Creates the cached document by copying src to dst, overwriting any existing file. The
        /// method is declared virtual rather than override and takes no progress argument.
        /// </summary>
        public virtual Task<ReactivCacheStatus> CreateDocumentAsync(string src, string dst, CancellationToken cancellationToken)
        {
            return ComTask.Run(async () =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await Fennedor.Helpers.IO.File.CopyAsync(src, dst, true);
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
        public override Task<ReactivCacheResult> CreateThumbnailImageAsync(string src, string dst, Size thumb, CancellationToken cancellationToken, IProgress<double> progress)
        {
            return ComTask.Run(async () =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var xps = ReactivSuite.GetCacheFilePath(src, ".xps");
                    // The copy is awaited before rendering starts, so the renderer opens a
                    // finished file. A non-Success copy status is passed back with no image.
                    var copyStatus = await CreateDocumentAsync(src, xps, cancellationToken);
                    if (copyStatus != ReactivCacheStatus.Success)
                    {
                        return new ReactivCacheResult(copyStatus, null, ReactivCacheOperation.Create);
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    // Rendering reads the cached .xps copy, not the original source.
                    return await CreateBitmapSourceFromXpsAsync(xps, dst, thumb, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return new ReactivCacheResult(ReactivCacheStatus.Canceled, null, ReactivCacheOperation.Create);
                }
                catch (Exception e)
                {
                    this.Log().Info(e, "Error creating thumbnail image for " + src);
                    return new ReactivCacheResult(ReactivCacheStatus.Failed, null, ReactivCacheOperation.Create);
                }
            });
        }
        /// <summary>
        /// Deletes the PNG at dst first and then the .xps copy at the source's cache path. If the
        /// first delete fails or is canceled, the method returns before the second one is tried.
        /// </summary>
        public override Task<ReactivCacheStatus> ClearThumbnailImageAsync(string src, string dst, CancellationToken cancellationToken)
        {
            return ComTask.Run(async () =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await Fennedor.Helpers.IO.File.DeleteAsync(dst);
                }
                catch (OperationCanceledException)
                {
                    return ReactivCacheStatus.Canceled;
                }
                catch (Exception e)
                {
                    this.Log().Info(e, "Error clearing thumbnail image for " + src);
                    return ReactivCacheStatus.Failed;
                }

                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var xps = ReactivSuite.GetCacheFilePath(src, ".xps");
                    await Fennedor.Helpers.IO.File.DeleteAsync(xps);
                }
                catch (OperationCanceledException)
                {
                    return ReactivCacheStatus.Canceled;
                }
                catch (Exception e)
                {
                    this.Log().Info(e, "Error clearing thumbnail xps for " + src);
                    return ReactivCacheStatus.Failed;
                }

                return ReactivCacheStatus.Success;
            });
        }
        /// <summary>
        /// Moves the cached .png and then the cached .xps from the old source's paths to the new
        /// source's paths. Each move is skipped when its old file does not exist, so a source with
        /// no cache entries returns Success. A failure on the PNG move returns before the XPS is
        /// touched.
        /// </summary>
        public override Task<ReactivCacheStatus> RenameThumbnailImageAsync(string srcOld, string srcNew, CancellationToken cancellationToken)
        {
            return ComTask.Run(async () =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Both the old and new PNG paths are derived from the source names, not passed
                    // in.
                    var dstOld = ReactivSuite.GetCacheFilePath(srcOld, ".png");
                    if (Fennedor.Helpers.IO.File.Exists(dstOld))
                    {
                        var dstNew = ReactivSuite.GetCacheFilePath(srcNew, ".png");
                        await Fennedor.Helpers.IO.File.MoveAsync(dstOld, dstNew);
                    }
                }
                catch (OperationCanceledException)
                {
                    return ReactivCacheStatus.Canceled;
                }
                catch (Exception e)
                {
                    this.Log().Info(e, "Error renaming thumbnail image for " + srcOld);
                    return ReactivCacheStatus.Failed;
                }

                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var xpsOld = ReactivSuite.GetCacheFilePath(srcOld, ".xps");
                    if (Fennedor.Helpers.IO.File.Exists(xpsOld))
                {
                    var xpsNew = ReactivSuite.GetCacheFilePath(srcNew, ".xps");
                        await Fennedor.Helpers.IO.File.MoveAsync(xpsOld, xpsNew);
                    }
                }
                catch (OperationCanceledException)
                {
                    return ReactivCacheStatus.Canceled;
                }
                catch (Exception e)
                {
                    this.Log().Info(e, "Error clearing thumbnail xps for " + srcOld);
                    return ReactivCacheStatus.Failed;
                }

                return ReactivCacheStatus.Success;
            });
        }
        /// <summary>
        /// Renders page 0 of an XPS file to a frozen bitmap and saves it as a PNG. The finally
        /// block closes the opened document and its package and unregisters the package, whatever
        /// the outcome.
        /// </summary>
        private Task<ReactivCacheResult> CreateBitmapSourceFromXpsAsync(string xps, string dst, Size thumb, CancellationToken cancellationToken)
        {
            return ComTask.Run(async () =>
            {
                var encoder = new PngBitmapEncoder();
                XpsDocument xpsDocument = null;
                System.Windows.Documents.FixedDocumentSequence documentSequence = null;
                DocumentPage documentPage = null;

                try
                {
                    if (!Fennedor.Helpers.IO.File.Exists(xps))
                    {
                        // A missing file becomes an exception that the outer handler logs and
                        // turns into Failed.
                        throw new System.IO.FileNotFoundException("xps", xps);
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    //sync from OneDrive/Sharepoint before continuing with process
                    Fennedor.Helpers.IO.Workspace.GetCachedDocumentPath(xps, false, false);

                    try
                    {
                        // If opening or reading fails, the error is logged and documentSequence
                        // stays null, which the check below turns into Failed.
                        xpsDocument = new XpsDocument(xps, System.IO.FileAccess.Read);
                        cancellationToken.ThrowIfCancellationRequested();
                        documentSequence = xpsDocument.GetFixedDocumentSequence();
                    }
                    catch (Exception e)
                    {
                        this.Log().Error(e);
                    }
                    if (documentSequence == null)
                    {
                        this.Log().Error("documentPageSequence returned null");
                        return new ReactivCacheResult(ReactivCacheStatus.Failed, null, ReactivCacheOperation.Create);
                    }

                    // Only the first page of the sequence is rendered.
                    documentPage = documentSequence.DocumentPaginator.GetPage(0);
                    using (documentPage)
                    {
                        // resize the image, maintaining the aspect ratio
                        var asp = documentPage.Size.Width / documentPage.Size.Height;

                        // calculate width and height for ratio to work
                        var imageRatio = thumb.Width / thumb.Height;
                        var newWidth = (imageRatio > asp ? thumb.Width : thumb.Height * asp);
                        var newHeight = imageRatio > asp ? thumb.Width / asp : thumb.Height;

                        // The render target uses the page's own size at 96 DPI, where one
                        // device-independent unit equals one pixel. An 816 by 1056 page therefore
                        // yields an 816×1056 bitmap.
                        var renderTargetBitmap = new RenderTargetBitmap((int)documentPage.Size.Width, (int)documentPage.Size.Height, 96d, 96d, PixelFormats.Pbgra32);
                        renderTargetBitmap.Render(documentPage.Visual);
                        renderTargetBitmap.Freeze();
                        // The frozen render becomes the encoder's only frame.
                        encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

                        (documentPage.Visual as System.Windows.Documents.FixedPage).UpdateLayout();
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    //Propagate to the bitmap cache.
                    using (MemoryStream memory = new MemoryStream())
                    {
                        // Encoding to PNG and decoding back with OnLoad yields pixels held fully
                        // in memory. The result no longer depends on the page visual or on this
                        // stream, which is disposed once the method returns.
                        encoder.Save(memory);
                        BitmapDecoder bitmapDecoder = BitmapDecoder.Create(memory, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        // Frames[0] is the single frame added above. The WriteableBitmap copy is
                        // frozen so it can be returned across threads.
                        WriteableBitmap writable = new WriteableBitmap(bitmapDecoder.Frames[0]);
                        writable.Freeze();

                        cancellationToken.ThrowIfCancellationRequested();

                        // The saved PNG gets the requested thumbnail width and height, truncated
                        // to int, while the returned bitmap keeps the page's full rendered size.
                        await Fennedor.Helpers.ImageHelper.SaveAsPngAsync(writable, dst, (int)thumb.Width, (int)thumb.Height);

                        return new ReactivCacheResult(ReactivCacheStatus.Success, writable, ReactivCacheOperation.Create);
                    }
                }
                catch (OperationCanceledException)
                {
                    return new ReactivCacheResult(ReactivCacheStatus.Canceled, null, ReactivCacheOperation.Create);
                }
                catch (Exception e)
                {
                    this.Log().Info(e, "Error creating bitmap source from xps for " + xps);
                    return new ReactivCacheResult(ReactivCacheStatus.Failed, null, ReactivCacheOperation.Create);
                }
                finally
                {
                    encoder = null;

                    // The package is looked up in PackageStore by the document's URI before the
                    // document is closed, so the package can be closed afterwards and then removed
                    // from the store. This cleanup runs whenever the document was opened, on
                    // success, cancellation or failure.
                    if (xpsDocument != null)
                    {
                        Uri docUri = xpsDocument.Uri;
                        Package package = PackageStore.GetPackage(docUri);
                        xpsDocument.Close();
                        package.Close();
                        documentPage?.Dispose();
                        PackageStore.RemovePackage(docUri);

                    }
                    documentSequence = null;
                    documentPage = null;
                    xpsDocument = null;
                }
            });
        }
    }
}
