/*
 * Message carrying one boolean state for a remove-all request.
 */
namespace Fennedor.Reactiv.Events
{
    public class RemoveAllEvent
    {
        public RemoveAllEvent(bool state)
        {
            State = state;
        }

        public bool State { get; private set; }
    }
}
