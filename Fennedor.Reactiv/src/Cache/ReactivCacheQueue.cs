/*
 * Queues background work that creates or loads thumbnail images for media items and writes the
 * results back to their view models. ReactivCacheQueue decides per item whether the cached
 * thumbnail is stale, then posts either a CreateThumbnailAction or a LoadThumbnailAction to a
 * WorkerBlock, which it creates lazily under a reader-writer lock. The WorkerBlock runs these
 * actions on a dataflow ActionBlock whose parallelism comes from the processor count and a
 * settings percentage. Each action calls the cache service and sets the view model's properties on
 * the UI thread. On a Locked result the item goes into a memory cache, and when that entry expires
 * it is passed back to LoadThumbnailAsync. Complete and Cancel shut the current block down and
 * drop it, so the next load builds a fresh one.
 */
using Splat;

using System;
using System.IO;
using System.Reactive.Disposables;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Windows.Media.Imaging;

using SimpleImpersonation;

using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.ViewModels;

using File = Fennedor.Helpers.IO.File;
using Directory = Fennedor.Helpers.IO.Directory;

namespace Fennedor.Reactiv.Cache
{
	/// <summary>
	///  A class to manage a queue of thumbnail creation tasks controlled through an ActionBlock.
	/// </summary>
	public class ReactivCacheQueue : IReactivCacheQueue, IDisposable
	{
		private bool disposed = false;
		/// <summary>
		/// Service that does the actual rendering, loading, renaming and deleting; every action
		/// posted from here receives this instance.
		/// </summary>
		private IReactivCacheService cacheService;

		/// <summary>
		/// Guards creation and teardown of workerBlock, so a load racing with Complete or Cancel
		/// sees either the old block or a new one.
		/// </summary>
		private ReaderWriterLockSlim workerLock;
		/// <summary>
		/// Null until the first load needs it, and set back to null by Complete and Cancel.
		/// </summary>
		private WorkerBlock workerBlock;
		
		/// <summary>
		/// Holds items whose thumbnail file was Locked; keys are source paths compared
		/// case-insensitively under the current culture.
		/// </summary>
		private ReactivMemoryCache<string, MediaItemViewModel> memoryCache;

		#region Constructor

		public ReactivCacheQueue(IReactivCacheService service)
		{
			cacheService = service;

			workerLock = new ReaderWriterLockSlim();
			
			memoryCache = new ReactivMemoryCache<string, MediaItemViewModel>(StringComparer.CurrentCultureIgnoreCase, 500);
			// An item leaving this cache is re-queued through LoadThumbnailAsync.
			memoryCache.ItemExpiry += MemoryCache_ItemExpiry;
		}

		#endregion

		#region Static Members

		/// <summary>
		/// Checks if the current thumbnail is out of date.
		/// </summary>
		/// <param name="srcWriteTime">DateTime containing last modified timestamp of source</param>
		/// <param name="dstPath">Path to the current thumbnail</param>
		/// <returns>
		///  True if the thumbnail is missing or was created prior to the source file's last modified date.
		///  Or, if the thumbnail exists, the source file is an office file and its splitted pdf is missing.
		///  False if the file is syncing or is a sticky notes file with an existing thumbnail.
		///  False otherwise.
		/// </returns>
		static private bool NeedsNewThumbnail(DateTime srcWriteTime, string dstPath)
		{
			// Syncing is checked first, so a syncing path gives false even when no thumbnail
			// exists yet.
			if (ReactivSuite.IsSyncingFile(dstPath))
			{
				return false;
			}

			if(File.Exists(dstPath) == false)
			{
				return true;
			}

			// A sticky-note thumbnail that exists is never regenerated, whatever its age.
			if (ReactivSuite.IsStickyNoteFile(Path.GetFileNameWithoutExtension(dstPath)))
			{
				return false;
			}

			if (ReactivSuite.IsOfficeFile(Path.GetFileNameWithoutExtension(dstPath)))
			{
				// Strips only the last extension before adding .pdf; for example "report.docx.png"
				// becomes "report.docx.pdf".
				string pdfPath = Path.ChangeExtension(dstPath, null) + ".pdf";
				if(File.Exists(pdfPath) == false)
				{
					return true;
				}
			}
			
			// Compares against the UTC write time, so the comparison treats srcWriteTime as UTC; a
			// thumbnail written at or after the source time counts as current.
			DateTime dstWriteTime = File.GetLastWriteTimeUtc(dstPath);
			return srcWriteTime > dstWriteTime;
		}
		#endregion

