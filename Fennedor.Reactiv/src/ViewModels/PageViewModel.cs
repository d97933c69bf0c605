namespace Fennedor.Reactiv.ViewModels
{
    using ReactiveUI;
    using System;
    using System.Reactive;
    using System.Reactive.Disposables;
    using System.Reactive.Subjects;
    using System.Windows.Media;

    /// <summary>
    /// One pagination frame on a whiteboard sheet (PageView) and its thumbnail in the page
    /// previews and the export dialog. PaginationView owns the frame geometry; this holds the
    /// frame's number, ratio, selection and handle state and the thumbnail placement.
    /// </summary>
    public class PageViewModel : ReactiveObject, IDisposable
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private readonly Subject<int> pagePreviewDeletePage = new Subject<int>();

        private int pageId;
        private int pageNumberDisplay;
        private string aspectRatioDisplay;
        private PaginationRatio selectedRatio = PaginationRatio.Custom;
        private PageOrientation pageOrientation = PageOrientation.None;
        private int zIndex;
        private bool adornerVis;
        private bool showDetails;
        private bool isChecked;
        private double thumbWidth;
        private double thumbHeight;
        private double thumbScaleX = 1.0;
        private double thumbScaleY = 1.0;
        private double thumbXOffset;
        private double thumbYOffset;
        private Visual thumbVisual;
        private ImageSource pageThumbnail;

        public PageViewModel()
        {
            ConfirmDeletePage = new Interaction<Unit, bool>();
            // The delete button of a page preview: asks the pagination view to delete this frame.
            DeletePageCommand = ReactiveCommand.Create(() => pagePreviewDeletePage.OnNext(PageId)).DisposeWith(disposables);
            pagePreviewDeletePage.DisposeWith(disposables);
        }

        /// <summary>Raised by SelectPage when the frame is chosen.</summary>
        public event EventHandler PageSelected;

        /// <summary>Raised by ResizePage after one of the Is*Touched handle flags was set.</summary>
        public event EventHandler PageResize;

        /// <summary>Position of the frame in the page list (0..n-1).</summary>
        public int PageId { get => pageId; set => this.RaiseAndSetIfChanged(ref pageId, value); }

        /// <summary>Number shown on the frame; the full-screen entry of the export list uses -200.</summary>
        public int PageNumberDisplay { get => pageNumberDisplay; set => this.RaiseAndSetIfChanged(ref pageNumberDisplay, value); }

        /// <summary>Size label with the orientation, e.g. "8.5 x 11\nPortrait".</summary>
        public string AspectRatioDisplay { get => aspectRatioDisplay; set => this.RaiseAndSetIfChanged(ref aspectRatioDisplay, value); }

        public PaginationRatio SelectedRatio { get => selectedRatio; set => this.RaiseAndSetIfChanged(ref selectedRatio, value); }

        public PageOrientation PageOrientation { get => pageOrientation; set => this.RaiseAndSetIfChanged(ref pageOrientation, value); }

        /// <summary>Stacking order of the frame; PageView follows it.</summary>
        public int ZIndex { get => zIndex; set => this.RaiseAndSetIfChanged(ref zIndex, value); }

        /// <summary>Whether the resize handles and the delete button of the frame show.</summary>
        public bool AdornerVis { get => adornerVis; set => this.RaiseAndSetIfChanged(ref adornerVis, value); }

        public bool ShowDetails { get => showDetails; set => this.RaiseAndSetIfChanged(ref showDetails, value); }

        /// <summary>Whether the page is chosen for export.</summary>
        public bool IsChecked { get => isChecked; set => this.RaiseAndSetIfChanged(ref isChecked, value); }

        public bool IsTopLeftTouched { get; set; }
        public bool IsTopRightTouched { get; set; }
        public bool IsBottomLeftTouched { get; set; }
        public bool IsBottomRightTouched { get; set; }
        public bool IsCenterLeftTouched { get; set; }
        public bool IsCenterRightTouched { get; set; }
        public bool IsCenterTopTouched { get; set; }
        public bool IsCenterBottomTouched { get; set; }

        /// <summary>Length of the longer thumbnail side; the shorter follows the frame ratio.</summary>
        public double BaseThumbSize { get; set; } = 120.0;

        public double ThumbWidth { get => thumbWidth; set => this.RaiseAndSetIfChanged(ref thumbWidth, value); }

        public double ThumbHeight { get => thumbHeight; set => this.RaiseAndSetIfChanged(ref thumbHeight, value); }

        public double ThumbScaleX { get => thumbScaleX; set => this.RaiseAndSetIfChanged(ref thumbScaleX, value); }

        public double ThumbScaleY { get => thumbScaleY; set => this.RaiseAndSetIfChanged(ref thumbScaleY, value); }

        public double ThumbXOffset { get => thumbXOffset; set => this.RaiseAndSetIfChanged(ref thumbXOffset, value); }

        public double ThumbYOffset { get => thumbYOffset; set => this.RaiseAndSetIfChanged(ref thumbYOffset, value); }

        /// <summary>The sheet content the live thumbnail draws (a visual brush source); null when detached.</summary>
        public Visual ThumbVisual { get => thumbVisual; set => this.RaiseAndSetIfChanged(ref thumbVisual, value); }

        /// <summary>Still picture of the frame's region of the sheet.</summary>
        public ImageSource PageThumbnail { get => pageThumbnail; set => this.RaiseAndSetIfChanged(ref pageThumbnail, value); }

        /// <summary>Asked (by PageView) before the frame is deleted; answers true to delete.</summary>
        public Interaction<Unit, bool> ConfirmDeletePage { get; }

        public ReactiveCommand<Unit, Unit> DeletePageCommand { get; }

        /// <summary>Emits PageId when the page's preview asks for the page to be deleted.</summary>
        public IObservable<int> PagePreviewDeletePageObservable => pagePreviewDeletePage;

        public void SelectPage()
        {
            PageSelected?.Invoke(this, EventArgs.Empty);
        }

        public void ResizePage()
        {
            PageResize?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            ThumbVisual = null;
            disposables.Dispose();
        }
    }
}
