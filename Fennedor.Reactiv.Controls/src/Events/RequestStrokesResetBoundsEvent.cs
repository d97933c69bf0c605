/*
 * Another event type with no fields; its arrival alone is the signal to subscribers.
 */
namespace Fennedor.Reactiv.Events
{
    public class RequestStrokesResetBoundsEvent
    {
        public RequestStrokesResetBoundsEvent()
        {
        }
    }
}
