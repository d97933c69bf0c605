/*
 * Keeps the list of page view models for a pagination feature, tracks the current page, and acts
 * as the drag-drop target that reorders pages in a preview strip. The constructor adds one extra
 * page, with PageNumberDisplay -200, to FullPaginationList; its IsChecked follows whether Pages is
 * empty. The constructor also wires reactive subscriptions that switch per-page details on and off
 * from PaginateActive and the shared ToolsViewModel. Pages_CollectionChanged hooks each added
 * page's PageSelected event and renumbers z-order, and a selected page is raised to the top. Drop
 * lets the library's default handler move the item, then renumbers every PageId by position and
 * emits on DragAndDropComplete. The subscriptions sit in a CompositeDisposable that Dispose
 * releases.
 */
namespace Fennedor.Reactiv.ViewModels
{
    using GongSolutions.Wpf.DragDrop;
    using ReactiveUI;
    using Splat;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Windows;

    /// <summary>
    /// Implements IDropTarget so the drag-drop library calls DragOver repeatedly during a drag and
    /// Drop once at the end.
    /// </summary>
    public class PaginationViewModel : ReactiveObject, IDropTarget, IDisposable
    {
        /// <summary>
        /// Holds a PageId, which equals the page's position in Pages once a reorder has renumbered
        /// the pages.
        /// </summary>
        private int currentSelected;
        private CompositeDisposable disposables = new CompositeDisposable();
        private bool paginatenActive;
        private int pageSelectedIndex;
        private Subject<int> pageDeleteRequested = new Subject<int>();
        private ObservableCollection<PageViewModel> pages = new ObservableCollection<PageViewModel>();
        private ObservableCollection<PageViewModel> fullPaginationList = new ObservableCollection<PageViewModel>();
        /// <summary>
        /// Drop overwrites both of these, so -2 remains only until the first drop.
        /// </summary>
        private int LastSourceIndex = -2;
        private int LastTargetIndex = -2;
        private int resizePageId = -1;
        private bool isFullPagination;
        private PagePreviewPopupViewModel pagePreviewPopupViewModel;
        /// <summary>
        /// Maps a ratio to its short-side/long-side quotient and a display label; the static
        /// constructor fills it once per type.
        /// </summary>
        public static Dictionary<PaginationRatio, Tuple<double, string>> PaginationRatioLookUp;
        /// <summary>
        /// ShowPageDetails writes -5 straight to this field, so no ChosenPage change notification
        /// is raised for that reset.
        /// </summary>
        private int chosenPage = -5;
        private ToolsViewModel tools;
        private double sheetScale = 1;
        private PageViewModel exportPageSelected;
        private PageViewModel pagePreviewSelected;
        /// <summary>
        /// Set by the first DragOver of a drag so that page.IsChecked flips only once per drag;
        /// Drop clears it for the next drag.
        /// </summary>
        private bool exportPageUnchecked;
        private bool isAnyAdornerTouched = false;
        private bool isResizing = false;
        private bool isDrawingPage = false;
        private bool readyToCancelIsResizing = false;
        private bool readyToCancelIsAnyAdornerTouched = false;

