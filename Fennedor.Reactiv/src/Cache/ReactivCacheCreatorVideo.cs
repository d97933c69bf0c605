/*
 * Builds video thumbnails from the thumbnail that the Windows Shell reports for the file. Sources
 * that ReactivSuite does not report as locally available are rejected first. For the rest, the
 * shell thumbnail is fetched and frozen while the instance's write lock is held. After the lock is
 * released, a null thumbnail becomes Failed. Otherwise the bitmap is saved as a PNG of the
 * requested size to dst and returned as a Create result. Cancellation yields Canceled, and other
 * errors are logged and yield Failed.
 */
using Stateless;
using System;
using System.IO;
using System.IO.Packaging;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Fennedor.Helpers;
using Fennedor.Reactiv.Helpers;
using System.Net.Http;
using Microsoft.WindowsAPICodePack.Shell;
using Splat;

namespace Fennedor.Reactiv.Cache
{
    public class ReactivCacheCreatorVideo : ReactivCacheCreator
    {
        //this lock is used to prevent the read-ahead GarbageCollector from freeing up unmanged resources used when creating Thumbnail images and PNG files
        //this only seemed to be a problem with video files
        private ReaderWriterLockSlim videoThumbnailLock = new ReaderWriterLockSlim();

        public ReactivCacheCreatorVideo()
            : base()
        {
        }
        public override string[] FileExtensions
        {
            get
            {
                return ReactivSuite.VideoFiles;
            }
        }
        public override int GCWeight
        {
            get
            {
                return 1;
            }
        }
        public override Task<ReactivCacheResult> CreateThumbnailImageAsync(string src, string dst, Size thumb, CancellationToken cancellationToken, IProgress<double> progress)
        {
            return ComTask.Run(async () =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    //Check if file is available locally (not OneDrive cloud-only)
                    if (!ReactivSuite.IsFileLocallyAvailable(src))
                    {
                        // The shell is not queried for such files; the result is Failed with no
                        // image.
                        this.Log().Warn("Video thumbnail skipped - file not locally available (OneDrive cloud-only?): " + src);
                        return new ReactivCacheResult(ReactivCacheStatus.Failed, null, ReactivCacheOperation.Create);
                    }

                    BitmapSource thumbnail = null;
                    // Write mode makes retrieval exclusive among threads using this creator
                    // instance, since the lock is an instance field. Only the shell call and
                    // Freeze run inside the lock; the PNG save happens after it is released.
                    this.videoThumbnailLock.EnterWriteLock();
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        //get thumbnail from Windows Shell
                        //Note: This can fail for protected/encrypted video files that Windows can't generate thumbnails for
                        try
                        {
                            // A shell failure is logged and leaves the thumbnail null instead of
                            // ending the method. The null check after the lock then turns it into
                            // Failed.
                            thumbnail = ShellFile.FromFilePath(src).Thumbnail.BitmapSource;
                        }
                        catch (Exception shellEx)
                        {
                            this.Log().Error(shellEx, "Failed to get video thumbnail from Windows Shell: " + src);
                            thumbnail = null;
                        }
                        // Freezing while the lock is still held makes the bitmap immutable, so it
                        // can be saved and returned away from this thread.
                        thumbnail?.Freeze();
                    }
                    catch (OperationCanceledException)
                    {
                        return new ReactivCacheResult(ReactivCacheStatus.Canceled, null, ReactivCacheOperation.Create);
                    }
                    catch (Exception e)
                    {
                        this.Log().Error(e, "Error retrieving video thumbnail " + src);
                        return new ReactivCacheResult(ReactivCacheStatus.Failed, null, ReactivCacheOperation.Create);
                    }
                    finally
                    {
                        // The lock is released on every path, including the early Canceled and
                        // Failed returns inside this block.
                        this.videoThumbnailLock.ExitWriteLock();
                    }

                    if (thumbnail == null)
                    {
                        return new ReactivCacheResult(ReactivCacheStatus.Failed, null, ReactivCacheOperation.Create);
                    }
                    else
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // The saved PNG uses the requested width and height, truncated to int. The
                        // returned bitmap is the frozen shell image itself.
                        await ImageHelper.SaveAsPngAsync(thumbnail, dst, (int)thumb.Width, (int)thumb.Height);
                        return new ReactivCacheResult(ReactivCacheStatus.Success, thumbnail, ReactivCacheOperation.Create);
                    }
                }
                catch (OperationCanceledException)
                {
                    return new ReactivCacheResult(ReactivCacheStatus.Canceled, null, ReactivCacheOperation.Create);
                }
                catch (Exception e)
                {
                    this.Log().Error(e, "Error creating video thumbnail for " + src);
                    return new ReactivCacheResult(ReactivCacheStatus.Failed, null, ReactivCacheOperation.Create);
                }
            });
        }
    }
}
