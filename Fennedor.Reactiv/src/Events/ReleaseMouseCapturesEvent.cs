/*
 * Message with no payload; subscribers act on its type alone.
 */
namespace Fennedor.Reactiv.Events
{
    public class ReleaseMouseCapturesEvent
    {
        public ReleaseMouseCapturesEvent()
        {
        }
    }
}
