/*
 * Declares the two cache contracts. IReactivCacheService does one cache job for one file and
 * reports a status. IReactivCacheQueue is the queue-level API, with sync and async pairs that each
 * come with or without a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Fennedor.Reactiv.Cache
{
    /// <summary>
    /// Makes, loads, renames and deletes the cached thumbnail (and, for documents, the cached PDF)
    /// of a media file, through the cache creator that handles the file's extension.
    /// </summary>
    public interface IReactivCacheService
    {
        /// <summary>
        /// src is the media file and dst the cache path to write. In ReactivCacheService, an
        /// extension that no creator handles yields Failed.
        /// </summary>
        Task<ReactivCacheResult> CreateThumbnailAsync(string src, string dst, CancellationToken cancellationToken = default, IProgress<double> progress = null);

        /// <summary>
        /// In ReactivCacheService, a missing dst gives Failed, a file in use gives Locked, and
        /// cancellation gives Canceled, rather than an exception.
        /// </summary>
        Task<ReactivCacheResult> LoadThumbnailAsync(string src, string dst, CancellationToken cancellationToken = default);

        /// <summary>
        /// The creator is chosen by the old name's extension, or else by the new name's.
        /// </summary>
        Task<ReactivCacheStatus> RenameThumbnailAsync(string srcOld, string srcNew, CancellationToken cancellationToken = default);

        Task<ReactivCacheStatus> DeleteThumbnailAsync(string src, CancellationToken cancellationToken = default);
    }

    /// <summary>The thumbnail queue (ReactivCacheQueue) the views and the shell post to.</summary>
    public interface IReactivCacheQueue
    {
        void RenameThumbnail(string imageOld, string imageNew);
        void RenameThumbnail(string imageOld, string imageNew, CancellationToken token);
        Task RenameThumbnailAsync(string imageOld, string imageNew);
        Task RenameThumbnailAsync(string imageOld, string imageNew, CancellationToken token);
        Task DeleteFileCacheAsync(string parentOfCache);
        void DeleteThumbnail(string imagePath);
        void DeleteThumbnail(string imagePath, CancellationToken token);
        Task DeleteThumbnailAsync(string imagePath);
        Task DeleteThumbnailAsync(string imagePath, CancellationToken token);
        string CreateThumbnail(string imagePath, DateTime timestamp);
        string CreateThumbnail(string imagePath, DateTime timestamp, CancellationToken token);
        Task<string> CreateThumbnailAsync(string imagePath, DateTime timestamp);
        Task<string> CreateThumbnailAsync(string imagePath, DateTime timestamp, CancellationToken token);
        /// <summary>
        /// Takes the media item itself rather than a path. forceLoad defaults to false.
        /// </summary>
        bool LoadThumbnail(Fennedor.Reactiv.ViewModels.MediaItemViewModel mediaItem, bool forceLoad = false);
        Task<bool> LoadThumbnailAsync(Fennedor.Reactiv.ViewModels.MediaItemViewModel mediaItem, bool forceLoad = false);
        void Complete(bool waitForCompletion);
        Task CompleteAsync(bool waitForCompletion);
        void Cancel(bool waitForCompletion);
        Task CancelAsync(bool waitForCompletion);
    }
}