        /// <summary>
        /// Any PaginationRatio value without a case below gets no entry, so an indexer lookup for
        /// it would throw KeyNotFoundException.
        /// </summary>
        static PaginationViewModel()
        {
            PaginationRatioLookUp = new Dictionary<PaginationRatio, Tuple<double, string>>();
            foreach (PaginationRatio v in Enum.GetValues(typeof(PaginationRatio)))
            {
                switch (v)
                {
                    case PaginationRatio.Custom:
                        PaginationRatioLookUp.Add(v, Tuple.Create(1.0, " - "));
                        break;

                    case PaginationRatio.Letter:
                        // Letter gives 8.5 / 11 ≈ 0.773, the narrower side over the longer one.
                        PaginationRatioLookUp.Add(v, Tuple.Create((8.5 / 11), "8.5 x 11"));
                        break;

                    case PaginationRatio.HalfLetter:
                        PaginationRatioLookUp.Add(v, Tuple.Create((5.5 / 8.5), "8.5 x 5.5"));
                        break;

                    case PaginationRatio.Legal:
                        PaginationRatioLookUp.Add(v, Tuple.Create((8.5 / 14), "8.5 x 14"));
                        break;

                    case PaginationRatio.Tabloid:
                        // The 17.0 literal forces double division; 11 / 17 in integers would be 0.
                        PaginationRatioLookUp.Add(v, Tuple.Create((11 / 17.0), "11 x 17"));
                        break;

                    case PaginationRatio.A4:
                        PaginationRatioLookUp.Add(v, Tuple.Create((8.27 / 11.69), "8.27 x 11.69"));
                        break;

                    case PaginationRatio.A5:

                        PaginationRatioLookUp.Add(v, Tuple.Create((5.83 / 8.27), "5.83 x 8.27"));
                        break;

                    case PaginationRatio.A3:
                        PaginationRatioLookUp.Add(v, Tuple.Create((11.69 / 16.54), "11.69 x 16.54"));
                        break;

                    case PaginationRatio.DL:
                        // 11 / 22.0 gives 0.5.
                        PaginationRatioLookUp.Add(v, Tuple.Create((11 / 22.0), "4.33 x 8.66"));
                        break;

                    case PaginationRatio.C:
                        PaginationRatioLookUp.Add(v, Tuple.Create(.75, "24 x 18"));
                        break;

                    case PaginationRatio.D:
                        PaginationRatioLookUp.Add(v, Tuple.Create((2 / 3.0), "36 x 24"));
                        break;

                    case PaginationRatio.E:
                        PaginationRatioLookUp.Add(v, Tuple.Create((3 / 4.0), "48 x 36"));
                        break;

                    case PaginationRatio.LCD1:
                        PaginationRatioLookUp.Add(v, Tuple.Create((9 / 16.0), "16:9"));
                        break;

                    case PaginationRatio.LCD2:
                        PaginationRatioLookUp.Add(v, Tuple.Create((10 / 16.0), "16:10"));
                        break;

                    case PaginationRatio.LCD3:
                        PaginationRatioLookUp.Add(v, Tuple.Create((3 / 4.0), "4:3"));
                        break;
                }
            }
        }

        /// <summary>
        /// The local FullScreenPage is created first because the subscription lambdas below capture
        /// it and reuse it.
        /// </summary>
        public PaginationViewModel()
        {
            PageViewModel FullScreenPage = new PageViewModel();
            FullScreenPage.PageNumberDisplay = -200;
            FullPaginationList?.Add(FullScreenPage);

            // Resolves the shared ToolsViewModel from the Splat locator; the preview subscription
            // and Pages_CollectionChanged both write to or read from it.
            tools = Splat.Locator.Current.GetService<ToolsViewModel>();
            Pages.CollectionChanged += this.Pages_CollectionChanged;
            PageSelectedPopUpViewModel = new PageSelectedPopupViewModel(this);
            PageSelectedPopUpViewModel.ListReorderedEvent += this.PageSelectedPopUpViewModel_ListReorderedEvent;
            PagePreviewPopupViewModel = new PagePreviewPopupViewModel(this);

            this.ClearAll = ReactiveCommand.Create(() => { }).DisposeWith(this.disposables);
            this.WhenAnyValue(x => x.PageSelectedIndex).Subscribe((p) => { }).DisposeWith(this.disposables);
            // WhenAnyValue emits the current value on subscribe, so ShowPageDetails runs once
            // during construction, while Pages is still empty.
            this.WhenAnyValue(x => x.PaginateActive).Subscribe((p) =>
            {
                if (Pages.Count > 0)
                    FullScreenPage.IsChecked = false;
                ShowPageDetails(p);
            }).DisposeWith(this.disposables);
            // Inverted on purpose: while the pages preview is selected, page details are hidden.
            tools.WhenAnyValue(x => x.PaginationPagesPreviewSelected).Subscribe((p) => { ShowPageDetails(!p); }).DisposeWith(this.disposables);
            // Acts as a one-shot trigger: a non-null page has its IsChecked flipped, then the
            // property is reset to null. That reset re-enters this handler with null, and the null
            // check ignores it.
            this.WhenAnyValue(x => x.ExportPageSelected).Subscribe((Exportpage) =>
            {
                if (Exportpage != null)
                {
                    Exportpage.IsChecked = !Exportpage.IsChecked;
                    ExportPageSelected = null;
                }
            }).DisposeWith(this.disposables);
            // Tracks Pages.Count through its change notification, so the extra page is checked
            // exactly when no pages exist.
            this.WhenAnyValue(x => x.Pages.Count).Subscribe((count) =>
            {
                if (count == 0)
                    FullScreenPage.IsChecked = true;
                else
                    FullScreenPage.IsChecked = false;
            }).DisposeWith(this.disposables);
        }

