/*
 * Message carrying one boolean grid alignment state, set once in the constructor.
 */
namespace Fennedor.Reactiv.Events
{
        public class GridAlignEvent
        {
                public GridAlignEvent(bool state)
                {
                        State = state;
                }

                public bool State { get; private set; }
        }
}
