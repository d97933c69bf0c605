/*
 * Provides the shared base for thumbnail cache creators: subclasses supply FileExtensions,
 * GCWeight and CreateThumbnailImageAsync, and this class supplies clear and rename operations.
 * Both operations run their work through ComTask.Run and map the outcome to ReactivCacheStatus: an
 * OperationCanceledException gives Canceled, any other exception is logged and gives Failed, and
 * otherwise the result is Success. A static constructor resolves placeholder file paths in a
 * PlaceholderFiles folder beside the entry assembly and loads the empty PNG once. All instances
 * share these values through read-only properties.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Splat;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Helpers;
using File = Fennedor.Helpers.IO.File;

namespace Fennedor.Reactiv.Cache
{
    public abstract class ReactivCacheCreator : IEnableLogger, IDisposable
    {
        /// <summary>
        /// Static, so one copy is shared by every instance and subclass; the static constructor
        /// fills it once.
        /// </summary>
        static BitmapImage emptyPNGImage;
        static string emptyPNGImagePath;
        static string emptyPDFPath;
        static string emptyPPPath;

        /// <summary>
        /// Gets filetypes that can be handled by this class. These will include the extensions prefixed with '*'.
        /// </summary>
        public abstract string[] FileExtensions { get; }

        /// <summary>
        /// Gets the weight to give this creator when forcing garbage collection. The higher the weight the more likely
        /// GC will be forced when after this creator has finished performing work.
        /// </summary>
        public abstract int GCWeight { get; }

        public ReactivCacheCreator()
        {
        }

        /// <summary>
        /// Runs once, before the type is first used. Paths are built from the entry assembly's
        /// folder rather than the current directory, so the placeholders must sit in a
        /// PlaceholderFiles folder beside the executable. Only the PNG is loaded into memory; the
        /// PDF and PPTX are kept as paths.
        /// </summary>
        static ReactivCacheCreator()
        {
            var location = new FileInfo(Assembly.GetEntryAssembly().Location).Directory.FullName;
            emptyPNGImagePath = Path.Combine(location, "PlaceholderFiles", "EmptyPNG.png");
            emptyPNGImage = ImageHelper.GetBitmapImage(emptyPNGImagePath);
            emptyPDFPath = Path.Combine(location, "PlaceholderFiles", "EmptyPDF.pdf");
            emptyPPPath = Path.Combine(location, "PlaceholderFiles", "EmptyPPTX.pptx");
        }

        /// <summary>
        /// Each subclass must implement this; the base class gives no default.
        /// </summary>
        public abstract Task<ReactivCacheResult> CreateThumbnailImageAsync(
            string src, string dst,            Size thumb, CancellationToken cancellationToken,
            IProgress<double> progress);

        // Clears the cached thumbnail image file for the given file path
        public virtual Task<ReactivCacheStatus> ClearThumbnailImageAsync(
            string src, string dst,
            CancellationToken cancellationToken)
        {
            return ComTask.Run(
                async () =>
                    {
                        try
                        {
                            // The token is checked only once, before the delete. It is not passed
                            // to DeleteAsync, so cancelling after this point does not stop the
                            // delete.
                            cancellationToken.ThrowIfCancellationRequested();

                            await File.DeleteAsync(dst);
                        }
                        catch (OperationCanceledException)
                        {
                            return ReactivCacheStatus.Canceled;
                        }
                        catch (Exception ex)
                        {
                            // A failure is logged at Info level with the source path and returned
                            // as Failed, not rethrown.
                            this.Log().Info(
                                ex,
                                "Error clearing thumbnail image for " + src);
                            return ReactivCacheStatus.Failed;
                        }

                        return ReactivCacheStatus.Success;
                    });
        }

        // Renames the cached thumbnail image file for the given file path
        public virtual Task<ReactivCacheStatus> RenameThumbnailImageAsync(
            string srcOld, string srcNew,
            CancellationToken cancellationToken)
        {
            return ComTask.Run(
                async () =>
                    {
                        try
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            // Unlike the clear method, both paths come from
                            // ReactivSuite.GetCacheFilePath with a .png extension, not from the
                            // caller.
                            var oldPath = ReactivSuite.GetCacheFilePath(srcOld, ".png");

                            // If srcOld has no cached thumbnail, nothing is moved and the result
                            // is still Success.
                            if (File.Exists(oldPath))
                            {
                                var newPath = ReactivSuite.GetCacheFilePath(srcNew, ".png");
                                await File.MoveAsync(oldPath, newPath);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            return ReactivCacheStatus.Canceled;
                        }
                        catch (Exception ex)
                        {
                            this.Log().Info(
                                ex,
                                "Error renaming thumbnail image for " + srcOld);
                            return ReactivCacheStatus.Failed;
                        }

                        return ReactivCacheStatus.Success;
                    });
        }

        public string EmptyPDFPath => emptyPDFPath;

        public string EmptyPPPath => emptyPPPath;

        public string EmptyPNGImagePath => emptyPNGImagePath;

        public BitmapImage EmptyPNGImage => emptyPNGImage;

        #region IDisposable Support
        /// <summary>
        /// Does nothing in the base class; a subclass that holds resources overrides it. Dispose
        /// calls it with true and the finalizer calls it with false.
        /// </summary>
        protected virtual void Dispose(bool disposing) { }

        ~ReactivCacheCreator()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Cleanup has already run, so the runtime skips the finalizer.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
