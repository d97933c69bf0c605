/*
 * Supplies one fixed placeholder image as the thumbnail for sticky-note files instead of rendering
 * their content. The thumbnail method ignores dst and the requested size. It loads a single
 * embedded PNG through a pack URI, decodes it into a frozen bitmap and returns it as a Load
 * result. Cancellation yields Canceled, and any other exception is logged and yields Failed, so
 * callers always receive a result object rather than an exception.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Fennedor.Helpers;
using Splat;

namespace Fennedor.Reactiv.Cache
{
    internal class ReactivCacheCreatorStickyNote : ReactivCacheCreator
    {
        public ReactivCacheCreatorStickyNote()
            : base()
        {
        }
        public override string[] FileExtensions
        {
            get
            {
                return ReactivSuite.StickyNoteFiles;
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
            return ComTask.Run(() =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var sri = Application.GetResourceStream(new Uri("pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/StickyNote_LibraryThumb.png", UriKind.RelativeOrAbsolute));
                    // A missing resource is turned into an exception so that it reaches the
                    // general handler and produces Failed, rather than going on with a null
                    // stream.
                    if (sri == null)
                    {
                        throw new ResourceReferenceKeyNotFoundException();
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    using (Stream memory = sri.Stream)
                    {
                        BitmapImage bi = new BitmapImage();
                        bi.BeginInit();
                        bi.StreamSource = memory;
                        // OnLoad decodes the whole image during EndInit, so the bitmap keeps no
                        // tie to the stream that the using block closes right after. Freeze lets
                        // the image be used on threads other than the one that ran this work.
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.EndInit();
                        bi.Freeze();

                        return new ReactivCacheResult(ReactivCacheStatus.Success, bi, ReactivCacheOperation.Load);
                    }
                }
                catch (OperationCanceledException)
                {
                    return new ReactivCacheResult(ReactivCacheStatus.Canceled, null, ReactivCacheOperation.Load);
                }
                catch (Exception e)
                {
                    this.Log().Info(e, "Error creating default thumbnail image for " + src);
                    return new ReactivCacheResult(ReactivCacheStatus.Failed, null, ReactivCacheOperation.Load);
                }
            });
        }
    }
}
