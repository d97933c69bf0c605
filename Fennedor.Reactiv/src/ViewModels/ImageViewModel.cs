using ReactiveUI;
using System.Reactive.Disposables;
using System.Xml.Serialization;
using System.Reactive.Linq;
using Fennedor.Helpers.IO;
using File = Fennedor.Helpers.IO.File;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Represents an image or video that will be played or displayed in an interactive area of screen. <para/>
    /// This media will be sourced together in an xml-block, a tmd file.
    /// </summary>
    public class ImageViewModel : MediaItemViewModel
    {
        private bool disposed;
        private const string orientationQuery = "System.Photo.Orientation";
        private bool isImageScreenshot;
        private CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Direct load bypassing the cache for images (to enable up to date live snapshot images for example). <para/>
        /// When set to False, images are loaded via the Cache, which will use an existing image in cache, or load in the latest image from its source-path. <para/>
        /// Default is True.
        /// </summary>
        public bool  DirectLoad { get; set; }

        public bool IsImageScreenshot
        {
            get { return isImageScreenshot; }
            set { this.RaiseAndSetIfChanged(ref isImageScreenshot, value); }
        }


        /// <summary>
        /// The relative path is resolved before the base check runs, so the missing flag is worked
        /// out against the resolved location.
        /// </summary>
        public override void UpdateMissingFileFlag()
        {
            ResolveRelativePath();
            base.UpdateMissingFileFlag();
        }

        /// <summary>
        /// The null and IsDisposed checks let repeated disposal skip the already released
        /// subscriptions.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (disposables is not null && !disposables.IsDisposed)
                    {
                        disposables.Dispose();
                    }
                    disposables = null;
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }

    }
}
