namespace Fennedor.Reactiv.ViewModels
{
    using ReactiveUI;

    /// <summary>
    /// The strip of page previews under the whiteboard (PagePreviewPopupView): it lists, reorders,
    /// selects and deletes the pages of the pagination it belongs to.
    /// </summary>
    public class PagePreviewPopupViewModel : ReactiveObject
    {
        public PagePreviewPopupViewModel(PaginationViewModel paginationViewModel)
        {
            PaginationViewModel = paginationViewModel;
        }

        public PaginationViewModel PaginationViewModel { get; }
    }
}
