namespace Fennedor.Reactiv.ViewModels
{
    using ReactiveUI;

    /// <summary>
    /// The "export pages" popup (PaginationExportDialog / PaginationExportPopupView): the user
    /// checks the pages of the pagination to put into the PDF. Both lists of the popup scroll
    /// together through PagePreviewScrollPosition.
    /// </summary>
    public class PaginationExportPopupViewModel : ReactiveObject
    {
        private double pagePreviewScrollPosition;

        public PaginationExportPopupViewModel(PaginationViewModel paginationViewModel)
        {
            PaginationViewModel = paginationViewModel;
        }

        public PaginationViewModel PaginationViewModel { get; }

        /// <summary>Horizontal offset shared by the page list scrollers.</summary>
        public double PagePreviewScrollPosition
        {
            get => pagePreviewScrollPosition;
            set => this.RaiseAndSetIfChanged(ref pagePreviewScrollPosition, value);
        }
    }
}
