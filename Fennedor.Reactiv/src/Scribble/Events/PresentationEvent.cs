/*
 * Two presentation messages: PresentationEvent pairs a PresentationModel with an AddEditMode, and
 * PresentationStartEvent carries a Presentation instance. Only their constructors set these
 * values.
 */
using Fennedor.Reactiv.Models;

namespace Fennedor.Reactiv.Scribble.Events
{
    public class PresentationEvent
    {
        public PresentationEvent(PresentationModel pres, AddEditMode mode)
        {
            Presentation = pres;
            Mode = mode;
        }
        public PresentationModel Presentation { get; private set; }
        public AddEditMode Mode { get; private set; }
    }

    public class PresentationStartEvent
    {
        public PresentationStartEvent(Presentation presentation)
        {
            Presentation = presentation;
        }

        public Presentation Presentation { get; private set; }
    }
}
