/*
 * Loads the image files of the folder named by AbsolutePath into a collection of BitmapImage
 * objects for a flip book view. One subscription, kept in the CompositeDisposable that Dispose
 * releases, rebuilds that collection on the main-thread scheduler each time AbsolutePath changes.
 */
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using Fennedor.Helpers.IO;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Represents an image or video that will be played or displayed in an interactive area of screen. <para/>
    /// This media will be sourced together in an xml-block, a tmd file.
    /// </summary>
    public class FlipBookViewModel : MediaItemViewModel
    {
        private bool disposed;
        private CompositeDisposable disposables = new CompositeDisposable();
        private ObservableCollection<BitmapImage> bitmapItems = new ObservableCollection<BitmapImage>();

        public FlipBookViewModel()
        {
            this.WhenAnyValue(x => x.AbsolutePath)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(path =>
                {
                    // A fresh collection is filled and then assigned whole, so a bound view gets
                    // one property change instead of one per image.
                    var imgs = new ObservableCollection<BitmapImage>();

                    // If the path is not an existing folder, BitmapItems keeps its previous
                    // contents.
                    if (Directory.Exists(path))
                    {
                        // Only the top level is scanned, and extensions match case-sensitively, so
                        // .JPG files are skipped.
                        foreach (var s in Directory.EnumerateFiles(path, "*.*", System.IO.SearchOption.TopDirectoryOnly).Where(s => s.EndsWith(".jpg") || s.EndsWith(".png") || s.EndsWith(".bmp")))
                        {
                            imgs.Add(new BitmapImage(new System.Uri(s, System.UriKind.RelativeOrAbsolute)));
                        }

                        BitmapItems = imgs;
                    }
                })
                .DisposeWith(this.disposables);
        }

        [XmlIgnore]
        public ObservableCollection<BitmapImage> BitmapItems
        {
            get { return bitmapItems; }
            set { this.RaiseAndSetIfChanged(ref bitmapItems, value); }
        }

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