        /// <summary>
        /// Hiding details also hides each page's adorner and resets chosenPage. The reset sits
        /// inside the loop, so with no pages chosenPage keeps its value.
        /// </summary>
        private void ShowPageDetails(bool showDetails)
        {
            foreach (PageViewModel page in Pages)
            {
                page.ShowDetails = showDetails;
                if (!showDetails)
                {
                    page.AdornerVis = showDetails;
                    chosenPage = -5;
                }
            }
        }

        /// <summary>
        /// Raised by DeletePage with the index; this is a separate channel from the
        /// PageDeleteRequested observable.
        /// </summary>
        public event EventHandler<int> DeletingPage;

        public ObservableCollection<PageViewModel> Pages { get => this.pages; set => this.RaiseAndSetIfChanged(ref pages, value); }
        public ObservableCollection<PageViewModel> FullPaginationList { get => this.fullPaginationList; set => this.RaiseAndSetIfChanged(ref fullPaginationList, value); }
        public PageViewModel ExportPageSelected { get => this.exportPageSelected; set => this.RaiseAndSetIfChanged(ref exportPageSelected, value); }
        public PageViewModel PagePreviewSelected { get => this.pagePreviewSelected; set => this.RaiseAndSetIfChanged(ref pagePreviewSelected, value); }
        public bool PaginateActive { get => this.paginatenActive; set => this.RaiseAndSetIfChanged(ref paginatenActive, value); }

        public int CurrentSelected
        {
            get => this.currentSelected;
            set => this.RaiseAndSetIfChanged(ref currentSelected, value);
        }

        public PagePreviewPopupViewModel PagePreviewPopupViewModel
        {
            get => this.pagePreviewPopupViewModel;
            set => this.RaiseAndSetIfChanged(ref pagePreviewPopupViewModel, value);
        }

        public int PageSelectedIndex
        {
            get => this.pageSelectedIndex;
            set => this.RaiseAndSetIfChanged(ref pageSelectedIndex, value);
        }

        public int ResizePageId
        {
            get => this.resizePageId;
            set => this.RaiseAndSetIfChanged(ref resizePageId, value);
        }

        public bool IsFullPagination
        {
            get => this.isFullPagination;
            set => this.RaiseAndSetIfChanged(ref isFullPagination, value);
        }

        public bool IsAnyAdornerTouched
        {
            get => this.isAnyAdornerTouched;
            set => this.RaiseAndSetIfChanged(ref isAnyAdornerTouched, value);
        }
        public int ChosenPage
        {
            get => this.chosenPage;
            set => this.RaiseAndSetIfChanged(ref chosenPage, value);
        }
        public double SheetScale
        {
            get => this.sheetScale;
            set => this.RaiseAndSetIfChanged(ref sheetScale, value);
        }
        public bool IsResizing { get => this.isResizing; set => this.RaiseAndSetIfChanged(ref isResizing, value); }
        public bool IsDrawingPage { get => this.isDrawingPage; set => this.RaiseAndSetIfChanged(ref isDrawingPage, value); }
        public bool ReadyToCancelIsResizing { get => this.readyToCancelIsResizing; set => this.RaiseAndSetIfChanged(ref readyToCancelIsResizing, value); }
        public bool ReadyToCancelIsAnyAdornerTouched { get => this.readyToCancelIsAnyAdornerTouched; set => this.RaiseAndSetIfChanged(ref readyToCancelIsAnyAdornerTouched, value); }

        public int PageCounter { get; set; }

