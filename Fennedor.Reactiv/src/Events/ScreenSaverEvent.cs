/*
 * Message carrying one boolean screen saver state, fixed at construction.
 */
namespace Fennedor.Reactiv.Events
{
        public class ScreenSaverEvent
        {
                public ScreenSaverEvent(bool state)
                {
                        State = state;
                }

                public bool State { get; private set; }
        }
}
