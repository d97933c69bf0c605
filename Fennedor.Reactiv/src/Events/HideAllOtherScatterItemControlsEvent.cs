/*
 * Message naming the MediaItemViewModel that is excluded when the controls of the other scatter
 * items are hidden.
 */
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Events
{
    public class HideAllOtherScatterItemControlsEvent
    {
        public HideAllOtherScatterItemControlsEvent(MediaItemViewModel mIVM)
        {
            ScatterItemViewModel = mIVM;
        }

        public MediaItemViewModel ScatterItemViewModel { get; }
    }
}
