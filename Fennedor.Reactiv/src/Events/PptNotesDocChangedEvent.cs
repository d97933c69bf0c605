/*
 * Message carrying the PptNotesViewModel that is current after the notes document changes.
 */
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Events
{
    public class PptNotesDocChangedEvent
    {
        public PptNotesDocChangedEvent(PptNotesViewModel currentViewModel)
        {
            CurrentViewModel = currentViewModel;
        }

        public PptNotesViewModel CurrentViewModel { get; }
    }
}
