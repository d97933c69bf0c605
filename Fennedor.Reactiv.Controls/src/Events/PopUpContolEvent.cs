/*
 * Records whether a pop-up control opened or closed; the state is fixed at construction.
 */
namespace Fennedor.Reactiv.Events
{
    public class PopUpContolEvent
    {
        public enum PopUpState {Opened,Closed}
        public PopUpState State { get;private set; }

        public PopUpContolEvent(PopUpState state)
        {
            State = state;
        }
    }
}
