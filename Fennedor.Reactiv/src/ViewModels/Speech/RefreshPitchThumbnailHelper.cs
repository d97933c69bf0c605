/*
 * Queues speech models for background thumbnail refresh and tells the UI when a thumbnail path is
 * ready. The outer helper creates one WorkerBlock on first use, under a reader-writer lock.
 * UpdateThumbnail posts models to that block. Complete or Cancel shuts the block down and clears
 * the field, so the next post builds a fresh one. Inside WorkerBlock, an ActionBlock handles
 * several models at once and compares file write times to decide whether a thumbnail must be
 * rebuilt through the cache service. A shared cancellation source stops new posts and makes
 * running items exit between steps.
 */
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.Cache;
using Fennedor.Reactiv.Models;
using Fennedor.Services.WindowsServices;

namespace Fennedor.Reactiv.ViewModels.Speech
{
    public class RefreshPitchThumbnailHelper : ReactiveObject, IDisposable
    {
        private bool disposed = false;

        /// <summary>
        /// Maximum degree of parallelism handed to each new WorkerBlock; it is set once in the
        /// constructor and reused every time a block is recreated.
        /// </summary>
        private int totalThreads;
        /// <summary>
        /// Guards every read and write of the workerBlock field; it is added to disposables, so
        /// Dispose releases it.
        /// </summary>
        private ReaderWriterLockSlim workerLock;
        /// <summary>
        /// Null until the first UpdateThumbnail, and null again after each Complete or Cancel.
        /// </summary>
        private WorkerBlock workerBlock = null;

        public RefreshPitchThumbnailHelper() : this(GetTotalThreads())
        {
        }

        private CompositeDisposable disposables = new CompositeDisposable();
        public RefreshPitchThumbnailHelper(int threads)
        {
            totalThreads = threads;
            workerLock = new ReaderWriterLockSlim().DisposeWith(disposables);
        }

        private static int GetTotalThreads()
        {
            // Leaves one core free but never goes below two workers: 8 processors give 7, while 2
            // or 1 processors both give 2.
            return Math.Max(Environment.ProcessorCount - 1, 2);
        }

        private WorkerBlock EnsureWorkerBlock()
        {
            // Only one thread can hold the upgradeable read lock at a time, so concurrent first
            // calls queue here instead of each allocating a block.
            workerLock.EnterUpgradeableReadLock();
            try
            {
                if (workerBlock != null)
                    return workerBlock;

                // workerBlock still null, take write lock to allocate a new one

                workerLock.EnterWriteLock();
                try
                {
                    if (workerBlock == null)
                        workerBlock = new WorkerBlock(totalThreads);

                    return workerBlock;
                }
                finally
                {
                    workerLock.ExitWriteLock();
                }
            }
            finally
            {
                workerLock.ExitUpgradeableReadLock();
            }
        }

        public void UpdateThumbnail(SpeechModel model)
        {
            if (model == null)
                throw new ArgumentNullException(nameof(model));

            // The block is returned, and the post made, after the lock is released, so a Complete
            // or Cancel on another thread can shut this block down between the two steps.
            WorkerBlock workerBlock = EnsureWorkerBlock();
            workerBlock.PostUpdateThumbnail(model);
        }
        
