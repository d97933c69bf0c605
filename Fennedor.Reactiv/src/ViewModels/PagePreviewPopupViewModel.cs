namespace Fennedor.Reactiv.ViewModels
{
    using ReactiveUI;

    /// <summary>
    /// The strip of page previews under the whiteboard (PagePreviewPopupView): it lists, reorders,
    /// selects and deletes the pages of the pagination it belongs to.
    /// </summary>
    public class PagePreviewPopupViewModel : ReactiveObject
    {
        private double pagePreviewScrollPosition;

        public PagePreviewPopupViewModel(PaginationViewModel paginationViewModel)
        {
            PaginationViewModel = paginationViewModel;
        }

        public PaginationViewModel PaginationViewModel { get; }

        /// <summary>Horizontal offset of the preview strip; dragging a page near an edge scrolls it.</summary>
        public double PagePreviewScrollPosition
        {
            get => pagePreviewScrollPosition;
            set => this.RaiseAndSetIfChanged(ref pagePreviewScrollPosition, value);
        }
    }
}
