namespace Fennedor.Reactiv.ViewModels
{
    using System;
    using ReactiveUI;

    /// <summary>
    /// The popup listing the pages of a pagination. ListReorderedEvent tells the pagination that
    /// the page order changed, so it renumbers the pages.
    /// </summary>
    public class PageSelectedPopupViewModel : ReactiveObject
    {
        public PageSelectedPopupViewModel(PaginationViewModel paginationViewModel)
        {
            PaginationViewModel = paginationViewModel;
        }

        public event EventHandler ListReorderedEvent;

        public PaginationViewModel PaginationViewModel { get; }
    }
}
