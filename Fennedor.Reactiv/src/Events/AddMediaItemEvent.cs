/*
 * Message wrapping one MediaItemViewModel to add; the reference is stored as given, with no null
 * check.
 */
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Events
{
    public class AddMediaItemEvent
    {
        public AddMediaItemEvent(MediaItemViewModel mi)
        {
            MediaItemView = mi;
        }

        public MediaItemViewModel MediaItemView { get; private set; }
    }
}
