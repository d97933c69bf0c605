/*
 * Message carrying a document view model, its total page count and the visuals for the previous
 * and next notes pages, all fixed at construction.
 */
using System.Windows.Media;

namespace Fennedor.Reactiv.ViewModels
{
    public class PPTNotesPageVisualsChangedEvent
    {
        public PPTNotesPageVisualsChangedEvent(DocumentViewModel docVm, int totalPages, Visual prevPage, Visual nextPage)
        {
            this.DocumentViewModel = docVm;
            TotalPages = totalPages;
            PrevPage = prevPage;
            NextPage = nextPage;
        }

        public DocumentViewModel DocumentViewModel { get; private set; }

        public Visual PrevPage { get; private set; }

        public Visual NextPage { get; private set; }

        public int TotalPages { get; private set; }
    }
}
