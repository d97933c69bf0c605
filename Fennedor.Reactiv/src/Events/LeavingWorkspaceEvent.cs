/*
 * Message with no payload; only its type carries meaning.
 */
namespace Fennedor.Reactiv.Events
{
    public class LeavingWorkspaceEvent
    {
        public LeavingWorkspaceEvent()
        {
        }
    }
}
