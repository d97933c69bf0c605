/*
 * Supplies one fixed network icon as the thumbnail for web files instead of fetching or rendering
 * them. The thumbnail method ignores dst and the requested size. It loads a single PNG through a
 * pack URI, decodes it into a frozen bitmap and returns it as a Load result. Cancellation gives
 * Canceled, and any other exception is logged and gives Failed. The extension list comes from
 * ReactivSuite.WebFiles and the collection weight is 1.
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
    public class ReactivCacheCreatorWeb : ReactivCacheCreator
    {
        public ReactivCacheCreatorWeb()
            : base()
        {
        }
        public override string[] FileExtensions
        {
            get
            {
                return ReactivSuite.WebFiles;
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
                    // This image is loaded from the Fennedor.Reactiv assembly itself, not from the
                    // separate Resources assembly.
                    var sri = Application.GetResourceStream(new Uri("pack://application:,,,/Fennedor.Reactiv.Controls;component/Images/Network.png", UriKind.RelativeOrAbsolute));
                    // A null stream is turned into an exception so that the general handler logs
                    // it and returns Failed.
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
                        // OnLoad reads the full image during EndInit, so disposing the stream at
                        // the end of the using block leaves the bitmap intact. Freeze then allows
                        // it to be handed to other threads.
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
