/*
 * Message carrying one boolean State, set once in the constructor.
 */
namespace Fennedor.Reactiv.Events
{
        public class NavigateHomeEvent
        {
                public NavigateHomeEvent(bool state)
                {
                        State = state;
                }

                public bool State { get; private set; }
        }
}