        /// <summary>
        /// Only notifies DeletingPage subscribers; removing the page from Pages is left to them.
        /// </summary>
        public void DeletePage(int index)
        {
            DeletingPage?.Invoke(this, index);
        }

        public IObservable<int> PageDeleteRequested => this.pageDeleteRequested;

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ClearAll { get; protected set; }
        /// <summary>
        /// Emits null after each completed Drop, once the PageIds are renumbered.
        /// </summary>
        public Subject<object> DragAndDropComplete = new Subject<object>();
        private bool isDraggingPreviewPage;

        public bool IsDraggingPreviewPage { get => this.isDraggingPreviewPage; set => this.RaiseAndSetIfChanged(ref isDraggingPreviewPage, value); }

        private void PageSelected_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        public PageSelectedPopupViewModel PageSelectedPopUpViewModel { get; private set; }

        /// <summary>
        /// Makes every PageId equal its index in Pages. Drop also calls this after moving an item,
        /// so PageId stays a position.
        /// </summary>
        private void PageSelectedPopUpViewModel_ListReorderedEvent(object sender, EventArgs e)
        {
            for (int i = 0; i < Pages.Count; i++)
            {
                Pages[i].PageId = i;
            }
        }

        /// <summary>
        /// Keeps CurrentSelected on the same page after a move. For example, with current 2, moving
        /// source 0 to target 3 shifts items 1..3 left, so current becomes 1. Moving source 4 to
        /// target 1 shifts 1..3 right, so current becomes 3.
        /// </summary>
        public void CurrentSelectedDropAdjust(int sourceIndex, int targetIndex)
        {
            //correct current page when moved
            if (sourceIndex == CurrentSelected)
            {
                CurrentSelected = targetIndex;
            }
            else if (sourceIndex < CurrentSelected && targetIndex >= CurrentSelected)
            {
                CurrentSelected--;
            }
            else if (sourceIndex > CurrentSelected && targetIndex <= CurrentSelected)
            {
                CurrentSelected++;
            }
        }

        /// <summary>
        /// The preview button is enabled only while pages exist, and an empty list also clears the
        /// preview selection.
        /// </summary>
        private void Pages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            tools.PaginationPreviewsBtnEnabled = Pages.Count > 0;

            if (Pages.Count == 0)
                tools.PaginationPagesPreviewSelected = false;

            if (e.NewItems != null)
            {
                foreach (PageViewModel page in e.NewItems)
                {
                    // Pages already contains the new page here, so its ZIndex is zeroed first to
                    // keep its old value out of the Max. With existing values 0, 1 and 2, it gets
                    // 3.
                    page.ZIndex = 0;

                    if (Pages.Count > 1)
                    {
                        int max = Pages.Max(x => x.ZIndex);
                        page.ZIndex = ++max;
                    }

                    // Renumbers every ZIndex to 0..Count-1 in the current stacking order. OrderBy
                    // is stable, so ties keep their list order; this runs again for each added
                    // item.
                    int count = 0;
                    foreach (PageViewModel p in Pages.OrderBy(x => x.ZIndex))
                    {
                        p.ZIndex = count;
                        count++;
                    }

                    page.PageSelected += this.PaginationViewModel_PageSelected;
                }
            }

            // Detaches the selection handler from removed pages so they no longer change
            // CurrentSelected or ZIndex.
            if (e.OldItems != null)
            {
                foreach (PageViewModel page in e.OldItems)
                {
                    page.PageSelected -= this.PaginationViewModel_PageSelected;
                }
            }
        }

        /// <summary>
        /// Brings the selected page to the front with max+1 and no renumbering, so values can grow
        /// past Count-1; with ZIndex values 0..3, repeated selections give 4, 5 and so on, until
        /// the next add compacts them.
        /// </summary>
        private void PaginationViewModel_PageSelected(object sender, EventArgs e)
        {
            PageViewModel page = sender as PageViewModel;

            this.CurrentSelected = page.PageId;
            if (Pages != null && Pages.Count > 0)
            {
                int max = Pages.Max(x => x.ZIndex);
                page.ZIndex = ++max;
            }
        }

