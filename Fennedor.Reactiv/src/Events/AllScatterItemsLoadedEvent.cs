/*
 * Message carrying an untyped view model reference that is set once in the constructor.
 */
namespace Fennedor.Reactiv.Events
{
    public class AllScatterItemsLoadedEvent
    {
        public AllScatterItemsLoadedEvent(object viewModel)
        {
            ViewModel = viewModel;
        }

        public object ViewModel { get; }
    }
}
