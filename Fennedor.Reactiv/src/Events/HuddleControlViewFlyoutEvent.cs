/*
 * Message carrying whether the huddle control flyout is open.
 */
namespace Fennedor.Reactiv.Events
{
    public class HuddleControlViewFlyoutEvent
    {
        public HuddleControlViewFlyoutEvent(bool isOpen)
        {
            IsOpen = isOpen;
        }

        public bool IsOpen { get; private set; }
    }
}