        /// <summary>
        /// The dragged item's IsChecked is flipped on the first DragOver only, guarded by
        /// exportPageUnchecked.
        /// </summary>
        public void DragOver(IDropInfo dropInfo)
        {
            dropInfo.Effects = DragDropEffects.Move;
            dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;

            PageViewModel page = (PageViewModel)dropInfo.Data;

            if (page != null && !this.exportPageUnchecked)
            {
                page.IsChecked = !page.IsChecked;
                this.exportPageUnchecked = true;
            }

            IsDraggingPreviewPage = true;

            // Auto-scrolls the preview while more than five pages exist. A pointer X left of t
            // scrolls back by 8 per call, and an X right of w scrolls forward by 8. For example,
            // with scroll 100, t is 316 and w is 984, so X 300 gives 92.
            if (Pages.Count > 5)
            {
                double w = 884 + this.pagePreviewPopupViewModel.PagePreviewScrollPosition;
                double t = 216 + this.pagePreviewPopupViewModel.PagePreviewScrollPosition, h = (Pages.Count - 5) * 216 - 5;

                double pos = dropInfo.DropPosition.X;

                if (pos < t)
                    this.pagePreviewPopupViewModel.PagePreviewScrollPosition -= 8;
                else if (pos > w)
                    this.pagePreviewPopupViewModel.PagePreviewScrollPosition += 8;

                // Clamps the scroll to 0..h; with 7 pages h is 2 * 216 - 5 = 427.
                if (this.pagePreviewPopupViewModel.PagePreviewScrollPosition > h)
                    this.pagePreviewPopupViewModel.PagePreviewScrollPosition = h;
                if (this.pagePreviewPopupViewModel.PagePreviewScrollPosition < 0)
                    this.pagePreviewPopupViewModel.PagePreviewScrollPosition = 0;
            }
        }

        /// <summary>
        /// The default handler performs the move first; PageId is read afterwards but before
        /// renumbering, so it still holds the pre-move position.
        /// </summary>
        void IDropTarget.Drop(IDropInfo dropInfo)
        {
            this.exportPageUnchecked = false;
            GongSolutions.Wpf.DragDrop.DragDrop.DefaultDropHandler.Drop(dropInfo);

            PageViewModel page = (PageViewModel)dropInfo.Data;
            if (page != null)
            {
                LastSourceIndex = page.PageId;
            }
            else
            {
                LastSourceIndex = -1;
            }
            // InsertIndex counts the slot before removing the source, so a forward move lands one
            // lower. Source 1 with InsertIndex 4 gives target 3; source 3 with InsertIndex 1 gives
            // target 1.
            if (dropInfo.InsertIndex <= LastSourceIndex)
            {
                LastTargetIndex = dropInfo.InsertIndex;
            }
            else
            {
                LastTargetIndex = dropInfo.InsertIndex - 1;
            }

            //If the drag was triggered but there's minimal change in position, then trigger page selection event
            if (Math.Abs(dropInfo.DragInfo.DragStartPosition.X - dropInfo.DropPosition.X) < 120)
                PagePreviewSelected = page;

            // Renumbers PageIds to the new order before listeners of DragAndDropComplete are told
            // the drop finished.
            PageSelectedPopUpViewModel_ListReorderedEvent(this, null);
            DragAndDropComplete.OnNext(null);
            IsDraggingPreviewPage = false;
        }

        /// <summary>
        /// Detaches both event handlers, disposes every page in Pages, and disposes the reactive
        /// subscriptions and the ClearAll command.
        /// </summary>
        public void Dispose()
        {
            Pages.CollectionChanged -= this.Pages_CollectionChanged;
            foreach (PageViewModel page in Pages)
            {
                page.Dispose();
            }
            PageSelectedPopUpViewModel.ListReorderedEvent -= this.PageSelectedPopUpViewModel_ListReorderedEvent;
            tools = null;
            this.disposables.Dispose();
        }

        /// <summary>
        /// Pushes the ID to PageDeleteRequested subscribers; nothing in this class removes the page
        /// itself.
        /// </summary>
        public void RequestPageDelete(int deleteID)
        {
            pageDeleteRequested.OnNext(deleteID);
        }
    }
}