        /// <summary>
        /// Stops the current block from accepting new models and lets queued ones finish. With
        /// waitForCompletion true, the wait happens while the write lock is held, so concurrent
        /// UpdateThumbnail callers block until the queue drains.
        /// </summary>
        public void Complete(bool waitForCompletion)
        {
            workerLock.EnterUpgradeableReadLock();
            try
            {
                if (workerBlock != null)
                {
                    workerLock.EnterWriteLock();
                    try
                    {
                        workerBlock?.Complete(waitForCompletion);
                    }
                    finally
                    {
                        // Cleared in finally, so even if completion or the wait throws, the next
                        // UpdateThumbnail starts a fresh block.
                        workerBlock = null;
                        workerLock.ExitWriteLock();
                    }
                }
            }
            finally
            {
                workerLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Like Complete, but it also signals cancellation, so queued models skip their work
        /// instead of regenerating thumbnails.
        /// </summary>
        public void Cancel(bool waitForCompletion)
        {
            workerLock.EnterUpgradeableReadLock();
            try
            {
                if (workerBlock != null)
                {
                    workerLock.EnterWriteLock();
                    try
                    {
                        workerBlock?.Cancel(waitForCompletion);
                    }
                    finally
                    {
                        workerBlock = null;
                        workerLock.ExitWriteLock();
                    }
                }
            }
            finally
            {
                workerLock.ExitUpgradeableReadLock();
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Only the managed path disposes the lock through disposables; the finalizer path just
        /// marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables?.Dispose();
                    disposables = null;
                }

                disposed = true;
            }
        }

        ~RefreshPitchThumbnailHelper()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region WorkerBlock Implementation

        /// <summary>
        /// Wraps one ActionBlock plus the cancellation source that its queued work checks; each
        /// instance is used until completed or cancelled and is then replaced by the helper.
        /// </summary>
        internal class WorkerBlock : ReactiveObject, IDisposable
        {
            private bool disposed = false;

            private CancellationTokenSource cancelSource;
            private ActionBlock<SpeechModel> workerBlock;

            public WorkerBlock(int totalThreads)
            {
                this.cancelSource = new CancellationTokenSource();
                // The cast selects the Func overload of the constructor for the method group.
                this.workerBlock = new ActionBlock<SpeechModel>(
                    (Func<SpeechModel, Task>)this.UpdateThumbnail,
                    new ExecutionDataflowBlockOptions()
                    {
                        MaxDegreeOfParallelism = totalThreads
                    });
            }

            public void PostUpdateThumbnail(SpeechModel model)
            {
                // After Cancel, new models are ignored here rather than queued.
                if (!this.cancelSource.IsCancellationRequested)
                    this.workerBlock.Post(model);
            }

            public void Complete(bool waitForCompletion)
            {
                this.workerBlock.Complete();
                if (waitForCompletion)
                {
                    // Waits until all queued and running items have finished.
                    this.workerBlock.Completion.Wait();
                }
            }

            public void Cancel(bool waitForCompletion)
            {
                // The token is not given to the ActionBlock options, so queued models are still
                // dequeued and run. Each one exits early at its cancellation check in
                // UpdateThumbnail, which lets Completion finish normally.
                this.workerBlock.Complete();
                this.cancelSource.Cancel();
                if (waitForCompletion)
                {
                    this.workerBlock.Completion.Wait();
                }
            }

            /// <summary>
            /// Returns null when the FileInfo constructor rejects the path; callers treat null as a
            /// missing file.
            /// </summary>
            private FileInfo GetFileInfo(string path)
            {
                try
                {
                    return new FileInfo(path);
                }
                catch (Exception exception)
                {
                    this.Log().Info(exception, "Error retrieving file info => RefreshPitchThumbnailHelper.WorkerBlock.GetFileInfo( " + path + " )");
                    return null;
                }
            }

            /// <summary>
            /// True when either file is missing or the source was written after the destination.
            /// For example, a source at 10:05 against a destination at 10:00 gives true, and equal
            /// times give false. Any exception also gives true, so errors lean toward regenerating.
            /// </summary>
            private bool OutOfDateOrMissing(FileInfo src, FileInfo dst)
            {
                try
                {
                    return src != null && src.Exists && dst != null && dst.Exists
                        ? src.LastWriteTimeUtc > dst.LastWriteTimeUtc
                        : true;
                }
                catch (Exception exception)
                {
                    this.Log().Info(exception, $"Error comparing files => RefreshPitchThumbnailHelper.WorkerBlock.OutOfDateOrMissing( {src}, {dst} )");
                }
                return true;
            }

            /// <summary>
            /// Checks that the document exists, decides whether the thumbnail is stale, creates the
            /// cache folder, asks the cache service for a thumbnail, and then updates the model on
            /// the UI thread. Cancellation is checked again before each costly step.
            /// </summary>
            private async Task UpdateThumbnail(SpeechModel model)
            {
                try
                {
                    if (model != null && !cancelSource.IsCancellationRequested)
                    {
                        var documentPath = model.ItemPath;
                        var fileInfo = GetFileInfo(documentPath);
                        // A missing document produces no thumbnail work and no property
                        // notification.
                        if (!(fileInfo?.Exists ?? false))
                            return;

                        var thumbnailPath = ReactivSuite.GetThumbnailFilePath(documentPath);
                        var thumbnailFileInfo = GetFileInfo(thumbnailPath);

                        bool OutOfDateOrMissing;
                        // Office documents are checked as a chain: document, then backing file,
                        // then thumbnail. A document newer than its backing file counts as stale
                        // even if the thumbnail is newer than the backing file.
                        if (ReactivSuite.IsOfficeFile(documentPath))
                        {
                            var momentsFilePath = ReactivSuite.GetBackingFilePath(documentPath);
                            var momentsFileInfo = GetFileInfo(momentsFilePath);

                            OutOfDateOrMissing = this.OutOfDateOrMissing(fileInfo, momentsFileInfo) ||
                                this.OutOfDateOrMissing(momentsFileInfo, thumbnailFileInfo);
                        }
                        else OutOfDateOrMissing = this.OutOfDateOrMissing(fileInfo, thumbnailFileInfo);

                        // When nothing is stale, the else branch raises a ThumbnailPath change on
                        // the UI thread, so bindings reload the existing file.
                        if (OutOfDateOrMissing && !cancelSource.IsCancellationRequested)
                        {
                            var cacheService = Locator.Current.GetService<IReactivCacheService>();

                            var cacheFolderPathEx = ReactivSuite.GetCacheFolderPathEx(documentPath);
                            DirectoryInfo directoryInfo;
                            try
                            {
                                // ensure thumbnail directory exists
                                directoryInfo = await Fennedor.Helpers.IO.Directory.CreateDirectoryAsync(cacheFolderPathEx);
                            }
                            catch (Exception exception)
                            {
                                string message = "Error creating directory => " +
                                    $"RefreshPitchThumbnailHelper.WorkerBlock.CreateThumbnailAsync( {documentPath}, {thumbnailPath} )";
                                this.Log().Info(exception, message);

                                // A null directory skips thumbnail creation for this model.
                                directoryInfo = null;
                            }

                            if (directoryInfo != null && !cancelSource.IsCancellationRequested)
                            {
                                ReactivCacheResult result;
                                try
                                {
                                    result = await cacheService.CreateThumbnailAsync(documentPath, thumbnailPath);
                                }
                                catch (Exception exception)
                                {
                                    string message = "Error creating thumbnail => " +
                                        $"RefreshPitchThumbnailHelper.WorkerBlock.CreateThumbnailAsync( {documentPath}, {thumbnailPath} )";
                                    this.Log().Info(exception, message);
                                    // A thrown error becomes a failed result, so the single
                                    // success check below covers both outcomes.
                                    result = new ReactivCacheResult(
                                        ReactivCacheStatus.Failed,
                                        null,
                                        ReactivCacheOperation.Create);
                                }

                                if (result.Successful && !cancelSource.IsCancellationRequested)
                                {
                                    // update model on main thread to support data binding
                                    UIThreadHelper.Run(() =>
                                    {
                                        // fire bindings
                                        model.ThumbnailPath = null;
                                        // Clearing the path first makes this assignment a change
                                        // from null, even when the new path equals the old one.
                                        model.ThumbnailPath = thumbnailPath;
                                    });
                                }
                            }
                        }
                        else UIThreadHelper.Run(() => model.RaisePropertyChanged(nameof(SpeechModel.ThumbnailPath)));
                    }
                }
                catch (Exception exception)
                {
                    // Every failure is logged and swallowed; an exception escaping the delegate
                    // would fault the ActionBlock and stop it processing later models.
                    this.Log().Info(exception, $"Error updating => RefreshPitchThumbnailHelper.WorkerBlock.UpdateThumbnail( {model} )");
                }
            }

            #region IDisposable Members

            /// <summary>
            /// Releases the cancellation source and drops the ActionBlock reference without
            /// completing it; call Complete or Cancel first if queued work must finish.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    if (disposing)
                    {
                        cancelSource?.Dispose();
                        cancelSource = null;
                        workerBlock = null;
                    }

                    disposed = true;
                }
            }

            ~WorkerBlock()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            #endregion
        }
        #endregion
    }
}