		#region Private Members
		/// <summary>
		/// Double-checked creation: the upgradeable read lock admits one possible writer at a time,
		/// and the write lock is taken only when no block exists yet.
		/// </summary>
		private WorkerBlock EnsureWorkerBlock()
		{
			workerLock.EnterUpgradeableReadLock();
			try
			{
				if(workerBlock != null)
				{
					return workerBlock;
				}

				workerLock.EnterWriteLock();
				try
				{
					// Checked again under the write lock before creating the block.
					if (workerBlock == null)
					{
						workerBlock = new WorkerBlock();
					}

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

		#endregion

		#region IReactivCache Implementation

		/// <summary>
		/// Fire-and-forget form; the caller cannot await the rename or see its outcome.
		/// </summary>
		public async void RenameThumbnail(string imageOld, string imageNew)
		{
			await cacheService.RenameThumbnailAsync(imageOld, imageNew, CancellationToken.None);
		}
		public async void RenameThumbnail(string imageOld, string imageNew, CancellationToken token)
		{
			await cacheService.RenameThumbnailAsync(imageOld, imageNew, token);
		}
		public Task RenameThumbnailAsync(string imageOld, string imageNew)
		{
			return cacheService.RenameThumbnailAsync(imageOld, imageNew, CancellationToken.None);
		}
		public Task RenameThumbnailAsync(string imageOld, string imageNew, CancellationToken token)
		{
			return cacheService.RenameThumbnailAsync(imageOld, imageNew, token);
		}

		/// <summary>
		/// Deletes every cached file that belongs to one source file in the "_$" folder beside it;
		/// for "clip.mp4" the pattern "clip.mp4.*" matches files such as "clip.mp4.png" and
		/// "clip.mp4.pdf".
		/// </summary>
		public async Task DeleteFileCacheAsync(string parentOfCache)
		{
			var fInfo = new FileInfo(parentOfCache);
			var cacheDir = Path.Combine(fInfo.DirectoryName, "_$");

			// With no cache folder there is nothing to delete, and the method returns without
			// error.
			if (!System.IO.Directory.Exists(cacheDir))
				return;

			var cacheFiles = await Directory.EnumerateFilesAsync(cacheDir, fInfo.Name + ".*");

			foreach (var cacheFile in cacheFiles)
			{
				await File.DeleteAsync(cacheFile);
			}
		}

		public async void DeleteThumbnail(string imagePath)
		{
			await cacheService.DeleteThumbnailAsync(imagePath, CancellationToken.None);
		}
		public async void DeleteThumbnail(string imagePath, CancellationToken token)
		{
			await cacheService.DeleteThumbnailAsync(imagePath, token);
		}
		public Task DeleteThumbnailAsync(string imagePath)
		{
			return cacheService.DeleteThumbnailAsync(imagePath, CancellationToken.None);
		}
		public Task DeleteThumbnailAsync(string imagePath, CancellationToken token)
		{
			return cacheService.DeleteThumbnailAsync(imagePath, token);
		}
		
		/// <summary>
		/// Wraps CreateThumbnailAsync with ASyncHelper.ToSyncFunc to offer a form that returns the
		/// path directly.
		/// </summary>
		public string CreateThumbnail(string imagePath, DateTime timestamp)
		{
			return ASyncHelper.ToSyncFunc<string, DateTime, CancellationToken, string>(CreateThumbnailAsync, imagePath, timestamp, CancellationToken.None);
		}
		public string CreateThumbnail(string imagePath, DateTime timestamp, CancellationToken token)
		{
			return ASyncHelper.ToSyncFunc<string, DateTime, CancellationToken, string>(CreateThumbnailAsync, imagePath, timestamp, token);
		}

		public Task<string> CreateThumbnailAsync(string imagePath, DateTime timestamp)
		{
			return CreateThumbnailAsync(imagePath, timestamp, CancellationToken.None);
		}
		/// <summary>
		/// Returns the cache .png path if the thumbnail is current or was rebuilt successfully, and
		/// null if the service reports any status other than Success.
		/// </summary>
		public async Task<string> CreateThumbnailAsync(string imagePath, DateTime timestamp, CancellationToken token)
		{
			var thumbPath = ReactivSuite.GetCacheFilePath(imagePath, ".png");
			var fInfo = new FileInfo(imagePath);
			// Prepares the cache folder under the source's directory before the staleness check
			// reads files there.
			await Workspace.SetupCacheFolderAsync(fInfo.DirectoryName, true);

			if (NeedsNewThumbnail(timestamp, thumbPath))
			{
				var dstPath = await cacheService.CreateThumbnailAsync(imagePath, thumbPath, token);
				if(dstPath.Status != ReactivCacheStatus.Success)
				{
					return null;
				}
			}

			return thumbPath;
		}

		/// <summary>
		/// Synchronous form of LoadThumbnailAsync, run under the active user's impersonation;
		/// unlike the async form it always appends .png to the cache path.
		/// </summary>
		[Obsolete]
		public bool LoadThumbnail(MediaItemViewModel mediaItem, bool forceLoad = false)
		{
			if (ReactivSuite.IsPlaceholderFile(mediaItem.AbsolutePath))
			{
				return false;
			}

			return AppInfo.Instance.ActiveUser.Impersonate(() => 
			{
				WorkerBlock workerBlock = EnsureWorkerBlock();

				var prevCacheFile = ReactivSuite.GetCacheFilePath(mediaItem.AbsolutePath, ".xps");
				var dstPath = ReactivSuite.GetCacheFilePath(mediaItem.AbsolutePath, ".png");

				// A leftover .xps cache file causes both it and the .png to be removed, so the
				// check below sees a missing thumbnail and queues a rebuild; delete errors are
				// ignored.
				if (File.Exists(prevCacheFile))
				{
					try
					{
						File.Delete(prevCacheFile);
						File.Delete(dstPath);
					}
					catch { }
				}

				if (NeedsNewThumbnail(mediaItem.ThumbTimestamp, dstPath))
				{
					workerBlock.PostCreateThumbnail(cacheService, memoryCache, mediaItem, dstPath);
					return true;
				}
				else if (forceLoad || !mediaItem.HasThumbnail)
				{
					workerBlock.PostLoadThumbnail(cacheService, memoryCache, mediaItem, dstPath);
					return true;
				}

				return false;
			});
		}
		/// <summary>
		/// Returns true when a create or load job was posted, and false for a null item, a blank
		/// path, a placeholder file, or a thumbnail that is current and already shown without
		/// forceLoad.
		/// </summary>
		public async Task<bool> LoadThumbnailAsync(MediaItemViewModel mediaItem, bool forceLoad = false)
		{
			if ((mediaItem == null) || String.IsNullOrWhiteSpace(mediaItem.AbsolutePath))
			{
				var message = (mediaItem == null)
					? "mediItem was null @ ReactivCachQueue.LoadThumbnailAsync( MediaItemViewModel mediaItem, bool forceLoad = false )"
					: "mediaItem.AbsolutePath was null or empty string @ ReactivCachQueue.LoadThumbnailAsync( MediaItemViewModel mediaItem, bool forceLoad = false )";
				LogHost.Default.Error(message, "LoadThumbnailAsync");
				return false;
			}

			if (ReactivSuite.IsPlaceholderFile(mediaItem.AbsolutePath))
			{
				return false;
			}

			// All file checks and the posting run inside the active user's impersonation.
			return await AppInfo.Instance.ActiveUser.Impersonate(async () =>
			{
				WorkerBlock workerBlock = EnsureWorkerBlock();

				var prevCacheFile = ReactivSuite.GetCacheFilePath(mediaItem.AbsolutePath, ".xps");
				// A source that ends in ".png" passes an empty extension to GetCacheFilePath
				// instead of ".png".
				var dstPath = mediaItem.AbsolutePath.EndsWith(".png")
					? ReactivSuite.GetCacheFilePath(mediaItem.AbsolutePath, "")
					: ReactivSuite.GetCacheFilePath(mediaItem.AbsolutePath, ".png");

				if (File.Exists(prevCacheFile))
				{
					try
					{
						await File.DeleteAsync(prevCacheFile);
						await File.DeleteAsync(dstPath);
					}
					catch { }
				}

				_ = mediaItem.ThumbTimestamp;
				// Stale or missing thumbnails are rebuilt; a current one is only loaded from disk
				// when forced or not yet on the item.
				if (NeedsNewThumbnail(mediaItem.ThumbTimestamp, dstPath))
				{
					workerBlock.PostCreateThumbnail(cacheService, memoryCache, mediaItem, dstPath);
					return true;
				}
				else if (forceLoad || !mediaItem.HasThumbnail)
				{
					workerBlock.PostLoadThumbnail(cacheService, memoryCache, mediaItem, dstPath);
					return true;
				}

				return false;
			});
		}

		/// <summary>
		/// Re-queues an item whose thumbnail was Locked. A Locked result never sets HasThumbnail,
		/// so for a current thumbnail the !HasThumbnail branch posts a load. Because the handler is
		/// async void, exceptions are logged here rather than thrown.
		/// </summary>
		private async void MemoryCache_ItemExpiry(object sender, ReactivMemoryCacheExpiryArgs<string, MediaItemViewModel> e)
		{
			try
			{
				await LoadThumbnailAsync(e.Value);
			}
			catch (Exception ex)
			{
				LogHost.Default.Error(ex, ex.Message);
			}
		}

		/// <summary>
		/// <para>Tells our queue we're done adding tasks, which allows us to close it, but will let pending tasks complete.</para>
		/// </summary>
		public void Complete(bool waitForCompletion)
		{
			// Uses the same upgradeable-then-write lock pattern as EnsureWorkerBlock, so a
			// concurrent load cannot get a block that is being shut down.
			workerLock.EnterUpgradeableReadLock();
			try
			{
				if (workerBlock != null)
				{
					workerLock.EnterWriteLock();
					try
					{
						if (workerBlock != null)
						{
							workerBlock.Complete(waitForCompletion);
							// Pending Locked retries are discarded along with the block.
							memoryCache.Clear();
						}
					}
					finally
					{
						// Cleared in finally, so the next load builds a new block even if
						// completing the old one threw.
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
		/// Runs on the thread pool because Complete can block while it waits for queued work.
		/// </summary>
		public Task CompleteAsync(bool waitForCompletion)
		{
			return Task.Run(() =>
			{
				Complete(waitForCompletion);
			});
		}

		/// <summary>
		/// <para>Tells our queue we're done adding tasks, and cancels any pending tasks.</para>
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
						if (workerBlock != null)
						{
							// Unlike Complete, this also signals the token shared by every queued
							// action.
							workerBlock.Cancel(waitForCompletion);
							memoryCache.Clear();
						}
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
		/// <summary>
		/// Runs on the thread pool because Cancel can block while it waits.
		/// </summary>
		public Task CancelAsync(bool waitForCompletion)
		{
			return Task.Run(() =>
			{
				Cancel(waitForCompletion);
			});
		}
		#endregion

		#region Dispose Pattern
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				// Cancel must run before workerLock is disposed, because Cancel takes that lock.
				if (disposing)
				{
					// Cancel current worker block and orphan it.
					Cancel(false);

					// Cleanup event handlers and other managed resources.
					memoryCache.ItemExpiry -= MemoryCache_ItemExpiry;
					memoryCache.Dispose();
					memoryCache = null;

					workerLock?.Dispose();
					workerLock = null;
					cacheService = null;
				}
				// When called from the finalizer, only the flag is set and no managed object is
				// touched.
				disposed = true;
			}
		}

		~ReactivCacheQueue()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

		/// <summary>
		/// <para>Manages a group of IProcessThumbnail tasks so we can control how many tasks are active.</para>
		/// </summary>
		internal class WorkerBlock : IDisposable
		{
			private bool disposed = false;
			private CancellationTokenSource cancelSource;
			/// <summary>
			/// Queue of pending actions; each item's ProcessThumbnail task is awaited before that
			/// worker slot takes the next item.
			/// </summary>
			ActionBlock<IProcessThumbnail> workerBlock;

			public WorkerBlock()
				: this(GetTotalThreads())
			{
			}
			public WorkerBlock(int totalThreads)
			{
				cancelSource = new CancellationTokenSource();
				// Runs up to totalThreads actions at once and uses the ActionBlock's default input
				// queue settings.
				workerBlock = new ActionBlock<IProcessThumbnail>
				(
					async pab => await pab.ProcessThumbnail(),
					new ExecutionDataflowBlockOptions
					{
						MaxDegreeOfParallelism = totalThreads
					}
				);
			}

			public void PostCreateThumbnail(IReactivCacheService cacheService, ReactivMemoryCache<string, MediaItemViewModel> memoryCache, MediaItemViewModel mediaItem, string dstPath)
			{
				// After cancellation new work is dropped silently. After Complete, Post is
				// declined by the ActionBlock and its false result is not checked.
				if (!cancelSource.IsCancellationRequested)
				{
					workerBlock.Post(new CreateThumbnailAction(cacheService, memoryCache, mediaItem, dstPath, cancelSource.Token));
				}
			}
			public void PostLoadThumbnail(IReactivCacheService cacheService, ReactivMemoryCache<string, MediaItemViewModel> memoryCache, MediaItemViewModel mediaItem, string dstPath)
			{
				if (!cancelSource.IsCancellationRequested)
				{
					workerBlock.Post(new LoadThumbnailAction(cacheService, memoryCache, mediaItem, dstPath, cancelSource.Token));
				}
			}

			/// <summary>
			/// Tells our local ActionBlock to not accept additional items, and lets queued taska complete.
			/// </summary>
			public void Complete(bool waitForCompletion)
			{
				workerBlock.Complete();
				// Waits only if items are still queued; InputCount excludes running items, so with
				// an empty queue this returns while work may still be running.
				if (waitForCompletion && workerBlock.InputCount > 0)
				{
					workerBlock.Completion.Wait();
				}
			}

			/// <summary>
			/// Tells our local ActionBlock to not accept additional items, and signals to cancel queued tasks.
			/// </summary>
			public void Cancel(bool waitForCompletion)
			{
				workerBlock.Complete();
				// Queued actions still run, but with a cancelled token that the service calls and
				// the load action's Task.Run receive.
				cancelSource.Cancel();
				if (waitForCompletion && workerBlock.InputCount > 0)
				{
					workerBlock.Completion.Wait();
				}
			}

			/// <summary>
			/// Scales the processor count by a settings percentage and keeps at least one thread;
			/// for example, 8 processors at 50 gives 4, and 4 processors at 10 gives 0.4, which Max
			/// raises to 1.
			/// </summary>
			private static int GetTotalThreads()
			{
				int totalThreads;
				var playerSettings = Locator.Current.GetService<PlayerSettings>();
				if (playerSettings != null)
				{
					totalThreads = (int) Math.Max(1, Environment.ProcessorCount * (playerSettings.MaxPercentageOfThreadsAllowed / 100d));
				}
				else
				{
					// With no PlayerSettings registered, one thread per processor is used.
					totalThreads = Environment.ProcessorCount;
				}

				return totalThreads;
			}

			#region Dispose Method
			protected virtual void Dispose(bool disposing)
			{
				if (!disposed)
				{
					if (disposing)
					{
						// The ActionBlock has no Dispose, so only the token source is released
						// here.
						cancelSource.Dispose();
						cancelSource = null;
						workerBlock = null; // no dispose method, just nulls it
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

		/// <summary>
		/// One unit of queued work; the ActionBlock awaits the returned task to free a worker slot.
		/// </summary>
		internal interface IProcessThumbnail
		{
			Task ProcessThumbnail();
		}
		/// <summary>
		/// Renders a new thumbnail through the service and applies it to the item, retrying when
		/// the service reports Failed.
		/// </summary>
		internal class CreateThumbnailAction: IProcessThumbnail, IEnableLogger
		{
			private IReactivCacheService cacheService;
			private ReactivMemoryCache<string, MediaItemViewModel> memoryCache;
			private MediaItemViewModel mediaItem;
			private string dstPath;
			private CancellationToken cancellationToken;

			public CreateThumbnailAction(IReactivCacheService cacheService, ReactivMemoryCache<string, MediaItemViewModel> memoryCache, MediaItemViewModel mediaItem, string dstPath, CancellationToken cancellationToken)
			{
				this.cacheService = cacheService;
				this.memoryCache = memoryCache;
				this.mediaItem = mediaItem;
				this.dstPath = dstPath;
				this.cancellationToken = cancellationToken;
			}
			#region IProcessAction Implementation
			/// <summary>
			/// <para>Performs the task of creating a new thumbnail, saving it to disk and setting it to the local MediaItemViewModel.</para>
			/// </summary>
			public Task ProcessThumbnail()
			{
				// Moves the work to the thread pool so the ActionBlock delegate returns quickly.
				return Task.Run
				(
					async () =>
					{
						try
						{
							var dstDir = Path.GetDirectoryName(dstPath);
							// Creates the cache directory first so the service can write the .png.
							await Fennedor.Helpers.IO.Directory.CreateDirectoryAsync(dstDir);
							var cacheResult = await cacheService.CreateThumbnailAsync(mediaItem.AbsolutePath, dstPath, cancellationToken, mediaItem.ThumbnailProgressReporter);

							// if our cached thumbnail was in use, keep the item in the memory cache so it is reloaded on expiry.
							switch (cacheResult.Status)
							{
								case ReactivCacheStatus.Success:
									UIThreadHelper.Run(() =>
									{
										// View model properties are changed only on the UI thread.
										mediaItem.Thumbnail = cacheResult.BitmapSource;
										mediaItem.ThumbTimestamp = File.GetLastWriteTimeUtc(dstPath);
										mediaItem.HasThumbnail = (cacheResult.BitmapSource != null);
									});
									break;
								case ReactivCacheStatus.Locked:
									// A Locked thumbnail is parked in the memory cache, and its
									// later expiry retries through LoadThumbnailAsync.
									memoryCache.Add(mediaItem.AbsolutePath, mediaItem, 500);
									break;

								// the thumbnail failed to be saved.
								case ReactivCacheStatus.Failed:
									// Makes at most 10 more attempts and stops at the first
									// non-Failed status; a Locked result on a retry matches
									// neither branch below, so the item is left unchanged.
									for (var attempts = 0; attempts < 10 && cacheResult.Status == ReactivCacheStatus.Failed; attempts++)
									{
										cacheResult = await cacheService.CreateThumbnailAsync(mediaItem.AbsolutePath, dstPath, cancellationToken, mediaItem.ThumbnailProgressReporter);
									}

									if (cacheResult.Status == ReactivCacheStatus.Success)
									{
										UIThreadHelper.Run(() =>
										{
											mediaItem.Thumbnail = cacheResult.BitmapSource;
											mediaItem.ThumbTimestamp = File.GetLastWriteTimeUtc(dstPath);
											mediaItem.HasThumbnail = (cacheResult.BitmapSource != null);
											mediaItem.ThumbnailFailed = false;
										});
									}
									else if (cacheResult.Status == ReactivCacheStatus.Failed)
									{
										LogHost.Default.Error("Couldn't generate thumbnail");
										UIThreadHelper.Run(() =>
										{
											mediaItem.ThumbnailFailed = true;
										});
									}
									break;
							}

							// References are dropped after one run; the catch blocks check
							// mediaItem for null before using it.
							cacheService = null;
							memoryCache = null;
							mediaItem = null;
						}
						catch (ImpersonationException)
						{
							await MessageHelper.ShowNetworkConnectionLostDialog();
							UIThreadHelper.Run(() =>
							{
								if (mediaItem != null) mediaItem.ThumbnailFailed = true;
							});
						}
						catch (Exception e)
						{
							LogHost.Default.Error(e, e.Message);
							UIThreadHelper.Run(() =>
							{
								if (mediaItem != null) mediaItem.ThumbnailFailed = true;
							});
						}
					}
				);
			}
			#endregion
		}
		/// <summary>
		/// Loads an existing cached thumbnail from disk and applies it to the item.
		/// </summary>
		internal class LoadThumbnailAction : IProcessThumbnail
		{
			private IReactivCacheService cacheService;
			private ReactivMemoryCache<string, MediaItemViewModel> memoryCache;
			private MediaItemViewModel mediaItem;
			private string dstPath;
			private CancellationToken cancellationToken;

			public LoadThumbnailAction(IReactivCacheService cacheService, ReactivMemoryCache<string, MediaItemViewModel> memoryCache,  MediaItemViewModel mediaItem, string dstPath, CancellationToken cancellationToken)
			{
				this.cacheService = cacheService;
				this.memoryCache = memoryCache;
				this.mediaItem = mediaItem;
				this.dstPath = dstPath;
				this.cancellationToken = cancellationToken;
			}
			#region IProcessAction Implementation
			/// <summary>
			/// <para>Performs the task of loading the cached thumbnail from disk and setting it to the local MediaItemViewModel.</para>
			/// </summary>
			public Task ProcessThumbnail()
			{
				// The token is also passed to Task.Run, so an action reached after cancellation
				// does not start its body.
				return Task.Run
				(
					async () =>
					{
						try
						{
							// try loading the cached version first
							ReactivCacheResult cacheResult = await cacheService.LoadThumbnailAsync(mediaItem.AbsolutePath, dstPath, cancellationToken);
							// Unlike creation, a Failed load is not retried; the item is marked as
							// failed at once.
							switch (cacheResult.Status)
							{
								case ReactivCacheStatus.Success:
									UIThreadHelper.Run(() =>
									{
										mediaItem.Thumbnail = cacheResult.BitmapSource;
										mediaItem.ThumbTimestamp = File.GetLastWriteTimeUtc(dstPath);
										mediaItem.HasThumbnail = (cacheResult.BitmapSource != null);
									});
									break;
								case ReactivCacheStatus.Locked:
									// Parks the item just as creation does, so expiry triggers
									// another load attempt.
									memoryCache.Add(mediaItem.AbsolutePath, mediaItem, 500);
									break;
								// the thumbnail failed to be loaded.
								case ReactivCacheStatus.Failed:
									UIThreadHelper.Run(() =>
									{
										mediaItem.ThumbnailFailed = true;
									});
									break;
							}

							cacheService = null;
							memoryCache = null;
							mediaItem = null;
						}
						catch (ImpersonationException)
						{
							await MessageHelper.ShowNetworkConnectionLostDialog();
							UIThreadHelper.Run(() =>
							{
								if (mediaItem != null) mediaItem.ThumbnailFailed = true;
							});
						}
						catch (Exception e)
						{
							LogHost.Default.Error(e, e.Message);
							UIThreadHelper.Run(() =>
							{
								if (mediaItem != null) mediaItem.ThumbnailFailed = true;
							});
						}
					},
					cancellationToken
				);
			}
			#endregion
		}
	}

	/// <summary>
	/// Struct to contain the status and bitmap of the action and the enum that indicates what the action was.
	/// </summary>
	public struct ReactivCacheResult
	{
		/// <summary>
		/// Outcome of a cache operation; Success, Locked and Failed drive the branches in the
		/// actions above.
		/// </summary>
		public readonly ReactivCacheStatus Status;
		/// <summary>
		/// Image produced by the operation; the actions set HasThumbnail from whether this is
		/// non-null.
		/// </summary>
		public readonly BitmapSource BitmapSource;
		public readonly ReactivCacheOperation Operation;
		public ReactivCacheResult(ReactivCacheStatus status, BitmapSource bitmapSource, ReactivCacheOperation operation)
		{
			this.Status = status;
			this.BitmapSource = bitmapSource;
			this.Operation = operation;
		}

		public bool Successful => Status == ReactivCacheStatus.Success;
		/// <summary>
		/// True for every status other than Success, including Locked.
		/// </summary>
		public bool Failed => Status != ReactivCacheStatus.Success;
	}
}
