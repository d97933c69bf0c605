using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Xml.Serialization;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Provides container for the Content, serving as a background under any annotation that may have been made. <para/>
    /// Will always have AnnotationViewModel associated, which handles any annotation events.
    /// </summary>
    [XmlRoot("Background")]
    public class BackgroundItemViewModel : MediaItemViewModel, IBackgroundViewModel
    {
        private bool disposed;
        private MediaItemViewModel background;
        private CompositeDisposable disposables = new CompositeDisposable();

        public BackgroundItemViewModel()
        {
            IsZoomable = false;

            // Each item that becomes Background is made non-annotatable, and ink saving is turned
            // off on its annotation view model if it has one. Annotation then stays with this
            // container rather than with the inner media.
            this.WhenAnyValue(x => x.Background)
                .Where(x => x is not null)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    if (x is not null)
                    {
                        x.IsAnnotatable = false;
                        if (x.AnnotationViewModel is not null)
                        {
                            x.AnnotationViewModel.IsInkSaveSupported = false;
                        }
                    }
                })
                .DisposeWith(this.disposables);
        }


        /// <summary>
        /// The element name picks the concrete type when loading. A Background of any other
        /// MediaItemViewModel subtype cannot be serialised.
        /// </summary>
        [XmlElement("SlideShow", Type = typeof(SlideShowViewModel))]
        [XmlElement("Image", Type = typeof(ImageViewModel))]
        [XmlElement("Video", Type = typeof(VideoItemViewModel))]
        public MediaItemViewModel Background
        {
            get { return background; }
            set { this.RaiseAndSetIfChanged(ref background, value); }
        }

        /// <summary>While set, the stage keeps the background's annotation controls shown when the pointer leaves them.</summary>
        [XmlIgnore]
        public bool PinAnnotation { get; set; }

        /// <summary>
        /// The disposed flag makes repeat calls skip the subscription cleanup, while base disposal
        /// still runs every time.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                    disposables = null;
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
