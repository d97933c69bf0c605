/*
 * Routes each cache job to the first ReactivCacheCreator whose extension list holds the file's
 * extension. Creation runs that creator and then adds its GCWeight to a shared counter. Loading
 * reads the cached file on a worker thread and maps errors to statuses. Renaming and deleting go
 * straight to the creator. Files with no extension, or an unlisted one, get Failed without an
 * exception. The service owns the creators and disposes them with itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Splat;
using Fennedor.Helpers;
using File = Fennedor.Helpers.IO.File;

namespace Fennedor.Reactiv.Cache
{
    /// <summary>
    /// The cache service: hands each file to the cache creator that lists its extension (image, video,
    /// PDF, Word, Excel, PowerPoint, text, XPS, web link, sticky note) and makes its thumbnail of
    /// ReactivSuite.ThumbSize at the given cache path; loads, renames and deletes cached
    /// thumbnails. After work of a creator its GC weight is added up; at
    /// <see cref="GCThreshold"/> a collection is forced (Office/PDF rendering leaves large
    /// native buffers behind).
    /// </summary>
    public class ReactivCacheService : IReactivCacheService, IEnableLogger, IDisposable
    {
        /// <summary>
        /// Example: a creator with GCWeight 4 brings the counter to 4, 8 and then 12 on its third
        /// job. That forces a collection and resets the counter to 0.
        /// </summary>
        private const int GCThreshold = 10;

        /// <summary>
        /// Order matters: GetCreator takes the first match, so an extension listed by two creators
        /// goes to the earlier one.
        /// </summary>
        private readonly List<ReactivCacheCreator> creators;
        private int gcWeight;

        public ReactivCacheService()
        {
            creators = new List<ReactivCacheCreator>
            {
                new ReactivCacheCreatorImage(),
                new ReactivCacheCreatorVideo(),
                new ReactivCacheCreatorPdf(),
                new ReactivCacheCreatorWord(),
                new ReactivCacheCreatorExcel(),
                new ReactivCacheCreatorPowerpoint(),
                new ReactivCacheCreatorText(),
                new ReactivCacheCreatorXps(),
                new ReactivCacheCreatorWeb(),
                new ReactivCacheCreatorStickyNote(),
            };
        }

        /// <summary>The creator for the file's extension (listed as ".ext" or "*.ext"), or null.</summary>
        private ReactivCacheCreator GetCreator(string src)
        {
            // A null src counts as empty. GetExtension keeps the dot, so "a.JPG" gives ".JPG",
            // which matches a listed "*.jpg" once the star is trimmed, ignoring case.
            var ext = Path.GetExtension(src ?? string.Empty);
            if (string.IsNullOrEmpty(ext))
                return null;
            return creators.FirstOrDefault(c => c.FileExtensions.Any(x => string.Equals(x.TrimStart('*'), ext, StringComparison.OrdinalIgnoreCase)));
        }

        private void AddGCWeight(ReactivCacheCreator creator)
        {
            // Interlocked.Add returns the total after this job's weight, and that total decides
            // whether to collect.
            if (Interlocked.Add(ref gcWeight, creator.GCWeight) >= GCThreshold)
            {
                Interlocked.Exchange(ref gcWeight, 0);
                GC.Collect();
                // Blocks until the finalizers queued by the collection have run, so their memory
                // is freed before this job's result returns.
                GC.WaitForPendingFinalizers();
            }
        }

        public async Task<ReactivCacheResult> CreateThumbnailAsync(string src, string dst, CancellationToken cancellationToken = default, IProgress<double> progress = null)
        {
            var creator = GetCreator(src);
            if (creator == null)
            {
                this.Log().Info("No cache creator for " + src);
                return new ReactivCacheResult(ReactivCacheStatus.Failed, null, ReactivCacheOperation.Create);
            }

            try
            {
                return await creator.CreateThumbnailImageAsync(src, dst, ReactivSuite.ThumbSize, cancellationToken, progress);
            }
            finally
            {
                // Runs on success, failure, cancellation and exception alike. An exception from
                // the creator still reaches the caller.
                AddGCWeight(creator);
            }
        }

        public Task<ReactivCacheResult> LoadThumbnailAsync(string src, string dst, CancellationToken cancellationToken = default)
        {
            // Task.Run keeps the file read and bitmap decode off the caller's thread.
            return Task.Run(() =>
            {
                try
                {
                    // Cancellation is checked only here, before the read; a read that has started
                    // is not interrupted.
                    cancellationToken.ThrowIfCancellationRequested();
                    // File is the Fennedor.Helpers.IO.File alias, not System.IO.File. A missing
                    // cache file is a plain Failed.
                    if (!File.Exists(dst))
                        return new ReactivCacheResult(ReactivCacheStatus.Failed, null, ReactivCacheOperation.Load);
                    var bitmap = ImageHelper.GetBitmapImage(dst);
                    return new ReactivCacheResult(ReactivCacheStatus.Success, bitmap, ReactivCacheOperation.Load);
                }
                catch (OperationCanceledException)
                {
                    return new ReactivCacheResult(ReactivCacheStatus.Canceled, null, ReactivCacheOperation.Load);
                }
                catch (IOException e)
                {
                    // Still being written (or held by another program): the queue loads it again later.
                    this.Log().Info(e, "Thumbnail in use: " + dst);
                    return new ReactivCacheResult(ReactivCacheStatus.Locked, null, ReactivCacheOperation.Load);
                }
                catch (Exception e)
                {
                    this.Log().Info(e, "Error loading thumbnail for " + src);
                    return new ReactivCacheResult(ReactivCacheStatus.Failed, null, ReactivCacheOperation.Load);
                }
            });
        }

        public Task<ReactivCacheStatus> RenameThumbnailAsync(string srcOld, string srcNew, CancellationToken cancellationToken = default)
        {
            // Falling back to srcNew lets an old name with an unlisted extension still find a
            // creator through the new name.
            var creator = GetCreator(srcOld) ?? GetCreator(srcNew);
            if (creator == null)
                return Task.FromResult(ReactivCacheStatus.Failed);
            return creator.RenameThumbnailImageAsync(srcOld, srcNew, cancellationToken);
        }

        public Task<ReactivCacheStatus> DeleteThumbnailAsync(string src, CancellationToken cancellationToken = default)
        {
            var creator = GetCreator(src);
            if (creator == null)
                return Task.FromResult(ReactivCacheStatus.Failed);
            // The cache path handed to the creator is always derived from src, with a .png
            // extension.
            return creator.ClearThumbnailImageAsync(src, ReactivSuite.GetCacheFilePath(src, ".png"), cancellationToken);
        }

        public void Dispose()
        {
            // Once the list is cleared, GetCreator finds nothing, so every later call returns
            // Failed.
            foreach (var creator in creators)
                creator.Dispose();
            creators.Clear();
        }
    }
}
